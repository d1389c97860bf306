using System;
using System.Threading;
using LORVINOR.VsxProtocolDriver.Communication.Vsx;
using LORVINOR.VsxProtocolDriver.Types;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part005
{
    /// <summary>
    /// BlockingList, the frame and log queue: a full queue under each strategy, waiting with a
    /// timeout, cancelling, and the error ids of the wait.
    /// </summary>
    public class BlockingListTests
    {
        private sealed class Item : IDisposable
        {
            public Item(int n) { N = n; }
            public int N { get; }
            public bool Disposed { get; private set; }
            public void Dispose() { Disposed = true; }
        }

        [Theory]
        [InlineData(Strategy.Buffer, new[] { 2, 3 }, 1, 1)]
        [InlineData(Strategy.Drop, new[] { 1, 2 }, 3, 0)]
        [InlineData(Strategy.DropLatestValue, new[] { 1, 2 }, 3, 0)]
        [InlineData(Strategy.Ignore, new[] { 1, 2 }, 3, 0)]
        public void FullQueue_KeepsAndDisposesByStrategy(Strategy strategy, int[] kept, int disposed, int missing)
        {
            var list = new BlockingList<Item>(2, strategy);
            var items = new[] { new Item(1), new Item(2), new Item(3) };
            foreach (var item in items)
            {
                list.Enqueue(item);
            }

            Assert.Equal(2, list.Count);
            Assert.Equal(kept[0], list.GetElementAt(0).N);
            Assert.Equal(kept[1], list.GetElementAt(1).N);
            Assert.True(items[disposed - 1].Disposed);
            Assert.Equal(missing, list.MissingFrames);
            Assert.Equal(strategy, list.CurrentStrategy);

            var (worked, obj, errorId) = list.GetElement(100);
            Assert.True(worked);
            Assert.Equal(kept[0], obj.N);
            Assert.Equal(ErrorId.OK, errorId);
        }

        [Theory]
        [InlineData(Strategy.Buffer)]
        [InlineData(Strategy.Drop)]
        [InlineData(Strategy.Ignore)]
        public void EmptyQueue_WaitEndsWithTimeout(Strategy strategy)
        {
            var list = new BlockingList<Item>(1, strategy);

            var (worked, obj, errorId) = list.GetElement(50);

            Assert.False(worked);
            Assert.Null(obj);
            Assert.Equal(ErrorId.Timeout, errorId);
        }

        [Fact]
        public void CancelledWait_EndsWithWaitCancelled()
        {
            var list = new BlockingList<Item>(1, Strategy.Buffer);
            using var cts = new CancellationTokenSource(50);

            var (worked, _, errorId) = list.GetElement(10000, cts);

            Assert.False(worked);
            Assert.Equal(ErrorId.WaitCancelled, errorId);
        }

        [Fact]
        public void InvalidTimeoutAndDisposedList_GiveTheirErrorIds()
        {
            var list = new BlockingList<Item>(1, Strategy.Buffer);
            Assert.Equal(ErrorId.WaitTimedOut, list.GetElement(-2).errorId);

            list.Enqueue(new Item(1));
            list.Dispose();
            Assert.Equal(ErrorId.ConnectionError, list.GetElement(10).errorId);
        }

        [Fact]
        public void Reset_WithOtherSettings_DisposesQueuedItemsAndClearsMissingFrames()
        {
            var list = new BlockingList<Item>(1, Strategy.Buffer);
            var second = new Item(2);
            list.Enqueue(new Item(1));
            list.Enqueue(second);
            Assert.Equal(1, list.MissingFrames);

            list.Reset(3, Strategy.Drop);

            Assert.Equal(0, list.Count);
            Assert.Equal(3, list.Capacity);
            Assert.Equal(0, list.MissingFrames);
            Assert.True(second.Disposed);
        }
    }
}
