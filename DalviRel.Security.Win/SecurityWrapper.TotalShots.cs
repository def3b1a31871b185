/*
 * Keeps a per-ESN shot count, stores it locally as JSON, and reconciles it with the device's MMS
 * counter and a remote shot-count service. TotalShotsCounter holds one TotalShotsData per ESN,
 * keyed by Instance.lastActiveEsn. Set, Add and CompareWithDeviceCounter change the client count,
 * and CheckAndSave then decides whether to push that count to the device MMS data and queue an add
 * request. Get and add requests wait in queues, and Update starts them one at a time;
 * TotalShotsService runs a single HTTP request and reports its result or failure on a later
 * Update. Get replies go into a server map that CompareWithServerData merges into local data,
 * keeping the higher value of each field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using DalviRel.Security.Interfaces;
using DalviRel.Security.JSON;

namespace DalviRel.Security.Win
{
    public partial class SecurityWrapper
    {
        #region Total shots
        private class TotalShotsCounter : IUpdatable
        {
            /// <summary>
            /// CheckAndSave pushes the count to the device once the client count is this many shots
            /// ahead of the device's MMS TotalShotsTaken.
            /// </summary>
            private const int TotalShotsTreshold = 250;
            /// <summary>
            /// The other trigger in CheckAndSave: the number of whole days since
            /// ClientShotCountDate at which a save happens even without enough new shots.
            /// </summary>
            private const int TotalShotsTresholdDays = 15;
            /// <summary>
            /// Saver key under which Serialize writes the whole local map and Deserialize reads it
            /// back.
            /// </summary>
            private const string TotalShotsKey = "TotalShots";

            public short Value { get { return Data.ClientShotCount; } } //only client total shots, without device total shots
            public DateTime LastSaveDate { get { return Data.ClientShotCountDate; } } //only client total shots, without device total shots

            /// <summary>
            /// Local data by ESN. Deserialize creates the map, the Data getter adds missing ESNs,
            /// and CompareWithServerData adds ESNs that only the server knows. Serialize writes
            /// every entry.
            /// </summary>
            private Dictionary<string, TotalShotsData> _totalShotsLocal;
            /// <summary>
            /// Filled by the get result callback with at most one entry per ESN. It is emptied only
            /// after a full merge, so entries wait here while CompareWithServerData exits early.
            /// </summary>
            private Dictionary<string, TotalShotsData> _totalShotsServer;

            private bool _getRequestInProgress;
            private bool _addRequestInProgress;
            /// <summary>
            /// ESNs waiting for a get request. The same ESN can be queued more than once.
            /// </summary>
            readonly Queue<string> _getRequestsQueue;
            /// <summary>
            /// Add payloads that are already URL-escaped JSON strings, built by MakeAddRequest.
            /// </summary>
            readonly Queue<string> _addRequestsQueue;

            private TotalShotsService _service;

            /// <summary>
            /// Deserialize is the only place that assigns _totalShotsLocal, so it must run here
            /// before anything touches Data.
            /// </summary>
            public TotalShotsCounter()
            {
                _service = new TotalShotsService();

                _getRequestsQueue = new Queue<string>();
                _addRequestsQueue = new Queue<string>();

                _totalShotsServer = new Dictionary<string, TotalShotsData>();
                Deserialize();
            }

            /// <summary>
            /// Only queues the currently active ESN. Nothing goes to the network until a later
            /// Update call picks it up.
            /// </summary>
            public void GetFromService()
            {
                _getRequestsQueue.Enqueue(Instance.lastActiveEsn);
            }

            /// <summary>
            /// Each access reads Instance.lastActiveEsn again, so callers act on whichever ESN is
            /// active at that moment. An unseen ESN gets a zeroed entry with 1970 dates, and a get
            /// request is queued so the server's count can replace it.
            /// </summary>
            private TotalShotsData Data
            {
                get
                {
                    if (_totalShotsLocal.ContainsKey(Instance.lastActiveEsn))
                    {
                        return _totalShotsLocal[Instance.lastActiveEsn];
                    }

                    _totalShotsLocal.Add(Instance.lastActiveEsn, new TotalShotsData());
                    GetFromService();
                    return _totalShotsLocal[Instance.lastActiveEsn];
                }
            }

            /// <summary>
            /// Only ever raises the client count. With device 300 and client 280, Set(300) runs.
            /// With device 200 and client 280, nothing changes and nothing is saved.
            /// </summary>
            public void CompareWithDeviceCounter(short deviceTotalShots)
            {
                if (deviceTotalShots > Data.ClientShotCount)
                {
                    Set(deviceTotalShots);
                }
            }

            /// <summary>
            /// Overwrites the client count even with a lower value, then runs the save check.
            /// </summary>
            public void Set(short val)
            {
                Data.ClientShotCount = val;
                CheckAndSave();
            }

            /// <summary>
            /// Adds to the current ESN's client count, then runs the save check. For example, 240
            /// plus 10 gives 250.
            /// </summary>
            public void Add(short val)
            {
                Data.ClientShotCount += val;
                CheckAndSave();
            }

            public void Update()
            {
                // One request is in flight at a time, as the service drops a second call. Each flag
                // is cleared only by that request's success or failure callback.
                if (_getRequestsQueue.Count > 0 && !_getRequestInProgress && !_addRequestInProgress)
                {
                    // Set before the call because CallGet may fail at once when the network is
                    // stopped. Its fail callback then clears this flag within this same Update,
                    // which lets the add block below start.
                    _getRequestInProgress = true;
                    var esn = _getRequestsQueue.Dequeue();
                    CallGetRequest(esn);
                }

                // While a get is in flight this block is skipped, so queued adds wait. Only one
                // queue item is started per Update call.
                if (_addRequestsQueue.Count > 0 && !_addRequestInProgress && !_getRequestInProgress)
                {
                    _addRequestInProgress = true;
                    var addParams = _addRequestsQueue.Dequeue();
                    CallAddRequest(addParams);
                }

                if (_service != null)
                {
                    // Drives TotalShotsService's timeout and result delivery. The callbacks that
                    // clear the in-flight flags run from inside this call.
                    _service.Update();
                }
            }

            public void CompareWithServerData()
            {
                // Merging waits for a device connection and a completed MMS server request. Until
                // then, server entries stay in _totalShotsServer for a later call.
                if (!Instance.IsConnected || !Instance._isRequestToMMSServerCompleted)
                {
                    Instance.Service.Logger.Log("TotalShots. CompareWithServerData stops because : IsDeviceConnected=" + Instance.IsConnected + ", IsRequestToServerComplete=" + Instance._isRequestToMMSServerCompleted);
                    return;
                }

                if (_totalShotsServer.Count == 0)
                {
                    Instance.Service.Logger.Log("TotalShots. CompareWithServerData stops because count of server data = 0");
                    return;
                }

                foreach (var item in _totalShotsServer)
                {
                    Instance.Service.Logger.Log("TotalShots. CompareWithServerData start check for ESN = " + item.Key);
                    if (_totalShotsLocal.ContainsKey(item.Key))
                    {
                        Instance.Service.Logger.Log("TotalShots. CompareWithServerData - local data with ESN " + item.Key + " is available");
                        TotalShotsData total = _totalShotsLocal[item.Key];
                        bool isNeedAdd = false;

                        Instance.Service.Logger.Log("TotalShots. CompareWithServerData LocalData: DeviceShotsCount-"
                            + total.DeviceShotCount + ", DeviceShotsDate-" + total.DeviceShotCountDate.ToString("G") + ", ClientShotsCount-" + total.ClientShotCount
                            + ", ClientShotsDate-" + total.ClientShotCountDate.ToString("G"));

                        Instance.Service.Logger.Log("TotalShots. CompareWithServerData ServerData: DeviceShotsCount-"
                            + item.Value.DeviceShotCount + ", DeviceShotsDate-" + item.Value.DeviceShotCountDate.ToString("G") + ", ClientShotsCount-" + item.Value.ClientShotCount
                            + ", ClientShotsDate-" + item.Value.ClientShotCountDate.ToString("G"));

                        // Each field pair is merged on its own. If the server's device count is
                        // 500 and the local one is 450, the local entry takes 500 and the server's
                        // date. If the server has 400 and local has 450, local keeps its value and
                        // an add is queued to report it.
                        if (item.Value.DeviceShotCount >= total.DeviceShotCount)
                        {
                            total.DeviceShotCount = item.Value.DeviceShotCount;
                            total.DeviceShotCountDate = item.Value.DeviceShotCountDate;
                        }
                        else
                        {
                            isNeedAdd = true;
                        }

                        // When the counts are equal, the server's date replaces the local one.
                        if (item.Value.ClientShotCount >= total.ClientShotCount)
                        {
                            total.ClientShotCount = item.Value.ClientShotCount;
                            total.ClientShotCountDate = item.Value.ClientShotCountDate;
                        }
                        else
                        {
                            isNeedAdd = true;
                        }

                        if (isNeedAdd)
                        {
                                Instance.Service.Logger.Log("TotalShots. CompareWithServerData - start MakeAddRequest");
                                // Queues one add request for each server entry where local was
                                // ahead on either field.
                                MakeAddRequest();
                        }
                    } else
                    {
                        Instance.Service.Logger.Log("TotalShots. CompareWithServerData - local data with ESN " + item.Key +" is not available. Just add to local");

                        Instance.Service.Logger.Log("TotalShots. CompareWithServerData ServerData: DeviceShotsCount-"
                            + item.Value.DeviceShotCount + ", DeviceShotsDate-" + item.Value.DeviceShotCountDate.ToString("G") + ", ClientShotsCount-" + item.Value.ClientShotCount
                            + ", ClientShotsDate-" + item.Value.ClientShotCountDate.ToString("G"));

                        // The server's TotalShotsData object becomes the local entry as it is, so
                        // later changes made through Data edit that same object.
                        _totalShotsLocal.Add(item.Key, item.Value);
                    }
                }

                // Cleared only after every server entry is merged. CheckAndSave then stores the
                // merged data and may push it to the device.
                _totalShotsServer.Clear();
                CheckAndSave();
            }

            private void CheckAndSave()
            {
                // The gap is measured against the count read from the device's current MMS data.
                // For example, a client count of 1250 against a device count of 1000 gives 250,
                // which meets the threshold.
                int deviceTotalShots = Instance._device.currentMMSData.TotalShotsTaken;
                int difBetwClientAndDeviceShots = Data.ClientShotCount - deviceTotalShots;
                DateTime curDate = DateTime.Now.ToLocalTime();
                // Measured against the previous save date, so this must run before the next
                // statement overwrites that date with the current time.
                int differenceBetweenDeviceShotDaysAndCurr = (curDate - Data.ClientShotCountDate).Days;
                // The date is refreshed on every call. So the day-based branch fires only when 15
                // or more days pass between two calls, or on the first call for an entry still
                // holding its 1970 default.
                Data.ClientShotCountDate = curDate;
                if (difBetwClientAndDeviceShots >= TotalShotsTreshold || differenceBetweenDeviceShotDaysAndCurr >= TotalShotsTresholdDays) //Save if 250 shots OR 15 days
                {
                    Instance.Service.Logger.Log("TotalShots. Updating MMS. TotalShots = " + Data.ClientShotCount + ", TotalShotsDate = " + curDate.ToString("G"));
                    Instance.CurrentDeviceMMSData.TotalShotsTaken = Data.ClientShotCount;
                    Instance.CurrentDeviceMMSData.TotalShotsTakenLastUpdatedDate = curDate;
                    Instance.Service.Logger.Log("TotalShots. MMS after update: \n" + Instance.CurrentDeviceMMSData);
                    Instance.IsNeedWriteMMSToDevice = true;

                    // After a push, the device pair in local data matches the client pair, so the
                    // next merge compares the server against the pushed values.
                    Data.DeviceShotCount = Data.ClientShotCount;
                    Data.DeviceShotCountDate = curDate;

                    MakeAddRequest();
                }

                // Runs on every call, whether or not the threshold was reached, so local storage
                // always holds the latest counts.
                Serialize();
                Instance.Service.Logger.Log("TotalShots after serialize: " + Instance.Service.Saver.GetString(TotalShotsKey));
            }

            void CallGetRequest(string esn)
            {
                // DevKey comes from the enclosing SecurityWrapper. The callbacks below clear
                // _getRequestInProgress.
                _service.CallGet(DevKey, esn, 
                    ServiceGetRequestResultCallback,
                    ServiceGetRequestFailAction);
            }

            void CallAddRequest(string addParams)
            {
                // addParams is the escaped JSON from MakeAddRequest and is passed to the service
                // unchanged.
                _service.CallAdd(DevKey, addParams,
                    ServiceAddRequestResultCallback,
                    ServiceAddRequestFailAction);
            }

            /// <summary>
            /// Also runs at once from CallGet when the network is stopped. If a device is
            /// connected, the client count falls back to the device MMS values.
            /// </summary>
            void ServiceGetRequestFailAction()
            {
                Instance.Service.Logger.Log("Total Shots Counter Get Request Failed!");
                if (Instance.IsConnected)
                {
                    Data.ClientShotCount = Instance.CurrentDeviceMMSData.TotalShotsTaken;
                    Data.ClientShotCountDate = Instance.CurrentDeviceMMSData.TotalShotsTakenLastUpdatedDate;
                }
                _getRequestInProgress = false;
            }

            void ServiceGetRequestResultCallback(string data)
            {
                // Cleared first, so an empty body, an error status or a parse exception still
                // frees the get queue.
                _getRequestInProgress = false;
                if (string.IsNullOrEmpty(data))
                {
                    return;
                }

                try
                {
                    var jsonParser = new JSONObject(data);
                    string status = jsonParser.GetField("status").str;
                    if (status.Equals("error"))
                    {
                        float code = jsonParser.GetField("code").n;
                        string errMessage = jsonParser.GetField("message").str;
                        Instance.Service.Logger.Log(string.Format("Total Shots Service request error: code={0}, status={1}, message={2}", code, status, errMessage));
                        return;
                    }

                    // The expected shape is status, then data.data with a COLUMNS list of names
                    // and a DATA list of rows. Values are found by looking up each column's
                    // position by name.
                    var dataField = jsonParser.GetField("data").GetField("data");
                    var colsList = new List<string>();
                    foreach (JSONObject colJsonObject in dataField.GetField("COLUMNS").list)
                    {
                        colsList.Add(colJsonObject.str);
                    }

                    var valsListObject = dataField.GetField("DATA").list;
                    // Only the first row is read. An empty DATA list means the server has no
                    // record for the ESN.
                    if (valsListObject.Count > 0)
                    {
                        var valList = new List<string>();
                        foreach (JSONObject valObject in valsListObject[0].list)
                        {
                            valList.Add(valObject.str);
                        }

                        // If a column name is missing, IndexOf returns -1. The indexer then
                        // throws, and the catch below logs the error.
                        var esn = valList[colsList.IndexOf("esn")];
                        var deviceShotCount = valList[colsList.IndexOf("deviceShotCount")];
                        var deviceShotCountDate = valList[colsList.IndexOf("deviceShotCountDate")];
                        var clientShotCount = valList[colsList.IndexOf("clientShotCount")];
                        var clientShotCountDate = valList[colsList.IndexOf("clientshotCountDate")];
                        var clientDate = valList[colsList.IndexOf("clientDate")];
                        var clientGuid = valList[colsList.IndexOf("clientUuid")];
                        
                        Instance.Service.Logger.Log(string.Format("Total Shots Counter Get Request Success! Data: esn={0}, deviceShotCount={1}, deviceShotCountDate={2}, clientShotCount={3}, clientshotCountDate={4}, clientDate={5}, clientUuid={6}",
                            esn, deviceShotCount, deviceShotCountDate, clientShotCount, clientShotCountDate, clientDate, clientGuid));
                        Instance.Service.Logger.Log(string.Format("TotalShotsCounter local data: esn={0}, deviceShotCount={1}, deviceShotCountDate={2}, clientShotCount={3}, clientshotCountDate={4}, clientUuid={5}",
                            Instance.lastActiveEsn, Instance._device.currentMMSData.TotalShotsTaken, Instance._device.currentMMSData.TotalShotsTakenLastUpdatedDate, Data.ClientShotCount, Data.ClientShotCountDate.ToString("G"), Instance._clientGuid));

                        // The count and date strings are parsed here. A value that doesn't fit in
                        // a short, or a date that can't be parsed, throws and is caught below.
                        short dShCount = short.Parse(deviceShotCount);
                        DateTime dShCDate = DateTime.Parse(deviceShotCountDate);
                        short cShCount = short.Parse(clientShotCount);
                        DateTime cShCDate = DateTime.Parse(clientShotCountDate);
                        DateTime cDate = DateTime.Parse(clientDate);

                        // A newer reply for the same ESN replaces the older one that hasn't been
                        // merged yet.
                        if (_totalShotsServer.ContainsKey(esn))
                        {
                            _totalShotsServer.Remove(esn);
                        }
                        _totalShotsServer.Add(esn, new TotalShotsData { DeviceShotCount = dShCount, DeviceShotCountDate = dShCDate, ClientShotCount = cShCount, ClientShotCountDate = cShCDate });
                        // Merges right away. If that merge returns early, this entry stays queued
                        // for a later call.
                        CompareWithServerData();
                    }
                    else if (Instance.IsConnected)
                    { //if there are no records of esn in server than we should set total shots from mms!
                        Instance.Service.Logger.Log("Total shots for esn " + Instance.lastActiveEsn + " was not found. Used counter from device!");
                        // Seeds the counter from the device and queues an add, so the server gets
                        // its first record for this ESN.
                        Data.ClientShotCount = Instance.CurrentDeviceMMSData.TotalShotsTaken;
                        Data.ClientShotCountDate = Instance.CurrentDeviceMMSData.TotalShotsTakenLastUpdatedDate;
                        MakeAddRequest();
                    }
                }
                catch (Exception ex)
                {
                    Instance.Service.Logger.LogError("Exception in TotalShotsCounter during parsing response. Error = " + ex.Message);
                    Instance.Service.Logger.LogError("Response: " + data);
                }
            }

            /// <summary>
            /// The failed payload is not queued again. The server sees these counts only with the
            /// next MakeAddRequest.
            /// </summary>
            void ServiceAddRequestFailAction()
            {
                Instance.Service.Logger.Log("Total Shots Counter Add Request Failed!");
                _addRequestInProgress = false;
            }

            void ServiceAddRequestResultCallback(string data)
            {
                // Cleared first for the same reason as in the get callback. Only status is read
                // from a successful reply.
                _addRequestInProgress = false;
                if (string.IsNullOrEmpty(data))
                {
                    return;
                }
                try
                {
                    var jsonParser = new JSONObject(data);
                    string status = jsonParser.GetField("status").str;

                    if (status.Equals("error"))
                    {
                        float code = jsonParser.GetField("code").n;
                        string errMessage = jsonParser.GetField("message").str;
                        Instance.Service.Logger.Log(string.Format("Total Shots Service request error: code={0}, status={1}, message={2}", code, status, errMessage));
                        return;
                    }

                    Instance.Service.Logger.Log("Total Shots Counter Add Request Success! Counter = " + Data.ClientShotCount);
                }
                catch (Exception ex)
                {
                    Instance.Service.Logger.LogError("Exception in TotalShotsCounter during parsing response. Error = " + ex.Message);
                    Instance.Service.Logger.LogError("Response: " + data);
                }
            }

            /// <summary>
            /// Builds {"data":{...}}. The device fields are read from the live MMS data and the
            /// client fields from Data. All dates use the "G" format, which matches what
            /// Deserialize and the get reply parse back with DateTime.Parse.
            /// </summary>
            void MakeAddRequest()
            {
                var request = new JSONObject();
                var dataToSend = new JSONObject();
                dataToSend.AddField("esn", Instance.lastActiveEsn);
                dataToSend.AddField("deviceShotCount", Instance._device.currentMMSData.TotalShotsTaken);
                dataToSend.AddField("deviceShotCountDate", Instance._device.currentMMSData.TotalShotsTakenLastUpdatedDate.ToString("G"));
                dataToSend.AddField("clientShotCount", Data.ClientShotCount);
                dataToSend.AddField("clientShotCountDate", Data.ClientShotCountDate.ToString("G"));
                dataToSend.AddField("clientDate", DateTime.Now.ToLocalTime().ToString("G"));
                dataToSend.AddField("clientUuid", Instance._clientGuid);

                request.AddField("data", dataToSend);
                // Escaped because CallAdd places the payload in the query string as the data
                // parameter.
                string requestEnc = Uri.EscapeDataString(request.ToString());
                _addRequestsQueue.Enqueue(requestEnc);
            }

            /// <summary>
            /// The stored JSON maps each ESN to an object holding four fields. ToDictionary yields
            /// each value as a string, which is parsed again as JSON. The counts arrive as numbers
            /// and are cast to short.
            /// </summary>
            void Deserialize()
            {
                string json = Instance.Service.Saver.GetString(TotalShotsKey, string.Empty);
                Instance.Service.Logger.Log("TotalShots. Deserialized: " + json);
                if (!string.IsNullOrEmpty(json))
                {
                    _totalShotsLocal = new Dictionary<string, TotalShotsData>();
                    var jsonParser = new JSONObject(json);
                    var dictStrStr = jsonParser.ToDictionary();
                    Instance.Service.Logger.Log("TotalShots. Deserialized to dictionary with elements =  " + dictStrStr.Count);
                    foreach (var item in dictStrStr)
                    {
                        var jsonPars = new JSONObject(item.Value);
                        var deviceTotalShots = (short)jsonPars["deviceTotalShots"].n;
                        var deviceTotalShotsDate = DateTime.Parse(jsonPars["deviceTotalShotsDate"].str);
                        var clientTotalShots = (short)jsonPars["clientTotalShots"].n;
                        var clientTotalShotsDate = DateTime.Parse(jsonPars["clientTotalShotsDate"].str);

                        TotalShotsData tsData = new TotalShotsData { DeviceShotCount = deviceTotalShots, DeviceShotCountDate = deviceTotalShotsDate, ClientShotCount = clientTotalShots, ClientShotCountDate = clientTotalShotsDate };
                        _totalShotsLocal.Add(item.Key, tsData);
                    }
                }
                else
                {
                    // With nothing stored, only the active ESN gets an entry. Both pairs are
                    // seeded from the device when connected, or set to zero with a 1970 date
                    // otherwise.
                    _totalShotsLocal = new Dictionary<string, TotalShotsData>();
                    var isConnected = Instance.IsConnected;
                    short deviceShotCount = isConnected ? Instance.TotalShotsTaken : (short)0;
                    DateTime deviceShotCountDate = isConnected ? Instance.TotalShotsLastSaveDate : new DateTime(1970, 1, 1);
                    _totalShotsLocal.Add(Instance.lastActiveEsn, new TotalShotsData { DeviceShotCount = deviceShotCount, DeviceShotCountDate = deviceShotCountDate,
                        ClientShotCount = deviceShotCount, ClientShotCountDate = deviceShotCountDate});
                }
            }

            /// <summary>
            /// Rebuilds and overwrites the whole stored map on every call, using the same field
            /// names that Deserialize reads.
            /// </summary>
            private void Serialize()
            {
                var json = new JSONObject();

                foreach (var tsd in _totalShotsLocal)
                {
                    var temp = new JSONObject();
                    temp.AddField("deviceTotalShots", tsd.Value.DeviceShotCount);
                    temp.AddField("deviceTotalShotsDate", tsd.Value.DeviceShotCountDate.ToString("G"));
                    temp.AddField("clientTotalShots", tsd.Value.ClientShotCount);
                    temp.AddField("clientTotalShotsDate", tsd.Value.ClientShotCountDate.ToString("G"));
                    json.AddField(tsd.Key, temp);
                }

                Instance.Service.Saver.SetString(TotalShotsKey, json.ToString());
            }
        }

        /// <summary>
        /// The device pair holds the count last written to or confirmed for the device. The client
        /// pair holds the app's own count. The 1970 dates make the first CheckAndSave on a new
        /// entry take the save branch, because far more than 15 days have passed.
        /// </summary>
        private class TotalShotsData
        {
            public short DeviceShotCount;
            public DateTime DeviceShotCountDate;
            public short ClientShotCount;
            public DateTime ClientShotCountDate;

            public TotalShotsData()
            {
                DeviceShotCount = 0;
                DeviceShotCountDate = new DateTime(1970, 1, 1);
                ClientShotCount = 0;
                ClientShotCountDate = new DateTime(1970, 1, 1);
            }
        }

        /// <summary>
        /// A single-slot HTTP client. Call starts an asynchronous GET, ResponseCallback stores the
        /// body or the error, and Update, run by the owner, delivers the outcome or reports a
        /// timeout.
        /// </summary>
        private class TotalShotsService : IUpdatable
        {
            const string BaseUrl = "https://shotcounter.example/api4/device/session/";
            /// <summary>
            /// The URL from Options takes precedence when it is not null. Otherwise the built-in
            /// base is used.
            /// </summary>
            string BaseGetUrl { get { return (Instance.Service.Options.ShotCounterServiceUrl ?? BaseUrl) + "get_shot_count.php?"; } }
            string BaseAddUrl { get { return (Instance.Service.Options.ShotCounterServiceUrl ?? BaseUrl) + "add_shot_count.php?"; } }

            /// <summary>
            /// Compared with the sum of Instance._deltaTime added up on each Update while a request
            /// is running.
            /// </summary>
            const float waitTime = 10;
            /// <summary>
            /// True from the start of a request until Reset. While it is set, Call ignores new
            /// requests.
            /// </summary>
            bool _started;
            /// <summary>
            /// Set by ResponseCallback, or by the WebException catch in Call, to tell Update that
            /// an outcome is ready.
            /// </summary>
            bool _isDone;
            
            string _result;
            string _error;
            Action<string> _callResult;
            Action _failAction;

            HttpWebRequest request;
       
            /// <summary>
            /// Time built up for the current request. Reset sets it back to zero.
            /// </summary>
            float waitingTime;

            public TotalShotsService()
            {
                _started = false;

                waitingTime = 0f;
            }

            private void Call(string url, Action<string> resultCallback, Action failAction)
            {
                // Repeats the check from CallGet and CallAdd, since Call can be reached from
                // either one.
                if (Instance.Service.NetworkState == NetworkState.TransmissionStopped)
                {
                    Instance.Service.Logger.Log("TotalShotsService. Internet is not available. Fail request.");
                    failAction?.Invoke();
                    return;
                }

                // A call made while busy returns without invoking either callback.
                // TotalShotsCounter's in-flight flags keep it from getting here.
                if (_started == true)
                    return;
                      
                _callResult = resultCallback;
                _failAction = failAction;

                Instance.Service.Logger.Log("TotalShotsService request: " + url);

                try
                {
					_started = true;
					_isDone = false;
					_error = null;
					// This sets the process-wide ServicePointManager callback on every call. It
					// accepts a certificate only when no SSL policy errors are reported.
					System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => {
						return errors == SslPolicyErrors.None;
					};
					
                    request = (HttpWebRequest)WebRequest.Create(url);

					RequestState rs = new RequestState();
					rs.request = request;

					// Returns at once. ResponseCallback runs later on a thread-pool thread.
					request.BeginGetResponse(ResponseCallback, rs);
				}
                catch (WebException ex)
                {
                    // _started stays set, so Update reports this failure to the fail callback.
                    _isDone = true;

                    _error = ex.Message;
                }
            }

            /// <summary>
            /// Runs off the Update thread. EndGetResponse throws for failed requests, including
            /// HTTP error statuses, and the catch turns that into _error. _result is assigned
            /// before _isDone is set.
            /// </summary>
            void ResponseCallback(IAsyncResult ar)
            {
                try
                {
                    Instance.Service.Logger.Log("In TotalShotsService response callback.");
                    RequestState rs = (RequestState)ar.AsyncState;

                    HttpWebResponse resp = (HttpWebResponse)rs.request.EndGetResponse(ar);

                    var streamResponse = resp.GetResponseStream();
                    StreamReader streamRead = new StreamReader(streamResponse);
                    var responseString = streamRead.ReadToEnd();
                    resp.Close();
                    _result = responseString;
                    _isDone = true;
                }
                catch(Exception e)
                {
                    Instance.Service.Logger.LogError(e.Message);
                    _error = e.Message;
                    _isDone = true;
                }
            }

            /// <summary>
            /// Leaves _isDone, _result and _error alone. Call clears _isDone and _error when the
            /// next request starts.
            /// </summary>
            void Reset()
            {
                _started = false;
                _callResult = null;
                _failAction = null;
                waitingTime = 0;
            }
            
            public void CallGet(string devKey, string esn, Action<string> resultCallback, Action failAction)
            {
                if (Instance.Service.NetworkState == NetworkState.TransmissionStopped)
                {
                    Instance.Service.Logger.Log("TotalShotsService. Internet is not available. Fail request.");
                    failAction?.Invoke();
                    return;
                }

                // Builds the get URL from the dev key and ESN as query parameters.
                var url = BaseGetUrl + string.Format("dev={0}&esn={1}",devKey,esn);

                Call(url, resultCallback, failAction);
            }

            public void CallAdd(string devKey, string data, Action<string> resultCallback, Action failAction)
            {
                if (Instance.Service.NetworkState == NetworkState.TransmissionStopped)
                {
                    failAction?.Invoke();
                    return;
                }

                // data is already URL-escaped by MakeAddRequest.
                var url = BaseAddUrl + string.Format("dev={0}&data={1}", devKey, data);

                Call(url, resultCallback, failAction);
            }

            #region IUpdatable
            public void Update()
            {
                if (_started == false)
                    return;

                waitingTime += Instance._deltaTime;

                // The timeout is checked before completion. If waitingTime is 9.9 and the delta is
                // 0.2, the total of 10.1 reports a failure even when the response has already
                // arrived.
                if (waitingTime >= waitTime)
                {
                    Instance.Service.Logger.Log("TotalShotsService. Receiving data from server waiting timeout.");
                    _failAction?.Invoke();
                    Reset();
                }
                else
                if (_isDone == true)
                {
                    if (string.IsNullOrEmpty(_error) == false)
                    {
                        Instance.Service.Logger.Log("TotalShotsService. Shots counter request was fail. Error: " + _error);
                        _failAction?.Invoke();
                        Reset();
                        return;
                    }

                    // The result callback runs once with the response body, then Reset frees the
                    // slot for the next queued request.
                    _callResult(_result);
                    Reset();
                    return;
                }
            }
            #endregion
        }

        /// <summary>
        /// Same call shape as TotalShotsService, but it answers at once with fixed success JSON and
        /// never touches the network.
        /// </summary>
        private class TotalShotsServiceEmulator : IUpdatable
        {
            public void CallGet(string devKey, string esn, Action<string> resultCallback, Action failAction)
            {
                // The reply lists the expected columns with an empty DATA list, so the get result
                // callback takes its no-record branch.
                resultCallback("{\"code\":\"0\",\"status\":\"success\",\"data\":{\"data\":{\"COLUMNS\":[\"esn\",\"deviceShotCount\",\"deviceShotCountDate\",\"clientShotCount\",\"clientshotCountDate\",\"clientDate\",\"clientUuid\"],\"DATA\":[]}},\"message\":null}");
            }

            public void CallAdd(string devKey, string data, Action<string> resultCallback, Action failAction)
            {
                // A success status with no data, so the add result callback only logs success.
                resultCallback("{\"code\":\"0\",\"status\":\"success\",\"data\":{},\"message\":null}");
            }

            #region IUpdatable
            /// <summary>
            /// Nothing to poll, because every reply is delivered inside CallGet or CallAdd.
            /// </summary>
            public void Update()
            {
            }
            #endregion
        }
        #endregion
    }
}
