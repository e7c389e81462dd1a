/*
 * Starts a 200 ms XNATimer on the game loop and checks that it ticks only on the game thread,
 * about five times in one second, and not at all after Stop.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Xunit;

namespace CyviTia.Phone.Net.Tests
{
    public class XNATimerTests
    {
        [Fact]
        public void TicksOnTheGameLoopAtMostOncePerIntervalUntilStopped()
        {
            GameThread.Run(game =>
            {
                var gameThread = Thread.CurrentThread;
                var timer = new XNATimer(game) { Interval = TimeSpan.FromMilliseconds(200) };
                int ticks = 0;
                timer.Tick += (sender, e) =>
                {
                    Assert.Same(gameThread, Thread.CurrentThread);
                    ticks++;
                };
                var started = DateTime.Now;
                timer.Start();
                game.RunUntil(() => DateTime.Now - started > TimeSpan.FromSeconds(1));

                // 1000 / 200 gives five ticks, and the range 4 to 6 allows for ticks landing on
                // frame boundaries.
                Assert.InRange(ticks, 4, 6);
                timer.Stop();
                var stopped = DateTime.Now;
                var before = ticks;
                game.RunUntil(() => DateTime.Now - stopped > TimeSpan.FromMilliseconds(500));
                // For 500 ms after Stop, no tick arrives.
                Assert.Equal(before, ticks);
            });
        }
    }
}
