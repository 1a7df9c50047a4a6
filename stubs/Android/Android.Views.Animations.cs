// Stand-in for the Android platform (Mono.Android): Android.Views.Animations (alpha fade with listener).
using Android.OS;

namespace Android.Views.Animations
{
    public interface IInterpolator : Android.Runtime.IJavaObject { }

    public class DecelerateInterpolator : Java.Lang.Object, IInterpolator { }

    public abstract class Animation : Java.Lang.Object
    {
        private IAnimationListener _listener;
        public IInterpolator Interpolator { get; set; }
        public long Duration { get; set; }

        public interface IAnimationListener : Android.Runtime.IJavaObject
        {
            void OnAnimationEnd(Animation animation);
            void OnAnimationRepeat(Animation animation);
            void OnAnimationStart(Animation animation);
        }

        public void SetAnimationListener(IAnimationListener listener) => _listener = listener;

        // Starts on the next UI frame and ends when Duration has passed; the listener is told both.
        internal void Start()
        {
            var h = new Handler();
            h.Post(() =>
            {
                _listener?.OnAnimationStart(this);
                h.PostDelayed(() => _listener?.OnAnimationEnd(this), Duration);
            });
        }
    }

    public class AlphaAnimation : Animation
    {
        public AlphaAnimation(float fromAlpha, float toAlpha) { }
    }
}
