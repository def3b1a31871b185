/*
 * Fetches membership data for SecurityWrapper from a web service and from the connected device.
 * MMSController runs a three-step server exchange. A start call returns an XML-wrapped Base64
 * payload holding a token, the token drives a data call whose MembershipInfo is decoded and
 * cached, and a stop call then closes the transaction. Each step is an MMSDataService that sends
 * one HTTP GET in the background and reports back through its callbacks only when the shared
 * Instance ticks its Update after AddUpdatable. A device read starts on connection, and both sides
 * record progress in AsyncStatus fields that ProcessMMS checks.
 */
using System;
using DalviRel.Security.Helpers;
using DalviRel.Security.Interfaces;
using System.Text;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Xml;

namespace DalviRel.Security.Win
{
    public partial class SecurityWrapper
    {
        #region MMS for demo

        /// <summary>
        /// Drives both the server request and the device read. It is registered for device
        /// connection in its constructor and starts the server request at once, so the two run
        /// independently and may finish in either order.
        /// </summary>
        private class MMSController : IUpdatable
        {
            /// <summary>
            /// Names of the web methods. Each is stored under the "request" key, which
            /// MMSDataService turns into the path segment of the URL.
            /// </summary>
            const string startcall = "StartMobileTransaction";
            const string getdatacall = "GetDalviRelData";
            const string stopcall = "StopMobileTransaction";

            private IWebService _MMSDataStartWebService;
            private IWebService _MMSDataWebService;
            private IWebService _MMSDataEndWebService;
            /// <summary>
            /// Scratch dictionary reused for every service. It is safe to clear after SetParams
            /// because SetParams copies each entry into the service's own dictionary.
            /// </summary>
            private Dictionary<string, string> callParams;
            private bool requestInProgress;

            private string MMSFromServer;
            private string MMSFromDevice;

            /// <summary>
            /// Both fields start as AsyncStatus.Success, the enum's first member, until a method
            /// assigns them. A status read before the device or server path has begun therefore
            /// looks like Success.
            /// </summary>
            private AsyncStatus _mmsFromServerStatus;
            private AsyncStatus _mmsFromDeviceStatus;

            /// <summary>
            /// Holds the raw server response (still XML-wrapped and Base64-encoded), so
            /// GetMMSFromCache can run it through GetResult again later.
            /// </summary>
            private string cachePath;

            public MMSController()
            {
                cachePath = Instance.Service.PersistentDataPath + "/MMSDataCache.txt";
                callParams = new Dictionary<string, string>();
                Instance.addOnDeviceConnectedEventHandler(OnDeviceConnected);
                RequestMMSFromServer();
            }

            #region mms request from server

            private void RequestMMSFromServer()
            {
                _mmsFromServerStatus = AsyncStatus.InProgress;
                // With no transmission the failure path runs immediately and no web service is
                // created. OnServerGetTokenFailed then finds _MMSDataStartWebService null and
                // skips its removal and log.
                if (Instance.Service.NetworkState == NetworkState.TransmissionStopped || Instance.Service.NetworkState == NetworkState.None)
                {
                    Instance.Service.Logger.Log("Internet is off");
                    OnServerGetTokenFailed();
                }
                else
                {
                    StartMobileTransaction();
                }
            }

            private void StartMobileTransaction()
            {
                callParams.Clear();
                // The start service is built and registered only on the first call. Later calls
                // reuse the same instance and its parameters.
                if (_MMSDataStartWebService == null)
                {

                    callParams.Add("request", startcall);
                    var esn = Instance.GetSerial();
                    // When the device reports no serial, a fixed serial is sent instead, so the
                    // start call always carries an esn parameter.
                    if (esn == Instance.NoESN)
                    {
                        esn = "REE321123456";
                    }
                    callParams.Add("esn", esn);
                    callParams.Add("AppVersion", "1.0.0.0");
                    callParams.Add("tranType", "MobileApp");
                    callParams.Add("cultureID", "1");

                    _MMSDataStartWebService = new MMSDataService();
                    _MMSDataStartWebService.SetParams(callParams);
                    _MMSDataStartWebService.BaseUrl = Instance.SelectedMMSService;
                    Instance.AddUpdatable(_MMSDataStartWebService);
                }

                // request
                Instance.Service.Logger.Log("Try to get security token");

                requestInProgress = true;
                _MMSDataStartWebService.Call(OnServerTokenReceived, OnServerGetTokenFailed);

            }     

            /// <summary>
            /// The payload is parsed with GetToken. The start service is unregistered only on
            /// success, because the failure branch removes it itself in OnServerGetTokenFailed.
            /// </summary>
            private void OnServerTokenReceived(string tokeninfo)
            {
                var token = "";

                Instance.Service.Logger.Log("OnServerTokenReceived:" + tokeninfo);
                if (GetToken(tokeninfo, ref token))
                {
                    Instance.RemoveUpdatable(_MMSDataStartWebService);

                    Instance.Service.Logger.Log("got token:" + token);
                    StartGetServerMMSData(token);
                }
                else
                {
                    OnServerGetTokenFailed();
                }
            }

            private void OnServerGetTokenFailed()
            {
                if (_MMSDataStartWebService != null)
                {
                    Instance.RemoveUpdatable(_MMSDataStartWebService);
                    Instance.Service.Logger.Log("Loading token failed.");
                }

                FailServerMMSDataCallback();
            }

            /// <summary>
            /// Only one data transaction is started per controller: once _MMSDataWebService exists,
            /// a second token is ignored. Both the data service and the stop service are built here
            /// with the same token, but the stop service is not registered or called until the data
            /// response arrives.
            /// </summary>
            private void StartGetServerMMSData(string token)
            {
                if (_MMSDataWebService != null)
                {
                    return;
                }
                callParams.Clear();
                callParams.Add("request", getdatacall);
                callParams.Add("SecurityToken", token);
                callParams.Add("firstUseDate", Instance._device.currentMMSData.FirstUseDate.Ticks.ToString());
                callParams.Add("totalShotsTaken", Instance._device.currentMMSData.TotalShotsTaken.ToString());
                callParams.Add("totalShotsTakenLastUpdatedDate", Instance._device.currentMMSData.TotalShotsTakenLastUpdatedDate.Ticks.ToString());

                _MMSDataWebService = new MMSDataService();
                _MMSDataWebService.SetParams(callParams);
                _MMSDataWebService.BaseUrl = Instance.SelectedMMSService;

                // Clearing here does not affect _MMSDataWebService, whose SetParams already copied
                // the data-call entries.
                callParams.Clear();
                callParams.Add("request", stopcall);
                callParams.Add("SecurityToken", token);
                callParams.Add("reasonData", "");

                _MMSDataEndWebService = new MMSDataService();
                _MMSDataEndWebService.SetParams(callParams);
                _MMSDataEndWebService.BaseUrl = Instance.SelectedMMSService;

                _MMSDataWebService.Call(OnServerMMSDataReceived, FailServerMMSDataCallback);
                Instance.AddUpdatable(_MMSDataWebService);
            }

            /// <summary>
            /// The service is unregistered first, so its Update stops calling back into this
            /// method. On a successful parse the raw response, not the decoded data, goes to the
            /// cache, and the decoded data goes to TryToWriteMMS. The stop call is sent whether the
            /// parse succeeded or failed, so the transaction opened by the start call is always
            /// closed once a data response comes back.
            /// </summary>
            private void OnServerMMSDataReceived(string MMSData)
            {
                Instance.RemoveUpdatable(_MMSDataWebService);

                var data = "";
                if (GetResult(MMSData, ref data))
                {
                    WriteToCache(MMSData);
                    Instance.TryToWriteMMS(data, false);
                }
                else
                {
                    FailServerMMSDataCallback();
                }

                Instance.AddUpdatable(_MMSDataEndWebService);
                _MMSDataEndWebService.Call(OnServerMMSDataCallEnded, FailServerEndMMSDataCallback);
                ProcessMMS();
            }

            /// <summary>
            /// Shared by every server failure (no network, bad token, failed or timed-out data
            /// call). It marks the server side Failed and unregisters both the start and data
            /// services, so their Update no longer fires callbacks.
            /// </summary>
            private void FailServerMMSDataCallback()
            {
                _mmsFromServerStatus = AsyncStatus.Failed;
                Instance.Service.Logger.Log("Failed to get MMS data from the server");

                Instance.RemoveUpdatable(_MMSDataWebService);
                Instance.RemoveUpdatable(_MMSDataStartWebService);

                ProcessMMS();
            }

            /// <summary>
            /// The body of the stop response is not inspected. Success and failure both just
            /// unregister the stop service.
            /// </summary>
            private void OnServerMMSDataCallEnded(string MMSData)
            {
                Instance.Service.Logger.Log("Request ended ");
                Instance.RemoveUpdatable(_MMSDataEndWebService);
            }

            private void FailServerEndMMSDataCallback()
            {
                Instance.Service.Logger.Log("Ending request failed ");
                Instance.RemoveUpdatable(_MMSDataEndWebService);
            }
            #endregion

            public void Update()
            {

            }

            #region mms control in init

            /// <summary>
            /// The device read is deferred by 5.0 through StartDelayedJob rather than run inside
            /// the connection event.
            /// </summary>
            private void OnDeviceConnected()
            {
                StartDelayedJob(5.0f,ReadMMSFromDevice);
            }

            private void ReadMMSFromDevice()
            {
                _mmsFromDeviceStatus = AsyncStatus.InProgress;
                // GetMMSData takes two callbacks. A completion with any code other than ripeErr_OK
                // counts as a failure, just as the separate error callback does.
                Instance._device.GetMMSData(result => { if (result == RIPEErrType.ripeErr_OK) ReadMMSFromDeviceSuccess(); else ReadMMSFromDeviceFailed(); }, result => ReadMMSFromDeviceFailed());
            }

            private void ReadMMSFromDeviceSuccess()
            {
                _mmsFromDeviceStatus = AsyncStatus.Success;
                ProcessMMS();
            }
                     
            private void ReadMMSFromDeviceFailed()
            {
                _mmsFromDeviceStatus = AsyncStatus.Failed;
                ProcessMMS();
            }
            
            private void ProcessMMS()
            {
                // Both the device and the server paths call this method. It goes past this check
                // only once neither status is InProgress.
                if (_mmsFromDeviceStatus == AsyncStatus.InProgress || _mmsFromServerStatus == AsyncStatus.InProgress)
                {
                    return;
                }

                if (_mmsFromDeviceStatus == AsyncStatus.Success && _mmsFromServerStatus == AsyncStatus.Success)
                {
                    return;
                }
                if (_mmsFromDeviceStatus == AsyncStatus.Success && _mmsFromServerStatus == AsyncStatus.Failed)
                {
                    return;
                }
                if (_mmsFromDeviceStatus == AsyncStatus.Failed && _mmsFromServerStatus == AsyncStatus.Success)
                {
                    return;
                }
                if (_mmsFromDeviceStatus == AsyncStatus.Failed && _mmsFromServerStatus == AsyncStatus.Failed)
                {
                    return;
                }

            }

            #endregion

            #region parsing xml

            /// <summary>
            /// Unwraps the start-call response in two stages. First the outer XML's base64Binary
            /// text is decoded to a UTF-8 string. Then that string, minus its first character, is
            /// loaded as XML, and the first Token element's text is returned through result.
            /// </summary>
            private bool GetToken(string source, ref string result)
            {
                XmlDocument xmlDoc = new XmlDocument();

                string xmlTrim;
                if (!GetAndParseBase64StringFromMMSXml(source,out xmlTrim))
                {
                    return false;
                }

                // trim extra characters in the beginning of the resulting xml
                xmlTrim = xmlTrim.Substring(1);
                Instance.Service.Logger.Log("Got string: " + xmlTrim);
                try
                {
                    xmlDoc.LoadXml(xmlTrim);
                }
                catch(SystemException)
                {                 
                    Instance.Service.Logger.Log("Getting xml failed: " + xmlDoc.InnerText);
                    return false;
                }

                if (xmlDoc.DocumentElement.GetElementsByTagName("Token").Count > 0)
                {
                    result = xmlDoc.DocumentElement.GetElementsByTagName("Token")[0].InnerText;
                    return true;
                }
                
                Instance.Service.Logger.Log("Getting token from server failed: " + xmlDoc.InnerText);
                return false;
            }

            /// <summary>
            /// Returns false, with target left as "", when the source is not XML, has no
            /// base64Binary element, or cannot be Base64-decoded. Only the first base64Binary
            /// element in the document is used.
            /// </summary>
            private bool GetAndParseBase64StringFromMMSXml(string source, out string target)
            {
                Instance.Service.Logger.Log("Try to decode" + source);
                target = "";

                XmlDocument xmlDoc = new XmlDocument();

                
                try
                {
                    xmlDoc.LoadXml(source);
                }
                catch (SystemException)
                {
                    Instance.Service.Logger.LogError("Getting xml failed: " + xmlDoc.InnerText);
                    return false;
                }

                if (xmlDoc.DocumentElement.GetElementsByTagName("base64Binary").Count == 0)
                {
                    Instance.Service.Logger.LogError("Getting base54Binary server failed: " + xmlDoc.InnerText);
                    return false;
                }

                string base64String = xmlDoc.GetElementsByTagName("base64Binary")[0].InnerText;

                // Base64 text must have a length that is a multiple of 4. Two characters are
                // appended when it does not: a length of 10 becomes 12 and decodes, while a
                // remainder of 1 or 3 stays misaligned and ends in the catch below.
                if (base64String.Length % 4 != 0)
                {
                    base64String += "Aw";
                    Instance.Service.Logger.Log("base64Binary: " + base64String);
                }

                byte[] data;
                try
                {
                    data = System.Convert.FromBase64String(base64String);
                }
                catch
                {
                    Instance.Service.Logger.LogError("FromBase64String failed: " + base64String);
                    Instance.Service.Logger.LogError("String size " + base64String.Length);
                    return false;
                }

                target = System.Text.Encoding.UTF8.GetString(data);
                Instance.Service.Logger.Log(System.Text.Encoding.UTF8.GetString(data));
                return true;
            }

            /// <summary>
            /// Extracts membership data from a data-call response, whether it comes straight from
            /// the server or from the cache. The Base64 stage's return value is not checked. If
            /// that stage fails, xmlTrim is "", LoadXml throws, and the method returns false. An
            /// empty cache file follows the same path.
            /// </summary>
            private bool GetResult(string source, ref string result)
            {
                XmlDocument xmlDoc = new XmlDocument();

                Instance.Service.Logger.Log("MMS from server before base64 decode: " + source);
                string xmlTrim;

                GetAndParseBase64StringFromMMSXml(source, out xmlTrim);

                Instance.Service.Logger.Log("MMS from server after base64 decode: " + xmlTrim);
               
                try
                {
                    Instance.Service.Logger.Log("Try to load xml: " + xmlTrim);
                    xmlDoc.LoadXml(xmlTrim);
                    Instance.Service.Logger.Log("Load xml success");
                }
                catch (Exception)
                {
                    
                    Instance.Service.Logger.Log("Getting xml failed: " + xmlDoc.InnerText);
                    return false;
                }

                // Only the first MembershipInfo element is used. Its text is upper-cased so the
                // "0X" search also matches a lowercase prefix.
                XmlNodeList membershipInfoNodeList = xmlDoc.DocumentElement.GetElementsByTagName("MembershipInfo");
                if (membershipInfoNodeList.Count > 0)
                {
                    XmlNode node = membershipInfoNodeList[0];
                    string membershipInfo = node.InnerText;
                    Instance.Service.Logger.Log("MMS info string:" + membershipInfo);

                    membershipInfo = membershipInfo.ToUpper();
                    // Everything after the first "0X" is kept. For "0x1A2B" the index is 0,
                    // hexStart becomes 2, and hex is "1A2B". Text without the prefix is kept
                    // whole.
                    int hexStart = membershipInfo.IndexOf("0X");
                    Instance.Service.Logger.Log("Index of 0X = " + hexStart);
                    if (hexStart >= 0)
                    {
                        hexStart += 2;
                    }
                    else
                    {
                        hexStart = 0;
                    }
                    string hex = membershipInfo.Substring(hexStart);
                    Instance.Service.Logger.Log("Encoded MMS string:" + hex);

                    MMSData mmsData = new MMSData();

                    // UnpackFromString reports a problem with a non-empty string. In that case the
                    // text is treated as encoded and run through Decode.GetMembershipInfo together
                    // with the device serial's UTF-8 bytes, and the decoded bytes become the
                    // result. Otherwise the hex text itself is returned.
                    var mmsDataError = mmsData.UnpackFromString(hex);
                    if (!string.IsNullOrEmpty(mmsDataError))
                    {
                        var tmpBytes = Encoding.UTF8.GetBytes(hex);

                        var tmpBytes_2 = Encoding.UTF8.GetBytes(Instance.GetSerial());

                        Instance.Service.Logger.Log("MMS xml before decode: " + tmpBytes);
                        Decode.GetMembershipInfo(ref tmpBytes, ref tmpBytes_2);
                        Instance.Service.Logger.Log("MMS xml after decode: " + tmpBytes);

                        result = Encoding.UTF8.GetString(tmpBytes);

                        return true;
                    }

                    result = hex;
                    return true;

                }
                Instance.Service.Logger.Log("Getting membershipinfo from server failed: " + xmlDoc.InnerText);
                return false;

            }
            #endregion


            /// <summary>
            /// File.WriteAllText replaces any previous cache content, so only the most recent
            /// successful server response is kept.
            /// </summary>
            private void WriteToCache(string data)
            {
                File.WriteAllText(cachePath, data);
            }

            /// <summary>
            /// A missing cache file gives "", which GetResult rejects, so GetMMSFromCache then logs
            /// a warning and returns null.
            /// </summary>
            private string ReadFromCache()
            {
                if (File.Exists(cachePath))
                {
                    var data = File.ReadAllText(cachePath);
                    return data;
                }

                return "";
            }

            private string GetMMSFromCache()
            {
                string result = "";
                bool success = GetResult(ReadFromCache(), ref result);

                if (!success)
                {
                    Instance.Service.Logger.LogWarning("No valid mms data in cache");
                    return null;
                }

                return result;
            }

            /// <summary>
            /// Success is the first member and so the default value of the status fields.
            /// </summary>
            private enum AsyncStatus
            {
                Success,
                Failed,
                InProgress
            }
        }

        private enum MMSFromServerStatus
        {
            Success,
            Fail,
            RequestNewMMS

        }


        /// <summary>
        /// Contract for one HTTP call. SetParams supplies the query parameters (with "request"
        /// naming the method), BaseUrl the prefix, and Call the callbacks. The callbacks are
        /// delivered from Update, so an implementation must be registered as updatable to report
        /// anything.
        /// </summary>
        private interface IWebService : IUpdatable
        {
            string BaseUrl { get; set; }
            bool SetParams(Dictionary<string, string> callParams);
            void Call(Action<string> resultCallback, Action failCallback);
        }

        #endregion

        /// <summary>
        /// Passed as the async state to BeginGetResponse, so ResponseCallback can reach the
        /// HttpWebRequest that started the call.
        /// </summary>
        private class RequestState
        {
            // This class stores the request state of the request.
            public const int BUFFER_SIZE = 8096;
            public StringBuilder requestData;
            public byte[] bufferRead;
            public WebRequest request;
            public WebResponse response;
            public Stream responseStream;

            public RequestState()
            {
                bufferRead = new byte[BUFFER_SIZE];
                requestData = new StringBuilder("");
                request = null;
                responseStream = null;
            }
        }

        /// <summary>
        /// Sends a single GET and buffers the result. The network work finishes on a background
        /// callback, and the owner's callbacks run only later from Update. Update keeps invoking
        /// them on every tick until the owner removes the service from the updatables, which is why
        /// each controller callback unregisters the service it came from.
        /// </summary>
        private class MMSDataService : IWebService, IUpdatable
        {
            private HttpWebRequest request;
            /// <summary>
            /// Accumulates Instance._deltaTime on every Update. At 25 or more, Update reports a
            /// timeout through the fail action.
            /// </summary>
            private float waitingTime = 0;
            private const float waitTime = 25;

            private bool _Started;
            private bool _isDone;
            private string _result;
            private string _error;

            private readonly Dictionary<string, string> _callParams;
            private Action<string> _callResult;
            private Action _failAction;
            /// <summary>
            /// Used only until BaseUrl is reassigned. The controller sets BaseUrl to
            /// Instance.SelectedMMSService for every service it creates.
            /// </summary>
            public const string DefaultService = "http://connect.example/comm/services/MMS.asmx/";

            public string BaseUrl { get; set; }
            
            public MMSDataService()
            {
                BaseUrl = DefaultService;
                _callParams = new Dictionary<string, string>();
                _Started = false;
            }

            /// <summary>
            /// Copies by key, so a repeated key keeps the newest value and entries from earlier
            /// calls are kept. The method always returns true.
            /// </summary>
            bool IWebService.SetParams(Dictionary<string, string> callParams)
            {
                foreach (KeyValuePair<string, string> param in callParams)
                {
                    _callParams[param.Key] = param.Value;
                }
                return true;
            }


            void IWebService.Call(Action<string> resultCallback, Action failAction)
            {
                // Only NetworkErr is rejected here. The fail action runs synchronously, before any
                // request is created.
                if (SecurityWrapper.Instance.Service.NetworkState == NetworkState.NetworkErr)
                {
                    if (failAction != null) 
                        failAction();
                    return;
                }
                // Once a request has started, later calls are ignored, including their new
                // callbacks.
                if (_Started) 
                    return;

                _callResult = resultCallback;
                _failAction = failAction;

                string fullUrl = BaseUrl;
                SecurityWrapper.Instance.Service.Logger.Log("number of params :" + _callParams.Count);
                // The "request" value becomes the path segment followed by "?", and every other
                // pair becomes "key=value&". With request enumerated first, {request:
                // GetDalviRelData, SecurityToken: T} yields BaseUrl +
                // "GetDalviRelData?SecurityToken=T" after the trailing "&" is cut below.
                foreach (var key in _callParams.Keys)
                {
                    if (key == "request")
                    {
                        fullUrl += _callParams[key] + "?";
                    }
                    else
                    {
                        fullUrl += key + "=" + _callParams[key] + "&";
                    }
                }
                if (fullUrl.LastIndexOf('&') == fullUrl.Length - 1)
                {
                    fullUrl = fullUrl.Remove(fullUrl.Length - 1);
                }
                SecurityWrapper.Instance.Service.Logger.Log(fullUrl);
                try
                {
                    request = (HttpWebRequest)WebRequest.Create(fullUrl);
                    var state = new RequestState();
                    state.request = request;
                    // BeginGetResponse returns at once, and ResponseCallback runs later on a
                    // thread-pool thread. _Started is set only after this succeeds.
                    request.BeginGetResponse(ResponseCallback, state);
                    _Started = true;
                    _isDone = false;
                }
                catch (WebException webException)
                {
                    // A WebException here does not call the fail action directly. It sets _isDone
                    // and _error, so the failure is reported on the next Update.
                    _isDone = true;
                    _Started = false;
                    _error = webException.Message;
                }
            }

            /// <summary>
            /// Runs off the update loop and only stores _result and sets _isDone. Any exception
            /// while receiving or reading is logged and also sets _isDone without setting _error.
            /// </summary>
            private void ResponseCallback(IAsyncResult ar)
            {
                try
                {
                    RequestState rs = (RequestState)ar.AsyncState;
                    HttpWebResponse resp = (HttpWebResponse)rs.request.EndGetResponse(ar);
                    Stream s = resp.GetResponseStream();
                    StreamReader sr = new StreamReader(s);
                    _result = sr.ReadToEnd();
                    _isDone = true;
                }
                catch (Exception ex)
                {
                    SecurityWrapper.Instance.Service.Logger.LogError(ex.Message);
                    _isDone = true;
                }
            }

            /// <summary>
            /// The timeout is checked before completion. A result that arrives after 25 of
            /// accumulated time is reported as a failure, not delivered.
            /// </summary>
            public void Update()
            {
                waitingTime += SecurityWrapper.Instance._deltaTime;
                if (waitingTime >= SecurityWrapper.MMSDataService.waitTime)
                {
                    SecurityWrapper.Instance.Service.Logger.Log("Receiving MMS from server waiting timeout.");
                    if (_failAction != null) _failAction();
                    return;
                }
                if (_isDone)
                {
                    if (string.IsNullOrEmpty(_error))
                    {
                        _callResult(_result);
                    }
                    else
                    {
                        SecurityWrapper.Instance.Service.Logger.Log(_error);
                        if (_failAction != null) _failAction();
                    }
                }
            }
        }

        #region Demo mms

        public enum MmsValidationResult
        {
            MmsValid,
            LicenseIsAboutToExpire,
            LicenseGracePeriod,
            LicenseExpired,
            DeviceNotRegisteredTrial,
            DeviceNotRegisteredBlock
        }
        #endregion
    }
}
