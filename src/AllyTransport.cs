/*
 * Moves nearby tamed allies and alerted hostile creatures along with the local player through
 * portals, dungeon entrances and exits, and basements. CaptureEligibleAllies runs before the
 * transition: it filters every loaded character by policy, distance and network ownership, zeroes
 * each captured ally's unsummon distance, and stores the batch in PendingByPlayer under the
 * player's id. CompleteAfterNativeArrival runs after the player lands: it takes that batch out and
 * checks each creature again. For each creature that still qualifies, TryFindSafePlacement
 * searches rings of candidate spots ahead of the player for ground, clearance, water and spacing,
 * and TryApplyPlacement writes the chosen spot. Every path that drops a pending batch restores the
 * stored unsummon distances, and CancelPendingTransports resets all of this state. Portal UI
 * counts come from GetPortalPreviewCounts through a short-lived timed cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Branomex.Shared.Timing;
using UnityEngine;

// ReSharper disable once CheckNamespace

namespace TeleportCreatures
{
	/// <summary>
	/// All members are static, so the pending table, the preview cache and the scratch buffers are
	/// shared by every caller in the process.
	/// </summary>
	internal static class AllyTransport
	{
		/// <summary>
		/// Snapshot of one capture, held between CaptureEligibleAllies and
		/// CompleteAfterNativeArrival. RequestedDestination is the player's teleport target at
		/// capture time. PlayerSourcePosition is used for the completion log. Metrics is null
		/// unless transport profiling was on when the capture ran.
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
		/// Per-creature capture record. SourceInstance can stop being valid across the transition,
		/// which is why ResolveCharacter falls back to a lookup by Id. OriginalUnsummonDistance is
		/// the Tameable value read before capture changed it. ClearanceCapsule is null when the
		/// creature's collider could not be turned into a capsule, and placement then uses the
		/// Radius and Height fallback.
		/// </summary>
		internal sealed class PendingCreature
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
		/// Capsule segment endpoints stored relative to the creature root and expressed in the
		/// creature's own rotation frame, because capture removes the root rotation. Placement
		/// rotates them by the player's rotation, so the capsule is tested facing the direction the
		/// creature will face on arrival.
		/// </summary>
		internal readonly struct CreatureClearanceCapsule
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

		// ---- hotpath scratch (avoid per-call allocations in the per-animal candidate loop)
		private static readonly RaycastHit[] SurfaceHitBuffer = new RaycastHit[SurfaceHitBufferSize];
		/// <summary>
		/// Holds the hit heights copied out of SurfaceHitBuffer so FindNearestSurface works on
		/// plain floats. Both buffers hold 32 entries, so at most 32 surface hits are considered
		/// per ray.
		/// </summary>
		private static readonly float[] SurfaceHeightBuffer = new float[SurfaceHitBufferSize];
		/// <summary>
		/// Starts from Unity's default raycast layers and passes the Water and viewblock layer
		/// masks to the placement policy filter; the result is the mask used for every capsule
		/// overlap test.
		/// </summary>
		private static readonly int CreatureClearanceLayerMask = CreaturePlacementPolicy.FilterClearanceLayerMask(
			Physics.DefaultRaycastLayers,
			LayerMask.GetMask("Water", "viewblock"));

		/// <summary>
		/// Keyed by the player's ZDOID, so each player has at most one pending batch and a new
		/// capture replaces the previous one.
		/// </summary>
		private static readonly Dictionary<ZDOID, PendingTransport> PendingByPlayer = new();
		/// <summary>
		/// Overlap results for the clearance test; HasCreatureClearance compares the overlap count
		/// against this length.
		/// </summary>
		private static readonly Collider[] ClearanceBuffer = new Collider[ClearanceBufferSize];
		/// <summary>
		/// Lower bound on candidates per creature; the real count is the larger of this and rings ×
		/// PositionsPerRing.
		/// </summary>
		private const int PlacementAttemptsPerAnimal = 12;
		/// <summary>
		/// Each ring of candidates around the player has this many slots; CreateCandidate derives
		/// the ring from slot / 7.
		/// </summary>
		private const int PositionsPerRing = 7;
		/// <summary>
		/// Candidates fan out within ±75° of the player's forward direction rather than all the way
		/// around.
		/// </summary>
		private const float ForwardHalfAngleDegrees = 75f;
		/// <summary>
		/// A surface whose normal tilts more than 35° from straight up is rejected as too steep.
		/// </summary>
		private const float MaximumSlopeDegrees = 35f;
		/// <summary>
		/// Landing positions are lifted this far above the detected surface.
		/// </summary>
		private const float GroundClearance = 0.1f;
		/// <summary>
		/// A point counts as over water only when a water surface is more than 0.25 above it.
		/// </summary>
		private const float WaterClearance = 0.25f;
		/// <summary>
		/// Largest vertical gap allowed between a candidate and a dungeon floor, a basement surface
		/// or the dungeon fallback terrain height.
		/// </summary>
		private const float MaximumDungeonFloorHeightDifference = 3f;
		/// <summary>
		/// Ring step equals effective radius × 2.5; for example, a 0.8 radius gives rings 2 units
		/// apart.
		/// </summary>
		private const float SpacingMultiplier = 2.5f;
		private const int ClearanceBufferSize = 32;
		private const int SurfaceHitBufferSize = 32;
		/// <summary>
		/// The surface ray starts 1 unit above the allowed height band and ends 1 unit below it.
		/// </summary>
		private const float SurfaceProbeMargin = 1f;
		private static readonly TimedContextCache<CreaturePreviewCacheKey, CreaturePreviewCounts>
			PortalPreviewCache = new(0.25d);
		/// <summary>
		/// The last key stored, kept so InvalidatePortalPreviewCounts can tell whether the cached
		/// counts belong to a given portal.
		/// </summary>
		private static CreaturePreviewCacheKey? _cachedPortalPreviewKey;
		/// <summary>
		/// A carry flag on the record counts only while the carrying player is within 5 units of
		/// the creature.
		/// </summary>
		private const float CarrierProximity = 5f;
		/// <summary>
		/// Stable hashes of the record keys that IsCarriedByPlayer reads.
		/// </summary>
		private static readonly int CreatureCarryCarriedHash = "CreatureCarry_Carried".GetStableHashCode();
		private static readonly int CreatureCarryOwnerHash = "CreatureCarry_Owner".GetStableHashCode();

		/// <summary>
		/// Counts tamed creatures the policy would move through this portal. It applies the same
		/// tests as IsEligibleAllyPreviewCandidate but without the cache. Returns 0 when the plugin
		/// is disabled, the player is not the owner, the portal context is unusable, or the policy
		/// does not scan allies for portals.
		/// </summary>
		public static int CountEligibleAllies(Player player, PortalContext portalContext)
		{
			if (!TeleportCreaturesPlugin.IsEnabled ||
				!player.IsOwner() ||
				!portalContext.IsUsable)
				return 0;

			EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
			if (!policy.ShouldScanAlliesFor(
					TransportTransitionKind.Portal,
					TeleportCreaturesPlugin.BasementsInstalled))
				return 0;

			float maximumSearchRadius = policy.GetAllySearchRadius();
			float maximumHeightDifference = policy.GetAllySearchHeightRadius();
			// Squared distances are compared so no square root is needed per character; for
			// example, a radius of 10 becomes 100.
			float maximumSearchRadiusSquared = maximumSearchRadius * maximumSearchRadius;
			var count = 0;

			foreach (var character in Character.GetAllCharacters())
			{
				// The range test is a cylinder: horizontal distance, plus a separate vertical
				// limit. With a height radius of 3, a creature 4 units above the player is
				// excluded even if it stands right beside them.
				if (character == null ||
					!character.IsTamed() ||
					character.m_nview == null ||
					!character.m_nview.IsValid() ||
					MountTransport.IsHandledAsMount(character) ||
					IsCarriedByPlayer(character) ||
					IsClaimedByAnotherPlayer(character, player) ||
					HorizontalDistanceSquared(character.transform.position, player.transform.position) >
					maximumSearchRadiusSquared ||
					Mathf.Abs(character.transform.position.y - player.transform.position.y) > maximumHeightDifference)
					continue;

				Tameable tameable = character.GetComponent<Tameable>();
				// True only when the creature's MonsterAI follows this player's game object; a
				// creature without MonsterAI counts as not following.
				bool isFollowing = character.GetComponent<MonsterAI>()?.GetFollowTarget() ==
								   player.gameObject;
				bool hasCustomName = tameable != null && !string.IsNullOrWhiteSpace(tameable.GetText());
				if (policy.IsAllowed(
					character.m_nview.GetPrefabName(),
					true,
					isFollowing,
					hasCustomName,
					portalContext))
					count++;
			}

			return count;
		}

		/// <summary>
		/// Ally and enemy counts for portal UI. Returns default and empties the cache when the
		/// plugin is disabled, the inputs are unusable, or neither message mode needs a scan. The
		/// cache key covers the player, network instance, portal, policy, portal prefab and tag,
		/// and every scan flag and mode, so changing any of them misses the cache. A repeat request
		/// inside the cache window returns the stored counts.
		/// </summary>
		public static CreaturePreviewCounts GetPortalPreviewCounts(
			Player player,
			TeleportWorld portal,
			PortalContext portalContext)
		{
			EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
			var allyMode = TeleportCreaturesPlugin.AllyTransportMessageMode;
			var enemyMode = TeleportCreaturesPlugin.EnemyTransportMessageMode;
			// A side is scanned only when its message mode shows messages and the policy also
			// scans that side for portals.
			var scanAllies = allyMode != AllyTransportMessageMode.NoMessages &&
							 policy.ShouldScanAlliesFor(
								 TransportTransitionKind.Portal,
								 TeleportCreaturesPlugin.BasementsInstalled);
			var scanEnemies = enemyMode != AllyTransportMessageMode.NoMessages &&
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

			if (!scanAllies && !scanEnemies)
			{
				ClearPortalPreviewCache();
				return default;
			}

			var key = new CreaturePreviewCacheKey(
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
			var currentTime = Time.time;
			if (PortalPreviewCache.TryGet(key, currentTime, out var cachedCounts))
				return cachedCounts;

			// Both radii are squared once here; the height limits stay linear because they are
			// compared with an absolute difference.
			float allyRadiusSquared = policy.GetAllySearchRadius() * policy.GetAllySearchRadius();
			float allyHeightRadius = policy.GetAllySearchHeightRadius();
			float enemyRadiusSquared = policy.GetEnemySearchRadius() * policy.GetEnemySearchRadius();
			float enemyHeightRadius = policy.GetEnemySearchHeightRadius();
			// Read once so both predicates measure from the same point for the whole count.
			var playerPosition = player.transform.position;
			var counts = CreaturePreviewCountCalculator.Count(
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
			PortalPreviewCache.Store(key, currentTime, counts);
			// Remembered so a later per-portal invalidation can match it.
			_cachedPortalPreviewKey = key;
			return counts;
		}

		/// <summary>
		/// With no portal given, the cache is always cleared. With a portal given, it is cleared
		/// unless a key is cached and that key belongs to a different portal.
		/// </summary>
		public static void InvalidatePortalPreviewCounts(TeleportWorld portal = null)
		{
			if (portal != null &&
				_cachedPortalPreviewKey is { } cachedKey &&
				!cachedKey.IsForPortal(portal))
				return;
			ClearPortalPreviewCache();
		}

		/// <summary>
		/// The key and the entries are cleared together so the remembered key never refers to
		/// counts that are gone.
		/// </summary>
		private static void ClearPortalPreviewCache()
		{
			PortalPreviewCache.Clear();
			_cachedPortalPreviewKey = null;
		}

		/// <summary>
		/// Same ally test as CountEligibleAllies, taking a precomputed player position and a
		/// squared radius supplied by the preview caller.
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
				!character.m_nview.IsValid() ||
				MountTransport.IsHandledAsMount(character) ||
				IsCarriedByPlayer(character) ||
				IsClaimedByAnotherPlayer(character, player))
				return false;

			var position = character.transform.position;
			if (HorizontalDistanceSquared(position, playerPosition) > horizontalRadiusSquared ||
				Mathf.Abs(position.y - playerPosition.y) > verticalRadius)
				return false;

			var tameable = character.GetComponent<Tameable>();
			var isFollowing = character.GetComponent<MonsterAI>()?.GetFollowTarget() == player.gameObject;
			var hasCustomName = tameable != null && !string.IsNullOrWhiteSpace(tameable.GetText());
			return policy.IsAllowed(
				character.m_nview.GetPrefabName(),
				true,
				isFollowing,
				hasCustomName,
				portalContext);
		}

		/// <summary>
		/// Enemy preview test. Identity, hostility and policy are checked first; the creature then
		/// qualifies only inside the range cylinder, with both limits inclusive.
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
				!policy.IsEnemyAllowed(character.m_nview.GetPrefabName(), portalContext))
				return false;

			var position = character.transform.position;
			return HorizontalDistanceSquared(position, playerPosition) <= horizontalRadiusSquared &&
				   Mathf.Abs(position.y - playerPosition.y) <= verticalRadius;
		}

		/// <summary>
		/// Portal counting variant that requires portal transport to be enabled.
		/// </summary>
		public static int CountEligibleEnemies(Player player, PortalContext portalContext)
		{
			return CountEligibleEnemies(player, portalContext, true);
		}

		/// <summary>
		/// requirePortalTransportEnabled is passed through to ShouldCountEnemiesForPortal together
		/// with the basements flag. The filters match IsEligibleEnemyPreviewCandidate.
		/// </summary>
		public static int CountEligibleEnemies(
			Player player,
			PortalContext portalContext,
			bool requirePortalTransportEnabled)
		{
			if (!TeleportCreaturesPlugin.IsEnabled ||
				!player.IsOwner() ||
				!portalContext.IsUsable)
				return 0;

			EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
			if (!policy.ShouldCountEnemiesForPortal(requirePortalTransportEnabled,
					TeleportCreaturesPlugin.BasementsInstalled))
				return 0;

			float maximumSearchRadius = policy.GetEnemySearchRadius();
			float maximumSearchRadiusSquared = maximumSearchRadius * maximumSearchRadius;
			float maximumHeightDifference = policy.GetEnemySearchHeightRadius();
			var count = 0;
			foreach (var character in Character.GetAllCharacters())
			{
				if (character == null ||
					character.m_nview == null ||
					!character.m_nview.IsValid() ||
					!IsEligibleEnemy(character, player) ||
					!policy.IsEnemyAllowed(character.m_nview.GetPrefabName(), portalContext) ||
					HorizontalDistanceSquared(character.transform.position, player.transform.position) >
					maximumSearchRadiusSquared ||
					Mathf.Abs(character.transform.position.y - player.transform.position.y) >
					maximumHeightDifference)
					continue;
				count++;
			}

			return count;
		}

		/// <summary>
		/// Builds the pending batch for a transition. Each loaded character is classed as an
		/// allowed ally, an eligible enemy or neither, then checked against that role's range. Its
		/// network ownership is then claimed, and allowed allies have their unsummon distance
		/// zeroed. portalContext may be null for any transition other than Portal.
		/// </summary>
		public static void CaptureEligibleAllies(Player player, TransportTransitionKind transitionKind,
			PortalContext portalContext = null)
		{
			if (!TeleportCreaturesPlugin.IsEnabled || !player.IsOwner())
			{
				// Clearing also restores any earlier batch's unsummon distances.
				ClearPendingTransport(player.GetZDOID());
				return;
			}

			// Only portal transitions need a usable context; the policy checks later in the scan
			// receive it as given.
			if (transitionKind == TransportTransitionKind.Portal &&
				(portalContext == null || !portalContext.IsUsable))
			{
				TeleportCreaturesPlugin.LogDiagnostic(
					"Skipped creature portal transport because the source portal context was unavailable.");
				ClearPendingTransport(player.GetZDOID());
				return;
			}

			EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
			var shouldScanAllies = policy.ShouldScanAlliesFor(transitionKind,
				TeleportCreaturesPlugin.BasementsInstalled);
			var shouldScanEnemies = policy.ShouldScanEnemiesFor(transitionKind,
				TeleportCreaturesPlugin.BasementsInstalled);
			var playerId = player.GetZDOID();
			if (!shouldScanAllies && !shouldScanEnemies)
			{
				ClearPendingTransport(playerId);
				return;
			}

			// A capture that replaces an existing one for the same player restores the earlier
			// batch before the scan, so the scan records real unsummon distances, not zeroed ones.
			if (PendingByPlayer.TryGetValue(playerId, out var previousPending))
				RestoreUnsummonDistances(previousPending);
			var captureStarted = Stopwatch.GetTimestamp();
			// Metrics stay null when profiling is off; every metrics call below is
			// null-conditional.
			var metrics = TeleportCreaturesPlugin.TransportProfilingEnabled
				? new CreatureTransportMetrics()
				: null;
			var creatures = new List<PendingCreature>();
			var allCharacters = Character.GetAllCharacters();
			var eligibleAllies = 0;
			var eligibleEnemies = 0;
			var skippedAlliesByDistance = 0;
			var skippedEnemiesByDistance = 0;
			var skippedByConfiguration = 0;
			var skippedByOwnership = 0;
			var announcementOnlyAllies = 0;
			var announcementOnlyEnemies = 0;
			foreach (var character in allCharacters)
			{
				metrics?.RecordCharacterScanned();
				if (character == null ||
					character.m_nview == null ||
					!character.m_nview.IsValid() ||
					MountTransport.IsHandledAsMount(character) ||
					IsCarriedByPlayer(character))
					continue;

				// Claimed creatures are dropped outright. Only tamed ones can be ally candidates,
				// and IsEligibleEnemy rejects tamed characters anyway.
				var isAllyCandidate = shouldScanAllies && character.IsTamed();
				if (isAllyCandidate && IsClaimedByAnotherPlayer(character, player))
					continue;

				var prefabName = character.m_nview.GetPrefabName();
				var tameable = isAllyCandidate ? character.GetComponent<Tameable>() : null;
				var isFollowing = isAllyCandidate &&
								  character.GetComponent<MonsterAI>()?.GetFollowTarget() ==
								  player.gameObject;
				var hasCustomName = tameable != null && !string.IsNullOrWhiteSpace(tameable.GetText());
				// Never true for a tamed creature, so a character is counted as either an ally or
				// an enemy, never both.
				var isEligibleEnemy = shouldScanEnemies &&
									  IsEligibleEnemy(character, player) &&
									  policy.IsEnemyAllowed(prefabName, portalContext);
				var isAllowedAlly = isAllyCandidate && policy.IsAllowed(
					prefabName,
					true,
					isFollowing,
					hasCustomName,
					portalContext);
				// Creatures in range of neither role are still tallied by kind: tamed ones as
				// announcement-only allies, untamed ones (for example, a non-alerted wild animal)
				// as announcement-only enemies.
				if (!isAllowedAlly && !isEligibleEnemy)
				{
					if (shouldScanAllies && isAllyCandidate)
						announcementOnlyAllies++;
					else if (shouldScanEnemies && !isAllyCandidate)
						announcementOnlyEnemies++;
					continue;
				}

				if (isEligibleEnemy)
					eligibleEnemies++;
				else
					eligibleAllies++;

				// Each role has its own search radius and height limit; this test uses real
				// horizontal distance, not squared.
				float maximumSearchRadius = isEligibleEnemy
					? policy.GetEnemySearchRadius()
					: policy.GetAllySearchRadius();
				float maximumHeightDifference = isEligibleEnemy
					? policy.GetEnemySearchHeightRadius()
					: policy.GetAllySearchHeightRadius();
				if (HorizontalDistance(character.transform.position, player.transform.position) >
					maximumSearchRadius ||
					Mathf.Abs(character.transform.position.y - player.transform.position.y) >
					maximumHeightDifference)
				{
					if (isEligibleEnemy)
						skippedEnemiesByDistance++;
					else
						skippedAlliesByDistance++;
					continue;
				}

				// Claim network ownership of this animal's ZDO so SetPosition writes back in a
				// multiplayer world. A failed claim stays excluded.
				character.m_nview.ClaimOwnership();
				// Ownership is checked right after the claim, and a creature whose claim does not
				// take effect is logged and left out.
				if (!character.IsOwner())
				{
					LogSkipped(transitionKind, character, prefabName, tameable, isEligibleEnemy,
						"could not claim source network ownership");
					continue;
				}

				// Read for any creature with a Tameable, but only allowed allies are changed here,
				// and only allies are restored later. For example, an ally at 64 is set to 0 here
				// and put back to 64 once arrival handling ends.
				float originalUnsummonDistance = tameable != null ? tameable.m_unsummonDistance : 0f;
				if (tameable != null && isAllowedAlly)
					tameable.m_unsummonDistance = 0f;
				creatures.Add(new PendingCreature(
					character.GetZDOID(),
					prefabName,
					GetCustomName(tameable),
					character.transform.position,
					character,
					character.GetRadius(),
					character.GetHeight(),
					tameable,
					originalUnsummonDistance,
					isEligibleEnemy,
					CaptureClearanceCapsule(character)));
			}

			// The filter summary is logged even when nothing is captured.
			TeleportCreaturesPlugin.LogSkipped(CreatureTeleportDiagnostics.FormatFiltered(
				transitionKind,
				player.GetPlayerName(),
				eligibleAllies,
				eligibleEnemies,
				skippedAlliesByDistance,
				skippedEnemiesByDistance,
				skippedByConfiguration,
				skippedByOwnership,
				announcementOnlyAllies,
				announcementOnlyEnemies));
			if (creatures.Count == 0)
			{
				// Restores and removes any earlier batch; if one was already restored above, the
				// same stored values are written again.
				ClearPendingTransport(playerId);
				return;
			}

			// Overwrites any earlier batch for this player. The player's current position and
			// teleport target are recorded as they are at capture time.
			PendingByPlayer[playerId] = new PendingTransport(
				creatures,
				transitionKind,
				portalContext,
				player.transform.position,
				player.m_teleportTargetPos,
				metrics,
				GetElapsedMilliseconds(captureStarted));
			TeleportCreaturesPlugin.LogDiagnostic(
				CreatureTeleportDiagnostics.FormatCapture(
					transitionKind,
					player.GetPlayerName(),
					FormatPosition(player.transform.position),
					FormatPosition(player.m_teleportTargetPos),
					CountCreatures(creatures, false),
					CountCreatures(creatures, true)) +
				FormatPortalRule(policy, portalContext));
		}

		/// <summary>
		/// Applies the player's pending batch after arrival. The entry is removed before any work,
		/// so a second call finds nothing. Creatures are handled in capture order, and every branch
		/// restores the creature's unsummon distance before moving on.
		/// </summary>
		public static void CompleteAfterNativeArrival(Player player)
		{
			var playerId = player.GetZDOID();
			if (!PendingByPlayer.TryGetValue(playerId, out var pending))
				return;

			PendingByPlayer.Remove(playerId);
			// If the player lost ownership or the plugin was disabled meanwhile, the whole batch
			// is dropped with its distances restored.
			if (!TeleportCreaturesPlugin.IsEnabled || !player.IsOwner())
			{
				RestoreUnsummonDistances(pending);
				TeleportCreaturesPlugin.LogDiagnostic(
					"Discarded pending creature transport because the local player is no longer the owner.");
				return;
			}

			var arrivalStarted = Stopwatch.GetTimestamp();
			EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
			var config = policy.ServerPolicy;
			// Starts with mount placements and grows with each creature moved, so later arrivals
			// keep their spacing from mounts and from earlier arrivals.
			var reservedPlacements = new List<Vector3>(MountTransport.ReservedPlacements);
			var movedAllies = 0;
			var movedEnemies = 0;
			var skippedAllies = 0;
			var skippedEnemies = 0;

			foreach (var creatureInfo in pending.Creatures)
			{
				var creature = ResolveCharacter(creatureInfo);
				// The network record is looked up only when no live instance exists; the three
				// flags choose the arrival action.
				var record = creature == null ? ZDOMan.instance?.GetZDO(creatureInfo.Id) : null;
				CreatureArrivalAction arrivalAction = CreatureArrivalDecision.Select(
					creature != null,
					record != null,
					record != null && record.IsOwner());

				// An enemy can only be confirmed from a live instance, so one that has only a
				// network record is skipped.
				if (creatureInfo.IsEnemy && creature == null)
				{
					RecordSkipped(creatureInfo, ref skippedAllies, ref skippedEnemies);
					LogSkipped(
						pending,
						creatureInfo,
						"enemy eligibility could not be revalidated after arrival");
					RestoreUnsummonDistance(creatureInfo);
					continue;
				}

				if (arrivalAction == CreatureArrivalAction.Skip)
				{
					RecordSkipped(creatureInfo, ref skippedAllies, ref skippedEnemies);
					LogSkipped(
						pending,
						creatureInfo,
						"no locally-owned network state was available after arrival");
					RestoreUnsummonDistance(creatureInfo);
					continue;
				}

				// Live creatures are checked again against their current tamed, claim, hostility
				// and policy state. Creatures with only a record skip this and rely on the
				// capture-time checks.
				if (creature != null)
				{
					var tameable = creature.GetComponent<Tameable>();
					var isFollowing =
						creature.GetComponent<MonsterAI>()?.GetFollowTarget() == player.gameObject;
					var hasCustomName = tameable != null && !string.IsNullOrWhiteSpace(tameable.GetText());
					bool stillEligible = creatureInfo.IsEnemy ?
						IsEligibleEnemy(creature, player) &&
						policy.IsEnemyAllowed(creature.m_nview.GetPrefabName(), pending.PortalContext) :
						creature.IsTamed() &&
						!IsClaimedByAnotherPlayer(creature, player) &&
						policy.IsAllowed(
							creature.m_nview.GetPrefabName(),
							true,
							isFollowing,
							hasCustomName,
							pending.PortalContext);
					// The policy must also still enable this transition kind for the creature's
					// role.
					if (!stillEligible ||
						(creatureInfo.IsEnemy
							? !policy.IsEnemyTransitionEnabled(
								pending.TransitionKind,
								TeleportCreaturesPlugin.BasementsInstalled)
							: !policy.IsTransitionEnabled(
								pending.TransitionKind,
								TeleportCreaturesPlugin.BasementsInstalled)))
					{
						RecordSkipped(creatureInfo, ref skippedAllies, ref skippedEnemies);
						LogSkipped(
							pending,
							creatureInfo,
							"it is no longer eligible after arrival");
						RestoreUnsummonDistance(creatureInfo);
						continue;
					}
				}

				// The creature's index is the number already handled (moved plus skipped), so each
				// creature starts from a different slot; the third creature handled uses index 2.
				if (!TryFindSafePlacement(
						player,
						creatureInfo,
						config,
						pending.TransitionKind,
						reservedPlacements,
						movedAllies + movedEnemies + skippedAllies + skippedEnemies,
						pending.Metrics,
						out var safePlacement,
						out var failureReason))
				{
					RecordSkipped(creatureInfo, ref skippedAllies, ref skippedEnemies);
					LogSkipped(pending, creatureInfo, failureReason);
					RestoreUnsummonDistance(creatureInfo);
					continue;
				}

				// Checked after the placement search, so a creature whose record cannot be
				// persisted is skipped even though a spot was found.
				if (!CreatureArrivalDecision.ShouldPersistNetworkRecord(arrivalAction))
				{
					RecordSkipped(creatureInfo, ref skippedAllies, ref skippedEnemies);
					LogSkipped(
						pending,
						creatureInfo,
						"no persistable network state was available after arrival");
					RestoreUnsummonDistance(creatureInfo);
					continue;
				}

				if (!TryApplyPlacement(player, creature, record, arrivalAction, safePlacement,
						setFollowTarget: !creatureInfo.IsEnemy, out var movementMethod, out var moveFailure))
				{
					RecordSkipped(creatureInfo, ref skippedAllies, ref skippedEnemies);
					LogSkipped(pending, creatureInfo, moveFailure);
					RestoreUnsummonDistance(creatureInfo);
					continue;
				}

				// Only placements that were actually applied are reserved.
				reservedPlacements.Add(safePlacement);
				movedAllies += creatureInfo.IsEnemy ? 0 : 1;
				movedEnemies += creatureInfo.IsEnemy ? 1 : 0;
				LogMovement(
					pending,
					creatureInfo,
					safePlacement,
					movementMethod);
				RestoreUnsummonDistance(creatureInfo);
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
			// Completion messages are shown only for portal transitions.
			if (pending.TransitionKind == TransportTransitionKind.Portal)
			{
				PortalAllyDisplay.ShowCompletionMessage(movedAllies);
				PortalAllyDisplay.ShowEnemyCompletionMessage(movedEnemies);
			}

			// Capture time comes from the stored batch; arrival time is measured from the start of
			// this method.
			if (pending.Metrics != null)
				TeleportCreaturesPlugin.LogDiagnostic(
					$"TransportProfile: transition={pending.TransitionKind} " +
					$"scanned={pending.Metrics.CharactersScanned} " +
					$"eligible={pending.Creatures.Count} " +
					$"candidates={pending.Metrics.CandidatesEvaluated} " +
					$"clearanceChecks={pending.Metrics.ClearanceChecks} " +
					$"captureMs={pending.CaptureElapsedMilliseconds:0.00} " +
					$"arrivalMs={GetElapsedMilliseconds(arrivalStarted):0.00}");
		}

		/// <summary>
		/// Writes the chosen placement and the player's rotation. MoveOwnedRecord updates only the
		/// network record. Every other action uses the live creature: it claims ownership again,
		/// writes both the record and the transform, zeroes body velocity, invalidates the cached
		/// liquid depth, and can make the creature follow the player. That path dereferences
		/// creature, so it needs a live instance.
		/// </summary>
		internal static bool TryApplyPlacement(
			Player player,
			Character creature,
			ZDO record,
			CreatureArrivalAction action,
			Vector3 placement,
			bool setFollowTarget,
			out string method,
			out string failureReason)
		{
			failureReason = string.Empty;
			if (action == CreatureArrivalAction.MoveOwnedRecord)
			{
				record.SetPosition(placement);
				record.SetRotation(player.transform.rotation);
				method = "owned-zdo";
				return true;
			}

			method = "live-instance";
			creature.m_nview.ClaimOwnership(); // best-effort ownership convergence
			if (!creature.IsOwner())
			{
				failureReason = "could not retain network ownership";
				return false;
			}
			ZDO ownedRecord = creature.m_nview.GetZDO();
			ownedRecord.SetPosition(placement);
			ownedRecord.SetRotation(player.transform.rotation);
			creature.transform.SetPositionAndRotation(placement, player.transform.rotation);
			creature.m_body.linearVelocity = Vector3.zero;
			creature.InvalidateCachedLiquidDepth();
			if (setFollowTarget)
				creature.GetComponent<MonsterAI>()?.SetFollowTarget(player.gameObject);
			return true;
		}

		/// <summary>
		/// Resets everything: mount transport, the preview cache, every pending batch (restoring
		/// its distances first), and the portal transition state.
		/// </summary>
		public static void CancelPendingTransports()
		{
			MountTransport.Cancel();
			ClearPortalPreviewCache();
			foreach (var pending in PendingByPlayer.Values)
				RestoreUnsummonDistances(pending);
			PendingByPlayer.Clear();
			PortalTransitionState.Clear();
		}

		/// <summary>
		/// Treats a creature as carried when any ancestor transform has a Player component. It is
		/// also carried when its record has the carry flag and a non-zero owner id, and a loaded
		/// player with that id is within CarrierProximity. An owner id matching no loaded player
		/// counts as not carried.
		/// </summary>
		internal static bool IsCarriedByPlayer(Character character)
		{
			Transform parent = character.transform.parent;
			if (parent != null && parent.GetComponentInParent<Player>() != null)
				return true;
			ZDO record = character.m_nview != null && character.m_nview.IsValid()
				? character.m_nview.GetZDO()
				: null;
			if (record == null || !record.GetBool(CreatureCarryCarriedHash))
				return false;
			long ownerId = record.GetLong(CreatureCarryOwnerHash);
			if (ownerId == 0L)
				return false;
			foreach (Player candidate in Player.GetAllPlayers())
				if (candidate != null && candidate.GetPlayerID() == ownerId)
					return Vector3.Distance(
						candidate.transform.position, character.transform.position) <= CarrierProximity;
			return false;
		}

		/// <summary>
		/// Claimed when the creature follows another player's game object, or when a saddle among
		/// its children has a valid user who is not local. AllyClaimPolicy combines the two flags.
		/// </summary>
		internal static bool IsClaimedByAnotherPlayer(Character character, Player player)
		{
			var followTarget = character.GetComponent<MonsterAI>()?.GetFollowTarget();
			var followedByAnotherPlayer = followTarget != null &&
				followTarget != player.gameObject &&
				followTarget.GetComponent<Player>() != null;
			var sadle = character.GetComponentInChildren<Sadle>();
			var mountedByAnotherPlayer = sadle != null &&
										 sadle.HaveValidUser() &&
										 !sadle.IsLocalUser();
			return AllyClaimPolicy.IsClaimedByAnotherPlayer(
				followedByAnotherPlayer,
				mountedByAnotherPlayer);
		}

		/// <summary>
		/// Linear scan over every creature in every pending batch.
		/// </summary>
		internal static bool IsPendingCreature(ZDOID creatureId)
		{
			foreach (var pending in PendingByPlayer.Values)
				foreach (var pendingCreature in pending.Creatures)
					if (pendingCreature.Id == creatureId)
						return true;
			return false;
		}

		/// <summary>
		/// Prefers the captured instance while its network view is still valid, otherwise looks the
		/// id up in the scene; returns null if neither yields a Character.
		/// </summary>
		internal static Character ResolveCharacter(PendingCreature pendingCreature)
		{
			if (pendingCreature.SourceInstance != null &&
				pendingCreature.SourceInstance.m_nview != null &&
				pendingCreature.SourceInstance.m_nview.IsValid())
				return pendingCreature.SourceInstance;

			var instance = ZNetScene.instance?.FindInstance(pendingCreature.Id);
			return instance != null ? instance.GetComponent<Character>() : null;
		}

		/// <summary>
		/// Enemies and creatures without a Tameable are left untouched, matching the capture step,
		/// which changes only allowed allies.
		/// </summary>
		private static void RestoreUnsummonDistance(PendingCreature pendingCreature)
		{
			if (!pendingCreature.IsEnemy && pendingCreature.Tameable != null)
				pendingCreature.Tameable.m_unsummonDistance = pendingCreature.OriginalUnsummonDistance;
		}

		private static void RestoreUnsummonDistances(PendingTransport pending)
		{
			foreach (var pendingCreature in pending.Creatures)
				RestoreUnsummonDistance(pendingCreature);
		}

		private static void ClearPendingTransport(ZDOID playerId)
		{
			// Restores before removing so the stored originals are still reachable.
			if (!PendingByPlayer.TryGetValue(playerId, out var pending))
				return;
			RestoreUnsummonDistances(pending);
			PendingByPlayer.Remove(playerId);
		}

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

		private static void LogSkipped(TransportTransitionKind transitionKind, Character creature,
			string prefabName, Tameable tameable, bool isEnemy, string reason)
		{
			TeleportCreaturesPlugin.LogSkipped(CreatureTeleportDiagnostics.FormatSkip(
				isEnemy,
				transitionKind,
				prefabName,
				GetCustomName(tameable),
				creature.GetZDOID().ToString(),
				FormatPosition(creature.transform.position),
				reason));
		}

		private static int CountCreatures(IReadOnlyList<PendingCreature> creatures, bool isEnemy)
		{
			var count = 0;
			foreach (var pendingCreature in creatures)
				if (pendingCreature.IsEnemy == isEnemy)
					count++;
			return count;
		}

		private static void RecordSkipped(PendingCreature creature, ref int skippedAllies,
			ref int skippedEnemies)
		{
			if (creature.IsEnemy)
				skippedEnemies++;
			else
				skippedAllies++;
		}

		private static void LogSkipped(PendingTransport pending, PendingCreature creature, string reason)
		{
			TeleportCreaturesPlugin.LogSkipped(CreatureTeleportDiagnostics.FormatSkip(
				creature.IsEnemy,
				pending.TransitionKind,
				creature.PrefabName,
				creature.CustomName,
				creature.Id.ToString(),
				FormatPosition(creature.SourcePosition),
				reason));
		}

		/// <summary>
		/// Missing or blank names become "-", so log fields are never empty.
		/// </summary>
		internal static string GetCustomName(Tameable tameable)
		{
			return tameable != null && !string.IsNullOrWhiteSpace(tameable.GetText())
				? tameable.GetText()
				: "-";
		}

		internal static string FormatPosition(Vector3 position)
		{
			return CreatureTeleportDiagnostics.FormatPosition(
				position.x,
				position.y,
				position.z);
		}

		/// <summary>
		/// An enemy must be untamed, have a MonsterAI that is alerted, and be hostile to the player
		/// according to BaseAI.
		/// </summary>
		private static bool IsEligibleEnemy(Character character, Player player)
		{
			if (character.IsTamed())
				return false;

			var monsterAi = character.GetComponent<MonsterAI>();
			return monsterAi is not null && monsterAi.IsAlerted() && BaseAI.IsEnemy(player, character);
		}

		/// <summary>
		/// Returns the first candidate that passes every check, in this order: search radius,
		/// ground, dungeon-exit natural ground, clearance, water, then spacing from reserved spots.
		/// Example: radius 10, distance from player 2 and effective radius 0.8 give spacing 2. (10
		/// − 2 + 0.001) / 2 floors to 4, plus 1 gives 5 rings, so there are max(12, 35) = 35
		/// attempts. The 0.001 stops an exact multiple from flooring one ring short.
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

			// Basements use the Basements radius and portals the base radius; every other kind
			// uses the Dungeons radius.
			float maximumSearchRadius = transitionKind == TransportTransitionKind.Basement
				? placementConfig.Basements.Radius
				: transitionKind == TransportTransitionKind.Portal
					? placementConfig.Radius
					: placementConfig.Dungeons.Radius;
			float creatureEffectiveRadius = GetCreatureEffectiveRadius(creature);
			float creatureSpacing = creatureEffectiveRadius * SpacingMultiplier;
			int ringCount = Mathf.Max(1,
				Mathf.FloorToInt((maximumSearchRadius - placementConfig.DistanceFromPlayer + 0.001f) /
								 creatureSpacing) + 1);
			int maximumAttempts = Mathf.Max(PlacementAttemptsPerAnimal, ringCount * PositionsPerRing);
			var probe = new CreaturePlacementProbe();
			var captureDiagnostics = TeleportCreaturesPlugin.DiagnosticsEnabled &&
				TeleportCreaturesPlugin.LogSkippedAnimals;
			for (var attempt = 0; attempt < maximumAttempts; attempt++)
			{
				metrics?.RecordCandidateEvaluated();
				Vector3 candidatePosition = CreateCandidate(
					player.transform.position,
					player.transform.rotation,
					placementConfig,
					creatureSpacing,
					animalIndex,
					attempt);
				// A candidate outside the radius still uses up an attempt.
				if (HorizontalDistance(candidatePosition, player.transform.position) > maximumSearchRadius)
				{
					probe.RecordFailure(
						CreaturePlacementFailure.SearchRadius,
						candidatePosition.x,
						candidatePosition.y,
						candidatePosition.z);
					continue;
				}

				if (!TryGetGround(
						candidatePosition,
						transitionKind,
						placementConfig.MaximumHeightDifference,
						out var groundPosition,
						out var solidHeight,
						out var groundFailure))
				{
					probe.RecordFailure(
						groundFailure,
						candidatePosition.x,
						candidatePosition.y,
						candidatePosition.z,
						groundFailure == CreaturePlacementFailure.HeightDifference &&
						!float.IsNaN(solidHeight)
							? solidHeight
							: null);
					continue;
				}

				// The water test uses the surface point before any capsule height adjustment
				// below.
				Vector3 waterProbePosition = groundPosition;
				// With a captured capsule, the root height is recomputed from the solid surface,
				// GroundClearance and the rotated endpoint heights, so the capsule clears the
				// floor in its landing orientation.
				if (creature.ClearanceCapsule is { } capturedCapsule)
				{
					Vector3 endpointAOffset =
						player.transform.rotation * capturedCapsule.EndpointAFromRoot;
					Vector3 endpointBOffset =
						player.transform.rotation * capturedCapsule.EndpointBFromRoot;
					groundPosition.y = capturedCapsule.Shape.RootYForFloor(
						solidHeight,
						GroundClearance,
						endpointAOffset.y,
						endpointBOffset.y);
				}
				// On dungeon exit, when the config requires natural ground, the terrain height
				// must match the detected surface within 0.5.
				if (transitionKind == TransportTransitionKind.DungeonExit &&
					placementConfig.Dungeons.RequireNaturalGroundOnExit &&
					!CreaturePlacementPolicy.IsNaturalGround(
						ZoneSystem.instance.GetGroundHeight(candidatePosition),
						solidHeight,
						0.5f))
				{
					probe.RecordFailure(
						CreaturePlacementFailure.NaturalGround,
						candidatePosition.x,
						candidatePosition.y,
						candidatePosition.z,
						solidHeight);
					continue;
				}

				// Clearance is skipped only for basements whose config turns off RequireClearance.
				if ((transitionKind != TransportTransitionKind.Basement ||
						placementConfig.Basements.RequireClearance) &&
					!HasCreatureClearance(
						creature,
						groundPosition,
						player.transform.rotation,
						metrics,
						captureDiagnostics,
						out var clearanceBlocker,
						out var capsuleRadius,
						out var capsuleHeight))
				{
					probe.RecordClearanceFailure(
						candidatePosition.x,
						candidatePosition.y,
						candidatePosition.z,
						solidHeight,
						capsuleRadius,
						capsuleHeight,
						clearanceBlocker);
					continue;
				}

				if (!MatchesWaterPolicy(waterProbePosition, placementConfig.Water))
				{
					probe.RecordFailure(
						CreaturePlacementFailure.WaterPolicy,
						candidatePosition.x,
						candidatePosition.y,
						candidatePosition.z,
						solidHeight);
					continue;
				}

				var tooCloseToReserved = false;
				foreach (Vector3 reservedPlacement in reservedPlacements)
				{
					// Horizontal distance only; a spot exactly Spacing away from a reserved one is
					// accepted.
					if (HorizontalDistance(groundPosition, reservedPlacement) >= placementConfig.Spacing)
						continue;
					tooCloseToReserved = true;
					break;
				}

				if (tooCloseToReserved)
				{
					probe.RecordFailure(
						CreaturePlacementFailure.Spacing,
						candidatePosition.x,
						candidatePosition.y,
						candidatePosition.z,
						solidHeight);
					continue;
				}

				placement = groundPosition;
				failureReason = string.Empty;
				return true;
			}

			// A detailed reason is built only when diagnostics and skipped-animal logging are both
			// on; otherwise a fixed message is returned.
			placement = default;
			if (TeleportCreaturesPlugin.DiagnosticsEnabled &&
				TeleportCreaturesPlugin.LogSkippedAnimals)
			{
				var summary = probe.FormatSummary();
				// The extra null check also catches a destroyed Unity collider, which compares
				// equal to null.
				if (probe.FirstClearanceBlocker is Collider blocker && blocker != null)
					summary += "; firstClearanceBlocker=" +
						FormatClearanceBlocker(blocker);
				failureReason =
					$"{summary}; " +
					$"clearanceShape={(creature.ClearanceCapsule.HasValue ? "physical" : "legacy-fallback")}, " +
					$"configuredRadius={maximumSearchRadius:0.##}, " +
					$"creatureRadius={creatureEffectiveRadius:0.##}, " +
					$"creatureSpacing={creatureSpacing:0.##}, " +
					$"maxHeightDifference={placementConfig.MaximumHeightDifference:0.##}, " +
					$"water={placementConfig.Water}";
			}
			else
			{
				failureReason = "no safe landing location was found";
			}

			return false;
		}

		/// <summary>
		/// Turns a slot index into a world point. ring = slot / 7 + 1 and distance =
		/// DistanceFromPlayer + (ring − 1) × spacing; the angle comes from the policy within the
		/// forward half-angle. Example: slot 9 gives ring 2, one spacing step beyond the first
		/// ring. The offset is rotated by the player's rotation, so the fan follows the player's
		/// facing.
		/// </summary>
		private static Vector3 CreateCandidate(
			Vector3 playerPosition,
			Quaternion rotation,
			CreaturePlacementConfig config,
			float creatureSpacing,
			int animalIndex,
			int attempt)
		{
			var positionIndex = CreaturePlacementPolicy.GetCandidateSlot(
				animalIndex,
				attempt,
				PositionsPerRing);
			int ring = positionIndex / PositionsPerRing + 1;
			float distance = config.DistanceFromPlayer + (ring - 1) * creatureSpacing;
			float angle = CreaturePlacementPolicy.GetForwardSearchAngle(
				positionIndex,
				PositionsPerRing,
				ForwardHalfAngleDegrees);
			Vector3 localOffset = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
			Vector3 offset = rotation * localOffset;
			return playerPosition + offset;
		}

		private static float GetCreatureEffectiveRadius(PendingCreature creature)
		{
			// The capsule radius when one exists; otherwise 90% of the character radius, never
			// below 0.2. A radius of 0.5 gives 0.45, and 0.1 gives 0.2.
			return creature.ClearanceCapsule is { } capsule
				? capsule.Shape.Radius
				: Mathf.Max(0.2f, creature.Radius * 0.9f);
		}

		/// <summary>
		/// Picks the surface method by transition kind. The failure value returned on success is
		/// not read by the caller.
		/// </summary>
		private static bool TryGetGround(Vector3 candidate, TransportTransitionKind transitionKind,
			float maximumHeightDifference, out Vector3 groundPosition, out float solidHeight,
			out CreaturePlacementFailure failureReason)
		{
			// When the policy says to use the player's own level, the candidate height plus
			// clearance is taken directly and no probe runs.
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
				solidHeight = 0f;
				failureReason = CreaturePlacementFailure.TerrainUnavailable;
				return false;
			}

			// Dungeon entry prefers a found dungeon floor, which must lie within 3 units of the
			// candidate height.
			if (transitionKind == TransportTransitionKind.DungeonEntry &&
				ZoneSystem.instance.FindFloor(candidate, out var dungeonFloorHeight))
			{
				if (!CreaturePlacementPolicy.IsOnPlayerLevel(
						candidate.y,
						dungeonFloorHeight,
						MaximumDungeonFloorHeightDifference))
				{
					groundPosition = default;
					solidHeight = 0f;
					failureReason = CreaturePlacementFailure.DungeonFloorLevel;
					return false;
				}

				solidHeight = CreaturePlacementPolicy.SelectLandingHeight(
					true,
					dungeonFloorHeight,
					0f);
				groundPosition = new Vector3(
					candidate.x,
					solidHeight + GroundClearance,
					candidate.z);
				failureReason = CreaturePlacementFailure.SearchRadius;
				return true;
			}

			// Portals and dungeon exits use the downward ray band around the player's level.
			if (transitionKind is TransportTransitionKind.Portal or TransportTransitionKind.DungeonExit)
				return TryGetPlayerLevelGround(
					candidate,
					maximumHeightDifference,
					out groundPosition,
					out solidHeight,
					out failureReason);

			// Any remaining case (basements, or dungeon entry with no floor found) uses the
			// terrain solid height and normal.
			if (!ZoneSystem.instance.GetSolidHeight(candidate, out var terrainHeight, out var normal, out _))
			{
				groundPosition = default;
				solidHeight = 0f;
				failureReason = CreaturePlacementFailure.TerrainUnavailable;
				return false;
			}

			if (transitionKind == TransportTransitionKind.Basement &&
				!CreaturePlacementPolicy.IsOnPlayerLevel(candidate.y, terrainHeight,
					MaximumDungeonFloorHeightDifference))
			{
				groundPosition = default;
				solidHeight = 0f;
				failureReason = CreaturePlacementFailure.BasementLevel;
				return false;
			}

			if (transitionKind == TransportTransitionKind.DungeonEntry &&
				!CreaturePlacementPolicy.CanUseDungeonFallbackHeight(
					candidate.y,
					terrainHeight,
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

			groundPosition = new Vector3(candidate.x, terrainHeight + GroundClearance, candidate.z);
			solidHeight = CreaturePlacementPolicy.SelectLandingHeight(
				false,
				0f,
				terrainHeight);
			failureReason = CreaturePlacementFailure.SearchRadius;
			return true;
		}

		// Player-level surface only: casts down through the allowed height band and picks
		// the surface nearest to the player's level.
		private static bool TryGetPlayerLevelGround(
			Vector3 candidate,
			float maximumHeightDifference,
			out Vector3 groundPosition,
			out float solidHeight,
			out CreaturePlacementFailure failureReason)
		{
			var maximumDifference = Mathf.Max(0f, maximumHeightDifference);
			var origin = new Vector3(
				candidate.x,
				candidate.y + maximumDifference + SurfaceProbeMargin,
				candidate.z);
			var count = Physics.RaycastNonAlloc(
				origin,
				Vector3.down,
				SurfaceHitBuffer,
				2f * (maximumDifference + SurfaceProbeMargin),
				ZoneSystem.instance.m_solidRayMask,
				QueryTriggerInteraction.Ignore);
			// Only the first count entries are filled; older values beyond count are ignored
			// because count is passed along.
			for (var i = 0; i < count; i++) SurfaceHeightBuffer[i] = SurfaceHitBuffer[i].point.y;
			var surfaceIndex = CreaturePlacementPolicy.FindNearestSurface(
				candidate.y,
				SurfaceHeightBuffer,
				count);
			if (surfaceIndex < 0)
			{
				groundPosition = default;
				if (ZoneSystem.instance.GetSolidHeight(
						candidate,
						out var terrainHeight,
						out _,
						out _))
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

			var surfaceHeight = SurfaceHeightBuffer[surfaceIndex];
			// The nearest surface must still lie within the band around the candidate height.
			if (!CreaturePlacementPolicy.IsOnPlayerLevel(
					candidate.y,
					surfaceHeight,
					maximumDifference))
			{
				groundPosition = default;
				solidHeight = surfaceHeight;
				failureReason = CreaturePlacementFailure.HeightDifference;
				return false;
			}
			if (Vector3.Angle(SurfaceHitBuffer[surfaceIndex].normal, Vector3.up) > MaximumSlopeDegrees)
			{
				groundPosition = default;
				solidHeight = surfaceHeight;
				failureReason = CreaturePlacementFailure.SlopeTooSteep;
				return false;
			}
			groundPosition = new Vector3(
				candidate.x,
				surfaceHeight + GroundClearance,
				candidate.z);
			solidHeight = surfaceHeight;
			failureReason = CreaturePlacementFailure.SearchRadius;
			return true;
		}

		/// <summary>
		/// Overlap test for the creature's body at the landing spot. With a captured capsule, its
		/// endpoints are rotated by the destination rotation. Otherwise an upright capsule is
		/// built: radius 0.5 and height 2 give radius 0.45 and height max(0.9, 1.8) = 1.8, spanning
		/// from ground + 0.45 to ground + 1.35.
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
			Vector3 bottom;
			Vector3 top;
			if (creature.ClearanceCapsule is { } capturedCapsule)
			{
				capsuleRadius = capturedCapsule.Shape.Radius;
				capsuleHeight = capturedCapsule.Shape.Height;
				bottom = groundPosition +
						 destinationRotation * capturedCapsule.EndpointAFromRoot;
				top = groundPosition +
					  destinationRotation * capturedCapsule.EndpointBFromRoot;
			}
			else
			{
				capsuleRadius = Mathf.Max(0.2f, creature.Radius * 0.9f);
				capsuleHeight = Mathf.Max(capsuleRadius * 2f, creature.Height * 0.9f);
				bottom = groundPosition + Vector3.up * capsuleRadius;
				top = groundPosition + Vector3.up * (capsuleHeight - capsuleRadius);
			}
			int overlaps = Physics.OverlapCapsuleNonAlloc(
				bottom,
				top,
				capsuleRadius,
				ClearanceBuffer,
				CreatureClearanceLayerMask,
				QueryTriggerInteraction.Ignore);
			// The first blocker is kept only when evidence is wanted and the buffer did not fill.
			firstBlocker = captureEvidence && overlaps > 0 && overlaps < ClearanceBuffer.Length
				? ClearanceBuffer[0]
				: null;
			return CreaturePlacementPolicy.IsClearanceFree(overlaps, ClearanceBuffer.Length);
		}

		/// <summary>
		/// Builds a capsule only from a CapsuleCollider whose shape can be created with the
		/// collider's world scale. The collider's direction 0, 1 or 2 picks the x, y or z axis, and
		/// any other value gives no capsule. The centre and half-segment offset are moved into the
		/// root's unrotated frame. Non-finite endpoints give null.
		/// </summary>
		internal static CreatureClearanceCapsule? CaptureClearanceCapsule(Character character)
		{
			if (character.m_collider is not CapsuleCollider collider)
				return null;

			Transform colliderTransform = collider.transform;
			Vector3 scale = colliderTransform.lossyScale;
			if (!CreatureClearanceShape.TryCreate(
					collider.radius,
					collider.height,
					scale.x,
					scale.y,
					scale.z,
					out CreatureClearanceShape shape))
				return null;

			Vector3 capsuleAxis;
			switch (collider.direction)
			{
				case 0:
					capsuleAxis = Vector3.right;
					break;
				case 1:
					capsuleAxis = Vector3.up;
					break;
				case 2:
					capsuleAxis = Vector3.forward;
					break;
				default:
					capsuleAxis = Vector3.zero;
					break;
			}

			if (capsuleAxis == Vector3.zero)
				return null;

			// TransformPoint applies the collider transform's position, rotation and scale to the
			// local centre.
			Vector3 worldCenter = colliderTransform.TransformPoint(collider.center);
			Quaternion inverseRotation = Quaternion.Inverse(character.transform.rotation);
			Vector3 sourceRootCenter =
				inverseRotation * (worldCenter - character.transform.position);
			Vector3 sourceAxisOffset =
				colliderTransform.rotation * (capsuleAxis * shape.HalfSegment);
			Vector3 localAxisOffset = inverseRotation * sourceAxisOffset;
			Vector3 endpointA = sourceRootCenter - localAxisOffset;
			Vector3 endpointB = sourceRootCenter + localAxisOffset;
			if (!IsFinite(endpointA) || !IsFinite(endpointB))
				return null;

			return new CreatureClearanceCapsule(shape, endpointA, endpointB);
		}

		private static bool IsFinite(Vector3 value)
		{
			return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
		}

		private static bool IsFinite(float value)
		{
			return !float.IsNaN(value) && !float.IsInfinity(value);
		}

		private static string FormatClearanceBlocker(Collider blocker)
		{
			var gameObject = blocker.gameObject;
			var transform = gameObject.transform;
			var parent = transform.parent;
			var root = transform.root;
			var layer = gameObject.layer;
			return "name=" + BoundDiagnosticName(gameObject.name) +
				", parent=" + BoundDiagnosticName(
					parent != null ? parent.name : "-") +
				", root=" + BoundDiagnosticName(root.name) +
				", type=" + blocker.GetType().Name +
				$", layer={BoundDiagnosticName(LayerMask.LayerToName(layer))}({layer})";
		}

		/// <summary>
		/// Replaces CR and LF with spaces and keeps at most 64 characters; null or empty becomes
		/// "-".
		/// </summary>
		private static string BoundDiagnosticName(string value)
		{
			if (string.IsNullOrEmpty(value))
				return "-";
			var normalized = value.Replace('\r', ' ').Replace('\n', ' ');
			return normalized.Length <= 64 ? normalized : normalized.Substring(0, 64);
		}

		/// <summary>
		/// Over water means some volume's surface is more than WaterClearance above the point: with
		/// ground at y 5, a surface at 5.2 does not count, but 5.3 does. Allow always passes,
		/// Require passes only over water, and any other value passes only on dry ground.
		/// </summary>
		private static bool MatchesWaterPolicy(Vector3 groundPosition, WaterPolicy policy)
		{
			var overWater = false;
			foreach (WaterVolume water in WaterVolume.Instances)
			{
				if (water == null)
					continue;
				if (water.GetWaterSurface(groundPosition, Time.time) <=
					groundPosition.y + WaterClearance)
					continue;
				overWater = true;
				break;
			}

			return policy switch
			{
				WaterPolicy.Allow => true,
				WaterPolicy.Require => overWater,
				_ => !overWater,
			};
		}

		/// <summary>
		/// Ignores height, so placement radius and spacing are measured on the horizontal plane.
		/// </summary>
		private static float HorizontalDistance(Vector3 first, Vector3 second)
		{
			first.y = 0f;
			second.y = 0f;
			return Vector3.Distance(first, second);
		}

		private static float HorizontalDistanceSquared(Vector3 first, Vector3 second)
		{
			first.y = 0f;
			second.y = 0f;
			return (first - second).sqrMagnitude;
		}

		private static double GetElapsedMilliseconds(long startTimestamp)
		{
			// Converts Stopwatch ticks to milliseconds using the timer frequency.
			return (Stopwatch.GetTimestamp() - startTimestamp) * 1000d / Stopwatch.Frequency;
		}

		/// <summary>
		/// Appends the portal prefab and tag plus the ids of the server and player portal rules
		/// chosen for them, or "default" when no rule is selected. Returns an empty string when
		/// there is no portal context.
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
			return ", portalPrefab=" + context.PrefabName +
			       ", portalTag=" + context.Tag +
			       ", serverPortalRule=" + (serverRule?.Id ?? "default") +
			       ", playerPortalRule=" + (playerRule?.Id ?? "default");
		}
	}
}
