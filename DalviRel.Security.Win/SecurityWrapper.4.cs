using System;
using System.Runtime.InteropServices;
using DalviRel.Security.Core;
using DalviRel.Security.Helpers;
using DalviRel.Security.Interfaces;
using DalviRel.Security.JSON;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Net;
using System.IO;
using System.Xml;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace DalviRel.Security.Win
{
    public partial class SecurityWrapper
    {
        #region Anti-piracy

        /// <summary>
        /// Cdecl matches the native side's calling convention; the event is marshalled as a 4-byte
        /// integer.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void callBack([System.Runtime.InteropServices.In()] nint handle, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I4)] RIPEEventType latestEvent);

        /// <summary>
        /// Sequential layout keeps field order as the native struct expects; the delegate field is
        /// marshalled as a function pointer, so it must stay referenced while native code can call
        /// it.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        public struct RIPEInitType
        {
            public nint handle;

            public callBack ripeEventSharedFuncPtr;

            public RIPEOperationModeType operationMode;

            public int generateFlightData;
        }

        #endregion
        #region MMS for demo

        private class MMSController : IUpdatable
        {
            const string startcall = "StartMobileTransaction";
            const string getdatacall = "GetDalviRelData";
            const string stopcall = "StopMobileTransaction";

            private IWebService _MMSDataStartWebService;
            private IWebService _MMSDataWebService;
            private IWebService _MMSDataEndWebService;
            private Dictionary<string, string> callParams;
            private bool requestInProgress;

            private string MMSFromServer;
            private string MMSFromDevice;

            private AsyncStatus _mmsFromServerStatus;
            private AsyncStatus _mmsFromDeviceStatus;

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
                // Marked in progress before the network check, so an offline failure sets it to
                // Failed straight away.
                _mmsFromServerStatus = AsyncStatus.InProgress;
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
                // The start service is created only on the first request; later calls reuse it
                // along with the parameters set then.
                if (_MMSDataStartWebService == null)
                {

                    callParams.Add("request", startcall);
                    var esn = Instance.GetSerial();
                    // A device without a serial still requests a token, using this fixed serial.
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
                // Null when the network was off before any start service existed; only then is the
                // removal and log skipped.
                if (_MMSDataStartWebService != null)
                {
                    Instance.RemoveUpdatable(_MMSDataStartWebService);
                    Instance.Service.Logger.Log("Loading token failed.");
                }

                FailServerMMSDataCallback();
            }

            private void StartGetServerMMSData(string token)
            {
                // Only one data request is ever built per controller; once created, later tokens
                // are ignored and no new request is sent.
                if (_MMSDataWebService != null)
                {
                    return;
                }
                // The same dictionary is refilled for the stop call below, so SetParams must be
                // called before each Clear for the data call to keep its own parameters.
                callParams.Clear();
                callParams.Add("request", getdatacall);
                callParams.Add("SecurityToken", token);
                callParams.Add("firstUseDate", Instance._device.currentMMSData.FirstUseDate.Ticks.ToString());
                callParams.Add("totalShotsTaken", Instance._device.currentMMSData.TotalShotsTaken.ToString());
                callParams.Add("totalShotsTakenLastUpdatedDate", Instance._device.currentMMSData.TotalShotsTakenLastUpdatedDate.Ticks.ToString());

                _MMSDataWebService = new MMSDataService();
                _MMSDataWebService.SetParams(callParams);
                _MMSDataWebService.BaseUrl = Instance.SelectedMMSService;

                // The stop call is prepared now, while the token is known, but sent only after the
                // data reply arrives.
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

            private void OnServerMMSDataReceived(string MMSData)
            {
                Instance.RemoveUpdatable(_MMSDataWebService);

                var data = "";
                if (GetResult(MMSData, ref data))
                {
                    // The raw server reply is cached, not the decoded data, so the cache can be
                    // run back through GetResult.
                    WriteToCache(MMSData);
                    Instance.TryToWriteMMS(data, false);
                }
                else
                {
                    FailServerMMSDataCallback();
                }

                // The stop call is sent whether or not the data reply parsed, so the server
                // transaction is always closed once data came back.
                Instance.AddUpdatable(_MMSDataEndWebService);
                _MMSDataEndWebService.Call(OnServerMMSDataCallEnded, FailServerEndMMSDataCallback);
                ProcessMMS();
            }

            private void FailServerMMSDataCallback()
            {
                _mmsFromServerStatus = AsyncStatus.Failed;
                Instance.Service.Logger.Log("Failed to get MMS data from the server");

                Instance.RemoveUpdatable(_MMSDataWebService);
                Instance.RemoveUpdatable(_MMSDataStartWebService);

                ProcessMMS();
            }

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
            /// Reading from the device is delayed five seconds after connection.
            /// </summary>
            private void OnDeviceConnected()
            {
                StartDelayedJob(5.0f,ReadMMSFromDevice);
            }

            private void ReadMMSFromDevice()
            {
                _mmsFromDeviceStatus = AsyncStatus.InProgress;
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
            
            /// <summary>
            /// Runs only once neither source is still in progress; every finished combination
            /// currently returns without further action.
            /// </summary>
            private void ProcessMMS()
            {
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

                // A Base64 string's length must be a multiple of four; a remainder of 2 becomes
                // valid with these two characters (e.g. 10 -> 12), while a remainder of 1 or 3
                // still fails the decode below and returns false.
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

            private bool GetResult(string source, ref string result)
            {
                XmlDocument xmlDoc = new XmlDocument();

                Instance.Service.Logger.Log("MMS from server before base64 decode: " + source);
                string xmlTrim;

                // The return value is ignored, so on a failed decode xmlTrim is an empty string
                // and LoadXml below throws, which the catch turns into a false result.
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

                XmlNodeList membershipInfoNodeList = xmlDoc.DocumentElement.GetElementsByTagName("MembershipInfo");
                if (membershipInfoNodeList.Count > 0)
                {
                    XmlNode node = membershipInfoNodeList[0];
                    string membershipInfo = node.InnerText;
                    Instance.Service.Logger.Log("MMS info string:" + membershipInfo);

                    // Upper-casing first lets one IndexOf match both "0x" and "0X"; without a
                    // prefix the whole text is taken as hex.
                    membershipInfo = membershipInfo.ToUpper();
                    int hexStart = membershipInfo.IndexOf("0X");
                    Instance.Service.Logger.Log("Index of 0X = " + hexStart);
                    if (hexStart >= 0)
                    {
                        // Skip the two prefix characters, e.g. "0XAB12" gives "AB12".
                        hexStart += 2;
                    }
                    else
                    {
                        hexStart = 0;
                    }
                    string hex = membershipInfo.Substring(hexStart);
                    Instance.Service.Logger.Log("Encoded MMS string:" + hex);

                    MMSData mmsData = new MMSData();

                    var mmsDataError = mmsData.UnpackFromString(hex);
                    // A non-empty error from UnpackFromString sends the hex text through
                    // Decode.GetMembershipInfo keyed by the serial bytes; on no error the hex
                    // itself is returned.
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


            private void WriteToCache(string data)
            {
                File.WriteAllText(cachePath, data);
            }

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


        private interface IWebService : IUpdatable
        {
            string BaseUrl { get; set; }
            bool SetParams(Dictionary<string, string> callParams);
            void Call(Action<string> resultCallback, Action failCallback);
        }

        #endregion

        #region Total shots
        private partial class TotalShotsCounter : IUpdatable
        {
            private void Serialize()
            {
                var json = new JSONObject();

                foreach (var tsd in _totalShotsLocal)
                {
                    var temp = new JSONObject();
                    temp.AddField("deviceTotalShots", tsd.Value.DeviceShotCount);
                    // "G" writes the general date and time in the current culture, so reading it
                    // back depends on the same culture.
                    temp.AddField("deviceTotalShotsDate", tsd.Value.DeviceShotCountDate.ToString("G"));
                    temp.AddField("clientTotalShots", tsd.Value.ClientShotCount);
                    temp.AddField("clientTotalShotsDate", tsd.Value.ClientShotCountDate.ToString("G"));
                    // One JSON entry per device key, holding both device and client counts with
                    // their dates.
                    json.AddField(tsd.Key, temp);
                }

                Instance.Service.Saver.SetString(TotalShotsKey, json.ToString());
            }

        }

        private class TotalShotsData
        {
            public short DeviceShotCount;
            public DateTime DeviceShotCountDate;
            public short ClientShotCount;
            public DateTime ClientShotCountDate;

            /// <summary>
            /// Dates start at 1970-01-01 so a device with no recorded shots still has a defined,
            /// early date.
            /// </summary>
            public TotalShotsData()
            {
                DeviceShotCount = 0;
                DeviceShotCountDate = new DateTime(1970, 1, 1);
                ClientShotCount = 0;
                ClientShotCountDate = new DateTime(1970, 1, 1);
            }
        }

        private class TotalShotsService : IUpdatable
        {
            const string BaseUrl = "https://shotcounter.example/api4/device/session/";
            string BaseGetUrl { get { return (Instance.Service.Options.ShotCounterServiceUrl ?? BaseUrl) + "get_shot_count.php?"; } }
            string BaseAddUrl { get { return (Instance.Service.Options.ShotCounterServiceUrl ?? BaseUrl) + "add_shot_count.php?"; } }

            const float waitTime = 10;
            bool _started;
            bool _isDone;
            
            string _result;
            string _error;
            Action<string> _callResult;
            Action _failAction;

            HttpWebRequest request;
       
            float waitingTime;

            public TotalShotsService()
            {
                _started = false;

                waitingTime = 0f;
            }

            private void Call(string url, Action<string> resultCallback, Action failAction)
            {
                if (Instance.Service.NetworkState == NetworkState.TransmissionStopped)
                {
                    Instance.Service.Logger.Log("TotalShotsService. Internet is not available. Fail request.");
                    failAction?.Invoke();
                    return;
                }

                // Only one request at a time; a second call while one is running is dropped
                // without calling either callback.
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
					// Replaces the process-wide certificate callback; it accepts a server only
					// when there are no SSL policy errors, and this affects every request in the
					// process.
					System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => {
						return errors == SslPolicyErrors.None;
					};
					
                    request = (HttpWebRequest)WebRequest.Create(url);

					RequestState rs = new RequestState();
					rs.request = request;

					request.BeginGetResponse(new AsyncCallback(ResponseCallback), rs);
				}
                catch (WebException ex)
                {
                    // _started stays set, so Update reports this failure to the fail callback.
                    _isDone = true;

                    _error = ex.Message;
                }
            }

            /// <summary>
            /// Runs on a thread-pool thread, so it only stores the result and flag; the callbacks
            /// are invoked later from Update on the caller's loop.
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
            /// _result and _isDone are kept, but Call sets _isDone to false again before the next
            /// request.
            /// </summary>
            void Reset()
            {
                _started = false;
                _callResult = null;
                _failAction = null;
                waitingTime = 0;
            }
            
            /// <summary>
            /// Checks the network itself too, so offline callers fail before the URL is built.
            /// </summary>
            public void CallGet(string devKey, string esn, Action<string> resultCallback, Action failAction)
            {
                if (Instance.Service.NetworkState == NetworkState.TransmissionStopped)
                {
                    Instance.Service.Logger.Log("TotalShotsService. Internet is not available. Fail request.");
                    failAction?.Invoke();
                    return;
                }

                // Values are inserted into the query string as given, without URL encoding.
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

                var url = BaseAddUrl + string.Format("dev={0}&data={1}", devKey, data);

                Call(url, resultCallback, failAction);
            }

            #region IUpdatable
            /// <summary>
            /// Drives the request from the frame loop: elapsed time accumulates from
            /// Instance._deltaTime only while a request is started.
            /// </summary>
            public void Update()
            {
                if (_started == false)
                    return;

                waitingTime += Instance._deltaTime;

                // Timeout is checked before completion, so a reply arriving after 10 seconds of
                // accumulated frame time is discarded and the fail callback runs.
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

                    _callResult(_result);
                    Reset();
                    return;
                }
            }
            #endregion
        }

        private class TotalShotsServiceEmulator : IUpdatable
        {
            public void CallGet(string devKey, string esn, Action<string> resultCallback, Action failAction)
            {
                resultCallback("{\"code\":\"0\",\"status\":\"success\",\"data\":{\"data\":{\"COLUMNS\":[\"esn\",\"deviceShotCount\",\"deviceShotCountDate\",\"clientShotCount\",\"clientshotCountDate\",\"clientDate\",\"clientUuid\"],\"DATA\":[]}},\"message\":null}");
            }

            public void CallAdd(string devKey, string data, Action<string> resultCallback, Action failAction)
            {
                resultCallback("{\"code\":\"0\",\"status\":\"success\",\"data\":{},\"message\":null}");
            }

            #region IUpdatable
            public void Update()
            {
            }
            #endregion
        }
        #endregion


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

        public enum ShotErrorType
        {
            SHOT_SUCCESS = 0,
            SHOT_TOTAL_SPEED_CONFIDENCE_NOT_VALID = 1,
            SHOT_LAUNCH_ANGLE_CONFIDENCE_NOT_VALID = 2,
            SHOT_HORIZONTAL_ANGLE_CONFIDENCE_NOT_VALID = 3,
            SHOT_MEASUREMENT_CONFIDENCE_NOT_VALID = 4
        };
    }
}
