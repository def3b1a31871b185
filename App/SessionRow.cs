/*
 * Fills one row of a session table with shot values and links it to a SessionGraph. Callers pass
 * raw floats to SetLabels, which writes them as truncated integers or one-decimal angles, keeps
 * the flight data and tints the row background. Selecting the row shows its top and side line
 * graphs, building them from parentGraph on first use, and notifies parentGraph. Deselecting hides
 * them and notifies it too.
 */
using UnityEngine;

/// <summary>
/// Holds SessionRow Data
/// </summary>
public class SessionRow : MonoBehaviour
{
	public UILabel shotNum;
	public UILabel ballSpeedLabel;
	public UILabel clubSpeedLabel;
	public UILabel launchAngleLabel;
	public UILabel sideAngleLabel;
	public UILabel backSpinLabel;
	public UILabel sideSpinLabel;
	public UILabel offlineLabel;
	public UILabel carryLabel;
	public UILabel rollLabel;
	public UILabel totalLabel;
	public UILabel shotHandnessLabel;

	/// <summary>
	/// Flight data passed to the longer SetLabels; when null, SessionSelected cannot build graphs
	/// for this row.
	/// </summary>
	public TFlightData flightData;
	public SessionGraph parentGraph;
	/// <summary>
	/// Graph objects made by parentGraph for this row, reused on later selections instead of being
	/// rebuilt.
	/// </summary>
	public GameObject topGraph;
	public GameObject sideGraph;


    public  Color evenRowColor;
    public Color oddRowColor;

    public GameObject backgroundParent;
    private UISprite[] rowBackgrounds;
   

	/// <summary>
	/// Fills values only; the handedness label, flight data and row color keep whatever they held
	/// before.
	/// </summary>
	public void SetLabels(float ballSpeed, float clubSpeed, float launchAngle, float sideAngle, float backSpin, float sideSpin, float offline, float carry, float roll, string shot)
	{
        ballSpeedLabel.text = ClampFloatToString(ballSpeed);
		clubSpeedLabel.text = ClampFloatToString(clubSpeed);
		launchAngleLabel.text = launchAngle.ToString("0.0");
		sideAngleLabel.text = sideAngle.ToString("0.0");
		backSpinLabel.text = ClampFloatToString(backSpin);
		sideSpinLabel.text = ClampFloatToString(sideSpin);
		offlineLabel.text = ClampFloatToString(offline);
		carryLabel.text = ClampFloatToString(carry);
		rollLabel.text = ClampFloatToString(roll);
        // Total is computed from the already truncated label texts, so it matches what the row
        // shows: carry 150.7 and roll 12.9 give 150 + 12 = 162.
        totalLabel.text = ((int.Parse(carryLabel.text) + int.Parse(rollLabel.text)).ToString());

        shotNum.text = shot;

	}

	public void SetLabels(float ballSpeed, float clubSpeed, float launchAngle, float sideAngle, float backSpin, float sideSpin, float offline, float carry, float roll, string shot, bool isLefty, int rowNumber, TFlightData data = null)
	{
		ballSpeedLabel.text = ClampFloatToString(ballSpeed);
		clubSpeedLabel.text = ClampFloatToString(clubSpeed);
		launchAngleLabel.text = launchAngle.ToString("0.0");
		sideAngleLabel.text = sideAngle.ToString("0.0");
		backSpinLabel.text = ClampFloatToString(backSpin);
		sideSpinLabel.text = ClampFloatToString(sideSpin);
		offlineLabel.text = ClampFloatToString(offline);
		carryLabel.text = ClampFloatToString(carry);
		rollLabel.text = ClampFloatToString(roll);
		totalLabel.text = ((int.Parse(carryLabel.text) + int.Parse(rollLabel.text)).ToString());


		shotHandnessLabel.text = (isLefty) ? "L" : "R";
		shotNum.text = shot;
		flightData = data;

        //set row alternate coloring
        if(rowNumber % 2 == 0)
        {
			SetColor(rowBackgrounds, evenRowColor);
        }
        else
        {
			SetColor(rowBackgrounds, oddRowColor);
        }
    }

	/// <summary>
	/// Casting truncates toward zero rather than rounding: 99.9 gives "99" and -3.7 gives "-3".
	/// </summary>
	private string ClampFloatToString(float num)
	{
		return ((int)num).ToString();
    }


    /// <summary>
    /// Tints every UIWidget under backgroundParent, inactive ones included, with the given color.
    /// </summary>
    private void SetColor(UISprite[] rows, Color color)
    {
        UIWidget[] widgets = backgroundParent.GetComponentsInChildren<UIWidget>(true);

        foreach(UIWidget widget in widgets)
        {
            widget.color = color;
        }
    }

    public void SessionSelected()
    {

        // Both graphs must exist to be reused; if either is missing and flight data is present,
        // both are created again.
        if(topGraph != null && sideGraph != null)
        {
            topGraph.SetActive(true);
            sideGraph.SetActive(true);
        }
        else
        {
            if(flightData != null)
            {
                topGraph = parentGraph.AddTopLineGraphToRow(flightData);
                sideGraph = parentGraph.AddSideLineGraphToRow(flightData);   
            }
        }

        // Runs even when no graphs could be built, so the parent still learns of the selection.
        parentGraph.SessionSelected(this);
    }

    public void DeSelectrow()
    {
        if(topGraph != null && sideGraph != null)
        {
            topGraph.SetActive(false);
            sideGraph.SetActive(false);   
        }
        parentGraph.SessionDeselected(this);        
    }
}
