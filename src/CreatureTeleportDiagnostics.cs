/*
 * Builds the single-line log messages for creature transport: a capture summary, moves and skips
 * for each creature, a completion total, a filter breakdown, mount outcomes and a formatted
 * position. Each message starts with an event label followed by space-separated key=value pairs,
 * so log lines can be searched by key. Null string arguments render as empty values.
 */
using System.Globalization;

namespace TeleportCreatures
{
    internal static class CreatureTeleportDiagnostics
    {
        public static string FormatCapture(TransportTransitionKind transitionKind,
            string player, string source, string requestedDestination, int allies, int enemies)
        {
            return string.Format(
                "TeleportCaptured: transition={0} player={1} source={2} requestedDestination={3} allies={4} enemies={5}",
                transitionKind, player, source, requestedDestination, allies, enemies);
        }

        public static string FormatMovement(bool isEnemy, TransportTransitionKind transitionKind,
            string prefabName, string customName, string zdoId, string source,
            string destination, string method)
        {
            // The label depends on the flag, so the same fields are logged as either EnemyMoved or
            // AllyMoved.
            return string.Format(
                "{0}: transition={1} prefab={2} name={3} zdo={4} source={5} destination={6} method={7}",
                isEnemy ? "EnemyMoved" : "AllyMoved",
                transitionKind, prefabName, customName, zdoId, source, destination, method);
        }

        public static string FormatCompletion(TransportTransitionKind transitionKind, string player,
            string source, string destination, int movedAllies, int movedEnemies,
            int skippedAllies, int skippedEnemies)
        {
            return string.Format(
                "TeleportCompleted: transition={0} player={1} source={2} destination={3} movedAllies={4} movedEnemies={5} skippedAllies={6} skippedEnemies={7}",
                transitionKind, player, source, destination, movedAllies, movedEnemies,
                skippedAllies, skippedEnemies);
        }

        public static string FormatSkip(bool isEnemy, TransportTransitionKind transitionKind,
            string prefabName, string customName, string zdoId, string source, string reason)
        {
            // Mirrors the fields of FormatMovement, but replaces destination and method with the
            // reason the creature was left behind.
            return string.Format(
                "{0}: transition={1} prefab={2} name={3} zdo={4} source={5} reason={6}",
                isEnemy ? "EnemySkipped" : "AllySkipped",
                transitionKind, prefabName, customName, zdoId, source, reason);
        }

        /// <summary>
        /// The counts break down why creatures were or were not eligible: out of range, transition
        /// switched off, or rejected by policy. Each count is split by side.
        /// </summary>
        public static string FormatFiltered(TransportTransitionKind transitionKind,
            string player, int eligibleAllies, int eligibleEnemies, int outOfRangeAllies,
            int outOfRangeEnemies, int transitionDisabledAllies,
            int transitionDisabledEnemies, int policyDeniedAllies, int policyDeniedEnemies)
        {
            return string.Format(
                "CreatureFilterSummary: transition={0} player={1} eligibleAllies={2} eligibleEnemies={3} outOfRangeAllies={4} outOfRangeEnemies={5} transitionDisabledAllies={6} transitionDisabledEnemies={7} policyDeniedAllies={8} policyDeniedEnemies={9}",
                transitionKind, player, eligibleAllies, eligibleEnemies, outOfRangeAllies,
                outOfRangeEnemies, transitionDisabledAllies, transitionDisabledEnemies,
                policyDeniedAllies, policyDeniedEnemies);
        }

        public static string FormatMount(string outcome, TransportTransitionKind transitionKind,
            string prefabName, string zdoId, string source, string destination, string detail)
        {
            // The outcome text is joined to the Mount prefix with no separator, so an outcome of
            // Skipped yields the label MountSkipped.
            return string.Format(
                "Mount{0}: transition={1} prefab={2} zdo={3} source={4} destination={5} detail={6}",
                outcome, transitionKind, prefabName, zdoId, source, destination, detail);
        }

        public static string FormatPosition(float x, float y, float z)
        {
            // Invariant culture makes the decimal point '.' whatever the machine's locale. The 0.0
            // format keeps one decimal, so 12.34 prints as 12.3 and -0.06 prints as -0.1.
            return string.Format(CultureInfo.InvariantCulture,
                "({0:0.0}, {1:0.0}, {2:0.0})", x, y, z);
        }
    }
}
