// Stand-in for Cordova's JavaScript side (cordova.exec and the page's callbacks): the host example and the tests act as the page through it.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Org.Apache.Cordova
{
    public static class CordovaHost
    {
        private static readonly List<string> Pending = new List<string>();
        private static Task _bridge = Task.CompletedTask;
        private static int _nextId;

        internal static ICordovaWebView WebView;

        // Every page-bound line: "callback <id> success|error|noresult[-keep] [payload]", "js <text>", "load <url>".
        public static event Action<string> Line;

        // What the page's exec(service, action, args) does: the plugin's Execute runs on the bridge thread, one call after another.
        // Arguments that are not a JSON array are passed as its one element.
        public static string Exec(string service, string action, string jsonArgs)
        {
            if (jsonArgs == null || !jsonArgs.TrimStart().StartsWith("[")) jsonArgs = "[" + jsonArgs + "]";
            string id = service + Interlocked.Increment(ref _nextId);
            lock (Pending)
                _bridge = _bridge.ContinueWith(_ =>
                {
                    var wv = WebView;
                    if (wv != null) wv.PluginManager.Exec(service, action, id, jsonArgs);
                    else Emit($"callback {id} error No web view");
                });
            return id;
        }

        internal static void Emit(string line)
        {
            lock (Pending)
            {
                Pending.Add(line);
                Monitor.PulseAll(Pending);
            }
            Line?.Invoke(line);
        }

        // Takes the oldest line not taken yet that matches, waiting for one up to the timeout (null then).
        public static string WaitLine(Func<string, bool> match, int timeoutMs = 10000)
        {
            long end = Environment.TickCount64 + timeoutMs;
            lock (Pending)
                while (true)
                {
                    int i = Pending.FindIndex(l => match(l));
                    if (i >= 0)
                    {
                        string l = Pending[i];
                        Pending.RemoveAt(i);
                        return l;
                    }
                    long left = end - Environment.TickCount64;
                    if (left <= 0) return null;
                    Monitor.Wait(Pending, (int)left);
                }
        }

        // The callback line of an Exec's id.
        public static string WaitCallback(string callbackId, int timeoutMs = 10000)
            => WaitLine(l => l.StartsWith("callback " + callbackId + " "), timeoutMs);

        // Forgets the lines not taken and the web view (for a fresh launch).
        public static void Reset()
        {
            lock (Pending) Pending.Clear();
            WebView = null;
        }
    }
}
