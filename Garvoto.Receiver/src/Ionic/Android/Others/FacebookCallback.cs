/*
 * Adapts Facebook SDK callbacks to optional C# delegates: each callback invokes its matching
 * property when it is set and does nothing otherwise. OnSuccess first casts the Java result to
 * TResult with JavaCast.
 */
using System;
using Android.Runtime;
using Xamarin.Facebook;

namespace Garvoto.Receiver.Ionic.Android.Others
{
    public class FacebookCallback<TResult> : Java.Lang.Object, IFacebookCallback where TResult : Java.Lang.Object
    {
        public Action HandleCancel { get; set; }
        public Action<FacebookException> HandleError { get; set; }
        public Action<TResult> HandleSuccess { get; set; }

        public void OnCancel()
        {
            HandleCancel?.Invoke();
        }

        public void OnError(FacebookException error)
        {
            HandleError?.Invoke(error);
        }

        public void OnSuccess(Java.Lang.Object result)
        {
            HandleSuccess?.Invoke(result.JavaCast<TResult>());
        }
    }
}
