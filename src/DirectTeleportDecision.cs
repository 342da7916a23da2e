/*
 * Provides yes-or-no gates for direct teleports. Each gate is true only when every listed
 * condition holds, so callers pass in game state and get a decision with no side effects.
 */
namespace TeleportCreatures
{
    internal static class DirectTeleportDecision
    {
        public static bool ShouldShowVikingsDontRunAlert(bool isLocalPlayer, bool pluginEnabled,
            bool isAlive, bool messageHudAvailable, bool localizationAvailable,
            int eligibleEnemyCount, int frame, int lastAlertFrame)
        {
            // The frame != lastAlertFrame condition limits the alert to at most once per frame,
            // even if several checks fire in that frame.
            return isLocalPlayer && pluginEnabled && isAlive && messageHudAvailable &&
                localizationAvailable && eligibleEnemyCount > 0 && frame != lastAlertFrame;
        }

        public static bool ShouldBlockPortal(bool isLocalPlayer, bool isInterior,
            bool isBasement, bool hasPortalContext, bool pluginEnabled, bool enemiesEnabled,
            EnemyPortalMode mode, int eligibleEnemyCount)
        {
            // Blocking applies only to ordinary portal trips outside interiors and basements, only
            // under VikingsDontRun mode, and only with at least one eligible enemy nearby.
            return isLocalPlayer && !isInterior && !isBasement && hasPortalContext &&
                pluginEnabled && enemiesEnabled && mode == EnemyPortalMode.VikingsDontRun &&
                eligibleEnemyCount > 0;
        }

        public static bool ShouldCapture(bool teleportSucceeded, bool isLocalPlayer,
            bool isInterior, bool isBasement, bool nativePortalTransition,
            bool hasPortalContext, bool transitionEnabled)
        {
            return teleportSucceeded && isLocalPlayer && !isInterior && !isBasement &&
                !nativePortalTransition && hasPortalContext && transitionEnabled;
        }
    }
}
