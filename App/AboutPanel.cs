/*
 * Fills an about screen with the software version, the connected unit's serial and firmware
 * version, and a registration line. The values refresh when the panel is enabled, when a device
 * connects, and when the security service raises OnMMSDataReady. Handlers are added on enable and
 * removed on disable, so a hidden panel gets no updates.
 */
using UnityEngine;
using System;

public class AboutPanel : MonoBehaviour {

	[SerializeField]
	private UILabel softwareVersionLabel;
	[SerializeField]
	private UILabel unitSerialNumberLabel;
	[SerializeField]
	private UILabel firmwareVersionLabel;
	[SerializeField]
	private UILabel registeredToLabel;
	[SerializeField]
	private GameObject registerDeviceButton;
	
	void OnEnable () {

		UpdateValues();

		Security.SecurityWrapperService.Wrapper.addOnDeviceConnectedEventHandler(OnDeviceConnected);
		Security.SecurityWrapperService.Instance.OnMMSDataReady += UpdateValues;
	}
	
	void OnDisable() {

		Security.SecurityWrapperService.Wrapper.delOnDeviceConnectedEventHandler(OnDeviceConnected);
		Security.SecurityWrapperService.Instance.OnMMSDataReady -= UpdateValues;
	}

	private void OnDeviceConnected() {

		UpdateValues();
	}
	
	private void UpdateValues() {

		// Make SURE our software version matches the version with which we want to stamp with our media
		softwareVersionLabel.text = SoftwareVersion.Version;

		// With no device connected, both hardware labels read NOT CONNECTED and the wrapper's
		// getters are not called.
		unitSerialNumberLabel.text = (Security.SecurityWrapperService.Wrapper.IsConnected ? Security.SecurityWrapperService.Wrapper.GetSerial() : "NOT CONNECTED");

		firmwareVersionLabel.text = (Security.SecurityWrapperService.Wrapper.IsConnected ? Security.SecurityWrapperService.Wrapper.GetFWVersion() : "NOT CONNECTED");
		
		string registeredTo = "NOT CONNECTED";

		// Connected and logged in shows the register button. Connected but logged out hides it and
		// asks the user to log in. Disconnected hides it and keeps NOT CONNECTED.
		if (Security.SecurityWrapperService.Wrapper.IsConnected) {

			if (ApplicationDataManager.instance.isUserLoggedIn) {

				ShowRegisterButton(true);
			}
			else {
				
				ShowRegisterButton(false);
				registeredTo = "PLEASE LOG IN";
			}
		}
		else {

			ShowRegisterButton(false);
		}
		
		registeredToLabel.text = registeredTo;
	}
	
	/// <summary>
	/// The button and the registered-to label are opposites, so exactly one of the two is active.
	/// </summary>
	private void ShowRegisterButton(bool show) {

		NGUITools.SetActive(registerDeviceButton, show);
		NGUITools.SetActive(registeredToLabel.gameObject, !show);
	}
}
