// Stand-in for the Cordova plugins of Xamarin.Cordova: Device (cordova-plugin-device) and IonicKeyboard (ionic-plugin-keyboard).
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Views.InputMethods;
using Newtonsoft.Json;
using Org.Apache.Cordova;
using Org.Json;

namespace Xamarin.Cordova
{
    // "getDeviceInfo" answers the device's description as a JSON object.
    public class Device : CordovaPlugin
    {
        public override bool Execute(string action, JSONArray args, CallbackContext callbackContext)
        {
            if (action != "getDeviceInfo") return false;
            callbackContext.Success(JsonConvert.SerializeObject(new
            {
                uuid = Settings.Secure.GetString(Cordova.Activity.ContentResolver, Settings.Secure.AndroidId),
                version = Build.VERSION.Release,
                platform = "Android",
                model = Build.Model,
                manufacturer = Build.Manufacturer,
                isVirtual = Build.Product.Contains("sdk") || Build.Product.Contains("generic"),
                serial = Build.Serial
            }));
            return true;
        }
    }

    // "close" hides and "show" shows the soft keyboard; "init" keeps its callback open for keyboard events.
    public class IonicKeyboard : CordovaPlugin
    {
        public override bool Execute(string action, JSONArray args, CallbackContext callbackContext)
        {
            var imm = (InputMethodManager)Cordova.Activity.GetSystemService(Context.InputMethodService);
            switch (action)
            {
                case "close":
                    imm.HideSoftInputFromWindow(WebView.View.WindowToken, HideSoftInputFlags.None);
                    break;
                case "show":
                    imm.ShowSoftInput(WebView.View, ShowFlags.Forced);
                    break;
                case "init":
                    // Nothing more is ever sent on this kept callback, while ionic-plugin-keyboard
                    // also watches the layout and reports each keyboard show, with its height, and
                    // each hide through it.
                    callbackContext.SendPluginResult(new PluginResult(PluginResult.Status.NoResult) { KeepCallback = true });
                    return true;
                default:
                    return false;
            }
            callbackContext.Success();
            return true;
        }
    }
}
