/*
 * One-consumer work queue, and the poller that shares its ambient rule.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class PCQueueTests
    {
        [Fact]
        public void OneWorkerTakesItemsInOrderWithTheCreatorsAmbient()
        {
            object ambient = new object();
            // The ambient is set only around the constructor and cleared before any item runs, yet
            // every item below sees it, so the queue captures it when it is created.
            SOLNOTECPolling.ambient = ambient;
            var seen = new List<(int item, object ambient, int thread)>();
            var faults = new List<string>();
            var q = new PCQueue<int>("test");
            SOLNOTECPolling.ambient = null;
            q.onException = (m, ex) => { lock (faults) faults.Add(m); };
            q.onDequeued = i =>
            {
                lock (seen) seen.Add((i, SOLNOTECPolling.ambient, Environment.CurrentManagedThreadId));
                // Item 2 throws; the worker reports it once through onException and goes on to
                // items 3 to 5.
                if (i == 2) throw new InvalidOperationException();
            };
            for (int i = 1; i <= 5; i++) q.Enqueue(i);
            // Waits up to 3 s for all five items to be handled before disposing the queue.
            Assert.True(WorkingFolder.until(() => { lock (seen) return seen.Count == 5; }, 3000));
            q.Dispose();

            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, seen.ConvertAll(s => s.item));
            Assert.All(seen, s => Assert.Same(ambient, s.ambient));
            // All five items ran on the same thread, the queue's one consumer.
            Assert.Single(new HashSet<int>(seen.ConvertAll(s => s.thread)));
            Assert.Single(faults);
        }

        [Fact]
        public void BoundedQueueRefusesWhenFullAndStopDrainsWhatIsQueued()
        {
            var started = new ManualResetEventSlim();
            var gate = new ManualResetEventSlim();
            var seen = new List<int>();
            // The bound of 2 counts only items still waiting: item 1 has been taken by the worker
            // and is blocked on gate, so 2 and 3 fit and 4 is refused.
            var q = new PCQueue<int>("test", ThreadPriority.Normal, 2);
            q.onDequeued = i => { if (i == 1) { started.Set(); gate.Wait(); } lock (seen) seen.Add(i); };
            q.Enqueue(1);
            Assert.True(started.Wait(3000));
            Assert.True(q.TryEnqueue(2));
            Assert.True(q.TryEnqueue(3));
            Assert.False(q.TryEnqueue(4));

            // After Stop(false), TryEnqueue refuses and Enqueue of 6 does not throw, but 6 is
            // never run; items 2 and 3, already queued, still run once the gate opens.
            q.Stop(false);
            Assert.False(q.TryEnqueue(5));
            q.Enqueue(6);
            gate.Set();
            Assert.True(WorkingFolder.until(() => { lock (seen) return seen.Count == 3; }, 3000));
            // The pause leaves time for item 6 to show up in seen if it had been run.
            Thread.Sleep(100);
            q.Dispose();
            Assert.Equal(new[] { 1, 2, 3 }, seen);
        }

        [Fact]
        public void PollerPollsNowOneAtATimeWithTheCreatorsAmbientUntilDisposed()
        {
            object ambient = new object();
            SOLNOTECPolling.ambient = ambient;
            // The poller captures the ambient at construction in the same way as the queue.
            var p = new SOLNOTECPolling();
            SOLNOTECPolling.ambient = null;
            int polls = 0, active = 0, overlaps = 0, faults = 0;
            object seenAmbient = null;
            p.onException = (m, ex) => Interlocked.Increment(ref faults);
            p.onTimedout = () =>
            {
                if (Interlocked.Increment(ref active) > 1) Interlocked.Increment(ref overlaps);
                seenAmbient = SOLNOTECPolling.ambient;
                Thread.Sleep(100);
                Interlocked.Decrement(ref active);
                // The first poll throws and must reach onException while polling goes on.
                if (Interlocked.Increment(ref polls) == 1) throw new InvalidOperationException();
            };
            p.Start(60);
            p.PollNow();
            Assert.True(WorkingFolder.until(() => polls == 1, 3000));
            Assert.True(WorkingFolder.until(() => faults == 1, 3000));
            // Five PollNow calls 30 ms apart fall inside 100 ms polls; overlaps counts any poll
            // entered while another was still active, and the test expects none.
            for (int i = 0; i < 5; i++) { p.PollNow(); Thread.Sleep(30); }
            Assert.True(WorkingFolder.until(() => polls >= 2, 3000));
            Thread.Sleep(600);
            // After Dispose, neither PollNow nor the timer may start another poll, so the count
            // taken here has to stay the same.
            p.Dispose();
            int count = polls;
            p.PollNow();
            Thread.Sleep(300);

            Assert.Equal(count, polls);
            Assert.Equal(0, overlaps);
            Assert.Same(ambient, seenAmbient);
        }
    }
}
