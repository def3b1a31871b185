/*
 * Checks that the about panel shows the software version and NOT CONNECTED while the emulated unit
 * reports no box. One frame after a connection appears, it should show the unit's serial, Emulator
 * firmware and a login prompt. After login, the prompt should give way to the register button at
 * some point between five and seven seconds.
 */
using System;
using System.IO;
using DalviRel.Security;
using UnityEngine;
using Xunit;

namespace AppTests
{
	public class AboutPanelTests : SceneTest
	{
		[Fact]
		public void AboutPanelShowsTheUnitAndRefreshesOnConnectionAndMMSData()
		{
			// A fresh folder per run keeps files written under persistentDataPath apart between
			// runs; it is deleted after Quit.
			Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "apptest-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Application.persistentDataPath);
			Security.SecurityWrapperService service = Make<Security.SecurityWrapperService>("SecurityWrapperService");
			service.networkState = NetworkState.TransmissionStopped;
			service.debugData.UseDeviceEmulator = true;
			service.debugData.ESNNumber = "REE100000001";
			service.debugData.MmsData = new MMSData();
			service.debugData.RipeHelperState = new RIPEHelperState { isBoxConnected = 0 };
			ApplicationDataManager user = Make<ApplicationDataManager>("ApplicationDataManager");
			AboutPanel about = Make<AboutPanel>("AboutPanel");
			UILabel version = Make<UILabel>("Version", about), serial = Make<UILabel>("Serial", about);
			UILabel firmware = Make<UILabel>("Firmware", about), registeredTo = Make<UILabel>("RegisteredTo", about);
			GameObject register = Make<UIButton>("Register", about).gameObject;
			Wire(about, "softwareVersionLabel", version);
			Wire(about, "unitSerialNumberLabel", serial);
			Wire(about, "firmwareVersionLabel", firmware);
			Wire(about, "registeredToLabel", registeredTo);
			Wire(about, "registerDeviceButton", register);
			// Begin gives only Awake and OnEnable, with no frame in between, so the first checks
			// see what the panel sets when it wakes.
			PlayerLoop.Begin();

			Assert.Equal(SoftwareVersion.Version, version.text);
			Assert.Equal(new[] { "NOT CONNECTED", "NOT CONNECTED", "NOT CONNECTED" }, new[] { serial.text, firmware.text, registeredTo.text });
			Assert.False(register.activeSelf);

			service.debugData.RipeHelperState = new RIPEHelperState { isBoxConnected = 1 };
			PlayerLoop.Frame();
			Assert.Equal(new[] { "REE100000001", "Emulator", "PLEASE LOG IN" }, new[] { serial.text, firmware.text, registeredTo.text });
			Assert.True(registeredTo.gameObject.activeSelf);

			user.isUserLoggedIn = true;
			// With 1/60 s frames this is 300 frames; Run's small tolerance keeps float drift in
			// Time.time from adding one more.
			PlayerLoop.Run(5f);
			Assert.False(register.activeSelf);
			PlayerLoop.Run(2f);
			Assert.True(register.activeSelf);
			Assert.False(registeredTo.gameObject.activeSelf);

			PlayerLoop.Quit();
			Directory.Delete(Application.persistentDataPath, true);
		}
	}
}
