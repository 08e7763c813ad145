/*
 * Tests for J_Timer: a one-shot timer fires once, a repeating timer fires until Stop even after
 * being restarted, and a timer with no Callback refuses to start. The callback counts firings with
 * Interlocked and releases a semaphore, so the tests can wait for a firing without polling.
 */
using System;
using System.Threading;
using J_Timers;
using Xunit;

namespace J_Tests
{
    public class TimerTests
    {
        private int fired = 0;
        /// <summary>
        /// Released once for each firing, so Wait(10000) returns true as soon as a firing has
        /// happened.
        /// </summary>
        private SemaphoreSlim firings = new SemaphoreSlim(0);

        private J_Timer CountingTimer()
        {
            J_Timer timer = new J_Timer();
            timer.Callback = delegate(J_Timer firedBy) {
                Interlocked.Increment(ref fired);
                firings.Release();
            };
            return timer;
        }

        [Fact]
        public void CreateTimerFiresOnce()
        {
            J_Timer timer = CountingTimer();
            timer.CreateTimer(10);
            Assert.True(firings.Wait(10000));
            // Waiting 300 ms more gives a second firing the time to show.
            Thread.Sleep(300);
            Assert.Equal(1, fired);
        }

        [Fact]
        public void RepeatingTimerFiresUntilStopped()
        {
            J_Timer timer = CountingTimer();
            timer.CreateTimerWithRepeat(10, 10);
            // a restart replaces the running timer, so one Stop stops it
            timer.CreateTimerWithRepeat(10, 10);
            for (int i = 0; i < 3; i++)
                Assert.True(firings.Wait(10000));
            timer.Stop();
            // Waiting 200 ms first lets a callback already running finish before the count is
            // taken.
            Thread.Sleep(200);
            int afterStop = fired;
            Thread.Sleep(300);
            Assert.Equal(afterStop, fired);
        }

        [Fact]
        public void CreateTimerWithoutCallbackThrows()
        {
            // xUnit's Throws<Exception> passes only for exactly System.Exception, not for a
            // subclass.
            Assert.Throws<Exception>(delegate { new J_Timer().CreateTimer(10); });
        }
    }
}
