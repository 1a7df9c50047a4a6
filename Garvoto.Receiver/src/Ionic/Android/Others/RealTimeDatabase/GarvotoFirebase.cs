/*
 * Reads and writes the signed-in user's event data in the Realtime Database, blocking the calling
 * thread until results arrive or time out. Event lists are read in two stages. First a node under
 * Users/{uid} supplies event keys, then each Events/{key}/Info node is fetched and deserialized
 * into FbEventInfo. Single writes and lookups go through FirebaseBaseMethods. Every method catches
 * exceptions, logs them and returns a failure value, so callers check ConnectionState and Value
 * instead of handling errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Firebase.Auth;
using Firebase.Database;
using GoogleGson;
using Java.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Garvoto.Commons;
using Garvoto.Commons.Components;

namespace Garvoto.Receiver.Ionic.Android.Others.RealTimeDatabase
{
    public class GarvotoFirebase
    {
        /// <summary>
        /// Value holds the list only when the key snapshot arrived and every Info fetch answered
        /// within 10000 ms; otherwise ConnectionState is false and Value is null. An empty MyEvents
        /// node gives ConnectionState true and an empty list.
        /// </summary>
        public static FirebaseValue<List<FbEventInfo>> GetMyEvents()
        {
            try
            {
                FirebaseUser user = FirebaseAuth.Instance?.CurrentUser;

                // Throwing sends a missing user to the catch, which returns ConnectionState false.
                if (user == null)
                    throw new Exception("No have firebase user");

                DatabaseReference fb = FirebaseDatabase.Instance.Reference;
                DatabaseReference reference = fb.Child($"Users/{user.Uid}/MyEvents");

                FirebaseValueListener valueListener = new FirebaseValueListener(useWaiter: true);
                reference.AddListenerForSingleValueEvent(valueListener);

                var snapshot = valueListener?.WaitForValue();
                List<FbEventInfo> listEvents = new List<FbEventInfo>();
                bool complete = snapshot != null;

                if (snapshot?.Value != null)
                {
                    var jsonSerialize = new Gson().ToJson(snapshot?.Value);
                    // Only the top-level keys are used and their values are ignored. For example,
                    // {"abc":true,"def":true} yields the keys abc and def.
                    var eventsName = JObject.Parse(jsonSerialize).Properties().Select(p => p.Name).ToList();
                    var waiter = new Waiter<bool>();
                    int counter = 0;
                    // One listener serves all Info reads. Every answer increments counter, even
                    // one that deserializes to null and so is left out of the list. With two keys,
                    // the second callback sets counter to 2, which releases the wait.
                    FirebaseValueListener valueListenerEvInfo = new FirebaseValueListener((p) =>
                    {
                        var jsonSerializePart = new Gson().ToJson(p?.Value);
                        var evInfo = jsonSerializePart.JsonDeserialize<FbEventInfo>();

                        if (evInfo != null)
                            listEvents.Add(evInfo);

                        counter++;

                        if (counter == eventsName.Count)
                            waiter.Set(true);

                    });

                    // A single-value registration fires once, so each key produces one callback.
                    eventsName.ForEach(p =>
                    {
                        fb.Child($"Events/{p}/Info").AddListenerForSingleValueEvent(valueListenerEvInfo);
                    });

                    // A timeout leaves counter below the key count, so complete becomes false and
                    // Value is returned as null.
                    waiter.Wait(10000);
                    complete = counter == eventsName.Count;
                    valueListenerEvInfo.Dispose();

                }

                //close all
                reference.RemoveEventListener(valueListener);
                valueListener.Dispose();
                reference.Dispose();

                return new FirebaseValue<List<FbEventInfo>> { ConnectionState = complete, Value = complete ? listEvents : null };

            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, $"FirebaseValueListener => GetMyEvents");
                return new FirebaseValue<List<FbEventInfo>> { ConnectionState = false, Value = null };
            }
        }

        /// <summary>
        /// Same two-stage read as GetMyEvents, but the keys come from the user's
        /// EventsAsParticipant node.
        /// </summary>
        public static FirebaseValue<List<FbEventInfo>> GetEventsAsParticipant()
        {
            try
            {
                FirebaseUser user = FirebaseAuth.Instance?.CurrentUser;

                if (user == null)
                    throw new Exception("No have firebase user");

                DatabaseReference fb = FirebaseDatabase.Instance.Reference;
                DatabaseReference reference = fb.Child($"Users/{user.Uid}/EventsAsParticipant");

                FirebaseValueListener valueListener = new FirebaseValueListener(useWaiter: true);
                reference.AddListenerForSingleValueEvent(valueListener);

                var snapshot = valueListener?.WaitForValue();
                List<FbEventInfo> listEvents = new List<FbEventInfo>();
                bool complete = snapshot != null;

                if (snapshot?.Value != null)
                {
                    var jsonSerialize = new Gson().ToJson(snapshot?.Value);
                    var eventsName = JObject.Parse(jsonSerialize).Properties().Select(p => p.Name).ToList();
                    var waiter = new Waiter<bool>();
                    int counter = 0;
                    FirebaseValueListener valueListenerEvInfo = new FirebaseValueListener((p) =>
                    {
                        var jsonSerializePart = new Gson().ToJson(p?.Value);
                        var evInfo = jsonSerializePart.JsonDeserialize<FbEventInfo>();

                        if (evInfo != null)
                            listEvents.Add(evInfo);

                        counter++;

                        if (counter == eventsName.Count)
                            waiter.Set(true);

                    });

                    eventsName.ForEach(p =>
                    {
                        fb.Child($"Events/{p}/Info").AddListenerForSingleValueEvent(valueListenerEvInfo);
                    });

                    waiter.Wait(10000);
                    complete = counter == eventsName.Count;
                    valueListenerEvInfo.Dispose();

                }

                //close all
                reference.RemoveEventListener(valueListener);
                valueListener.Dispose();
                reference.Dispose();

                return new FirebaseValue<List<FbEventInfo>> { ConnectionState = complete, Value = complete ? listEvents : null };

            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, $"FirebaseValueListener => GetEventsAsParticipant");
                return new FirebaseValue<List<FbEventInfo>> { ConnectionState = false, Value = null };
            }
        }

        public static FirebaseValue<bool> SetUserAsEventParticipant(string code)
        {
            try
            {
                FirebaseUser user = FirebaseAuth.Instance?.CurrentUser;

                if (user == null)
                    throw new Exception("No have firebase user");

                // UpdateChildren merges, so this adds the key code with value true next to any
                // existing keys without removing them.
                var dic = new Dictionary<string, object>
                {
                    { code, true }
                };

                var setResult = FirebaseBaseMethods.Update($"Users/{user.Uid}/EventsAsParticipant", dic);

                // ConnectionState is true whenever nothing throws; Value reports whether the
                // update was confirmed.
                return new FirebaseValue<bool> { ConnectionState = true, Value = setResult };

            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, $"FirebaseValueListener => SetUserAsEventParticipant");
                return new FirebaseValue<bool> { ConnectionState = false, Value = false };
            }
        }

        /// <summary>
        /// No signed-in user counts as a successful answer of false. With a user, the whole
        /// Users/{uid} node is read as JSON and its CanCreateEvents field is converted to bool. A
        /// missing node or field throws and ends in the catch with ConnectionState false.
        /// </summary>
        public static FirebaseValue<bool> UserCanCreateEvents()
        {
            try
            {
                FirebaseUser user = FirebaseAuth.Instance?.CurrentUser;

                if (user == null)
                    return new FirebaseValue<bool> { ConnectionState = true, Value = false };

                var snapshot = FirebaseBaseMethods.GetValueJson($"Users/{user.Uid}")?.Value;

                bool result = JObject.Parse(snapshot)["CanCreateEvents"].ToObject<bool>();

                return new FirebaseValue<bool> { ConnectionState = true, Value = result };

            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, $"FirebaseValueListener => UserCanCreateEvents");
                return new FirebaseValue<bool> { ConnectionState = false, Value = false };
            }
        }

        /// <summary>
        /// Appends a rating under Rates/{uidEvent} with a generated key. Without a signed-in user,
        /// UidPlayer is "generic". Date is the device's local time, day first. Value is true only
        /// if Add returned a key.
        /// </summary>
        public static FirebaseValue<bool> RateEvent(string uidEvent, string comment, int rate)
        {
            try
            {
                FirebaseUser user = FirebaseAuth.Instance?.CurrentUser;

                var uidPlayer = user?.Uid ?? "generic";

                HashMap mapComment = new HashMap();

                mapComment.Put("Comment", comment);
                mapComment.Put("Rate", rate);
                mapComment.Put("UidPlayer", uidPlayer);
                mapComment.Put("Date", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));

                var setResult = FirebaseBaseMethods.Add($"Rates/{uidEvent}", mapComment);

                return new FirebaseValue<bool> { ConnectionState = true, Value = setResult != null };

            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, $"FirebaseValueListener => SetUserAsEventParticipant");
                return new FirebaseValue<bool> { ConnectionState = false, Value = false };
            }
        }

        /// <summary>
        /// This is a substring test on the JSON text, so any State value containing play counts. A
        /// missing node, a timeout or an error gives false.
        /// </summary>
        public static bool EventExist(string uid)
        {
            try
            {
                var v = FirebaseBaseMethods.GetValueJson($"Events/{uid}/State", 3000);

                return v?.Value?.Contains("play") ?? false;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, $"FirebaseValueListener => EventExist");
                return false;
            }
        }

        
    }
}
