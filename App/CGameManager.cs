using UnityEngine;

/// <summary>
/// Knows the game mode and whether the last shot can be replayed, and takes the app back to the
/// main menu.
/// </summary>
public class CGameManager : MonoBehaviour {

	public enum GAME_RULES_TYPE {
		PRACTICE,
		LONG_DRIVE,
		CLOSEST_TO_PIN,
		BULLSEYE
	}

	public static CGameManager instance;

	public GAME_RULES_TYPE currentGameType = GAME_RULES_TYPE.PRACTICE;

	/// <summary>
	/// Set once the last shot has been recorded and can be shown again.
	/// </summary>
	public bool isReplayReady;

	void Awake () {

		instance = this;
	}

	/// <summary>
	/// Shows the most recent shot on the readouts again.
	/// </summary>
	public void RequestShotReplay() {

		if(isReplayReady && NumericDisplays.instance != null) {
			NumericDisplays.instance.AnimateData();
		}
	}

	/// <summary>
	/// true quits the app; false goes back to the main menu scene.
	/// </summary>
	public void RequestShutdown(bool quitApplication) {

		if(quitApplication) {
			Application.Quit();
		}
		else {
			Application.LoadLevel("Main");
		}
	}
}
