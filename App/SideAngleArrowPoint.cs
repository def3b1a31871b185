/*
 * Each frame points the arrow by the sign of the latest flight's side value.
 */
using UnityEngine;

public class SideAngleArrowPoint : MonoBehaviour {

    public UISprite arrow; 
    
    void Start()
    {
        arrow.transform.localEulerAngles = new Vector3(0,0,0); 
    }

    void Update()
    {
        // With no recent flight the lifted comparison is false, so the arrow stays at zero
        // degrees; a side of zero also counts as not positive.
        if(CFlightDataStorage.instance.GetMostRecentFlight()?.side > 0)
        {
            arrow.transform.localEulerAngles = new Vector3(0,0, 180);
        }
        else
        {
            arrow.transform.localEulerAngles = new Vector3(0,0,0);
        }
    }
}
