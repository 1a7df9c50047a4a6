// Stand-in for the Android platform (Mono.Android): dialogs, activity manager, notification manager and channels.
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Host;
using Android.Views;

namespace Android.App
{
    public interface IDialogInterface : Android.Runtime.IJavaObject
    {
    }

    public interface IDialogInterfaceOnCancelListener : Android.Runtime.IJavaObject
    {
        void OnCancel(IDialogInterface dialog);
    }

    // A shown dialog is listed in AndroidHost.Dialogs until dismissed.
    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        public Dialog(Context context) : this(context, 0) { }
        public Dialog(Context context, int themeResId) { }
        public Window Window { get; } = new Window();
        public View ContentView { get; private set; }
        public bool IsShowing { get; private set; }

        public void SetContentView(View view) => ContentView = view;
        // Nothing cancels a dialog here (no back key on dialogs), so the cancel settings change nothing.
        public void SetCancelable(bool flag) { }
        public void SetOnCancelListener(IDialogInterfaceOnCancelListener listener) { }

        public void Show()
        {
            if (IsShowing) return;
            IsShowing = true;
            lock (AndroidHost.Dialogs) AndroidHost.Dialogs.Add(this);
        }

        public void Dismiss()
        {
            IsShowing = false;
            lock (AndroidHost.Dialogs) AndroidHost.Dialogs.Remove(this);
        }
    }

    public class AlertDialog : Dialog
    {
        public AlertDialog(Context context) : base(context) { }
    }

    public class ProgressDialog : AlertDialog
    {
        public ProgressDialog(Context context) : base(context) { }
        public bool Indeterminate { get; set; }
    }

    // Memory from "Device":{"Memory":{"Total":bytes,"Available":bytes}}.
    public sealed class ActivityManager : Java.Lang.Object
    {
        /// <summary>
        /// Only total and available memory are filled, and a value missing from the settings gives
        /// 0; Android also reports a threshold and a low-memory flag, which this stub lacks.
        /// </summary>
        public void GetMemoryInfo(MemoryInfo outInfo)
        {
            outInfo.TotalMem = (long?)AndroidHost.Device("Memory", "Total") ?? 0;
            outInfo.AvailMem = (long?)AndroidHost.Device("Memory", "Available") ?? 0;
        }

        public sealed class MemoryInfo : Java.Lang.Object
        {
            public long TotalMem { get; set; }
            public long AvailMem { get; set; }
        }
    }

    public enum NotificationImportance { None = 0 }
    public enum NotificationVisibility { Private = 0 }

    public class NotificationChannel : Java.Lang.Object
    {
        /// <summary>
        /// Name and importance are dropped here; Android keeps both on the channel.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; }
        public string Id { get; }
        public Color LightColor { get; set; }
        public NotificationVisibility LockscreenVisibility { get; set; }
    }

    public sealed class NotificationManager : Java.Lang.Object
    {
        private readonly Dictionary<string, NotificationChannel> _channels = new Dictionary<string, NotificationChannel>();
        public void CreateNotificationChannel(NotificationChannel channel) { lock (_channels) _channels[channel.Id] = channel; }
    }
}
