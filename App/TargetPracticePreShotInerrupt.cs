using UnityEngine;

/// <summary>
/// Hides itself when the user skips the pre-shot camera and remembers that choice until reset.
/// </summary>
public class TargetPracticePreShotInerrupt : MonoBehaviour {

	private bool _userInterrupted;
	public bool userInterrupted {
		get {
			return _userInterrupted;
		}
	}

	
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
	
	public void InterruptPreShotCamera() {
		
		_userInterrupted = true;
		
		// Deactivating disables this behaviour too, so ResetUserInterrupted must be called from
		// another object.
		gameObject.SetActive(false);
	}
	
	public void ResetUserInterrupted() {
		
		_userInterrupted = false;
		
		gameObject.SetActive(true);
	}
	
}
