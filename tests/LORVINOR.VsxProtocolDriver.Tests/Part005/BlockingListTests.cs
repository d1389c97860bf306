/*
 * Checks two behaviours of BlockingList<T>: the error id GetElement returns when the timeout is
 * invalid or the list is disposed, and what Reset does to queued items and counters. Each test
 * builds its own small list of disposable items, so nothing is shared between tests.
 */
using System;
using LORVINOR.VsxProtocolDriver.Communication.Vsx;
using LORVINOR.VsxProtocolDriver.Types;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part005
{
    /// <summary>
    /// BlockingList, the frame and log queue: the error ids of the wait, and a reset with other
    /// settings (full queues, timeout and cancel on a device's frames: Device/Streaming/StreamingTests).
    /// </summary>
    public class BlockingListTests
    {
        /// <summary>
        /// Records whether Dispose was called, so a test can see which queued items the list
        /// released.
        /// </summary>
        private sealed class Item : IDisposable
        {
            public Item(int n) { N = n; }
            public int N { get; }
            public bool Disposed { get; private set; }
            public void Dispose() { Disposed = true; }
        }

        [Fact]
        public void InvalidTimeoutAndDisposedList_GiveTheirErrorIds()
        {
            var list = new BlockingList<Item>(1, Strategy.Buffer);
            // A timeout of -2 is expected to return WaitTimedOut straight away, with no element.
            Assert.Equal(ErrorId.WaitTimedOut, list.GetElement(-2).errorId);

            list.Enqueue(new Item(1));
            list.Dispose();
            // The item enqueued before Dispose is not handed out; the call reports ConnectionError
            // instead.
            Assert.Equal(ErrorId.ConnectionError, list.GetElement(10).errorId);
        }

        [Fact]
        public void Reset_WithOtherSettings_DisposesQueuedItemsAndClearsMissingFrames()
        {
            var list = new BlockingList<Item>(1, Strategy.Buffer);
            var second = new Item(2);
            list.Enqueue(new Item(1));
            list.Enqueue(second);
            // With capacity 1 and Strategy.Buffer, the second enqueue overflows the list, and the
            // test expects MissingFrames to count it as 1.
            Assert.Equal(1, list.MissingFrames);

            list.Reset(3, Strategy.Drop);

            Assert.Equal(0, list.Count);
            Assert.Equal(3, list.Capacity);
            Assert.Equal(0, list.MissingFrames);
            // The test expects Reset to dispose second, the item it enqueued last.
            Assert.True(second.Disposed);
        }
    }
}
