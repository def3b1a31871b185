/*
 * Drives a set of dials that show the latest stored shot. Start sets each dial's range and title,
 * AnimateData animates the dials from the most recent flight, and FixedUpdate keeps the two
 * distance dials in step with that flight on every fixed step. The average total and average carry
 * dials are shown one at a time, and each switch is copied onto NumericDisplays.instance.
 * ResetDials clears the dials and the animation request, so SetDisplayForAvg animates the averages
 * only after AnimateData has run.
 */
using UnityEngine;


public class NumericDisplayStatic : MonoBehaviour {

    /// <summary>
    /// Range cap given to the distance, average and offline dials at Initialize, and to the
    /// distance and average dials on each update.
    /// </summary>
    private const int       maxYardage = 400;
    private const int       sideAngleEuler = 60;
    /// <summary>
    /// Back spin uses this cap at Initialize and in AnimateData; total spin uses it only in
    /// AnimateData.
    /// </summary>
    private const int       backSpinMaxCap = 10000;

    /// <summary>
    /// Assigned only in Initialize, so it stays null until Initialize has been called.
    /// </summary>
    public static NumericDisplayStatic instance;

    [SerializeField]
    private NumericData     backSpin;

    [SerializeField]
    private NumericData     launchAngle;

    [SerializeField]
    private NumericData     ballSpeed;

    [SerializeField]
    private NumericData     clubSpeed;

    [SerializeField]
    private NumericData     sideAngle;

    [SerializeField]
    private NumericData     sideSpin;

    [SerializeField]
    private NumericData     mainDistanceDisplay;

    [SerializeField]
    private NumericData     secondaryDistanceDisplay;

    [SerializeField]
    private NumericData     avgTotal;

    [SerializeField]
    private NumericData     avgCarry;

    [SerializeField]
    private NumericData     offline;

    [SerializeField]
    private NumericData     spinAxis;

    [SerializeField]
    private NumericData     totalSpin;

    [SerializeField]
    public ArrowAnimation   sideSpinArrow;

    [SerializeField]
    public ArrowAnimation   sideAngleArrow;

    [SerializeField]
    public ArrowAnimation   offlineArrow;

    [SerializeField]
    public ArrowAnimation   spinAxisArrow;

    public UIButton         deleteShotButton;

    public UILabel          deleteButtonLabel;

    private TFlightData     mostRecentFlight;

    /// <summary>
    /// AnimateData sets this to true and ResetDials sets it to false; SetDisplayForAvg animates the
    /// average dials only while it is true.
    /// </summary>
    private bool            animationIsRequested;

    private bool            initialized;

    public LineGraphManager lineGraphManager;

    string sTotal = "TOTAL";
    string sCarry = "CARRY";
    string sDistance = "DISTANCE";

    /// <summary>
    /// Chooses which distance dial shows the total (carry plus roll) and which shows the carry;
    /// SwitchToTotal and SwitchToCarry set it.
    /// </summary>
    bool isMainDistanceTotalDistance = true;
    bool isAvgTotalDisplay = true;

    /// <summary>
    /// Averages cached by AnimateData or ResetDials(true), used to fill the average dials without
    /// animation.
    /// </summary>
    float lastKnownGoodAvgDistance;
    float lastKnownGoodAvgCarry;

    public NumericData avgTotalDisplay {
        get { return avgTotal; }
    }
    public NumericData avgCarryDisplay {
        get { return avgCarry; }
    }

    /// <summary>
    /// Each time the object is enabled, the dials are cleared and then animated again from the
    /// latest flight.
    /// </summary>
    void OnEnable () {
        ResetDials();
        AnimateData();
    }

    public void Initialize()
    {
        instance = this;
        lineGraphManager.Initialize();
    }

    // Use this for initialization
    public void Start () {
        mostRecentFlight = CFlightDataStorage.instance.GetMostRecentFlight();

        backSpin.Initialize(0, backSpinMaxCap, "BACK SPIN", "RPM", false);
        launchAngle.Initialize(0, 180, "LAUNCH ANGLE", "DEG", false);
        ballSpeed.Initialize(0, 150, "BALL SPEED" , "MPH", false);
        clubSpeed.Initialize(0, 150, "CLUB SPEED" , "MPH", false);
        sideAngle.Initialize(0, 70, "SIDE ANGLE" , "DEG",true);
        sideSpin.Initialize(0, 5000, "SIDE SPIN", "RPM", true);
        mainDistanceDisplay.Initialize(0, maxYardage, sTotal + " " + sDistance, "");
        secondaryDistanceDisplay.Initialize(0, maxYardage, sCarry, "");
        avgTotal.Initialize(0, maxYardage, "AVG TOTAL", "");
        avgCarry.Initialize(0, maxYardage, "AVG CARRY", "");
        spinAxis.Initialize(0, 360, "SPIN AXIS", "DEG", true);
        totalSpin.Initialize(0, 4000, "TOTAL SPIN", "RPM", false);
        // Shows only the average dial chosen by isAvgTotalDisplay, both here and on
        // NumericDisplays.instance.
        SetDisplayForAvg();

        offline.Initialize(0, maxYardage, "OFFLINE", "");

        ToggleDeleteShot(false);
        // The delete label starts at 30% alpha; ToggleDeleteShot changes the button, not this
        // alpha.
        deleteButtonLabel.GetComponent<UIWidget>().alpha = 0.3f;

        // Resetting before AnimateData makes the dials animate from their reset state.
        ResetDials();

        if (isMainDistanceTotalDistance) {
            SwitchToTotal();
        } else {
            SwitchToCarry();
        }

        AnimateData();
    }

    public void ToggleAverageDisplay() {
        isAvgTotalDisplay = !isAvgTotalDisplay;
        SetDisplayForAvg();
    }
    /// <summary>
    /// Stores the flag only; unlike ToggleAverageDisplay, nothing changes on screen until the next
    /// SetDisplayForAvg call, for example from AnimateData.
    /// </summary>
    public void SetAvgTotalDisplay(bool isTotalActive) {
        isAvgTotalDisplay = isTotalActive;
    }
    void SetDisplayForAvg() {
        SetDisplayForAvg(true); // typical case
    }
    /// <summary>
    /// When animation is allowed and requested, the visible average animates to a fresh value from
    /// storage and the hidden one is set at once to its cached value; otherwise both take their
    /// cached values.
    /// </summary>
    void SetDisplayForAvg(bool allowRequestedAnimation) {
        avgTotal.gameObject.SetActive(isAvgTotalDisplay);
        NumericDisplays.instance.avgTotalDisplay.gameObject.SetActive(isAvgTotalDisplay);
        avgCarry.gameObject.SetActive(!isAvgTotalDisplay);
        NumericDisplays.instance.avgCarryDisplay.gameObject.SetActive(!isAvgTotalDisplay);
        NumericDisplays.instance.SetAvgTotalDisplay(isAvgTotalDisplay);
        if (allowRequestedAnimation && animationIsRequested) {
            if (isAvgTotalDisplay) {
                avgTotal.AnimateData(CFlightDataStorage.instance.GetAVGTotalDistance(), maxYardage);
                avgCarry.UpdateData(lastKnownGoodAvgCarry, maxYardage);
            } else {
                avgTotal.UpdateData(lastKnownGoodAvgDistance, maxYardage);
                avgCarry.AnimateData(CFlightDataStorage.instance.GetAVGTotalCarry(), maxYardage);
            }
        } else {
            // set quickly without animation
            avgTotal.UpdateData(lastKnownGoodAvgDistance, maxYardage);
            avgCarry.UpdateData(lastKnownGoodAvgCarry, maxYardage);
        }
    }

	/// <summary>
	/// The delete button is shown only for a valid flight while a replay is ready; with no flight
	/// the method returns before the distance dials are touched.
	/// </summary>
	void FixedUpdate () {
        mostRecentFlight = CFlightDataStorage.instance.GetMostRecentFlight();

        if (mostRecentFlight != null) {
            //Activate/Deactivate delete shot button
            if(mostRecentFlight.isValid && CGameManager.instance.isReplayReady) {
                ToggleDeleteShot(true);
            }else {
                ToggleDeleteShot(false);
            }
        }else {
            ToggleDeleteShot(false);
            return;
        }

        float mainDist, secondaryDist;
        mainDist = secondaryDist = 0;

        float carry = mostRecentFlight.carry;
        // Example: carry 180 and roll 20 give a total of 200; with total as main, the main dial
        // shows 200 and the secondary dial shows 180.
        float total = carry + mostRecentFlight.roll;

        if (isMainDistanceTotalDistance) {
            mainDist = total;
            secondaryDist = carry;
        } else {
            mainDist = carry;
            secondaryDist = total;
        }

        mainDistanceDisplay.UpdateData(mainDist, maxYardage);
        secondaryDistanceDisplay.UpdateData(secondaryDist, maxYardage);
    }

    public void AnimateData(){
        // Set before the null check, so the flag is true even when there is no flight to show.
        animationIsRequested = true;
        mostRecentFlight = CFlightDataStorage.instance.GetMostRecentFlight();
        if (mostRecentFlight == null) {
            return;
        }
        backSpin.AnimateData(mostRecentFlight.backSpin, backSpinMaxCap);
        launchAngle.AnimateData(mostRecentFlight.launchAngle, NumericDisplays.launchAngleEuler);
        ballSpeed.AnimateData(mostRecentFlight.totalSpeed, 250);
        clubSpeed.AnimateData (mostRecentFlight.clubSpeed, 250);
        // Each signed dial gets the same extra factor and flag as its arrow below: 1.5 for side
        // angle, 200 for side spin and 3 for spin axis.
        sideAngle.AnimateData(mostRecentFlight.side, sideAngleEuler, 1.5F, true);
        sideSpin.AnimateData(mostRecentFlight.sideSpin, 5000, 200F, true);
        totalSpin.AnimateData(mostRecentFlight.totalSpin, backSpinMaxCap);
        spinAxis.AnimateData(mostRecentFlight.spinAxis, 360, 3f, true);

        // The averages are cached before SetDisplayForAvg so that the hidden average dial gets the
        // current value.
        lastKnownGoodAvgDistance = CFlightDataStorage.instance.GetAVGTotalDistance();
        lastKnownGoodAvgCarry = CFlightDataStorage.instance.GetAVGTotalCarry();
        SetDisplayForAvg();

        offline.AnimateData(mostRecentFlight.offline, 500);

        // Only arrows active in the hierarchy are animated; a hidden arrow keeps the state set by
        // Init in ResetDials.
        if (sideSpinArrow.transform.gameObject.activeInHierarchy) {
            sideSpinArrow.AnimateArrow(mostRecentFlight.sideSpin, 200F, true);
        }
        if (sideAngleArrow.transform.gameObject.activeInHierarchy) {
            sideAngleArrow.AnimateArrow(mostRecentFlight.side, 1.5f, true);
        }
        if (offlineArrow.transform.gameObject.activeInHierarchy) {
            offlineArrow.AnimateArrow(mostRecentFlight.offline);
        }
        if (spinAxisArrow.transform.gameObject.activeInHierarchy) {
            // The spin axis arrow gets the negated value, so it turns opposite to the sign stored
            // in the flight.
            spinAxisArrow.AnimateArrow(-mostRecentFlight.spinAxis, 3f, true);
        }

        lineGraphManager.CreateLineGraph(mostRecentFlight);

        DrawLines();
    }

    /// <summary>
    /// Only the titles change here; the values swap on the next FixedUpdate, which reads the flag.
    /// </summary>
    public void SwitchToTotal(){
        isMainDistanceTotalDistance = true;

        mainDistanceDisplay.SetTitle(sTotal + " " + sDistance);
        secondaryDistanceDisplay.SetTitle(sCarry);
    }

    public void SwitchToCarry() {
        isMainDistanceTotalDistance = false;

        mainDistanceDisplay.SetTitle(sCarry + " " + sDistance);
        secondaryDistanceDisplay.SetTitle(sTotal);
    }

    public void DrawLines() {
        lineGraphManager.DrawLines();
    }

    /// <summary>
    /// With true, caches the averages and writes them to the average dials without animation,
    /// because the plain ResetDials leaves the average dials untouched.
    /// </summary>
    public void ResetDials(bool resetAvglDisplays) {
        if (resetAvglDisplays) {
            lastKnownGoodAvgDistance = CFlightDataStorage.instance.GetAVGTotalDistance();
            lastKnownGoodAvgCarry = CFlightDataStorage.instance.GetAVGTotalCarry();
            SetDisplayForAvg(false);
        }
        ResetDials();
    }

    public void ResetDials()
    {
        animationIsRequested = false;
        backSpin.Reset ();
        launchAngle.Reset();
        ballSpeed.Reset();
        clubSpeed.Reset();
        sideAngle.Reset();
        sideSpin.Reset();
        sideSpinArrow.Init();
        sideAngleArrow.Init();
        offlineArrow.Init();
        offline.Reset();
        spinAxis.Reset();
        totalSpin.Reset();
        spinAxisArrow.Init();
        mainDistanceDisplay.Reset();
        secondaryDistanceDisplay.Reset();

        // The graph lines stay hidden until DrawLines runs again.
        lineGraphManager.DisableAllLines();
    }

    public void ReplayShot()
    {
        CGameManager.instance.RequestShotReplay();
    }

    public void DeleteCurrentShot()
    {
        // Deletes the flight cached by the last FixedUpdate, Start or AnimateData, then resets and
        // redraws both this display and NumericDisplays.instance.
        CFlightDataStorage.instance.DeleteFlight(mostRecentFlight);
        ResetDials(true);
        DrawLines();
        NumericDisplays.instance.ResetDials(true);
        NumericDisplays.instance.DrawLines();

        // The next FixedUpdate can show this button again if the new most recent flight is valid
        // and a replay is ready.
        ToggleDeleteShot(false);
        NumericDisplays.instance.ToggleDeleteShot(false);
    }

    public void ToggleOnSpinAxisDials() {
        ToggleSpinAxis(true);
    }

    public void ToggleOnBallSpinDials() {
        ToggleSpinAxis(false);
    }

    void ToggleSpinAxis(bool spinAxisOn) {
        backSpin.gameObject.SetActive(!spinAxisOn);
        sideSpin.gameObject.SetActive(!spinAxisOn);

        spinAxis.gameObject.SetActive(spinAxisOn);
        totalSpin.gameObject.SetActive(spinAxisOn);
        // Animates again so that the dials just shown get the current values.
        AnimateData();
    }

	public void ToggleDeleteShot(bool isActive) {
		// Hides the button's object and disables its component together.
		deleteShotButton.gameObject.SetActive(isActive);
		deleteShotButton.enabled = isActive;
	}

}
