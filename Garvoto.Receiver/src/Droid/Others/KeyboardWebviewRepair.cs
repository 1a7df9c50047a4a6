/*
 * Resizes the activity's content view to the part of the window left visible, so an on-screen
 * keyboard does not cover it. The only entry point, RepairBugKeyboard, registers a global layout
 * listener on the first child of the content frame, and the view tree observer then keeps the
 * instance alive. On each layout pass the visible display height is compared with the root view
 * height, and the child's height is set only when the visible height has changed. The child's
 * layout parameters must be LinearLayout.LayoutParams, or the constructor's cast throws.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;

namespace Garvoto.Receiver.Droid.Others
{
    public class KeyboardWebviewRepair : Java.Lang.Object, ViewTreeObserver.IOnGlobalLayoutListener
    {
        private readonly View _mChildOfContent;
        private int _usableHeightPrevious;
        private readonly LinearLayout.LayoutParams _frameLayoutParams;

        public static void RepairBugKeyboard(Android.App.Activity activity)
        {
            new KeyboardWebviewRepair(activity);
        }

        private KeyboardWebviewRepair(Android.App.Activity activity)
        {
            _mChildOfContent = ((ViewGroup)activity.FindViewById(Android.Resource.Id.Content)).GetChildAt(0);
            _mChildOfContent.ViewTreeObserver.AddOnGlobalLayoutListener(this);
            _frameLayoutParams = (LinearLayout.LayoutParams)_mChildOfContent.LayoutParameters;
        }


        public void OnGlobalLayout()
        {
            PossiblyResizeChildOfContent();
        }

        private void PossiblyResizeChildOfContent()
        {
            int usableHeightNow = ComputeUsableHeight();
            if (usableHeightNow != _usableHeightPrevious)
            {
                int usableHeightSansKeyboard = _mChildOfContent.RootView.Height;
                int heightDifference = usableHeightSansKeyboard - usableHeightNow;

                // A difference of more than a quarter of the root height is treated as a keyboard.
                // For example, with a root of 2000 and a visible height of 1200, the difference of
                // 800 exceeds 500 and the height becomes 1200. With a visible height of 1900 the
                // difference is only 100, so the full 2000 is restored.
                if (heightDifference > (usableHeightSansKeyboard / 4))
                {
                    _frameLayoutParams.Height = usableHeightSansKeyboard - heightDifference;
                }
                else
                {
                    _frameLayoutParams.Height = usableHeightSansKeyboard;
                }
                _mChildOfContent.RequestLayout();

                _usableHeightPrevious = usableHeightNow;
            }
        }
        
        private int ComputeUsableHeight()
        {
            Rect r = new Rect();
            _mChildOfContent.GetWindowVisibleDisplayFrame(r);
            return (r.Bottom - r.Top);

        }
    }
}
