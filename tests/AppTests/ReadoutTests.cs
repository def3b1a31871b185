/*
 * Builds one scene with flight storage, a game manager, a NumericDisplays HUD, its sibling
 * NumericDisplayStatic and an inactive pause menu. It then feeds in stored shots and follows both
 * readouts through the count animation, carry and total switching, average and spin-dial toggles,
 * replay, pause, forced zero, deletion, an invalid shot, long-drive panels and a new session. The
 * static display's dials are non-public fields, reached by name through S.
 */
using UnityEngine;
using Xunit;

namespace AppTests
{
	public class ReadoutTests : SceneTest
	{
		/// <summary>
		/// These are field names on NumericDisplayStatic; each gets its own dial, and S reads the
		/// same names back.
		/// </summary>
		static readonly string[] staticDials = { "backSpin", "launchAngle", "ballSpeed", "clubSpeed", "sideAngle", "sideSpin",
			"mainDistanceDisplay", "secondaryDistanceDisplay", "avgTotal", "avgCarry", "offline", "spinAxis", "totalSpin" };

		CFlightDataStorage storage;
		CGameManager game;
		NumericDisplays hud;
		NumericDisplayStatic side;
		PauseMenu pause;
		GameObject hudOfflineGraph;

		static string V(NumericData d) { return d.valueLabel.text; }
		/// <summary>
		/// Reads a non-public instance field by reflection. A wrong name makes GetField return
		/// null, so GetValue then throws NullReferenceException.
		/// </summary>
		static NumericData S(NumericDisplayStatic s, string dial) { return (NumericData)typeof(NumericDisplayStatic).GetField(dial, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(s); }

		void Build()
		{
			storage = Make<CFlightDataStorage>("FlightData");
			game = Make<CGameManager>("GameManager");
			game.isReplayReady = true;

			side = Make<NumericDisplayStatic>("StaticDisplay");
			foreach (string dial in staticDials) Wire(side, dial, Dial(dial, side));
			side.sideSpinArrow = Arrow("SideSpinArrow", side);
			side.sideAngleArrow = Arrow("SideAngleArrow", side);
			side.offlineArrow = Arrow("OfflineArrow", side);
			side.spinAxisArrow = Arrow("SpinAxisArrow", side);
			side.deleteShotButton = Make<UIButton>("DeleteShot", side);
			side.deleteButtonLabel = Make<UILabel>("DeleteLabel", side.deleteShotButton);
			side.lineGraphManager = Make<LineGraphManager>("Graph", side);

			hud = Make<NumericDisplays>("Displays");
			hud.backSpin = Dial("BackSpin", hud); hud.launchAngle = Dial("LaunchAngle", hud);
			hud.ballSpeed = Dial("BallSpeed", hud); hud.clubSpeed = Dial("ClubSpeed", hud);
			hud.sideAngle = Dial("SideAngle", hud); hud.sideSpin = Dial("SideSpin", hud);
			hud.secondaryDistanceDisplay = Dial("Secondary", hud);
			hud.avgTotal = Dial("AvgTotal", hud); hud.avgCarry = Dial("AvgCarry", hud);
			hud.totalSpin = Dial("TotalSpin", hud); hud.spinAxis = Dial("SpinAxis", hud);
			hud.practiceOffline = Dial("PracticeOffline", hud); hud.challengeOffline = Dial("ChallengeOffline", hud);
			hud.practiceTotalYds = Dial("PracticeTotal", hud); hud.challengeTotalYds = Dial("ChallengeTotal", hud);
			hud.sideSpinArrow = Arrow("SideSpinArrow", hud); hud.sideAngleArrow = Arrow("SideAngleArrow", hud);
			hud.spinAxisArrow = Arrow("SpinAxisArrow", hud);
			hud.practiceOfflineArrow = Arrow("PracticeOfflineArrow", hud);
			hud.challengeOfflineArrow = Arrow("ChallengeOfflineArrow", hud);
			// offlineArrow is the practice arrow object itself, so checks on practiceOfflineArrow
			// see whatever is set through either field.
			hud.offlineArrow = hud.practiceOfflineArrow;
			hud.practicePanels = new[] { hud.practiceOffline.gameObject, hud.practiceTotalYds.gameObject, hud.practiceOfflineArrow.gameObject };
			hud.challengePanels = new[] { hud.challengeOffline.gameObject, hud.challengeTotalYds.gameObject, hud.challengeOfflineArrow.gameObject };
			hud.deleteShotButton = Make<UIButton>("DeleteShot", hud);
			hud.replayShotButton = Make<UIButton>("ReplayShot", hud);
			hud.siblingNumericDisplay = side;
			hud.lineGraphManager = Make<LineGraphManager>("Graph", hud);

			pause = Make<PauseMenu>("PauseMenu");
			hudOfflineGraph = new GameObject("HUDOfflineGraph");
			pause.HUDOfflineGraph = hudOfflineGraph;
			// The pause menu is inactive when Begin runs, so Begin skips it; its first Awake and
			// OnEnable come when the test activates it.
			pause.gameObject.SetActive(false);

			PlayerLoop.Begin();
			hud.SetPanels();
			// Begin has already run, so this frame only gives each awoken behaviour its Start.
			PlayerLoop.Frame();
		}

		/// <summary>
		/// Counts only direct children that are themselves active, so hidden graph lines are left
		/// out.
		/// </summary>
		static int ActiveLines(LineGraphManager g)
		{
			int n = 0;
			for (int i = 0; i < g.transform.childCount; i++) if (g.transform.GetChild(i).gameObject.activeSelf) n++;
			return n;
		}

		[Fact]
		public void StoredShotFillsBothDisplaysAndTheControlsFollowIt()
		{
			Build();
			Assert.True(hud.practiceOffline.gameObject.activeSelf);
			Assert.False(hud.challengeOffline.gameObject.activeSelf);
			Assert.False(hud.replayShotButton.gameObject.activeSelf);

			// One frame lets the displays take the shot before AnimateData. The next frame shows
			// the count still under way, and a second of frames finishes it.
			storage.AddFlight(Shot(180, 20, -12.4f));
			PlayerLoop.Frame();
			hud.AnimateData();
			PlayerLoop.Frame();
			Assert.NotEqual("3000", V(hud.backSpin)); // still counting up
			PlayerLoop.Run(1);

			// Carry 180 appears as the secondary figure with total 200 as the main one, and the
			// averages of a single shot equal it; offline -12.4 reads -12.
			Assert.Equal(new[] { "3000", "12", "140", "95", "-3", "-400", "5", "3100" },
				new[] { V(hud.backSpin), V(hud.launchAngle), V(hud.ballSpeed), V(hud.clubSpeed), V(hud.sideAngle), V(hud.sideSpin), V(hud.spinAxis), V(hud.totalSpin) });
			Assert.Equal("200", V(hud.practiceTotalYds));
			Assert.Equal("180", V(hud.secondaryDistanceDisplay));
			Assert.Equal("200", V(hud.avgTotal));
			Assert.Equal("180", V(hud.avgCarry));
			Assert.Equal("-12", V(hud.practiceOffline));
			foreach (string dial in new[] { "backSpin", "sideSpin", "mainDistanceDisplay", "avgTotal", "offline" })
				Assert.NotEqual("0", V(S(side, dial)));
			Assert.Equal("200", V(S(side, "mainDistanceDisplay")));
			// A negative offline puts the HUD arrow at -50, fully faded in on both displays.
			Assert.Equal(-50, hud.practiceOfflineArrow.arrow.transform.localPosition.x);
			Assert.Equal(1, Alpha(hud.practiceOfflineArrow.arrow));
			Assert.Equal(1, Alpha(side.offlineArrow.arrow));
			// Each display shows one active graph line for the one stored shot.
			Assert.Equal(1, ActiveLines(hud.lineGraphManager));
			Assert.Equal(1, ActiveLines(side.lineGraphManager));
			Assert.True(hud.replayShotButton.gameObject.activeSelf && hud.replayShotButton.isEnabled);
			Assert.True(hud.deleteShotButton.gameObject.activeSelf && side.deleteShotButton.gameObject.activeSelf);

			// Carry mode puts carry 180 in the main practice dial and moves total 200 into the
			// static display's secondary dial, which is retitled TOTAL.
			hud.SwitchToCarry();
			PlayerLoop.Frame();
			Assert.Equal("180", V(hud.practiceTotalYds));
			Assert.Equal("CARRY DISTANCE", hud.practiceTotalYds.titleLabel.text);
			Assert.Equal("TOTAL", S(side, "secondaryDistanceDisplay").titleLabel.text);
			Assert.Equal("200", V(S(side, "secondaryDistanceDisplay")));

			// Both displays switch together: averages to carry, then the spin dials to spin axis
			// and total spin, then back to back spin.
			hud.ToggleAverageDisplay();
			Assert.False(hud.avgTotal.gameObject.activeSelf || side.avgTotalDisplay.gameObject.activeSelf);
			Assert.True(hud.avgCarry.gameObject.activeSelf && side.avgCarryDisplay.gameObject.activeSelf);

			hud.ToggleOnSpinAxisDials();
			Assert.False(hud.backSpin.gameObject.activeSelf || S(side, "sideSpin").gameObject.activeSelf);
			Assert.True(hud.spinAxis.gameObject.activeSelf && S(side, "totalSpin").gameObject.activeSelf);
			hud.ToggleOnBallSpinDials();
			Assert.True(hud.backSpin.gameObject.activeSelf && !S(side, "spinAxis").gameObject.activeSelf);

			// Run lets any count finish first, so the replay can be seen restarting the count
			// below its final 3000.
			PlayerLoop.Run(1);
			PlayerLoop.SendMessage("Displays", "ReplayShot");
			PlayerLoop.Frame();
			Assert.NotEqual("3000", V(hud.backSpin));
			PlayerLoop.Run(1);
			Assert.Equal("3000", V(hud.backSpin));

			// Opening and closing the pause menu brings the hidden graph back, and the offline
			// dial then reads 12 without its sign.
			pause.gameObject.SetActive(true);
			hudOfflineGraph.SetActive(false);
			pause.gameObject.SetActive(false);
			Assert.True(hudOfflineGraph.activeSelf);
			Assert.Equal("12", V(hud.practiceOffline));

			// Only the main distance is forced to zero; in carry mode the secondary dial still
			// shows total 200.
			hud.ForceDistanceDisplayZero(true);
			PlayerLoop.Frame();
			Assert.Equal("0", V(hud.practiceTotalYds));
			Assert.Equal("200", V(hud.secondaryDistanceDisplay));
			hud.ForceDistanceDisplayZero(false);

			storage.AddFlight(Shot(100, 10, 0));
			PlayerLoop.Frame();
			// Deleting the newest shot zeroes the current dials but keeps the first shot's
			// averages. The static graph loses its active lines, while the HUD graph keeps one
			// child.
			hud.DeleteCurrentShot();
			Assert.Equal(new[] { "0", "0", "0" }, new[] { V(hud.backSpin), V(S(side, "backSpin")), V(hud.practiceOffline) });
			Assert.Equal("200", V(S(side, "avgTotal")));
			Assert.Equal("200", V(hud.avgTotal));
			Assert.Equal("180", V(hud.avgCarry));
			Assert.Equal(0, ActiveLines(side.lineGraphManager));
			Assert.Equal(1, hud.lineGraphManager.transform.childCount);
			Assert.False(hud.deleteShotButton.gameObject.activeSelf || side.deleteShotButton.gameObject.activeSelf);
			// One frame later the replay button is back, but delete stays hidden.
			PlayerLoop.Frame();
			Assert.True(hud.replayShotButton.gameObject.activeSelf);
			Assert.False(hud.deleteShotButton.gameObject.activeSelf);

			// An invalid shot hides both replay and delete.
			storage.AddFlight(Shot(150, 10, 3, valid: false));
			PlayerLoop.Frame();
			Assert.False(hud.replayShotButton.gameObject.activeSelf || hud.deleteShotButton.gameObject.activeSelf);

			// Long drive swaps the practice panels for the challenge ones once SetPanels runs, and
			// replay stays hidden.
			game.currentGameType = CGameManager.GAME_RULES_TYPE.LONG_DRIVE;
			hud.SetPanels();
			storage.AddFlight(Shot(220, 15, 8));
			PlayerLoop.Frame();
			Assert.True(hud.challengeOffline.gameObject.activeSelf && !hud.practiceTotalYds.gameObject.activeSelf);
			Assert.Equal("220", V(hud.challengeTotalYds)); // carry is still the main figure
			Assert.False(hud.replayShotButton.gameObject.activeSelf);

			hud.AnimateData();
			// NewSession removes the HUD's graph lines, hides both buttons and zeroes the
			// challenge offline dial.
			hud.NewSession();
			Assert.Equal(0, hud.lineGraphManager.transform.childCount);
			Assert.False(hud.replayShotButton.gameObject.activeSelf || hud.deleteShotButton.gameObject.activeSelf);
			Assert.Equal("0", V(hud.challengeOffline));
		}
	}
}
