/*
 * Shows a full-screen, non-cancelable dialog holding an ImageView with the configured splash
 * drawable, optionally with a transparent spinner dialog, and hides it after a delay, on request,
 * or when the activity pauses or is destroyed. PluginInitialize hides the web view, resolves the
 * drawable id and caches it in Preferences, and shows the splash on first start. The JavaScript
 * actions "show" and "hide" only post a "splashscreen" message; that message comes back through
 * OnMessage, which calls showSplashScreen or removeSplashScreen. The dialog, spinner and flags are
 * static and shared by every instance, and all view work is posted with RunOnUiThread. A hide
 * either dismisses at once or fades the image out and dismisses in OnAnimationEnd.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;

using Android.Graphics;
using Android.Graphics.Drawables;

using Android.OS;
using Android.Runtime;

using Android.Views;
using Android.Views.Animations;

using Android.Widget;
using Org.Apache.Cordova;
using Org.Json;
using System;
using Animation = Android.Views.Animations.Animation;

namespace Garvoto.Receiver.Droid.Plugins
{
    public class SplashScreen : CordovaPlugin, Animation.IAnimationListener, IDialogInterfaceOnCancelListener
    {
        static string LOG_TAG = "SplashScreen";
        // Cordova 3.x.x has a copy of this plugin bundled with it (SplashScreenInternal.java).
        // Enable functionality only if running on 4.x.x.
        static bool HAS_BUILT_IN_SPLASH_SCREEN = false;
        /// <summary>
        /// Default total splash time in milliseconds, used when "SplashScreenDelay" is not set.
        /// </summary>
        static int DEFAULT_SPLASHSCREEN_DURATION = 3000;
        /// <summary>
        /// Default fade length in milliseconds, used when "FadeSplashScreenDuration" is not set.
        /// </summary>
        static int DEFAULT_FADE_DURATION = 500;
        /// <summary>
        /// Static, so it outlives a single plugin instance. The splash is shown from
        /// PluginInitialize only while this is true, and it is cleared when
        /// "SplashShowOnlyFirstTime" is true, which is the default.
        /// </summary>
        static bool firstShow = true;

        /// <summary>
        /// Last seen orientation. onConfigurationChanged reloads the image only when the new
        /// orientation differs from it.
        /// </summary>
        private Orientation orientation;

        // Helper to be compile-time compatible with both Cordova 3.x and 4.x.
        Android.Views.View getView()
        {
            try
            {
                // Looks up a method named "View" on the web view's runtime type by reflection. If
                // none exists, GetMethod returns null, and the resulting exception or any invoke
                // failure is caught and the View property is used instead.
                return (Android.Views.View)WebView.GetType().GetMethod("View").Invoke(WebView, null);
            }
            catch (Exception)
            {
                return WebView.View;
            }
        }

        protected override void PluginInitialize()
        {
            if (HAS_BUILT_IN_SPLASH_SCREEN)
            {
                return;
            }
            // The web view stays invisible until an OnMessage "spinner"/"stop" sets it visible
            // again.
            Cordova.Activity.RunOnUiThread(() => {
                getView().Visibility = ViewStates.Invisible;
            });

            // A cached id of 0 means "not resolved". The lookup tries the activity class's Java
            // package and then the app package name. A failed result of 0 is stored too, so the
            // lookup runs again on the next initialisation.
            int drawableId = Preferences.GetInteger("SplashDrawableId", 0);
            if (drawableId == 0) {
                string splashResource = Preferences.GetString("SplashScreen", "screen");
                if (splashResource != null) {
                    drawableId = Cordova.Activity.Resources.GetIdentifier(splashResource, "drawable", Cordova.Activity.Class.Package.Name);
                    if (drawableId == 0) {
                        drawableId = Cordova.Activity.Resources.GetIdentifier(splashResource, "drawable", Cordova.Activity.PackageName);
                    }
                    Preferences.Set("SplashDrawableId", drawableId);
                }
            }
            orientation = Cordova.Activity.Resources.Configuration.Orientation;

            if(firstShow)
            {
                // On first show, auto-hide defaults to true.
                bool autoHide = Preferences.GetBoolean("AutoHideSplashScreen", true);
                showSplashScreen(autoHide);
            }

            if (Preferences.GetBoolean("SplashShowOnlyFirstTime", true))
            {
                firstShow = false;
            }
        }

        bool isMaintainAspectRatio()
        {
            return Preferences.GetBoolean("SplashMaintainAspectRatio", false);
        }

        int getFadeDuration()
        {
            // Returns 0 when "FadeSplashScreen" is false; otherwise it returns the configured
            // value, with a default of 500.
            int fadeSplashScreenDuration = Preferences.GetBoolean("FadeSplashScreen", true) ? Preferences.GetInteger("FadeSplashScreenDuration", DEFAULT_FADE_DURATION) : 0;
            // Values below 30 are taken as seconds: 2 becomes 2000 ms, while 500 stays 500 and 0
            // stays 0.
            if (fadeSplashScreenDuration < 30)
            {
                // [LEGACY mode, shows splashscreen attr value]
                fadeSplashScreenDuration *= 1000;
            }
            return fadeSplashScreenDuration;
        }

        public override void OnPause(bool multitasking)
        {
            if (HAS_BUILT_IN_SPLASH_SCREEN)
            {
                return;
            }
            // Pausing hides at once, with no fade.
            removeSplashScreen(true);
        }

        public override void OnDestroy()
        {
            if (HAS_BUILT_IN_SPLASH_SCREEN)
            {
                return;
            }

            removeSplashScreen(true);
        }

        public override bool Execute(string action, JSONArray args, CallbackContext callbackContext)
        {
            if (action.Equals("hide"))
            {
                // Both actions only post a message that OnMessage handles. Success is sent right
                // after the post, not after the dialog changes.
                Cordova.Activity.RunOnUiThread(() => WebView.PostMessage("splashscreen", "hide"));
            }
            else if (action.Equals("show"))
            {
                Cordova.Activity.RunOnUiThread(() => WebView.PostMessage("splashscreen", "show"));
            }
            else
            {
                return false;
            }

            callbackContext.Success();
            return true;
        }

        public override Java.Lang.Object OnMessage(string id, Java.Lang.Object data)
        {
            if (HAS_BUILT_IN_SPLASH_SCREEN)
            {
                return null;
            }

            if ("splashscreen".Equals(id))
            {
                // Any "splashscreen" data other than "hide" shows the splash with no auto-hide, so
                // it stays until a "hide" arrives.
                if ("hide".Equals(data.ToString()))
                {
                    removeSplashScreen(false);
                }
                else
                {
                    showSplashScreen(false);
                }
            }
            else if ("spinner".Equals(id))
            {
                if ("stop".Equals(data.ToString()))
                {
                    // This is the only place in this class that makes the web view visible again
                    // after PluginInitialize hid it.
                    getView().Visibility = ViewStates.Visible;
                }
            }
            else if ("onReceivedError".Equals(id))
            {
                spinnerStop();
            }
            return null;
        }

        /// <summary>
        /// Static and shared across instances. OnCancel also clears it.
        /// </summary>
        private static ProgressDialog spinnerDialog = null;
        private static Dialog splashDialog;
        /// <summary>
        /// hideAfterDelay from the most recent showSplashScreen call. A pending delayed hide checks
        /// it, so a later show with false stops an earlier auto-hide from firing.
        /// </summary>
        private static bool lastHideAfterDelay;

        /// <summary>
        /// On a real orientation change, reloads the drawable into the current image view.
        /// Resources then resolve it for the new configuration.
        /// </summary>
        public void onConfigurationChanged(Configuration newConfig)
        {
            if (newConfig.Orientation != orientation)
            {
                orientation = newConfig.Orientation;

                if (splashImageView != null)
                {
                    int drawableId = Preferences.GetInteger("SplashDrawableId", 0);
                    if (drawableId != 0)
                    {
                        splashImageView.SetImageDrawable(Cordova.Activity.Resources.GetDrawable(drawableId));
                    }
                }
            }
        }

        /// <summary>
        /// Created by showSplashScreen and set to null together with the dialog.
        /// </summary>
        private ImageView splashImageView;

        /**
         * Removes the "splash" screen
         *
         * @param forceHideImmediately    Hide the screen NOW. Any "if" and delays are ignored. Mostly for orientation change
         */
        private void removeSplashScreen(bool forceHideImmediately)
        {
            Cordova.Activity.RunOnUiThread(() =>
            {
                // Nothing happens unless a splash dialog is showing.
                if (splashDialog != null && splashDialog.IsShowing)
                {
                    int fadeSplashScreenDuration = getFadeDuration();
                    // CB-10692 If the plugin is being paused/destroyed, skip the fading and hide it immediately
                    if (fadeSplashScreenDuration > 0 && forceHideImmediately == false)
                    {
                        AlphaAnimation fadeOut = new AlphaAnimation(1, 0)
                        {
                            Interpolator = new DecelerateInterpolator(),
                            Duration = fadeSplashScreenDuration
                        };

                        splashImageView.Animation = fadeOut;
                        splashImageView.StartAnimation(fadeOut);
                        fadeOut.SetAnimationListener(this);

                    }
                    else
                    {
                        // Immediate path: stops the spinner, dismisses the dialog and drops both
                        // references, so a later show builds them afresh.
                        spinnerStop();
                        splashDialog.Dismiss();
                        splashDialog = null;
                        splashImageView = null;
                    }
                }
            });
        }

        public void OnAnimationEnd(Animation animation)
        {
            // Checked again because a forced removal may already have dismissed the dialog while
            // the fade was running.
            if ((splashDialog != null) && (splashDialog.IsShowing))
            {
                splashDialog.Dismiss();
                splashDialog = null;
                splashImageView = null;
            }
        }

        public void OnAnimationRepeat(Animation animation) { }

        public void OnAnimationStart(Animation animation)
        {
            spinnerStop();
        }

        /**
         * Shows the splash screen over the full Activity
         */
        private void showSplashScreen(bool hideAfterDelay)
        {
            int splashscreenTime = Preferences.GetInteger("SplashScreenDelay", DEFAULT_SPLASHSCREEN_DURATION);
            int drawableId = Preferences.GetInteger("SplashDrawableId", 0);
            int fadeSplashScreenDuration = getFadeDuration();
            // Delay before the fade starts, so the fade ends near the total time. 3000 − 500 gives
            // 2500 ms of splash plus a 500 ms fade. A fade of 4000 with 3000 total is clamped to
            // 0.
            int effectiveSplashDuration = Math.Max(0, splashscreenTime - fadeSplashScreenDuration);

            // Set before the early returns, so even a call that shows nothing updates the flag
            // that a pending delayed hide reads.
            lastHideAfterDelay = hideAfterDelay;

            // A splash that is already showing is kept, and no second dialog is made.
            if ((splashDialog != null) && splashDialog.IsShowing)
            {
                return;
            }

            // Nothing is shown without a drawable, or when auto-hide is asked for with a
            // non-positive delay.
            if ((drawableId == 0) || ((splashscreenTime <= 0) && hideAfterDelay))
            {
                return;
            }

            Cordova.Activity.RunOnUiThread(() =>
            {
                Display disp = Cordova.Activity.WindowManager.DefaultDisplay;
                Context context = WebView.Context;

                // Use an ImageView to render the image because of its flexible scaling options.
                splashImageView = new ImageView(context);
                splashImageView.SetImageResource(drawableId);
                ViewGroup.LayoutParams layoutParams = new LinearLayout.LayoutParams(
                        LinearLayout.LayoutParams.MatchParent,
                        LinearLayout.LayoutParams.MatchParent);

                splashImageView.LayoutParameters = layoutParams;
                // The minimum size is the display's full width and height, so the image covers the
                // screen.
                splashImageView.SetMinimumHeight(disp.Height);
                splashImageView.SetMinimumWidth(disp.Width);

                int backgroundColor = Preferences.GetInteger("backgroundColor", Color.White.ToArgb());
                // Only the low 24 bits are kept and formatted as "#RRGGBB", so alpha is dropped
                // and the colour is opaque; for example, 0x80FF0000 becomes "#FF0000".
                string color = Java.Lang.String.Format("#%06X", (Java.Lang.Object)(0xFFFFFF & backgroundColor));

                splashImageView.SetBackgroundColor(Color.ParseColor(color));

                // CenterCrop keeps the aspect ratio and crops the overflow; FitXy stretches the
                // image to fill.
                if (isMaintainAspectRatio())
                {
                    splashImageView.SetScaleType(ImageView.ScaleType.CenterCrop);
                }
                else
                {
                    splashImageView.SetScaleType(ImageView.ScaleType.FitXy);
                }

                splashDialog = new Dialog(context, Android.Resource.Style.ThemeTranslucentNoTitleBar);
                // The dialog copies the activity window's fullscreen flag, so the splash matches
                // it.
                if ((Cordova.Activity.Window.Attributes.Flags & WindowManagerFlags.Fullscreen) == WindowManagerFlags.Fullscreen)
                {
                    splashDialog.Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
                }
                splashDialog.SetContentView(splashImageView);
                splashDialog.SetCancelable(false);
                splashDialog.Show();

                if (Preferences.GetBoolean("ShowSplashScreenSpinner", true))
                {
                    spinnerStart();
                }

                if (hideAfterDelay)
                {
                    // Handler() binds to the current thread's looper, which here is the UI thread
                    // inside RunOnUiThread. It fires after effectiveSplashDuration and then starts
                    // the fading removal.
                    new Handler().PostDelayed(() =>
                    {
                        if (lastHideAfterDelay)
                        {
                            removeSplashScreen(false);
                        }
                    }, effectiveSplashDuration);
                }
            });
        }

        public void OnCancel(IDialogInterface dialog)
        {
            // Registered as the spinner's cancel listener; it drops the reference.
            spinnerDialog = null;
        }

        private void spinnerStart()
        {
            Cordova.Activity.RunOnUiThread(() =>
            {
                // Any spinner already present is stopped first, so at most one is kept in the
                // field.
                this.spinnerStop();

                spinnerDialog = new ProgressDialog(WebView.Context);

                spinnerDialog.SetOnCancelListener(this);
                spinnerDialog.SetCancelable(false);

                spinnerDialog.Indeterminate = true;
                RelativeLayout centeredLayout = new RelativeLayout(Cordova.Activity);
                centeredLayout.SetGravity(GravityFlags.Center);
                centeredLayout.LayoutParameters = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);

                ProgressBar progressBar = new ProgressBar(WebView.Context);
                RelativeLayout.LayoutParams layoutParams = new RelativeLayout.LayoutParams(
                    ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);

                layoutParams.AddRule(LayoutRules.CenterInParent);
                progressBar.LayoutParameters = layoutParams;

                centeredLayout.AddView(progressBar);

                // No dimming and a transparent background, so only the progress bar shows over the
                // splash.
                spinnerDialog.Window.ClearFlags(WindowManagerFlags.DimBehind);
                spinnerDialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));

                spinnerDialog.Show();
                // The content view is set after Show.
                spinnerDialog.SetContentView(centeredLayout);
            });
        }

        private void spinnerStop()
        {
            Cordova.Activity.RunOnUiThread(() => {
                // Dismisses only a spinner that is showing, and then drops the reference.
                if (spinnerDialog != null && spinnerDialog.IsShowing)
                {
                    spinnerDialog.Dismiss();
                    spinnerDialog = null;
                }
            });
        }
    }
}
