using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using CyviTia.Phone.Net;
using Microsoft.Xna.Framework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyviTia.Phone.Net.Tests
{
    /// <summary>
    /// Runs a test on its own game thread, as a game runs the library.
    /// </summary>
    public static class GameThread
    {
        /// <summary>
        /// The Game is created and used only on this thread; an exception is carried back to the
        /// test thread.
        /// </summary>
        public static void Run(Action<Game> test)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    test(new Game());
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            // A background thread cannot keep the test process alive if it hangs.
            thread.IsBackground = true;
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromMinutes(1)), "The game thread hangs.");
            if (error != null)
            {
                // Rethrows with the original stack trace.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>
        /// Runs the game loop until the condition holds, at most the given seconds, and asserts it.
        /// </summary>
        public static void RunUntil(this Game game, Func<bool> condition, double seconds = 15)
        {
            // Checked on every timer tick; Exit makes game.Run return, and the assert fails if the
            // deadline came first.
            var deadline = DateTime.Now.AddSeconds(seconds);
            var watch = new XNATimer(game);
            watch.Tick += (sender, e) =>
            {
                if (condition() || DateTime.Now > deadline)
                {
                    game.Exit();
                }
            };
            watch.Start();
            game.Run();
            // Stopped so it does not fire during a later RunUntil on the same game.
            watch.Stop();
            Assert.True(condition());
        }

        /// <summary>
        /// Creates a client named name on the game's thread and joins it to the group, waiting until it is registered.
        /// </summary>
        public static MulticastClient Join(this Game game, string name, string group, ushort port)
        {
            var client = new MulticastClient(game) { ClientName = name };
            client.JoinGroup(group, port);
            game.RunUntil(() => client.InClub);
            return client;
        }

        /// <summary>
        /// Joins alice, then bob, and waits until each sees both.
        /// </summary>
        public static MulticastClient[] JoinPair(this Game game, string group, ushort port)
        {
            // Joining in order gives alice ID 1 and bob ID 2.
            var alice = game.Join("alice", group, port);
            var bob = game.Join("bob", group, port);
            game.RunUntil(() => alice.Presence.Count == 2 && bob.Presence.Count == 2);
            return new[] { alice, bob };
        }
    }
}
