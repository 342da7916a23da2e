/*
 * Carries nearby tamed creatures and alerted hostile creatures along with the local player across
 * portal, basement and dungeon transitions, and counts them ahead of time for the portal hover
 * display. CaptureEligibleAllies runs before the teleport: it scans all characters and claims
 * ownership of those that qualify. It then stores them in a per-player pending entry and zeroes
 * each captured ally's unsummon distance. CompleteAfterNativeArrival runs after the player lands:
 * it consumes that entry and rechecks each creature. It searches rings of candidate points in
 * front of the player for ground, clearance, water and spacing, then writes the chosen position to
 * the network record or live object. Every path that drops a pending creature restores its saved
 * unsummon distance, including ClearPendingTransport and CancelPendingTransports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Branomex.Shared.Timing;
using UnityEngine;

namespace TeleportCreatures
{
    internal static class AllyTransport
    {
        /// <summary>
        /// Lower bound on candidate points tried per creature. TryFindSafePlacement uses the larger
        /// of this and rings times PositionsPerRing, so a one-ring search still gets 12 tries
        /// rather than 7.
        /// </summary>
        private const int PlacementAttemptsPerAnimal = 12;
        /// <summary>
        /// Angular slots per ring. CreateCandidate divides a slot index by this to find the ring,
        /// and the ring count times this sets the attempt budget.
        /// </summary>
        private const int PositionsPerRing            = 7;
        /// <summary>
        /// Handed to GetForwardSearchAngle as the half-width of the fan of candidate angles around
        /// the player's facing.
        /// </summary>
        private const float ForwardHalfAngleDegrees   = 75f;
        /// <summary>
        /// TryGetGround rejects ground whose surface normal tilts more than this many degrees from
        /// straight up, reporting SlopeTooSteep.
        /// </summary>
        private const float MaximumSlopeDegrees       = 35f;
        /// <summary>
        /// Lift added above the found floor height for the landing root. It is also passed to
        /// RootYForFloor when a measured capsule is known.
        /// </summary>
        private const float GroundClearance           = 0.1f;
        /// <summary>
        /// The water surface must rise more than this above the ground point before
        /// MatchesWaterPolicy treats the point as in water. For example, ground at 10.0 with the
        /// surface at 10.2 still counts as dry.
        /// </summary>
        private const float WaterClearance            = 0.25f;
        /// <summary>
        /// Fixed tolerance for the dungeon-entry floor checks in TryGetGround; these use it instead
        /// of the configured MaximumHeightDifference.
        /// </summary>
        private const float MaximumDungeonFloorHeightDifference = 3.0f;
        /// <summary>
        /// Length of the shared overlap buffer. The hit count and this length both go to
        /// IsClearanceFree, and a first blocker is only reported when the count stays below it.
        /// </summary>
        private const int ClearanceBufferSize = 32;
        /// <summary>
        /// Computed once when the class initialises. It passes the default raycast layers and a
        /// mask of the Water and viewblock layers to FilterClearanceLayerMask, and every clearance
        /// overlap uses the result.
        /// </summary>
        private static readonly int CreatureClearanceLayerMask =
            CreaturePlacementPolicy.FilterClearanceLayerMask(
                Physics.DefaultRaycastLayers,
                LayerMask.GetMask("Water", "viewblock"));

        /// <summary>
        /// Holds one pending transport per player network id, and a new capture replaces the old
        /// entry. While an entry exists, its captured allies have their unsummon distance set to
        /// zero. The entry leaves the dictionary through CompleteAfterNativeArrival,
        /// ClearPendingTransport or CancelPendingTransports.
        /// </summary>
        private static readonly Dictionary<ZDOID, PendingTransport> PendingByPlayer = new();
        /// <summary>
        /// Reused by every clearance overlap so no array is allocated per check. Its contents only
        /// hold for the query that just filled them.
        /// </summary>
        private static readonly Collider[] ClearanceBuffer = new Collider[ClearanceBufferSize];
        /// <summary>
        /// Holds the last preview counts keyed by their inputs. TryGet and Store are given
        /// Time.time, so repeated hover calls can reuse one scan instead of walking every character
        /// each frame.
        /// </summary>
        private static readonly TimedContextCache<CreaturePreviewCacheKey, CreaturePreviewCounts>
            PortalPreviewCache = new TimedContextCache<CreaturePreviewCacheKey, CreaturePreviewCounts>(0.25d);
        /// <summary>
        /// Key of the most recently stored preview, kept so a portal-specific invalidation can tell
        /// whether it concerns the cached portal. It is null whenever the cache has been cleared.
        /// </summary>
        private static CreaturePreviewCacheKey? _cachedPortalPreviewKey;

        /// <summary>
        /// Counts tamed characters inside the ally search cylinder that the policy lets through
        /// this portal. It returns 0 when the plugin is disabled, the player is not the local
        /// owner, the portal context is unusable, or allies are not scanned for portals. The filter
        /// matches IsEligibleAllyPreviewCandidate and the ally branch of the capture and arrival
        /// checks; keep them in step so counts agree with what actually moves.
        /// </summary>
        public static int CountEligibleAllies(Player player, PortalContext portalContext)
        {
            if (!TeleportCreaturesPlugin.IsEnabled
                || !player.IsOwner()
                || !portalContext.IsUsable)
                return 0;

            EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
            if (!policy.ShouldScanAlliesFor(
                TransportTransitionKind.Portal,
                TeleportCreaturesPlugin.BasementsInstalled))
                return 0;

            float searchRadius = policy.GetAllySearchRadius();
            float heightRadius = policy.GetAllySearchHeightRadius();
            // Squared radius lets the loop skip a square root per character. For example, radius 8
            // gives 64, and a creature 6 and 5 units away on the two horizontal axes (36 + 25 =
            // 61) passes.
            float searchRadiusSquared = searchRadius * searchRadius;
            var count = 0;

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null
                    || !character.IsTamed()
                    || character.m_nview == null
                    || !character.m_nview.IsValid())
                    continue;

                // Horizontal and vertical limits are tested separately, so the search area is a
                // cylinder around the player rather than a sphere.
                if (HorizontalDistanceSquared(character.transform.position, player.transform.position) > searchRadiusSquared
                    || Mathf.Abs(character.transform.position.y - player.transform.position.y) > heightRadius)
                    continue;

                Tameable tameable = character.GetComponent<Tameable>();
                // True only when the creature's AI follows this player's object. A character
                // without MonsterAI compares null with the player object and yields false.
                bool followsPlayer = character.GetComponent<MonsterAI>()?.GetFollowTarget() == player.gameObject;
                // Whitespace-only tameable text counts as no custom name.
                bool hasCustomName = tameable != null && !string.IsNullOrWhiteSpace(tameable.GetText());

                if (policy.IsAllowed(
                    character.m_nview.GetPrefabName(),
                    allyCanTransport: true,
                    followsPlayer,
                    hasCustomName,
                    portalContext))
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Produces the ally and enemy counts for the portal hover display. Each side is scanned
        /// only when its message mode is not Off and the policy scans that side for portals. Every
        /// failed precondition clears the cache and returns default counts, so a result from
        /// earlier conditions is never shown.
        /// </summary>
        public static CreaturePreviewCounts GetPortalPreviewCounts(
            Player player,
            TeleportWorld portal,
            PortalContext portalContext)
        {
            EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
            AllyTransportMessageMode allyMode = TeleportCreaturesPlugin.AllyTransportMessageMode;
            AllyTransportMessageMode enemyMode = TeleportCreaturesPlugin.EnemyTransportMessageMode;
            // Scan flags are worked out first because they both gate the scan and form part of the
            // cache key.
            bool scanAllies = allyMode != AllyTransportMessageMode.Off
                && policy.ShouldScanAlliesFor(
                    TransportTransitionKind.Portal,
                    TeleportCreaturesPlugin.BasementsInstalled);
            bool scanEnemies = enemyMode != AllyTransportMessageMode.Off
                && policy.ShouldScanEnemiesFor(
                    TransportTransitionKind.Portal,
                    TeleportCreaturesPlugin.BasementsInstalled);
            if (!TeleportCreaturesPlugin.IsEnabled
                || player == null
                || !player.IsOwner()
                || portal == null
                || !portalContext.IsUsable)
            {
                // Clearing here keeps a later call from returning counts gathered while conditions
                // were different.
                ClearPortalPreviewCache();
                return default(CreaturePreviewCounts);
            }

            if (!scanAllies && !scanEnemies)
            {
                ClearPortalPreviewCache();
                return default(CreaturePreviewCounts);
            }

            // The key includes every input that changes the result: player, network instance,
            // portal, policy object, portal prefab and tag, both scan flags and the ally and enemy
            // modes. Changing any of them misses the cache instead of reusing stale counts.
            var cacheKey = new CreaturePreviewCacheKey(
                player,
                ZNet.instance,
                portal,
                policy,
                portalContext.PrefabName,
                portalContext.Tag,
                scanAllies,
                allyMode,
                policy.PlayerPreferences.Allies.Mode,
                scanEnemies,
                enemyMode,
                policy.ServerPolicy.Enemies.Mode);
            double now = Time.time;
            // A hit returns immediately. No character is enumerated and nothing is stored again.
            if (PortalPreviewCache.TryGet(cacheKey, now, out CreaturePreviewCounts cachedCounts))
                return cachedCounts;

            // Both radii are squared once here, so the per-character predicates compare squared
            // distances.
            float allyRadiusSquared = policy.GetAllySearchRadius() * policy.GetAllySearchRadius();
            float allyHeightRadius = policy.GetAllySearchHeightRadius();
            float enemyRadiusSquared = policy.GetEnemySearchRadius() * policy.GetEnemySearchRadius();
            float enemyHeightRadius = policy.GetEnemySearchHeightRadius();
            Vector3 playerPosition = player.transform.position;

            // The calculator receives the character list, both scan flags and one predicate per
            // side. The lambdas capture the player position read just above, so every candidate is
            // measured against the same point.
            CreaturePreviewCounts counts = CreaturePreviewCountCalculator.Count(
                Character.GetAllCharacters(),
                scanAllies,
                scanEnemies,
                character => IsEligibleAllyPreviewCandidate(
                    character,
                    player,
                    playerPosition,
                    policy,
                    portalContext,
                    allyRadiusSquared,
                    allyHeightRadius),
                character => IsEligibleEnemyPreviewCandidate(
                    character,
                    player,
                    playerPosition,
                    policy,
                    portalContext,
                    enemyRadiusSquared,
                    enemyHeightRadius));
            // The key is remembered alongside the stored counts so InvalidatePortalPreviewCounts
            // can match it against a portal.
            PortalPreviewCache.Store(cacheKey, now, counts);
            _cachedPortalPreviewKey = cacheKey;
            return counts;
        }

        /// <summary>
        /// Clears the preview cache. With no portal, or with no remembered key, it clears
        /// unconditionally. With a portal it clears only when the remembered key belongs to that
        /// portal, so changes on another portal leave the current preview alone.
        /// </summary>
        public static void InvalidatePortalPreviewCounts(TeleportWorld portal = null)
        {
            if (portal != null
                && _cachedPortalPreviewKey.HasValue
                && !_cachedPortalPreviewKey.Value.IsForPortal(portal))
                return;
            ClearPortalPreviewCache();
        }

        /// <summary>
        /// The cache and the remembered key are reset together so they never disagree.
        /// </summary>
        private static void ClearPortalPreviewCache()
        {
            PortalPreviewCache.Clear();
            _cachedPortalPreviewKey = null;
        }

        /// <summary>
        /// Ally predicate for the preview. It uses the same rules as CountEligibleAllies but takes
        /// the player position and squared radius precomputed by the caller.
        /// </summary>
        private static bool IsEligibleAllyPreviewCandidate(
            Character character,
            Player player,
            Vector3 playerPosition,
            EffectiveCreaturePolicy policy,
            PortalContext portalContext,
            float horizontalRadiusSquared,
            float verticalRadius)
        {
            if (character == null
                || !character.IsTamed()
                || character.m_nview == null
                || !character.m_nview.IsValid())
                return false;

            Vector3 candidatePosition = character.transform.position;
            if (HorizontalDistanceSquared(candidatePosition, playerPosition) > horizontalRadiusSquared
                || Mathf.Abs(candidatePosition.y - playerPosition.y) > verticalRadius)
                return false;

            Tameable tameable = character.GetComponent<Tameable>();
            bool followsPlayer = character.GetComponent<MonsterAI>()?.GetFollowTarget() == player.gameObject;
            bool hasCustomName = tameable != null && !string.IsNullOrWhiteSpace(tameable.GetText());
            return policy.IsAllowed(
                character.m_nview.GetPrefabName(),
                allyCanTransport: true,
                followsPlayer,
                hasCustomName,
                portalContext);
        }

        /// <summary>
        /// Enemy predicate for the preview. Validity, hostility and policy are checked before
        /// distance; distance passes when within both the horizontal and vertical limits.
        /// </summary>
        private static bool IsEligibleEnemyPreviewCandidate(
            Character character,
            Player player,
            Vector3 playerPosition,
            EffectiveCreaturePolicy policy,
            PortalContext portalContext,
            float horizontalRadiusSquared,
            float verticalRadius)
        {
            if (character == null
                || character.m_nview == null
                || !character.m_nview.IsValid()
                || !IsEligibleEnemy(character, player)
                || !policy.IsEnemyAllowed(character.m_nview.GetPrefabName(), portalContext))
                return false;

            Vector3 candidatePosition = character.transform.position;
            return HorizontalDistanceSquared(candidatePosition, playerPosition) <= horizontalRadiusSquared
                && Mathf.Abs(candidatePosition.y - playerPosition.y) <= verticalRadius;
        }

        /// <summary>
        /// Counts enemies for a portal that must have enemy transport enabled.
        /// </summary>
        public static int CountEligibleEnemies(Player player, PortalContext portalContext)
        {
            return CountEligibleEnemies(player, portalContext, requirePortalTransportEnabled: true);
        }

        /// <summary>
        /// Counts characters that IsEligibleEnemy and the enemy policy accept inside the enemy
        /// search cylinder. The flag is handed to ShouldCountEnemiesForPortal, which decides
        /// whether enemy portal transport must be on for anything to be counted. It returns 0 under
        /// the same owner, enabled and usable-portal guards as the ally count.
        /// </summary>
        public static int CountEligibleEnemies(
            Player player,
            PortalContext portalContext,
            bool requirePortalTransportEnabled)
        {
            if (!TeleportCreaturesPlugin.IsEnabled
                || !player.IsOwner()
                || !portalContext.IsUsable)
                return 0;

            EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
            if (!policy.ShouldCountEnemiesForPortal(
                requirePortalTransportEnabled,
                TeleportCreaturesPlugin.BasementsInstalled))
                return 0;

            float searchRadius = policy.GetEnemySearchRadius();
            float verticalSearchRadius = policy.GetEnemySearchHeightRadius();
            float searchRadiusSquared = searchRadius * searchRadius;
            var count = 0;

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null
                    || character.m_nview == null
                    || !character.m_nview.IsValid())
                    continue;

                if (!IsEligibleEnemy(character, player)
                    || !policy.IsEnemyAllowed(character.m_nview.GetPrefabName(), portalContext))
                    continue;

                if (HorizontalDistanceSquared(character.transform.position, player.transform.position) > searchRadiusSquared
                    || Mathf.Abs(character.transform.position.y - player.transform.position.y) > verticalSearchRadius)
                    continue;

                count++;
            }

            return count;
        }

        /// <summary>
        /// Records every creature to carry before the player teleports. Each early exit clears the
        /// player's pending entry, restoring distances, so an old capture cannot be completed
        /// later. Portal transitions need a usable portal context; other kinds accept a null
        /// context.
        /// </summary>
        public static void CaptureEligibleAllies(
            Player player,
            TransportTransitionKind transitionKind,
            PortalContext portalContext = null)
        {
            if (!TeleportCreaturesPlugin.IsEnabled || !player.IsOwner())
            {
                ClearPendingTransport(player.GetZDOID());
                return;
            }

            if (transitionKind == TransportTransitionKind.Portal
                && (portalContext == null || !portalContext.IsUsable))
            {
                TeleportCreaturesPlugin.LogDiagnostic(
                    "Skipped creature portal transport because the source portal context was unavailable.");
                ClearPendingTransport(player.GetZDOID());
                return;
            }

            EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
            bool scanAllies = policy.ShouldScanAlliesFor(
                transitionKind,
                TeleportCreaturesPlugin.BasementsInstalled);
            bool scanEnemies = policy.ShouldScanEnemiesFor(
                transitionKind,
                TeleportCreaturesPlugin.BasementsInstalled);
            ZDOID playerId = player.GetZDOID();
            // Nothing is scanned for this transition, so any older entry is dropped.
            if (!scanAllies && !scanEnemies)
            {
                ClearPendingTransport(playerId);
                return;
            }

            // The entry being overwritten has zeroed unsummon distances. They are restored before
            // the scan reads them.
            if (PendingByPlayer.TryGetValue(playerId, out PendingTransport replaced))
                RestoreUnsummonDistances(replaced);

            // Start of the capture timing that is saved in the pending entry and printed later in
            // the profiling line.
            long captureStarted = Stopwatch.GetTimestamp();
            // Metrics exist only with profiling on. Every use goes through ?., so a null object
            // turns recording off.
            CreatureTransportMetrics metrics =
                TeleportCreaturesPlugin.TransportProfilingEnabled
                    ? new CreatureTransportMetrics()
                    : null;

            _ = policy.ServerPolicy;
            var captured = new List<PendingCreature>();
            var eligibleAllies = 0;
            var eligibleEnemies = 0;
            var outsidePortalAllies = 0;
            var outsidePortalEnemies = 0;
            var skippedAllies = 0;
            var skippedEnemies = 0;
            var skippedScanDisabledAllies = 0;
            var skippedScanDisabledEnemies = 0;
            foreach (Character character in Character.GetAllCharacters())
            {
                metrics?.RecordCharacterScanned();
                if (character == null
                    || character.m_nview == null
                    || !character.m_nview.IsValid())
                    continue;

                // isTamed is false whenever allies are not scanned, so a tamed creature cannot
                // take the ally path then. IsEligibleEnemy rejects tamed creatures on its own, so
                // no character is ever both ally and enemy.
                bool isTamed = scanAllies && character.IsTamed();
                string prefabName = character.m_nview.GetPrefabName();
                Tameable tameable = isTamed
                    ? character.GetComponent<Tameable>()
                    : null;
                bool followsPlayer = isTamed
                    && character.GetComponent<MonsterAI>()?.GetFollowTarget() == player.gameObject;
                bool hasCustomName = tameable != null
                    && !string.IsNullOrWhiteSpace(tameable.GetText());
                bool isEnemy = scanEnemies
                    && IsEligibleEnemy(character, player)
                    && policy.IsEnemyAllowed(prefabName, portalContext);
                bool isAlly = isTamed
                    && policy.IsAllowed(
                        prefabName,
                        allyCanTransport: true,
                        followsPlayer,
                        hasCustomName,
                        portalContext);
                // Rejected creatures are tallied for the filter log. When allies are not scanned,
                // isTamed is false, so a rejected tamed creature lands in the enemy tally if
                // enemies are scanned.
                if (!isAlly && !isEnemy)
                {
                    if (scanAllies && isTamed)
                        skippedScanDisabledAllies++;
                    else if (scanEnemies && !isTamed)
                        skippedScanDisabledEnemies++;
                    continue;
                }

                // Eligibility is counted before the distance test, so the eligible totals include
                // creatures later counted as outside the radius.
                if (isEnemy)
                    eligibleEnemies++;
                else
                    eligibleAllies++;

                // Each side uses its own radii. This path compares plain distances where the
                // preview paths compare squares; the outcome is the same.
                float searchRadius = isEnemy
                    ? policy.GetEnemySearchRadius()
                    : policy.GetAllySearchRadius();
                float searchHeightRadius = isEnemy
                    ? policy.GetEnemySearchHeightRadius()
                    : policy.GetAllySearchHeightRadius();
                if (HorizontalDistance(character.transform.position, player.transform.position) > searchRadius
                    || Mathf.Abs(character.transform.position.y - player.transform.position.y) > searchHeightRadius)
                {
                    if (isEnemy)
                        outsidePortalEnemies++;
                    else
                        outsidePortalAllies++;
                    continue;
                }

                // Ownership is claimed so this client can write the creature's position and
                // unsummon distance. A creature still not owned right after the claim is logged
                // and left behind.
                character.m_nview.ClaimOwnership();
                if (!character.IsOwner())
                {
                    LogSkipped(
                        transitionKind,
                        character,
                        prefabName,
                        tameable,
                        isEnemy,
                        "could not claim source network ownership");
                    continue;
                }

                // The current value is saved for every captured creature, but only allies with a
                // Tameable have it zeroed. RestoreUnsummonDistance likewise writes back only for
                // non-enemies.
                float originalUnsummonDistance = tameable != null ? tameable.m_unsummonDistance : 0.0f;
                if (tameable != null && isAlly)
                    tameable.m_unsummonDistance = 0.0f;

                // Prefab, name, position, size and capsule are stored at capture. Arrival can then
                // log, test clearance and place the creature even when only its network record is
                // reachable.
                captured.Add(new PendingCreature(
                    character.GetZDOID(),
                    prefabName,
                    GetCustomName(tameable),
                    character.transform.position,
                    character,
                    character.GetRadius(),
                    character.GetHeight(),
                    tameable,
                    originalUnsummonDistance,
                    isEnemy,
                    CaptureClearanceCapsule(character)));
            }

            // The filter summary is logged whether or not anything was captured.
            TeleportCreaturesPlugin.LogSkipped(
                CreatureTeleportDiagnostics.FormatFiltered(
                    transitionKind,
                    player.GetPlayerName(),
                    eligibleAllies,
                    eligibleEnemies,
                    outsidePortalAllies,
                    outsidePortalEnemies,
                    skippedAllies,
                    skippedEnemies,
                    skippedScanDisabledAllies,
                    skippedScanDisabledEnemies));

            // An empty capture removes any entry for the player rather than keeping an older one.
            if (captured.Count == 0)
            {
                ClearPendingTransport(playerId);
                return;
            }

            // Saves the player's current position and m_teleportTargetPos beside the creatures,
            // along with the capture time in milliseconds.
            PendingByPlayer[playerId] = new PendingTransport(
                captured,
                transitionKind,
                portalContext,
                player.transform.position,
                player.m_teleportTargetPos,
                metrics,
                captureElapsedMilliseconds: GetElapsedMilliseconds(captureStarted));
            TeleportCreaturesPlugin.LogDiagnostic(
                CreatureTeleportDiagnostics.FormatCapture(
                    transitionKind,
                    player.GetPlayerName(),
                    FormatPosition(player.transform.position),
                    FormatPosition(player.m_teleportTargetPos),
                    CountCreatures(captured, isEnemy: false),
                    CountCreatures(captured, isEnemy: true))
                + FormatPortalRule(policy, portalContext));
        }

        /// <summary>
        /// Finishes a transport once the player has arrived. The entry is removed before any check,
        /// so it is consumed exactly once whatever happens. Each creature is resolved, checked
        /// against the arrival decision and current policy, placed, and written. Every branch
        /// restores its unsummon distance, and a final pass logs totals, shows portal messages and
        /// prints profiling.
        /// </summary>
        public static void CompleteAfterNativeArrival(Player player)
        {
            ZDOID playerId = player.GetZDOID();
            if (!PendingByPlayer.TryGetValue(playerId, out PendingTransport pending))
                return;

            PendingByPlayer.Remove(playerId);

            // A disabled plugin or lost ownership discards the whole transport, after putting back
            // every zeroed distance.
            if (!TeleportCreaturesPlugin.IsEnabled || !player.IsOwner())
            {
                RestoreUnsummonDistances(pending);
                TeleportCreaturesPlugin.LogDiagnostic("Discarded pending creature transport because the local player is no longer the owner.");
                return;
            }

            long arrivalStarted = Stopwatch.GetTimestamp();
            EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
            CreatureConfig config = policy.ServerPolicy;
            // Positions handed out earlier in this loop. TryFindSafePlacement keeps later
            // creatures at least Spacing away from each of them.
            List<Vector3> reservedDestinations = new();
            var moved = 0;
            var movedAllies = 0;
            var movedEnemies = 0;
            var skippedAllies = 0;
            var skippedEnemies = 0;

            foreach (PendingCreature pendingCreature in pending.Creatures)
            {
                // Null when the creature is no longer loaded. In that case its network record is
                // fetched directly by id.
                Character character = ResolveCharacter(pendingCreature);
                ZDO networkRecord = character == null
                    ? ZDOMan.instance?.GetZDO(pendingCreature.Id)
                    : null;
                // The decision gets three facts: whether a live instance exists, whether a network
                // record exists, and whether this client owns that record.
                CreatureArrivalAction arrivalAction = CreatureArrivalDecision.Select(
                    character != null,
                    networkRecord != null,
                    networkRecord != null && networkRecord.IsOwner());

                // Hostility and alert state are read from live components, so an enemy with no
                // loaded instance cannot be rechecked and is skipped.
                if (pendingCreature.IsEnemy && character == null)
                {
                    RecordSkipped(pendingCreature, ref skippedAllies, ref skippedEnemies);
                    LogSkipped(pending, pendingCreature, "enemy eligibility could not be revalidated after arrival");
                    RestoreUnsummonDistance(pendingCreature);
                    continue;
                }

                if (arrivalAction == CreatureArrivalAction.Skip)
                {
                    RecordSkipped(pendingCreature, ref skippedAllies, ref skippedEnemies);
                    LogSkipped(pending, pendingCreature, "no locally-owned network state was available after arrival");
                    RestoreUnsummonDistance(pendingCreature);
                    continue;
                }

                // A live creature is rechecked against current state and policy at the
                // destination. Both its filter and whether its side may use this transition kind
                // must still hold.
                if (character != null)
                {
                    Tameable tameable = character.GetComponent<Tameable>();
                    bool followsPlayer = character.GetComponent<MonsterAI>()?.GetFollowTarget() == player.gameObject;
                    bool hasCustomName = tameable != null && !string.IsNullOrWhiteSpace(tameable.GetText());
                    bool arrivalEligible = pendingCreature.IsEnemy
                        ? IsEligibleEnemy(character, player)
                            && policy.IsEnemyAllowed(character.m_nview.GetPrefabName(), pending.PortalContext)
                        : character.IsTamed()
                            && policy.IsAllowed(
                                character.m_nview.GetPrefabName(),
                                allyCanTransport: true,
                                followsPlayer,
                                hasCustomName,
                                pending.PortalContext);
                    bool transitionEligible = pendingCreature.IsEnemy
                        ? policy.IsEnemyTransitionEnabled(
                            pending.TransitionKind,
                            TeleportCreaturesPlugin.BasementsInstalled)
                        : policy.IsTransitionEnabled(
                            pending.TransitionKind,
                            TeleportCreaturesPlugin.BasementsInstalled);
                    if (!arrivalEligible || !transitionEligible)
                    {
                        RecordSkipped(pendingCreature, ref skippedAllies, ref skippedEnemies);
                        LogSkipped(pending, pendingCreature, "it is no longer eligible after arrival");
                        RestoreUnsummonDistance(pendingCreature);
                        continue;
                    }
                }

                // The index passed is moved plus skipped. Each earlier iteration raises exactly
                // one of these, so it equals the creature's position in the list. For example, the
                // third creature gets 2 whether the first two moved or not, which spreads
                // creatures over different candidate slots.
                if (!TryFindSafePlacement(
                    player,
                    pendingCreature,
                    config,
                    pending.TransitionKind,
                    reservedDestinations,
                    moved + skippedAllies + skippedEnemies,
                    pending.Metrics,
                    out Vector3 placement,
                    out string failureReason))
                {
                    RecordSkipped(pendingCreature, ref skippedAllies, ref skippedEnemies);
                    LogSkipped(pending, pendingCreature, failureReason);
                    RestoreUnsummonDistance(pendingCreature);
                    continue;
                }

                // A placement exists, but the chosen action may still have no network state it can
                // persist; such creatures are skipped.
                if (!CreatureArrivalDecision.ShouldPersistNetworkRecord(arrivalAction))
                {
                    RecordSkipped(pendingCreature, ref skippedAllies, ref skippedEnemies);
                    LogSkipped(
                        pending,
                        pendingCreature,
                        "no persistable network state was available after arrival");
                    RestoreUnsummonDistance(pendingCreature);
                    continue;
                }

                // Only the owned network record is written here, with no live object touched. The
                // creature takes the player's rotation and its spot is reserved.
                if (arrivalAction == CreatureArrivalAction.MoveOwnedRecord)
                {
                    networkRecord.SetPosition(placement);
                    networkRecord.SetRotation(player.transform.rotation);
                    LogMovement(pending, pendingCreature, placement, "owned-zdo");
                    reservedDestinations.Add(placement);
                    moved++;
                    if (pendingCreature.IsEnemy)
                        movedEnemies++;
                    else
                        movedAllies++;
                    RestoreUnsummonDistance(pendingCreature);
                    continue;
                }

                // The live path claims ownership again before writing, since ownership can change
                // between capture and arrival.
                character.m_nview.ClaimOwnership();
                if (!character.IsOwner())
                {
                    RecordSkipped(pendingCreature, ref skippedAllies, ref skippedEnemies);
                    LogSkipped(pending, pendingCreature, "could not retain network ownership");
                    RestoreUnsummonDistance(pendingCreature);
                    continue;
                }

                // Both the network record and the transform are written, so network state and the
                // local object agree at once.
                ZDO characterNetworkView = character.m_nview.GetZDO();
                characterNetworkView.SetPosition(placement);
                characterNetworkView.SetRotation(player.transform.rotation);
                character.transform.SetPositionAndRotation(placement, player.transform.rotation);
                // Zeroing velocity stops the body from carrying momentum from before the move.
                character.m_body.linearVelocity = Vector3.zero;
                character.InvalidateCachedLiquidDepth();

                // Allies are pointed at the player again at the new location; enemies keep their
                // own targets.
                if (!pendingCreature.IsEnemy)
                {
                    MonsterAI monsterAI = character.GetComponent<MonsterAI>();
                    monsterAI?.SetFollowTarget(player.gameObject);
                }

                reservedDestinations.Add(placement);
                moved++;
                if (pendingCreature.IsEnemy)
                    movedEnemies++;
                else
                    movedAllies++;
                LogMovement(pending, pendingCreature, placement, "live-instance");
                RestoreUnsummonDistance(pendingCreature);
            }

            TeleportCreaturesPlugin.LogDiagnostic(
                CreatureTeleportDiagnostics.FormatCompletion(
                    pending.TransitionKind,
                    player.GetPlayerName(),
                    FormatPosition(pending.PlayerSourcePosition),
                    FormatPosition(player.transform.position),
                    movedAllies,
                    movedEnemies,
                    skippedAllies,
                    skippedEnemies));
            // Completion messages are only shown for portal transitions.
            if (pending.TransitionKind == TransportTransitionKind.Portal)
            {
                PortalAllyDisplay.ShowCompletionMessage(movedAllies);
                PortalAllyDisplay.ShowEnemyCompletionMessage(movedEnemies);
            }
            // Profiling is printed only when metrics were created at capture.
            if (pending.Metrics != null)
            {
                TeleportCreaturesPlugin.LogDiagnostic(string.Format(
                    "TransportProfile: transition={0} scanned={1} eligible={2} candidates={3} clearanceChecks={4} captureMs={5:0.00} arrivalMs={6:0.00}",
                    pending.TransitionKind,
                    pending.Metrics.CharactersScanned,
                    pending.Creatures.Count,
                    pending.Metrics.CandidatesEvaluated,
                    pending.Metrics.ClearanceChecks,
                    pending.CaptureElapsedMilliseconds,
                    GetElapsedMilliseconds(arrivalStarted)));
            }
        }

        /// <summary>
        /// Abandons all pending transports. Distances are restored before the dictionary is
        /// cleared, because clearing discards the saved values. The portal preview cache and
        /// PortalTransitionState are reset too.
        /// </summary>
        public static void CancelPendingTransports()
        {
            ClearPortalPreviewCache();
            foreach (PendingTransport pending in PendingByPlayer.Values)
                RestoreUnsummonDistances(pending);
            PendingByPlayer.Clear();
            PortalTransitionState.Clear();
        }

        /// <summary>
        /// Prefers the instance seen at capture while its network view is still valid. Otherwise it
        /// looks the id up in ZNetScene, and returns null when nothing is loaded or the object has
        /// no Character.
        /// </summary>
        private static Character ResolveCharacter(PendingCreature pendingCreature)
        {
            if (pendingCreature.SourceInstance != null
                && pendingCreature.SourceInstance.m_nview != null
                && pendingCreature.SourceInstance.m_nview.IsValid())
            {
                return pendingCreature.SourceInstance;
            }

            GameObject resolvedInstance = ZNetScene.instance?.FindInstance(pendingCreature.Id);
            return resolvedInstance != null ? resolvedInstance.GetComponent<Character>() : null;
        }

        /// <summary>
        /// Only allies had their distance zeroed, so enemies and creatures without a Tameable are
        /// left alone.
        /// </summary>
        private static void RestoreUnsummonDistance(PendingCreature pendingCreature)
        {
            if (!pendingCreature.IsEnemy && pendingCreature.Tameable != null)
                pendingCreature.Tameable.m_unsummonDistance = pendingCreature.OriginalUnsummonDistance;
        }

        private static void RestoreUnsummonDistances(PendingTransport pending)
        {
            foreach (PendingCreature pendingCreature in pending.Creatures)
                RestoreUnsummonDistance(pendingCreature);
        }

        /// <summary>
        /// Does nothing when the player has no entry; otherwise it restores distances before
        /// removing the entry.
        /// </summary>
        private static void ClearPendingTransport(ZDOID playerId)
        {
            if (!PendingByPlayer.TryGetValue(playerId, out PendingTransport pending))
                return;

            RestoreUnsummonDistances(pending);
            PendingByPlayer.Remove(playerId);
        }

        /// <summary>
        /// The movement log uses the creature's capture-time source position and the final
        /// destination, tagged with the write method.
        /// </summary>
        private static void LogMovement(
            PendingTransport pending,
            PendingCreature creature,
            Vector3 destination,
            string method)
        {
            TeleportCreaturesPlugin.LogDiagnostic(
                CreatureTeleportDiagnostics.FormatMovement(
                    creature.IsEnemy,
                    pending.TransitionKind,
                    creature.PrefabName,
                    creature.CustomName,
                    creature.Id.ToString(),
                    FormatPosition(creature.SourcePosition),
                    FormatPosition(destination),
                    method));
        }

        /// <summary>
        /// Capture-time skip log. It reads the live creature's id and current position.
        /// </summary>
        private static void LogSkipped(
            TransportTransitionKind transitionKind,
            Character creature,
            string prefabName,
            Tameable tameable,
            bool isEnemy,
            string reason)
        {
            TeleportCreaturesPlugin.LogSkipped(
                CreatureTeleportDiagnostics.FormatSkip(
                    isEnemy,
                    transitionKind,
                    prefabName,
                    GetCustomName(tameable),
                    creature.GetZDOID().ToString(),
                    FormatPosition(creature.transform.position),
                    reason));
        }

        /// <summary>
        /// Counts captured creatures on one side, for the capture log.
        /// </summary>
        private static int CountCreatures(IReadOnlyList<PendingCreature> creatures, bool isEnemy)
        {
            var count = 0;
            foreach (PendingCreature creature in creatures)
            {
                if (creature.IsEnemy == isEnemy)
                    count++;
            }
            return count;
        }

        private static void RecordSkipped(
            PendingCreature creature,
            ref int skippedAllies,
            ref int skippedEnemies)
        {
            if (creature.IsEnemy)
                skippedEnemies++;
            else
                skippedAllies++;
        }

        /// <summary>
        /// Arrival-time skip log. It uses data saved at capture, so it works when the creature is
        /// unloaded.
        /// </summary>
        private static void LogSkipped(
            PendingTransport pending,
            PendingCreature creature,
            string reason)
        {
            TeleportCreaturesPlugin.LogSkipped(
                CreatureTeleportDiagnostics.FormatSkip(
                    creature.IsEnemy,
                    pending.TransitionKind,
                    creature.PrefabName,
                    creature.CustomName,
                    creature.Id.ToString(),
                    FormatPosition(creature.SourcePosition),
                    reason));
        }

        /// <summary>
        /// Returns the tameable text, or "-" when there is no Tameable or the text is blank.
        /// </summary>
        private static string GetCustomName(Tameable tameable)
        {
            return tameable != null && !string.IsNullOrWhiteSpace(tameable.GetText())
                ? tameable.GetText()
                : "-";
        }

        private static string FormatPosition(Vector3 position)
        {
            return CreatureTeleportDiagnostics.FormatPosition(position.x, position.y, position.z);
        }

        /// <summary>
        /// An enemy here is untamed, has a MonsterAI that is alerted, and is hostile to the player
        /// according to BaseAI.IsEnemy. Characters without a MonsterAI never qualify.
        /// </summary>
        private static bool IsEligibleEnemy(Character character, Player player)
        {
            return (!character.IsTamed()
                    && character.GetComponent<MonsterAI>() is { } monsterAi
                    && monsterAi.IsAlerted()
                    && BaseAI.IsEnemy(player, character));
        }

        /// <summary>
        /// Tries candidate points around the player and returns the first one that passes every
        /// check. Failures are recorded in a probe. The failure reason carries the probe summary,
        /// capsule kind and settings only when diagnostics and skipped-animal logging are both on.
        /// </summary>
        private static bool TryFindSafePlacement(
            Player player,
            PendingCreature creature,
            CreatureConfig config,
            TransportTransitionKind transitionKind,
            IReadOnlyCollection<Vector3> reservedPlacements,
            int animalIndex,
            CreatureTransportMetrics metrics,
            out Vector3 placement,
            out string failureReason)
        {
            // Enemies and allies each have their own placement settings.
            CreaturePlacementConfig placementConfig = creature.IsEnemy
                ? config.Enemies.Placement
                : config.Allies.Placement;
            // Basements use the basement radius, portals the general radius, and every other
            // transition kind the dungeon radius.
            float radius = transitionKind == TransportTransitionKind.Basement
                ? placementConfig.Basements.Radius
                : transitionKind == TransportTransitionKind.Portal
                    ? placementConfig.Radius
                    : placementConfig.Dungeons.Radius;
            // Ring count covers the span from DistanceFromPlayer out to radius in Spacing steps,
            // with 0.001 absorbing float error. For example, radius 5, distance 2 and spacing 1.5
            // give floor(3.001 / 1.5) + 1 = 3 rings and max(12, 21) = 21 attempts. A radius equal
            // to the distance gives one ring and 12 attempts.
            int ringCount = Mathf.Max(1, Mathf.FloorToInt(
                (radius - placementConfig.DistanceFromPlayer + 0.001f) / placementConfig.Spacing) + 1);
            int attempts = Mathf.Max(PlacementAttemptsPerAnimal, ringCount * PositionsPerRing);
            var probe = new CreaturePlacementProbe();
            // Blocker details are captured only when they can appear in the failure reason.
            bool captureClearanceEvidence =
                TeleportCreaturesPlugin.DiagnosticsEnabled &&
                TeleportCreaturesPlugin.LogSkippedAnimals;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                metrics?.RecordCandidateEvaluated();
                Vector3 candidate = CreateCandidate(
                    player.transform.position,
                    player.transform.rotation,
                    placementConfig,
                    animalIndex,
                    attempt);

                // Any candidate beyond the radius horizontally is rejected, whatever slot produced
                // it.
                if (HorizontalDistance(candidate, player.transform.position) > radius)
                {
                    probe.RecordFailure(
                        CreaturePlacementFailure.SearchRadius,
                        candidate.x,
                        candidate.y,
                        candidate.z);
                    continue;
                }

                // Ground lookup can fail or reject for several reasons, which the probe records as
                // distinct failures.
                if (!TryGetGround(
                    candidate,
                    transitionKind,
                    placementConfig.MaximumHeightDifference,
                    out Vector3 groundPosition,
                    out float solidHeight,
                    out CreaturePlacementFailure groundRejection))
                {
                    probe.RecordFailure(groundRejection, candidate.x, candidate.y, candidate.z);
                    continue;
                }

                // Vector3 is a value type, so this copy keeps the height from TryGetGround. The
                // water check uses it even after the capsule adjustment below changes
                // groundPosition.
                Vector3 landingPosition = groundPosition;
                // With a measured capsule, the root height is recomputed from the floor height,
                // the clearance and the rotated endpoint heights. This replaces the fixed lift
                // added in TryGetGround.
                if (creature.ClearanceCapsule is { } clearanceCapsule)
                {
                    Vector3 endpointA = player.transform.rotation * clearanceCapsule.EndpointAFromRoot;
                    Vector3 endpointB = player.transform.rotation * clearanceCapsule.EndpointBFromRoot;
                    groundPosition.y = clearanceCapsule.Shape.RootYForFloor(
                        solidHeight,
                        GroundClearance,
                        endpointA.y,
                        endpointB.y);
                }

                // Leaving a dungeon can require natural ground. The terrain height at the
                // candidate is compared with the solid height found there.
                if (transitionKind == TransportTransitionKind.DungeonExit
                    && placementConfig.Dungeons.RequireNaturalGroundOnExit
                    && !CreaturePlacementPolicy.IsNaturalGround(
                        ZoneSystem.instance.GetGroundHeight(candidate),
                        solidHeight))
                {
                    probe.RecordFailure(
                        CreaturePlacementFailure.NaturalGround,
                        candidate.x,
                        candidate.y,
                        candidate.z,
                        solidHeight);
                    continue;
                }
                // Basements skip the clearance test unless their settings require it; every other
                // transition always tests it.
                if ((transitionKind != TransportTransitionKind.Basement
                        || placementConfig.Basements.RequireClearance)
                    && !HasCreatureClearance(
                        creature,
                        groundPosition,
                        player.transform.rotation,
                        metrics,
                        captureClearanceEvidence,
                        out Collider firstClearanceBlocker,
                        out float clearanceCapsuleRadius,
                        out float clearanceCapsuleHeight))
                {
                    probe.RecordClearanceFailure(
                        candidate.x,
                        candidate.y,
                        candidate.z,
                        solidHeight,
                        clearanceCapsuleRadius,
                        clearanceCapsuleHeight,
                        firstClearanceBlocker);
                    continue;
                }
                // Water policy is checked at the unadjusted landing point.
                if (!MatchesWaterPolicy(landingPosition, placementConfig.Water))
                {
                    probe.RecordFailure(
                        CreaturePlacementFailure.WaterPolicy,
                        candidate.x,
                        candidate.y,
                        candidate.z,
                        solidHeight);
                    continue;
                }

                // Spacing is horizontal only and is measured against every position reserved
                // earlier in this arrival.
                var spacingAllowsPlacement = true;
                foreach (Vector3 reservedPosition in reservedPlacements)
                {
                    if (HorizontalDistance(groundPosition, reservedPosition) >= placementConfig.Spacing)
                        continue;
                    spacingAllowsPlacement = false;
                    break;
                }

                if (!spacingAllowsPlacement)
                {
                    probe.RecordFailure(
                        CreaturePlacementFailure.Spacing,
                        candidate.x,
                        candidate.y,
                        candidate.z,
                        solidHeight);
                    continue;
                }

                // First success wins, with an empty failure reason.
                placement = groundPosition;
                failureReason = string.Empty;
                return true;
            }

            placement = default;
            if (TeleportCreaturesPlugin.DiagnosticsEnabled
                && TeleportCreaturesPlugin.LogSkippedAnimals)
            {
                string failureSummary = probe.FormatSummary();
                // The pattern confirms a reference was stored, and the Unity != check also rejects
                // a collider destroyed since.
                if (probe.FirstClearanceBlocker is Collider firstClearanceBlocker
                    && firstClearanceBlocker != null)
                {
                    failureSummary +=
                        "; firstClearanceBlocker=" +
                        FormatClearanceBlocker(firstClearanceBlocker);
                }
                // Extends the probe summary with whether a measured or fallback capsule was used
                // and the radius, spacing, height and water settings.
                failureReason =
                    failureSummary +
                    $"; clearanceShape={(creature.ClearanceCapsule.HasValue ? "physical" : "legacy-fallback")}" +
                    $", configuredRadius={radius:0.##}, spacing={placementConfig.Spacing:0.##}" +
                    $", maxHeightDifference={placementConfig.MaximumHeightDifference:0.##}" +
                    $", water={placementConfig.Water}";
            }
            else
            {
                // Short reason used when detailed diagnostics are off.
                failureReason = "no safe landing location was found";
            }
            return false;
        }

        /// <summary>
        /// Turns an attempt into a world point. A slot from GetCandidateSlot gives a ring and an
        /// angle; the ring sets the distance. For example, slot 9 with 7 per ring is ring 2 at
        /// DistanceFromPlayer + Spacing. The forward offset is turned by the angle around up, then
        /// by the player's rotation.
        /// </summary>
        private static Vector3 CreateCandidate(
            Vector3 playerPosition,
            Quaternion rotation,
            CreaturePlacementConfig config,
            int animalIndex,
            int attempt)
        {
            int slotIndex = CreaturePlacementPolicy.GetCandidateSlot(
                animalIndex,
                attempt,
                PositionsPerRing);
            int ringIndex = slotIndex / PositionsPerRing + 1;
            float ringDistance = config.DistanceFromPlayer + (ringIndex - 1) * config.Spacing;
            float angle = CreaturePlacementPolicy.GetForwardSearchAngle(
                slotIndex,
                PositionsPerRing,
                ForwardHalfAngleDegrees);
            Vector3 offset = rotation * (Quaternion.Euler(0.0f, angle, 0.0f) * Vector3.forward * ringDistance);
            return playerPosition + offset;
        }

        /// <summary>
        /// Finds the floor height for a candidate and a landing root GroundClearance above it, or
        /// names why none applies. On failure, solid height is 0 and the position is default. Only
        /// the basement branch reads maximumHeightDifference.
        /// </summary>
        private static bool TryGetGround(
            Vector3 candidate,
            TransportTransitionKind transitionKind,
            float maximumHeightDifference,
            out Vector3 groundPosition,
            out float solidHeight,
            out CreaturePlacementFailure failureReason)
        {
            // When the policy keeps the player's own level, the candidate's height is used
            // directly with no terrain query.
            if (CreaturePlacementPolicy.UsesNativePlayerLevel(
                transitionKind == TransportTransitionKind.Basement))
            {
                groundPosition = new Vector3(candidate.x, candidate.y + GroundClearance, candidate.z);
                solidHeight = candidate.y;
                failureReason = CreaturePlacementFailure.SearchRadius;
                return true;
            }

            if (ZoneSystem.instance == null)
            {
                groundPosition = default;
                solidHeight = 0.0f;
                failureReason = CreaturePlacementFailure.TerrainUnavailable;
                return false;
            }

            // Dungeon entry first tries a dungeon floor. A floor found more than 3.0 away from the
            // candidate's height is rejected instead of falling back to terrain.
            if (transitionKind == TransportTransitionKind.DungeonEntry
                && ZoneSystem.instance.FindFloor(candidate, out float dungeonFloorHeight))
            {
                if (!CreaturePlacementPolicy.IsOnPlayerLevel(
                    candidate.y,
                    dungeonFloorHeight,
                    MaximumDungeonFloorHeightDifference))
                {
                    groundPosition = default;
                    solidHeight = 0.0f;
                    failureReason = CreaturePlacementFailure.DungeonFloorLevel;
                    return false;
                }

                solidHeight = CreaturePlacementPolicy.SelectLandingHeight(
                    true,
                    dungeonFloorHeight,
                    0.0f);
                groundPosition = new Vector3(
                    candidate.x,
                    solidHeight + GroundClearance,
                    candidate.z);
                failureReason = CreaturePlacementFailure.SearchRadius;
                return true;
            }

            // Without a floor the solid height and normal from the zone system are used. If that
            // query fails, the candidate is reported as TerrainUnavailable.
            if (!ZoneSystem.instance.GetSolidHeight(
                candidate,
                out float groundHeight,
                out Vector3 normal,
                out _))
            {
                groundPosition = default;
                solidHeight = 0.0f;
                failureReason = CreaturePlacementFailure.TerrainUnavailable;
                return false;
            }

            // Basement ground must sit within the configured height difference of the candidate's
            // level.
            if (transitionKind == TransportTransitionKind.Basement
                && !CreaturePlacementPolicy.IsOnPlayerLevel(
                    candidate.y,
                    groundHeight,
                    maximumHeightDifference))
            {
                groundPosition = default;
                solidHeight = 0.0f;
                failureReason = CreaturePlacementFailure.BasementLevel;
                return false;
            }

            // Dungeon entry without a floor accepts terrain height only when
            // CanUseDungeonFallbackHeight allows it within the fixed 3.0 tolerance.
            if (transitionKind == TransportTransitionKind.DungeonEntry
                && !CreaturePlacementPolicy.CanUseDungeonFallbackHeight(
                    candidate.y,
                    groundHeight,
                    MaximumDungeonFloorHeightDifference))
            {
                groundPosition = default;
                solidHeight = 0.0f;
                failureReason = CreaturePlacementFailure.DungeonFallbackLevel;
                return false;
            }

            // The slope test runs last, after every level test has passed.
            if (Vector3.Angle(normal, Vector3.up) > MaximumSlopeDegrees)
            {
                groundPosition = default;
                solidHeight = 0.0f;
                failureReason = CreaturePlacementFailure.SlopeTooSteep;
                return false;
            }

            groundPosition = new Vector3(candidate.x, groundHeight + GroundClearance, candidate.z);
            solidHeight = CreaturePlacementPolicy.SelectLandingHeight(
                false,
                0.0f,
                groundHeight);
            failureReason = CreaturePlacementFailure.SearchRadius;
            return true;
        }

        /// <summary>
        /// Tests whether the creature's capsule at the landing point overlaps anything in the
        /// clearance layers, ignoring triggers. The capsule's radius and height are always returned
        /// for the probe, and a blocker only when evidence is requested.
        /// </summary>
        private static bool HasCreatureClearance(
            PendingCreature creature,
            Vector3 groundPosition,
            Quaternion destinationRotation,
            CreatureTransportMetrics metrics,
            bool captureEvidence,
            out Collider firstBlocker,
            out float capsuleRadius,
            out float capsuleHeight)
        {
            metrics?.RecordClearanceCheck();
            Vector3 topSphereCenter;
            Vector3 bottomSphereCenter;
            // A measured capsule's endpoints are rotated by the destination rotation and added to
            // the landing root.
            if (creature.ClearanceCapsule is { } clearanceCapsule)
            {
                capsuleRadius = clearanceCapsule.Shape.Radius;
                capsuleHeight = clearanceCapsule.Shape.Height;
                topSphereCenter = groundPosition +
                    destinationRotation * clearanceCapsule.EndpointAFromRoot;
                bottomSphereCenter = groundPosition +
                    destinationRotation * clearanceCapsule.EndpointBFromRoot;
            }
            else
            {
                // Fallback when no capsule was measured, built from 90 percent of the character's
                // radius and height. For example, radius 0.5 and height 1.8 give a 0.45 radius and
                // 1.62 height, with sphere centres 0.45 and 1.17 above the landing point.
                capsuleRadius = Mathf.Max(0.2f, creature.Radius * 0.9f);
                capsuleHeight = Mathf.Max(capsuleRadius * 2f, creature.Height * 0.9f);
                topSphereCenter = groundPosition + Vector3.up * capsuleRadius;
                bottomSphereCenter = groundPosition + Vector3.up * (capsuleHeight - capsuleRadius);
            }

            // Fills the shared buffer and returns how many colliders it wrote.
            int hitCount = Physics.OverlapCapsuleNonAlloc(
                topSphereCenter,
                bottomSphereCenter,
                capsuleRadius,
                ClearanceBuffer,
                CreatureClearanceLayerMask,
                QueryTriggerInteraction.Ignore);
            // A blocker is reported only with evidence on and a hit count above zero and below the
            // buffer length; otherwise it is null.
            firstBlocker = captureEvidence && hitCount > 0 && hitCount < ClearanceBuffer.Length
                ? ClearanceBuffer[0]
                : null;
            return CreaturePlacementPolicy.IsClearanceFree(hitCount, ClearanceBuffer.Length);
        }

        /// <summary>
        /// Measures the character's capsule collider in world scale. The endpoints are kept
        /// relative to the character's root and rotation, so arrival can re-apply them under the
        /// player's rotation. Returns null when there is no collider, the shape cannot be built,
        /// the axis is unknown, or an endpoint is not finite.
        /// </summary>
        private static CreatureClearanceCapsule? CaptureClearanceCapsule(Character character)
        {
            CapsuleCollider collider = character.m_collider;
            if (collider is null)
                return null;

            Transform colliderTransform = collider.transform;
            Vector3 worldScale = colliderTransform.lossyScale;
            if (!CreatureClearanceShape.TryCreate(
                    collider.radius,
                    collider.height,
                    worldScale.x,
                    worldScale.y,
                    worldScale.z,
                    out CreatureClearanceShape shape))
                return null;

            Vector3 localAxis;
            // CapsuleCollider.direction is 0, 1 or 2 for the X, Y or Z axis; any other value
            // yields no capsule.
            switch (collider.direction)
            {
                case 0:
                    localAxis = Vector3.right;
                    break;
                case 1:
                    localAxis = Vector3.up;
                    break;
                case 2:
                    localAxis = Vector3.forward;
                    break;
                default:
                    return null;
            }

            // The collider centre goes into world space, then into the root's frame by removing
            // root position and rotation.
            Vector3 colliderCenter = colliderTransform.TransformPoint(collider.center);
            Quaternion inverseRootRotation = Quaternion.Inverse(character.transform.rotation);
            Vector3 centerFromRoot = inverseRootRotation * (colliderCenter - character.transform.position);
            // The half segment runs along the collider's axis in world rotation and is then
            // brought into the root frame. The two endpoints lie either side of the centre.
            Vector3 axisOffset = colliderTransform.rotation * (localAxis * shape.HalfSegment);
            Vector3 localAxisOffset = inverseRootRotation * axisOffset;
            Vector3 endpointAFromRoot = centerFromRoot - localAxisOffset;
            Vector3 endpointBFromRoot = centerFromRoot + localAxisOffset;
            return IsFinite(endpointAFromRoot) && IsFinite(endpointBFromRoot)
                ? new CreatureClearanceCapsule(shape, endpointAFromRoot, endpointBFromRoot)
                : null;
        }

        /// <summary>
        /// A vector is finite only when all three components are neither NaN nor infinite.
        /// </summary>
        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Describes a blocking collider by its name, parent, root, collider type and layer, each
        /// trimmed by BoundDiagnosticName.
        /// </summary>
        private static string FormatClearanceBlocker(Collider blocker)
        {
            GameObject blockerObject = blocker.gameObject;
            Transform parent = blockerObject.transform.parent;
            Transform root = blockerObject.transform.root;
            int layer = blockerObject.layer;
            return
                $"name={BoundDiagnosticName(blockerObject.name)}" +
                $", parent={BoundDiagnosticName(parent != null ? parent.name : "-")}" +
                $", root={BoundDiagnosticName(root.name)}" +
                $", type={blocker.GetType().Name}, " +
                $"layer={BoundDiagnosticName(LayerMask.LayerToName(layer))}({layer})";
        }

        /// <summary>
        /// Empty or null names become "-". Line breaks turn into spaces so the log stays on one
        /// line, and text is cut to 64 characters.
        /// </summary>
        private static string BoundDiagnosticName(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "-";
            string singleLine = value
                .Replace('\r', ' ')
                .Replace('\n', ' ');
            return singleLine.Length <= 64
                ? singleLine
                : singleLine.Substring(0, 64);
        }

        /// <summary>
        /// A point counts as in water when any live volume's surface is more than WaterClearance
        /// above it. Allow accepts either case, Require needs water, and every other value needs
        /// dry ground.
        /// </summary>
        private static bool MatchesWaterPolicy(Vector3 groundPosition, WaterPolicy policy)
        {
            var onWater = false;
            foreach (WaterVolume volume in WaterVolume.Instances)
            {
                if (volume == null)
                    continue;

                if (volume.GetWaterSurface(groundPosition, Time.time) <= groundPosition.y + WaterClearance)
                    continue;

                onWater = true;
                break;
            }

            return policy switch
            {
                WaterPolicy.Allow => true,
                WaterPolicy.Require => onWater,
                _ => !onWater
            };
        }

        /// <summary>
        /// The parameters are copies, so flattening y never touches the caller's vectors.
        /// </summary>
        private static float HorizontalDistance(Vector3 first, Vector3 second)
        {
            first.y = 0.0f;
            second.y = 0.0f;
            return Vector3.Distance(first, second);
        }

        /// <summary>
        /// Squared version of HorizontalDistance, for comparison against squared radii.
        /// </summary>
        private static float HorizontalDistanceSquared(Vector3 first, Vector3 second)
        {
            first.y = 0.0f;
            second.y = 0.0f;
            return (first - second).sqrMagnitude;
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. For example, 25,000 ticks at a frequency of
        /// 10,000,000 gives 2.5 ms.
        /// </summary>
        private static double GetElapsedMilliseconds(long startTimestamp)
        {
            return (Stopwatch.GetTimestamp() - startTimestamp)
                * 1000.0d
                / Stopwatch.Frequency;
        }

        /// <summary>
        /// Appends the portal prefab and tag, plus the ids of the server and player ally portal
        /// rules chosen for that portal, or "default" when none match. Non-portal captures pass
        /// null and get an empty string.
        /// </summary>
        private static string FormatPortalRule(
            EffectiveCreaturePolicy policy,
            PortalContext context)
        {
            if (context == null)
                return string.Empty;
            PortalRuleConfig serverRule = PortalRuleResolver.Select(
                policy.ServerPolicy.Allies.Teleport.Portals,
                context);
            PortalRuleConfig playerRule = PortalRuleResolver.Select(
                policy.PlayerPreferences.Allies.Teleport.Portals,
                context);
            return $", portalPrefab={context.PrefabName}, portalTag={context.Tag}" +
                $", serverPortalRule={serverRule?.Id ?? "default"}" +
                $", playerPortalRule={playerRule?.Id ?? "default"}";
        }

        /// <summary>
        /// Everything captured for one player before a transition, and read back on arrival. It
        /// holds the creatures, the transition kind, the portal context, positions, metrics and
        /// capture time.
        /// </summary>
        private sealed class PendingTransport
        {
            public PendingTransport(
                IReadOnlyList<PendingCreature> creatures,
                TransportTransitionKind transitionKind,
                PortalContext portalContext,
                Vector3 playerSourcePosition,
                Vector3 requestedDestination,
                CreatureTransportMetrics metrics,
                double captureElapsedMilliseconds)
            {
                Creatures = creatures;
                TransitionKind = transitionKind;
                PortalContext = portalContext;
                PlayerSourcePosition = playerSourcePosition;
                RequestedDestination = requestedDestination;
                Metrics = metrics;
                CaptureElapsedMilliseconds = captureElapsedMilliseconds;
            }

            public IReadOnlyList<PendingCreature> Creatures { get; }
            public TransportTransitionKind TransitionKind { get; }
            public PortalContext PortalContext { get; }
            public Vector3 PlayerSourcePosition { get; }
            public Vector3 RequestedDestination { get; }
            public CreatureTransportMetrics Metrics { get; }
            public double CaptureElapsedMilliseconds { get; }
        }

        /// <summary>
        /// Snapshot of one captured creature. It records its id, names, source position and
        /// instance, size, tameable with its saved unsummon distance, side, and measured capsule.
        /// </summary>
        private sealed class PendingCreature
        {
            public PendingCreature(
                ZDOID id,
                string prefabName,
                string customName,
                Vector3 sourcePosition,
                Character sourceInstance,
                float radius,
                float height,
                Tameable tameable,
                float originalUnsummonDistance,
                bool isEnemy,
                CreatureClearanceCapsule? clearanceCapsule)
            {
                Id = id;
                PrefabName = prefabName;
                CustomName = customName;
                SourcePosition = sourcePosition;
                SourceInstance = sourceInstance;
                Radius = radius;
                Height = height;
                Tameable = tameable;
                OriginalUnsummonDistance = originalUnsummonDistance;
                IsEnemy = isEnemy;
                ClearanceCapsule = clearanceCapsule;
            }

            public ZDOID Id { get; }
            public string PrefabName { get; }
            public string CustomName { get; }
            public Vector3 SourcePosition { get; }
            public Character SourceInstance { get; }
            public float Radius { get; }
            public float Height { get; }
            public Tameable Tameable { get; }
            public float OriginalUnsummonDistance { get; }
            public bool IsEnemy { get; }
            public CreatureClearanceCapsule? ClearanceCapsule { get; }
        }

        /// <summary>
        /// Capsule shape plus both sphere endpoints relative to the creature's root and rotation.
        /// </summary>
        private readonly struct CreatureClearanceCapsule
        {
            public CreatureClearanceCapsule(
                CreatureClearanceShape shape,
                Vector3 endpointAFromRoot,
                Vector3 endpointBFromRoot)
            {
                Shape = shape;
                EndpointAFromRoot = endpointAFromRoot;
                EndpointBFromRoot = endpointBFromRoot;
            }

            public CreatureClearanceShape Shape { get; }
            public Vector3 EndpointAFromRoot { get; }
            public Vector3 EndpointBFromRoot { get; }
        }
    }
}
