// Stand-in for the Android platform (Mono.Android): Android.Widget (image view, layouts, progress bar).
using System.Collections.Generic;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;

namespace Android.Widget
{
    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public enum ScaleType { Matrix, FitXy, FitStart, FitCenter, FitEnd, Center, CenterCrop, CenterInside }
        public int ImageResource { get; private set; }
        public Drawable Drawable { get; private set; }
        public ScaleType Scale { get; private set; } = ScaleType.FitCenter;
        // Drawables are blank placeholders.
        public void SetImageResource(int resId) { ImageResource = resId; Drawable = new Drawable(); }
        public void SetImageDrawable(Drawable drawable) => Drawable = drawable;
        public void SetScaleType(ScaleType scaleType) => Scale = scaleType;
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

    public enum LayoutRules { LeftOf = 0, RightOf = 1, Above = 2, Below = 3, CenterHorizontal = 14, CenterInParent = 13, CenterVertical = 15 }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public GravityFlags Gravity { get; private set; }
        public void SetGravity(GravityFlags gravity) => Gravity = gravity;

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public List<LayoutRules> Rules { get; } = new List<LayoutRules>();
            public void AddRule(LayoutRules verb) => Rules.Add(verb);
        }
    }
}
