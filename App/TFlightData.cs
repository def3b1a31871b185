/// <summary>
/// One shot as the unit measured it: distances in yards, speeds in MPH, angles in degrees, spins in
/// RPM. Offline and side are negative to the left.
/// </summary>
public class TFlightData {

	public float carry;
	public float roll;
	public float offline;
	public float side;
	public float sideSpin;
	public float backSpin;
	public float spinAxis;
	public float totalSpin;
	public float launchAngle;
	public float totalSpeed;
	public float clubSpeed;
	public bool isValid;
}
