/*
 * Places an arrow sprite on a circle around pivotPoint and turns the sprite with the angle. The
 * radius is the distance from pivotPoint to startPosition. Start puts the sprite at startPosition
 * with startingRotation.
 */
using UnityEngine;

public class ArcArrowAnimation : MonoBehaviour {

	public Vector3 pivotPoint;
	public Vector3 startPosition;
	public float startingRotation = 0;
	
	/// <summary>
	/// Base z rotation added to every angle, so the sprite's orientation turns with its place on
	/// the circle.
	/// </summary>
	private float pointRightRotation = 270;
	
	// Use this for initialization
	void Start () {
	
		transform.localPosition = startPosition;
		transform.localEulerAngles = new Vector3(0, 0, startingRotation);
	}
	
	/// <summary>
	/// Value is an angle in degrees, counterclockwise from the pivot's right. For example, pivot
	/// (0,0), start (10,0) and value 90 give about (0,10) with z rotation 270+90=360. Z position is
	/// always 0.
	/// </summary>
	public void PositionArcArrow(float value, int maxAngle) {
		
		float val = value;
		
		float x = 0;
		float y = 0;
		float radius = 0;
		
		radius = Vector3.Distance (pivotPoint, startPosition);
		
		x = pivotPoint.x + radius * Mathf.Cos ((Mathf.PI / 180) * val);
		
		y = pivotPoint.y + radius * Mathf.Sin ((Mathf.PI / 180) * val);
		
		transform.localPosition = new Vector3 (x, y, 0);
		transform.localEulerAngles = new Vector3(0, 0, pointRightRotation+val);
	}

	/// <summary>
	/// Value -90 gives an angle of 0, putting the arrow at the pivot's right.
	/// </summary>
	public void PoisitionSideArcArrow(float value, int maxAngle) {

		// Offset by 90, so value 0 puts the arrow straight above the pivot.
		float val = 90+value;
		
		float x = 0;
		float y = 0;
		float radius = 0;
		
		radius = Vector3.Distance (pivotPoint, startPosition);

		Debug.Log ("Value: "+value + " Theta: "+val);
		
		x = pivotPoint.x + radius * Mathf.Cos ((Mathf.PI / 180) * val);
		
		y = pivotPoint.y + radius * Mathf.Sin ((Mathf.PI / 180) * val);
		
		transform.localPosition = new Vector3 (x, y, 0);
		transform.localEulerAngles = new Vector3(0, 0, pointRightRotation+val);

	}
}
