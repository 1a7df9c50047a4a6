// Stand-in for the Android platform (Mono.Android): Android.Views (views, window, display, keys, animations).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Host;
using Android.OS;
using Android.Views.Animations;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4 }

    public class View : Java.Lang.Object
    {
        private readonly ViewTreeObserver _observer = new ViewTreeObserver();
        private int _minH;
        public View(Context context) { }

        public int Id { get; set; }
        public ViewStates Visibility { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public ViewGroup Parent { get; internal set; }
        public View RootView => Parent?.RootView ?? this;
        public Animation Animation { get; set; }
        // One observer per view tree (its root's).
        public ViewTreeObserver ViewTreeObserver => Parent?.ViewTreeObserver ?? _observer;
        /// <summary>
        /// A view here always has a window token, where Android gives null while the view is not
        /// attached to a window.
        /// </summary>
        public IBinder WindowToken { get; } = new Binder();
        // The measured size: the layout's fixed size, else the minimum, else the display.
        public int Height => LayoutParameters?.Height > 0 ? LayoutParameters.Height : _minH > 0 ? _minH : Display.Current.Height;

        /// <summary>
        /// The colour is ignored, since nothing is drawn in this stub; Android sets it as the
        /// view's background.
        /// </summary>
        public void SetBackgroundColor(Color color) { }
        public void SetMinimumHeight(int h) => _minH = h;
        public void SetMinimumWidth(int w) { }
        // The layout pass runs after the current UI work and tells the global layout listeners.
        public void RequestLayout() => new Handler().Post(ViewTreeObserver.DispatchGlobalLayout);
        public virtual View FindViewById(int id) => Id == id ? this : null;
        public void StartAnimation(Animation animation) { Animation = animation; animation.Start(); }

        public void GetWindowVisibleDisplayFrame(Rect outRect)
        {
            var d = Display.Current;
            outRect.Set(0, 0, d.Width, d.Height - (InputMethods.InputMethodManager.Shown ? (int?)AndroidHost.Device("Screen", "KeyboardHeight") ?? 0 : 0));
        }
    }

    public class ViewGroup : View
    {
        private readonly List<View> _children = new List<View>();
        public ViewGroup(Context context) : base(context) { }
        public int ChildCount => _children.Count;
        /// <summary>
        /// An index out of range throws here, where Android's getChildAt returns null.
        /// </summary>
        public View GetChildAt(int i) => _children[i];
        /// <summary>
        /// Here a child that already has a parent is added again, where Android throws
        /// IllegalStateException.
        /// </summary>
        public void AddView(View child) { _children.Add(child); child.Parent = this; }
        public void RemoveAllViews() { foreach (var c in _children) c.Parent = null; _children.Clear(); }
        public override View FindViewById(int id)
        {
            if (Id == id) return this;
            foreach (var c in _children) if (c.FindViewById(id) is View v) return v;
            return null;
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1, WrapContent = -2;
            /// <summary>
            /// The width is dropped in this stub, where Android keeps it in Width.
            /// </summary>
            public LayoutParams(int width, int height) { Height = height; }
            public int Height { get; set; }
        }
    }

    public sealed class ViewTreeObserver : Java.Lang.Object
    {
        private readonly List<IOnGlobalLayoutListener> _listeners = new List<IOnGlobalLayoutListener>();
        public interface IOnGlobalLayoutListener : Android.Runtime.IJavaObject { void OnGlobalLayout(); }
        public void AddOnGlobalLayoutListener(IOnGlobalLayoutListener l) => _listeners.Add(l);
        public void DispatchGlobalLayout() { foreach (var l in _listeners.ToArray()) l.OnGlobalLayout(); }
    }

    [Flags]
    public enum WindowManagerFlags { DimBehind = 0x2, Fullscreen = 0x400 }

    public sealed class WindowManagerLayoutParams : ViewGroup.LayoutParams
    {
        public WindowManagerLayoutParams() : base(MatchParent, MatchParent) { }
        public WindowManagerFlags Flags { get; set; }
    }

    public sealed class Window : Java.Lang.Object
    {
        public WindowManagerLayoutParams Attributes { get; } = new WindowManagerLayoutParams();
        public void ClearFlags(WindowManagerFlags flags) => Attributes.Flags &= ~flags;
        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Attributes.Flags = (Attributes.Flags & ~mask) | (flags & mask);
        public void SetBackgroundDrawable(Drawable d) { }
    }

    public interface IWindowManager : Android.Runtime.IJavaObject
    {
        Display DefaultDisplay { get; }
    }

    internal sealed class WindowManagerImpl : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay => Display.Current;
    }

    // The screen from Settings "Device":{"Screen":{"Width","Height","Density"}}.
    public sealed class Display : Java.Lang.Object
    {
        internal static Display Current => new Display();
        public int Width => (int)(AndroidHost.Device("Screen", "Width") ?? 0);
        public int Height => (int)(AndroidHost.Device("Screen", "Height") ?? 0);
        public void GetSize(Point outSize) { outSize.X = Width; outSize.Y = Height; }
    }

    public enum KeyEventActions { Down = 0, Up = 1 }

    public enum Keycode
    {
        Home = 3, Back = 4, VolumeUp = 24, VolumeDown = 25
    }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
    }

    [Flags]
    public enum GravityFlags { Center = 17 }
}
