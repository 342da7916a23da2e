/*
 * Combines the server's creature config with one player's preferences, and answers each transport
 * question against both. Create validates both inputs before the private constructor runs, so
 * instances come only from validated pairs. Ally decisions need the server and the player to
 * agree, and the server caps the search radii. Enemy decisions read the server config alone. When
 * a portal context is supplied, PortalRuleResolver picks each side's best-matching portal rule,
 * which is then layered over that side's general Allow and Deny lists.
 */
using System;
using System.Linq;

namespace TeleportCreatures
{
    public sealed class EffectiveCreaturePolicy
    {
        private EffectiveCreaturePolicy(CreatureConfig serverPolicy,
            PlayerCreaturePreferences playerPreferences)
        {
            ServerPolicy = serverPolicy;
            PlayerPreferences = playerPreferences;
        }

        public CreatureConfig ServerPolicy { get; }
        public PlayerCreaturePreferences PlayerPreferences { get; }

        public static EffectiveCreaturePolicy Create(CreatureConfig server,
            PlayerCreaturePreferences player)
        {
            CreatureConfigValidator.Validate(server);
            PlayerCreaturePreferencesValidator.Validate(player);
            return new EffectiveCreaturePolicy(server, player);
        }

        public bool IsAllowed(string prefabName, bool isTamed, bool isFollowingPlayer,
            bool hasCustomName, PortalContext portalContext = null)
        {
            if (!isTamed || !ServerPolicy.Allies.Enabled || !PlayerPreferences.Allies.Enabled ||
                string.IsNullOrWhiteSpace(prefabName))
                return false;
            if (!AllySelectionPolicy.IsSelected(PlayerPreferences.Allies.Mode, isFollowingPlayer,
                hasCustomName))
                return false;

            // Server and player rules are chosen separately, so each side can match a different
            // rule for the same portal. Either rule can be null when no rule matches or no context
            // is given.
            PortalRuleConfig serverPortalRule = portalContext == null ? null :
                PortalRuleResolver.Select(ServerPolicy.Allies.Teleport.Portals, portalContext);
            PortalRuleConfig playerPortalRule = portalContext == null ? null :
                PortalRuleResolver.Select(PlayerPreferences.Allies.Teleport.Portals, portalContext);

            // The server ally scope is independent of the enemy scope. An unconfigured
            // player scope defaults to all.
            var playerAllow = playerPortalRule?.Allow ?? PlayerPreferences.Allies.Allow;
            // Every Allow check must pass, and any Deny match rejects. The server rule's Allow
            // adds a further requirement, while the player rule's Allow replaces the player's
            // general list. For example, with server Allow [all], player Allow [Wolf*] and a
            // matching player rule allowing [Boar], Boar passes and Wolf fails. An empty Allow
            // list matches nothing, so it rejects every creature.
            return MatchesAllowedList(ServerPolicy.Allies.Allow, prefabName) &&
                (serverPortalRule?.Allow == null ||
                    MatchesAllowedList(serverPortalRule.Allow, prefabName)) &&
                MatchesAllowedList(playerAllow, prefabName) &&
                !MatchesAny(ServerPolicy.Allies.Deny, prefabName) &&
                (serverPortalRule == null || !MatchesAny(serverPortalRule.Deny, prefabName)) &&
                !MatchesAny(PlayerPreferences.Allies.Deny, prefabName) &&
                (playerPortalRule == null || !MatchesAny(playerPortalRule.Deny, prefabName));
        }

        /// <summary>
        /// The ridden mount is a tamed ally the player chose by riding it, so the selection mode
        /// does not apply; the ally switches, the transition and the general Allow/Deny lists of
        /// server and player do.
        /// </summary>
        public bool IsMountTransportAllowed(string prefabName,
            TransportTransitionKind transitionKind, bool basementsInstalled)
        {
            return ServerPolicy.Allies.Enabled && PlayerPreferences.Allies.Enabled &&
                !string.IsNullOrWhiteSpace(prefabName) &&
                IsTransitionEnabled(transitionKind, basementsInstalled) &&
                MatchesAllowedList(ServerPolicy.Allies.Allow, prefabName) &&
                MatchesAllowedList(PlayerPreferences.Allies.Allow, prefabName) &&
                !MatchesAny(ServerPolicy.Allies.Deny, prefabName) &&
                !MatchesAny(PlayerPreferences.Allies.Deny, prefabName);
        }

        public bool IsTransitionEnabled(TransportTransitionKind transitionKind,
            bool basementsInstalled)
        {
            // An ally transition needs its toggle on in both the server config and the player
            // config.
            return CreatureTransitionPolicy.IsEnabled(ServerPolicy.Allies.Teleport,
                transitionKind, basementsInstalled) &&
                CreatureTransitionPolicy.IsEnabled(PlayerPreferences.Allies.Teleport,
                    transitionKind, basementsInstalled);
        }

        public bool ShouldScanAlliesFor(TransportTransitionKind transitionKind,
            bool basementsInstalled)
        {
            // A Mode of None stops the scan here, before any creature is examined.
            return ServerPolicy.Allies.Enabled && PlayerPreferences.Allies.Enabled &&
                PlayerPreferences.Allies.Mode != AllySelectionMode.None &&
                IsTransitionEnabled(transitionKind, basementsInstalled);
        }

        public bool ShouldScanEnemiesFor(TransportTransitionKind transitionKind,
            bool basementsInstalled)
        {
            // Portal trips also need TakeThemWithYou mode. Dungeon and basement trips move enemies
            // whenever their transition toggle is on, whatever the mode.
            return ServerPolicy.Enemies.Enabled &&
                (transitionKind != TransportTransitionKind.Portal ||
                    ShouldTransportEnemiesThroughPortals) &&
                IsEnemyTransitionEnabled(transitionKind, basementsInstalled);
        }

        /// <summary>
        /// Counting enemies for a block needs only VikingsDontRun mode, not the portal transition
        /// toggle.
        /// </summary>
        public bool ShouldCountEnemiesForPortalBlock => ServerPolicy.Enemies.Enabled &&
            ServerPolicy.Enemies.Mode == EnemyPortalMode.VikingsDontRun;

        public bool ShouldCountEnemiesForPortal(bool requirePortalTransition,
            bool basementsInstalled)
        {
            // When requirePortalTransition is false, enemies are counted whenever the enemy
            // section is on.
            return ServerPolicy.Enemies.Enabled && (!requirePortalTransition ||
                IsEnemyTransitionEnabled(TransportTransitionKind.Portal, basementsInstalled));
        }

        public bool ShouldCapturePortalTransport(bool basementsInstalled)
        {
            return ShouldScanAlliesFor(TransportTransitionKind.Portal, basementsInstalled) ||
                ShouldScanEnemiesFor(TransportTransitionKind.Portal, basementsInstalled);
        }

        /// <summary>
        /// Portal work is needed if any creature would be carried through, or if a VikingsDontRun
        /// block might have to be counted.
        /// </summary>
        public bool ShouldEvaluatePortalWork(bool basementsInstalled)
        {
            return ShouldCapturePortalTransport(basementsInstalled) ||
                ShouldCountEnemiesForPortalBlock;
        }

        public float GetAllySearchRadius()
        {
            // The server value acts as a cap: a server value of 20 and a player value of 10 gives
            // 10, while a player value of 30 is cut to 20.
            return Math.Min(ServerPolicy.Allies.MaximumSearchRadius,
                PlayerPreferences.Allies.SearchRadius);
        }

        public float GetAllySearchHeightRadius()
        {
            return Math.Min(ServerPolicy.Allies.MaximumSearchHeightRadius,
                PlayerPreferences.Allies.SearchHeightRadius);
        }

        public bool IsEnemyAllowed(string prefabName)
        {
            // Passes no portal context, so only the general server lists apply.
            return IsEnemyAllowed(prefabName, null);
        }

        public bool IsEnemyAllowed(string prefabName, PortalContext portalContext)
        {
            if (!ServerPolicy.Enemies.Enabled || string.IsNullOrWhiteSpace(prefabName) ||
                !MatchesAllowedList(ServerPolicy.Enemies.Allow, prefabName) ||
                MatchesAny(ServerPolicy.Enemies.Deny, prefabName))
                return false;
            // A matched server portal rule can narrow the general lists with its own Allow and add
            // further denials. When no rule matches, the general result stands.
            PortalRuleConfig rule = portalContext == null ? null :
                PortalRuleResolver.Select(ServerPolicy.Enemies.Teleport.Portals, portalContext);
            return (rule?.Allow == null || MatchesAllowedList(rule.Allow, prefabName)) &&
                (rule == null || !MatchesAny(rule.Deny, prefabName));
        }

        public bool IsEnemyTransitionEnabled(TransportTransitionKind transitionKind,
            bool basementsInstalled)
        {
            return CreatureTransitionPolicy.IsEnabled(ServerPolicy.Enemies.Teleport,
                transitionKind, basementsInstalled);
        }

        public bool ShouldTransportEnemiesThroughPortals => ServerPolicy.Enemies.Enabled &&
            ServerPolicy.Enemies.Mode == EnemyPortalMode.TakeThemWithYou;

        public bool ShouldBlockPortalForNearbyEnemies(int eligibleEnemyCount)
        {
            return ServerPolicy.Enemies.Enabled &&
                ServerPolicy.Enemies.Mode == EnemyPortalMode.VikingsDontRun &&
                eligibleEnemyCount > 0;
        }

        /// <summary>
        /// Enemy radii come from the server only; player preferences do not affect them.
        /// </summary>
        public float GetEnemySearchRadius() => ServerPolicy.Enemies.MaximumSearchRadius;
        public float GetEnemySearchHeightRadius() =>
            ServerPolicy.Enemies.MaximumSearchHeightRadius;

        /// <summary>
        /// Both helpers return true at the first matching pattern. Each pattern is validated again
        /// on every call, so an invalid entry throws InvalidDataException instead of counting as a
        /// miss.
        /// </summary>
        private static bool MatchesAllowedList(System.Collections.Generic.IEnumerable<string>
            patterns, string prefabName)
        {
            return patterns.Any(pattern => CreatureMatcher.IsMatch(pattern, prefabName));
        }

        private static bool MatchesAny(System.Collections.Generic.IEnumerable<string> patterns,
            string prefabName)
        {
            return patterns.Any(pattern => CreatureMatcher.IsMatch(pattern, prefabName));
        }
    }

}
