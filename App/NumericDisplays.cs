/*
 * Drives the shot-result dials of a golf-style display. Each physics step it reads the most recent
 * flight from CFlightDataStorage, shows or hides the replay and delete buttons in practice mode,
 * and writes carry and total distance to the main and secondary distance displays. SetPanels has
 * to run first: it picks which practice or challenge offline, distance and arrow widgets are live,
 * and it sets each dial's range and title. AnimateData then animates the shot values, averages and
 * arrows. The reset, delete and toggle methods repeat their changes on siblingNumericDisplay.
 */
using UnityEngine;
using UnityEngine.Serialization;

public class NumericDisplays : MonoBehaviour
{
  /// <summary>
  /// Set by the first instance to run Awake.
  /// </summary>
  public static NumericDisplays instance;

  /// <summary>
  /// These caps are passed as the maximum argument to UpdateData and AnimateData.
  /// </summary>
  public const int maxYardage = 400;
  public const int sideAngleEuler = 60;
  public const int launchAngleEuler = 90;
  public const int backSpinMaxCap = 10000;

  [SerializeField]
  public NumericData backSpin;
  [SerializeField]
  public NumericData launchAngle;
  [SerializeField]
  public NumericData ballSpeed;
  [SerializeField]
  public NumericData clubSpeed;
  [SerializeField]
  public NumericData sideAngle;
  [SerializeField]
  public NumericData sideSpin;
  [SerializeField]
  public NumericData mainDistanceDisplay;
  [SerializeField]
  public NumericData secondaryDistanceDisplay;
  [SerializeField]
  public NumericData avgTotal;
  [SerializeField]
  public NumericData avgCarry;
  [SerializeField]
  public NumericData totalSpin;
  [SerializeField]
  public NumericData spinAxis;
  /// <summary>
  /// Read-only aliases with the same names as on siblingNumericDisplay, which SetDisplayForAvg
  /// reads through them.
  /// </summary>
  public NumericData avgTotalDisplay { get { return avgTotal; } }
  public NumericData avgCarryDisplay { get { return avgCarry; } }

  /// <summary>
  /// Stays null until SetPanels points it at practiceOffline or challengeOffline.
  /// </summary>
  private NumericData offline;
  [SerializeField]
  public NumericData practiceOffline;
  [SerializeField]
  public NumericData challengeOffline;
  [SerializeField]
  public NumericData practiceTotalYds;
  [SerializeField]
  public NumericData challengeTotalYds;

  [SerializeField]
  public ArrowAnimation sideSpinArrow;
  [SerializeField]
  public ArrowAnimation sideAngleArrow;
  [SerializeField]
  public ArrowAnimation offlineArrow;
  [SerializeField]
  public ArrowAnimation spinAxisArrow;
  public ArrowAnimation practiceOfflineArrow;
  public ArrowAnimation challengeOfflineArrow;
  [SerializeField]
  public ArcArrowAnimation launchArcArrow;
  [SerializeField]
  public ArcArrowAnimation sideAngleArcArrow;

  public GameObject[] practicePanels;
  public GameObject[] challengePanels;

  public UIButton deleteShotButton;
  private bool shotReadyForDelete = false;

  public UIButton replayShotButton;

  public NumericDisplayStatic siblingNumericDisplay;
  public LineGraphManager lineGraphManager;

  /// <summary>
  /// Combined into titles such as "TOTAL DISTANCE" by SetPanels, SwitchToTotal and SwitchToCarry.
  /// </summary>
  string sTotal = "TOTAL";
  string sCarry = "CARRY";
  string sDistance = "DISTANCE";

  TFlightData mostRecentFlight;
  /// <summary>
  /// Chooses whether total or carry goes to the main display. SwitchToTotal and SwitchToCarry flip
  /// it, and FixedUpdate reads it on every step.
  /// </summary>
  bool isMainDistanceTotalDistance = true;

  /// <summary>
  /// Cached averages, shown on a dial when it updates without animating.
  /// </summary>
  private float lastKnownGoodAvgDistance;
  private float lastKnownGoodAvgCarry;

  /// <summary>
  /// Set by AnimateData and cleared by ResetDials. While it is false, SetDisplayForAvg only writes
  /// cached averages and never animates.
  /// </summary>
  private bool animationIsRequested = false;
  private bool isAvgTotalDisplay = true;
  private bool totalDistanceVisualReset = false;

  /// <summary>
  /// A later duplicate calls Destroy(this), which removes only this component and leaves its
  /// GameObject in place.
  /// </summary>
  void Awake()
  {
    if (instance == null)
    {
      instance = this;
    }
    else
    {
      Destroy(this);
    }
  }

  void Start()
  {
    siblingNumericDisplay.Initialize();
    lineGraphManager.Initialize();
  }

  /// <summary>
  /// Polls storage rather than waiting for an event. With no flight, it hides the buttons and
  /// returns before the distance displays, so they keep their last values. Outside practice mode
  /// the buttons are left as they are. When a flight is valid and replay-ready but IsLastFlightOk
  /// is false, the delete button keeps its previous state.
  /// </summary>
  void FixedUpdate()
  {
    mostRecentFlight = CFlightDataStorage.instance.GetMostRecentFlight();

    if (mostRecentFlight != null)
    {
      if (CGameManager.instance.currentGameType == CGameManager.GAME_RULES_TYPE.PRACTICE)
      {
        if (mostRecentFlight.isValid && CGameManager.instance.isReplayReady)
        {
          replayShotButton.gameObject.SetActive(true);
          replayShotButton.isEnabled = true;
          if (CFlightDataStorage.instance.IsLastFlightOk)
          {
            ToggleDeleteShot(true);
          }
        }
        else
        {
          replayShotButton.gameObject.SetActive(false);
          replayShotButton.isEnabled = false;
          ToggleDeleteShot(false);
        }
      }
    }
    else
    {
      replayShotButton.gameObject.SetActive(false);
      replayShotButton.isEnabled = false;
      ToggleDeleteShot(false);
      return;
    }

    // While forced, only the main display is zeroed; the secondary display is not written.
    if (totalDistanceVisualReset)
    {
      mainDistanceDisplay.UpdateData(0f, maxYardage);
    }
    else
    {
      // Total is carry plus roll. For carry 210 and roll 25, total mode shows 235 on the main
      // display and 210 on the secondary one; carry mode swaps them.
      float carryValue = mostRecentFlight.carry;
      float totalValue = carryValue + mostRecentFlight.roll;
      
      if (isMainDistanceTotalDistance)
      {
        mainDistanceDisplay.UpdateData(totalValue, maxYardage);
        secondaryDistanceDisplay.UpdateData(carryValue, maxYardage);
      }
      else
      {
        mainDistanceDisplay.UpdateData(carryValue, maxYardage);
        secondaryDistanceDisplay.UpdateData(totalValue, maxYardage);
      }
    }
  }

  /// <summary>
  /// Depends on mostRecentFlight, which FixedUpdate or SetPanels sets; it does nothing until one of
  /// them has found a flight.
  /// </summary>
  public void AnimateData()
  {
    if (mostRecentFlight == null) { return; }

    animationIsRequested = true;

    backSpin.AnimateData(mostRecentFlight.backSpin, backSpinMaxCap);
    totalSpin.AnimateData(mostRecentFlight.totalSpin, backSpinMaxCap);
    launchAngle.AnimateData(mostRecentFlight.launchAngle, launchAngleEuler);
    ballSpeed.AnimateData(mostRecentFlight.totalSpeed, 250);
    clubSpeed.AnimateData(mostRecentFlight.clubSpeed, 250);
    // These are the three dials that SetPanels initializes with true. Their third arguments (1.5f,
    // 200, 3) match the values passed to their arrows below.
    sideAngle.AnimateData(mostRecentFlight.side, sideAngleEuler, 1.5f, true);
    sideSpin.AnimateData(mostRecentFlight.sideSpin, 5000, 200, true);
    spinAxis.AnimateData(mostRecentFlight.spinAxis, 360, 3, true);

    // Refreshes the cache first, so the average dial that SetDisplayForAvg does not animate still
    // shows the current value.
    lastKnownGoodAvgDistance = CFlightDataStorage.instance.GetAVGTotalDistance();
    lastKnownGoodAvgCarry = CFlightDataStorage.instance.GetAVGTotalCarry();
    SetDisplayForAvg();

    offline.AnimateData(mostRecentFlight.offline, 500);

    // Hidden arrows are skipped and keep their previous pose.
    if (sideSpinArrow.transform.gameObject.activeInHierarchy)
    {
      sideSpinArrow.AnimateArrow(mostRecentFlight.sideSpin, 200, true);
    }

    if (spinAxisArrow.transform.gameObject.activeInHierarchy)
    {
      // The spin axis arrow is given the negated value; the dial above is given the raw one.
      spinAxisArrow.AnimateArrow(-mostRecentFlight.spinAxis, 3, true);
    }

    if (sideAngleArrow.transform.gameObject.activeInHierarchy)
    {
      sideAngleArrow.AnimateArrow(mostRecentFlight.side, 1.5f, true);
    }

    if (offlineArrow.transform.gameObject.activeInHierarchy)
    {
      offlineArrow.AnimateArrow(mostRecentFlight.offline);
    }

    if (offline != null)
    {
      lineGraphManager.CreateLineGraph(mostRecentFlight);
      siblingNumericDisplay.AnimateData();
      DrawLines();
    }
  }

  /// <summary>
  /// Also tells the sibling to switch, so both displays keep the same main distance.
  /// </summary>
  public void SwitchToTotal()
  {
    isMainDistanceTotalDistance = true;
    mainDistanceDisplay.SetTitle(sTotal + " " + sDistance);
    secondaryDistanceDisplay.SetTitle(sCarry);
    siblingNumericDisplay.SwitchToTotal();
  }

  public void SwitchToCarry()
  {
    isMainDistanceTotalDistance = false;
    mainDistanceDisplay.SetTitle(sCarry + " " + sDistance);
    secondaryDistanceDisplay.SetTitle(sTotal);
    siblingNumericDisplay.SwitchToCarry();
  }

  /// <summary>
  /// The label shows the magnitude and the arrow shows the direction. An offline of -12 writes 12
  /// to the label and passes -12 to the arrow.
  /// </summary>
  public void SetOfflineLabel()
  {
    if(offline != null && mostRecentFlight != null)
    { 
      offline.UpdateData( Mathf.Abs(mostRecentFlight.offline), 500);
    }

    if(offlineArrow != null && mostRecentFlight != null && offlineArrow.transform.gameObject.activeInHierarchy)
    {
      offlineArrow.AnimateArrow(mostRecentFlight.offline);
    }
  }

  public void DrawLines()
  {
    lineGraphManager.DrawLines();
  }

  /// <summary>
  /// Averages are reloaded and written without animation, so after a delete they show the
  /// recomputed values straight away.
  /// </summary>
  public void ResetDials(bool resetAvglDisplays)
  {
    ResetDials();

    if(resetAvglDisplays)
    {
      lastKnownGoodAvgDistance = CFlightDataStorage.instance.GetAVGTotalDistance();
      lastKnownGoodAvgCarry = CFlightDataStorage.instance.GetAVGTotalCarry();
      SetDisplayForAvg(false);
    }
  }

  /// <summary>
  /// Clears the animation flag first, so later SetDisplayForAvg calls write cached averages until
  /// AnimateData runs again.
  /// </summary>
  public void ResetDials()
  {
    animationIsRequested = false;

    backSpin.Reset();
    totalSpin.Reset();
    launchAngle.Reset();
    ballSpeed.Reset();
    clubSpeed.Reset();
    sideAngle.Reset();
    sideSpin.Reset();
    spinAxis.Reset();
    sideSpinArrow.Init();
    spinAxisArrow.Init();
    sideAngleArrow.Init();
    offlineArrow.Init();
    offline.Reset();
    mainDistanceDisplay.Reset();
    secondaryDistanceDisplay.Reset();
    avgTotalDisplay.Reset();

    if (offline != null)
    {
      lineGraphManager.DisableAllLines();
    }
  }

  /// <summary>
  /// Deletes graph lines, whereas ResetDials only disables them.
  /// </summary>
  public void NewSession()
  {
    ResetDials();
    lineGraphManager.DeleteLines();
    replayShotButton.gameObject.SetActive(false);
    replayShotButton.isEnabled = false;
    ToggleDeleteShot(false);
  }

  /// <summary>
  /// Read on every FixedUpdate; the main distance shows zero until this is called again with false.
  /// </summary>
  public void ForceDistanceDisplayZero(bool force)
  {
    totalDistanceVisualReset = force;
  }

  /// <summary>
  /// Game types not listed in the switch activate no panels and keep the previous offline, distance
  /// and arrow references.
  /// </summary>
  public void SetPanels()
  {
    switch(CGameManager.instance.currentGameType)
    {   
      case CGameManager.GAME_RULES_TYPE.PRACTICE:
        foreach(GameObject go in challengePanels)
        {
          go.SetActive(false);
        }

        foreach(GameObject go in practicePanels)
        {
          go.SetActive(true);
        }

        offline = practiceOffline;
        mainDistanceDisplay = practiceTotalYds;
        offlineArrow = practiceOfflineArrow;
        break;

      case CGameManager.GAME_RULES_TYPE.LONG_DRIVE:
      case CGameManager.GAME_RULES_TYPE.CLOSEST_TO_PIN:
      case CGameManager.GAME_RULES_TYPE.BULLSEYE:
        foreach(GameObject go in practicePanels)
        {
          go.SetActive(false);
        }
        
        foreach(GameObject go in challengePanels)
        {
          go.SetActive(true);
        }

        offline = challengeOffline;
        mainDistanceDisplay = challengeTotalYds;
        offlineArrow = challengeOfflineArrow;
        break;
    }

    // Fetched here so AnimateData works before the first FixedUpdate.
    mostRecentFlight = CFlightDataStorage.instance.GetMostRecentFlight();

    // These ranges are separate from the caps that AnimateData passes. For example, back spin is
    // initialized to 4000 but animated against backSpinMaxCap.
    backSpin.Initialize(0, 4000, "BACK SPIN", "/ RPM", false, string.Empty);
    launchAngle.Initialize(0, launchAngleEuler, "LAUNCH ANGLE","/ DEG", false, string.Empty);
    ballSpeed.Initialize(0, 150, "BALL SPEED", "/ MPH", false, string.Empty);
    clubSpeed.Initialize(0, 150, "CLUB SPEED", "/ MPH", false, string.Empty);
    sideAngle.Initialize(0, sideAngleEuler, "SIDE ANGLE", "/ DEG", true, string.Empty);
    sideSpin.Initialize(0, 5000, "SIDE SPIN", "/ RPM", true, string.Empty);
    spinAxis.Initialize(0, 360, "SPIN AXIS", "/ DEG", true, string.Empty);
    totalSpin.Initialize(0, 4000, "TOTAL SPIN", "/ RPM", false, string.Empty);


    mainDistanceDisplay.Initialize(0, maxYardage, sTotal + " " + sDistance, string.Empty, false, string.Empty);
    secondaryDistanceDisplay.Initialize(0, maxYardage, sCarry, string.Empty, false, string.Empty);

    avgTotal.Initialize(0, maxYardage, "AVG TOTAL", string.Empty, false, string.Empty);
    avgCarry.Initialize(0, maxYardage, "AVG CARRY", string.Empty, false, string.Empty);
    SetDisplayForAvg();

    offline.Initialize(0, 500, "OFFLINE", string.Empty, false, string.Empty);
  }

  /// <summary>
  /// When an animation has been requested, the newly shown average animates to its live value.
  /// </summary>
  public void ToggleAverageDisplay()
  {
    isAvgTotalDisplay = !isAvgTotalDisplay;
    SetDisplayForAvg();
  }

  /// <summary>
  /// Only stores the flag. Visibility changes on the next SetDisplayForAvg, which calls this on the
  /// sibling.
  /// </summary>
  public void SetAvgTotalDisplay(bool isTotalActive)
  {
    isAvgTotalDisplay = isTotalActive;
  }

  private void SetDisplayForAvg()
  {
    SetDisplayForAvg(true);
  }

  /// <summary>
  /// Shows exactly one of the total/carry average pair, both here and on the sibling. When
  /// animating, the visible one animates to the live average and the hidden one gets the cached
  /// value.
  /// </summary>
  private void SetDisplayForAvg(bool allowRequestedAnimation)
  {
    avgTotal.gameObject.SetActive(isAvgTotalDisplay);
    siblingNumericDisplay.avgTotalDisplay.gameObject.SetActive(isAvgTotalDisplay);
    avgCarry.gameObject.SetActive(!isAvgTotalDisplay);
    siblingNumericDisplay.avgCarryDisplay.gameObject.SetActive(!isAvgTotalDisplay);
    siblingNumericDisplay.SetAvgTotalDisplay(isAvgTotalDisplay);

    if (allowRequestedAnimation && animationIsRequested)
    {
      if(isAvgTotalDisplay)
      {
        avgTotal.AnimateData(CFlightDataStorage.instance.GetAVGTotalDistance(), maxYardage);
        avgCarry.UpdateData(lastKnownGoodAvgCarry, maxYardage);
      }
      else
      {
        avgTotal.UpdateData(lastKnownGoodAvgDistance, maxYardage);
        avgCarry.AnimateData(CFlightDataStorage.instance.GetAVGTotalCarry(), maxYardage);
      }
    }
    else
    {
      avgTotal.UpdateData(lastKnownGoodAvgDistance, maxYardage);
      avgCarry.UpdateData(lastKnownGoodAvgCarry, maxYardage);
    }
  }

  public void ReplayShot()
  {
    CGameManager.instance.RequestShotReplay();
  }

  /// <summary>
  /// Removes the flight from storage before ResetDials(true), so the reloaded averages leave the
  /// deleted shot out. It then redraws the lines and resets and hides the delete button on both
  /// displays.
  /// </summary>
  public void DeleteCurrentShot()
  {
    CFlightDataStorage.instance.DeleteFlight(mostRecentFlight);
    ResetDials(true);
    DrawLines();
    siblingNumericDisplay.ResetDials(true);
    ToggleDeleteShot(false);
    siblingNumericDisplay.ToggleDeleteShot(false);
  }

  public void ToggleOnSpinAxisDials()
  {
    ToggleSpinAxis(true);
    siblingNumericDisplay.ToggleOnSpinAxisDials();
  }

  public void ToggleOnBallSpinDials()
  {
    ToggleSpinAxis(false);
    siblingNumericDisplay.ToggleOnBallSpinDials();
  }

  /// <summary>
  /// Swaps back spin and side spin for spin axis and total spin. It then re-animates so the dials
  /// just shown get the current shot's values.
  /// </summary>
  private void ToggleSpinAxis(bool spinAxisOn)
  {
    backSpin.gameObject.SetActive(!spinAxisOn);
    sideSpin.gameObject.SetActive(!spinAxisOn);

    spinAxis.gameObject.SetActive(spinAxisOn);
    totalSpin.gameObject.SetActive(spinAxisOn);

    AnimateData();
  }

  /// <summary>
  /// Sets both the GameObject's active state and the button's enabled flag.
  /// </summary>
  public void ToggleDeleteShot(bool isActive)
  {
    deleteShotButton.gameObject.SetActive(isActive);
    deleteShotButton.enabled = isActive;
  }
}
