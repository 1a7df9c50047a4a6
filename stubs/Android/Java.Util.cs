// Stand-in for the Android platform (Mono.Android): Java.Util collections, enumerations, UUID, executors.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Java.Lang;

namespace Java.Util
{
    public class HashMap : Java.Lang.Object, IEnumerable<KeyValuePair<Java.Lang.Object, Java.Lang.Object>>
    {
        private readonly Dictionary<Java.Lang.Object, Java.Lang.Object> _map = new Dictionary<Java.Lang.Object, Java.Lang.Object>();
        public Java.Lang.Object Put(Java.Lang.Object key, Java.Lang.Object value)
        {
            // A null key throws ArgumentNullException here, where Java's HashMap accepts one.
            _map.TryGetValue(key, out var old);
            _map[key] = value;
            return old;
        }
        public IEnumerator<KeyValuePair<Java.Lang.Object, Java.Lang.Object>> GetEnumerator() => _map.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ArrayList : Java.Lang.Object, IEnumerable<Java.Lang.Object>
    {
        private readonly List<Java.Lang.Object> _list = new List<Java.Lang.Object>();
        public bool Add(Java.Lang.Object item) { _list.Add(item); return true; }
        public IEnumerator<Java.Lang.Object> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IEnumeration : Android.Runtime.IJavaObject
    {
        bool HasMoreElements { get; }
        Java.Lang.Object NextElement();
    }

    internal sealed class Enumeration : Java.Lang.Object, IEnumeration
    {
        private readonly IEnumerator<Java.Lang.Object> _e;
        private bool _has;
        public Enumeration(IEnumerable<Java.Lang.Object> items) { _e = items.GetEnumerator(); _has = _e.MoveNext(); }
        public bool HasMoreElements => _has;
        public Java.Lang.Object NextElement()
        {
            if (!_has) throw new NoSuchElementException();
            var v = _e.Current;
            _has = _e.MoveNext();
            return v;
        }
    }

    public class NoSuchElementException : RuntimeException { }

    public sealed class UUID : Java.Lang.Object
    {
        private readonly Guid _g;
        private UUID(Guid g) { _g = g; }
        public static UUID RandomUUID() => new UUID(Guid.NewGuid());
        public override string ToString() => _g.ToString();
    }
}

namespace Java.Util.Concurrent
{
    public interface IExecutor : Android.Runtime.IJavaObject
    {
        void Execute(IRunnable command);
    }

    public interface IExecutorService : IExecutor { }

    public static class Executors
    {
        public static IExecutorService NewCachedThreadPool() => new Pool();

        private sealed class Pool : Java.Lang.Object, IExecutorService
        {
            public void Execute(IRunnable command) => Task.Run(command.Run);
        }
    }
}

namespace Java.Util
{
    public class BitSet : Java.Lang.Object
    {
        private readonly HashSet<int> _bits = new HashSet<int>();
        /// <summary>
        /// A negative index is stored here, where Java throws IndexOutOfBoundsException.
        /// </summary>
        public void Set(int bitIndex, bool value) { if (value) _bits.Add(bitIndex); else _bits.Remove(bitIndex); }
    }
}
