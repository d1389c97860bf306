/*
 * Passes bytes from a writing thread to a reading thread through one queue that also serves as the
 * monitor for every read, write and Close. Write enqueues and pulses, Read waits while the queue
 * is empty and the stream is open, and Close sets the flag and pulses so no reader stays blocked.
 * Length, Position, Seek and SetLength throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace LORVINOR.VsxProtocolDriver.DorbeVex
{
    /// <summary>
    /// A pipe between two threads: Write appends, Read waits until bytes are there. After Close,
    /// Read and Write throw ObjectDisposedException, which also wakes a waiting reader.
    /// </summary>
    public class BlockingStream : Stream
    {
        /// <summary>
        /// The byte store and the lock object at once, so Read, Write and Close all serialize on
        /// it.
        /// </summary>
        private readonly Queue<byte> mBuffer = new Queue<byte>();
        private bool mClosed = false;

        public BlockingStream()
        {
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (mBuffer)
            {
                // A loop, not a single check: after PulseAll several readers wake, and one may
                // empty the queue before another gets the lock. Monitor.Wait gives up the lock
                // while it waits.
                while (mBuffer.Count == 0 && !mClosed)
                {
                    Monitor.Wait(mBuffer);
                }
                // Checked after the wait, so once closed, bytes still queued are no longer
                // returned.
                if (mClosed)
                {
                    throw new ObjectDisposedException(nameof(BlockingStream));
                }
                int read = 0;
                // Returns what is queued, up to count, without waiting for more: after a Write of
                // 5 bytes, Read with count 3 gets 3 and the next Read gets the other 2 at once.
                while (read < count && mBuffer.Count > 0)
                {
                    buffer[offset + read] = mBuffer.Dequeue();
                    read++;
                }
                return read;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (mBuffer)
            {
                if (mClosed)
                {
                    throw new ObjectDisposedException(nameof(BlockingStream));
                }
                for (int i = 0; i < count; i++)
                {
                    mBuffer.Enqueue(buffer[offset + i]);
                }
                // Wakes every waiting reader; each one rechecks the queue under the lock.
                Monitor.PulseAll(mBuffer);
            }
        }

        public override void Close()
        {
            lock (mBuffer)
            {
                mClosed = true;
                Monitor.PulseAll(mBuffer);
            }
            base.Close();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
