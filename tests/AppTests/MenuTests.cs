/*
 * Four scene tests of menu behaviours: a sliding panel that enters on wake and leaves the menu
 * stack on SlideOut, the pause menu loading Main with or without a game manager, switch controls
 * following their values, and a button that tweens to grey and ignores input tints while grey.
 * Input arrives through PlayerLoop.SendMessage, which sends to the first active object with that
 * name, as a click would.
 */
using UnityEngine;
using Xunit;

namespace AppTests
{
	public class MenuTests : SceneTest
	{
		[Fact]
		public void PanelSlidesInOnWakeAndOutOffTheStack()
		{
			MenuManager menus = Make<MenuManager>("MenuManager");
			SlideInAndOut panel = Make<SlideInAndOut>("Settings");
			// The panel must return to this rest position; the last check shows it starts sliding
			// from x 2048.
			panel.transform.localPosition = new Vector3(10, 20, 0);
			UIAnchor anchor = Make<UIAnchor>("Anchor", panel);
			menus.menuStack.Add(panel);

			// Begin alone starts the slide, and the anchor stays off while the panel moves.
			PlayerLoop.Begin();
			Assert.True(panel.isSliding);
			Assert.False(anchor.enabled);
			PlayerLoop.Frames(10);
			// Ten frames in, x lies strictly between the start and the rest position, so the panel
			// moves over frames rather than jumping.
			Assert.InRange(panel.transform.localPosition.x, 11, 2047);
			PlayerLoop.Run(0.5f);
			Assert.Equal(new Vector3(10, 20, 0), panel.transform.localPosition);
			Assert.True(panel.isVisible && anchor.enabled && !panel.isSliding);

			PlayerLoop.SendMessage("Settings", "SlideOut");
			Assert.False(anchor.enabled);
			// By 0.6 s the slide-out has ended: the object is inactive, the anchor is back on and
			// the stack is empty.
			PlayerLoop.Run(0.6f);
			Assert.False(panel.gameObject.activeSelf || panel.isVisible);
			Assert.True(anchor.enabled);
			Assert.Empty(menus.menuStack);

			// SlideIn acts at once, with no frame needed: the panel is reactivated, sliding, and
			// back at x 2048.
			panel.SlideIn();
			Assert.True(panel.gameObject.activeSelf && panel.isSliding);
			Assert.Equal(2048, panel.transform.localPosition.x);
		}

		[Fact]
		public void PauseMenuGoesBackToMainWithAndWithoutGameManager()
		{
			Make<CGameManager>("GameManager");
			PauseMenu pause = Make<PauseMenu>("PauseMenu");
			PlayerLoop.Frame();
			PlayerLoop.SendMessage("PauseMenu", "LoadMainMenu");
			Assert.Equal("Main", Application.loadedLevelName);

			// Reset destroys every object and clears loadedLevelName, so the second Main can only
			// come from the call below, with no CGameManager left in the scene.
			PlayerLoop.Reset();
			pause = Make<PauseMenu>("PauseMenu");
			// Reset cleared running, so this Frame calls Begin first.
			PlayerLoop.Frame();
			Assert.True(CGameManager.instance == null);
			pause.LoadMainMenu();
			Assert.Equal("Main", Application.loadedLevelName);
		}

		[Fact]
		public void SwitchesFollowTheirValue()
		{
			SliderToggle slider = Make<SliderToggle>("Slider");
			slider.uiToggle = Make<UIToggle>("Toggle", slider);
			slider.uiToggle.value = true;
			slider.toggleSlidder = Make<UISprite>("Knob", slider);
			slider.onLabel = Make<UILabel>("On", slider); slider.offLabel = Make<UILabel>("Off", slider);
			slider.toggleBGOn = new GameObject("BGOn"); slider.toggleBGOff = new GameObject("BGOff");

			Toggle toggle = Make<Toggle>("Toggle");
			toggle.toggleBGField = Make<UISprite>("Field", toggle).gameObject;
			UISprite knob = Make<UISprite>("Switch");
			knob.width = 20;
			toggle.toggleSwitch = knob.gameObject;
			toggle.labelLeft = Make<UILabel>("Left", toggle); toggle.labelRight = Make<UILabel>("Right", toggle);
			int lefts = 0, rights = 0;
			toggle.onToggleLeftDelegate = () => lefts++;
			toggle.onToggleRightDelegate = () => rights++;

			NumPlayerSelect players = Make<NumPlayerSelect>("Players");
			UIToggle[] t = new UIToggle[5];
			for (int i = 0; i < 5; i++) { t[i] = Make<UIToggle>("P" + (i + 2), players); t[i].startsActive = true; }
			players.players02 = t[0]; players.players03 = t[1]; players.players04 = t[2]; players.players05 = t[3]; players.players06 = t[4];

			TargetPracticePreShotInerrupt interrupt = Make<TargetPracticePreShotInerrupt>("PreShot");
			// This one frame wakes and starts every object built above; the checks below test what
			// Start set.
			PlayerLoop.Frame();

			Assert.Equal(-31.63f, slider.toggleSlidder.transform.localPosition.x);
			Assert.True(slider.onLabel.gameObject.activeSelf && !slider.offLabel.gameObject.activeSelf);
			Assert.True(slider.toggleBGOn.activeSelf && !slider.toggleBGOff.activeSelf);
			// SetValue alone leaves the knob where it is. MoveToggle moves it to 49.58 and shows
			// the off label and background, and Reset brings the value back to true.
			slider.SetValue(false);
			Assert.Equal(-31.63f, slider.toggleSlidder.transform.localPosition.x);
			slider.MoveToggle();
			Assert.Equal(49.58f, slider.toggleSlidder.transform.localPosition.x);
			Assert.True(slider.offLabel.gameObject.activeSelf && !slider.onLabel.gameObject.activeSelf && slider.toggleBGOff.activeSelf);
			slider.Reset();
			Assert.True(slider.GetValue() && slider.onLabel.gameObject.activeSelf);

			Assert.Same(toggle.toggleBGField.transform, knob.transform.parent);
			Assert.Equal(40, knob.transform.localPosition.x);
			Assert.Equal(Color.grey, toggle.labelLeft.color);
			// SetState fires no delegate; each SwapState fires only the delegate of the side it
			// lands on, so each count goes up by one.
			toggle.SetState(Toggle.STATE.LEFT);
			Assert.Equal(-40, knob.transform.localPosition.x);
			Assert.Equal(0, lefts + rights);
			toggle.SwapState();
			Assert.Equal(Toggle.STATE.RIGHT, toggle.toggleState);
			Assert.Equal((1, 0), (rights, lefts));
			toggle.SwapState();
			Assert.Equal((1, 1), (rights, lefts));
			// With left selected again, the left label turns green (140, 198, 2 out of 255).
			Assert.Equal(new Color(140f / 255f, 198f / 255f, 2f / 255f), toggle.labelLeft.color);

			Assert.False(t[0].startsActive);
			Assert.Equal(0, players.playersSelected);
			// Toggle i stands for i + 2 players; clearing toggles keeps the last count, so the
			// value stays 6.
			t[2].value = true;
			Assert.Equal(4, players.playersSelected);
			t[4].value = true;
			Assert.Equal(6, players.playersSelected);
			t[2].value = t[4].value = false;
			Assert.Equal(6, players.playersSelected);

			// Interrupting sets the flag and hides the object; resetting restores both.
			interrupt.InterruptPreShotCamera();
			Assert.True(interrupt.userInterrupted);
			Assert.False(interrupt.gameObject.activeSelf);
			interrupt.ResetUserInterrupted();
			Assert.False(interrupt.userInterrupted);
			Assert.True(interrupt.gameObject.activeSelf);
		}

		[Fact]
		public void GreyedButtonTweensAndIgnoresInputTints()
		{
			ButtonSwitchColor button = Make<ButtonSwitchColor>("Button");
			UISprite image = Make<UISprite>("Image", button);
			button.buttonImage = Make<UISprite>("Highlight", button);
			button.buttonImage.color = Color.clear;
			PlayerLoop.Frame();

			// Nine frames in, red lies between grey and white, so the colour is tweened. By about
			// 0.45 s it is grey, and input messages leave the highlight clear.
			button.SetIsGrayedOut(true);
			PlayerLoop.Frames(9);
			Assert.InRange(image.color.r, 0.51f, 0.99f);
			PlayerLoop.Run(0.3f);
			Assert.Equal(Color.grey, image.color);
			PlayerLoop.SendMessage("Button", "OnPress", true);
			PlayerLoop.SendMessage("Button", "OnHover", true);
			PlayerLoop.SendMessage("Button", "OnSelect", false);
			Assert.Equal(Color.clear, button.buttonImage.color);

			button.SetIsGrayedOut(false);
			PlayerLoop.Run(0.35f);
			Assert.Equal(Color.white, image.color);
			// Once no longer greyed, press and hover show the highlight and release clears it;
			// select true clears it and select false shows it again.
			PlayerLoop.SendMessage("Button", "OnPress", true);
			Assert.Equal(Color.white, button.buttonImage.color);
			PlayerLoop.SendMessage("Button", "OnPress", false);
			Assert.Equal(Color.clear, button.buttonImage.color);
			PlayerLoop.SendMessage("Button", "OnHover", true);
			Assert.Equal(Color.white, button.buttonImage.color);
			PlayerLoop.SendMessage("Button", "OnSelect", true);
			Assert.Equal(Color.clear, button.buttonImage.color);
			PlayerLoop.SendMessage("Button", "OnSelect", false);
			Assert.Equal(Color.white, button.buttonImage.color);
		}
	}
}
