// Stand-in for the Android platform (Mono.Android): Android.OS (UI thread, handlers, messages, bundles, build, process).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Host;

namespace Android.OS
{
    // The one UI thread: a queue of actions ordered by due time, run by one thread.
    public sealed class Looper : Java.Lang.Object
    {
        private static Looper _main;
        private readonly SortedList<(long, long), Action> _queue = new SortedList<(long, long), Action>();
        private readonly Thread _thread;
        private long _seq;
        private bool _busy;

        private Looper()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        public static Looper MainLooper { get { lock (typeof(Looper)) return _main ??= new Looper(); } }
        public static Looper MyLooper() => _main != null && Thread.CurrentThread == _main._thread ? _main : null;

        internal void Post(Action a, long delayMs)
        {
            lock (_queue)
            {
                _queue.Add((System.Environment.TickCount64 + System.Math.Max(0, delayMs), _seq++), a);
                Monitor.PulseAll(_queue);
            }
        }

        internal void Clear() { lock (_queue) _queue.Clear(); }

        // True when no action is running and none is due now.
        internal bool Idle
        {
            get { lock (_queue) return !_busy && (_queue.Count == 0 || _queue.Keys[0].Item1 > System.Environment.TickCount64); }
        }

        private void Loop()
        {
            while (true)
            {
                Action a;
                lock (_queue)
                {
                    _busy = false;
                    Monitor.PulseAll(_queue);
                    while (true)
                    {
                        long now = System.Environment.TickCount64;
                        if (_queue.Count > 0 && _queue.Keys[0].Item1 <= now) break;
                        Monitor.Wait(_queue, _queue.Count == 0 ? 1000 : (int)System.Math.Min(1000, _queue.Keys[0].Item1 - now));
                    }
                    a = _queue.Values[0];
                    _queue.RemoveAt(0);
                    _busy = true;
                }
                try { a(); }
                catch (System.Exception e) { AndroidHost.RaiseUncaught(e); }
            }
        }
    }

    public class Handler : Java.Lang.Object
    {
        private readonly Looper _looper;
        /// <summary>
        /// Unlike Android, where this constructor binds to the calling thread's looper and throws
        /// on a thread without one, this stub always binds to the main looper, whatever thread
        /// calls it.
        /// </summary>
        public Handler() : this(Looper.MainLooper) { }
        /// <summary>
        /// A null looper falls back to the main looper here, while Android's Handler fails on a
        /// null looper.
        /// </summary>
        public Handler(Looper looper) { _looper = looper ?? Looper.MainLooper; }

        public bool Post(Action action) { _looper.Post(action, 0); return true; }
        public bool PostDelayed(Action action, long delayMillis) { _looper.Post(action, delayMillis); return true; }
        public bool SendMessage(Message msg) => Post(() => HandleMessage(msg));
        public virtual void HandleMessage(Message msg) { }
    }

    public sealed class Message : Java.Lang.Object
    {
        private Bundle _data;
        public Bundle Data { get => _data ??= new Bundle(); set => _data = value; }
        public static Message Obtain() => new Message();
    }

    public interface IBinder : Android.Runtime.IJavaObject { }

    public class Binder : Java.Lang.Object, IBinder { }

    public sealed class Messenger : Java.Lang.Object
    {
        private sealed class MessengerBinder : Binder { public Handler Handler; }
        private readonly Handler _handler;
        public Messenger(Handler target) { _handler = target; }
        public Messenger(IBinder target) { _handler = ((MessengerBinder)target).Handler; }
        public IBinder Binder => new MessengerBinder { Handler = _handler };
        public void Send(Message message) => _handler.SendMessage(message);
    }

    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Map = new Dictionary<string, object>();
        public Bundle() { }
        public Bundle(Bundle b) { if (b != null) foreach (var p in b.Map) Map[p.Key] = p.Value; }

        internal T Read<T>(string key, T def) => Map.TryGetValue(key, out var v) && v is T t ? t : def;
        public Java.Lang.Object Get(string key) => Map.TryGetValue(key, out var v) ? Java.Lang.Object.From(v) : null;
        public bool ContainsKey(string key) => Map.ContainsKey(key);
        public ICollection<string> KeySet() => Map.Keys.ToList();
        public string GetString(string key) => Read<string>(key, null);
        public void PutString(string key, string v) => Map[key] = v;
    }

    public enum BuildVersionCodes
    {
        KitkatWatch = 20, O = 26
    }

    // Build info comes from Settings "Device":{"Build":{...}}.
    public static class Build
    {
        internal static string Get(string key) => AndroidHost.Device("Build", key)?.ToString() ?? "";
        public static string CpuAbi => Get("CpuAbi");
        public static string Manufacturer => Get("Manufacturer");
        public static string Model => Get("Model");
        public static string Brand => Get("Brand");
        public static string Device => Get("Device");
        public static string Product => Get("Product");
        public static string Serial => Get("Serial");

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)(int)(AndroidHost.Device("Build", "SdkInt") ?? 0);
            public static string Release => Get("Release");
        }
    }

    public static class Process
    {
        public static int MyPid() => System.Environment.ProcessId;

        // Android nice values: below -8 is the highest, below 0 above normal, above 0 below normal.
        public static void SetThreadPriority(ThreadPriority priority)
            => System.Threading.Thread.CurrentThread.Priority = (int)priority < -8 ? System.Threading.ThreadPriority.Highest
                : priority < 0 ? System.Threading.ThreadPriority.AboveNormal : priority > 0 ? System.Threading.ThreadPriority.BelowNormal : System.Threading.ThreadPriority.Normal;

        // Killing the own process ends the run: the host is told (AndroidHost.ProcessKilled), nothing is killed here.
        public static void KillProcess(int pid)
        {
            if (pid == MyPid()) AndroidHost.RaiseKilled();
        }
    }
}
