/*
 * Bridges Firebase value events to callbacks, to a blocking wait, or to both. When built with
 * useWaiter, OnDataChange and OnCancelled release a Waiter, so a thread blocked in WaitForValue
 * returns on a snapshot, on a cancellation (as null) or at the timeout. Handlers passed to the
 * constructor are attached as events and run after the waiter has been set.
 */
using Firebase.Database;
using System;
using Garvoto.Commons;
using Garvoto.Commons.Components;

namespace Garvoto.Receiver.Ionic.Android.Others.RealTimeDatabase
{
    public class FirebaseValueListener : Java.Lang.Object, IValueEventListener
    {
        private Waiter<DataSnapshot> _waiter;
        // A value that came before WaitForValue started waiting (the waiter drops it).
        private DataSnapshot _arrived;

        #region DELEGADOS

        public delegate void _OnCancelledDelegate(DatabaseError error);
        public delegate void _OnDataChangeDelegate(DataSnapshot snapshot);

        #endregion

        #region EVENTOS

        public event _OnCancelledDelegate FbOnCancelled;
        public event _OnDataChangeDelegate FbOnDataChange;

        #endregion

        #region CONSTRUCTOR
        /// <summary>
        /// Constructor for wrapping an existing Java handle. It always creates a waiter and
        /// attaches no handlers.
        /// </summary>
        public FirebaseValueListener(IntPtr handle, global::Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
            try
            {
                _waiter = new Waiter<DataSnapshot>();
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "FirebaseValueListener1");
            }
        }

        public FirebaseValueListener(Action<DataSnapshot> onDataChange = null, bool useWaiter = false, Action<DatabaseError> onCancelled = null)
        {
            try
            {
                if (useWaiter)
                    _waiter = new Waiter<DataSnapshot>();

                if (onDataChange != null)
                    FbOnDataChange += (o) => { onDataChange(o); };

                if (onCancelled != null)
                    FbOnCancelled += (o) => { onCancelled(o); };
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "FirebaseValueListener2");
            }
        }

        #endregion

        #region METODOS

        /// <summary>
        /// Setting null releases a blocked WaitForValue at once with null, instead of letting it
        /// wait out the timeout.
        /// </summary>
        public void OnCancelled(DatabaseError error)
        {
            _waiter?.Set(null);
            FbOnCancelled?.Invoke(error);
        }

        public void OnDataChange(DataSnapshot snapshot)
        {
            _arrived = snapshot;
            _waiter?.Set(snapshot);
            FbOnDataChange?.Invoke(snapshot);
        }

        #endregion

        #region WAITER METHODS

        /// <summary>
        /// Wait for value
        /// </summary>
        public DataSnapshot WaitForValue(int timeout = 10000)
        {
            // A cached snapshot is returned without waiting. Otherwise it waits, and if the wait
            // yields null it checks _arrived again in case the value landed meanwhile. With no
            // waiter it returns _arrived, or null, at once.
            return _arrived ?? _waiter?.Wait(timeout) ?? _arrived;
        }

        #endregion

        /// <summary>
        /// Declared with new, so the waiter is released only when Dispose is called through a
        /// FirebaseValueListener reference.
        /// </summary>
        public new void Dispose()
        {
            _waiter?.Dispose();
            _waiter = null;
            base.Dispose();
        }
    }
}
