namespace TeleportCreatures
{
    public sealed class TransitionToggleConfig
    {
        /// <summary>
        /// Starts true, so transitions run unless something sets this false.
        /// </summary>
        public bool Enabled { get; set; } = true;
    }
}
