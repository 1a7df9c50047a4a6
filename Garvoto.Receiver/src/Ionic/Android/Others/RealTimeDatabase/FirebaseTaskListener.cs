/*
 * Turns Firebase task callbacks into a blocking wait: OnSuccess and OnFailure complete the
 * optional completion source, then run the caller's actions, and WaitForValue blocks on that
 * source. Without waitForResult there is no source, so WaitForValue returns null at once.
 */
using System;
using System.Threading.Tasks;
using Android.Gms.Tasks;

namespace Garvoto.Receiver.Ionic.Android.Others.RealTimeDatabase
{
    /// <summary>
    /// Success and failure listener of a Firebase task. WaitForValue gives the task's result, a
    /// non-null object for a success without result, or null on failure or timeout.
    /// </summary>
    public class FirebaseTaskListener : Java.Lang.Object, IOnSuccessListener, IOnFailureListener
    {
        private TaskCompletionSource<Java.Lang.Object> _result;
        private readonly Action<Java.Lang.Object> _onSuccess;
        private readonly Action<Java.Lang.Exception> _onFailure;

        public FirebaseTaskListener(Action<Java.Lang.Object> onSuccess = null, bool waitForResult = false, Action<Java.Lang.Exception> onFailure = null)
        {
            // RunContinuationsAsynchronously keeps continuations of the task from running inline
            // on the Firebase callback thread.
            if (waitForResult)
                _result = new TaskCompletionSource<Java.Lang.Object>(TaskCreationOptions.RunContinuationsAsynchronously);
            _onSuccess = onSuccess;
            _onFailure = onFailure;
        }

        public void OnSuccess(Java.Lang.Object result)
        {
            // A null result becomes an empty object so a success stays distinct from the null of
            // failure or timeout; TrySetResult ignores any later callback.
            _result?.TrySetResult(result ?? new Java.Lang.Object());
            _onSuccess?.Invoke(result);
        }

        public void OnFailure(Java.Lang.Exception e)
        {
            _result?.TrySetResult(null);
            _onFailure?.Invoke(e);
        }

        public Java.Lang.Object WaitForValue(int timeout = 10000)
        {
            var task = _result?.Task;
            return task != null && task.Wait(timeout) ? task.Result : null;
        }

        public new void Dispose()
        {
            _result = null;
            base.Dispose();
        }
    }
}
