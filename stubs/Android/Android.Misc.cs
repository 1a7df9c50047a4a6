// Stand-in for the Android platform (Mono.Android): Provider settings and media store, text helpers, Base64, Bluetooth actions, annotations, platform ids.
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Host;

namespace Android
{
    public static class Resource
    {
        public static class Id
        {
            public const int Content = 16908290;
        }

        public static class Style
        {
            public const int ThemeTranslucentNoTitleBar = 16973839;
        }
    }
}

namespace Android.Provider
{
    public static class MediaStore
    {
        public const string ExtraOutput = "output";
    }

    public static class Settings
    {
        public const string ActionWifiSettings = "android.settings.WIFI_SETTINGS";

        // Values from "Device":{"Secure":{"android_id":...}}.
        public static class Secure
        {
            public const string AndroidId = "android_id";
            public static string GetString(ContentResolver resolver, string name) => (string)AndroidHost.Device("Secure", name);
        }
    }
}

namespace Android.Text
{
    public interface ISpanned : Android.Runtime.IJavaObject { }

    internal sealed class Spanned : Java.Lang.Object, ISpanned
    {
        private readonly string _text;
        public Spanned(string text) { _text = text; }
        public override string ToString() => _text;
    }

    public static class Html
    {
        // The text of the HTML: line breaks and paragraph ends become new lines, tags go, entities are decoded.
        public static ISpanned FromHtml(string source)
        {
            string t = Regex.Replace(source ?? "", @"<br\s*/?>|</p>", "\n", RegexOptions.IgnoreCase);
            return new Spanned(WebUtility.HtmlDecode(Regex.Replace(t, "<[^>]*>", "")));
        }
    }
}

namespace Android.Text.Format
{
    public static class Formatter
    {
        // The little-endian packed IPv4 address as dotted text.
        public static string FormatIpAddress(int ipv4Address)
            => $"{ipv4Address & 255}.{ipv4Address >> 8 & 255}.{ipv4Address >> 16 & 255}.{ipv4Address >> 24 & 255}";
    }
}

namespace Android.Util
{
    [Flags]
    public enum Base64Flags { Default = 0 }

    public static class Base64
    {
        // The Default form: lines of 76 characters, each ending in a new line.
        public static string EncodeToString(byte[] input, Base64Flags flags)
        {
            string s = Convert.ToBase64String(input);
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i += 76) b.Append(s, i, Math.Min(76, s.Length - i)).Append('\n');
            return b.ToString();
        }
    }
}

namespace Android.Bluetooth
{
    public sealed class BluetoothDevice : Java.Lang.Object
    {
        public const string ActionAclConnected = "android.bluetooth.device.action.ACL_CONNECTED",
            ActionAclDisconnected = "android.bluetooth.device.action.ACL_DISCONNECTED";
    }

    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionStateChanged = "android.bluetooth.adapter.action.STATE_CHANGED";
    }
}

namespace Android.Support.Annotation
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class RequiresApiAttribute : Attribute
    {
        public int Api { get; set; }
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum HideSoftInputFlags { None = 0, NotAlways = 2 }

    [Flags]
    public enum ShowFlags { Forced = 2 }

    // The one soft keyboard: while shown it covers "Device":{"Screen":{"KeyboardHeight"}} of the visible frame; a change lays the windows out.
    public sealed class InputMethodManager : Java.Lang.Object
    {
        internal static bool Shown;
        public bool ShowSoftInput(Android.Views.View view, ShowFlags flags) => Set(true);
        public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags) => Set(false);

        private static bool Set(bool shown)
        {
            if (Shown == shown) return false;
            Shown = shown;
            AndroidHost.Relayout();
            return true;
        }
    }
}
