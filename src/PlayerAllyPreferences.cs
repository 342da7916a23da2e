/*
 * Holds one player's ally transport preferences and toggles for each transition, with defaults set
 * at construction.
 */
using System.Collections.Generic;

namespace TeleportCreatures
{
    public sealed class PlayerAllyPreferences
    {
        public bool Enabled { get; set; } = true;
        public AllySelectionMode Mode { get; set; }
        public PlayerAllyTeleportConfig Teleport { get; set; } = new PlayerAllyTeleportConfig();
        public float SearchRadius { get; set; } = 10.0f;
        public float SearchHeightRadius { get; set; } = 3.0f;
        /// <summary>
        /// The default of all lets every prefab through until the player narrows it. The empty Deny
        /// list rejects nothing.
        /// </summary>
        public List<string> Allow { get; set; } = new List<string> { "all" };
        public List<string> Deny { get; set; } = new List<string>();
    }

    public sealed class PlayerAllyTeleportConfig
    {
        public PortalTransportConfig Portals { get; set; } = new PortalTransportConfig();
        public TransitionToggleConfig Dungeons { get; set; } = new TransitionToggleConfig();
        public TransitionToggleConfig Basements { get; set; } = new TransitionToggleConfig();
    }
}
