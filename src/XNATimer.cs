namespace CyviTia.Phone.Net
{
    using System;
    using Microsoft.Xna.Framework;

    /// <summary>
    /// Component that just serves as a Fixed rate updater for the multicast.
    /// </summary>
    public class XNATimer : GameComponent
    {
        public bool IsEnabled { get; set; }

        ///<summary>
        /// Tick interval.
        ///</summary>
        public TimeSpan Interval { get; set; }

        public event EventHandler Tick;

        public DateTime LastFire { get; private set; }

        public XNATimer(Game game)
            : base(game)
        {
            game.Components.Add(this);
        }

        public void Start()
        {
            this.IsEnabled = true;
            // The constructor already registers this component; re-add only if it was removed
            // since.
            if (!this.Game.Components.Contains(this))
            this.Game.Components.Add(this);
        }

        public void Stop()
        {
            this.IsEnabled = false;
        }

        ///<summary>
        /// Just fire the event.
        ///</summary>
        public override void Update(GameTime gameTime)
        {
            this.Fire();
        }

        /// <summary>
        /// Fires if the time has expired.
        /// </summary>
        protected void Fire()
        {
            // Uses wall-clock DateTime.Now, not gameTime, and fires at most once per Update, so
            // intervals shorter than a frame tick at frame rate. LastFire starts at
            // DateTime.MinValue, so the first enabled Update fires at once.
            if (this.IsEnabled && this.Tick != null && DateTime.Now - this.LastFire >= this.Interval)
            {
                this.LastFire = DateTime.Now;
                this.Tick(this, EventArgs.Empty);
            }
        }
    }
}
