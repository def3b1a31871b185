/*
 * Each frame flips the spin arrows and moves them and the label between preset local X positions
 * by the sign of the latest flight's side spin. Only X changes; Y and Z keep their scene values.
 */
using UnityEngine;

public class SideSpinArrowPoint : MonoBehaviour {
    public GameObject label;
    public GameObject ballArrow; 
    public GameObject arrow;
    public float arrowLeftXPos; 
    public float arrowRightXPos;
    public float ballArrowLeftXPos;
    public float ballArrowRightXPos;
    public float labelLeftXPos;
    public float labelRightXPos;
    
    void Start()
    {
        arrow.transform.localEulerAngles = new Vector3(0,0,0); 
    }

    void Update()
    {
        // A missing flight or zero spin compares false and falls to LeftSpin.
        if(CFlightDataStorage.instance.GetMostRecentFlight()?.sideSpin > 0)
        {
            RightSpin();
        }
        else
        {
            LeftSpin();
        }
    }

    /// <summary>
    /// The label and ball arrow go to their left positions while the other arrow goes right, and
    /// both arrows turn 180 degrees.
    /// </summary>
    void RightSpin()
    {
        arrow.transform.localEulerAngles = new Vector3(0,0, 180);
        ballArrow.transform.localEulerAngles = new Vector3(0,0,180);
        label.transform.localPosition = new Vector3(labelLeftXPos, label.transform.localPosition.y, label.transform.localPosition.z);
        arrow.transform.localPosition = new Vector3(arrowRightXPos, arrow.transform.localPosition.y, arrow.transform.localPosition.z);
        ballArrow.transform.localPosition = new Vector3(ballArrowLeftXPos, ballArrow.transform.localPosition.y, ballArrow.transform.localPosition.z);
    }

    /// <summary>
    /// Mirror of RightSpin: zero rotation, label and ball arrow right, other arrow left.
    /// </summary>
    void LeftSpin()
    {
        arrow.transform.localEulerAngles = Vector3.zero;
        ballArrow.transform.localEulerAngles = Vector3.zero;
        label.transform.localPosition = new Vector3(labelRightXPos, label.transform.localPosition.y, label.transform.localPosition.z);
        arrow.transform.localPosition = new Vector3(arrowLeftXPos, arrow.transform.localPosition.y, arrow.transform.localPosition.z);
        ballArrow.transform.localPosition = new Vector3(ballArrowRightXPos, ballArrow.transform.localPosition.y, ballArrow.transform.localPosition.z);
    }

}
