/*
 * Shows an arrow, an optional ball arrow and a label on the left or right by the sign of a value,
 * then fades the arrows in and slides the arrow with a coroutine. AnimateArrow picks Left or
 * Right, which place the sprites at the configured x positions and start the coroutine. Value zero
 * places nothing and leaves the arrow hidden. With canCenter, values strictly inside ±|centerVal|
 * only center the label and start no animation.
 */
using UnityEngine;
using System.Collections;

public class ArrowAnimation : MonoBehaviour {

	public GameObject label;
	public GameObject ballArrow;
	public GameObject arrow;
	
	public float arrowLeftXPos;
	public float arrowRightXPos;
	
	public float ballArrowLeftXPos;
	public float ballArrowRightXPos;
	
	public float labelLeftXPos;
	public float labelRightXPos;
	
	public bool invertArrow = true;
	
	/// <summary>
	/// Slide progress from 0 to 1, reset at the start of each coroutine run.
	/// </summary>
	private float countTimer;
	
	/// <summary>
	/// The coroutine sets this to 0.1 each run, so countTimer takes about ten seconds of smoothed
	/// frame time to reach 1.
	/// </summary>
	private float animationTime = 0.5f;

	// Use this for initialization
	void Start () {
	
		// Both sprites start transparent, so nothing shows until a nonzero value is animated.
		if(ballArrow != null) {
			ballArrow.GetComponent<UISprite>().alpha = 0;
		}
		if(arrow != null) {
			arrow.GetComponent<UISprite>().alpha = 0;
		}
	}
	
	public void Init() {
		
		if(ballArrow != null) {
			ballArrow.GetComponent<UISprite>().alpha = 0;
		}
	}
	
	public void AnimateArrow(float value) {
		
		AnimateArrow(value, 0, false);
	}
	
	public void AnimateArrow(float value, float centerVal, bool canCenter) {
		
		// An earlier animation still running is stopped, so only the new one moves the arrow.
		StopAllCoroutines();
		if(arrow != null) {
			// Hidden again so each fade starts from zero alpha.
			arrow.GetComponent<UISprite>().alpha = 0;
		}
		
		if(value < 0) {
			Left(value, centerVal, canCenter);
		}
		if(value > 0) {
			Right(value, centerVal, canCenter);
		}
	}
	
	// Sets the arrows going towards the right
	private void Right(float currentDataAmount, float centeredValue, bool canCenter) 
	{	
		// Set the ball rotation
		if(ballArrow != null) {
			// A 180 degree z turn points the ball arrow right, and Left resets it to zero.
			ballArrow.transform.localEulerAngles = new Vector3(0, 0, 180);
			ballArrow.transform.localPosition = new Vector3(ballArrowRightXPos, ballArrow.transform.localPosition.y, ballArrow.transform.localPosition.z);
		}
		
		if(canCenter) {
			// Dead zone: with centerVal 5, a value of 3 only moves the label to x 0, while 7 shows
			// and animates the arrow. The sign of centerVal is ignored.
			if(currentDataAmount > -Mathf.Abs(centeredValue)  && currentDataAmount < Mathf.Abs (centeredValue)) {
				
				label.transform.localPosition = new Vector3(0, label.transform.localPosition.y, label.transform.localPosition.z);
				
			}else
			{
				if(arrow != null) {
					// Turning 180 degrees about y mirrors the arrow sprite to face right.
					arrow.transform.localEulerAngles = new Vector3(0, 180, 0);
					arrow.transform.localPosition = new Vector3(arrowRightXPos, arrow.transform.localPosition.y, 0);
					
					StartCoroutine(AnimateArrow(true));
				}
				
				if(label != null) {
					label.transform.localPosition = new Vector3(labelRightXPos, label.transform.localPosition.y, label.transform.localPosition.z);
				}
			}
		} else
		{
			if(arrow != null) {
				arrow.transform.localEulerAngles = new Vector3(0, 180, 0);
				arrow.transform.localPosition = new Vector3(arrowRightXPos, arrow.transform.localPosition.y, 0);
				
				StartCoroutine(AnimateArrow(true));
			}
			
			if(label != null) {
				label.transform.localPosition = new Vector3(labelRightXPos, label.transform.localPosition.y, label.transform.localPosition.z);
			}
		}
	}
	
	// Sets the arrows going towards the left
	private void Left(float currentDataAmount, float centeredValue, bool canCenter) 
	{		
		
		if(ballArrow != null) {
			ballArrow.transform.localEulerAngles = Vector3.zero;
			ballArrow.transform.localPosition = new Vector3(ballArrowLeftXPos, ballArrow.transform.localPosition.y, ballArrow.transform.localPosition.z);
		}
		
		if(canCenter) {
			if(currentDataAmount > -Mathf.Abs(centeredValue)  && currentDataAmount < Mathf.Abs (centeredValue)) {

				label.transform.localPosition = new Vector3(0, label.transform.localPosition.y, label.transform.localPosition.z);
			}else
			{			
				if(arrow != null) {
					if(invertArrow) {
						arrow.transform.localEulerAngles = new Vector3(0, 0, 0);
					}else {
						arrow.transform.localEulerAngles = Vector3.zero;
					}
					
					arrow.transform.localPosition = new Vector3(arrowLeftXPos, arrow.transform.localPosition.y, 0);
					
					StartCoroutine(AnimateArrow(false));
				}
				
				if(label != null) {
					label.transform.localPosition = new Vector3(labelLeftXPos, label.transform.localPosition.y, label.transform.localPosition.z);
				}
			}
		} else
		{
			if(arrow != null) {
				if(invertArrow) {
					arrow.transform.localEulerAngles = new Vector3(0, 0, 0);
				}else {
					arrow.transform.localEulerAngles = Vector3.zero;
				}
				
				arrow.transform.localPosition = new Vector3(arrowLeftXPos, arrow.transform.localPosition.y, 0);
				
				StartCoroutine(AnimateArrow(false));
			}

			if(label != null) {
				label.transform.localPosition = new Vector3(labelLeftXPos, label.transform.localPosition.y, label.transform.localPosition.z);
			}
		}
	}
	
	
	/// <summary>
	/// Each frame raises the arrow's and ball arrow's alpha by the smoothed frame time and lerps
	/// the arrow toward its target x by countTimer, yielding once per frame until countTimer
	/// reaches 1.
	/// </summary>
	private IEnumerator AnimateArrow(bool right) {
	
		if(arrow != null) {
			
			animationTime = 0.1f;
			
			countTimer = 0;
			
			while(countTimer < 1) {
			
				arrow.GetComponent<UISprite>().alpha += Time.smoothDeltaTime;
				if(ballArrow != null) {
					ballArrow.GetComponent<UISprite>().alpha += Time.smoothDeltaTime;
				}
				
				if(right) {
					// Y and z stay as they are; only x moves toward the target.
					arrow.transform.localPosition = Vector3.Lerp(arrow.transform.localPosition, new Vector3(arrowRightXPos, arrow.transform.localPosition.y, arrow.transform.localPosition.z), countTimer);
					yield return 0;
				}else {
					arrow.transform.localPosition = Vector3.Lerp(arrow.transform.localPosition, new Vector3(arrowLeftXPos, arrow.transform.localPosition.y, arrow.transform.localPosition.z), countTimer);
					yield return 0;
				}
						
				// At 60 fps, smoothDeltaTime is about 0.0167, so countTimer grows about 0.00167 a
				// frame and the loop ends after about 600 frames.
				countTimer = countTimer + Time.smoothDeltaTime * animationTime;
			}
		}
	}
}
