/*
 * Lets one thread block, with a timeout, until another hands it a value. Wait clears old data,
 * resets the event and marks itself waiting. Set then delivers data only while waiting, wakes the
 * waiter once, and returns false otherwise.
 */
using System;
using System.Threading;

namespace Garvoto.Commons
{
    [Serializable]
    public class Waiter<T>:IDisposable
    {
        private readonly AutoResetEvent _autoResetEvent;
        private T _data = default(T);
        private bool _waiting = false;
        public long Identifier { get; private set; }

        public Waiter()
        {
            _autoResetEvent = new AutoResetEvent(false);
            _data = default(T);
        }

        public T Wait(int timeout = 5000, long identifier = 0)
        {
            Identifier = identifier;
            _data = default(T);
            _autoResetEvent.Reset();
            _waiting = true;
            // Returns default on timeout or when the delivered value is null; for a value type T
            // the null check always passes.
            if (_autoResetEvent.WaitOne(timeout) && _data != null)
            {
                return _data;
            }
            return default(T);
        }

        public bool Set(T data)
        {
            // Rejects a Set before any Wait or after an earlier Set. A timeout leaves _waiting
            // true, so a late Set still succeeds, and the next Wait then clears that value.
            if (!_waiting)
            {
                return false;
            }
            _waiting = false;
            _data = data;
            _autoResetEvent.Set();
            return true;
        }

        public void Dispose()
        {
            _autoResetEvent?.Dispose();
            _data = default(T);
        }
    }
}
