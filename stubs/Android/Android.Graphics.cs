// Stand-in for the Android platform (Mono.Android): Android.Graphics (colors, geometry, drawables).
using System;
using System.Globalization;
using Android.Content.Res;

namespace Android.Graphics
{
    public struct Color
    {
        private readonly int _argb;
        public Color(int argb) { _argb = argb; }
        public Color(int r, int g, int b, int a) { _argb = (a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255); }
        public int ToArgb() => _argb;
        public static Color White => new Color(unchecked((int)0xFFFFFFFF));
        public static Color Blue => new Color(unchecked((int)0xFF0000FF));
        public static Color Transparent => new Color(0);

        // "#RRGGBB" or "#AARRGGBB".
        public static Color ParseColor(string s)
        {
            // Named colors such as "red", which the platform accepts, throw here.
            if (s == null || s[0] != '#' || (s.Length != 7 && s.Length != 9)) throw new Java.Lang.IllegalArgumentException("Unknown color");
            uint v = uint.Parse(s.Substring(1), NumberStyles.HexNumber);
            return new Color(unchecked((int)(s.Length == 7 ? v | 0xFF000000 : v)));
        }
    }

    public class Rect : Java.Lang.Object
    {
        public int Top, Bottom;
        /// <summary>
        /// Left and right are dropped; the platform Rect keeps all four edges.
        /// </summary>
        public void Set(int left, int top, int right, int bottom) { Top = top; Bottom = bottom; }
    }

    public class Point : Java.Lang.Object
    {
        public int X, Y;
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object { }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) { }
    }
}
