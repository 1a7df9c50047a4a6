/*
 * Main and only activity of an Android receiver app that hosts a Cordova web view and connects it
 * to native services, sign-in providers and device events. OnCreate loads native libraries, starts
 * the web view and two background services, then does the rest of the setup on a worker thread:
 * preferences, Firebase and Facebook, plugin registration, wake locks, audio and measurement
 * components, the broadcast receiver and any event link the app was launched with. Results from
 * other activities, app links, back and volume keys are all passed to the GarvotoPluginJs bridge.
 * OnDestroy undoes the setup in turn and then kills the process.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net.Wifi;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Android.Gms.Auth.Api;
using Android.Graphics;
using Android.Gms.Auth.Api.SignIn;
using Firebase;
using Firebase.Auth;
using Xamarin.Facebook;
using Xamarin.Cordova;
using Java.Lang;
using System.Linq;
using System.IO;
using Garvoto.Commons;
using Org.Apache.Cordova;
using Garvoto.Commons.Components;
using Garvoto.Receiver.Droid.Audio;
using Garvoto.Receiver.Droid.Others;
using Garvoto.Receiver.Droid.Plugins;
using Garvoto.Receiver.Droid.Receivers;
using Garvoto.Receiver.Droid.Server;
using Garvoto.Receiver.Droid.Services;
using Garvoto.Receiver.Droid.Utils;
using Garvoto.Receiver.Ionic.Android.Others;
using Garvoto.Receiver.Ionic.Android.Plugins;

namespace Garvoto.Receiver.Droid
{
    /// <summary>
    /// SingleTask makes links that arrive while the activity is running reach OnNewIntent instead
    /// of creating a second instance. Listing FontScale in ConfigurationChanges keeps the activity
    /// from being recreated when the system font size changes. The two intent filters accept
    /// verified HTTPS app links under the get-app and enter-event paths.
    /// </summary>
    [Activity(Label = "@string/app_name",
        ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.Locale | ConfigChanges.ScreenSize | ConfigChanges.FontScale,
        Icon = "@mipmap/icon", HardwareAccelerated = true,
        MainLauncher = true,
        Theme = "@android:style/Theme.DeviceDefault.NoActionBar",
        ScreenOrientation = ScreenOrientation.Portrait,
        LaunchMode = Android.Content.PM.LaunchMode.SingleTask)]
    [IntentFilter(
        new[] { "android.intent.action.VIEW" },
        AutoVerify = true,
        Categories = new[] { "android.intent.category.DEFAULT", "android.intent.category.BROWSABLE" },
        DataScheme = "https",
        DataHost = "www.renrorio.com",
        DataPathPrefix = "/get-app/")]
    [IntentFilter(
        new[] { "android.intent.action.VIEW" },
        AutoVerify = true,
        Categories = new[] { "android.intent.category.DEFAULT", "android.intent.category.BROWSABLE" },
        DataScheme = "https",
        DataHost = "www.renrorio.com",
        DataPathPrefix = "/enter-event/")]
    public class MainActivity : Org.Apache.Cordova.CordovaActivity
    {
        // Static reference to the running activity, returned by GetInstance. It is set in OnCreate
        // and cleared in OnDestroy, so GetInstance returns null before creation and after
        // teardown.
        private static MainActivity _self;
        private AndroidReceivers _androidReceiver;
        protected PowerManager.WakeLock WakeLock;
        protected WifiManager.WifiLock WifiLock;
        protected WifiManager.MulticastLock WifiMcastLock;
        public ICordovaWebView Browser;
        public GarvotoPlugin GarvotoPluginJs;
        public ServerFinder ServerFinder;
        public Measurements MeasurementsGarvoto;
        public AudioClient AudioClientGarvoto;
        // Set to true at the start of OnDestroy and never reset, because the process is killed
        // right after.
        public bool Destroying;
        private ICallbackManager callbackManager;
      
        public static MainActivity GetInstance()
        {
            return _self;
        }

        // Everything after the _self guard runs only for the first instance. A later OnCreate
        // while _self is still set runs the base Cordova setup and returns.
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            if (_self != null)
                return;
            _self = this;

            System.Threading.Thread.CurrentThread.Name = "MainActivity";
            BaseLogger.Init(Console.Out);
            
            // The two audio processing libraries load only when the reported ABI contains neither
            // "x86" nor "arm64". For example, "armeabi-v7a" loads them and "arm64-v8a" does not.
            // The "senz" library is loaded on every ABI.
            if (!(Build.CpuAbi.ToLower().Contains("x86") || Build.CpuAbi.ToLower().Contains("arm64")))
            {
                JavaSystem.LoadLibrary("audioprocessing");
                JavaSystem.LoadLibrary("audioprocessingJNI");
            }
            
            JavaSystem.LoadLibrary("senz");

            // These extras are set before LoadUrl, which starts the Cordova web view. 60000 is a
            // 60 second page load timeout, and the color is opaque dark gray (50, 50, 50).
            Intent.PutExtra("keepRunning", true);
            Intent.PutExtra("backgroundColor", new Android.Graphics.Color(50, 50, 50, 255).ToArgb());
            Intent.PutExtra("loadUrlTimeoutValue", 60000);
            
            LoadUrl(LaunchUrl);

            // The web view exists only after LoadUrl, so the background color and keyboard repair
            // must come after it.
            Browser = AppView.Engine.CordovaWebView;
            Browser.View.SetBackgroundColor(new Android.Graphics.Color(50, 50, 50, 255));
            KeyboardWebviewRepair.RepairBugKeyboard(this);

            Window.ClearFlags(WindowManagerFlags.Fullscreen);
            
            StartService(new Intent(this, typeof(GarvotoService)));
            StartService(new Intent(this, typeof(CallDetectService)));


            // The rest of the setup runs on a thread-pool thread so OnCreate returns quickly. Any
            // exception stops the remaining steps and is only logged.
            Task.Run(() =>
            {
                try
                {
                    GarvotoDeviceResources.GetInstance.LoadPreferences();
                    // This runs before LoadPlugins, when GarvotoPluginJs is still null. A Firebase
                    // or Facebook callback that arrives this early reaches no plugin.
                    LoadFireBaseAndSocialNetworks();
                    // LoadPlugins must run before the link check below, so that GarvotoPluginJs
                    // exists when the event code is handed over.
                    LoadPlugins();
                    LoadWakeLocks();
                    LoadComponents();
                    LoadBroadcast();
                    if (!string.IsNullOrEmpty(Intent?.DataString))
                    {
                        if (Intent.DataString.Contains("https://www.renrorio.com/get-app") ||
                            Intent.DataString.Contains("https://www.renrorio.com/enter-event"))
                        {
                            // LastPathSegment takes the code from the end of the link. For
                            // ".../enter-event/ABC12" the code is "ABC12". A bare ".../get-app/"
                            // link ends in "get-app" and is skipped, so only an actual code is
                            // passed on.
                            string eventCode = Intent.Data?.LastPathSegment;
                            if (!string.IsNullOrEmpty(eventCode) && !eventCode.Contains("get-app"))
                            {
                                eventCode = eventCode.Replace("%2F", "").Replace("/", "");
                                Console.WriteLine("Code = "+eventCode);
                                // On a cold start the web page is probably still loading, so the
                                // code is stored for use once loading finishes. OnNewIntent calls
                                // EnterEvent directly instead.
                                GarvotoPluginJs?.SetEnterEventWhenLoadingFinish(eventCode);
                            }
                        }
                    }
                    
                    Logs.Init();
                    string androidId = Settings.Secure.GetString(ContentResolver, Settings.Secure.AndroidId);
                    Logs.Logger.Info("Android Device Initialized: "+androidId);
                }
                catch (System.Exception ex)
                {
                    BaseLogger.Log(ex, "OnCreate");
                }
            });
        }
        

        // Registers the native plugin instances with the Cordova plugin manager under the service
        // names the JavaScript side calls. The GarvotoPlugin instance is also kept in
        // GarvotoPluginJs so native callbacks can reach the page.
        private void LoadPlugins()
        {
            GarvotoPluginJs = new GarvotoPlugin();
            IonicKeyboard keyboardPlugin = new IonicKeyboard();
            Xamarin.Cordova.Device devicePlugin = new Xamarin.Cordova.Device();
            Plugins.SplashScreen splashScreenPlugin = new Plugins.SplashScreen();
            WhitelistPluginCv whitelistPluginCv = new WhitelistPluginCv();
            
            AppView.PluginManager.AddService(new PluginEntry("SplashScreen", splashScreenPlugin));
            AppView.PluginManager.AddService(new PluginEntry("Device", devicePlugin));
            AppView.PluginManager.AddService(new PluginEntry("IonicKeyboard", keyboardPlugin));
            AppView.PluginManager.AddService(new PluginEntry("GarvotoPlugin", GarvotoPluginJs));
            AppView.PluginManager.AddService(new PluginEntry("Whitelist", whitelistPluginCv));
            AppView.PluginManager.AddService(new PluginEntry("CropPlugin", new CropPlugin()));
        }

        // A partial wake lock keeps the CPU running while the screen is off, and a full high
        // performance Wi-Fi lock keeps the Wi-Fi radio from dropping into power saving. Both are
        // held from startup until OnDestroy releases them.
        private void LoadWakeLocks()
        {
            PowerManager mgr = (PowerManager) GetSystemService(PowerService);
            WakeLock = mgr.NewWakeLock(WakeLockFlags.Partial, "RenroRio RSI Receiver Power");
            WakeLock.Acquire();

            WifiManager wmgr = (WifiManager) GetSystemService(WifiService);
            WifiLock = wmgr.CreateWifiLock(WifiMode.FullHighPerf, "RenroRio RSI Receiver Wifi");
            WifiLock.Acquire();
        }

        private void LoadComponents()
        {
            // Replaces the Console.Out logger set at the start of OnCreate with an auto-flushing
            // writer on standard output, so log lines are written out right away.
            BaseLogger.Init(new StreamWriter(Console.OpenStandardOutput()){AutoFlush = true});
            ServerFinder = new ServerFinder();
            MeasurementsGarvoto = new Measurements();
            AudioClientGarvoto = new AudioClient();
        }

        // The Firebase and Facebook setups have separate try blocks, so a failure in one does not
        // stop the other.
        private void LoadFireBaseAndSocialNetworks()
        {
            FirebaseApp.InitializeApp(this);
            try
            {
                // GetToken(true) asks Firebase to refresh the token. The AuthState handler then
                // reports every sign-in state change to the web page as logged or unlogged.
                FirebaseApp.Instance.GetToken(true);
                FirebaseAuth.Instance.AuthState+= ((sender, e) =>
                {
                    if (e?.Auth?.CurrentUser != null)
                        GarvotoPluginJs?.UserLogged();
                    else
                        GarvotoPluginJs?.UserUnLogged();
                });
            }
            catch (System.Exception ex)
            {
                BaseLogger.Log(ex, "LoadFireBaseAndSocialNetworks FireBase");
            }

            try
            {
                FacebookSdk.SdkInitialize(ApplicationContext);
                // callbackManager is the same instance that OnActivityResult's default branch
                // feeds. That is how Facebook login results get back to facebookCallback.
                callbackManager = CallbackManagerFactory.Create();
                Xamarin.Facebook.Login.LoginManager.Instance.SetLoginBehavior(Xamarin.Facebook.Login.LoginBehavior
                    .NativeWithFallback);

                FacebookCallback<Xamarin.Facebook.Login.LoginResult> facebookCallback = new FacebookCallback<Xamarin.Facebook.Login.LoginResult>
                {
                    HandleSuccess = (loginResult) =>
                    {
                        
                        // The token is read from the SDK's current access token, not from
                        // loginResult, and is sent to the page as the response.
                        string token = AccessToken.CurrentAccessToken.Token;
                        GarvotoPluginJs?.FacebookLogged(new JsonResponse
                        {
                            Result = true,
                            Response = token
                        });
                    },
                    HandleCancel = () =>
                    {
                        GarvotoPluginJs?.FacebookLogged(new JsonResponse
                        {
                            Result = false,
                            Message = "LOGIN_ERROR_USERCANCEL"
                        });
                    },

                    HandleError = (loginError) =>
                    {
                        BaseLogger.Log(loginError);
                        GarvotoPluginJs?.FacebookLogged(new JsonResponse
                        {
                            Result = false,
                            Message = "LOGIN_ERROR_FACEBOOKERROR|" + loginError?.Message
                        });
                    }
                };
                Xamarin.Facebook.Login.LoginManager.Instance.RegisterCallback(callbackManager, facebookCallback);
            }
            catch (System.Exception ex)
            {
                BaseLogger.Log(ex, "LoadFireBaseAndSocialNetworks Facebook");
            }

        }

        // Every result is first passed to the plugin as is, and then it is sent to one handler by
        // request code. A guarded "when Ok" case comes before the unguarded case for the same
        // code, so an Ok result takes the success path and any other result reports false.
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            
            GarvotoPluginJs?.OnActivityResult(requestCode, (int) resultCode, data);
            switch (requestCode)
            {
                case GoogleServicesSignup.RC_SIGN_IN: {
                    GoogleSignInResult signInResult =
                        Auth.GoogleSignInApi.GetSignInResultFromIntent(data);
                    // The Google result is wrapped with Result = true whether or not the sign-in
                    // succeeded. The page has to check the wrapped sign-in result itself.
                    GarvotoPluginJs?.GoogleLogged(new JsonResponse {Result = true, Response = signInResult});
                    break;
                }
                case PhotoSelect.PS_ID when resultCode == Result.Ok:
                    GarvotoPluginJs?.ImageSelected(new JsonResponse {Result = true,Response = data.Data});
                    break;
                case PhotoSelect.PS_ID:
                    GarvotoPluginJs?.ImageSelected(Commons.Extensions.CreateJsonResponse(false));
                    break;
                case PhotoSelect.PS_ID2 when resultCode == Result.Ok:
                {
                    // For PS_ID2 the image comes as a Bitmap in the "data" extra rather than as a
                    // URI. It is encoded to a byte array before being sent, while PS_ID sends the
                    // content URI from data.Data.
                    Bitmap bitmapReceiver= (Bitmap) data.GetParcelableExtra("data");
                    byte[] image = Utils.Utils.EncodeToBytes(bitmapReceiver);
                    GarvotoPluginJs?.ImageSelected(new JsonResponse {Result = true,Response = image});
                    break;
                }
                case PhotoSelect.PS_ID2:
                    GarvotoPluginJs?.ImageSelected(Commons.Extensions.CreateJsonResponse(false));
                    break;
                default:
                    // Any request code not handled above is treated as a Facebook login result.
                    // callbackManager is created in the background setup, so it can still be null
                    // here if that setup has not reached it.
                    callbackManager.OnActivityResult(requestCode, (int) resultCode, data);
                    break;
            }
            GC.Collect();
        }
        

        // Every context the activity uses is wrapped with font scale forced to 1, so the system
        // font size setting does not enlarge the UI.
        protected override void AttachBaseContext(Context newBase)
        {
            var newOverride = AdjustFontScale(newBase);
            base.AttachBaseContext(newOverride);
        }

        private static ContextWrapper AdjustFontScale(Context context)
        {
            // CreateConfigurationContext builds a new context from the changed configuration. The
            // wrapper around it is what AttachBaseContext receives.
            var configuration = context.Resources.Configuration;
            configuration.FontScale = 1f;
            context = context.CreateConfigurationContext(configuration);
            return new ContextWrapper(context);
        }

        // A notification intent with ACTION "Exit" closes the app. An event link is passed
        // straight to the page and returns without calling the base handler. Any other intent goes
        // to Cordova's OnNewIntent.
        protected override void OnNewIntent(Intent intent)
        {
            int actionId = intent.GetIntExtra("ACTIONID", -1);
            string actionStr = intent.GetStringExtra("ACTION");
            BaseLogger.Log(
                $"APP1->ReceptorGarvoto Notification Received: ID:{actionId} Action:{actionStr}");
            if (actionStr == "Exit")
                this.Destroy();
            else
            {
                if (!string.IsNullOrEmpty(intent?.DataString))
                {
                    if (intent.DataString.Contains("https://www.renrorio.com/get-app") ||
                        intent.DataString.Contains("https://www.renrorio.com/enter-event"))
                    {
                        // Same code extraction as in OnCreate. Because the page is already loaded,
                        // the code is entered right away instead of being stored.
                        string eventCode = intent.Data?.LastPathSegment;
                        if (!string.IsNullOrEmpty(eventCode) && !eventCode.Contains("get-app"))
                        {
                            eventCode = eventCode.Replace("%2F", "").Replace("/", "");
                            Console.WriteLine("Code = " + eventCode);
                            GarvotoPluginJs?.EnterEvent(eventCode);
                            return;
                        }
                    }
                }
                base.OnNewIntent(intent);
            }
        }

        // One receiver handles headset, power, battery, screen, connectivity, Wi-Fi scan,
        // Bluetooth and volume events. It stays registered until ReleaseBroadcast in OnDestroy.
        // The volume action is a raw string because Android has no public constant for it.
        private void LoadBroadcast()
        {
            _androidReceiver = new AndroidReceivers();

            IntentFilter filter = new IntentFilter();
            filter.AddAction(Intent.ActionHeadsetPlug);
            filter.AddAction(Intent.ActionPowerConnected);
            filter.AddAction(Intent.ActionPowerDisconnected);
            filter.AddAction(Intent.ActionBatteryLow);
            filter.AddAction(Intent.ActionBatteryOkay);
            filter.AddAction(Intent.ActionBatteryChanged);
            filter.AddAction(Intent.ActionScreenOff);
            filter.AddAction(Intent.ActionScreenOn);
            filter.AddAction(Android.Net.ConnectivityManager.ConnectivityAction);
            filter.AddAction(WifiManager.ScanResultsAvailableAction);
            filter.AddAction(Android.Bluetooth.BluetoothDevice.ActionAclConnected);
            filter.AddAction(Android.Bluetooth.BluetoothDevice.ActionAclDisconnected);
            filter.AddAction(Android.Bluetooth.BluetoothAdapter.ActionStateChanged);
            filter.AddAction("android.media.VOLUME_CHANGED_ACTION");
            RegisterReceiver(_androidReceiver, filter);
        }

        private void ReleaseBroadcast()
        {
            UnregisterReceiver(_androidReceiver);
        }

       
        // Time of the last counted back press, in DateTime ticks of 100 ns each. 15000000 ticks in
        // OnKeyDown is therefore 1.5 seconds.
        long _tClick = 0;
        int _countClicks = 0;
        
        // Every back press is sent to the page as a "back" action. The first two presses within
        // 1.5 seconds of each other are consumed. A third press within 1.5 seconds of the second
        // reaches the default back handling. A gap longer than 1.5 seconds sets the count back to
        // 0, so the sequence starts over.
        public override bool OnKeyDown(Keycode keyCode, KeyEvent ev)
        {
            if (keyCode == Keycode.Back)
            {
                GarvotoPluginJs?.ExecuteFromNative("Base", "back", new { });
                long currentClick = DateTime.Now.Ticks;
                if (currentClick - _tClick > 15000000)
                {
                    _countClicks = 0;
                }
                
                if (_countClicks <= 1)
                {
                    _tClick = DateTime.Now.Ticks;
                    _countClicks++; 
                    return true;
                }
                else
                {
                    long diff = currentClick - _tClick;
                    if (diff > 15000000)
                    {
                        _countClicks = 0;
                        return true;
                    }
                    return base.OnKeyDown(keyCode, ev);
                   
                }
            }
            else
                return base.OnKeyDown(keyCode, ev);
        }

        public override bool DispatchKeyEvent(KeyEvent ev)
        {
            // Volume keys are consumed on both key down and key up so the system volume does not
            // change. Only key down steps the app's audio renderer volume, once per press or
            // auto-repeat.
            switch (ev.KeyCode)
            {
                case Keycode.VolumeUp:
                    if (ev.Action == KeyEventActions.Down)
                    {
                        AudioClientGarvoto?.GetAudioRender?.VolumeUp();
                    }

                    return true;
                case Keycode.VolumeDown:
                    if (ev.Action == KeyEventActions.Down)
                    {
                        AudioClientGarvoto?.GetAudioRender?.VolumeDown();
                    }

                    return true;
                default:
                    return base.DispatchKeyEvent(ev);
            }
        }

        // Called for the "Exit" notification action. Finish starts the normal teardown that leads
        // to OnDestroy.
        public void Destroy()
        {
            BaseLogger.Log("APP1->MainActivity call Destroy");
            try
            {
                this.Finish();
            }
            catch (System.Exception e)
            {
                BaseLogger.Log(e, "APP1->MainActivity: " + e.Message);
            }
        }

        // Teardown stops the services, saves preferences, releases the locks and the receiver, and
        // disposes the components. One try block covers all of it, so an exception skips the later
        // releases, but _self is still cleared and the process is still killed.
        public override void OnDestroy()
        {
            try
            {
                Destroying = true;
                BaseLogger.Log("APP1->MainActivityIonic: call onDestroy");
                
                StopService(new Intent(this, typeof(CallDetectService)));
                StopService(new Intent(this, typeof(Services.GarvotoService)));
                
                GarvotoDeviceResources.GetInstance.SavePreferences();
                
                WakeLock?.Release();
                WifiLock?.Release();
                WifiMcastLock?.Release();
                ReleaseBroadcast();
                MeasurementsGarvoto?.Dispose();
                ServerFinder?.Dispose();
                AudioClientGarvoto?.Dispose();
                Logs.Dispose();
            }
            catch (System.Exception ex)
            {
                BaseLogger.Log(ex, "OnDestroy");
            }

            _self = null;
            BaseLogger.Log("APP1->MainActivityIonic: destroyed everything correctly");
           
            
            // Killing the process ends the whole app instead of leaving it running without its
            // activity.
            Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
            base.OnDestroy();
        }

        protected override void OnResume()
        {
            System.Console.WriteLine("APP1->MainActivityIonic: call onResume");
            // The foreground flag in the measurement values is true from OnResume until OnStop.
            // The app therefore counts as foreground while it is visible, even when it is partly
            // covered.
            var stats = MeasurementsGarvoto?.GetValues(true);
            if (stats!=null)
            {
                stats.ForegroundState = true;
            }

            base.OnResume();
        }

        protected override void OnStop()
        {
            Console.WriteLine("APP1->MainActivityIonic: call onStop");
            var stats = MeasurementsGarvoto?.GetValues(true);
            if (stats!=null)
            {
                stats.ForegroundState = false;
            }

            base.OnStop();
        }
    }
}
