/*
 * Owns a live database reference and its value listener. Disposing detaches the listener, disposes
 * it and then disposes the reference, which ends the updates started by SetOnChangeListener.
 */
using Firebase.Database;
using System;

namespace Garvoto.Receiver.Ionic.Android.Others.RealTimeDatabase
{
    public class GarvotoFbReference : IDisposable
    {
        DatabaseReference _reference { get; set; }
        FirebaseValueListener _listener { get; set; }

        public GarvotoFbReference(DatabaseReference reference, FirebaseValueListener listener)
        {
            _reference = reference;
            _listener = listener;
        }


        public void Dispose()
        {
            _reference?.RemoveEventListener(_listener);
            _listener?.Dispose();
            _reference.Dispose();
        }
    }
}
