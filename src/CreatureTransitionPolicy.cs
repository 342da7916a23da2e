/*
 * Reports whether a transport transition is switched on in an enemy, ally or player-ally teleport
 * config. The three overloads apply the same rule, each to its own config type.
 */
namespace TeleportCreatures
{
    internal static class CreatureTransitionPolicy
    {
        public static bool IsEnabled(EnemyTeleportConfig config, TransportTransitionKind kind,
            bool basementsInstalled)
        {
            switch (kind)
            {
                case TransportTransitionKind.Basement:
                    // A basement transition also needs basementsInstalled, so it reads as off
                    // whenever basements are absent, whatever the toggle says.
                    return basementsInstalled && config.Basements.Enabled;
                case TransportTransitionKind.Portal:
                    return config.Portals.Enabled;
                // Every kind other than Basement and Portal falls through to the Dungeons toggle,
                // so an enum value outside the named ones is also treated as a dungeon transition.
                default:
                    return config.Dungeons.Enabled;
            }
        }

        public static bool IsEnabled(AllyTeleportConfig config, TransportTransitionKind kind,
            bool basementsInstalled)
        {
            switch (kind)
            {
                case TransportTransitionKind.Basement:
                    return basementsInstalled && config.Basements.Enabled;
                case TransportTransitionKind.Portal:
                    return config.Portals.Enabled;
                default:
                    return config.Dungeons.Enabled;
            }
        }

        public static bool IsEnabled(PlayerAllyTeleportConfig config,
            TransportTransitionKind kind, bool basementsInstalled)
        {
            switch (kind)
            {
                case TransportTransitionKind.Basement:
                    return basementsInstalled && config.Basements.Enabled;
                case TransportTransitionKind.Portal:
                    return config.Portals.Enabled;
                default:
                    return config.Dungeons.Enabled;
            }
        }
    }
}
