using UnityEngine;
using System;
using DalviRel.Security;
using DalviRel.Security.Core;
using DalviRel.Security.Interfaces;
using DalviRel.Security.Win;

namespace Security {

	/// <summary>
	/// Hosts the security wrapper in the scene: it is the wrapper's service (log, saved settings,
	/// data folder, settings below, which a host sets before Awake), starts the wrapper in Awake,
	/// updates it every frame and passes its MMS-data-ready on.
	/// </summary>
	public class SecurityWrapperService : MonoBehaviour, ISecurityWrapperService {

		public static SecurityWrapperService Instance;

		public static SecurityWrapper Wrapper;

		public event Action OnMMSDataReady;

		public DebugData debugData = new DebugData();
		public Options options = new Options();
		public NetworkState networkState = NetworkState.Available;

		private readonly ILogger logger = new UnityLogger();
		private readonly ISaver saver = new PlayerPrefsSaver();

		public ILogger Logger { get { return logger; } }
		public ISaver Saver { get { return saver; } }
		public NetworkState NetworkState { get { return networkState; } }
		public string PersistentDataPath { get { return Application.persistentDataPath; } }
		public DebugData DebugData { get { return debugData; } }
		public Options Options { get { return options; } }

		void Awake () {

			Instance = this;
			Wrapper = SecurityWrapper.Init(this);
			Wrapper.OnMMSDataReady += RaiseMMSDataReady;
		}

		void Update () {

			Wrapper.Update(Time.deltaTime);
		}

		void OnApplicationQuit () {

			Wrapper.OnApplicationQuit();
		}

		private void RaiseMMSDataReady() {

			if(OnMMSDataReady != null) {
				OnMMSDataReady();
			}
		}

		private class UnityLogger : ILogger {

			public void Log(string message) { Debug.Log(message); }
			public void LogError(string message) { Debug.LogError(message); }
			public void LogWarning(string message) { Debug.LogWarning(message); }
		}

		private class PlayerPrefsSaver : ISaver {

			public string GetString(string key) { return PlayerPrefs.GetString(key); }
			public string GetString(string key, string defaultValue) { return PlayerPrefs.GetString(key, defaultValue); }
			public void SetString(string key, string value) { PlayerPrefs.SetString(key, value); }
		}
	}
}
