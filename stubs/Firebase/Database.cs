// Stand-in for the Firebase Realtime Database (Firebase.Database): a JSON tree in the file named by the setting FirebaseDatabaseFile.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Gms.Tasks;
using Android.Host;
using Java.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase.Database
{
    public interface IValueEventListener
    {
        void OnCancelled(DatabaseError error);
        void OnDataChange(DataSnapshot snapshot);
    }

    /// <summary>
    /// This DatabaseError carries only a message, while Firebase's DatabaseError also has a code
    /// and details.
    /// </summary>
    public class DatabaseError : Java.Lang.Object
    {
        internal DatabaseError(string message) { Message = message; }
        public string Message { get; }
        public override string ToString() => Message;
    }

    public class DatabaseException : FirebaseException
    {
        public DatabaseException(string message) : base(message) { }
    }

    // The data at a location; Value as Java objects: HashMap, ArrayList, Long, Double, String, Boolean (null when none).
    public class DataSnapshot : Java.Lang.Object
    {
        private readonly JToken _data;
        internal DataSnapshot(JToken data) { _data = data; }
        public Java.Lang.Object Value => ToJava(_data);

        private static Java.Lang.Object ToJava(JToken t)
        {
            switch (t)
            {
                // An object always becomes a HashMap here, even when its keys are integers.
                // Firebase returns array-like data with integer keys as a list.
                case JObject o:
                    var map = new HashMap();
                    foreach (var p in o.Properties()) map.Put(p.Name, ToJava(p.Value));
                    return map;
                case JArray a:
                    var list = new ArrayList();
                    foreach (var x in a) list.Add(ToJava(x));
                    return list;
                case JValue { Type: JTokenType.Integer } v: return new Java.Lang.Long((long)v);
                case JValue { Type: JTokenType.Float } v: return new Java.Lang.Double((double)v);
                case JValue { Type: JTokenType.Boolean } v: return (bool)v;
                case JValue { Type: JTokenType.Null or JTokenType.Undefined }: return null;
                case JValue v: return (string)v;
                default: return null;
            }
        }
    }

    public class FirebaseDatabase : Java.Lang.Object
    {
        public static FirebaseDatabase Instance { get; } = new FirebaseDatabase();
        private readonly JsonFile _file = new JsonFile(() => AndroidHost.SettingPath("FirebaseDatabaseFile"));
        private readonly List<(string[] Path, IValueEventListener Listener)> _listeners = new List<(string[], IValueEventListener)>();
        private System.Threading.Tasks.Task _events = System.Threading.Tasks.Task.CompletedTask;

        public DatabaseReference Reference => new DatabaseReference(this, Array.Empty<string>());

        internal static JToken At(JToken node, IEnumerable<string> path)
        {
            foreach (var k in path)
                node = node switch
                {
                    JObject o => o[k],
                    JArray a when int.TryParse(k, out int i) && i >= 0 && i < a.Count => a[i],
                    _ => null
                };
            return node is JValue { Type: JTokenType.Null } ? null : node;
        }

        // The tree with value put at path (null removes it, and parents left empty go too); arrays on the way become keyed objects.
        private static JToken Put(JToken node, string[] path, int i, JToken value)
        {
            if (i == path.Length) return value;
            var o = node as JObject ?? new JObject();
            if (node is JArray a)
                for (int n = 0; n < a.Count; n++) if (a[n].Type != JTokenType.Null) o[n.ToString()] = a[n];
            var child = Put(o[path[i]], path, i + 1, value);
            if (child == null) o.Remove(path[i]); else o[path[i]] = child;
            return o.Count == 0 ? null : o;
        }

        // Listeners are called one after another on the database's own event thread.
        private void Post(Action a) { lock (_listeners) _events = _events.ContinueWith(_ => a()); }

        private void Fire(string[] path, IValueEventListener l, JToken root)
        {
            var data = At(root, path)?.DeepClone();
            // Listener calls are queued on a background chain of tasks. Firebase on Android calls
            // value listeners on the main thread.
            Post(() => l.OnDataChange(new DataSnapshot(data)));
        }

        internal void Listen(string[] path, IValueEventListener l, bool keep)
        {
            lock (_listeners)
            {
                JToken root;
                try { root = _file.Load(); }
                catch (Exception e)
                {
                    Post(() => l.OnCancelled(new DatabaseError(e.Message)));
                    return;
                }
                if (keep) _listeners.Add((path, l));
                Fire(path, l, root);
            }
        }

        internal void Unlisten(string[] path, IValueEventListener l)
        {
            lock (_listeners) _listeners.RemoveAll(x => x.Listener == l && x.Path.SequenceEqual(path));
        }

        // Applies the writes and saves the file at once; listeners whose data changed hear it; the task completes on its own thread.
        internal Task Write(IEnumerable<(string[] Path, JToken Value)> writes)
        {
            Exception error = null;
            lock (_listeners)
                try
                {
                    var root = _file.Load();
                    var before = _listeners.Select(x => At(root, x.Path)?.ToString(Formatting.None)).ToList();
                    foreach (var w in writes) root = Put(root, w.Path, 0, w.Value);
                    _file.Root = root;
                    _file.Save();
                    for (int n = 0; n < _listeners.Count; n++)
                        if (At(root, _listeners[n].Path)?.ToString(Formatting.None) != before[n]) Fire(_listeners[n].Path, _listeners[n].Listener, root);
                }
                catch (Exception e) { error = e; }
            return Task.Run(() => error == null ? (Java.Lang.Object)null : throw new DatabaseException(error.Message));
        }
    }

    public class DatabaseReference : Java.Lang.Object
    {
        private static int _pushes;
        private readonly FirebaseDatabase _db;
        private readonly string[] _path;

        internal DatabaseReference(FirebaseDatabase db, string[] path) { _db = db; _path = path; }

        public string Key => _path.LastOrDefault();
        /// <summary>
        /// The path is split on slashes without checking its characters. Firebase rejects keys
        /// containing '.', '#', '$', '[' or ']'.
        /// </summary>
        public DatabaseReference Child(string path) => new DatabaseReference(_db, _path.Concat(Split(path)).ToArray());
        private static string[] Split(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries);

        // A new child keyed by the time in ticks then a counter: keys are unique and sort by creation.
        public DatabaseReference Push() => Child("k" + DateTime.UtcNow.Ticks.ToString("x16") + System.Threading.Interlocked.Increment(ref _pushes).ToString("x8"));

        public IValueEventListener AddValueEventListener(IValueEventListener listener)
        {
            _db.Listen(_path, listener, true);
            return listener;
        }

        public void AddListenerForSingleValueEvent(IValueEventListener listener) => _db.Listen(_path, listener, false);
        public void RemoveEventListener(IValueEventListener listener) => _db.Unlisten(_path, listener);

        public Task SetValue(Java.Lang.Object value) => _db.Write(new[] { (_path, ToJson(value)) });
        public Task UpdateChildren(IDictionary<string, Java.Lang.Object> update)
            => _db.Write(update.Select(p => (_path.Concat(Split(p.Key)).ToArray(), ToJson(p.Value))).ToList());
        public Task RemoveValue() => SetValue(null);

        private static JToken ToJson(Java.Lang.Object v) => v switch
        {
            null => null,
            HashMap m => new JObject(m.Where(p => p.Value != null).Select(p => new JProperty(p.Key.ToString(), ToJson(p.Value)))),
            ArrayList l => new JArray(l.Select(ToJson)),
            _ => JToken.FromObject(Java.Lang.Object.Unwrap(v))
        };
    }
}
