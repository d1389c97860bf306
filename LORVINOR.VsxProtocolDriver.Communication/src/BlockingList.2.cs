/*
 * Holds a bounded, thread-safe FIFO of items between producers and consumers, with a policy for a
 * full queue: either drop the oldest queued item or discard the incoming one. Enqueue applies that
 * policy. GetElement takes items with a timeout and reports why a take failed, and GetElementAt
 * looks at an item without removing it. Reset and Dispose both drain the queue and dispose any
 * drained item that implements IDisposable. Dispose also clears the collection field, after which
 * every member returns an empty result.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx
{
    public class BlockingList<T> : IDisposable
    {
        /// <summary>
        /// Null only after Dispose; every member checks for that and falls back to an empty result.
        /// </summary>
        private BlockingCollection<T>? _blockingCollection;

        public int Capacity => _blockingCollection?.BoundedCapacity ?? 0;

        public int Count => _blockingCollection?.Count ?? 0;

        public Strategy CurrentStrategy { get; private set; }

        /// <summary>
        /// Counts items dropped by ReplaceOld since the last rebuild in Reset; items rejected by
        /// OmitNew are not counted.
        /// </summary>
        public int MissingFrames { get; private set; }

        /// <summary>
        /// Reads as true after Dispose, as well as once adding has been completed.
        /// </summary>
        public bool IsAddingCompleted => _blockingCollection?.IsAddingCompleted ?? true;
        
        public BlockingList(int capacity = 1, Strategy strategy = Strategy.ReplaceOld)
        {
            Reset(capacity, strategy);
        }

        public void Enqueue(T obj)
        {
            if (_blockingCollection == null)
            {
                return;
            }
            // Any exception, such as Add after CompleteAdding, is swallowed, and the item is then
            // not queued.
            try
            {
                // When full, ReplaceOld waits up to 100 ms to take the oldest item, disposes it
                // and counts it as missing, then adds the new one. If that take fails, Add below
                // may block until a consumer frees a slot. OmitNew disposes the incoming item and
                // returns without queuing it.
                if (_blockingCollection.Count == Capacity)
                {
                    switch (CurrentStrategy)
                    {
                        case Strategy.ReplaceOld:
                            if (_blockingCollection.TryTake(out var oldObject, 100))
                            {
                                if (oldObject is IDisposable old)
                                {
                                    old.Dispose();
                                }
                                MissingFrames++;
                            }
                            break;
                        case Strategy.OmitNew:
                            if (obj is IDisposable disposableNew)
                            {
                                disposableNew.Dispose();
                            }
                            return;
                    }
                }
                _blockingCollection.Add(obj);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Returns (taken, item, error). NoError comes with the item on success. TimeOut means
        /// nothing arrived within timeoutMs, or adding is complete and the queue is empty.
        /// Terminate means ct was cancelled, and Exception means an invalid timeout below -1.
        /// NotSpecified_TakeFail is returned for a disposed list or any other exception.
        /// </summary>
        public (bool, T?, ErrorId) GetElement(int timeoutMs, CancellationTokenSource? ct = null)
        {
            var res = (false, default(T?), ErrorId.NotSpecified_TakeFail);
            if (_blockingCollection == null)
            {
                return res;
            }
            try
            {
                if (ct != null)
                {
                    res = _blockingCollection.TryTake(out var obj, timeoutMs, ct.Token)
                        ? (true, obj, ErrorId.NoError)
                        : (false, default, ErrorId.TimeOut);
                }
                else
                {
                    res = _blockingCollection.TryTake(out var obj, timeoutMs)
                        ? (true, obj, ErrorId.NoError)
                        : (false, default, ErrorId.TimeOut);
                }
            }
            catch (OperationCanceledException)
            {
                return (false, default, ErrorId.Terminate);
            }
            catch (ArgumentOutOfRangeException)
            {
                return (false, default, ErrorId.Exception);
            }
            catch
            {
                // ignored
            }
            return res;
        }

        /// <summary>
        /// Index 0 is the oldest queued item; an out-of-range index or a disposed list yields
        /// default.
        /// </summary>
        public T? GetElementAt(int pos)
        {
            if (_blockingCollection == null)
            {
                return default;
            }

            // ToArray takes a snapshot of the queued items without removing them and returns
            // at once, even while producers may still add.
            var sourceList = _blockingCollection.ToArray();
            if (pos >= 0 && pos < sourceList.Length)
            {
                return sourceList[pos];
            }

            return default;
        }

        /// <summary>
        /// If capacity and strategy already match, it only drains and disposes the queued items,
        /// keeping the same collection and leaving MissingFrames unchanged. Otherwise it completes
        /// adding on the old collection, drains and disposes it, and builds a new one, which also
        /// resets MissingFrames. Capacity must be at least 1, since BlockingCollection rejects
        /// smaller bounds.
        /// </summary>
        public void Reset(int capacity = 1, Strategy strategy = Strategy.ReplaceOld)
        {
            if (_blockingCollection != null && _blockingCollection.BoundedCapacity == capacity &&
                CurrentStrategy == strategy)
            {
                while (_blockingCollection.TryTake(out var taken))
                {
                    var old = taken as IDisposable;
                    old?.Dispose();
                }
                return;
            }
            // Once adding is completed, Add calls from producers still in Enqueue throw inside its
            // try block and do not refill the queue during the drain.
            _blockingCollection?.CompleteAdding();
            while (_blockingCollection != null && _blockingCollection.TryTake(out var taken))
            {
                var old = taken as IDisposable;
                old?.Dispose();
            }
            _blockingCollection?.Dispose();
            switch (strategy)
            {
                case Strategy.ReplaceOld:
                    _blockingCollection = new BlockingCollection<T>(new ConcurrentQueue<T>(), capacity);
                    break;
                case Strategy.OmitNew:
                    _blockingCollection = new BlockingCollection<T>(capacity);
                    break;
            }
            CurrentStrategy = strategy;
            MissingFrames = 0;
        }

        public void Dispose()
        {
            // The field is cleared before draining, so calls arriving meanwhile see null and
            // return at once rather than using the collection being torn down.
            var backup = _blockingCollection;
            _blockingCollection = null;
            backup?.CompleteAdding();
            while (backup != null && backup.TryTake(out var taken))
            {
                var old = taken as IDisposable;
                old?.Dispose();
            }

            backup?.Dispose();
            MissingFrames = 0;
        }
    }
}
