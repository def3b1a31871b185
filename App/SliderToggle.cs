/*
 * Mirrors a UIToggle's value in a sliding knob, an on/off label pair and optional backgrounds.
 * Start records the toggle's initial value as the default that Reset returns to.
 */
using UnityEngine;

public class SliderToggle : MonoBehaviour
{
    public UIToggle uiToggle;
    public UISprite toggleSlidder;
    public UILabel onLabel;
    public UILabel offLabel;
    public GameObject toggleBGOn;
    public GameObject toggleBGOff;

    public float ToggleLeftX = -31.63f;
    public float ToggleRightX = 49.58f;
    public bool defaultValue;

    void Start()
    {
        defaultValue = uiToggle.value;
        MoveToggle();
    }

	public void Reset()
	{
		uiToggle.value = defaultValue;
		MoveToggle();
	}

    public bool GetValue()
    {
        return uiToggle.value;
    }

    /// <summary>
    /// Changes only the toggle value; the knob and labels follow only when MoveToggle runs.
    /// </summary>
    public void SetValue(bool value)
    {
        uiToggle.value = value;    
    }

    public void MoveToggle()
    {
        // Without a slider sprite nothing is updated, not even the labels or backgrounds.
        if(toggleSlidder != null)
        {
            // True puts the knob at ToggleLeftX (-31.63 by default) and shows the on label; false
            // uses ToggleRightX (49.58).
            if(uiToggle.value)
            {
                toggleSlidder.transform.localPosition = new Vector3(ToggleLeftX, toggleSlidder.transform.localPosition.y, toggleSlidder.transform.localPosition.z);
                // Labels swap only when both are assigned; each background is checked on its own,
                // so either may be left empty.
                if(onLabel != null && offLabel != null)
                {
                    onLabel.gameObject.SetActive(true); 
                    offLabel.gameObject.SetActive(false); 
                }
                if (toggleBGOn)
                {
                    toggleBGOn.SetActive(true);
                }
                if (toggleBGOff)
                {
                    toggleBGOff.SetActive(false);
                }
            }
            else
            {
                toggleSlidder.transform.localPosition = new Vector3(ToggleRightX, toggleSlidder.transform.localPosition.y, toggleSlidder.transform.localPosition.z);
                if (onLabel != null && offLabel != null)
                {
                    offLabel.gameObject.SetActive(true);
                    onLabel.gameObject.SetActive(false);
                }
                if (toggleBGOn)
                {
                    toggleBGOn.SetActive(false);
                }
                if (toggleBGOff)
                {
                    toggleBGOff.SetActive(true);
                }
            }
        
        }
    }
}
