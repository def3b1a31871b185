/*
 * Moves a menu panel between its authored local position and an off-screen point with half-second
 * iTween tweens. Awake records the authored position, parks the panel off-screen and starts the
 * first slide in. Each slide turns off the child UIAnchors until it ends, and a busy flag makes
 * calls made during a slide do nothing. When sliding out finishes, the panel is deactivated and
 * removed from MenuManager's stack.
 */
using UnityEngine;

///<summary>
/// Slide in and out of the menu by its parent anchor
///</summary>
public class SlideInAndOut : MonoBehaviour
{
    private Vector3 inPostion; //Vector for the position in the scene
    private Vector3 outPosition; //Vector for the position off the screen. 
    private UIAnchor[] uiAnchors;
    private float transitionTime = .5f;

    public bool isSliding
    {
        get
        {
            return _isSliding;
        }
    }

	public bool isVisible
	{
		get
		{
			return _isVisible;
		}
	}

    private bool _isSliding = false;
    private bool _isVisible = false; 

    private bool isInitialized = false; //to check if sliding in has happend at least once. 

	void Awake()
	{
		if (!isInitialized)
		{
			// Read before the panel is moved, otherwise the off-screen point would be stored as
			// the in position.
			inPostion = gameObject.transform.localPosition;
			outPosition = new Vector3(2048, 0, 0);
			gameObject.transform.localPosition = outPosition;
			isInitialized = true; 
			uiAnchors = gameObject.GetComponentsInChildren<UIAnchor>();
			SlideIn();
		}
	}

    /// <summary>
    /// Slides into the center of the screen
    /// </summary>
    public void SlideIn()
    {
		// If Awake has not run yet, activating here runs it, and its own SlideIn starts the tween;
		// this call then finds _isSliding set and does nothing more.
		if (!gameObject.activeInHierarchy)
		{
			gameObject.SetActive(true);
		}
		if (isInitialized && !_isSliding)
        {
            _isSliding = true;
            DisableAnchors();
            gameObject.transform.localPosition = outPosition;
            // iTween calls the oncomplete method by name on this object, so renaming SlideInDone
            // or SlideOutDone would leave the busy flag set.
            iTween.MoveTo(gameObject, iTween.Hash(
                                                  "x", inPostion.x,
                                                  "y", inPostion.y,
                                                  "z", inPostion.z,
                                                  "time", transitionTime,
                                                  "oncomplete", "SlideInDone",
                                                  "islocal", true));
        }
    }
    /// <summary>
    /// Slides out of the center of the screen
    /// </summary>
    public void SlideOut()
    {
        if (!_isSliding)
        {
            _isSliding = true; 
            DisableAnchors();
            gameObject.transform.localPosition = inPostion;
            iTween.MoveTo(gameObject, iTween.Hash(
     		                                      "x", outPosition.x,
                                                  "y", outPosition.y,
                                                  "z", outPosition.z,
                                                  "time", transitionTime,
                                                  "oncomplete", "SlideOutDone",
                                                  "islocal", true));                   
        }
    }

    private void SlideInDone()
    {
        _isVisible = true;
        _isSliding = false;
        EnableAnchors();
    }

    /// <summary>
    /// Anchors are re-enabled after deactivation so they are on again when SlideIn next shows the
    /// panel.
    /// </summary>
    private void SlideOutDone()
    {
        _isSliding = false;
        _isVisible = false;
        gameObject.SetActive(false);
        EnableAnchors();
        MenuManager.RequestRemoveFromStack(this);
    }
    private void DisableAnchors()
    {
        SetAnchorStatus(false);
    }

    private void EnableAnchors()
    {
        SetAnchorStatus(true);
    }

    private void SetAnchorStatus(bool enabled)
    {
        for (int ctr = 0; ctr < uiAnchors.Length; ctr++)
        {
            uiAnchors[ctr].enabled = enabled;
        }
    }
}
