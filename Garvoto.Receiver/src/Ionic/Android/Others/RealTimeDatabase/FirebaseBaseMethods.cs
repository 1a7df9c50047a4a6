/*
 * Static helpers that make asynchronous Firebase Realtime Database calls blocking, each working on
 * a child path of the root. Reads register a single-value FirebaseValueListener and block in
 * WaitForValue. Writes attach a FirebaseTaskListener and block for up to 10000 ms. On the normal
 * path, each blocking call disposes its listener and references before it returns. Failures are
 * logged and turned into null, false or ConnectionState false rather than thrown.
 * SetOnChangeListener keeps listening instead, and ownership passes to the returned
 * GarvotoFbReference, which must be disposed to stop the updates.
 */
using System;
using System.Collections.Generic;
using Garvoto.Commons;
using Garvoto.Commons.Components;
using Firebase.Database;
using GoogleGson;
using Newtonsoft.Json;
using Android.Gms.Tasks;
using Java.Util;

namespace Garvoto.Receiver.Ionic.Android.Others.RealTimeDatabase
{
    public class FirebaseBaseMethods
    {
        #region UTILS

        /// <summary>
        /// Returns null if setup throws. Otherwise cb runs with the current value and again on
        /// every later change, until the returned reference is disposed.
        /// </summary>
        public static GarvotoFbReference SetOnChangeListener(string child, Action<DataSnapshot> cb)
        {
            try
            {
                DatabaseReference dbRef = FirebaseDatabase.Instance.Reference.Child(child);
                FirebaseValueListener valueListener = new FirebaseValueListener(cb);
                dbRef.AddValueEventListener(valueListener);

                return new GarvotoFbReference(dbRef, valueListener);

            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "SetOnChangeListener");
                return null;
            }

        }

        /// <summary>
        /// The snapshot value goes to JSON through Gson and is then deserialized into T.
        /// ConnectionState is true whenever nothing throws, even after a timeout or cancellation;
        /// in those cases Value is just default(T).
        /// </summary>
        public static FirebaseValue<T> GetValue<T>(string child, int timeout = 3000) where T : new()
        {
            try
            {
                DatabaseReference reference = FirebaseDatabase.Instance.Reference.Child(child);

                FirebaseValueListener valueListener = new FirebaseValueListener(useWaiter: true);
                reference.AddListenerForSingleValueEvent(valueListener);

                var snapshot = valueListener?.WaitForValue(timeout);

                T result = default(T);

                if (snapshot != null)
                    result = new Gson().ToJson(snapshot?.Value).JsonDeserialize<T>();

                //close all
                reference.RemoveEventListener(valueListener);
                valueListener.Dispose();
                reference.Dispose();

                return new FirebaseValue<T> { ConnectionState = true, Value = result };

            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "GetValue");
                return new FirebaseValue<T> { ConnectionState = false, Value = default(T) };
            }
        }

        /// <summary>
        /// A missing node and a timeout both leave Value null while ConnectionState stays true.
        /// Otherwise Value is the Gson JSON text of the snapshot value.
        /// </summary>
        public static FirebaseValue<string> GetValueJson(string child, int timeout = 3000)
        {
            try
            {
                DatabaseReference dbRef = FirebaseDatabase.Instance.Reference.Child(child);

                FirebaseValueListener valueListener = new FirebaseValueListener(useWaiter: true);
                dbRef.AddListenerForSingleValueEvent(valueListener);

                var snapshot = valueListener?.WaitForValue(timeout);
                string result = null;

                if (snapshot?.Value != null)
                    result = new Gson().ToJson(snapshot?.Value);

                dbRef.RemoveEventListener(valueListener);
                valueListener.Dispose();
                dbRef.Dispose();
                return new FirebaseValue<string> { ConnectionState = true, Value = result };

            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "GetValueJson");
                return new FirebaseValue<string> { ConnectionState = false, Value = null };
            }
        }

        /// <summary>
        /// The dictionary is converted by a JSON round trip into Java.Lang.Object values for
        /// UpdateChildren. The result is true only if the task is complete and the listener
        /// produced a non-null result within 10000 ms.
        /// </summary>
        public static bool Update(string child, Dictionary<string, object> dic)
        {
            try
            {
                DatabaseReference dbRef = FirebaseDatabase.Instance.Reference.Child(child);
                FirebaseTaskListener taskListener = new FirebaseTaskListener(waitForResult: true);
                
                var dicResult = dic.JsonSerialize().JsonDeserialize<Dictionary<string, Java.Lang.Object>>();
                var task = dbRef.UpdateChildren(dicResult).AddOnSuccessListener(taskListener).AddOnFailureListener(taskListener);
                Java.Lang.Object snapshot = taskListener.WaitForValue(10000);
                
                var result = task.IsComplete && snapshot != null;
                
                //close all
                task.Dispose();
                taskListener.Dispose();
                dbRef.Dispose();

                return result;

            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "Update");
                return false;
            }
        }

        /// <summary>
        /// Push creates a new child with a generated key under the path. That key is returned only
        /// when the write is confirmed within 10000 ms, and null is returned otherwise. A null map
        /// returns null before the database is touched.
        /// </summary>
        public static string Add(string child, HashMap obj)
        {
            try
            {
                if (obj == null)
                    return null;

                DatabaseReference dbRef = FirebaseDatabase.Instance.Reference.Child(child);
                FirebaseTaskListener taskListener = new FirebaseTaskListener(waitForResult: true);

                var reference = dbRef.Push();
                var task = reference.SetValue(obj).AddOnSuccessListener(taskListener).AddOnFailureListener(taskListener);
                Java.Lang.Object snapshot = taskListener.WaitForValue(10000);

                var result = task.IsComplete && snapshot != null ? reference.Key : null;

                //close all
                task.Dispose();
                taskListener.Dispose();
                reference.Dispose();
                dbRef.Dispose();

                return result;

            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "Add");
                return null;
            }
        }

        /// <summary>
        /// Deletes the whole node at the path. A null path returns false before any database
        /// access, and a removal that is not confirmed within 10000 ms also gives false.
        /// </summary>
        public static bool Remove(string child)
        {
            try
            {
                if (child == null)
                    return false;

                DatabaseReference dbRef = FirebaseDatabase.Instance.Reference.Child(child);

                FirebaseTaskListener taskListenerChild = new FirebaseTaskListener(waitForResult: true);
                var task = dbRef.RemoveValue().AddOnSuccessListener(taskListenerChild).AddOnFailureListener(taskListenerChild);

                Java.Lang.Object snapshot = taskListenerChild.WaitForValue(10000);

                bool removeChildResult = task.IsComplete && snapshot != null;

                //close all
                task.Dispose();
                taskListenerChild.Dispose();
                dbRef.Dispose();

                return removeChildResult;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "RemoveFbChild");
                return false;
            }
        }

        #endregion
    }
}
