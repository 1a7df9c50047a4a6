// Stand-in for the Android platform (Mono.Android): Android.Widget (image view, layouts, progress bar).
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;

namespace Android.Widget
{
    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public enum ScaleType { FitXy, CenterCrop }
        // Nothing draws here: image and scale change nothing.
        public void SetImageResource(int resId) { }
        public void SetImageDrawable(Drawable drawable) { }
        public void SetScaleType(ScaleType scaleType) { }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }

    public enum LayoutRules { CenterInParent = 13 }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public void SetGravity(GravityFlags gravity) { }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            /// <summary>
            /// Rules are dropped here, so they never place a view, unlike Android's RelativeLayout.
            /// </summary>
            public void AddRule(LayoutRules verb) { }
        }
    }
}
