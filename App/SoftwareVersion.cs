/// <summary>
/// The version stamped on the app's media and shown on the About panel.
/// </summary>
public static class SoftwareVersion {

	public const string Version = "1.0.0";
}
