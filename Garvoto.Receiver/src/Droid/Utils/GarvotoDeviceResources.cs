/*
 * Keeps one process-wide object, reached through GetInstance, that holds the device's session
 * settings and the connected event's server data. LoadPreferences and SavePreferences move
 * settings between DeviceInfo and the "GarvotoResources" shared preferences, and both are queued
 * on MainActivity's UI thread. LoadReceiverInformation copies the event found by MainActivity's
 * ServerFinder into ServerInfo and records it in the persisted participant list. It also starts a
 * background download that later replaces placeholder speaker and sponsor data, then configures
 * the audio unit. Output routing flags set through SetOutputState are pushed to the audio render,
 * the JS plugin and the measurement snapshot.
 */
namespace Garvoto.Receiver.Droid.Utils
{
    using System.Globalization;
    using Android.Content;
    using Android.Util;
    using Commons;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Commons.Components;
    using Newtonsoft.Json.Linq;
    using Java.Util;
    using Garvoto.Receiver.Ionic.Android.Others.RealTimeDatabase;
    using System.Text;
    using Firebase.Storage;
    using Android.Graphics.Drawables;
    using Exception = System.Exception;

    /// <summary>
    /// Reached only through GetInstance because the constructor is private, so DeviceInfo and
    /// ServerInfo live in one shared instance for the whole process.
    /// </summary>
    public class GarvotoDeviceResources
    {
        //Input Servicio - Salida Computador.
        private bool _headphonesState = false;
        /// <summary>
        /// Together with the wired flag above, this decides the output device: if either is true,
        /// GetOutputDevice returns false and ChangeOutputDevice receives false.
        /// </summary>
        private bool _headphonesBtState = false;
        /// <summary>
        /// Starts true, so GetOutputState reports true until SetOutputState(false,
        /// TypeOutputState.AudiCall) is called.
        /// </summary>
        private bool _callState = true;

        /// <summary>
        /// Adds the event Uid so the persisted participant list can be de-duplicated and checked
        /// against existing events.
        /// </summary>
        public class FbEventGeneralDataExpanded: FbEventGeneralData
        {
            public string Uid { get; set; }
        }

        /// <summary>
        /// Información del proceso del dispositivo.
        /// </summary>
        public DeviceInfoCls DeviceInfo;
        /// <summary>
        /// Información del servidor.
        /// </summary>
        public ServerInfoCls ServerInfo;
        /// <summary>
        /// Created on the first read of GetInstance and never reset afterwards.
        /// </summary>
        private static GarvotoDeviceResources _resources = null;
        private static object _locker;

        private GarvotoDeviceResources()
        {
            _locker = new object();
            DeviceInfo = new DeviceInfoCls();
            ServerInfo = new ServerInfoCls();
        }

        /// <summary>
        /// The first read builds the instance and stores it; later reads return the stored one.
        /// </summary>
        public static GarvotoDeviceResources GetInstance => _resources ??(_resources = new GarvotoDeviceResources());

        /// <summary>
        /// Updates only the flag chosen by type, then recomputes and pushes the combined state to
        /// every consumer. Example: Plug with state true while Bt is false gives
        /// ChangeOutputDevice(false); a later Plug false gives ChangeOutputDevice(true). A type
        /// outside the three cases changes no flag but still pushes the current values.
        /// </summary>
        public void SetOutputState(bool state, TypeOutputState type)
        {
            switch (type)
            {
                case TypeOutputState.Plug:
                    _headphonesState = state;
                    break;
                case TypeOutputState.Bt:
                    _headphonesBtState = state;
                    break;
                case TypeOutputState.AudiCall:
                    _callState = state;
                    break;
            }

            // Only the call flag feeds the reported output state; the headphone flags affect only
            // the device choice on the line after next.
            var outputState = _callState;
            MainActivity.GetInstance()?.AudioClientGarvoto?.GetAudioRender?.SetOutputState(outputState);
            MainActivity.GetInstance()?.AudioClientGarvoto?.GetAudioRender?.ChangeOutputDevice(!(_headphonesState | _headphonesBtState));

            MainActivity.GetInstance()?.GarvotoPluginJs?.ChangeStateHandsetPresence(outputState);

            // GetValues returns the live StatisticsDevice instance, so setting OutputState here is
            // seen by anything else that reads the measurements.
            var statistics = MainActivity.GetInstance()?.MeasurementsGarvoto?.GetValues(false);
            if (statistics != null)
            {
                statistics.OutputState = outputState;
            }
        }

        /// <summary>
        /// Same expression that SetOutputState passes to ChangeOutputDevice: true only when neither
        /// wired nor Bluetooth headphones are flagged.
        /// </summary>
        public bool GetOutputDevice()
        {
            return !(_headphonesState || _headphonesBtState);
        }

        public bool GetOutputState()
        {
            return _callState;
        }

        /// <summary>
        /// Método para cargar las configuraciones desde el S.O para una nueva sesión.
        /// </summary>
        public void LoadPreferences()
        {
            var activity = MainActivity.GetInstance();

            // The body is queued to the UI thread, so this method can return before DeviceInfo is
            // filled; code that reads DeviceInfo right after the call may still see old values.
            activity.RunOnUiThread(() =>
            {
                var sharedPreferences = activity.GetSharedPreferences("GarvotoResources", FileCreationMode.Private);

                // Every value is stored as a string. Numeric ones go through Val.ConvertInt and
                // fall back to the same default when it yields null; for example, a null result
                // for the stored language makes IdLanguageSelected 1.
                DeviceInfo.Code = sharedPreferences.GetString("code", "0");
                DeviceInfo.IdLanguageSelected = Val.ConvertInt(sharedPreferences.GetString("language", "1")) ?? 1;
                DeviceInfo.IdLanguageInterface = sharedPreferences.GetString("languageUi", "es");
                DeviceInfo.GainValue = Val.ConvertInt(sharedPreferences.GetString("gain", "1")) ?? 1;
                DeviceInfo.VolumeValue = Val.ConvertInt(sharedPreferences.GetString("volumeValue", "15")) ?? 15;
                DeviceInfo.UserName = sharedPreferences.GetString("userName", "");
                // A null default marks the first run: a random UUID is created and committed, so
                // later sessions read back the same IdUser.
                DeviceInfo.IdUser = sharedPreferences.GetString("userId", null);

                if (DeviceInfo.IdUser == null)
                {
                    var uuid = UUID.RandomUUID().ToString();
                    var editor = sharedPreferences.Edit();
                    editor.PutString("userId", uuid);
                    editor.Commit();
                    DeviceInfo.IdUser = uuid;
                }

                Console.WriteLine("APP1->IdLanguageInterface: " + DeviceInfo.IdLanguageInterface);
                Console.WriteLine("APP1->IdLanguageSelected: " + DeviceInfo.IdLanguageSelected);
                Console.WriteLine("APP1->GainValue: " + DeviceInfo.GainValue);
                Console.WriteLine("APP1->VolumeValue: " + DeviceInfo.VolumeValue);
                Console.WriteLine("APP1->UserName: " + DeviceInfo.UserName);
                Console.WriteLine("APP1->IdUser: " + DeviceInfo.IdUser);
            });
        }

        /// <summary>
        /// Método para guardar las configuraciones en el S.O.
        /// </summary>
        public void SavePreferences()
        {
            MainActivity activity = MainActivity.GetInstance();

            // Does nothing when there is no activity; otherwise the write runs on the UI thread
            // and this method returns before it happens.
            activity?.RunOnUiThread(() =>
            {
                try
                {
                    // Same "GarvotoResources" file that LoadPreferences and PersistentResources
                    // use, so the keys written here are the ones read back on load.
                    using (var sharedPreferences = activity.GetSharedPreferences("GarvotoResources", FileCreationMode.Private))
                    using (var editor = sharedPreferences.Edit())
                    {
                        var render = activity.AudioClientGarvoto?.GetAudioRender;

                        // Without an audio render nothing is written, and the stored values stay
                        // as they were.
                        if (render == null)
                        {
                            return;
                        }

                        var currentVolume = render.GetCurrentVolume();
                        // The volume is multiplied by 15 and truncated: 0.5 gives 7, and 1.0 gives
                        // 15, which is the load default. A reading of 0 or -1 leaves the saved
                        // volume unchanged.
                        if (currentVolume != 0.0 && currentVolume != -1)
                        {
                            editor.PutString("volumeValue", ((int)(currentVolume*15.0)).ToString());
                        }

                        var currentGain = render.GetCurrentGain();
                        // Gain is stored unscaled; 0 and -1 likewise leave the saved gain
                        // unchanged.
                        if (currentGain != 0 && currentGain != -1)
                        {
                            editor.PutString("gain", currentGain.ToString());
                        }

                        // Commit writes synchronously; the using blocks then dispose the editor
                        // and the preferences object.
                        editor.Commit();
                    }
                }
                catch (Exception ex)
                {
                    BaseLogger.Log(ex, "SavePreferences");
                }
            });
        }

        /// <summary>
        /// Método que carga la información del servidor.
        /// </summary>
        public bool LoadReceiverInformation(string code, string ip)
        {
            // Returns true only when an event is available and the audio client accepts the
            // event's output unit type. The speaker and sponsor download started here finishes
            // later and does not affect the result.
            try
            {
                // ServerFinder must already hold the event; if it does not, nothing in ServerInfo
                // changes and false is returned.
                var server = MainActivity.GetInstance().ServerFinder.ConsoleInternet;

                if (server == null)
                {
                    return false;
                }

                BaseLogger.Log($"APP1->GarvotoResources Method->LoadReceiverInformation: Count of Languages: {server.Info.LanguagesData.Languages.Count}", "No Info");

                // Picks Spanish or English for the placeholder texts below by checking the device
                // culture's two-letter code.
                var isES = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower().Contains("es");

                ServerInfo.AvailableLanguages = server.Info.LanguagesData.Languages;
                // Placeholder information with one speaker whose Id 1 is also the active speaker;
                // the background download overwrites these fields when it succeeds.
                ServerInfo.ConsoleGarvotoInformation = new ConsoleInformation()
                {
                    Code = server.Info.GeneralData.Code,
                    ConsoleName = server.Info.GeneralData.Name,
                    DisertationState = true,
                    //Data de prueba
                    DisertationDescription = isES ? "Sin información": "No information",
                    DisertationName = isES ? "Sin nombre": "No name",
                    Event = isES ? "Sin información": "No information",
                    SpeakersInformation = new List<Speaker>
                    {
                        new Speaker()
                        {
                            Name = isES ? "Orador": "Speaker",
                            DateFrom = "",
                            DateTo = "",
                            ProfileUrl = "",
                            WebPage = "",
                            Id = 1
                        }
                    },
                    IdActiveSpeaker = 1
                    //Data de prueba
                };
                // This same unit type is passed to SetAudioUnit at the end of the method.
                ServerInfo.OutChannelUnitType = server.Members.Player.Config.OutChannelUnitType;

                ServerInfo.PlayerConfig = server.Members.Player.Config;

                //Servicios activos.
                ServerInfo.ActiveServices = server.Members.Player.Config.ActiveServices;

                ServerInfo.ConsoleInternet = server;

                // Reads the event from ServerFinder again and records it in the persisted
                // participant list; its own errors are logged and do not stop this method.
                AddThisEventToList();

                // Not awaited: the method goes on to SetAudioUnit while the download proceeds, and
                // any exception inside the task is swallowed.
                Task.Run(()=>
                {
                    try
                    {
                        var listener = new FirebaseTaskListener(null, true, null);
                        // Requests the event's packed identity data from Firebase Storage at
                        // events/<code>/identity.zip; passing int.MaxValue as the maximum size
                        // lifts any practical size limit.
                        var task = FirebaseStorage.Instance.Reference.Child("events/" + code + "/identity.zip").GetBytes(int.MaxValue)
                            .AddOnSuccessListener(listener)
                            .AddOnFailureListener(listener);
                        // Blocks this worker thread until the shared listener produces a result or
                        // the 10000 wait limit passes.
                        var result = listener.WaitForValue(10000);

                        // On timeout, on failure or with an incomplete task, the placeholders set
                        // above remain.
                        if (task.IsComplete && result != null)
                        {
                            // The downloaded bytes are unzipped to JSON text before parsing.
                            var data = JObject.Parse(((byte[])result).Unzip());

                            // A missing key makes the indexer return null, and ToObject then
                            // throws. The catch below drops the rest of the update but keeps any
                            // fields already assigned here.
                            ServerInfo.ConsoleGarvotoInformation.Code = data["Code"].ToObject<string>();
                            ServerInfo.ConsoleGarvotoInformation.DisertationDescription = data["DisertationDescription"].ToObject<string>();
                            ServerInfo.ConsoleGarvotoInformation.DisertationName = data["DisertationName"].ToObject<string>();
                            ServerInfo.ConsoleGarvotoInformation.DisertationState = data["DisertationState"].ToObject<bool>();
                            ServerInfo.ConsoleGarvotoInformation.Event = data["EventName"].ToObject<string>();
                            ServerInfo.ConsoleGarvotoInformation.IdActiveSpeaker = data["IdActiveSpeaker"].ToObject<int>();

                            // Speaker Ids are assigned from 0 in list order, so three speakers get
                            // 0, 1 and 2.
                            var id = 0;

                            var speakers = new List<Speaker>();
                            data["Speakers"].ToObject<List<JToken>>().ToList().ForEach(p =>
                            {
                                // Only the JPEG data-URL prefix is removed, and the bare Base64 is
                                // both decoded and kept in SImage. Any other prefix makes
                                // FromBase64String throw, which ends the whole update.
                                var image = p["Photo"].ToObject<string>().Replace("data:image/jpeg;base64,", "");
                                var photo = Convert.FromBase64String(image);
                                var speaker = new Speaker();

                                if (photo != null)
                                {
                                    speaker.Id = id++;
                                    speaker.DateFrom = p["DateFrom"].ToObject<string>();
                                    speaker.DateTo = p["DateTo"].ToObject<string>();
                                    speaker.Name = p["Name"].ToObject<string>();
                                    // Line breaks become "  --  " so the bio stays on one line; a
                                    // "\r\n" pair yields the separator twice.
                                    speaker.Information = p["Bio"].ToObject<string>().Replace("\r", "  --  ").Replace("\n", "  --  ");
                                    speaker.WebPage = p["Link"].ToObject<string>();
                                    speaker.SImage = image;
                                    speaker.TypeSocialNetwork = SocialNetwork.WEB;
                                }

                                speakers.Add(speaker);
                            });

                            var sponsors = new List<Sponsor>();
                            data["Sponsors"].ToObject<List<JToken>>().ToList().ForEach(p =>
                            {
                                var photo = System.Convert.FromBase64String(p["Photo"].ToObject<string>().Replace("data:image/jpeg;base64,", ""));
                                // The sponsor's Name comes from its Link field. Back falls back to
                                // "black" when the key is absent, thanks to the null-conditional
                                // read.
                                var dSponsor = new Sponsor { DImage = photo, Name = p["Link"].ToObject<string>(), Back = p["Back"]?.ToObject<string>() ?? "black" };
                                sponsors.Add(dSponsor);
                            });

                            // Both lists are assigned only after both loops finish, so a failure
                            // in either loop leaves the previous speakers and sponsors in
                            // ServerInfo.
                            ServerInfo.ConsoleGarvotoInformation.SpeakersInformation = speakers;
                            ServerInfo.Sponsors = sponsors;

                            // Pauses 800 ms before asking the JS plugin to reload; by then
                            // ServerInfo already holds the new lists.
                            System.Threading.Thread.Sleep(800);

                            MainActivity.GetInstance()?.GarvotoPluginJs?.LoadSpeakers();
                            MainActivity.GetInstance()?.GarvotoPluginJs?.LoadSponsors();
                            System.GC.Collect();
                        }

                        System.GC.Collect();
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                });

                // Any null link in the chain yields null, which does not equal true, so the result
                // is false.
                return MainActivity
                .GetInstance()
                ?.AudioClientGarvoto
                ?.SetAudioUnit(ServerInfo.OutChannelUnitType) == true;
            }
            catch(Exception ex)
            {
                BaseLogger.Log(ex, "LoadReceiverInformation");

                return false;
            }
        }

        /// <summary>
        /// Método que lee las configuraciones de los StreamersAudios enviadas desde el clouster que conecta los streamers.
        /// </summary>
        public void ChangeStreamerConfigurations(string resp)
        {
            // Expects a JSON object whose Packet member holds PacketSize, MilisecondsPacket and
            // StreamersConfig; malformed or missing parts throw and are only logged.
            try
            {
                var respJObj = JObject.Parse(resp);

                var packet = respJObj["Packet"];

                var packetSize = packet["PacketSize"].ToObject<int>();
                var millisecondsPacket = packet["MilisecondsPacket"].ToObject<int>();
                var streamersConfigs = packet["StreamersConfig"].ToObject<StreamersConfig>();
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "ChangeStreamerConfigurations");
            }
        }

        /// <summary>
        /// Adds the current ServerFinder event to the "listEventsAsParticipant" list unless an
        /// entry with the same Uid already exists, then writes the list back.
        /// </summary>
        private void AddThisEventToList()
        {
            try
            {
                var resources = PersistentResources
                    .GetResource<List<FbEventGeneralDataExpanded>>("listEventsAsParticipant")
                    ?? new List<FbEventGeneralDataExpanded>();

                var currentEvent = MainActivity.GetInstance().ServerFinder.ConsoleInternet;

                // Uid is the de-duplication key, so joining the same event again keeps a single
                // entry with the details from the first time it was recorded.
                if (!resources.Any(p => p.Uid == currentEvent.Uid))
                {
                    var newEvent = new FbEventGeneralDataExpanded()
                    {
                        Code = currentEvent.Info.GeneralData.Code,
                        Duration = currentEvent.Info.GeneralData.Duration,
                        From = currentEvent.Info.GeneralData.From,
                        Name = currentEvent.Info.GeneralData.Name,
                        State = currentEvent.Info.GeneralData.State,
                        Uid = currentEvent.Uid
                    };

                    resources.Add(newEvent);
                }

                // Written back even when nothing was added; if no list was stored yet, this saves
                // a new list holding the current event.
                PersistentResources.SetResource("listEventsAsParticipant",
                    resources);
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "AddThisEventToList");
            }
        }

        /// <summary>
        /// Returns the stored participant events after dropping those that
        /// GarvotoFirebase.EventExist reports as gone, and saves the pruned list. One existence
        /// check runs per stored event. An exception returns an empty list and leaves the store
        /// unchanged.
        /// </summary>
        public List<FbEventGeneralDataExpanded> GetEventsAsParticipant()
        {
            try
            {
                var listEvents = PersistentResources
                                     .GetResource<List<FbEventGeneralDataExpanded>>("listEventsAsParticipant") 
                               ?? new List<FbEventGeneralDataExpanded>();


                // Uids are collected first and removed afterwards because List.ForEach throws if
                // the list is modified during the loop.
                List<string> listEventsToDelete = new List<string>();
                listEvents.ForEach(p =>
                {
                    if (!GarvotoFirebase.EventExist(p.Uid))
                    {
                        listEventsToDelete.Add(p.Uid);
                    }
                    
                });


                listEvents.RemoveAll(p => listEventsToDelete.Contains(p.Uid));

                PersistentResources.SetResource("listEventsAsParticipant", listEvents);

                return listEvents;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "GetEventsAsParticipant");

                return new List<FbEventGeneralDataExpanded>();
            }
        }
    }
}
