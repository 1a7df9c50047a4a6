// Stand-in for Google Play services tasks (Android.Gms.Tasks): work done on a thread of its own that calls its listeners when done.
using System;
using System.Collections.Generic;

namespace Android.Gms.Tasks
{
    public interface IOnSuccessListener { void OnSuccess(Java.Lang.Object result); }
    public interface IOnFailureListener { void OnFailure(Java.Lang.Exception e); }
    public interface IOnCompleteListener { void OnComplete(Task task); }

    public class Task : Java.Lang.Object
    {
        private readonly List<Action> _pending = new List<Action>();
        public bool IsComplete { get; private set; }
        public Java.Lang.Object Result { get; private set; }
        public Java.Lang.Exception Exception { get; private set; }

        // Runs the work; a thrown exception fails the task. Listeners then run on the same thread.
        internal static Task Run(Func<Java.Lang.Object> work)
        {
            var t = new Task();
            System.Threading.Tasks.Task.Run(() =>
            {
                try { t.Result = work(); }
                catch (Java.Lang.Exception e) { t.Exception = e; }
                catch (System.Exception e) { t.Exception = new Java.Lang.Exception(e.Message, e); }
                Action[] calls;
                lock (t._pending)
                {
                    t.IsComplete = true;
                    calls = t._pending.ToArray();
                }
                foreach (var c in calls) Call(c);
            });
            return t;
        }

        private static void Call(Action c)
        {
            try { c(); }
            catch (System.Exception e) { Console.Error.WriteLine("Task listener failed: " + e); }
        }

        // A listener added after completion is called at once, on a thread of its own.
        private Task Add(Action call)
        {
            lock (_pending)
                if (!IsComplete)
                {
                    _pending.Add(call);
                    return this;
                }
            System.Threading.Tasks.Task.Run(() => Call(call));
            return this;
        }

        public Task AddOnSuccessListener(IOnSuccessListener listener) => Add(() => { if (Exception == null) listener.OnSuccess(Result); });
        public Task AddOnFailureListener(IOnFailureListener listener) => Add(() => { if (Exception != null) listener.OnFailure(Exception); });
        public Task AddOnCompleteListener(IOnCompleteListener listener) => Add(() => listener.OnComplete(this));
    }
}
