/*
 * Keeps a thread-safe FIFO of items between producers and consumers, optionally bounded, and
 * chooses what to lose when it is full. Under Buffer, Enqueue evicts and disposes the oldest item
 * and counts it in MissingFrames; under Drop, it disposes the new item instead. GetElement waits
 * for the next item and reports the outcome as an ErrorId rather than an exception. Reset rebuilds
 * the collection only when capacity or strategy change. Dispose detaches it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using LORVINOR.VsxProtocolDriver.Types;
using LORVINOR.VsxProtocolDriver.Communication;
using LORVINOR.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx
{
    public class BlockingList<T> : IDisposable
    {
        private BlockingCollection<T> _blockingCollection;

        /// <summary>
        /// Reports 0 after Dispose and -1 for an unbounded queue, taken from BoundedCapacity.
        /// </summary>
        public int Capacity => _blockingCollection?.BoundedCapacity ?? 0;
        public int Count => _blockingCollection?.Count ?? 0;
        public global::LORVINOR.VsxProtocolDriver.Types.Strategy CurrentStrategy { get; private set; }
        /// <summary>
        /// Counts items evicted under Buffer; it is zeroed by Dispose and by a Reset that rebuilds
        /// the queue.
        /// </summary>
        public int MissingFrames { get; private set; }
        public bool IsAddingCompleted => _blockingCollection?.IsAddingCompleted ?? true;

        public BlockingList(int capacity = 1, global::LORVINOR.VsxProtocolDriver.Types.Strategy strategy = global::LORVINOR.VsxProtocolDriver.Types.Strategy.Buffer)
        {
            Reset(capacity, strategy);
        }

        public void Enqueue(T obj)
        {
            if (_blockingCollection == null) return;
            // Exceptions are swallowed, so adding to a completed or disposed queue discards the
            // item without disposing it.
            try
            {
                // Only a bounded queue can match: with capacity 3 and 3 items queued, the strategy
                // runs, while an unbounded queue has Capacity -1.
                if (_blockingCollection.Count == Capacity)
                {
                    switch (CurrentStrategy)
                    {
                        case global::LORVINOR.VsxProtocolDriver.Types.Strategy.Buffer:
                            // If nothing is taken within 100 ms, no frame is counted and the Add
                            // below waits for space.
                            if (_blockingCollection.TryTake(out var oldest, 100)) {
                                (oldest as IDisposable)?.Dispose();
                                MissingFrames++;
                            }
                            break;
                        case global::LORVINOR.VsxProtocolDriver.Types.Strategy.Drop:
                            (obj as IDisposable)?.Dispose();
                            return;
                    }
                }
                _blockingCollection.Add(obj);
            }
            catch { };
        }

        public (bool worked, T obj, global::LORVINOR.VsxProtocolDriver.Types.ErrorId errorId) GetElement(int timeoutMs, CancellationTokenSource ct = null)
        {
            // This stays the result when no collection exists or when an exception occurs that is
            // not mapped below.
            var ret = (false, default(T), global::LORVINOR.VsxProtocolDriver.Types.ErrorId.ConnectionError);
            if (_blockingCollection == null) return ret;
            try
            {
                if (ct != null)
                {
                    // TryTake also returns false at once when adding is completed and the queue is
                    // empty, and that case is reported as Timeout.
                    ret = _blockingCollection.TryTake(out var obj, timeoutMs, ct.Token) ? (true, obj, global::LORVINOR.VsxProtocolDriver.Types.ErrorId.OK) : (false, default, global::LORVINOR.VsxProtocolDriver.Types.ErrorId.Timeout);
                }
                else
                {
                    ret = _blockingCollection.TryTake(out var obj, timeoutMs) ? (true, obj, global::LORVINOR.VsxProtocolDriver.Types.ErrorId.OK) : (false, default, global::LORVINOR.VsxProtocolDriver.Types.ErrorId.Timeout);
                }
            }
            catch (Exception e)
            {
                // A cancelled token gives WaitCancelled, and a negative timeout other than -1
                // makes TryTake throw ArgumentOutOfRangeException, reported as WaitTimedOut.
                return e switch
                {
                    OperationCanceledException => (false, default, global::LORVINOR.VsxProtocolDriver.Types.ErrorId.WaitCancelled),
                    ArgumentOutOfRangeException => (false, default, global::LORVINOR.VsxProtocolDriver.Types.ErrorId.WaitTimedOut),
                    _ => ret,
                };
            }
            return ret;
        }

        public T GetElementAt(int pos)
        {
            if (_blockingCollection == null) return default(T);
            // The snapshot is in queue order, so position 0 is the oldest item, and it can already
            // be stale when returned.
            T[] snapShot = _blockingCollection.ToArray();
            if (pos >= 0 && pos < snapShot.Length)
            {
                return snapShot[pos];
            }

            return default(T);
        }

        public void Reset(int capacity = 1, global::LORVINOR.VsxProtocolDriver.Types.Strategy strategy = global::LORVINOR.VsxProtocolDriver.Types.Strategy.Buffer)
        {
            // With the same settings the queue is kept and only drained, so MissingFrames is not
            // reset. Capacity 0 never matches because an unbounded queue reports -1, so that queue
            // is always rebuilt.
            if (_blockingCollection != null && _blockingCollection.BoundedCapacity == capacity && CurrentStrategy == strategy)
            {
                DisposeQueued(_blockingCollection);
                return;
            }

            // Completing first lets a consumer waiting in TryTake return false instead of waiting
            // on a collection about to be disposed.
            _blockingCollection?.CompleteAdding();
            DisposeQueued(_blockingCollection);

            _blockingCollection?.Dispose();
            switch (strategy)
            {
                case global::LORVINOR.VsxProtocolDriver.Types.Strategy.Buffer:
                    // A capacity below 1 gives an unbounded queue with BoundedCapacity -1, so the
                    // full check in Enqueue never matches.
                    _blockingCollection = capacity > 0 ? new BlockingCollection<T>(new ConcurrentQueue<T>(), capacity) : new BlockingCollection<T>(new ConcurrentQueue<T>());
                    break;
                case global::LORVINOR.VsxProtocolDriver.Types.Strategy.Drop:
                    _blockingCollection = capacity > 0 ? new BlockingCollection<T>(capacity) : new BlockingCollection<T>();
                    break;
                // Any other strategy leaves no collection, so Enqueue ignores items and GetElement
                // returns ConnectionError.
                default:
                    _blockingCollection = null;
                    break;
            }
            CurrentStrategy = strategy;
            MissingFrames = 0;
        }

        /// <summary>
        /// Takes and disposes every queued item. TryTake, not Count and Take, so a consumer taking
        /// the last item meanwhile cannot make the drain block or throw.
        /// </summary>
        private static void DisposeQueued(BlockingCollection<T> collection)
        {
            while (collection != null && collection.TryTake(out var item))
                (item as IDisposable)?.Dispose();
        }

        public void Dispose()
        {
            // Clearing the field first makes concurrent Enqueue and GetElement calls return early
            // instead of using the collection being disposed.
            var local = _blockingCollection;
            _blockingCollection = null;
            local?.CompleteAdding();
            DisposeQueued(local);

            local?.Dispose();
            MissingFrames = 0;
        }
    }
}
