/*
 * Sets up one shared wrapper around a launch unit and advances it once per host frame. Init builds
 * the instance, which restores or creates a saved client ID, picks a real or emulated device,
 * hooks its connect, data-ready and shot events, and registers the MMS controller and the shot
 * counter as updatables. Each Update runs due delayed jobs, then the updatables, then the device,
 * and finally a pending MMS write once the unit's own data has arrived. When that data arrives the
 * licence is checked, the shot counter is compared, and OnMMSDataReady is raised.
 */
using System;
using System.Collections.Generic;
using DalviRel.Security;
using DalviRel.Security.Interfaces;

namespace DalviRel.Security.Win
{
    /// <summary>
    /// The part of the wrapper that the host creates and drives: it picks the unit, starts the MMS
    /// controller and the shot counter, and updates them once a frame.
    /// </summary>
    public partial class SecurityWrapper
    {
        private const string ClientGuidKey = "ClientGuid";
        /// <summary>
        /// Both grace periods, in days, are passed to LicenseValidator.Validate on every licence
        /// check.
        /// </summary>
        private const int NewSystemGraceDays = 30;
        private const int GraceDays = 30;

        private readonly List<IUpdatable> _updatables = new List<IUpdatable>();
        /// <summary>
        /// Each entry pairs the remaining delay, in the unit of Update's deltaTime, with the job to
        /// run.
        /// </summary>
        private readonly List<KeyValuePair<float, Action>> _delayedJobs = new List<KeyValuePair<float, Action>>();

        public AbstractDevice _device;
        private MMSController _mmsController;
        private TotalShotsCounter _totalShotsCounter;

        private float _deltaTime;
        private string lastActiveEsn;
        private string _clientGuid;
        /// <summary>
        /// Set once the unit's MMS data has been read; until then Update holds back a requested
        /// write.
        /// </summary>
        private bool _isRequestToMMSServerCompleted;

        public static SecurityWrapper Instance { get; private set; }

        public ISecurityWrapperService Service { get; private set; }

        /// <summary>
        /// Raised after the unit's MMS data is ready and the licence was checked.
        /// </summary>
        public event Action OnMMSDataReady = delegate { };

        /// <summary>
        /// The last licence check's result; null until the first check.
        /// </summary>
        public MmsValidationResult? MmsValidation { get; private set; }
        public string Header { get; private set; }
        public string Body { get; private set; }

        /// <summary>
        /// When set, Update writes CurrentDeviceMMSData to the connected unit once the unit's own
        /// data has been read, so a shot before then does not overwrite the unit's membership.
        /// </summary>
        public bool IsNeedWriteMMSToDevice { get; set; }

        public static SecurityWrapper Init(ISecurityWrapperService service)
        {
            // Instance and Service are set before Start, so code run from Start can already reach
            // both through Instance; each call replaces Instance with a new wrapper.
            Instance = new SecurityWrapper();
            Instance.Service = service;
            Instance.Start();
            return Instance;
        }

        private void Start()
        {
            // An empty stored value counts as missing: a fresh GUID is made and saved, so later
            // runs read the same ID.
            _clientGuid = Service.Saver.GetString(ClientGuidKey, string.Empty);
            if (string.IsNullOrEmpty(_clientGuid))
            {
                _clientGuid = Guid.NewGuid().ToString();
                Service.Saver.SetString(ClientGuidKey, _clientGuid);
            }

            _device = Service.DebugData != null && Service.DebugData.UseDeviceEmulator ? new DeviceEmulator() : new Device();
            // Handlers are attached before Start, so events the device raises while starting are
            // not missed.
            _device.OnDeviceConnected += OnDeviceConnected;
            _device.OnMMSDataReady += OnDeviceMMSDataReady;
            _device.OnShotReady += OnDeviceShotReady;
            _device.Start();
            lastActiveEsn = GetSerial();

            _mmsController = new MMSController();
            // Update calls updatables in list order, so the controller runs before the counter
            // each frame.
            AddUpdatable(_mmsController);
            _totalShotsCounter = new TotalShotsCounter();
            AddUpdatable(_totalShotsCounter);
        }

        public void Update(float deltaTime)
        {
            _deltaTime = deltaTime;

            // The snapshot lets jobs be removed and re-added while looping, and a job scheduled by
            // another job waits until the next Update. Example with frames of 0.2: a delay of 0.5
            // becomes about 0.3, then about 0.1, and the job runs on the third frame, since a
            // remainder no larger than deltaTime fires.
            foreach (KeyValuePair<float, Action> job in _delayedJobs.ToArray())
            {
                _delayedJobs.Remove(job);
                if (job.Key > deltaTime)
                {
                    _delayedJobs.Add(new KeyValuePair<float, Action>(job.Key - deltaTime, job.Value));
                }
                else
                {
                    job.Value();
                }
            }

            // An updatable removed by another one's callback in this pass is not updated.
            foreach (IUpdatable updatable in _updatables.ToArray())
            {
                if (_updatables.Contains(updatable))
                {
                    updatable.Update();
                }
            }

            _device.Update();

            if (IsNeedWriteMMSToDevice && IsConnected && _isRequestToMMSServerCompleted)
            {
                // Cleared before writing so the data is sent once; success and failure are only
                // logged.
                IsNeedWriteMMSToDevice = false;
                _device.SetMMSData(CurrentDeviceMMSData.PackToString(1024),
                    result => Service.Logger.Log("MMS written to device"),
                    result => Service.Logger.LogError("Writing MMS to device failed: " + result));
            }
        }

        public void OnApplicationQuit()
        {
            _device.OnApplicationQuit();
        }

        /// <summary>
        /// Static, so Init must have run; the job runs once, on the first Update whose deltaTime
        /// reaches its remaining delay.
        /// </summary>
        public static void StartDelayedJob(float delay, Action job)
        {
            Instance._delayedJobs.Add(new KeyValuePair<float, Action>(delay, job));
        }

        public void AddUpdatable(IUpdatable updatable)
        {
            // Null and already listed updatables are ignored, so one object is never updated twice
            // in a frame.
            if (updatable != null && !_updatables.Contains(updatable))
            {
                _updatables.Add(updatable);
            }
        }

        public void RemoveUpdatable(IUpdatable updatable)
        {
            _updatables.Remove(updatable);
        }

        public void addOnDeviceConnectedEventHandler(Action handler)
        {
            _device.OnDeviceConnected += handler;
        }

        public void delOnDeviceConnectedEventHandler(Action handler)
        {
            _device.OnDeviceConnected -= handler;
        }

        public bool IsConnected
        {
            get { return _device.IsConnected(); }
        }

        public string GetSerial()
        {
            return _device.GetSerial();
        }

        public string GetFWVersion()
        {
            return _device.GetFWVersion();
        }

        public string NoESN
        {
            get { return AbstractDevice.sNoESN; }
        }

        public string SelectedMMSService
        {
            // A null or empty address in Options falls back to the service's default.
            get { return string.IsNullOrEmpty(Service.Options.MMSServiceUrl) ? MMSDataService.DefaultService : Service.Options.MMSServiceUrl; }
        }

        private static string DevKey
        {
            // Read through Instance, so Init must have run.
            get { return Instance.Service.Options.DevKey; }
        }

        public MMSData CurrentDeviceMMSData
        {
            get { return _device.currentMMSData; }
        }

        public short TotalShotsTaken
        {
            get { return CurrentDeviceMMSData.TotalShotsTaken; }
        }

        public DateTime TotalShotsLastSaveDate
        {
            get { return CurrentDeviceMMSData.TotalShotsTakenLastUpdatedDate; }
        }

        /// <summary>
        /// Writes the packed MMS data to the connected unit; with no unit connected, or when asked
        /// for, the data is only kept in the device cache.
        /// </summary>
        public void TryToWriteMMS(string data, bool onlyToCache)
        {
            if (onlyToCache || !IsConnected)
            {
                _device.SetMMSDataToCache(data);
                return;
            }

            _device.SetMMSData(data,
                result => Service.Logger.Log("MMS from the server written to device"),
                result => Service.Logger.LogError("Writing MMS to device failed: " + result));
        }

        private void OnDeviceConnected()
        {
            lastActiveEsn = GetSerial();
        }

        private void OnDeviceShotReady(RIPEHelperState state)
        {
            // Every shot adds one, whatever state the device reports.
            _totalShotsCounter.Add(1);
        }

        private void OnDeviceMMSDataReady()
        {
            // This flag lets Update carry out a pending IsNeedWriteMMSToDevice write.
            _isRequestToMMSServerCompleted = true;
            MMSData mmsData = CurrentDeviceMMSData;
            // A non-empty member last name is passed as the membership flag, and both grace
            // periods are 30 days.
            LicenseValidationResult result = LicenseValidator.Validate(mmsData.MembershipPackDate, mmsData.MembershipExpireDate,
                !string.IsNullOrEmpty(mmsData.MemberLastName), NewSystemGraceDays, GraceDays, Service, GetSerial());
            MmsValidation = result.MmsValidationResult;
            Header = result.Header;
            Body = result.Body;
            Service.Logger.Log("License check: " + MmsValidation + ". " + Header + ". " + Body);

            // The counter is compared with the unit's own count first, then with the server's
            // data.
            _totalShotsCounter.CompareWithDeviceCounter(mmsData.TotalShotsTaken);
            _totalShotsCounter.CompareWithServerData();
            // Raised last, so handlers already see MmsValidation, Header and Body for this check.
            OnMMSDataReady();
        }
    }
}
