using UnityEngine;

/// <summary>
/// Holds the app-wide user state.
/// </summary>
public class ApplicationDataManager : MonoBehaviour {

	public static ApplicationDataManager instance;

	public bool isUserLoggedIn;

	void Awake () {

		instance = this;
	}
}
