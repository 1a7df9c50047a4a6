/*
 * Holds packets in a Queue behind one ReaderWriterLockSlim and reads a 32-bit timestamp from bytes
 * 4..7 of each one on Enqueue. Dequeue and TryDequeue remember the last timestamp they handed out.
 * When the packet at the head is not exactly one step after it, they re-sort the queue by
 * timestamp and return the lowest one instead. Count takes the read lock and every other member
 * takes the write lock, so Enqueue and the dequeue methods never interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Garvoto.Commons.Audio
{
    /// <summary>
    /// Thread-safe queue of packets that hands them out
    /// in timestamp order.
    /// </summary>
    /// <typeparam name="T">Any object type</typeparam>
    public class ConcurrentList<T> : IDisposable
    {
        /// <summary>
        /// Replaced by a sorted copy whenever a dequeue finds a gap, so the arrival order is not
        /// kept after that.
        /// </summary>
        private Queue<Packet> _arr;
        /// <summary>
        /// Timestamp of the last packet handed out by either dequeue method. Zero means none yet,
        /// which makes the next dequeue accept whatever is at the head.
        /// </summary>
        private long _lastTs;
        /// <summary>
        /// Recursion is allowed, so a thread that already holds the lock may enter it again.
        /// </summary>
        private ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        public int Count
        {
            get
            {
                _lock.EnterReadLock();
                try
                {
                    return _arr.Count;
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }
        }

        public ConcurrentList()
        {
            _arr = new Queue<Packet>();
        }

        public void Enqueue(byte[] data)
        {
            _lock.EnterWriteLock();
            try
            {

                // Packets shorter than the 12-byte header are dropped silently.
                if (data == null || data.Length < 12)
                    return;

                var ts = getTp(data);
                var source = getSource(data);
                // A zero in bytes 8..11 marks the packet as muted.
                var isMuted = source == 0;
                // Stores the caller's array itself, so any later change to it shows up when it is
                // dequeued.
                _arr.Enqueue(new Packet { Bytes = data, TimeStamp = ts, IsMuted = isMuted });
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Big-endian 32-bit read of bytes 4..7.
        /// </summary>
        private long getTp(byte[] buff) => (uint)(buff[4] << 24 | buff[5] << 16 | buff[6] << 8 | buff[7]);
        /// <summary>
        /// Signed read of bytes 8..11, so a set top bit in byte 8 gives a negative value; only an
        /// all-zero field counts as muted.
        /// </summary>
        private long getSource(byte[] buff) => buff[8] << 24 | buff[9] << 16 | buff[10] << 8 | buff[11];

        public bool IsEmpty
        {
            get
            {
                // Takes the write lock even though it only reads.
                _lock.EnterWriteLock();
                try
                {
                    return !_arr.Any();
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        public byte[] Dequeue()
        {
            _lock.EnterWriteLock();
            try
            {
                if (!_arr.Any())
                    return null;

                var item = _arr.Dequeue();

                // FIFO, continue
                if (_lastTs == 0 || item.TimeStamp == _lastTs + 100)
                {
                    _lastTs = item.TimeStamp;
                    return item.Bytes;
                }

                // Example with the fixed step of 100: the last timestamp is 1000 and the queue is
                // [1200, 1100]. 1200 is not 1100, so it goes back in, the queue is sorted to
                // [1100, 1200], and 1100 is returned and becomes the last timestamp.
                _arr.Enqueue(item);
                _arr = new Queue<Packet>(_arr.OrderBy(p => p.TimeStamp));
                item = _arr.Dequeue();
                _lastTs = item.TimeStamp;
                return item.Bytes;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// ts is the expected step between consecutive timestamps, and zero turns the check off for
        /// plain FIFO. A muted packet returns 3 on both paths, so the caller cannot tell whether it
        /// came out reordered.
        /// </summary>
        public int TryDequeue(out byte[] data, int ts)
        {
            _lock.EnterWriteLock();
            try
            {
                if (!_arr.Any())
                {
                    data = null;
                    return -1;
                }

                var item = _arr.Dequeue();

                // FIFO, continue
                if (ts == 0 || _lastTs == 0 || item.TimeStamp == _lastTs + ts)
                {
                    _lastTs = item.TimeStamp;
                    data = item.Bytes;
                    return item.IsMuted ? 3 : 1;
                }

                // After re-sorting, a late packet older than the last one can still come out next,
                // since the lowest timestamp wins.
                _arr.Enqueue(item);
                _arr = new Queue<Packet>(_arr.OrderBy(p => p.TimeStamp));
                item = _arr.Dequeue();
                _lastTs = item.TimeStamp;
                data = item.Bytes;
                return item.IsMuted ? 3 : 2;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Empties the queue but leaves _lastTs, so the next dequeue still compares against the
        /// timestamp handed out before.
        /// </summary>
        public void Clear()
        {
            _lock.EnterWriteLock();
            try
            {
                _arr.Clear();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Once the lock is disposed, any further call on this object throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            Clear();
            _lock.Dispose();
        }
    }
}
