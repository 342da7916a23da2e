/*
 * Moves the tamed creature that the local player is riding along with that player's teleport, as a
 * single transaction held in _active. OnTeleportAccepted claims network ownership of the creature,
 * zeroes its unsummon distance and records the original. PlaceAfterNativeArrival then writes a
 * position on the floor under the rider, and Tick feeds world observations into a
 * MountRemountDecision until it reports Remounted or Fallback. Finish then restores the unsummon
 * distance, releases the rider when needed and logs the outcome. GetRiderColliderForMountTouch
 * lets a trigger touched by the ridden creature act as if the rider touched it, throttled per
 * trigger and suppressed during a grace window after arrival.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TeleportCreatures;

/// <summary>
/// Carries the tamed creature that the local rider controls across a teleport.
/// The mount is claimed when the teleport is accepted, placed on the floor below
/// the rider's arrival point, and a limited number of remount requests follow.
/// </summary>
internal static class MountTransport
{
    // Distance between rider and mount within which a remount request is sent.
    private const float RemountRange = 9f;

    /// <summary>
    /// The single in-flight mount transaction, or null. Finish, Cancel and PlaceAfterNativeArrival
    /// clear it, and an accepted teleport finishes an existing one before replacing it.
    /// </summary>
    private static ActiveMount _active;
    private const float TriggerForwardCooldown = 1f;
    /// <summary>
    /// Instance id and time of the last trigger forwarded; the same trigger is forwarded at most
    /// once per TriggerForwardCooldown, while a different trigger is forwarded at once. The time
    /// starts at negative infinity so the first touch always passes.
    /// </summary>
    private static int _lastForwardedTrigger;
    private static float _lastForwardedTime = float.NegativeInfinity;
    /// <summary>
    /// Stored as an absolute deadline in _touchGraceUntil, set after placement and extended by
    /// Finish for a placed mount.
    /// </summary>
    private const float ArrivalTouchGraceSeconds = 3f;
    // Downward probe from just above the arrival position to find the floor
    // the mount should stand on.
    private const float FloorProbeStartHeight = 0.5f;
    /// <summary>
    /// With the start height the ray is 4 units long: from 0.5 above the arrival point down to 3.5
    /// below it.
    /// </summary>
    private const float FloorProbeDepth = 3.5f;
    /// <summary>
    /// Built lazily by SnapToFloorBelow; zero means it has not been built yet.
    /// </summary>
    private static int _floorMask;
    private static float _touchGraceUntil = float.NegativeInfinity;
    /// <summary>
    /// Destinations taken during the current arrival pass, exposed read-only through
    /// ReservedPlacements. Cleared at the start of each mount placement, by EndArrival and by
    /// Cancel.
    /// </summary>
    private static readonly List<Vector3> Reserved = new();
    /// <summary>
    /// True only for the captured creature's id while its decision is still Pending.
    /// </summary>
    internal static bool IsPendingMount(ZDOID creatureId)
    {
        // Read into a local so the null check and the member reads see the same transaction.
        var active = _active;
        return active?.Creature != null
            && active.Id == creatureId
            && active.Decision.State == MountRemountState.Pending;
    }

    internal static IReadOnlyList<Vector3> ReservedPlacements => Reserved;

    /// <summary>
    /// When the ridden mount's collider touches a teleport trigger, returns the
    /// rider's collider so the trigger is entered as the rider, provided the
    /// mount policy allows this mount and transition.
    /// </summary>
    internal static Collider GetRiderColliderForMountTouch(Component trigger, Collider touched,
        Func<Player, TransportTransitionKind> resolveKind)
    {
        // Touches by the player's own collider are rejected, so only a non-player collider can be
        // forwarded.
        if (!TeleportCreaturesPlugin.IsEnabled || trigger == null || touched == null
            || touched.GetComponent<Player>() != null) return null;

        // Touches inside the grace window after a placement are ignored, so a mount just set down
        // beside a trigger does not start a new teleport.
        if (Time.time < _touchGraceUntil) return null;

        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting()
            || player.m_collider == null) return null;

        // The touched collider must belong, through its parents, to the very character the local
        // player controls; other creatures return null.
        var controller = player.GetDoodadController();
        if (controller == null || !controller.IsValid()
            || controller.GetControlledComponent() is not Character steed
            || !steed.IsTamed() || steed.m_nview == null || !steed.m_nview.IsValid()
            || touched.GetComponentInParent<Character>() != steed) return null;

        // The caller supplies the transition kind, and the policy is checked against that kind and
        // the current prefab.
        var kind = resolveKind(player);
        if (!TeleportCreaturesPlugin.Policy.IsMountTransportAllowed(steed.m_nview.GetPrefabName(),
                kind, TeleportCreaturesPlugin.BasementsInstalled)) return null;

        // Example: touches of one trigger at 10.0 and 10.6 seconds forward once; another touch at
        // 11.1 forwards again.
        var triggerId = trigger.GetInstanceID();
        if (triggerId == _lastForwardedTrigger
            && Time.time - _lastForwardedTime < TriggerForwardCooldown) return null;
        _lastForwardedTrigger = triggerId;
        _lastForwardedTime = Time.time;
        TeleportCreaturesPlugin.LogDiagnostic(
            $"Mount {steed.m_nview.GetPrefabName()} touched a {kind} trigger; entering it as its rider.");
        // The rider's collider is returned so the caller can enter the trigger as the rider; every
        // rejected case above returns null instead.
        return player.m_collider;
    }

    /// <summary>
    /// True when the character is the active transaction's creature, or is ridden by the local
    /// player and the policy allows it; the policy check here always uses the Portal kind.
    /// </summary>
    internal static bool IsHandledAsMount(Character character)
    {
        if (!TeleportCreaturesPlugin.IsEnabled || character == null) return false;
        // An active transaction counts without rechecking policy or the rider's seat.
        if (_active != null && _active.Id == character.GetZDOID()) return true;

        var player = Player.m_localPlayer;
        if (player != null
            && player.GetDoodadController() is { } controller
            && controller.GetControlledComponent() == character
            && character.m_nview != null
            && character.m_nview.IsValid())
        {
            return TeleportCreaturesPlugin.Policy.IsMountTransportAllowed(
                character.m_nview.GetPrefabName(), TransportTransitionKind.Portal,
                TeleportCreaturesPlugin.BasementsInstalled);
        }
        return false;
    }

    /// <summary>Captures the mount counterpart immediately when a policy-allowed rider accepts.</summary>
    internal static void OnTeleportAccepted(Player player, TransportTransitionKind kind)
    {
        // Only the local player's own acceptance starts a transaction.
        if (!TeleportCreaturesPlugin.IsEnabled || player != Player.m_localPlayer) return;

        // Requires a valid controller driving a tamed character with a valid network view;
        // anything else returns before any state changes.
        if (player.GetDoodadController() is not { } controller || !controller.IsValid()
            || controller.GetControlledComponent() is not Character creature
            || creature.m_nview == null || !creature.m_nview.IsValid()
            || !creature.IsTamed()) return;
        // A rider may initiate only one mount transaction. If another accepted
        // transition needs to supersede it, release the old right to place the
        // old mount before creating this new transaction.
        if (_active != null)
            Finish(player, MountFallbackReason.NewTeleport,
                "superseded by a new teleport");
        // Identity, prefab name and start position are read before any claim so the denied log can
        // report them too.
        var id = creature.GetZDOID();
        var prefabName = creature.m_nview.GetPrefabName();
        var sourcePosition = creature.transform.position;
        var policyAllows = TeleportCreaturesPlugin.Policy.IsMountTransportAllowed(prefabName, kind,
            TeleportCreaturesPlugin.BasementsInstalled);
        // Remember the original recall distance so it can be restored later.
        var tameable = creature.GetComponent<Tameable>();
        // 0 is stored when there is no Tameable; RestoreUnsummonDistance then does nothing.
        var originalUnsummonDistance = tameable != null
            ? tameable.m_unsummonDistance : 0f;
        AllyTransport.PendingCreature captured = null;
        // Stands when the policy refuses; the branches below overwrite it for ownership and
        // exception failures.
        var deniedReason = "mount policy denied this mount or transition";
        try
        {
            if (policyAllows)
            {
                // Capture proceeds only if IsOwner confirms the claim took effect locally;
                // otherwise the ownership reason is recorded.
                creature.m_nview.ClaimOwnership();
                if (creature.IsOwner())
                {
                    // Zeroed while in transit; TryPlace, Finish, Cancel and the catch below put
                    // the captured original back.
                    if (tameable != null) tameable.m_unsummonDistance = 0.0f;
                    captured = new AllyTransport.PendingCreature(id, prefabName,
                        AllyTransport.GetCustomName(tameable), sourcePosition,
                        creature, creature.GetRadius(), creature.GetHeight(), tameable,
                        originalUnsummonDistance, false,
                        AllyTransport.CaptureClearanceCapsule(creature));
                }
                else
                {
                    deniedReason = "could not claim source network ownership";
                }
            }
        }
        catch (Exception ex)
        {
            // Restore the original value even when claim capture itself fails.
            if (tameable != null) tameable.m_unsummonDistance = originalUnsummonDistance;
            // Discards any partly built capture so the denied path below runs.
            captured = null;
            deniedReason = "unexpected error while capturing the mount";
            TeleportCreaturesPlugin.Log.LogError(
                $"Could not capture the mount for a {kind} teleport: {ex}");
        }

        if (captured == null)
        {
            // Policy denied the mount or ownership could not be claimed.
            // Release the rider; the mount stays where it is.
            ReleaseRider(player, kind.ToString());
            // Logged with "-" as destination because no placement happened.
            TeleportCreaturesPlugin.LogDiagnostic(CreatureTeleportDiagnostics.FormatMount("Denied",
                kind, prefabName, id.ToString(), AllyTransport.FormatPosition(sourcePosition), "-",
                deniedReason));
            // No transaction is stored, so later arrival and tick calls find nothing to do.
            return;
        }

        // The capture time seeds both StartedAt and the decision.
        _active = new ActiveMount(id, prefabName, kind, sourcePosition, captured, Time.time);
    }

    /// <summary>
    /// Reports whether the local player, while teleporting, still controls the
    /// mount of a pending transport.
    /// </summary>
    internal static bool HoldsSeat(Player player)
    {
        var active = _active;
        // All of these must hold: a captured creature, a Pending decision, the local player, a
        // teleport in progress, and control of the captured id.
        return active?.Creature != null
            && active.Decision.State == MountRemountState.Pending
            && player == Player.m_localPlayer
            && player.IsTeleporting()
            && IsControlling(player, active.Id);
    }

    private static bool IsControlling(Player player, ZDOID mountId)
    {
        // Compares network ids, so a different Character object carrying the same id still counts
        // as the mount.
        return player.GetDoodadController() is { } controller
            && controller.IsValid()
            && controller.GetControlledComponent() is Character controlled
            && controlled != null
            && controlled.GetZDOID() == mountId;
    }

    private static void ReleaseRider(Player player, string context)
    {
        // Failures are logged with the context instead of thrown, so the calling cleanup
        // continues.
        try { player.StopDoodadControl(); }
        catch (Exception ex) { TeleportCreaturesPlugin.Log.LogError($"Could not release the rider ({context}): {ex}"); }
    }

    /// <summary>
    /// Called after the native teleport has moved the rider. Places the pending
    /// mount at the rider's arrival position and starts the remount phase;
    /// if placement fails, the mount is left behind.
    /// </summary>
    internal static void PlaceAfterNativeArrival(Player player)
    {
        // Reservations from the previous pass are dropped first, even when there is no mount to
        // place.
        Reserved.Clear();
        var active = _active;
        if (active == null || player != Player.m_localPlayer) return;
        if (active.Creature == null)
        {
            _active = null; // Nothing captured; nothing to place.
            return;
        }
        // A decision already past Pending returns without placing the creature again.
        if (active.Decision.State != MountRemountState.Pending) return;

        try
        {
            if (!TryPlace(player, active, out var placement, out var failure))
            {
                // skipped: true makes Finish log "Skipped", release a still-seated rider and show
                // the left-behind message.
                Finish(player, MountFallbackReason.None, failure, showMessage: true, skipped: true);
                return;
            }

            active.Destination = placement;
            // The chosen spot stays visible through ReservedPlacements until EndArrival clears it.
            Reserved.Add(placement);
            active.Decision.OnArrived(Time.time);
            // Starts the grace window that GetRiderColliderForMountTouch checks.
            _touchGraceUntil = Time.time + ArrivalTouchGraceSeconds;
        }
        catch (Exception ex)
        {
            TeleportCreaturesPlugin.Log.LogError(
                $"Could not place the mount after arrival: {ex}");
            Finish(player, MountFallbackReason.None, "unexpected error while placing the mount",
                showMessage: true, skipped: true);
        }
    }

    /// <summary>
    /// Releases the temporary destination reservations after every mount and
    /// native ally has had their arrival placement pass.
    /// </summary>
    internal static void EndArrival() => Reserved.Clear();

    /// <summary>
    /// Validates current configuration and ownership, then places the mount
    /// and restores its recall distance.
    /// </summary>
    private static bool TryPlace(
        Player player,
        ActiveMount active,
        out Vector3 placement,
        out string failure)
    {
        // Assigned first so the out value is defined on the early returns.
        placement = default;
        var creature = active.Creature;

        var policy = TeleportCreaturesPlugin.Policy;
        // Rechecked at arrival because settings can change during the teleport; the player must
        // also own its own network object.
        if (!TeleportCreaturesPlugin.IsEnabled || !player.IsOwner()
            || !policy.IsMountTransportAllowed(active.PrefabName, active.Kind,
                TeleportCreaturesPlugin.BasementsInstalled))
        {
            RestoreUnsummonDistance(creature);
            failure = "mount policy no longer allows this transport after arrival";
            return false;
        }

        // The network record is only looked up when no live instance is resolved.
        var instance = AllyTransport.ResolveCharacter(creature);
        var record = instance == null ? ZDOMan.instance?.GetZDO(creature.Id) : null;
        // Select gets three facts: an instance exists, a record exists, and that record is locally
        // owned. A Skip result or one that does not persist the record ends placement.
        var action = CreatureArrivalDecision.Select(instance != null, record != null,
            record != null && record.IsOwner());
        if (action == CreatureArrivalAction.Skip
            || !CreatureArrivalDecision.ShouldPersistNetworkRecord(action))
        {
            // Without locally-owned network state the destination cannot be
            // written for the mount.
            RestoreUnsummonDistance(creature);
            failure = "no locally-owned network state was available after arrival";
            return false;
        }

        placement = SnapToFloorBelow(player.transform.position);
        var applied = AllyTransport.TryApplyPlacement(player, instance, record, action,
            placement, setFollowTarget: false, out _, out failure);
        // Restored after success too, so the zeroed distance lasts only from capture to placement.
        RestoreUnsummonDistance(creature);
        return applied;
    }

    /// <summary>
    /// Snaps the arrival position vertically to the floor found just below it.
    /// If no floor is found, keeps the native arrival position.
    /// </summary>
    private static Vector3 SnapToFloorBelow(Vector3 arrival)
    {
        // Zero marks an unbuilt mask, so the layer lookup runs once.
        if (_floorMask == 0)
        {
            _floorMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece", "terrain", "vehicle");
        }

        // Example: arrival y=10 starts the ray at 10.5 and reaches 6.5; a hit at 8.2 gives (x,
        // 8.2, z), and no hit keeps y=10. Trigger colliders are ignored so the ray does not stop
        // on one.
        return Physics.Raycast(arrival + Vector3.up * FloorProbeStartHeight, Vector3.down,
                out var ground, FloorProbeStartHeight + FloorProbeDepth, _floorMask,
                QueryTriggerInteraction.Ignore)
            ? new Vector3(arrival.x, ground.point.y, arrival.z)
            : arrival;
    }

    /// <summary>Drives the finite remount loop after safe placement.</summary>
    internal static void Tick(Player player)
    {
        var active = _active;
        if (active == null || player != Player.m_localPlayer) return;
        // A transaction without a creature is kept until 60 seconds after StartedAt and then
        // dropped.
        if (active.Creature == null) { if (Time.time - active.StartedAt > 60f) _active = null; return; }

        try
        {
            var decision = active.Decision;
            MountRemountObservation observation;
            IDoodadController controller = null;
            // While Pending, only the player's death comes from the world; every other field is
            // false.
            if (decision.State == MountRemountState.Pending)
            {
                observation = new MountRemountObservation(
                    instanceFound: false,
                    viewValid: false,
                    saddleActive: false,
                    inRange: false,
                    playerControllingMount: false,
                    playerControllingOther: false,
                    playerDead: player.IsDead(),
                    playerTeleporting: false);
            }
            else
            {
                // The creature is looked up by network id on every tick, so a despawned or
                // unloaded instance yields null.
                var mountObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(active.Id) : null;
                var instance = mountObject != null ? mountObject.GetComponent<Character>() : null;
                var viewValid = instance != null && instance.m_nview != null && instance.m_nview.IsValid();
                // Stays null when the view is invalid, so no remount can be requested this tick.
                if (viewValid) controller = mountObject.GetComponentInChildren<IDoodadController>();
                // The saddle counts only if it is interactable, valid and controls this very
                // character.
                var mountable = controller is Interactable && controller.IsValid()
                    && controller.GetControlledComponent() == instance;
                // Example: a player 8.5 units from the saddle position is in range; at 9 units it
                // is not, because the test is strictly less than RemountRange.
                var inRange = mountable
                    && Vector3.Distance(player.transform.position, controller.GetPosition()) < RemountRange;
                var current = player.GetDoodadController();
                var remounted = current != null && current.IsValid() && instance != null
                    && current.GetControlledComponent() == instance;
                // playerControllingOther is true when the player controls anything other than this
                // mount.
                observation = new MountRemountObservation(
                    instanceFound: instance != null,
                    viewValid: viewValid,
                    saddleActive: mountable,
                    inRange: inRange,
                    playerControllingMount: remounted,
                    playerControllingOther: current != null && !remounted,
                    playerDead: player.IsDead(),
                    playerTeleporting: player.IsTeleporting());
            }

            // Interact runs as the player only when the decision asks for it and a controller was
            // found on this tick.
            if (decision.Tick(Time.time, observation) == MountRemountAction.RequestRemount)
            {
                // Request the remount through the mount's own interaction.
                if (controller is Interactable interactable)
                    interactable.Interact(player, false, false);
            }

            // State is read after Tick, so an outcome reached on this tick is finished in the same
            // call.
            if (decision.State == MountRemountState.Remounted)
            {
                Finish(player, MountFallbackReason.None,
                    $"remounted after {decision.RequestCount} request(s)");
            }
            else if (decision.State == MountRemountState.Fallback)
            {
                // If the player died or is riding something else, Finish shows no message; other
                // fallbacks show the waiting message.
                var playerReleased = decision.FallbackReason is
                    MountFallbackReason.ControllingOther or MountFallbackReason.PlayerDead;
                Finish(player, decision.FallbackReason, decision.FallbackReason.ToString(),
                    showMessage: !playerReleased);
            }
        }
        catch (Exception ex)
        {
            TeleportCreaturesPlugin.Log.LogError($"Could not remount after a teleport: {ex}");
            // Marked skipped with no message; Finish releases the rider if still seated on the
            // mount.
            Finish(player, MountFallbackReason.None, "unexpected error while remounting",
                skipped: true);
        }
    }

    /// <summary>Abandons the current mount transport and releases the rider.</summary>
    internal static void Cancel()
    {
        // Restores the distance first; the rider is released only while the decision is Pending
        // and the player still controls the captured id.
        if (_active?.Creature is { } creature)
        {
            RestoreUnsummonDistance(creature);
            var player = Player.m_localPlayer;
            if (player != null && _active.Decision.State == MountRemountState.Pending
                && IsControlling(player, _active.Id))
            {
                ReleaseRider(player, "cancelled mount transport");
            }
        }
        // Cleared even when there was no creature.
        _active = null;
        Reserved.Clear();
    }

    private static void Finish(
        Player player,
        MountFallbackReason reason,
        string detail,
        bool showMessage = false,
        bool skipped = false)
    {
        // _active is cleared before any other step, so the transaction ends even if a later step
        // throws.
        var done = _active;
        _active = null;
        if (done == null || done.Creature == null) return;
        RestoreUnsummonDistance(done.Creature);
        // Remounted only when not skipped, the reason is None and the decision reached Remounted;
        // any other outcome releases a rider still seated on this mount.
        var remounted = !skipped && reason == MountFallbackReason.None
            && done.Decision.State == MountRemountState.Remounted;
        // A placed mount may still stand near the arrival trigger; extend the
        // grace period so it does not start a new teleport.
        if (done.Destination.HasValue) _touchGraceUntil = Mathf.Max(
            _touchGraceUntil, Time.time + ArrivalTouchGraceSeconds);
        if (!remounted)
        {
            if (IsControlling(player, done.Id)) ReleaseRider(player, "mount was not placed");
        }
        // The label is "Remounted", "Skipped" or "Fallback", and the destination is "-" when
        // placement never succeeded.
        TeleportCreaturesPlugin.LogDiagnostic(CreatureTeleportDiagnostics.FormatMount(
            remounted ? "Remounted" : skipped ? "Skipped" : "Fallback", done.Kind, done.PrefabName,
            done.Id.ToString(), AllyTransport.FormatPosition(done.Source),
            done.Destination.HasValue ? AllyTransport.FormatPosition(done.Destination.Value) : "-",
            detail));
        // A message is shown only on request and only when both HUD and localization exist.
        if (!showMessage) return;
        if (MessageHud.instance == null || Localization.instance == null) return;

        // Skipped outcomes show the left-behind text; fallbacks show the waiting text.
        var key = skipped ? "$tc_mount_left_behind_message" : "$tc_mount_waiting_message";
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
            Localization.instance.Localize(key));
    }

    /// <summary>
    /// Writes back the value captured at acceptance; a creature without a Tameable is left alone.
    /// </summary>
    private static void RestoreUnsummonDistance(AllyTransport.PendingCreature creature)
    {
        if (creature.Tameable != null)
            creature.Tameable.m_unsummonDistance = creature.OriginalUnsummonDistance;
    }

    /// <summary>
    /// Holds one transaction. Destination is its only settable member, set once placement succeeds,
    /// and the decision starts from the same time as StartedAt.
    /// </summary>
    private sealed class ActiveMount
    {
        public ActiveMount(ZDOID id, string prefabName, TransportTransitionKind kind,
            Vector3 source, AllyTransport.PendingCreature creature, float startedAt)
        {
            Id = id;
            PrefabName = prefabName;
            Kind = kind;
            Source = source;
            Creature = creature;
            StartedAt = startedAt;
            Decision = new MountRemountDecision(startedAt);
        }

        public float StartedAt { get; }
        public ZDOID Id { get; }
        public string PrefabName { get; }
        public TransportTransitionKind Kind { get; }
        public Vector3 Source { get; }
        public Vector3? Destination { get; set; }
        public AllyTransport.PendingCreature Creature { get; }
        public MountRemountDecision Decision { get; }
    }
}
