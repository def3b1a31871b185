/*
 * Each frame, turns the arrow 180° about Z when the latest flight's offline value is positive, and
 * back to 0° otherwise, including when there is no flight.
 */
using UnityEngine;

public class OfflineArrowPoint : MonoBehaviour {

	public UISprite arrow;

	// Use this for initialization
	void Start () {
		arrow.transform.localEulerAngles = new Vector3(0, 0, 0);
	}
	
	// Update is called once per frame
	void Update () {
		TFlightData mostRecentFlight = CFlightDataStorage.instance.GetMostRecentFlight();
		if(mostRecentFlight != null && mostRecentFlight.offline > 0){
			arrow.transform.localEulerAngles = new Vector3(0, 0, 180);
		}else{
            arrow.transform.localEulerAngles = new Vector3(0, 0, 0);
        }
	}
}
