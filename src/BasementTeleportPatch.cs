/*
 * Harmony patches on the game's dungeon door, portal and player update methods that let nearby
 * allies and a ridden mount travel with the local player. A door press runs Teleport.Interact: the
 * prefix clears PortalTransitionState and raises IsInteracting, the postfix captures allies under
 * the kind ResolveKind picks, and the finalizer lowers the flag again. Portal trips go through
 * TeleportWorld.Teleport, whose prefix may refuse the trip when enemies are nearby, and which
 * marks the native transition for PortalTransitionState. Trigger prefixes hand the game a rider's
 * collider when a mount touches a door or portal. UpdateTeleport patches detect the arrival frame
 * to place the mount and reconcile allies, and Player.Update postfixes tick mount transport,
 * preview fading and the ally mode hotkeys.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TeleportCreatures
{
    [HarmonyPatch(typeof(Teleport), nameof(Teleport.Interact))]
    internal static class DungeonCreatureTeleportPatch
    {
        /// <summary>
        /// True from the prefix of a local player's door press until the finalizer. The
        /// Player.TeleportTo postfix reads it to pick a dungeon transition kind instead of Portal
        /// for the mount.
        /// </summary>
        internal static bool IsInteracting { get; private set; }

        // Handle only the player's press; holding an already-active door must
        // not reset an in-flight mount/retinue capture.
        private static void Prefix(Humanoid character, bool hold)
        {
            if (hold || character != Player.m_localPlayer)
            {
                return;
            }

            // Dropping any recorded portal entry here means BeginDirectTeleport finds no source,
            // so a door press is never taken for a direct portal teleport.
            PortalTransitionState.Clear();
            IsInteracting = true;
        }

        /// <summary>
        /// A Harmony finalizer runs after Interact even when it throws, so IsInteracting is reset
        /// on every path, including holds and other characters, where the prefix never set it.
        /// </summary>
        private static void Finalizer()
        {
            IsInteracting = false;
        }

        /// <summary>
        /// Basement wins whenever the Basements mod is installed and the current environment is
        /// named Basement or Undercroft. Otherwise the interior flag decides: a player standing
        /// outside at a dungeon entrance gives DungeonEntry, and one inside gives DungeonExit. If
        /// EnvMan.instance is null, the interior check alone decides.
        /// </summary>
        internal static TransportTransitionKind ResolveKind(Player player)
        {
            if (TeleportCreaturesPlugin.BasementsInstalled
                && EnvMan.instance != null
                && (EnvMan.instance.GetCurrentEnvironment().m_name == "Basement"
                    || EnvMan.instance.GetCurrentEnvironment().m_name == "Undercroft"))
            {
                return TransportTransitionKind.Basement;
            }

            return player.InInterior()
                ? TransportTransitionKind.DungeonExit
                : TransportTransitionKind.DungeonEntry;
        }

        private static void Postfix(Humanoid character, bool hold, Teleport __instance, bool __result)
        {
            // Capture needs all of these: Interact reported success, the call was a press rather
            // than a hold, the door has a destination, the character is a Player, the mod is
            // enabled, and the player has actually entered the teleporting state.
            if (!__result || hold || __instance.m_targetPoint == null || character is not Player player
                || !TeleportCreaturesPlugin.IsEnabled || !player.IsTeleporting())
            {
                return;
            }

            TransportTransitionKind kind = ResolveKind(player);
            // The exception is caught and logged here, so a capture failure does not escape into
            // the game's Interact call after the door has already accepted the player.
            try
            {
                AllyTransport.CaptureEligibleAllies(player, kind);
            }
            catch (Exception error)
            {
                TeleportCreaturesPlugin.Log.LogError($"Could not capture creatures for a {kind} teleport: {error}");
            }
        }
    }

    /// <summary>
    /// A mount's door touch is forwarded as its rider's. If anything throws,
    /// the original collider is untouched — the door behaves exactly as if the
    /// mod were absent.
    /// </summary>
    [HarmonyPatch(typeof(Teleport), "OnTriggerEnter")]
    internal static class DungeonDoorMountTriggerPatch
    {
        /// <summary>
        /// Running first and writing through the ref parameter means the original OnTriggerEnter,
        /// and any later prefix, receives the rider's collider instead of the mount's.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Teleport __instance, ref Collider collider)
        {
            // A door with no target point cannot teleport anyone, so its touches are left alone.
            if (__instance.m_targetPoint == null)
            {
                return;
            }
            try
            {
                // ResolveKind is passed as the kind resolver, so a mount touch is classified
                // exactly as the rider's own door press would be.
                Collider substitute = MountTransport.GetRiderColliderForMountTouch(
                    __instance, collider, DungeonCreatureTeleportPatch.ResolveKind);
                // A null result means no substitution, and the original collider stays in place.
                if (substitute != null)
                {
                    collider = substitute;
                }
            }
            catch (Exception error)
            {
                TeleportCreaturesPlugin.LogDiagnostic("Could not forward a mount's dungeon door touch: " + error.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
    internal static class PlayerCreatureArrivalPatch
    {
        private static void Prefix(Player __instance, out bool __state)
        {
            // Records whether the player was mid-teleport before this frame's update, so the
            // postfix can detect the change.
            __state = __instance.IsTeleporting();
        }

        /// <summary>
        /// Priority.Last runs this after other postfixes on UpdateTeleport, once the native arrival
        /// has been applied.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, bool __state)
        {
            // Work happens only on the frame a teleport ends: __state is true and IsTeleporting is
            // now false. A frame that is still teleporting, or one that never was, returns here.
            if (!__state || __instance.IsTeleporting())
            {
                return;
            }

            // The two arrival steps sit in separate try blocks, so a failure placing the mount
            // still lets ally reconciliation run. EndArrival sits in the finally and runs after
            // both.
            try
            {
                MountTransport.PlaceAfterNativeArrival(__instance);
            }
            catch (Exception error)
            {
                TeleportCreaturesPlugin.Log.LogError($"Could not place the mount after arrival: {error}");
            }
            try
            {
                AllyTransport.CompleteAfterNativeArrival(__instance);
            }
            catch (Exception error)
            {
                TeleportCreaturesPlugin.Log.LogError($"Could not reconcile creatures after portal arrival: {error}");
            }
            finally
            {
                MountTransport.EndArrival();
            }
        }
    }

    /// <summary>
    /// While a transport still holds the player's seat, the vanilla per-frame
    /// attach pass is skipped wholesale.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateAttach")]
    internal static class PlayerMountSeatAttachPatch
    {
        private static bool Prefix(Player __instance)
        {
            // Returning false makes Harmony skip the vanilla UpdateAttach for this frame.
            return !MountTransport.HoldsSeat(__instance);
        }
    }

    /// <summary>
    /// The other per-frame seat writer, likewise skipped while the seat is held.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateDoodadControls")]
    internal static class PlayerMountSeatDoodadPatch
    {
        private static bool Prefix(Player __instance)
        {
            // Returning false skips vanilla UpdateDoodadControls while the seat is held.
            return !MountTransport.HoldsSeat(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class PlayerMountRemountPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            // While the mod is disabled, any pending mount transport is cancelled on every local
            // Update rather than ticked.
            if (!TeleportCreaturesPlugin.IsEnabled)
            {
                MountTransport.Cancel();
                return;
            }

            MountTransport.Tick(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
    internal static class PlayerMountCleanupPatch
    {
        private static void Prefix(Player __instance)
        {
            // Cancels mount transport when the local player object is destroyed, so its static
            // state does not carry over to the next player.
            if (__instance == Player.m_localPlayer)
            {
                MountTransport.Cancel();
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class PlayerAllyDisplayStalePatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            // On death both previews vanish at once. A living player instead lets them fade out
            // through HideIfStale once they stop being refreshed.
            if (__instance.IsDead())
            {
                PortalAllyDisplay.Hide();
                PortalEnemyDisplay.Hide();
                return;
            }

            PortalAllyDisplay.HideIfStale();
            PortalEnemyDisplay.HideIfStale();
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class PlayerAllyModeHotkeyPatch
    {
        /// <summary>
        /// True while any text entry, editor, console, inventory or menu is open, so keys typed
        /// there do not cycle the ally mode.
        /// </summary>
        private static bool IsTextOrMenuUiActive()
        {
            return Branomex.Shared.ConfigurationUi.WrapperUiInput.IsBlocking
                || Branomex.Shared.YamlEditor.YamlEditorRegistry.IsOpen
                || (Chat.instance != null && Chat.instance.HasFocus())
                || Menu.IsVisible()
                || InventoryGui.IsVisible()
                || Console.IsVisible()
                || TextInput.IsVisible();
        }

        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || __instance.IsDead() || !TeleportCreaturesPlugin.IsEnabled)
            {
                return;
            }

            // These ticks run before the UI check, so the mode display, persistence and warning
            // keep updating while a menu is open.
            AllyModeSwitchDisplay.Tick();
            TeleportCreaturesPlugin.TickAllyModePersistence();
            TeleportCreaturesPlugin.TryShowPlayerYamlWarning();

            if (IsTextOrMenuUiActive())
            {
                return;
            }

            // The next-mode key is checked first. If both keys are down on the same frame, the
            // mode moves forward by 1 and the previous-mode key is ignored.
            if (TeleportCreaturesPlugin.IsNextAlliesModeHotkeyConfigured
                && TeleportCreaturesPlugin.NextAlliesModeHotkey.IsDown())
            {
                TeleportCreaturesPlugin.CycleAllyMode(1);
            }
            else if (TeleportCreaturesPlugin.IsPreviousAlliesModeHotkeyConfigured
                && TeleportCreaturesPlugin.PreviousAlliesModeHotkey.IsDown())
            {
                TeleportCreaturesPlugin.CycleAllyMode(-1);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class PlayerAllyDisplayDeathPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            PortalAllyDisplay.Hide();
            PortalEnemyDisplay.Hide();
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    internal static class TeleportWorldCreaturePatch
    {
        /// <summary>
        /// Returning false cancels the vanilla portal teleport. Enemies are counted only when the
        /// policy counts them for blocking, enemy portal transport is enabled, and the portal
        /// context can be read. Any exception falls through to allowing the trip.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance, Player player)
        {
            try
            {
                // Enemies.Mode only applies where enemies would be transported.
                EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
                if (TeleportCreaturesPlugin.IsEnabled
                    && player != null
                    && player.IsOwner()
                    && policy.ShouldCountEnemiesForPortalBlock
                    && policy.IsEnemyTransitionEnabled(TransportTransitionKind.Portal,
                                                       TeleportCreaturesPlugin.BasementsInstalled)
                    && PortalContextReader.TryRead(__instance, out PortalContext context))
                {
                    int nearbyEnemyCount = AllyTransport.CountEligibleEnemies(player, context);
                    if (policy.ShouldBlockPortalForNearbyEnemies(nearbyEnemyCount))
                    {
                        PortalEnemyDisplay.ShowVikingsDontRunAlert(player, nearbyEnemyCount);
                        TeleportCreaturesPlugin.LogDiagnostic("Blocked portal transition because an eligible enemy is nearby (Enemies.Mode: VikingsDontRun).");
                        return false;
                    }
                }
            }
            catch (Exception error)
            {
                TeleportCreaturesPlugin.LogDiagnostic("Could not safely evaluate Enemies.Mode; allowing the vanilla portal transition: " + error.Message);
            }

            // While this flag is set, BeginDirectTeleport returns an invalid capture. A
            // Player.TeleportTo reached during the native portal call is therefore left to this
            // patch's postfix, which clears the flag in its finally.
            PortalTransitionState.BeginNativePortalTransition();
            return true;
        }

        private static void Postfix(TeleportWorld __instance, Player player)
        {
            try
            {
                // Capture proceeds only once the player has really entered the teleporting state.
                if (!TeleportCreaturesPlugin.IsEnabled || !player.IsTeleporting())
                {
                    return;
                }
                if (!TeleportCreaturesPlugin.Policy.ShouldCapturePortalTransport(
                        TeleportCreaturesPlugin.BasementsInstalled))
                {
                    return;
                }
                if (!PortalContextReader.TryRead(__instance, out PortalContext context))
                {
                    TeleportCreaturesPlugin.LogDiagnostic("Skipped creature portal transport because the source portal prefab or tag could not be read safely.");
                    return;
                }

                // The portal context read here goes into the capture, so allies are gathered
                // against this portal's prefab and tag.
                AllyTransport.CaptureEligibleAllies(player, TransportTransitionKind.Portal, context);
            }
            catch (Exception error)
            {
                TeleportCreaturesPlugin.Log.LogError($"Could not capture creatures for a portal teleport: {error}");
            }
            finally
            {
                // Runs even when the prefix refused the trip, because Harmony still runs postfixes
                // then. This guarantees the native-transition flag never outlives the call.
                PortalTransitionState.EndNativePortalTransition();
            }
        }
    }

    /// <summary>
    /// A mount that touches the portal is forwarded as its rider.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorldTrigger), nameof(TeleportWorldTrigger.OnTriggerEnter))]
    [HarmonyBefore("org.bepinex.plugins.targetportal")]
    internal static class TeleportWorldTriggerMountPatch
    {
        /// <summary>
        /// First priority, together with HarmonyBefore naming that plugin's ID, puts this prefix
        /// ahead of that plugin's patch, so both it and the game see the rider's collider. Portal
        /// touches always resolve to the Portal kind.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(TeleportWorldTrigger __instance, ref Collider colliderIn)
        {
            try
            {
                Collider substitute = MountTransport.GetRiderColliderForMountTouch(
                    __instance, colliderIn, _ => TransportTransitionKind.Portal);
                if (substitute != null)
                {
                    colliderIn = substitute;
                }
            }
            catch (Exception error)
            {
                TeleportCreaturesPlugin.LogDiagnostic("Could not forward a mount's portal touch: " + error.Message);
            }
        }
    }

    [HarmonyPatch(typeof(TeleportWorldTrigger), nameof(TeleportWorldTrigger.OnTriggerEnter))]
    internal static class TeleportWorldTriggerCreaturePatch
    {
        private static void Prefix(TeleportWorldTrigger __instance, Collider colliderIn)
        {
            // The mount prefix has higher priority, so a forwarded mount touch arrives here as the
            // rider's collider and is recorded as the rider's portal entry.
            Player player = colliderIn.GetComponent<Player>();
            if (player != null && __instance.m_teleportWorld != null)
            {
                PortalTransitionState.ObservePortalEntry(__instance.m_teleportWorld, player);
            }
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.UpdatePortal))]
    internal static class TeleportWorldAllyDisplayPatch
    {
        private static void Postfix(TeleportWorld __instance)
        {
            // Both previews are re-evaluated on every UpdatePortal call for each portal, and
            // throttling and range checks happen inside them.
            PortalAllyDisplay.UpdateForPortal(__instance);
            PortalEnemyDisplay.UpdateForPortal(__instance);
        }
    }
}
