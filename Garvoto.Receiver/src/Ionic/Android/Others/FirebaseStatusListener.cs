/*
 * Turns a Google Play services Task into a Waiter<JsonResponse> result. The constructor registers
 * this object for completion, failure and success. Success sets a true response, and failure logs
 * the exception and sets a false response carrying its message.
 */
using System;
using Android.Gms.Tasks;
using Garvoto.Commons;
using Garvoto.Commons.Components;

namespace Garvoto.Receiver.Ionic.Android.Others
{
    public class FirebaseStatusListener : Java.Lang.Object, IOnSuccessListener, IOnCompleteListener, IOnFailureListener
    {
        public Waiter<JsonResponse> WaiterFb;

        public FirebaseStatusListener(Task task)
        {
            WaiterFb = new Waiter<JsonResponse>();
            task.AddOnCompleteListener(this);
            task.AddOnFailureListener(this);
            task.AddOnSuccessListener(this);
        }

        /// <summary>
        /// Completion is ignored, so the waiter's outcome comes only from the success or failure
        /// callback.
        /// </summary>
        public void OnComplete(Task task)
        { }

        public void OnFailure(Java.Lang.Exception e)
        {
            BaseLogger.Log(e, "FacebookStatusListener OnFailure");
            WaiterFb?.Set(false.CreateJsonResponse(e.Message));
        }

        public void OnSuccess(Java.Lang.Object result)
        {
            WaiterFb?.Set(true.CreateJsonResponse());
        }
    }
}
