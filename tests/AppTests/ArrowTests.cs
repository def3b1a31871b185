/*
 * Checks that each arrow behaviour turns its pointer by 180° and mirrors its positions by the sign
 * of the stored shot. It also checks that ArrowAnimation places, hides and fades in its arrow over
 * about sixty frames, and that ArcArrowAnimation puts its points on a circle round its pivot.
 */
using UnityEngine;
using Xunit;

namespace AppTests
{
	public class ArrowTests : SceneTest
	{
		[Fact]
		public void ArrowsPointAndFadeByTheSignOfTheShot()
		{
			CFlightDataStorage storage = Make<CFlightDataStorage>("FlightData");
			ArrowAnimation arrow = Arrow("Arrow");
			ArcArrowAnimation launch = Make<ArcArrowAnimation>("LaunchArc");
			// Radius 100 round the origin with a 270° base rotation; the arc checks at the end
			// depend on these numbers.
			launch.pivotPoint = Vector3.zero;
			launch.startPosition = new Vector3(100, 0, 0);
			launch.startingRotation = 270;
			OfflineArrowPoint offline = Make<OfflineArrowPoint>("OfflinePoint");
			offline.arrow = Make<UISprite>("Arrow", offline);
			SideAngleArrowPoint sideAngle = Make<SideAngleArrowPoint>("SideAnglePoint");
			sideAngle.arrow = Make<UISprite>("Arrow", sideAngle);
			SideSpinArrowPoint spin = Make<SideSpinArrowPoint>("SideSpinPoint");
			spin.label = new GameObject("Label"); spin.ballArrow = new GameObject("Ball"); spin.arrow = new GameObject("Arrow");
			// A positive side spin is expected to put the arrow at its right position but the ball
			// arrow and label at their left ones; a negative spin swaps all three.
			spin.arrowLeftXPos = -5; spin.arrowRightXPos = 5; spin.ballArrowLeftXPos = -3; spin.ballArrowRightXPos = 3;
			spin.labelLeftXPos = -9; spin.labelRightXPos = 9;

			PlayerLoop.Begin();
			PlayerLoop.Frame(); // no shot yet: every pointer the default way
			Assert.Equal(new[] { 0f, 0f, 0f, 9f }, new[] { offline.arrow.transform.localEulerAngles.z, sideAngle.arrow.transform.localEulerAngles.z, spin.arrow.transform.localEulerAngles.z, spin.label.transform.localPosition.x });
			storage.AddFlight(Shot(200, 10, 7, side: 3, sideSpin: 250));
			PlayerLoop.Frame();
			Assert.Equal(new Vector3(100, 0, 0), launch.transform.localPosition);
			// The shot alone leaves ArrowAnimation's arrow hidden; only AnimateArrow shows it.
			Assert.Equal(0, Alpha(arrow.arrow));
			Assert.Equal(180, offline.arrow.transform.localEulerAngles.z);
			Assert.Equal(180, sideAngle.arrow.transform.localEulerAngles.z);
			Assert.Equal(new[] { 5f, -3f, -9f, 180f }, new[] { spin.arrow.transform.localPosition.x, spin.ballArrow.transform.localPosition.x, spin.label.transform.localPosition.x, spin.arrow.transform.localEulerAngles.z });

			storage.AddFlight(Shot(200, 10, -7, side: -3, sideSpin: -250));
			PlayerLoop.Frame();
			Assert.Equal(0, offline.arrow.transform.localEulerAngles.z);
			Assert.Equal(0, sideAngle.arrow.transform.localEulerAngles.z);
			Assert.Equal(new[] { -5f, 3f, 9f, 0f }, new[] { spin.arrow.transform.localPosition.x, spin.ballArrow.transform.localPosition.x, spin.label.transform.localPosition.x, spin.arrow.transform.localEulerAngles.z });

			arrow.AnimateArrow(12);
			Assert.Equal(new Vector3(50, 0, 0), arrow.arrow.transform.localPosition);
			Assert.Equal(new Vector3(0, 180, 0), arrow.arrow.transform.localEulerAngles);
			Assert.Equal(180, arrow.ballArrow.transform.localEulerAngles.z);
			Assert.Equal(80, arrow.label.transform.localPosition.x);
			// Alpha is about half after 30 frames and full after 61, so the fade spans roughly
			// sixty frames.
			PlayerLoop.Frames(30);
			Assert.InRange(Alpha(arrow.arrow), 0.4f, 0.6f);
			PlayerLoop.Frames(31);
			Assert.Equal(1, Alpha(arrow.arrow));
			Assert.Equal(1, Alpha(arrow.ballArrow));

			arrow.AnimateArrow(-12);
			Assert.InRange(Alpha(arrow.arrow), 0, 0.02f); // hidden, then one fade-in step
			// A negative value mirrors every position: arrow -50, ball arrow -20, label -80.
			Assert.Equal(new[] { -50f, -20f, -80f }, new[] { arrow.arrow.transform.localPosition.x, arrow.ballArrow.transform.localPosition.x, arrow.label.transform.localPosition.x });

			arrow.Init();
			arrow.AnimateArrow(1, 1.5f, true); // inside the centre band: label centred, arrow stays hidden
			Assert.Equal(0, arrow.label.transform.localPosition.x);
			Assert.Equal(0, Alpha(arrow.arrow));
			// A value of 2 lies outside the 1.5 band, so the label moves back to its offset of 80.
			arrow.AnimateArrow(2, 1.5f, true);
			Assert.Equal(80, arrow.label.transform.localPosition.x);

			// At 90° with radius 100 the point is (100·cos 90°, 100·sin 90°) = (0, 100), and z is
			// 270 + 90 = 360.
			launch.PositionArcArrow(90, 0);
			Assert.Equal(0, launch.transform.localPosition.x, 3);
			Assert.Equal(100, launch.transform.localPosition.y, 3);
			Assert.Equal(360, launch.transform.localEulerAngles.z);
			// At 30° the side arc gives (-100·sin 30°, 100·cos 30°) = (-50, 86.603), and z 390 is
			// left unwrapped; y is compared to two places because 86.603 is itself rounded.
			launch.PoisitionSideArcArrow(30, 0);
			Assert.Equal(-50, launch.transform.localPosition.x, 3);
			Assert.Equal(86.603f, launch.transform.localPosition.y, 2);
			Assert.Equal(390, launch.transform.localEulerAngles.z);
		}
	}
}
