// Stand-in for Microsoft's XNA Framework 4.0 game loop (no registry serves XNA).
// Only what CyviTia.Phone.Net and its callers use: Game, GameComponent, GameTime.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Snapshot of the game's timing, handed to every Update.
    /// </summary>
    public class GameTime
    {
    }

    /// <summary>
    /// A part of the game that is updated once a frame.
    /// </summary>
    public class GameComponent
    {
        public Game Game { get; private set; }

        public GameComponent(Game game)
        {
            this.Game = game;
        }

        public virtual void Update(GameTime gameTime)
        {
        }
    }

    /// <summary>
    /// The components of a game; components may be added from any thread.
    /// </summary>
    public class GameComponentCollection
    {
        private readonly List<GameComponent> items = new List<GameComponent>();

        public void Add(GameComponent item)
        {
            lock (this.items)
            {
                this.items.Add(item);
            }
        }

        public bool Contains(GameComponent item)
        {
            lock (this.items)
            {
                return this.items.Contains(item);
            }
        }

        internal GameComponent[] ToArray()
        {
            lock (this.items)
            {
                return this.items.ToArray();
            }
        }
    }

    /// <summary>
    /// The game loop: about 60 frames a second on the thread that calls Run, until Exit.
    /// </summary>
    public class Game
    {
        private volatile bool exiting;

        public GameComponentCollection Components { get; private set; }

        public Game()
        {
            this.Components = new GameComponentCollection();
        }

        public void Run()
        {
            this.exiting = false;
            var gameTime = new GameTime();
            while (!this.exiting)
            {
                // As the Windows message loop does: run what is queued on this thread's Dispatcher (DispatcherTimer ticks).
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);

                foreach (var component in this.Components.ToArray())
                {
                    component.Update(gameTime);
                }
                Thread.Sleep(16);
            }
        }

        public void Exit()
        {
            this.exiting = true;
        }
    }
}
