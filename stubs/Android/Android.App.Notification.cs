// Stand-in for the Android platform (Mono.Android): notifications, channels, pending intents.
using Android.Content;
using Android.Graphics;

namespace Android.App
{
    public class Notification : Java.Lang.Object
    {
        public Notification() { }
        // Only the title and the actions are kept (what the host shows); icon, ticker, text, channel and tap intent are not.
        public Notification(int icon, string tickerText) { }
        public Bitmap LargeIcon { get; set; }
        public string ContentTitle { get; set; }
        public System.Collections.Generic.List<Action> Actions { get; } = new System.Collections.Generic.List<Action>();

        public void SetLatestEventInfo(Context context, string contentTitle, string contentText, PendingIntent contentIntent)
        {
            ContentTitle = contentTitle;
        }

        public class Action : Java.Lang.Object
        {
            public Action(int icon, string title, PendingIntent intent) { Title = title; Intent = intent; }
            public string Title { get; }
            public PendingIntent Intent { get; }
        }

        public class Builder : Java.Lang.Object
        {
            private readonly Notification _n = new Notification();
            public Builder(Context context) { }
            /// <summary>
            /// The channel id is dropped here, while Android keeps it on the built notification.
            /// </summary>
            public Builder(Context context, string channelId) { }
            public Builder SetContentTitle(string title) { _n.ContentTitle = title; return this; }
            public Builder SetContentText(string text) => this;
            public Builder SetContentIntent(PendingIntent intent) => this;
            public Builder AddAction(Action action) { _n.Actions.Add(action); return this; }
            public Builder SetLargeIcon(Bitmap icon) { _n.LargeIcon = icon; return this; }
            public Builder SetSmallIcon(int icon) => this;
            public Notification Build() => _n;
        }
    }
}

namespace Android.App
{
    [System.Flags]
    public enum PendingIntentFlags { CancelCurrent = 0x10000000, UpdateCurrent = 0x8000000, Immutable = 0x4000000 }

    // One pending intent per request code and target (action, data, type, class); extras are not part of the match.
    public sealed class PendingIntent : Java.Lang.Object
    {
        private static readonly System.Collections.Generic.Dictionary<(int, string, string, string, System.Type), PendingIntent> All
            = new System.Collections.Generic.Dictionary<(int, string, string, string, System.Type), PendingIntent>();
        private readonly Context _context;
        private PendingIntent(Context c, Intent i) { _context = c; Intent = i; }
        public Intent Intent { get; private set; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            // Categories are left out of the key, unlike Android, whose match compares them too.
            var key = (requestCode, intent.Action, intent.DataString, intent.Type, intent.Component);
            lock (All)
            {
                // With CancelCurrent the old pending intent stays usable in this stub, whereas
                // Android cancels it so its Send fails.
                if (All.TryGetValue(key, out var p) && (flags & PendingIntentFlags.CancelCurrent) == 0)
                {
                    if ((flags & PendingIntentFlags.UpdateCurrent) != 0) p.Intent = new Intent(intent);
                    return p;
                }
                return All[key] = new PendingIntent(context, new Intent(intent));
            }
        }

        internal static void Reset() { lock (All) All.Clear(); }

        // What a tap does: starts the activity with the kept intent.
        public void Send() => _context.StartActivity(new Intent(Intent));
    }
}
