/*
 * Handles the JavaScript action "cropImage" by starting the platform crop activity on a given
 * image URI and answering the JavaScript call later with the cropped file's URI. Execute stores
 * the callback and both URIs in fields, sends a kept-open NoResult so the JavaScript call stays
 * pending, registers this plugin as Cordova's activity-result handler and then starts the
 * activity. OnActivityResult resolves that stored callback once and clears it. The save and
 * restore methods carry the two URIs under the keys "inputUri" and "outputUri", so they and a new
 * callback can be set again after the activity is recreated.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Provider;
using Org.Apache.Cordova;
using Org.Json;
using System;

namespace Garvoto.Receiver.Droid.Plugins
{
    /// <summary>
    /// Cordova plugin for "cropImage". It opens the crop screen, keeps the JavaScript callback open
    /// until the screen's result and can save and restore its input and output URIs.
    /// </summary>
    public class CropPlugin : CordovaPlugin
    {
        /// <summary>
        /// Request code given to StartActivityForResult. OnActivityResult handles only results with
        /// this code and passes any others to the base class.
        /// </summary>
        private const int CROP_REQUEST = 15002;

        /// <summary>
        /// Pending JavaScript callback, set by Execute or by the restore method and cleared after
        /// one crop result is reported.
        /// </summary>
        private CallbackContext callbackContext;

        private Android.Net.Uri inputUri;
        private Android.Net.Uri outputUri;

        public override bool Execute(string action, JSONArray args, CallbackContext callbackContext)
        {
            if (action.Equals("cropImage"))
            {
                // The first JSON argument is read as the source image URI string.
                string imageUri = args.GetString(0);

               inputUri = Android.Net.Uri.Parse(imageUri);
                // The output file is named from DateTime.Now.Ticks, so each crop gets its own
                // file; for example, ticks 1234 give "1234-cropped.jpg" in the directory from
                // getTempDirectoryPath.
                outputUri = global::Android.Net.Uri.FromFile(new Java.IO.File(getTempDirectoryPath(), DateTime.Now.Ticks.ToString() + "-cropped.jpg"));

                // NoResult with KeepCallback leaves the JavaScript callback open, so the later
                // Success or Error in OnActivityResult can still reach it.
                PluginResult r = new PluginResult(PluginResult.Status.NoResult);
                r.KeepCallback = true;
                callbackContext.SendPluginResult(r);

                this.callbackContext = callbackContext;

                // request that this activity handle the result
                this.Cordova.SetActivityResultCallback(this);
                Intent cropIntent = new Intent("com.android.camera.action.CROP");
                cropIntent.SetDataAndType(inputUri, "image/*");
                cropIntent.PutExtra(MediaStore.ExtraOutput, outputUri);
                this.Cordova.Activity.StartActivityForResult(cropIntent, CROP_REQUEST);

                return true;
            }

            // Any other action is reported to Cordova as not handled.
            return false;
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent intent)
        {
            if (requestCode != CROP_REQUEST)
            {
                base.OnActivityResult(requestCode, resultCode, intent);
                return;
            }
            // Every result code other than Ok, including a cancel, is reported as an error.
            if (resultCode == (int)Result.Ok)
            {
                callbackContext.Success(outputUri.ToString());
            }
            else
            {
                callbackContext.Error("Image not cropped");
            }
            // Once the callback is used it is dropped. A new Execute or restore must set it again
            // before another result can be reported.
            callbackContext = null;
        }

        /**
         * Get the Android external storage directory.
         */
        private string getTempDirectoryPath()
        {
            // Uses the app-specific path on external storage when media is mounted; otherwise it
            // uses the activity's internal CacheDir.
            Java.IO.File cache = null;

            // SD Card Mounted
            if (global::Android.OS.Environment.ExternalStorageState.Equals(global::Android.OS.Environment.MediaMounted))
            {
                cache = new Java.IO.File(global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath + "/Android/data/" +
                        this.Cordova.Activity.PackageName + "/cache/");
            }

            // Use internal storage
            else
            {
                cache = this.Cordova.Activity.CacheDir;
            }

            // Create the cache directory if it doesn't exist
            cache.Mkdirs();
            return cache.AbsolutePath;
        }

        /// <summary>
        /// Writes only the URIs that are set. A missing key is skipped on restore, so that field
        /// keeps its current value.
        /// </summary>
        public global::Android.OS.Bundle onSaveInstanceState()
        {
            Bundle state = new Bundle();
            if (inputUri != null)
            {
                state.PutString("inputUri", inputUri.ToString());
            }
            if (outputUri != null)
            {
                state.PutString("outputUri", outputUri.ToString());
            }
            return state;
        }

        /// <summary>
        /// Rebuilds the URIs from the strings saved by onSaveInstanceState and adopts the new
        /// callback, so a later OnActivityResult can report to it.
        /// </summary>
        public void onRestoreStateForActivityResult(global::Android.OS.Bundle state, CallbackContext callbackContext)
        {
            if (state.ContainsKey("inputUri"))
            {
                inputUri = Android.Net.Uri.Parse(state.GetString("inputUri"));
            }
            if (state.ContainsKey("outputUri"))
            {
                outputUri = Android.Net.Uri.Parse(state.GetString("outputUri"));
            }

            this.callbackContext = callbackContext;
        }
    }
}
