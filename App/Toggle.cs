/*
 * A two-position switch. Start measures the background and knob sprites, parents the knob under
 * the background and applies the initial RIGHT state. SetState moves the knob to one end and
 * colours the labels. SwapState flips the state and then calls the matching delegate if one is
 * set. Before Start runs, both widths are 0, so SetState leaves the knob at x 0.
 */
using UnityEngine;

public class Toggle : MonoBehaviour {

	public GameObject	toggleBGField;
	public GameObject	toggleSwitch;
	public UILabel		labelLeft;
	public UILabel		labelRight;
	
	public delegate void OnToggleLeft();
	public OnToggleLeft	onToggleLeftDelegate;
	
	public delegate void OnToggleRight();
	public OnToggleRight	onToggleRightDelegate;
	
	public enum STATE
	{
		LEFT,
		RIGHT
	}
	
	private float	toggleBGFieldHalfWidth;
	private float	switchOffsetFromSides;
	
	/// <summary>
	/// Green for the label of the active side, grey for the other.
	/// </summary>
	private Color	activeColor		= new Color(140f / 255f, 198f / 255f, 2f / 255f);
	private Color	inactiveColor	= Color.grey;
	
	private STATE	_toggleState = STATE.RIGHT;
	public STATE toggleState
	{
		get { 
			return _toggleState;
		}
	}
	
	

	// Use this for initialization
	void Start () {
		
		// Half the knob width keeps the knob inside the field. With a 200-wide field and a 40-wide
		// knob, LEFT gives -100+20=-80 and RIGHT gives 80.
		switchOffsetFromSides = toggleSwitch.GetComponent<UISprite>().width / 2.0f;
		toggleBGFieldHalfWidth = toggleBGField.GetComponent<UISprite>().width / 2.0f;
		
		
		//parent the switch to the toggleswitch for ease of use
		toggleSwitch.transform.parent = toggleBGField.transform;
		toggleSwitch.transform.localPosition = Vector3.zero;
		toggleSwitch.transform.localScale = Vector3.one;
		
		SetState(_toggleState);
	}
	
	public void SetState(STATE newState)
	{		
		_toggleState = newState;
		
		
		// get toggle switch local position
		float xPos = 0;
		switch(_toggleState)
		{
		case STATE.LEFT:
			xPos = -toggleBGFieldHalfWidth + switchOffsetFromSides;
			labelLeft.color = activeColor;
			labelRight.color = inactiveColor;
			break;
		case STATE.RIGHT:
			xPos = toggleBGFieldHalfWidth - switchOffsetFromSides;
			labelLeft.color = inactiveColor;
			labelRight.color = activeColor;
			break;
		}
		
		toggleSwitch.transform.localPosition = new Vector3(xPos, 0.0f, 0.0f);
	}
	
	public void SwapState()
	{		
		
		switch(_toggleState)
		{
		case STATE.LEFT:
			SetState(STATE.RIGHT);
			// The delegate runs after SetState, so handlers see the new toggleState. SetState
			// alone calls no delegates.
			if(onToggleRightDelegate != null) onToggleRightDelegate();
			break;
		case STATE.RIGHT:
			SetState(STATE.LEFT);
			if(onToggleLeftDelegate != null) onToggleLeftDelegate();
			break;
		}
	}
}
