// Stand-in for the Android platform (Mono.Android): Android.App (activities, services, application, manifest attributes).
using System;
using Android.Content;
using Android.Content.PM;
using Android.Host;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    public class Application : ContextWrapper
    {
        public Application() : base(null) { }
    }

    public class Activity : ContextWrapper
    {
        // The window's content frame (android.R.id.content) holding the content view.
        internal readonly ViewGroup Frame;
        public Activity() : base(null) { Frame = new ViewGroup(this) { Id = Android.Resource.Id.Content }; }

        public Intent Intent { get; set; }
        public Window Window { get; } = new Window();
        public IWindowManager WindowManager { get; } = new WindowManagerImpl();
        /// <summary>
        /// This gives the content view itself, not the view holding focus as on Android, and null
        /// before any content is set.
        /// </summary>
        public View CurrentFocus => Frame.ChildCount > 0 ? Frame.GetChildAt(0) : null;

        public virtual void SetContentView(View view) { Frame.RemoveAllViews(); Frame.AddView(view); }
        public View FindViewById(int id) => Frame.FindViewById(id);
        public void RunOnUiThread(Action action)
        {
            // This runs the action at once on any thread with a looper; Android does so only on
            // the main thread and posts otherwise.
            if (Looper.MyLooper() != null) action();
            else Looper.MainLooper.Post(action, 0);
        }

        public virtual void StartActivityForResult(Intent intent, int requestCode) => AndroidHost.StartActivity(this, intent, requestCode);
        // As the platform, finishing runs after the current UI work.
        public virtual void Finish() => Looper.MainLooper.Post(() => AndroidHost.Finish(this), 0);

        public virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        public virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        // Back is tracked on its down and, on its up, goes back: the activity finishes.
        private bool _backDown;
        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e) => _backDown = keyCode == Keycode.Back;
        public virtual bool OnKeyUp(Keycode keyCode, KeyEvent e)
        {
            if (keyCode != Keycode.Back || !_backDown) return false;
            _backDown = false;
            Finish();
            return true;
        }

        // Routes a key to OnKeyDown/OnKeyUp, as the window does.
        public virtual bool DispatchKeyEvent(KeyEvent e)
            => e.Action == KeyEventActions.Down ? OnKeyDown(e.KeyCode, e) : OnKeyUp(e.KeyCode, e);

        internal void Create(Bundle b) => OnCreate(b);
        internal void Start() => OnStart();
        internal void Resume() => OnResume();
        internal void Pause() => OnPause();
        internal void Stop() => OnStop();
        internal void NewIntent(Intent i) => OnNewIntent(i);
        internal void ActivityResult(int code, Result r, Intent data) => OnActivityResult(code, r, data);
    }

    public enum StartCommandResult { NotSticky = 2, Sticky = 1 }

    [Flags]
    public enum StartCommandFlags { }

    public abstract class Service : ContextWrapper
    {
        protected Service() : base(AndroidHost.App) { }
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public abstract IBinder OnBind(Intent intent);
        public virtual bool OnUnbind(Intent intent) => false;
        public virtual void OnDestroy() { }
        public void StopSelf() => AndroidHost.StopSelf(this);
        private int _foregroundId;
        /// <summary>
        /// An id of 0 is accepted here, while Android throws for it; the service gets no foreground
        /// state, and only the notification is posted.
        /// </summary>
        public void StartForeground(int id, Notification notification) => AndroidHost.Notify(_foregroundId = id, notification);
        public void StopForeground(bool removeNotification)
        {
            if (removeNotification) AndroidHost.Notify(_foregroundId, null);
            _foregroundId = 0;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public string Icon { get; set; }
        public bool HardwareAccelerated { get; set; }
        public bool MainLauncher { get; set; }
        public string Theme { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        /// <summary>
        /// The actions are dropped here; the Xamarin attribute keeps them for the manifest.
        /// </summary>
        public IntentFilterAttribute(string[] actions) { }
        public bool AutoVerify { get; set; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
        public string DataPathPrefix { get; set; }
    }
}

namespace Android.Content
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public string Name { get; set; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 0x80, Locale = 0x4, ScreenSize = 0x400, FontScale = 0x40000000 }
    public enum ScreenOrientation { Portrait = 1 }
    public enum LaunchMode { SingleTask = 2 }
    public enum Orientation { Portrait = 1, Landscape = 2 }
}
