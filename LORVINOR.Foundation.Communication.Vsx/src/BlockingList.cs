using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace LORVINOR.Foundation.Communication.Vsx
{
    /// <summary>
    /// Custom implementation of blocking list
    /// </summary>
    /// <typeparam name="T">Type of element</typeparam>
    public class BlockingList<T> : IDisposable
    {
        /// <summary>
        /// Null after Dispose; every member except GetElement and GetElementAt treats that as empty
        /// and completed rather than throwing.
        /// </summary>
        private BlockingCollection<T> _blockingCollection;

        /// <summary>
        /// Maximum capacity of blocking list
        /// </summary>
        public int Capacity
        {
            get
            {
                return _blockingCollection?.BoundedCapacity ?? 0;
            }
        }

        /// <summary>
        /// Current count of total elements in blocking list
        /// </summary>
        public int Count
        {
            get
            {
                return _blockingCollection?.Count ?? 0;
            }
        }

        /// <summary>
        /// Strategy used while adding elements to blocking list when it's capacity is reached.
        /// </summary>
        public Strategy CurrentStrategy { get; private set; }

        /// <summary>
        /// Total number of elements which are dropped from the list. In other language this can be called number of missing frames.
        /// </summary>
        public int MissingFrames { get; private set; }

        /// <summary>
        /// Flag to signal no further elements are accepted by blocking list.
        /// </summary>
        public bool IsAddingCompleted
        {
            get
            {
                // Reports true once disposed, so a consumer loop stops instead of waiting on a
                // list that no longer exists.
                return _blockingCollection?.IsAddingCompleted ?? true;
            }
        }

        /// <summary>
        /// Constructor of BlockingList
        /// </summary>
        /// <param name="capacity">maximum capacity of blocking list</param>
        /// <param name="strategy">strategy to drop element when capacity is reached</param>
        public BlockingList(int capacity = 1, Strategy strategy = Strategy.DROP_OLDEST)
        {
            Reset(capacity, strategy);
        }

        /// <summary>
        /// Add element to blocking list.
        /// </summary>
        /// <param name="obj">element to be added to blocking list</param>
        public void Enqueue(T obj)
        {
            if(_blockingCollection == null)
            {
                return;
            }
            try
            {
                // Full check is not atomic with Add; if another producer fills the slot between
                // the check and Add, Add blocks until a consumer takes an element.
                if (_blockingCollection.Count == Capacity)
                {
                    switch (CurrentStrategy)
                    {
                        case Strategy.DROP_OLDEST:
                            {
                                // Waits at most 100 ms for the oldest element; if a consumer
                                // empties the list first, nothing is dropped and MissingFrames is
                                // not counted.
                                if (_blockingCollection.TryTake(out T dequedElement, 100))
                                {
                                    (dequedElement as IDisposable)?.Dispose();
                                    MissingFrames++;
                                }
                            }
                            break;
                        // The incoming element is the one discarded, so it is disposed here
                        // because the caller no longer owns it once Enqueue returns.
                        case Strategy.DROP_WRITE:
                            (obj as IDisposable)?.Dispose();
                            return;
                        default:
                            break;
                    }
                }
                // Add throws once adding is completed; the empty catch makes Enqueue after Reset
                // or Dispose a silent no-op.
                _blockingCollection.Add(obj);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Get an element from blocking list waiting for specified time. Optionally it can be cancelled through <paramref name="ct"/>.
        /// </summary>
        /// <param name="timeoutMs">timeout in milliseconds to wait for element</param>
        /// <param name="ct">optional cancellation token to wait for operation to be cancelled</param>
        /// <returns>tuple of flag indicating operation result, element taken from blocking list</returns>
        public (bool,T) GetElement(int timeoutMs, CancellationTokenSource ct = null)
        {
            // Returned as-is on timeout, cancellation or a disposed list, so callers must check
            // the flag before using the element.
            var result = (false, default(T));
            try
            {
                if (ct != null)
                {
                    result = _blockingCollection.TryTake(out var element, timeoutMs, ct.Token) ? (true, element) : (false, default(T));
                }
                else
                {
                    result = _blockingCollection.TryTake(out var element, timeoutMs) ? (true, element) : (false, default(T));
                }
            }
            catch
            {

            }
            return result;
        }

        /// <summary>
        /// Get element at specified position without blocking call for element. This never blocks.
        /// </summary>
        /// <param name="pos">position of element</param>
        /// <returns>element at specifique position in blocking list.</returns>
        public T GetElementAt(int pos)
        {
            // Snapshot copy, so the element may already be taken by the time the caller reads it;
            // out-of-range positions give default(T).
            var arr = _blockingCollection.ToArray();
            return pos >= 0 && pos < arr.Length ? arr[pos] : default(T);
        }

        /// <summary>
        /// This functionality is used to reset all parameters of blocking list
        /// </summary>
        /// <param name="capacity">Maximum capacity of blocking list</param>
        /// <param name="strategy">strategy to drop element when capacity is reached</param>
        public void Reset(int capacity = 1, Strategy strategy = Strategy.DROP_OLDEST)
        {
            // Only rebuilds when capacity or strategy changes; otherwise keeps the collection and
            // MissingFrames and just drains it.
            if (_blockingCollection == null || _blockingCollection.BoundedCapacity != capacity || CurrentStrategy != strategy)
            {
                // Completing adding first stops producers from refilling the list while it is
                // drained and disposed.
                _blockingCollection?.CompleteAdding();
                while (_blockingCollection != null && _blockingCollection.TryTake(out var old))
                {
                    (old as IDisposable)?.Dispose();
                }
                _blockingCollection?.Dispose();
                switch (strategy)
                {
                    case Strategy.DROP_OLDEST:
                        // Both strategies end up FIFO, since BlockingCollection defaults to a
                        // ConcurrentQueue; the order DROP_OLDEST relies on is stated explicitly
                        // here.
                        _blockingCollection = new BlockingCollection<T>(new ConcurrentQueue<T>(), capacity);
                        break;
                    case Strategy.DROP_WRITE:
                        _blockingCollection = new BlockingCollection<T>(capacity);
                        break;
                    // An unknown strategy leaves the old, already disposed collection in place.
                    default:
                        break;
                }
                CurrentStrategy = strategy;
                MissingFrames = 0;
            }
            else
            {
                while (_blockingCollection != null && _blockingCollection.TryTake(out var old))
                {
                    (old as IDisposable)?.Dispose();
                }
            }
        }

        /// <summary>
        /// Disposes out blocking list.
        /// </summary>
        public void Dispose()
        {
            // Drains and disposes every remaining element, so items still queued at Dispose are
            // not handed to any consumer.
            _blockingCollection?.CompleteAdding();
            while (_blockingCollection != null && _blockingCollection.TryTake(out var old))
            {
                (old as IDisposable)?.Dispose();
            }
            _blockingCollection?.Dispose();
            _blockingCollection = null;
            MissingFrames = 0;
        }
    }
}
