/*
 * A thread-safe FIFO queue: producers call Enqueue, and consumers block in Dequeue until an
 * element arrives or the list is disposed. An optional size limit with a Strategy decides, when
 * the list is full, whether the oldest element or the new one is dropped. Every access to the
 * inner queue locks the instance, and an AutoResetEvent wakes one waiting reader at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace LORVINOR.Foundation.Communication.Vsx
{
    public enum Strategy
    {
        DROP_OLDEST,
        DROP_WRITE
    };

    public class BlockingList<T> : IDisposable
    {
        /// <summary>
        /// A maxSize of zero or less means no limit, and the strategy is then never consulted.
        /// </summary>
        public BlockingList(int maxSize, Strategy strategy)
        {
            this.maxSize = maxSize;
            this.strategy = strategy;
            this.readerEvent = new AutoResetEvent(false);
        }

        public BlockingList()
        {
            this.maxSize = 0;
            this.readerEvent = new AutoResetEvent(false);
        }

        public void Enqueue(T element)
        {
            if (disposed == true)
                return;
            lock (this)
            {
                if (disposed == true)
                    return;
                // With DROP_WRITE the new element is discarded once full, so the list stays
                // within maxSize.
                if (maxSize <= 0 || this.list.Count < maxSize)
                {
                    this.list.Enqueue(element);
                    // The event is signaled only when the list goes from empty to one element;
                    // Dequeue re-signals while elements remain.
                    if (this.list.Count == 1)
                    {
                        this.readerEvent.Set();
                    }
                }
                else if (this.strategy == Strategy.DROP_OLDEST) // max size exceeded
                {
                    // Example with maxSize 1: the list holds A, and Enqueue(B) removes A and adds
                    // B, so only B is left.
                    this.list.Dequeue();
                    this.list.Enqueue(element);
                }
            }
        }

        /// <summary>
        /// Returns default(T) once the list is disposed. Null elements taken from the queue are
        /// dropped and the wait continues.
        /// </summary>
        public T Dequeue()
        {
            if (disposed == true)
                return default(T);
            T elem = default(T);
            bool found = false;
            while (!found && !disposed)
            {
                lock (this)
                {
                    if (this.list.Count > 0)
                    {
                        elem = this.list.Dequeue();
                        found = elem != null;
                    }
                    // The AutoResetEvent released only one waiter, so it is set again for the
                    // elements left behind.
                    if (this.list.Count > 0)
                    {
                        this.readerEvent.Set();
                    }
                }
                if (!found)
                {
                    try
                    {
                        // The one-second timeout makes the loop re-check disposed. After Dispose
                        // has disposed the event, WaitOne throws and the loop ends, returning
                        // default.
                        this.readerEvent.WaitOne(1000);
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                }
            }
            return elem;
        }

        public void Clear()
        {
            if (disposed == true)
                return;
            lock (this)
            {
                this.list.Clear();
            }
        }

        private Queue<T> list = new Queue<T>();
        private AutoResetEvent readerEvent;
        private Strategy strategy;
        private int maxSize;

        #region Dispose Pattern Implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // The lock makes a concurrent Enqueue or Clear finish first and then see disposed; a
            // second call returns at once.
            lock (this)
            {
                if (disposed == true)
                    return;
                if (disposing)
                {
                    // Free any other managed objects here.
                    if (readerEvent != null)
                    {
                        readerEvent.Dispose();
                    }
                }
                // Free any unmanaged objects here.
                list.Clear();
                disposed = true;
            }
        }

        private bool disposed = false;

        #endregion Dispose Pattern Implementation
    }
}
