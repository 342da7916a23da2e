/*
 * Carries a player's tamed followers and alerted hostile creatures across portal, dungeon and
 * basement transitions. CaptureEligibleAllies runs before the native teleport: it scans every
 * character, tries to claim ownership of those passing policy and range checks, suspends allies'
 * unsummon distance, and stores one PendingTransport keyed by the player's ZDOID.
 * CompleteAfterNativeArrival removes that entry, rechecks each creature, and searches rings of
 * candidate spots ahead of the player for ground, clearance, water and spacing. It then writes the
 * new pose to the network record and any live instance. Every path restores the suspended
 * distances. Read-only counters with a short-lived cache supply portal preview numbers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Branomex.Shared.ConfigValues;
using UnityEngine;

namespace TeleportCreatures
{
    internal static class AllyTransport
    {
        /// <summary>
        /// Snapshot of one player's capture, held in PendingByPlayer between the pre-teleport scan
        /// and CompleteAfterNativeArrival. PlayerSourcePosition feeds the completion log.
        /// PortalContext is used again on arrival for the eligibility recheck. Metrics is null
        /// unless profiling was on when the capture ran. CaptureElapsedMilliseconds is reported
        /// next to the arrival time in the profile line.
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
        /// Per-creature record frozen at capture. SourceInstance is tried first on arrival and Id
        /// is the fallback lookup. Tameable and OriginalUnsummonDistance let the suspended unsummon
        /// distance be written back. IsEnemy picks the enemy or ally rules for every later step. A
        /// null ClearanceCapsule means the collider could not be measured, which switches placement
        /// to the radius and height estimate.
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
        /// Collider capsule stored as two segment endpoints relative to the creature root,
        /// expressed in the creature's own rotation frame. Multiplying them by any destination
        /// rotation therefore reproduces the capsule's pose around a new root position.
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

        /// <summary>
        /// Lower bound on placement tries. TryFindSafePlacement uses this or rings times
        /// PositionsPerRing, whichever is larger.
        /// </summary>
        private const int PlacementAttemptsPerAnimal = 12;
        /// <summary>
        /// Candidate slots per ring: slot / 7 picks the ring, so slots 0 to 6 fall on ring 1 and
        /// slots 7 to 13 fall on ring 2.
        /// </summary>
        private const int PositionsPerRing = 7;
        /// <summary>
        /// Passed as the half-angle argument when the yaw of each candidate slot is computed. The
        /// yaw is then applied around the player's facing.
        /// </summary>
        private const float ForwardHalfAngleDegrees = 75f;
        /// <summary>
        /// A ground normal more than this many degrees from world up rejects a candidate, on both
        /// the ray path and the solid-height path.
        /// </summary>
        private const float MaximumSlopeDegrees = 35f;
        /// <summary>
        /// Height added above the sampled solid surface when building a landing position. It is
        /// also passed to the capsule floor calculation.
        /// </summary>
        private const float GroundClearance = 0.1f;
        /// <summary>
        /// Water must rise more than this above the landing height before the spot counts as wet
        /// for the water policy.
        /// </summary>
        private const float WaterClearance = 0.25f;
        /// <summary>
        /// Largest vertical gap accepted between candidate and dungeon floor on dungeon entry. It
        /// applies both to found floors and to the solid-height fallback.
        /// </summary>
        private const float MaximumDungeonFloorHeightDifference = 3f;
        /// <summary>
        /// Ring spacing is the effective radius times this value. For example, a 0.4 radius gives
        /// 1.0 between rings.
        /// </summary>
        private const float SpacingMultiplier = 2.5f;
        /// <summary>
        /// Size of the shared overlap buffer. The overlap count and this length go to
        /// IsClearanceFree together.
        /// </summary>
        private const int ClearanceBufferSize = 32;
        /// <summary>
        /// Extra height, above and below the allowed height difference, that the downward surface
        /// ray also covers.
        /// </summary>
        private const float SurfaceProbeMargin = 1f;
        /// <summary>
        /// Most surface hits kept per ray. Hits beyond this are dropped by RaycastNonAlloc.
        /// </summary>
        private const int SurfaceHitBufferSize = 32;

        /// <summary>
        /// Shared scratch arrays reused by every surface probe. SurfaceHeightBuffer mirrors the hit
        /// heights so the nearest-surface search can work on plain floats. Both arrays are static,
        /// so their contents are overwritten by the next probe and are only meaningful within one
        /// TryGetPlayerLevelGround call.
        /// </summary>
        private static readonly RaycastHit[] SurfaceHitBuffer = new RaycastHit[SurfaceHitBufferSize];
        private static readonly float[] SurfaceHeightBuffer = new float[SurfaceHitBufferSize];

        /// <summary>
        /// Layers that can block a clearance check. The value is built once, when the class is
        /// first used, from a fixed starting mask and the Water and viewblock mask given to the
        /// policy filter.
        /// </summary>
        private static readonly int CreatureClearanceLayerMask =
            CreaturePlacementPolicy.FilterClearanceLayerMask(
                -5,
                LayerMask.GetMask("Water", "viewblock"));

        /// <summary>
        /// Holds at most one pending transport per player ZDOID. A new capture overwrites the
        /// entry, so an older entry must have its unsummon distances restored before it is
        /// replaced.
        /// </summary>
        private static readonly Dictionary<ZDOID, PendingTransport> PendingByPlayer =
            new Dictionary<ZDOID, PendingTransport>();
        /// <summary>
        /// Shared overlap results for HasCreatureClearance. They are overwritten on every check.
        /// </summary>
        private static readonly Collider[] ClearanceBuffer = new Collider[ClearanceBufferSize];
        /// <summary>
        /// Preview counts cached against keys built from player, network, portal, policy and
        /// message modes. It is constructed with 0.25 and read and written with Time.time, so that
        /// lifetime is in the same seconds.
        /// </summary>
        private static readonly Branomex.Shared.Timing.TimedContextCache<
            CreaturePreviewCacheKey,
            CreaturePreviewCounts> PortalPreviewCache =
            new Branomex.Shared.Timing.TimedContextCache<
                CreaturePreviewCacheKey,
                CreaturePreviewCounts>(0.25);
        /// <summary>
        /// Last key stored in the cache. InvalidatePortalPreviewCounts uses it to tell whether a
        /// given portal owns the cached counts. It is null after any clear.
        /// </summary>
        private static CreaturePreviewCacheKey? _cachedPortalPreviewKey;

        /// <summary>
        /// Counts tamed characters in the ally search cylinder around the player that the policy
        /// allows for this portal. It has no cache and no side effects. It returns 0 when the
        /// plugin is off, the local client does not own the player, the portal context is unusable,
        /// or allies are not scanned for portals.
        /// </summary>
        public static int CountEligibleAllies(Player player, PortalContext portalContext)
        {
            if (!TeleportCreaturesPlugin.IsEnabled ||
                !player.IsOwner() ||
                !portalContext.IsUsable)
            {
                return 0;
            }

            EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
            if (!policy.ShouldScanAlliesFor(
                TransportTransitionKind.Portal,
                TeleportCreaturesPlugin.BasementsInstalled))
            {
                return 0;
            }

            float maximumDistance = policy.GetAllySearchRadius();
            float maximumHeightDifference = policy.GetAllySearchHeightRadius();
            // Comparing squared horizontal distances avoids a square root per character. A radius
            // of 20 compares against 400.
            float maximumDistanceSquared = maximumDistance * maximumDistance;
            int eligibleAllies = 0;

            // Cheap checks run first: null, tamed and network validity, then horizontal range,
            // then vertical range. Component lookups and the policy call happen only for
            // characters inside the cylinder.
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null ||
                    !character.IsTamed() ||
                    character.m_nview == null ||
                    !character.m_nview.IsValid() ||
                    HorizontalDistanceSquared(
                        character.transform.position,
                        player.transform.position) > maximumDistanceSquared ||
                    Mathf.Abs(
                        character.transform.position.y -
                        player.transform.position.y) >
                        maximumHeightDifference)
                {
                    continue;
                }

                Tameable tameable = character.GetComponent<Tameable>();
                MonsterAI monsterAI = character.GetComponent<MonsterAI>();
                // A character without MonsterAI yields a null target here, which does not equal
                // the player's object, so followsPlayer is false.
                bool followsPlayer =
                    monsterAI?.GetFollowTarget() == player.gameObject;
                // A name counts only if it contains a non-whitespace character.
                bool hasCustomName =
                    tameable != null &&
                    !string.IsNullOrWhiteSpace(tameable.GetText());

                if (policy.IsAllowed(
                    character.m_nview.GetPrefabName(),
                    isTamed: true,
                    followsPlayer,
                    hasCustomName,
                    portalContext))
                {
                    eligibleAllies++;
                }
            }

            return eligibleAllies;
        }

        /// <summary>
        /// Returns ally and enemy counts for the portal hover display. A cached result is reused
        /// while the key matches and its time has not run out. Every early return clears the cache,
        /// so an unusable or switched-off state never leaves old numbers behind to be served later.
        /// </summary>
        public static CreaturePreviewCounts GetPortalPreviewCounts(
            Player player,
            TeleportWorld portal,
            PortalContext portalContext)
        {
            EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
            AllyTransportMessageMode allyMode =
                TeleportCreaturesPlugin.AllyTransportMessageMode;
            AllyTransportMessageMode enemyMode =
                TeleportCreaturesPlugin.EnemyTransportMessageMode;
            // A side is counted only when its message mode is not Off and the policy scans that
            // side for portals. Both flags are computed before the guards because they are part of
            // the cache key.
            bool countAllies = allyMode != AllyTransportMessageMode.Off &&
                policy.ShouldScanAlliesFor(
                    TransportTransitionKind.Portal,
                    TeleportCreaturesPlugin.BasementsInstalled);
            bool countEnemies = enemyMode != AllyTransportMessageMode.Off &&
                policy.ShouldScanEnemiesFor(
                    TransportTransitionKind.Portal,
                    TeleportCreaturesPlugin.BasementsInstalled);
            if (!TeleportCreaturesPlugin.IsEnabled ||
                player == null ||
                !player.IsOwner() ||
                portal == null ||
                !portalContext.IsUsable)
            {
                ClearPortalPreviewCache();
                return default;
            }

            if (!countAllies && !countEnemies)
            {
                ClearPortalPreviewCache();
                return default;
            }

            // Every input that changes the answer is part of the key. Switching portal, portal
            // tag, policy or any message mode therefore produces a miss and a fresh scan rather
            // than a stale count.
            var key = new CreaturePreviewCacheKey(
                player,
                ZNet.instance,
                portal,
                policy,
                portalContext.PrefabName,
                portalContext.Tag,
                countAllies,
                allyMode,
                policy.PlayerPreferences.Allies.Mode,
                countEnemies,
                enemyMode,
                policy.ServerPolicy.Enemies.Mode);
            // Time.time is read once, so the lookup and the store below use the same timestamp.
            double now = Time.time;
            if (PortalPreviewCache.TryGet(key, now, out CreaturePreviewCounts cached))
            {
                return cached;
            }

            // Radii are squared once here rather than inside the per-character predicates.
            float allyRadiusSquared =
                policy.GetAllySearchRadius() *
                policy.GetAllySearchRadius();
            float allyHeightRadius = policy.GetAllySearchHeightRadius();
            float enemyRadiusSquared =
                policy.GetEnemySearchRadius() *
                policy.GetEnemySearchRadius();
            float enemyHeightRadius = policy.GetEnemySearchHeightRadius();
            Vector3 playerPosition = player.transform.position;

            // Both predicates are passed as lambdas that capture the precomputed limits and player
            // position, together with the two flags that say which sides are wanted.
            CreaturePreviewCounts result = CreaturePreviewCountCalculator.Count(
                Character.GetAllCharacters(),
                countAllies,
                countEnemies,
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
            // The key is remembered after storing so that a later portal-specific invalidation can
            // match it.
            PortalPreviewCache.Store(key, now, result);
            _cachedPortalPreviewKey = key;
            return result;
        }

        /// <summary>
        /// Drops cached preview counts. With no portal argument, or when nothing is cached,
        /// everything is cleared. With a portal, the cache is kept only if the remembered key
        /// belongs to another portal. Example: counts cached for portal A; invalidating for portal
        /// B returns early, while invalidating for A clears.
        /// </summary>
        public static void InvalidatePortalPreviewCounts(
            TeleportWorld portal = null)
        {
            if (portal != null &&
                _cachedPortalPreviewKey is CreaturePreviewCacheKey key &&
                !key.IsForPortal(portal))
            {
                return;
            }

            ClearPortalPreviewCache();
        }

        /// <summary>
        /// Clears the cache and the remembered key together so the two never disagree.
        /// </summary>
        private static void ClearPortalPreviewCache()
        {
            PortalPreviewCache.Clear();
            _cachedPortalPreviewKey = null;
        }

        /// <summary>
        /// Ally predicate for the preview. It applies the same tests as CountEligibleAllies but
        /// takes the player position and squared radius precomputed by GetPortalPreviewCounts. Both
        /// range bounds are inclusive.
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
            if (character == null ||
                !character.IsTamed() ||
                character.m_nview == null ||
                !character.m_nview.IsValid())
            {
                return false;
            }

            Vector3 position = character.transform.position;
            if (HorizontalDistanceSquared(position, playerPosition) >
                    horizontalRadiusSquared ||
                Mathf.Abs(position.y - playerPosition.y) > verticalRadius)
            {
                return false;
            }

            Tameable tameable = character.GetComponent<Tameable>();
            MonsterAI monsterAI = character.GetComponent<MonsterAI>();
            bool followsPlayer =
                monsterAI?.GetFollowTarget() == player.gameObject;
            bool hasCustomName =
                tameable != null &&
                !string.IsNullOrWhiteSpace(tameable.GetText());
            return policy.IsAllowed(
                character.m_nview.GetPrefabName(),
                isTamed: true,
                followsPlayer,
                hasCustomName,
                portalContext);
        }

        /// <summary>
        /// Enemy predicate for the preview: a valid network view, an alerted untamed hostile,
        /// allowed by enemy policy, then inside the enemy cylinder. Both range bounds are
        /// inclusive.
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
            if (character == null ||
                character.m_nview == null ||
                !character.m_nview.IsValid() ||
                !IsEligibleEnemy(character, player) ||
                !policy.IsEnemyAllowed(
                    character.m_nview.GetPrefabName(),
                    portalContext))
            {
                return false;
            }

            Vector3 position = character.transform.position;
            return HorizontalDistanceSquared(position, playerPosition) <=
                       horizontalRadiusSquared &&
                   Mathf.Abs(position.y - playerPosition.y) <= verticalRadius;
        }

        /// <summary>
        /// Overload that passes true, so enemy portal transport must be enabled before anything is
        /// counted.
        /// </summary>
        public static int CountEligibleEnemies(
            Player player,
            PortalContext portalContext)
        {
            return CountEligibleEnemies(player, portalContext, true);
        }

        /// <summary>
        /// Counts alerted hostile creatures in the enemy search cylinder. The flag is only
        /// forwarded to ShouldCountEnemiesForPortal; the loop itself runs the same way either way.
        /// </summary>
        public static int CountEligibleEnemies(
            Player player,
            PortalContext portalContext,
            bool requirePortalTransportEnabled)
        {
            if (!TeleportCreaturesPlugin.IsEnabled ||
                !player.IsOwner() ||
                !portalContext.IsUsable)
            {
                return 0;
            }

            EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
            if (!policy.ShouldCountEnemiesForPortal(
                requirePortalTransportEnabled,
                TeleportCreaturesPlugin.BasementsInstalled))
            {
                return 0;
            }

            float maximumDistance = policy.GetEnemySearchRadius();
            float maximumDistanceSquared = maximumDistance * maximumDistance;
            float maximumHeightDifference = policy.GetEnemySearchHeightRadius();
            int eligibleEnemies = 0;

            foreach (Character character in Character.GetAllCharacters())
            {
                // Policy checks run before the range checks here, so the enemy test and prefab
                // lookup run for every valid character.
                if (character == null ||
                    character.m_nview == null ||
                    !character.m_nview.IsValid() ||
                    !IsEligibleEnemy(character, player) ||
                    !policy.IsEnemyAllowed(
                        character.m_nview.GetPrefabName(),
                        portalContext) ||
                    HorizontalDistanceSquared(
                        character.transform.position,
                        player.transform.position) > maximumDistanceSquared ||
                    Mathf.Abs(
                        character.transform.position.y -
                        player.transform.position.y) > maximumHeightDifference)
                {
                    continue;
                }

                eligibleEnemies++;
            }

            return eligibleEnemies;
        }

        /// <summary>
        /// Runs before the native teleport. It either builds the player's pending list or clears
        /// it. A skipped or switched-off run still clears any older entry, so a later
        /// CompleteAfterNativeArrival finds nothing to replay. portalContext is required only for
        /// Portal transitions and may be null for the others.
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

            // Portal transitions need a usable context because eligibility and the portal rule
            // both depend on it.
            if (transitionKind == TransportTransitionKind.Portal &&
                (portalContext == null || !portalContext.IsUsable))
            {
                TeleportCreaturesPlugin.LogDiagnostic(
                    "Skipped creature portal transport because the source " +
                    "portal context was unavailable.");
                ClearPendingTransport(player.GetZDOID());
                return;
            }

            EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
            // These flags come from the policy for this transition kind. A side is skipped
            // entirely when its flag is false.
            bool scanAllies = policy.ShouldScanAlliesFor(
                transitionKind,
                TeleportCreaturesPlugin.BasementsInstalled);
            bool scanEnemies = policy.ShouldScanEnemiesFor(
                transitionKind,
                TeleportCreaturesPlugin.BasementsInstalled);

            // Clear any stale plan before a no-op continues through native
            // teleport. An old client result must not be completed later.
            ZDOID playerId = player.GetZDOID();
            if (!scanAllies && !scanEnemies)
            {
                ClearPendingTransport(playerId);
                return;
            }

            // Reconnect or repeated native completion may replace an older
            // transaction. Restore its unsummon distances before the scan reads them.
            if (PendingByPlayer.TryGetValue(playerId, out PendingTransport oldPending))
            {
                RestoreUnsummonDistances(oldPending);
            }

            // Timing starts after the restore, so captureMs covers only the scan. Metrics exist
            // only when profiling is on, and every use goes through ?., so null turns recording
            // off.
            long captureStartedAt = Stopwatch.GetTimestamp();
            CreatureTransportMetrics metrics = TeleportCreaturesPlugin.TransportProfilingEnabled
                ? new CreatureTransportMetrics()
                : null;
            CreatureConfig creatureConfig = policy.ServerPolicy;
            var creatures = new List<PendingCreature>();
            int eligibleAllies = 0;
            int eligibleEnemies = 0;
            int skippedEnemyDistance = 0;
            int skippedEnemyHeight = 0;
            int skippedAllyDistance = 0;
            int skippedAllyHeight = 0;
            int skippedAllyFilter = 0;
            int skippedEnemyFilter = 0;
            foreach (Character character in Character.GetAllCharacters())
            {
                metrics?.RecordCharacterScanned();
                if (character == null ||
                    character.m_nview == null ||
                    !character.m_nview.IsValid())
                {
                    continue;
                }

                // Tamed status is read only when allies are scanned; otherwise isTamed is false
                // and the character can qualify only as an enemy. IsEligibleEnemy rejects tamed
                // characters, so no character counts as both.
                bool isTamed = scanAllies && character.IsTamed();
                string prefabName = character.m_nview.GetPrefabName();
                Tameable tameable = isTamed
                    ? character.GetComponent<Tameable>()
                    : null;
                bool followsPlayer =
                    isTamed &&
                    character.GetComponent<MonsterAI>()
                        ?.GetFollowTarget() ==
                    player.gameObject;
                bool hasCustomName =
                    tameable != null && !string.IsNullOrWhiteSpace(tameable.GetText());
                bool isEligibleEnemy =
                    scanEnemies &&
                    IsEligibleEnemy(character, player) &&
                    policy.IsEnemyAllowed(prefabName, portalContext);
                bool isEligibleAlly =
                    isTamed &&
                    policy.IsAllowed(
                        prefabName,
                        isTamed: true,
                        followsPlayer,
                        hasCustomName,
                        portalContext);
                // Characters that pass neither test are tallied. They count under the ally filter
                // if tamed and allies are scanned, and under the enemy filter otherwise when
                // enemies are scanned.
                if (!isEligibleAlly && !isEligibleEnemy)
                {
                    if (scanAllies && isTamed)
                    {
                        skippedAllyFilter++;
                    }
                    else if (scanEnemies)
                    {
                        skippedEnemyFilter++;
                    }

                    continue;
                }

                // The eligible tallies are taken before the range check, so they include creatures
                // that are then skipped for distance.
                if (isEligibleEnemy)
                {
                    eligibleEnemies++;
                }
                else
                {
                    eligibleAllies++;
                }

                // Each side has its own cylinder: a horizontal radius plus a separate vertical
                // limit. Example: with ally radius 15 and height limit 5, a follower 12 away and 6
                // above the player fails the height test and is tallied in skippedAllyDistance.
                float maximumDistance = isEligibleEnemy
                    ? policy.GetEnemySearchRadius()
                    : policy.GetAllySearchRadius();
                float maximumHeightDifference = isEligibleEnemy
                    ? policy.GetEnemySearchHeightRadius()
                    : policy.GetAllySearchHeightRadius();
                if (HorizontalDistance(
                        character.transform.position,
                        player.transform.position) > maximumDistance ||
                    Mathf.Abs(
                        character.transform.position.y -
                        player.transform.position.y) > maximumHeightDifference)
                {
                    if (isEligibleEnemy)
                    {
                        skippedEnemyDistance++;
                    }
                    else
                    {
                        skippedAllyDistance++;
                    }

                    continue;
                }

                // Claim ownership here. A tamed creature may be controlled by
                // a remote peer while this player is teleporting; opening a
                // transaction without ownership would prevent local movement
                // application after arrival.
                character.m_nview.ClaimOwnership();
                // Ownership is read back after the claim. A creature that is still owned elsewhere
                // is logged and left out of the capture.
                if (!character.IsOwner())
                {
                    LogSkipped(
                        transitionKind,
                        character,
                        prefabName,
                        tameable,
                        isEligibleEnemy,
                        "could not claim source network ownership");
                    continue;
                }

                // The current value is saved for both sides. Enemies have no Tameable here, so
                // they record 0, and RestoreUnsummonDistance ignores them.
                float originalUnsummonDistance = tameable != null
                    ? tameable.m_unsummonDistance
                    : 0f;
                if (tameable != null && isEligibleAlly)
                {
                    // Disable this tameable's distance-based unsummon only
                    // while the player is crossing, then restore it after
                    // arrival or cancellation.
                    tameable.m_unsummonDistance = 0f;
                }

                // Source position, instance, size and capsule are frozen now. Arrival uses them
                // for logging, for the instance lookup and for the clearance shape.
                creatures.Add(new PendingCreature(
                    character.GetZDOID(),
                    prefabName,
                    GetCustomName(tameable),
                    character.transform.position,
                    character,
                    character.GetRadius(),
                    character.GetHeight(),
                    tameable,
                    originalUnsummonDistance: originalUnsummonDistance,
                    isEnemy: isEligibleEnemy,
                    clearanceCapsule: CaptureClearanceCapsule(character)));
            }

            // One summary line with the tallies is logged whether or not anything was captured.
            TeleportCreaturesPlugin.LogSkipped(
                CreatureTeleportDiagnostics.FormatFiltered(
                    transitionKind,
                    player.GetPlayerName(),
                    eligibleAllies,
                    eligibleEnemies,
                    skippedAllyDistance,
                    skippedEnemyDistance,
                    skippedAllyHeight,
                    skippedEnemyHeight,
                    skippedAllyFilter,
                    skippedEnemyFilter));
            // An empty capture clears the entry rather than storing an empty list.
            if (creatures.Count == 0)
            {
                ClearPendingTransport(playerId);
                return;
            }

            // The player's current position is stored as the source for the completion log, and
            // m_teleportTargetPos is read as the requested destination at this point.
            PendingByPlayer[playerId] = new PendingTransport(
                creatures,
                transitionKind,
                portalContext,
                player.transform.position,
                player.m_teleportTargetPos,
                metrics,
                GetElapsedMilliseconds(captureStartedAt));
            // The capture log ends with the portal prefab, tag and the ids of the rules chosen
            // from server and player settings.
            TeleportCreaturesPlugin.LogDiagnostic(
                CreatureTeleportDiagnostics.FormatCapture(
                    transitionKind,
                    player.GetPlayerName(),
                    FormatPosition(player.transform.position),
                    FormatPosition(player.m_teleportTargetPos),
                    CountCreatures(creatures, isEnemy: false),
                    CountCreatures(creatures, isEnemy: true)) +
                FormatPortalRule(policy, portalContext));
        }

        /// <summary>
        /// Runs after the native teleport lands. The entry is removed up front, so each capture
        /// completes at most once even if this runs again. Creatures are handled in capture order.
        /// Each one ends in a move or a skip, and its unsummon distance is restored before the loop
        /// moves on.
        /// </summary>
        public static void CompleteAfterNativeArrival(Player player)
        {
            ZDOID playerId = player.GetZDOID();
            if (!PendingByPlayer.TryGetValue(playerId, out PendingTransport pending))
            {
                return;
            }

            PendingByPlayer.Remove(playerId);
            if (!TeleportCreaturesPlugin.IsEnabled || !player.IsOwner())
            {
                // Restore the original value even after disable or ownership changes,
                // rather than writing the new distance to a character we do not own.
                RestoreUnsummonDistances(pending);
                TeleportCreaturesPlugin.LogDiagnostic(
                    "Discarded pending creature transport because the local " +
                    "player is no longer the owner.");
                return;
            }

            long arrivalStartedAt = Stopwatch.GetTimestamp();
            EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
            CreatureConfig config = policy.ServerPolicy;
            // Destinations already taken during this arrival. Each later creature must land at
            // least Spacing away from every one of them.
            var reservedPlacements = new List<Vector3>();
            int movedAllies = 0;
            int movedEnemies = 0;
            int skippedAllies = 0;
            int skippedEnemies = 0;
            int movedCreatures = 0;
            foreach (PendingCreature pendingCreature in pending.Creatures)
            {
                // The captured instance is preferred. The network record is looked up only when no
                // live character is found, so the action reflects what exists locally.
                Character creature = ResolveCharacter(pendingCreature);
                ZDO ownedRecord = creature == null
                    ? ZDOMan.instance?.GetZDO(pendingCreature.Id)
                    : null;
                // CreatureArrivalDecision.Select maps instance presence, record presence and
                // record ownership to an action. Only Skip and MoveOwnedRecord get their own
                // branches below.
                CreatureArrivalAction action = CreatureArrivalDecision.Select(
                    creature != null,
                    ownedRecord != null,
                    ownedRecord != null && ownedRecord.IsOwner());
                // Enemies can only be revalidated from a live instance. An enemy that has just a
                // network record is skipped, even when that record is owned.
                if (pendingCreature.IsEnemy && creature == null)
                {
                    RecordSkipped(pendingCreature, ref skippedAllies, ref skippedEnemies);
                    LogSkipped(
                        pending,
                        pendingCreature,
                        "enemy eligibility could not be revalidated after arrival");
                    RestoreUnsummonDistance(pendingCreature);
                    continue;
                }

                if (action == CreatureArrivalAction.Skip)
                {
                    RecordSkipped(pendingCreature, ref skippedAllies, ref skippedEnemies);
                    LogSkipped(
                        pending,
                        pendingCreature,
                        "no locally-owned network state was available after arrival");
                    RestoreUnsummonDistance(pendingCreature);
                    continue;
                }

                // Live creatures are rechecked against the policy now in force, with follow target
                // and name read fresh. Allies must still be tamed and allowed; enemies must still
                // be alerted, hostile and allowed. The transition must also still be enabled for
                // that side.
                if (creature != null)
                {
                    Tameable arrivingTameable = creature.GetComponent<Tameable>();
                    MonsterAI monsterAI = creature.GetComponent<MonsterAI>();
                    bool followsPlayer =
                        monsterAI?.GetFollowTarget() == player.gameObject;
                    bool hasCustomName =
                        arrivingTameable != null &&
                        !string.IsNullOrWhiteSpace(arrivingTameable.GetText());
                    bool stillEligible = pendingCreature.IsEnemy
                        ? IsEligibleEnemy(creature, player) &&
                            policy.IsEnemyAllowed(
                                creature.m_nview.GetPrefabName(),
                                pending.PortalContext)
                        : creature.IsTamed() &&
                            policy.IsAllowed(
                                creature.m_nview.GetPrefabName(),
                                isTamed: true,
                                followsPlayer,
                                hasCustomName,
                                pending.PortalContext);
                    bool stillEnabled = pendingCreature.IsEnemy
                        ? policy.IsEnemyTransitionEnabled(
                            pending.TransitionKind,
                            TeleportCreaturesPlugin.BasementsInstalled)
                        : policy.IsTransitionEnabled(
                            pending.TransitionKind,
                            TeleportCreaturesPlugin.BasementsInstalled);
                    if (!stillEligible || !stillEnabled)
                    {
                        RecordSkipped(pendingCreature, ref skippedAllies, ref skippedEnemies);
                        LogSkipped(
                            pending,
                            pendingCreature,
                            "it is no longer eligible after arrival");
                        RestoreUnsummonDistance(pendingCreature);
                        continue;
                    }
                }

                // Search after arrival so every destination choice uses the
                // live destination state rather than stale cached coordinates.
                if (!TryFindSafePlacement(
                    player,
                    pendingCreature,
                    config,
                    pending.TransitionKind,
                    reservedPlacements,
                    movedCreatures + skippedAllies + skippedEnemies,
                    pending.Metrics,
                    out Vector3 safeDestination,
                    out string failureReason))
                {
                    RecordSkipped(pendingCreature, ref skippedAllies, ref skippedEnemies);
                    LogSkipped(pending, pendingCreature, failureReason);
                    RestoreUnsummonDistance(pendingCreature);
                    continue;
                }

                // If the client lost ownership while settling or placing
                // this creature, do not write another position over the owner's.
                if (!CreatureArrivalDecision.ShouldPersistNetworkRecord(action))
                {
                    RecordSkipped(pendingCreature, ref skippedAllies, ref skippedEnemies);
                    LogSkipped(
                        pending,
                        pendingCreature,
                        "no persistable network state was available after arrival");
                    RestoreUnsummonDistance(pendingCreature);
                    continue;
                }

                // With no live instance but an owned record, only the record's position and
                // rotation are written, because there is no transform or rigidbody to update.
                if (action == CreatureArrivalAction.MoveOwnedRecord)
                {
                    ownedRecord.SetPosition(safeDestination);
                    ownedRecord.SetRotation(player.transform.rotation);
                    LogMovement(pending, pendingCreature, safeDestination, "owned-zdo");
                    reservedPlacements.Add(safeDestination);
                    movedCreatures++;
                    if (pendingCreature.IsEnemy)
                    {
                        movedEnemies++;
                    }
                    else
                    {
                        movedAllies++;
                    }

                    RestoreUnsummonDistance(pendingCreature);
                    continue;
                }

                // Ownership is claimed again because it may have moved during the teleport. The
                // write only happens if the claim holds.
                creature.m_nview.ClaimOwnership();
                if (!creature.IsOwner())
                {
                    RecordSkipped(pendingCreature, ref skippedAllies, ref skippedEnemies);
                    LogSkipped(
                        pending,
                        pendingCreature,
                        "could not retain network ownership");
                    RestoreUnsummonDistance(pendingCreature);
                    continue;
                }

                // Update both the network ZDO and local instance directly.
                ZDO ownedZdo = creature.m_nview.GetZDO();
                ownedZdo.SetPosition(safeDestination);
                ownedZdo.SetRotation(player.transform.rotation);
                creature.transform.SetPositionAndRotation(
                    safeDestination,
                    player.transform.rotation);
                // Velocity is zeroed so momentum from the old spot is dropped, and cached liquid
                // depth is invalidated so it is read again at the new spot.
                creature.m_body.linearVelocity = Vector3.zero;
                creature.InvalidateCachedLiquidDepth();
                // Allies are pointed at the player again; enemies keep their own targets.
                if (!pendingCreature.IsEnemy)
                {
                    creature.GetComponent<MonsterAI>()?.SetFollowTarget(player.gameObject);
                }

                reservedPlacements.Add(safeDestination);
                movedCreatures++;
                if (pendingCreature.IsEnemy)
                {
                    movedEnemies++;
                }
                else
                {
                    movedAllies++;
                }

                LogMovement(
                    pending,
                    pendingCreature,
                    safeDestination,
                    "live-instance");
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
            // Completion messages are shown only after portal transitions.
            if (pending.TransitionKind == TransportTransitionKind.Portal)
            {
                PortalAllyDisplay.ShowCompletionMessage(movedAllies);
                PortalAllyDisplay.ShowEnemyCompletionMessage(movedEnemies);
            }

            // In the profile line, eligible is the number captured, not the number moved.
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
                    GetElapsedMilliseconds(arrivalStartedAt)));
            }
        }

        /// <summary>
        /// Abandons every player's capture. It clears the preview cache, restores each suspended
        /// unsummon distance, then empties the map and the portal transition state. The restore
        /// must come before Clear, because the saved distances live only in the entries.
        /// </summary>
        public static void CancelPendingTransports()
        {
            ClearPortalPreviewCache();
            foreach (PendingTransport pending in PendingByPlayer.Values)
            {
                RestoreUnsummonDistances(pending);
            }

            PendingByPlayer.Clear();
            PortalTransitionState.Clear();
        }

        /// <summary>
        /// Returns the captured instance while its network view is still valid. Otherwise it looks
        /// the ZDOID up in the scene, returning null when there is no instance or no Character
        /// component.
        /// </summary>
        private static Character ResolveCharacter(PendingCreature pendingCreature)
        {
            if (pendingCreature.SourceInstance != null &&
                pendingCreature.SourceInstance.m_nview != null &&
                pendingCreature.SourceInstance.m_nview.IsValid())
            {
                return pendingCreature.SourceInstance;
            }

            GameObject instance = ZNetScene.instance?.FindInstance(pendingCreature.Id);
            return instance != null ? instance.GetComponent<Character>() : null;
        }

        /// <summary>
        /// Only allies had their distance zeroed at capture, so only allies are restored. Running
        /// this twice does no harm, since it writes the same saved value.
        /// </summary>
        private static void RestoreUnsummonDistance(PendingCreature pendingCreature)
        {
            if (!pendingCreature.IsEnemy && pendingCreature.Tameable != null)
            {
                pendingCreature.Tameable.m_unsummonDistance =
                    pendingCreature.OriginalUnsummonDistance;
            }
        }

        private static void RestoreUnsummonDistances(PendingTransport pending)
        {
            foreach (PendingCreature creature in pending.Creatures)
            {
                RestoreUnsummonDistance(creature);
            }
        }

        /// <summary>
        /// Restores the distances before removing the entry. A player with no entry is a no-op.
        /// </summary>
        private static void ClearPendingTransport(ZDOID playerId)
        {
            if (!PendingByPlayer.TryGetValue(playerId, out PendingTransport pending))
            {
                return;
            }

            RestoreUnsummonDistances(pending);
            PendingByPlayer.Remove(playerId);
        }

        /// <summary>
        /// The method argument names the write path that was used: owned-zdo or live-instance.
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
        /// Capture-time skip log built from the live character. The overload below logs arrival
        /// skips from values saved in the PendingCreature instead.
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
        private static int CountCreatures(
            IReadOnlyList<PendingCreature> creatures,
            bool isEnemy)
        {
            int count = 0;
            foreach (PendingCreature creature in creatures)
            {
                if (creature.IsEnemy == isEnemy)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Increments the tally for the creature's side. Every arrival skip path calls it, which
        /// keeps the animal index in step.
        /// </summary>
        private static void RecordSkipped(
            PendingCreature creature,
            ref int skippedAllies,
            ref int skippedEnemies)
        {
            if (creature.IsEnemy)
            {
                skippedEnemies++;
            }
            else
            {
                skippedAllies++;
            }
        }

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
        /// A dash stands for "no name" in logs, and whitespace-only names count as none.
        /// </summary>
        private static string GetCustomName(Tameable tameable)
        {
            return tameable != null && !string.IsNullOrWhiteSpace(tameable.GetText())
                ? tameable.GetText()
                : "-";
        }

        private static string FormatPosition(Vector3 position)
        {
            return CreatureTeleportDiagnostics.FormatPosition(
                position.x,
                position.y,
                position.z);
        }

        /// <summary>
        /// An enemy is an untamed character that has MonsterAI, is currently alerted, and that
        /// BaseAI treats as hostile to the player. Characters without MonsterAI never qualify.
        /// </summary>
        private static bool IsEligibleEnemy(Character character, Player player)
        {
            if (character.IsTamed())
            {
                return false;
            }

            MonsterAI monsterAi = character.GetComponent<MonsterAI>();
            return monsterAi != null &&
                monsterAi.IsAlerted() &&
                BaseAI.IsEnemy(player, character);
        }

        /// <summary>
        /// Walks candidate slots in order and returns the first one that passes every test. The
        /// tests are: inside the radius, ground at an acceptable level and slope, natural ground on
        /// dungeon exit if required, collider clearance, the water policy, and spacing from earlier
        /// placements. On failure the reason is a probe summary when skip diagnostics are on, and a
        /// fixed message otherwise.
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
            CreaturePlacementConfig placementConfig = creature.IsEnemy
                ? config.Enemies.Placement
                : config.Allies.Placement;
            // The radius comes from the side's placement config. Basement and Portal have their
            // own values; the two dungeon kinds share the Dungeons value.
            float maximumRadius = transitionKind == TransportTransitionKind.Basement
                ? placementConfig.Basements.Radius
                : transitionKind == TransportTransitionKind.Portal
                    ? placementConfig.Radius
                    : placementConfig.Dungeons.Radius;
            float creatureRadius = GetCreatureEffectiveRadius(creature);
            float creatureSpacing = creatureRadius * SpacingMultiplier;
            // Number of rings that fit between DistanceFromPlayer and the radius. Example: radius
            // 10, distance 2, spacing 1.25 gives floor(8.001 / 1.25) = 6, plus 1 = 7 rings. The
            // small addend keeps an exact fit from rounding down, and at least one ring is always
            // kept.
            int maximumRingIndex = Mathf.Max(
                1,
                Mathf.FloorToInt(
                    (maximumRadius - placementConfig.DistanceFromPlayer +
                     0.001f) / creatureSpacing) + 1);
            // At least 12 tries; with 7 rings the loop makes 7 × 7 = 49 tries.
            int maximumAttempts = Mathf.Max(
                PlacementAttemptsPerAnimal,
                maximumRingIndex * PositionsPerRing);
            var probe = new CreaturePlacementProbe();
            bool collectDiagnostics =
                TeleportCreaturesPlugin.DiagnosticsEnabled &&
                TeleportCreaturesPlugin.LogSkippedAnimals;

            for (int attempt = 0; attempt < maximumAttempts; attempt++)
            {
                metrics?.RecordCandidateEvaluated();
                Vector3 candidate = CreateCandidate(
                    player.transform.position,
                    player.transform.rotation,
                    placementConfig,
                    creatureSpacing,
                    animalIndex,
                    attempt);

                // Outer rings can reach past the configured radius, so each candidate is measured
                // again.
                if (HorizontalDistance(
                        candidate,
                        player.transform.position) > maximumRadius)
                {
                    probe.RecordFailure(
                        CreaturePlacementFailure.SearchRadius,
                        candidate.x,
                        candidate.y,
                        candidate.z,
                        null);
                    continue;
                }

                if (!TryGetGround(
                        candidate,
                        transitionKind,
                        placementConfig.MaximumHeightDifference,
                        out Vector3 groundPosition,
                        out float solidHeight,
                        out CreaturePlacementFailure groundFailure))
                {
                    // A height-difference failure records the surface height it found when one was
                    // read. NaN means no height was read.
                    probe.RecordFailure(
                        groundFailure,
                        candidate.x,
                        candidate.y,
                        candidate.z,
                        groundFailure == CreaturePlacementFailure.HeightDifference &&
                            !float.IsNaN(solidHeight)
                            ? solidHeight
                            : (float?)null);
                    continue;
                }

                // verticalDestination keeps the pre-capsule ground height, and the water test
                // below uses it. The capsule-adjusted groundPosition is what gets placed and
                // spaced.
                Vector3 verticalDestination = groundPosition;
                // With a measured capsule, the root height is recomputed from the floor and the
                // capsule endpoints rotated into the player's facing. That is the rotation the
                // creature receives on arrival.
                if (creature.ClearanceCapsule.HasValue)
                {
                    CreatureClearanceCapsule capsule = creature.ClearanceCapsule.Value;
                    Vector3 worldOffsetA = player.transform.rotation *
                        capsule.EndpointAFromRoot;
                    Vector3 worldOffsetB = player.transform.rotation *
                        capsule.EndpointBFromRoot;
                    groundPosition.y = capsule.Shape.RootYForFloor(
                        solidHeight,
                        GroundClearance,
                        worldOffsetA.y,
                        worldOffsetB.y);
                }

                // Dungeon exits can require natural ground. The terrain height at the candidate is
                // compared with the chosen solid height, with 0.5 passed as the tolerance.
                if (transitionKind == TransportTransitionKind.DungeonExit &&
                    placementConfig.Dungeons.RequireNaturalGroundOnExit &&
                    !CreaturePlacementPolicy.IsNaturalGround(
                        ZoneSystem.instance.GetGroundHeight(candidate),
                        solidHeight,
                        0.5f))
                {
                    probe.RecordFailure(
                        CreaturePlacementFailure.NaturalGround,
                        candidate.x,
                        candidate.y,
                        candidate.z,
                        solidHeight);
                    continue;
                }

                // Basement landings skip the overlap test unless the basement config asks for it.
                // Every other transition kind always runs it.
                if ((transitionKind != TransportTransitionKind.Basement ||
                     placementConfig.Basements.RequireClearance) &&
                    !HasCreatureClearance(
                        creature,
                        groundPosition,
                        player.transform.rotation,
                        metrics,
                        collectDiagnostics,
                        out Collider clearanceBlocker,
                        out float capsuleRadius,
                        out float capsuleHeight))
                {
                    probe.RecordClearanceFailure(
                        candidate.x,
                        candidate.y,
                        candidate.z,
                        solidHeight,
                        capsuleRadius,
                        capsuleHeight,
                        clearanceBlocker);
                    continue;
                }

                if (!MatchesWaterPolicy(verticalDestination, placementConfig.Water))
                {
                    probe.RecordFailure(
                        CreaturePlacementFailure.WaterPolicy,
                        candidate.x,
                        candidate.y,
                        candidate.z,
                        solidHeight);
                    continue;
                }

                // Spacing from reserved spots is horizontal only, and it uses the configured
                // Spacing rather than the ring spacing.
                bool overlapsReservedTarget = false;
                foreach (Vector3 reserved in reservedPlacements)
                {
                    if (HorizontalDistance(groundPosition, reserved) <
                        placementConfig.Spacing)
                    {
                        overlapsReservedTarget = true;
                        break;
                    }
                }

                if (overlapsReservedTarget)
                {
                    probe.RecordFailure(
                        CreaturePlacementFailure.Spacing,
                        candidate.x,
                        candidate.y,
                        candidate.z,
                        solidHeight);
                    continue;
                }

                placement = groundPosition;
                failureReason = string.Empty;
                return true;
            }

            // placement is defaulted because the out value must be assigned; callers use it only
            // on success.
            placement = default;
            if (collectDiagnostics)
            {
                string diagnosticSummary = probe.FormatSummary();
                if (probe.FirstClearanceBlocker is Collider blocker && blocker != null)
                {
                    diagnosticSummary +=
                        "; firstClearanceBlocker=" +
                        FormatClearanceBlocker(blocker);
                }

                // The failure detail names the capsule source: physical for a measured collider,
                // legacy-fallback for the radius estimate.
                failureReason = string.Format(
                    "{0}; clearanceShape={1}, configuredRadius={2:0.##}, " +
                    "creatureRadius={3:0.##}, creatureSpacing={4:0.##}, " +
                    "maxHeightDifference={5:0.##}, water={6}",
                    diagnosticSummary,
                    creature.ClearanceCapsule.HasValue
                        ? "physical"
                        : "legacy-fallback",
                    maximumRadius,
                    creatureRadius,
                    creatureSpacing,
                    placementConfig.MaximumHeightDifference,
                    placementConfig.Water);
            }
            else
            {
                failureReason = "no safe landing location was found";
            }

            return false;
        }

        /// <summary>
        /// Turns a slot number into a world point. The ring is slot / 7 + 1, the distance is
        /// DistanceFromPlayer plus one spacing per ring beyond the first, and the yaw comes from
        /// the slot; the result is rotated by the player's facing. Example: slot 9 with distance 2
        /// and spacing 1.25 lies on ring 2 at 3.25. The point keeps the player's height; ground is
        /// found later.
        /// </summary>
        private static Vector3 CreateCandidate(
            Vector3 playerPosition,
            Quaternion rotation,
            CreaturePlacementConfig config,
            float creatureSpacing,
            int animalIndex,
            int attempt)
        {
            int candidateSlot = CreaturePlacementPolicy.GetCandidateSlot(
                animalIndex,
                attempt,
                PositionsPerRing);
            int ringIndex = candidateSlot / PositionsPerRing + 1;
            float distance = config.DistanceFromPlayer +
                ((ringIndex - 1) * creatureSpacing);
            float angle = CreaturePlacementPolicy.GetForwardSearchAngle(
                candidateSlot,
                PositionsPerRing,
                ForwardHalfAngleDegrees);
            Vector3 localOffset = (Quaternion.Euler(0f, angle, 0f) *
                Vector3.forward) * distance;
            Vector3 worldOffset = rotation * localOffset;
            return playerPosition + worldOffset;
        }

        /// <summary>
        /// Uses the measured capsule radius when there is one. Otherwise it takes 90 percent of the
        /// character radius with a floor of 0.2: radius 0.15 gives 0.2, and radius 1 gives 0.9.
        /// </summary>
        private static float GetCreatureEffectiveRadius(PendingCreature creature)
        {
            if (creature.ClearanceCapsule.HasValue)
            {
                return creature.ClearanceCapsule.Value.Shape.Radius;
            }

            return Mathf.Max(0.2f, creature.Radius * 0.9f);
        }

        /// <summary>
        /// Chooses how to read the landing height for the transition kind. Basements can keep the
        /// player's level, dungeon entry prefers a found floor, portals and dungeon exits use a ray
        /// near the player's height, and the rest use ZoneSystem solid height with level and slope
        /// checks. The caller reads failureReason only when this returns false.
        /// </summary>
        private static bool TryGetGround(
            Vector3 candidate,
            TransportTransitionKind transitionKind,
            float maximumHeightDifference,
            out Vector3 groundPosition,
            out float solidHeight,
            out CreaturePlacementFailure failureReason)
        {
            if (CreaturePlacementPolicy.UsesNativePlayerLevel(
                transitionKind == TransportTransitionKind.Basement))
            {
                // Native basement followers use the same XZ ring and destination
                // level as the player; do not reinterpret instance Y as terrain.
                groundPosition = new Vector3(
                    candidate.x,
                    candidate.y + GroundClearance,
                    candidate.z);
                solidHeight = candidate.y;
                failureReason = CreaturePlacementFailure.SearchRadius;
                return true;
            }

            if (ZoneSystem.instance == null)
            {
                groundPosition = default;
                solidHeight = 0f;
                failureReason = CreaturePlacementFailure.TerrainUnavailable;
                return false;
            }

            // Dungeon entry first tries the floor under the point, which must lie within 3 of the
            // candidate height.
            if (transitionKind == TransportTransitionKind.DungeonEntry &&
                ZoneSystem.instance.FindFloor(candidate, out float floorHeight))
            {
                if (!CreaturePlacementPolicy.IsOnPlayerLevel(
                    candidate.y,
                    floorHeight,
                    MaximumDungeonFloorHeightDifference))
                {
                    groundPosition = default;
                    solidHeight = 0f;
                    failureReason = CreaturePlacementFailure.DungeonFloorLevel;
                    return false;
                }

                solidHeight = CreaturePlacementPolicy.SelectLandingHeight(
                    true,
                    floorHeight,
                    0f);
                groundPosition = new Vector3(
                    candidate.x,
                    solidHeight + GroundClearance,
                    candidate.z);
                failureReason = CreaturePlacementFailure.SearchRadius;
                return true;
            }

            bool usePlayerLevelSurface =
                transitionKind == TransportTransitionKind.Portal ||
                transitionKind == TransportTransitionKind.DungeonExit;

            if (usePlayerLevelSurface)
            {
                return TryGetPlayerLevelGround(
                    candidate,
                    maximumHeightDifference,
                    out groundPosition,
                    out solidHeight,
                    out failureReason);
            }

            // Reached by basements not on the native-level path, and by dungeon entries where no
            // floor was found.
            if (!ZoneSystem.instance.GetSolidHeight(
                    candidate,
                    out float candidateSolidHeight,
                    out Vector3 normal,
                    out GameObject _))
            {
                groundPosition = default;
                solidHeight = 0f;
                failureReason = CreaturePlacementFailure.TerrainUnavailable;
                return false;
            }

            // A basement solid height must lie within 3 of the candidate height.
            if (transitionKind == TransportTransitionKind.Basement &&
                !CreaturePlacementPolicy.IsOnPlayerLevel(
                    candidate.y,
                    candidateSolidHeight,
                    3f))
            {
                groundPosition = default;
                solidHeight = 0f;
                failureReason = CreaturePlacementFailure.BasementLevel;
                return false;
            }

            // For a dungeon entry with no floor, the solid height is accepted only if the fallback
            // rule allows it with the limit of 3.
            bool usingDaytimeHeightFallback =
                transitionKind == TransportTransitionKind.DungeonEntry;
            if (usingDaytimeHeightFallback &&
                !CreaturePlacementPolicy.CanUseDungeonFallbackHeight(
                    candidate.y,
                    candidateSolidHeight,
                    MaximumDungeonFloorHeightDifference))
            {
                groundPosition = default;
                solidHeight = 0f;
                failureReason = CreaturePlacementFailure.DungeonFallbackLevel;
                return false;
            }

            if (Vector3.Angle(normal, Vector3.up) > MaximumSlopeDegrees)
            {
                groundPosition = default;
                solidHeight = 0f;
                failureReason = CreaturePlacementFailure.SlopeTooSteep;
                return false;
            }

            groundPosition = new Vector3(
                candidate.x,
                candidateSolidHeight + GroundClearance,
                candidate.z);
            solidHeight = CreaturePlacementPolicy.SelectLandingHeight(
                false,
                0f,
                candidateSolidHeight);
            failureReason = CreaturePlacementFailure.SearchRadius;
            return true;
        }

        /// <summary>
        /// Casts one downward ray centred on the candidate height and picks the hit nearest that
        /// height. Example: a height limit of 2 starts the ray 3 above the candidate with length 6,
        /// so it spans 3 above to 3 below. A negative limit is treated as 0.
        /// </summary>
        private static bool TryGetPlayerLevelGround(
            Vector3 candidate,
            float maximumHeightDifference,
            out Vector3 groundPosition,
            out float solidHeight,
            out CreaturePlacementFailure failureReason)
        {
            float heightLimit = Mathf.Max(0f, maximumHeightDifference);
            Vector3 rayStart = new Vector3(
                candidate.x,
                candidate.y + heightLimit + SurfaceProbeMargin,
                candidate.z);
            int hitCount = Physics.RaycastNonAlloc(
                rayStart,
                Vector3.down,
                SurfaceHitBuffer,
                (2f * (heightLimit + SurfaceProbeMargin)),
                ZoneSystem.instance.m_solidRayMask,
                QueryTriggerInteraction.Ignore);
            // Heights are copied so the nearest-surface helper works on numbers alone; the
            // returned index points into both arrays.
            for (int i = 0; i < hitCount; i++)
            {
                SurfaceHeightBuffer[i] = SurfaceHitBuffer[i].point.y;
            }

            int surfaceIndex = CreaturePlacementPolicy.FindNearestSurface(
                candidate.y,
                SurfaceHeightBuffer,
                hitCount);
            // When no usable surface is found, terrain height is still sampled so the failure log
            // can show it. NaN marks that even terrain was unavailable.
            if (surfaceIndex < 0)
            {
                groundPosition = default;
                if (ZoneSystem.instance.GetSolidHeight(
                    candidate,
                    out float terrainHeight,
                    out Vector3 terrainNormal,
                    out GameObject _))
                {
                    solidHeight = terrainHeight;
                    failureReason = CreaturePlacementFailure.HeightDifference;
                }
                else
                {
                    solidHeight = float.NaN;
                    failureReason = CreaturePlacementFailure.TerrainUnavailable;
                }

                return false;
            }

            float selectedSolidHeight = SurfaceHeightBuffer[surfaceIndex];
            // The chosen surface must also lie within heightLimit of the candidate height.
            if (!CreaturePlacementPolicy.IsOnPlayerLevel(
                candidate.y,
                selectedSolidHeight,
                heightLimit))
            {
                groundPosition = default;
                solidHeight = selectedSolidHeight;
                failureReason = CreaturePlacementFailure.HeightDifference;
                return false;
            }

            // The normal comes from the same hit as the height, so the slope matches the chosen
            // surface.
            Vector3 normal = SurfaceHitBuffer[surfaceIndex].normal;
            if (Vector3.Angle(normal, Vector3.up) > MaximumSlopeDegrees)
            {
                groundPosition = default;
                solidHeight = selectedSolidHeight;
                failureReason = CreaturePlacementFailure.SlopeTooSteep;
                return false;
            }

            groundPosition = new Vector3(
                candidate.x,
                selectedSolidHeight + GroundClearance,
                candidate.z);
            solidHeight = selectedSolidHeight;
            failureReason = CreaturePlacementFailure.SearchRadius;
            return true;
        }

        /// <summary>
        /// Overlaps a capsule at the destination against the clearance layers. Measured capsules
        /// use the stored endpoints rotated to the destination; otherwise an upright capsule is
        /// built from the character's radius and height. The sizes are returned for the failure
        /// log.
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
            Vector3 lowerAnchor;
            Vector3 upperAnchor;
            if (creature.ClearanceCapsule.HasValue)
            {
                CreatureClearanceCapsule capsule = creature.ClearanceCapsule.Value;
                capsuleRadius = capsule.Shape.Radius;
                capsuleHeight = capsule.Shape.Height;
                lowerAnchor = groundPosition + destinationRotation *
                    capsule.EndpointAFromRoot;
                upperAnchor = groundPosition + destinationRotation *
                    capsule.EndpointBFromRoot;
            }
            else
            {
                // Fallback capsule sized at 0.9 of radius and height. Example: radius 0.5 and
                // height 2 give radius 0.45 and height 1.8, with anchors 0.45 and 1.35 above the
                // ground point. A height of 1 gives equal anchors, which makes a sphere.
                capsuleRadius = Mathf.Max(0.2f, creature.Radius * 0.9f);
                capsuleHeight = Mathf.Max(
                    capsuleRadius * 2f,
                    creature.Height * 0.9f);
                lowerAnchor = groundPosition + Vector3.up * capsuleRadius;
                upperAnchor = groundPosition +
                              Vector3.up * (capsuleHeight - capsuleRadius);
            }

            int count = Physics.OverlapCapsuleNonAlloc(
                lowerAnchor,
                upperAnchor,
                capsuleRadius,
                ClearanceBuffer,
                CreatureClearanceLayerMask,
                QueryTriggerInteraction.Ignore);
            // The first collider is kept only when evidence is wanted and the buffer was not
            // filled. A full buffer may hold fewer colliders than actually overlapped.
            firstBlocker = captureEvidence &&
                           count > 0 &&
                           count < ClearanceBuffer.Length
                ? ClearanceBuffer[0]
                : null;

            return CreaturePlacementPolicy.IsClearanceFree(
                count,
                ClearanceBuffer.Length);
        }

        /// <summary>
        /// Measures the character's capsule collider in the root's rotation frame. It returns null
        /// when there is no collider, the shape cannot be built from radius, height and world
        /// scale, the direction is not 0, 1 or 2, or an endpoint is not finite.
        /// </summary>
        private static CreatureClearanceCapsule? CaptureClearanceCapsule(
            Character character)
        {
            CapsuleCollider capsule = character.m_collider;
            if (capsule is null)
            {
                return default;
            }

            Transform capsuleTransform = capsule.transform;
            Vector3 scale = capsuleTransform.lossyScale;
            if (!CreatureClearanceShape.TryCreate(
                    capsule.radius,
                    capsule.height,
                    scale.x,
                    scale.y,
                    scale.z,
                    out CreatureClearanceShape shape))
            {
                return default;
            }

            Vector3 localAxis;
            // CapsuleCollider.direction values 0, 1 and 2 mean local X, Y and Z.
            switch (capsule.direction)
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
                    localAxis = Vector3.zero;
                    break;
            }

            if (localAxis == Vector3.zero)
            {
                return default;
            }

            // Centre and axis go to world space through the collider's own transform, then back
            // into the root's rotation frame. This accounts for child offsets, rotation and scale
            // under the root.
            Vector3 worldCenter = capsuleTransform.TransformPoint(capsule.center);
            Quaternion inverseRotation =
                Quaternion.Inverse(character.transform.rotation);
            Vector3 centerFromRoot =
                inverseRotation *
                (worldCenter - character.transform.position);
            Vector3 worldAxis =
                capsuleTransform.rotation *
                (localAxis * shape.HalfSegment);
            Vector3 axisFromRoot = inverseRotation * worldAxis;
            Vector3 endpointA = centerFromRoot - axisFromRoot;
            Vector3 endpointB = centerFromRoot + axisFromRoot;
            // Non-finite endpoints would make every later overlap meaningless, so the creature
            // falls back to the estimate instead.
            if (!IsFinite(endpointA) || !IsFinite(endpointB))
            {
                return default;
            }

            return new CreatureClearanceCapsule(
                shape,
                endpointA,
                endpointB);
        }

        /// <summary>
        /// A vector is finite only if all three components are.
        /// </summary>
        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) &&
                   IsFinite(value.y) &&
                   IsFinite(value.z);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// One-line description of a blocking collider for the failure log: name, parent, root,
        /// collider type, and layer name with its number, each bounded.
        /// </summary>
        private static string FormatClearanceBlocker(Collider blocker)
        {
            GameObject blockerObject = blocker.gameObject;
            Transform parent = blockerObject.transform.parent;
            Transform root = blockerObject.transform.root;
            int layer = blockerObject.layer;
            string layerName = LayerMask.LayerToName(layer);
            return "name=" + BoundDiagnosticName(blockerObject.name) +
                ", parent=" +
                BoundDiagnosticName(parent != null ? parent.name : "-") +
                ", root=" +
                BoundDiagnosticName(root.name) +
                ", type=" + blocker.GetType().Name +
                ", " +
                string.Format(
                    "layer={0}({1})",
                    BoundDiagnosticName(layerName),
                    layer);
        }

        /// <summary>
        /// Keeps log entries single-line and short. Null or empty becomes a dash, CR and LF become
        /// spaces, and anything past 64 characters is cut.
        /// </summary>
        private static string BoundDiagnosticName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "-";
            }

            const int maximumDiagnosticNameLength = 64;
            string safeName = value.Replace('\r', ' ').Replace('\n', ' ');
            return safeName.Length <= maximumDiagnosticNameLength
                ? safeName
                : safeName.Substring(0, maximumDiagnosticNameLength);
        }

        /// <summary>
        /// Water counts when any water volume's surface here, sampled at the current time, is more
        /// than 0.25 above the landing height. Example: landing at 10.0 with a surface at 10.3
        /// counts as water, while a surface at 10.2 does not. Allow always passes, Require needs
        /// water, and any other policy value needs none.
        /// </summary>
        private static bool MatchesWaterPolicy(
            Vector3 groundPosition,
            WaterPolicy policy)
        {
            bool sampledWater = false;
            foreach (WaterVolume waterVolume in WaterVolume.Instances)
            {
                if (waterVolume != null &&
                    waterVolume.GetWaterSurface(
                        groundPosition,
                        Time.time) >
                    groundPosition.y + WaterClearance)
                {
                    sampledWater = true;
                    break;
                }
            }

            return policy switch
            {
                WaterPolicy.Allow => true,
                WaterPolicy.Require => sampledWater,
                _ => !sampledWater
            };
        }

        /// <summary>
        /// Distance in the XZ plane. Vector3 is a struct, so only the local copies are flattened,
        /// not the caller's values.
        /// </summary>
        private static float HorizontalDistance(Vector3 first, Vector3 second)
        {
            first.y = 0f;
            second.y = 0f;
            return Vector3.Distance(first, second);
        }

        /// <summary>
        /// Squared XZ distance, for comparison against squared radii without a square root.
        /// </summary>
        private static float HorizontalDistanceSquared(
            Vector3 first,
            Vector3 second)
        {
            first.y = 0f;
            second.y = 0f;
            return (first - second).sqrMagnitude;
        }

        /// <summary>
        /// Converts a Stopwatch tick difference to milliseconds. Example: 25,000 ticks at a
        /// frequency of 10,000,000 gives 2.5.
        /// </summary>
        private static double GetElapsedMilliseconds(long startTimestamp)
        {
            return ((Stopwatch.GetTimestamp() - startTimestamp) * 1000.0) /
                   Stopwatch.Frequency;
        }

        /// <summary>
        /// Appends the portal prefab and tag plus the ids of the server and player ally portal
        /// rules chosen for this context. "default" appears when no rule is selected, and the
        /// result is empty when there is no context.
        /// </summary>
        private static string FormatPortalRule(
            EffectiveCreaturePolicy policy,
            PortalContext context)
        {
            if (context == null)
            {
                return string.Empty;
            }

            PortalRuleConfig serverRule = PortalRuleResolver.Select(
                policy.ServerPolicy.Allies.Teleport.Portals,
                context);
            PortalRuleConfig playerRule = PortalRuleResolver.Select(
                policy.PlayerPreferences.Allies.Teleport.Portals,
                context);
            return
                ", portalPrefab=" + context.PrefabName +
                ", portalTag=" + context.Tag +
                ", serverPortalRule=" + (serverRule?.Id ?? "default") +
                ", playerPortalRule=" + (playerRule?.Id ?? "default");
        }
    }
}
