/*
 * Connects a Cordova web page to the native Android receiver in both directions. Calls from the
 * page reach Execute, which runs each one on the Cordova thread pool and uses reflection to invoke
 * the public method named by the action, passing the callback, a millisecond identifier and the
 * first argument as a string. Those methods parse that JSON, read or change shared singletons
 * (MainActivity, GarvotoDeviceResources, FirebaseAuth) and answer through the callback. Native
 * code pushes updates into the page through ExecuteFromNative, which escapes the data and runs
 * window.garvoto.callFromNative on the UI thread, but only once PluginInitialize has set the
 * static instance. Sign-in and photo flows block their pool thread on waiters that FacebookLogged,
 * GoogleLogged and ImageSelected release when the activity reports a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Content;
using Android.Gms.Auth.Api;
using Android.Gms.Auth.Api.SignIn;
using Android.Gms.Common.Apis;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Firebase.Auth;
using Firebase.Database;
using Newtonsoft.Json.Linq;
using Org.Apache.Cordova;
using Garvoto.Commons;
using Garvoto.Commons.Components;
using Garvoto.Receiver.Droid.Audio;
using Garvoto.Receiver.Droid.Others;
using Garvoto.Receiver.Droid.Server;
using Garvoto.Receiver.Droid.Utils;
using Garvoto.Receiver.Ionic.Android.Others;
using Garvoto.Receiver.Ionic.Android.Others.RealTimeDatabase;
using Xamarin.Facebook.Login;

namespace Garvoto.Receiver.Droid.Plugins
{
    public class GarvotoPlugin : CordovaPlugin, IDisposable
    {
        /// <summary>
        /// Static handle set in PluginInitialize and cleared in Dispose. While it is null, both
        /// ExecuteFromNative overloads return false and push nothing to the page.
        /// </summary>
        private static GarvotoPlugin _self;
        /// <summary>
        /// Captured once, when the plugin is constructed, so it refers to the activity instance
        /// that existed at that moment.
        /// </summary>
        private readonly MainActivity _ctx;
        private readonly Waiter<byte[]> _waitTakeOrSelectPhoto;
        /// <summary>
        /// Blocks SignupSocial until FacebookLogged supplies the login outcome, or until the 120 s
        /// wait ends.
        /// </summary>
        private readonly Waiter<JsonResponse> _waitLoginFacebook;
        /// <summary>
        /// Blocks SignupSocial until GoogleLogged supplies the sign-in result, or until the 120 s
        /// wait ends.
        /// </summary>
        private readonly Waiter<JsonResponse> _waitLoginGoogle;
        /// <summary>
        /// Blocks SelectImage until ImageSelected supplies the captured photo.
        /// </summary>
        private readonly Waiter<JsonResponse> _waitSelectImage;
        /// <summary>
        /// Event code saved by SetEnterEventWhenLoadingFinish. The next FindServers call uses it
        /// once to enter the event and then sets it back to null.
        /// </summary>
        private string _eventCode;
        /// <summary>
        /// True while WriteCode is running. It is reset on every exit path, including the catch in
        /// Execute.
        /// </summary>
        private bool _flagNoSearch;
        /// <summary>
        /// Last non-null network state pushed by ChangeStateNetworks. GetInfoNetworkState sends it
        /// again when the page asks.
        /// </summary>
        private object _lastInfoNetworkState;
        /// <summary>
        /// Set from the page through ChangeStateShowStatistics. While it is false, LoadStatistics
        /// sends nothing.
        /// </summary>
        private bool _showStatistics;
        /// <summary>
        /// Database listener on the event's FloorSourceId. At most one is kept; it is disposed
        /// before a replacement is made, when recording stops and in Dispose.
        /// </summary>
        private GarvotoFbReference _dbRefSourceFloor;

        public ConsoleResources SpeakerResources { get; }

        public GarvotoPlugin()
        {
            _ctx = MainActivity.GetInstance();
            _waitTakeOrSelectPhoto = new Waiter<byte[]>();
            _waitLoginFacebook = new Waiter<JsonResponse>();
            _waitLoginGoogle = new Waiter<JsonResponse>();
            _waitSelectImage = new Waiter<JsonResponse>();
            SpeakerResources = new ConsoleResources();
        }

        protected override void PluginInitialize()
        {
            // From this point ExecuteJs can reach the WebView through _self.
            _self = this;
            BaseLogger.Log("Ulnag Plugin Initialize", "No Info");
            base.PluginInitialize();
        }
        
        /// <summary>
        /// Returns true at once; the real reply comes later through callbackContext from the pool
        /// thread. Because work leaves the UI thread, the handlers below are free to block on
        /// network calls and waiters.
        /// </summary>
        public override bool Execute(string action, CordovaArgs args, CallbackContext callbackContext)
        {
            Cordova.ThreadPool.Execute(new Java.Lang.Runnable(() =>
            {
                try
                {
                    BaseLogger.Log("Execute : " + action);
                    // Only the first argument is used. A missing argument gives null data, and
                    // handlers that call JObject.Parse on null throw into the catch below.
                    var data = args?.Get(0)?.ToString();
                    // Milliseconds counted from DateTime's zero point in local time, e.g. 12345
                    // ticks / 10000 = 1. It is passed on to every handler as the call identifier.
                    var identifier = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                    // Looks up a public instance method whose name matches the action exactly. An
                    // unknown action gives null, and the Invoke then throws a
                    // NullReferenceException into the catch.
                    MethodInfo methodInfo = GetType().GetMethod(action);
                    // Every handler invoked this way must take exactly (CallbackContext, long,
                    // string) in this order.
                    methodInfo.Invoke(this, new object[] { callbackContext, identifier, data });
                }
                catch (Exception ex)
                {
                    // Resets the flag if WriteCode threw partway through, so it does not stay set.
                    if (_flagNoSearch)
                    {
                        _flagNoSearch = false;
                    }

                    // Exceptions thrown inside the invoked method reach here wrapped in
                    // TargetInvocationException, so ex.Message is the wrapper's text rather than
                    // the inner exception's message.
                    callbackContext.Error("ERROR_EXEPTION|" + ex.Message);
                    BaseLogger.Log(ex, "GarvotoPlugin => Execute");
                }
            }));
            return true;
        }

        /// <summary>
        /// Runs a deferred event entry once if one was queued. It always reports an empty server
        /// list.
        /// </summary>
        public void FindServers(CallbackContext callback, long identifier, string data)
        {
            if (_eventCode != null)
            {
                EnterEvent(_eventCode);
                _eventCode = null;
            }

            callback.Success(@"{Servers: []}");
        }

        public void OpenSettings(CallbackContext callback, long identifier, string data)
        {
            // Execute runs on a pool thread, so opening the Wi-Fi settings screen is posted to the
            // UI thread. The callback succeeds without waiting for that.
            MainActivity.GetInstance().RunOnUiThread(() => { MainActivity.GetInstance().StartActivity(new Intent(Android.Provider.Settings.ActionWifiSettings)); });
            callback.Success(new { }.JsonSerialize());
        }

        /// <summary>
        /// Replies with an empty object first; the cached state then arrives through the push
        /// channel on the SelectCode page. Nothing is pushed while no state has been cached.
        /// </summary>
        public void GetInfoNetworkState(CallbackContext callback, long identifier, string data)
        {
            callback.Success(new { }.JsonSerialize());
            ChangeStateNetworks(_lastInfoNetworkState);
        }

        /// <summary>
        /// Joins an event by code. The checks run in a fixed order, and each failure sends one
        /// error key, clears _flagNoSearch and returns. Only when all checks pass does
        /// ConnectToMqttServer send the success reply.
        /// </summary>
        public void WriteCode(CallbackContext callback, long identifier, string data)
        {
            _flagNoSearch = true;
            // Hides the on-screen keyboard while passing the same callback along. HideKeyboard
            // never calls the callback, so the reply still comes from this method.
            HideKeyboard(callback, identifier, data);
            var jsonObject = JObject.Parse(data);
            // A missing EventCode key makes this index null, and the call then throws into
            // Execute's catch instead of returning ERROR_LOGIN001.
            var eventCode = jsonObject["EventCode"].ToObject<string>();
            if (string.IsNullOrEmpty(eventCode))
            {
                callback.Error("ERROR_LOGIN001");
                _flagNoSearch = false;
                return;
            }
            // Lookups always use upper case, e.g. "ab12c" becomes "AB12C".
            eventCode = eventCode.ToUpper();

            if (!Connectivity.IsConnected(_ctx))
            {
                callback.Error("ERROR_LOGIN002");
                _flagNoSearch = false;
                return;
            }

            // Progress message for the page. The same SelectCode call with other keys follows at
            // each stage.
            ExecuteFromNative("SelectCode", "showMessageFromSystem", "SELECTCODE_SCMSGUSER9");
            // Besides returning a status code, this fills _ctx.ServerFinder.ConsoleInternet, which
            // all of the following checks read.
            var responseCode = _ctx.ServerFinder.FindConsoleInfoByCode(eventCode);

            // A 200 status without console data is reported as a server that is offline.
            if (responseCode == 200 && _ctx.ServerFinder.ConsoleInternet == null) //Server Offline
            {
                callback.Error("ERROR_LOGIN003**");
                _flagNoSearch = false;
                return;
            }

            // With status 503 or 506 and console data present, the error carries the event start
            // in local time, e.g. "ERROR_LOGIN034**05/03/2024 18:30". If the conversion yields
            // null, the suffix is empty.
            if ((responseCode == 503 || responseCode == 506) && _ctx.ServerFinder.ConsoleInternet != null)
            {
                var date = _ctx.ServerFinder.ConsoleInternet.Info.GeneralData.From.ConvertToDateTime()?.ToLocalTime()
                    .ToString("dd/MM/yyyy HH:mm");
                callback.Error("ERROR_LOGIN034**" + date);
                _flagNoSearch = false;
                return;
            }

            // A status of 504 is only reported this way when console data was returned.
            if (responseCode == 504 && _ctx.ServerFinder.ConsoleInternet != null)
            {
                callback.Error("ERROR_LOGIN036**");
                _flagNoSearch = false;
                return;
            }

            if (responseCode == 500 && _ctx.ServerFinder.ConsoleInternet == null) //Server Offline
            {
                callback.Error("SELECTCODE_ERROR5**");
                _flagNoSearch = false;
                return;
            }

            // Any status code not matched above falls through to here. The only remaining
            // requirement is that console data exists.
            var fbEvent = _ctx.ServerFinder.ConsoleInternet;

            if (fbEvent == null)
            {
                callback.Error("SELECTCODE_SCERROR3");
                _flagNoSearch = false;
                return;
            }

            // Rejects a device that is on Wi-Fi when the event does not allow Wi-Fi. Missing
            // connection data counts as Wi-Fi not allowed.
            if (!(fbEvent.Connections?.WifiAvailable ?? false) && Connectivity.IsConnectedWifi(MainActivity.GetInstance()))
            {
                callback.Error("ERROR_LOGIN037");
                _flagNoSearch = false;
                return;
            }

            ExecuteFromNative("SelectCode", "showMessageFromSystem", "SELECTCODE_SCMSGUSER10");

            // For events that run only on the local network, the device must be on the event's
            // SSID. If it is not, it tries to join with the stored credentials and sends the
            // connection error text on failure.
            if (fbEvent.Members?.Player?.OnlyOnLan == true)
            {
                if (!Connectivity.IsConnectedWifi(_ctx, fbEvent.Members?.Player?.WifiInfo?.Ssid))
                {
                    if (
                        !Connectivity.ConnectToWifi(MainActivity.GetInstance(), fbEvent.Members?.Player?.WifiInfo?.Ssid,
                            fbEvent.Members?.Player?.WifiInfo?.Pass, out var msg))
                    {
                        callback.Error(msg);
                        _flagNoSearch = false;
                        return;
                    }
                }
            }

            // Only the IPv4 server address is used here, unlike the recording methods, which fall
            // back to IPv6.
            ConnectToMqttServer(callback, identifier, fbEvent.Connections.IpsServer.Ipv4, eventCode);
            _flagNoSearch = false;
        }

        /// <summary>
        /// Always answers with ERROR_LOGIN001. Joining an event by code is handled in WriteCode.
        /// </summary>
        public void SelectCode(CallbackContext callback, long identifier, string data)
        {
            callback.Error("ERROR_LOGIN001");
        }

        /// <summary>
        /// Stores the code on the shared device resources, then loads receiver data from the server
        /// at ip. On success it resets the audio alert control and tells the page to move to
        /// SelectLanguage.
        /// </summary>
        private void ConnectToMqttServer(CallbackContext callback, long identifier, string ip, string eventCode)
        {
            ExecuteFromNative("SelectCode", "showMessageFromSystem", "SELECTCODE_SCMSGUSER11");
            var serverInfo = GarvotoDeviceResources.GetInstance;
            serverInfo.DeviceInfo.Code = eventCode;
            ExecuteFromNative("SelectCode", "showMessageFromSystem", "SELECTCODE_SCMSGUSER12");
            ExecuteFromNative("SelectCode", "showMessageFromSystem", "SELECTCODE_SCMSGUSER13");
            if (serverInfo.LoadReceiverInformation(eventCode, ip))
            {
                MainActivity.GetInstance().AudioClientGarvoto.GetAudioRender.ResetAlertControlAudio();
                callback.Success(new { page = "SelectLanguage" }.JsonSerialize());
                return;
            }

            callback.Error("SELECTCODE_SCERROR8");
        }

        /// <summary>
        /// Builds the whole SelectLanguage page model from ServerInfo, which ConnectToMqttServer
        /// must have loaded first. Having no languages is reported as an error before anything else
        /// is read.
        /// </summary>
        public void GetDissertationInformation(CallbackContext callback, long identifier, string data)
        {
            var serverInfo = GarvotoDeviceResources.GetInstance.ServerInfo;
            if (serverInfo.AvailableLanguages == null || serverInfo.AvailableLanguages.Count == 0)
            {
                callback.Error("SELECT_LANGUAGE_NOLANGUAGES");
                return;
            }

            var info = serverInfo.ConsoleGarvotoInformation;
            var render = MainActivity.GetInstance().AudioClientGarvoto.GetAudioRender;

            // Volume is turned into a 0 to 15 scale, e.g. 0.6 * 15 = 9 after truncation. Member
            // id, the speaker flag and the user count are fixed values.
            var jsonResponse = new
            {
                playerInformation = new
                {
                    selectedMemberId = 1,
                    volumeValue = (int)(render.GetCurrentVolume() * 15),
                    speakerCanBeSpeaker = true,
                    languageManagerShowNumberUsers = 1
                },
                availableLanguages = serverInfo.AvailableLanguages.Select(p => new Languages
                {
                    Id = p.IdLanguage,
                    Name = p.Name,
                    NameImageFlag = p.Name.Length >= 3 ? p.Name.Substring(0, 3).ToUpper() : ""
                }).ToList(),
                idActiveSpeaker = serverInfo.AvailableLanguages.First().IdLanguage,
                speakerOrSystem = serverInfo.ConsoleInternet?.Members?.Speaker?.PlayerCanBeSpeaker == true,
                disertationInformation = new
                {
                    consoleName = info.ConsoleName,
                    disertationState = info.DisertationState,
                    disertationName = info.DisertationName,
                    disertationDescription = info.DisertationDescription,
                    eventName = info.Event,
                    code = info.Code,
                    idActiveSpeaker = info.IdActiveSpeaker,
                    showDebugInfo = serverInfo.PlayerConfig.ShowDebugInfo,
                    fbActiveServices = serverInfo.ActiveServices,
                    speakersInformation = info.SpeakersInformation.Select(p => new
                    {
                        id = p.Id,
                        name = p.Name,
                        language = p.Language,
                        image = p.SImage,
                        information = p.Information,
                        webPage = p.WebPage,
                        from = p.DateFrom,
                        to = p.DateTo
                    })
                }
            };

            Console.WriteLine("APP1->JsConnector Method->GetDissertationInformation");
            callback.Success(jsonResponse.JsonSerialize());
        }

        /// <summary>
        /// Starts playback of the language channel whose Id is in the JSON. The audio client
        /// returns a non-empty string to report an error, and that string becomes the error text.
        /// </summary>
        public void PlayAudio(CallbackContext callback, long identifier, string data)
        {
            var jsonObject = JObject.Parse(data);
            var result = jsonObject["Id"].ToObject<int?>();
            if (result == null)
            {
                callback.Error("ERROR_EXEPTION");
                return;
            }

            var msg = MainActivity.GetInstance().AudioClientGarvoto.PlayAudio(result.Value);
            if (!string.IsNullOrEmpty(msg))
            {
                callback.Error(msg);
                return;
            }

            callback.Success();
        }

        public void StopAudio(CallbackContext callback, long identifier, string data)
        {
            if (!MainActivity.GetInstance().AudioClientGarvoto.StopAudio())
            {
                callback.Error("ERROR_EXEPTION");
                return;
            }

            callback.Success();
        }

        /// <summary>
        /// Falls back to 50 when any link from activity to buffer stats is null.
        /// </summary>
        public void GetObjetiveBufferSize(CallbackContext callback, long identifier, string data)
        {
            int size = MainActivity.GetInstance()?.AudioClientGarvoto?.GetAudioRender?.GetBufferStats?.QObjetive ?? 50;
            callback.Success(new {objetive = size}.JsonSerialize());
        }

        /// <summary>
        /// Requires an integer Buffer value. Both a missing value and a refusal by the render are
        /// reported as ERROR_EXEPTION.
        /// </summary>
        public void SetObjetiveBufferSize(CallbackContext callback, long identifier, string data)
        {
            var jsonObject = JObject.Parse(data);
            var result = jsonObject["Buffer"].ToObject<int?>();
            if (result == null)
            {
                callback.Error("ERROR_EXEPTION");
                return;
            }

            if (!MainActivity.GetInstance().AudioClientGarvoto.GetAudioRender.SetObjetiveBufferSize(result.Value))
            {
                callback.Error("ERROR_EXEPTION");
                return;
            }

            callback.Success();
        }

        /// <summary>
        /// Has its own catch so that failures produce a full error message here instead of the
        /// reflection wrapper's message in Execute.
        /// </summary>
        public void RateApp(CallbackContext callback, long identifier, string data)
        {
            try
            {
                var jsonObject = JObject.Parse(data);
                var comment = jsonObject["Comment"]?.ToObject<string>();
                // Rate must be 1 to 5. A 0 also covers a rating that is missing or null in the
                // JSON. Negative values are not rejected by this check.
                var rate = jsonObject["Rate"]?.ToObject<int?>() ?? 0;
                // The rating is tied to the uid of the event currently loaded, so rating is only
                // possible after joining an event.
                var eventUId = GarvotoDeviceResources.GetInstance.ServerInfo?.ConsoleInternet?.Uid;

                if (comment == null || rate == 0 || rate > 5 || eventUId == null)
                {
                    callback.Error("RATEAPP_BADPARAMS_ERROR");
                    return;
                }

                // A null response or a lost connection is reported separately from a write the
                // backend rejected, which shows up as Value false.
                var response = GarvotoFirebase.RateEvent(eventUId, comment, rate);

                if (response == null || !response.ConnectionState)
                {
                    callback.Error("FIREBASE_CONNECTION_ERROR");
                    return;
                }

                if (!response.Value)
                {
                    callback.Error("RATEAPP_FIREBASE_ERROR");
                    return;
                }

                callback.Success();
            }
            catch (Exception ex)
            {
                callback.Error("ERROR_EXEPTION|" + ex.Message);
            }
        }

        /// <summary>
        /// Starts sending microphone audio to the event's speaker host. Password is optional in the
        /// JSON and defaults to "".
        /// </summary>
        public void StartRecordAudioPlayer(CallbackContext callback, long identifier, string data)
        {
            var jsonObject = JObject.Parse(data);

            var password = "";
            if (jsonObject.Properties().Select(p => p.Name).ToList().Contains("Password"))
            {
                password = jsonObject["Password"].ToObject<string>();
            }

            var speaker = GarvotoDeviceResources.GetInstance.ServerInfo?.ConsoleInternet?.Members?.Speaker;
            var IpsServer = GarvotoDeviceResources.GetInstance.ServerInfo?.ConsoleInternet?.Connections?.IpsServer;
            // Needs a speaker host with a non-zero port and at least one server address; IPv4 is
            // preferred below.
            if (speaker == null || speaker.Host == null || speaker.Host.Port == 0 ||
                IpsServer == null || (IpsServer.Ipv4 == null && IpsServer.Ipv6 == null))
            {
                callback.Error("RECORD_AUDIO_PLAYER_FLOORINFO_INVALID");
                return;
            }

            // A null or empty speaker password means no check. Otherwise the supplied text must
            // match it exactly, including case.
            if (speaker?.Password != null)
            {
                if (speaker?.Password != "" && speaker.Password != password)
                {
                    callback.Error("RECORD_AUDIO_PLAYER_FLOORINFO_INVALID_PASSWORD");
                    return;
                }
            }

            // Returns -1 when the activity or audio client is missing. Only a positive id counts
            // as success.
            var sourceId = _ctx?.AudioClientGarvoto?.StartRecordAudio(IpsServer.Ipv4 ?? IpsServer.Ipv6, speaker.Host.Port) ?? -1;

            // Vibrates for 200 ms as feedback after every start attempt, whether it worked or not.
            var vibrator = (Vibrator) _ctx.ApplicationContext.GetSystemService(Context.VibratorService);
            vibrator.Vibrate(200);

            if (sourceId > 0)
            {
                var firstTime = true;
                // Drops any listener from an earlier start so that only one floor watcher is
                // active.
                _dbRefSourceFloor?.Dispose();
                // Watches which source holds the floor. When another source id appears, recording
                // stops and the page is told through stopRecordingNative.
                _dbRefSourceFloor = FirebaseBaseMethods.SetOnChangeListener(
                    "Consoles/" + GarvotoDeviceResources.GetInstance.ServerInfo.ConsoleInternet.Info.GeneralData.Code +
                    "/FloorSourceId",
                    snap =>
                    {
                        /* (skipping this) because when the floor is turned on it will stop playing
                           beacuse the event is invoked once when registering */
                        if (firstTime)
                        {
                            firstTime = false;
                            return;
                        }

                        // Only a Java Long value that differs from this session's id ends
                        // recording. Other value types and the same id are ignored.
                        if (snap.Value is Java.Lang.Long objVal && objVal.LongValue() != sourceId)
                        {
                            _dbRefSourceFloor.Dispose();
                            _dbRefSourceFloor = null;
                            MainActivity.GetInstance().AudioClientGarvoto.StopRecordAudio();
                            ExecuteFromNative("SelectLanguage", "stopRecordingNative");
                        }
                    }
                );
                
                callback.Success();
                return;
            }

            callback.Error("RECORD_AUDIO_PLAYER_START_RECORD_ERROR");
        }

        /// <summary>
        /// Removes the floor listener before stopping, so a later change of floor owner cannot
        /// trigger a second stop.
        /// </summary>
        public void StopRecordAudioPlayer(CallbackContext callback, long identifier, string data)
        {
            _dbRefSourceFloor?.Dispose();
            _dbRefSourceFloor = null;

            var res = MainActivity.GetInstance().AudioClientGarvoto.StopRecordAudio();
            if (res)
            {
                callback.Success();
                return;
            }

            callback.Error("RECORD_AUDIO_PLAYER_STOP_RECORD_ERROR");
        }

        /// <summary>
        /// A missing State key makes this conversion throw, and the error then comes from Execute.
        /// </summary>
        public void ChangeStateShowStatistics(CallbackContext callback, long identifier, string data)
        {
            var jsonObject = JObject.Parse(data);
            var state = jsonObject["State"].ToObject<bool>();
            _showStatistics = state;
            callback.Success();
        }

        /// <summary>
        /// Runs only while the statistics view is enabled. Each row is a Name/Value pair, and
        /// missing sources give null values or "No Info".
        /// </summary>
        public void LoadStatistics()
        {
            if (!_showStatistics) return;

            var serverInfo = GarvotoDeviceResources.GetInstance;
            var render = MainActivity.GetInstance()?.AudioClientGarvoto?.GetAudioRender;
            var statistics = MainActivity.GetInstance()?.MeasurementsGarvoto?.GetValues(false);
            var channel = MainActivity.GetInstance()?.AudioClientGarvoto?.GetAudioChannel;
            var isLidgren = channel is RtpConnectionLiteNetLib;

            // History rows join the last five samples, each followed by ", ", e.g. [40, 42]
            // becomes "40, 42, ".
            var detailInfo = new List<object>
            {
                new {Name = "Server IP", Value = serverInfo.ServerInfo?.ConsoleInternet?.Connections?.IpsServer?.Ipv4},
                new {Name = "Client IP", Value = Utils.Utils.GotIp()},
                new {Name = "Count packets in buffer", Value = render?.GetBufferStats?.QPackets},
                new {Name = "Count packets objetive (static)", Value = render?.GetBufferStats?.QObjetive},
                new {Name = "Count packets objetive (dynamic)", Value = render?.GetBufferStats?.QBuffer},
                new
                {
                    Name = "Count packets objetive (history)",
                    Value = statistics?.StatisticsInfo?.PacketsInfo?.QBuffer?.TakeLast(5).Aggregate("",
                        (p, q) => p + q + ", ") ?? "No Info"
                },
                new {Name = "Audio track Hz", Value = render?.GetBufferStats?.Hz},
                new
                {
                    Name = "Audio track Hz (history)",
                    Value = statistics?.StatisticsInfo?.PacketsInfo?.Hz?.TakeLast(5).Aggregate("",
                        (p, q) => p + q + ", ") ?? "No Info"
                },
                new {Name = "Count total audible lost", Value = render?.GetTotalLostPackets},
                new {Name = "Count partial audible lost", Value = render?.GetPartialLostPackets},
                new
                {
                    Name = "Audio codec",
                    Value = serverInfo.ServerInfo?.ConsoleInternet?.Members?.Player?.Config?.AudioCodec != null
                        ? ((EncodingAudio) serverInfo.ServerInfo?.ConsoleInternet?.Members?.Player?.Config?.AudioCodec)
                        .ToString()
                        : ""
                },
                new {Name = "Use buffer", Value = serverInfo.ServerInfo?.ConsoleInternet?.Members?.Player?.Config?.UseBuffer == true},
                new {Name = "Wifi Signal - Speed - Frecuency", Value = statistics?.WifiInfo != null ? $"{statistics?.WifiInfo.NWifi} % - {statistics?.WifiInfo.VWifi} Mbps - {statistics?.WifiInfo.Frecuency} Mhz" : "No Info"},
                new {Name = "Wifi: Discon. - Signal - Speed", Value = statistics?.WifiInfo != null ? $"{statistics?.WifiInfo.CountWifiDisconnections} - {statistics?.WifiInfo.CountWifiChangeSignal} - {statistics?.WifiInfo.CountWifiChangeSpeed}" : "No Info"},
                new {Name = "Seconds Played", Value = render?.GetSecondsPlayed.ToString() ?? "No Info"},
                new {Name = "Lidgren Latency - Status", Value = isLidgren ? $"{((RtpConnectionLiteNetLib) channel)?.GetLatency()} - {((RtpConnectionLiteNetLib) channel)?.GetStatus()}" : "No Info"},
                new {Name = "Lidgren Last Message", Value = !isLidgren ? "No Info" : ((RtpConnectionLiteNetLib) channel)?.GetMessage() ?? "" },
                new {Name = "Packet size PCM (Bytes)", Value = serverInfo.ServerInfo?.ConsoleInternet?.Members?.Player?.Config?.PacketSize},
                new {Name = "Milseconds per packet", Value = serverInfo.ServerInfo?.ConsoleInternet?.Members?.Player?.Config?.MilisecondsPacket},
                new {Name = "Bitrate", Value = serverInfo.ServerInfo?.ConsoleInternet?.Members?.Player?.Config?.CodecBitrate}
            };

            ExecuteFromNative("Statistics", "reloadStatistics", detailInfo);
        }

        public void LoadEventInformation(object obj)
        {
        }

        public void LoadSpeakers()
        {
            var speakers = GarvotoDeviceResources.GetInstance.ServerInfo.ConsoleGarvotoInformation.SpeakersInformation;
            BaseLogger.Log("LoadSpeakers");
            ExecuteFromNative("SelectLanguage", "reloadSpeakerList", speakers);
        }

        /// <summary>
        /// Sponsors without image bytes are left out. Each image is sent as a base64 PNG data URI,
        /// with "black" as the background when none is set.
        /// </summary>
        public void LoadSponsors()
        {
            var sponsors = GarvotoDeviceResources.GetInstance.ServerInfo.Sponsors
                .Where(p => p.DImage != null && p.DImage.Length > 0)
                .Select(p => new
                {
                    Image = "data:image/png;base64," + Convert.ToBase64String(p.DImage), p.Name,
                    Back = String.IsNullOrEmpty(p.Back) ? "black" : p.Back
                }).ToList();

            BaseLogger.Log("LoadSponsors");
            ExecuteFromNative("SelectLanguage", "loadSponsorsList", sponsors);
        }

        /// <summary>
        /// A volume of -1 or an unavailable render sends nothing. The 0 to 15 value is saved to
        /// device info only while the Music stream is active, but the page is always told.
        /// </summary>
        public void ChangeVolumeValue()
        {
            var cValue = MainActivity.GetInstance()?.AudioClientGarvoto?.GetAudioRender?.GetCurrentVolume();
            if (cValue == null || cValue == -1) return;

            const int volumeScale = 15;
            var value = (int) (cValue * volumeScale);

            if (MainActivity.GetInstance().AudioClientGarvoto.GetAudioRender.GetCurrentStream() == Stream.Music)
            {
                GarvotoDeviceResources.GetInstance.DeviceInfo.VolumeValue = value;
            }

            BaseLogger.Log($"ChangeVolumeValue Value: {value}");
            ExecuteFromNative("SelectLanguage", "changeVolumeValueFromNative", new {volumeValue = value});
        }

        /// <summary>
        /// A null value is ignored, so the previous cached state stays in place for
        /// GetInfoNetworkState.
        /// </summary>
        public void ChangeStateNetworks(object obj)
        {
            if (obj == null) return;
            BaseLogger.Log("ChangeStateNetworks: " + obj.JsonSerialize());
            _lastInfoNetworkState = obj;
            ExecuteFromNative("SelectCode", "changeStateNetworks", obj);
        }

        public void ChangeStateHandsetPresence(bool state)
        {
            BaseLogger.Log("ChangeStateHandsetPresence => State: " + state);
        }

        /// <summary>
        /// state1 reports a disconnect, which includes the case where no render exists. state2
        /// reports mute only while connected, so a muted but disconnected speaker shows just the
        /// disconnect.
        /// </summary>
        public void ChangeSpeakerState()
        {
            var render = MainActivity.GetInstance()?.AudioClientGarvoto?.GetAudioRender;
            var connectionState = render?.ConnectionState;
            var speakerIsMuted = render?.SpeakerIsMuted;
            var strState1 = connectionState == true ? "" : "CONNECTION_STATE_DISCONECTED";
            var strState2 = "";
            if (connectionState == true)
            {
                strState2 = speakerIsMuted == true ? "SPEAKER_STATE_MUTED" : "";
            }

            ExecuteFromNative("SelectLanguage", "changeSpeakerState", new {state1 = strState1, state2 = strState2});
        }

        /// <summary>
        /// Uses a longer 800 ms vibration than the 200 ms used at recording start.
        /// </summary>
        public void SendAlertToSystem(string message)
        {
            var vibrator = (Vibrator) _ctx.ApplicationContext.GetSystemService(Context.VibratorService);
            vibrator.Vibrate(800);
            ExecuteFromNative("SelectLanguage", "sendAlertToSystem", new {message});
        }

        /// <summary>
        /// Declared with new, so this runs only when called through a GarvotoPlugin reference, not
        /// through the base type. Clearing _self stops all further pushes to the page.
        /// </summary>
        public new void Dispose()
        {
            _dbRefSourceFloor?.Dispose();
            _self = null;
            base.Dispose();
        }

        /// <summary>
        /// Unlike StartRecordAudioPlayer, this requires the speaker to allow players to speak,
        /// takes no password and sets no floor listener.
        /// </summary>
        public void StartRecordFloor(CallbackContext callback, long identifier, string data)
        {
            var jsonObject = JObject.Parse(data);
            // A missing or null Id stops the call with ERROR_EXEPTION.
            var result = jsonObject["Id"].ToObject<int?>();
            if (result == null)
            {
                callback.Error("ERROR_EXEPTION");
                return;
            }

            var speaker = GarvotoDeviceResources.GetInstance.ServerInfo?.ConsoleInternet?.Members?.Speaker;
            var ipSpeaker = GarvotoDeviceResources.GetInstance.ServerInfo?.ConsoleInternet?.Connections?.IpsServer;
            if (speaker == null || speaker?.PlayerCanBeSpeaker != true || speaker.Host == null || speaker.Host.Port == 0 ||
                (ipSpeaker == null || (ipSpeaker.Ipv4 == null && ipSpeaker.Ipv6 == null)))
            {
                callback.Error("SPEAKER_START_RECORD_NOAVAILABLE");
                return;
            }

            // A null audio client gives a null comparison, which also counts as failure.
            if (!(_ctx?.AudioClientGarvoto?.StartRecordAudio(ipSpeaker.Ipv4 ?? ipSpeaker.Ipv6, speaker.Host.Port) > 0))
            {
                callback.Error("SPEAKER_START_RECORD_ERROR");
                return;
            }

            callback.Success();
        }

        public void StopRecordFloor(CallbackContext callback, long identifier, string data)
        {
            // The same error is sent for a missing audio client and for a stop that fails.
            var result = _ctx?.AudioClientGarvoto?.StopRecordAudio();
            if (result != true)
            {
                callback.Error("SPEAKER_STOP_RECORD_ERROR");
                return;
            }

            callback.Success();
        }

        /// <summary>
        /// Finishes the activity without answering the callback.
        /// </summary>
        public void CloseApp(CallbackContext callback, long identifier, string data)
        {
            _ctx.Finish();
        }

        /// <summary>
        /// Shares a text link with the current event code appended, or with nothing appended when
        /// no event is loaded. The chooser is posted to the UI thread, and success is sent without
        /// waiting for the user's choice.
        /// </summary>
        public void ShareApp(CallbackContext callback, long identifier, string data)
        {
            var code = GarvotoDeviceResources.GetInstance?.ServerInfo?.ConsoleInternet?.Info?.GeneralData?.Code;
            Console.WriteLine("APP1->ShareApp");
            var intent = new Intent(Intent.ActionSend);
            intent.SetType("text/plain");
            intent.PutExtra(Intent.ExtraText, "http://www.event-share.example/enter-event/" + (string.IsNullOrEmpty(code) ? "" : code));

            MainActivity.GetInstance().RunOnUiThread(() => { MainActivity.GetInstance().StartActivity(Intent.CreateChooser(intent, "Share with")); });

            callback.Success();
        }

        /// <summary>
        /// Only stops playback; the page itself handles the change of code.
        /// </summary>
        public void ChangeEventCode(CallbackContext callback, long identifier, string data)
        {
            _ctx.AudioClientGarvoto?.StopAudio();

            callback.Success();
        }

        /// <summary>
        /// When no view has focus, CurrentFocus is null and the exception is logged and swallowed.
        /// The callback is never answered.
        /// </summary>
        public void HideKeyboard(CallbackContext callback, long identifier, string data)
        {
            try
            {
                var inputManager = (Android.Views.InputMethods.InputMethodManager)_ctx.GetSystemService(Context.InputMethodService);
                inputManager.HideSoftInputFromWindow(_ctx.CurrentFocus.WindowToken, Android.Views.InputMethods.HideSoftInputFlags.NotAlways);
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "HideKeyboard");
            }
        }

        /// <summary>
        /// Stops current audio before asking the page to enter the new event.
        /// </summary>
        public void EnterEvent(string code)
        {
            _ctx.AudioClientGarvoto?.StopAudio();
            ExecuteFromNative("SelectCode", "enterEventByCode", code);
        }

        /// <summary>
        /// Used when the page is not ready yet. FindServers carries out the stored entry.
        /// </summary>
        public void SetEnterEventWhenLoadingFinish(string code)
        {
            _eventCode = code;
        }

        /// <summary>
        /// Picked for string data and for two-argument calls. Null data is sent as the JavaScript
        /// value undefined; anything else is sent as a quoted string literal.
        /// </summary>
        public bool ExecuteFromNative(string page, string method, string data = null)
        {
            try
            {
                if (_self == null) return false;

                var sdata = "undefined";
                if (data != null) sdata = "'" + EscapeJsString(data) + "'";

                BaseLogger.Log($"ExecuteFromNativeString: page: {page}, method: {method}, sdata: {sdata.Length}");
                ExecuteJs(page, method, sdata);
                return true;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "ExecuteFromNative(string): method: " + method + ", data: " + data);
                return false;
            }
        }

        /// <summary>
        /// Serializes data to JSON and sends it as a quoted string, so the page receives text that
        /// it must parse itself.
        /// </summary>
        public bool ExecuteFromNative(string page, string method, object data)
        {
            try
            {
                if (_self == null) return false;

                var sdata = "undefined";
                if (data != null) sdata = "'" + EscapeJsString(data.JsonSerialize()) + "'";

                BaseLogger.Log($"ExecuteFromNativeObject: page: {page}, method: {method}, sdata: {sdata.Length}");
                ExecuteJs(page, method, sdata);
                return true;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "ExecuteFromNative(string): method: " + method + ", data: " + (data != null ? data.ToString() : null));
                return false;
            }
        }

        /// <summary>
        /// Backslashes are doubled first so that the backslashes added by the later replacements
        /// are not doubled again, e.g. it's becomes it\'s and a newline becomes \n.
        /// </summary>
        private static string EscapeJsString(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        /// <summary>
        /// Posts to the UI thread of _self's activity, producing for example
        /// window.garvoto.callFromNative('SelectCode','changeStateNetworks','{...}'). The page and
        /// method are inserted without escaping.
        /// </summary>
        private void ExecuteJs(string page, string method, string data)
        {
            _self.Cordova.Activity.RunOnUiThread(() =>
                _self.WebView.SendJavascript(
                    $"javascript:window.garvoto.callFromNative('{page}','{method}',{data});"));
        }

        /// <summary>
        /// Creates the account, then sets its display name, waiting up to 4 s on each step. On
        /// success it answers with the same profile payload as GetLoggedUser.
        /// </summary>
        public void Signup(CallbackContext callback, long identifier, string data)
        {
            try
            {
                var jsonObject = JObject.Parse(data);
                var name = jsonObject["Name"].ToObject<string>();
                var email = jsonObject["Email"].ToObject<string>();
                var password = jsonObject["Password"].ToObject<string>();
                var repeatPassword = jsonObject["RepeatPassword"].ToObject<string>();

                var auth = FirebaseAuth.Instance;

                //SignUp
                var responseSignUp =
                    new FirebaseStatusListener(auth.CreateUserWithEmailAndPassword(email, password)).WaiterFb
                        .Wait(4000);
                // A null response from the wait makes reading Message throw, and the catch below
                // then sends ERROR_EXEPTION.
                if (responseSignUp?.Result != true)
                {
                    callback.Error(responseSignUp.Message);
                    return;
                }

                //UpdateProfile
                var user = auth.CurrentUser;
                if (user == null)
                {
                    callback.Error("LOGIN_ERROR_SIGNUP");
                    return;
                }

                var builder = new UserProfileChangeRequest.Builder();
                builder.SetDisplayName(name);

                var responseUpdateProfile = new FirebaseStatusListener(user.UpdateProfile(builder.Build())).WaiterFb
                    .Wait(4000);
                if (responseUpdateProfile?.Result != true)
                {
                    callback.Error(responseUpdateProfile.Message);
                    return;
                }

                GetLoggedUser(callback, identifier, data);
            }
            catch (Exception)
            {
                callback.Error("ERROR_EXEPTION");
            }
        }

        /// <summary>
        /// Changes only the display name of the signed-in user and then answers with the refreshed
        /// profile.
        /// </summary>
        public void EditProfile(CallbackContext callback, long identifier, string data)
        {
            try
            {
                var jsonObject = JObject.Parse(data);
                var name = jsonObject["Name"].ToObject<string>();

                var user = FirebaseAuth.Instance.CurrentUser;
                if (user == null)
                {
                    callback.Error("PROFILE_SAVE_ERROR");
                    return;
                }

                var builder = new UserProfileChangeRequest.Builder();
                builder.SetDisplayName(name);

                var responseUpdateProfile = new FirebaseStatusListener(user.UpdateProfile(builder.Build())).WaiterFb
                    .Wait(4000);
                if (responseUpdateProfile?.Result != true)
                {
                    callback.Error(responseUpdateProfile.Message);
                    return;
                }

                GetLoggedUser(callback, identifier, data);
            }
            catch (Exception)
            {
                callback.Error("ERROR_EXEPTION");
            }
        }

        /// <summary>
        /// Type "fb" or "go" picks the provider, and any other value leaves credential null. Each
        /// provider flow blocks for up to 120 s until the matching activity callback releases its
        /// waiter.
        /// </summary>
        public void SignupSocial(CallbackContext callback, long identifier, string data)
        {
            try
            {
                var jsonObject = JObject.Parse(data);
                var type = jsonObject["Type"].ToObject<string>();

                AuthCredential credential = null;
                if (type == "fb")
                {
                    // Opens the Facebook login screen. The token comes back through FacebookLogged
                    // as the Response string.
                    LoginManager.Instance.LogInWithReadPermissions(_ctx,
                        new List<string> {"public_profile", "email"});

                    var responseLogin = _waitLoginFacebook.Wait(120000);
                    if (responseLogin == null || !responseLogin.Result)
                    {
                        callback.Error("LOGIN_ERROR_TOKEN");
                        return;
                    }

                    credential = FacebookAuthProvider.GetCredential((string) responseLogin.Response);
                }
                else if (type == "go")
                {
                    // Asks Google for an ID token for the web client id in the app resources, plus
                    // the email. The activity result handled with RC_SIGN_IN reaches GoogleLogged.
                    var gso = new GoogleSignInOptions.Builder(GoogleSignInOptions.DefaultSignIn).RequestIdToken(_ctx.GetString(Receiver.Droid.Resource.String.default_web_client_id)).RequestEmail().Build();
                    var googleSignInClient = new GoogleApiClient.Builder(_ctx)
                        .AddApi(Auth.GOOGLE_SIGN_IN_API, gso)
                        .Build();

                    var signInIntent = Auth.GoogleSignInApi.GetSignInIntent(googleSignInClient);
                    _ctx.StartActivityForResult(signInIntent, GoogleServicesSignup.RC_SIGN_IN);

                    var responseLogin = _waitLoginGoogle.Wait(120000);
                    if (responseLogin == null || !responseLogin.Result)
                    {
                        callback.Error("LOGIN_ERROR_TOKEN");
                        return;
                    }

                    var result = (GoogleSignInResult) responseLogin.Response;
                    if (result == null || !result.IsSuccess)
                    {
                        callback.Error("LOGIN_ERROR_TOKEN");
                        return;
                    }

                    credential = GoogleAuthProvider.GetCredential(result.SignInAccount.IdToken, null);
                }

                if (credential == null)
                {
                    callback.Error("LOGIN_ERROR_TYPESIGNUP");
                    return;
                }

                var auth = FirebaseAuth.Instance;
                // Both providers end in the same Firebase sign-in, which is given 4 s.
                var response = new FirebaseStatusListener(auth.SignInWithCredential(credential)).WaiterFb.Wait(4000);

                if (response?.Result != true)
                {
                    callback.Error(response.Message);
                    return;
                }

                if (auth.CurrentUser == null)
                {
                    callback.Error("LOGIN_ERROR_USERNULL");
                    return;
                }

                GetLoggedUser(callback, identifier, data);
            }
            catch (Exception)
            {
                callback.Error("ERROR_EXEPTION");
            }
        }

        /// <summary>
        /// Email and password sign-in with a 4 s wait. It answers with the GetLoggedUser payload.
        /// </summary>
        public void Login(CallbackContext callback, long identifier, string data)
        {
            try
            {
                var jsonObject = JObject.Parse(data);
                var email = jsonObject["Email"].ToObject<string>();
                var password = jsonObject["Password"].ToObject<string>();

                var auth = FirebaseAuth.Instance;
                var response = new FirebaseStatusListener(auth.SignInWithEmailAndPassword(email, password)).WaiterFb
                    .Wait(4000);
                if (response?.Result != true)
                {
                    callback.Error(response.Message);
                    return;
                }

                if (auth.CurrentUser == null)
                {
                    callback.Error("LOGIN_ERROR_USERNULL");
                    return;
                }

                GetLoggedUser(callback, identifier, data);
            }
            catch (Exception)
            {
                callback.Error("ERROR_EXEPTION");
            }
        }

        /// <summary>
        /// A failing Facebook logout is ignored so that the stored photo is still removed and
        /// Firebase still signs out.
        /// </summary>
        public void Logout(CallbackContext callback, long identifier, string data)
        {
            try
            {
                try
                {
                    LoginManager.Instance?.LogOut();
                }
                catch (Exception)
                {
                    // ignored
                }

                PersistentResources.RemoveResource("Photo");
                FirebaseAuth.Instance?.SignOut();

                callback.Success();
            }
            catch (Exception)
            {
                callback.Error("ERROR_EXEPTION");
            }
        }

        /// <summary>
        /// Success only means the reset request was accepted within 4 s.
        /// </summary>
        public void RecoverAccount(CallbackContext callback, long identifier, string data)
        {
            try
            {
                var jsonObject = JObject.Parse(data);
                var email = jsonObject["Email"].ToObject<string>();

                var response = new FirebaseStatusListener(FirebaseAuth.Instance.SendPasswordResetEmail(email)).WaiterFb.Wait(4000);
                if (response?.Result != true)
                {
                    callback.Error(response.Message);
                    return;
                }

                callback.Success();
            }
            catch (Exception)
            {
                callback.Error("ERROR_EXEPTION");
            }
        }

        /// <summary>
        /// An anonymous user or no user gives success with no payload, which the page treats as
        /// signed out.
        /// </summary>
        public void GetLoggedUser(CallbackContext callback, long identifier, string data)
        {
            try
            {
                var user = FirebaseAuth.Instance?.CurrentUser;
                if (user == null || user.IsAnonymous)
                {
                    callback.Success();
                    return;
                }

                // A null answer from the query counts as false.
                var canCreateEvents = GarvotoFirebase.UserCanCreateEvents()?.Value == true;
                var photoBytes = PersistentResources.GetResource<byte[]>("Photo");
                // The image is chosen in order: the stored photo without the default, then the
                // account photo URL, and last the call with true.
                var img = Utils.Utils.GetImage(photoBytes, false);
                if (img == null) img = user.PhotoUrl?.ToString();
                if (img == null) img = Utils.Utils.GetImage(photoBytes, true);


                callback.Success(new
                {
                    name = user.DisplayName,
                    email = user.Email,
                    image = img,
                    canCreateEvents,
                    userStatistics = new List<int>()
                }.JsonSerialize());
            }
            catch (Exception)
            {
                callback.Error("ERROR_EXEPTION");
            }
        }

        /// <summary>
        /// Opens the camera capture intent and blocks for up to 120 s until ImageSelected supplies
        /// the result. The bytes are stored under "Photo", where GetLoggedUser will find them
        /// first.
        /// </summary>
        public void SelectImage(CallbackContext callback, long identifier, string sdata)
        {
            try
            {
                var intent = new Intent();
                intent.SetAction("android.media.action.IMAGE_CAPTURE");
                _ctx.StartActivityForResult(intent, PhotoSelect.PS_ID2);

                var response = _waitSelectImage.Wait(120000);
                if (response?.Result != true)
                {
                    callback.Error(response.Message);
                    return;
                }

                var buffer = (byte[]) response.Response;
                PersistentResources.SetResource("Photo", buffer);

                var img = Utils.Utils.GetImage(buffer, true);
                callback.Success(new {photo = img}.JsonSerialize());
            }
            catch (Exception)
            {
                callback.Error("ERROR_EXEPTION");
            }
        }

        /// <summary>
        /// If removal reports false, an error is sent. Otherwise the reply holds the image produced
        /// for null bytes.
        /// </summary>
        public void DeleteImage(CallbackContext callback, long identifier, string data)
        {
            try
            {
                var res = PersistentResources.RemoveResource("Photo");
                if (!res)
                {
                    callback.Error("PROFILE_DELETE_IMAGE_ERROR");
                    return;
                }

                var defImg = Utils.Utils.GetImage(null, true);
                callback.Success(new {photo = defImg}.JsonSerialize());
            }
            catch (Exception)
            {
                callback.Error("ERROR_EXEPTION");
            }
        }

        /// <summary>
        /// Called from the activity's result handling. It releases the SignupSocial wait for type
        /// "fb".
        /// </summary>
        public void FacebookLogged(JsonResponse token)
        {
            _waitLoginFacebook?.Set(token);
        }

        /// <summary>
        /// Releases the SignupSocial wait for type "go" with the sign-in result.
        /// </summary>
        public void GoogleLogged(JsonResponse token)
        {
            _waitLoginGoogle?.Set(token);
        }

        /// <summary>
        /// Releases the wait in SelectImage with the captured photo data.
        /// </summary>
        public void ImageSelected(JsonResponse token)
        {
            _waitSelectImage.Set(token);
        }

        public void UserLogged()
        {
            var user = FirebaseAuth.Instance?.CurrentUser;
        }

        /// <summary>
        /// Tells the Base page that the user is signed out.
        /// </summary>
        public void UserUnLogged()
        {
            var user = FirebaseAuth.Instance.CurrentUser;
            ExecuteFromNative("Base", "userUnLogged");
        }

        /// <summary>
        /// A null list is an error, while an empty list is sent as success.
        /// </summary>
        public void GetListEventsAsParticipant(CallbackContext callback, long identifier, string data)
        {
            try
            {
                var list = GarvotoDeviceResources.GetInstance.GetEventsAsParticipant();
                if (list == null)
                {
                    callback.Error("LIST_EVENTS_GETLIST_ERROR");
                    return;
                }

                callback.Success(new { events = list }.JsonSerialize());
            }
            catch (Exception)
            {
                callback.Error("ERROR_EXEPTION");
            }
        }
    }
}
