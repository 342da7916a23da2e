/*
 * Uses Harmony patches so allies near the local player are captured when they travel and
 * reconciled after arrival. PortalTransitionState records the portal the player last entered,
 * when, and where. A Player.TeleportTo within 30 s and 10 units of that spot, outside a native
 * portal transition, then reads the portal context, so the direct path can capture allies or,
 * under VikingsDontRun, block travel. Teleport.Interact captures for dungeon, temple and basement
 * doors. The end of UpdateTeleport triggers arrival handling, and Player.Update drives the
 * staleness of both labels.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TeleportCreatures
{
    /// <summary>
    /// Static record of the last portal entry, shared by the direct-teleport prefix and postfix.
    /// </summary>
    internal static class PortalTransitionState
    {
        /// <summary>
        /// A recorded entry is usable for this many seconds after capture.
        /// </summary>
        private const float SourceStateLifetimeSeconds = 30f;
        /// <summary>
        /// The player must be within this distance of the recorded entry position; it is also the
        /// search radius when the recorded portal can no longer be read.
        /// </summary>
        private const float MaximumSourceDistance = 10f;

        private static TeleportWorld _sourcePortal;
        private static Vector3 _sourcePosition;
        private static float _sourceCapturedAt;
        private static bool _hasSource;
        /// <summary>
        /// While set, BeginDirectTeleport returns an invalid capture, leaving the transition to the
        /// native portal path.
        /// </summary>
        private static bool _nativePortalTransition;
        /// <summary>
        /// Allows only one direct teleport between BeginDirectTeleport and EndDirectTeleport.
        /// </summary>
        private static bool _directTeleportInProgress;

        /// <summary>
        /// Records the entry only for the local player, and overwrites any earlier entry.
        /// </summary>
        public static void ObservePortalEntry(TeleportWorld portal, Player player)
        {
            if (portal == null || player == null || player != Player.m_localPlayer)
            {
                return;
            }

            _sourcePortal = portal;
            _sourcePosition = player.transform.position;
            _sourceCapturedAt = Time.time;
            _hasSource = true;
            _directTeleportInProgress = false;
        }

        public static void BeginNativePortalTransition()
        {
            _nativePortalTransition = true;
        }

        public static void EndNativePortalTransition()
        {
            _nativePortalTransition = false;
            _directTeleportInProgress = false;
        }

        /// <summary>
        /// Example: an entry recorded at t = 100 at position P; a TeleportTo at t = 120 with the
        /// player 4 units from P yields a valid capture, but one at t = 131, or 12 units away,
        /// returns default, whose IsValid is false.
        /// </summary>
        public static DirectTeleportCapture BeginDirectTeleport(Player player)
        {
            if (_nativePortalTransition || _directTeleportInProgress
                || player == null || player != Player.m_localPlayer
                || !_hasSource
                || Time.time - _sourceCapturedAt > SourceStateLifetimeSeconds
                || Vector3.Distance(player.transform.position, _sourcePosition) > MaximumSourceDistance)
            {
                return default;
            }

            if (!TryReadContext(_sourcePortal, out PortalContext context))
            {
                // Drops the portal reference but keeps _hasSource, so a later attempt uses the
                // nearby-portal search around the recorded position.
                _sourcePortal = null;
                return default;
            }

            _directTeleportInProgress = true;
            return new DirectTeleportCapture(true, _sourcePosition, context);
        }

        /// <summary>
        /// Clears the source, so one recorded entry serves one direct teleport.
        /// </summary>
        public static void EndDirectTeleport()
        {
            _directTeleportInProgress = false;
            ClearSource();
        }

        public static void Clear()
        {
            _nativePortalTransition = false;
            _directTeleportInProgress = false;
            ClearSource();
        }

        private static void ClearSource()
        {
            _sourcePortal = null;
            _sourcePosition = default;
            _sourceCapturedAt = 0;
            _hasSource = false;
        }

        /// <summary>
        /// Tries the recorded portal first, then any portal in the scene within 10 units of the
        /// recorded position, taking the first readable one in FindObjectsOfType order; context is
        /// null when none works.
        /// </summary>
        private static bool TryReadContext(TeleportWorld portal, out PortalContext context)
        {
            if (portal != null && PortalContextReader.TryRead(portal, out context))
            {
                return true;
            }

            TeleportWorld[] portals = UnityEngine.Object.FindObjectsOfType<TeleportWorld>();
            foreach (TeleportWorld candidate in portals)
            {
                if (candidate == null
                    || Vector3.Distance(candidate.transform.position, _sourcePosition) > MaximumSourceDistance)
                {
                    continue;
                }

                if (PortalContextReader.TryRead(candidate, out context))
                {
                    return true;
                }
            }

            context = null;
            return false;
        }

        /// <summary>
        /// The default value has IsValid false and stands for "no capture"; it is passed as Harmony
        /// state from the prefix to the postfix.
        /// </summary>
        internal readonly struct DirectTeleportCapture
        {
            public DirectTeleportCapture(
                bool isValid,
                Vector3 sourcePosition,
                PortalContext context)
            {
                IsValid = isValid;
                SourcePosition = sourcePosition;
                Context = context;
            }

            public bool IsValid { get; }
            public Vector3 SourcePosition { get; }
            public PortalContext Context { get; }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    internal static class DirectPortalCreatureTeleportPatch
    {
        private static bool Prefix(
            Player __instance,
            out PortalTransitionState.DirectTeleportCapture __state)
        {
            // Default state makes the postfix return early on every early exit below.
            __state = default;
            if (__instance != Player.m_localPlayer)
            {
                return true;
            }

            if (!TeleportCreaturesPlugin.IsEnabled)
            {
                PortalTransitionState.EndDirectTeleport();
                return true;
            }

            EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
            if (!policy.ShouldEvaluatePortalWork(TeleportCreaturesPlugin.BasementsInstalled))
            {
                PortalTransitionState.EndDirectTeleport();
                return true;
            }

            // An invalid capture lets TeleportTo run without any enemy check or capture.
            __state = PortalTransitionState.BeginDirectTeleport(__instance);
            if (!__state.IsValid)
            {
                return true;
            }

            try
            {
                bool basementsWorld = TeleportCreaturesPlugin.BasementsInstalled
                    && EnvMan.instance != null
                    && EnvMan.instance.GetCurrentEnvironment().m_name == "Basement";
                // When the policy does not count enemies for blocking, none are counted and the
                // block check is skipped.
                bool policyPermitsEnemyBlock = policy.ShouldCountEnemiesForPortalBlock;
                int eligibleEnemies = policyPermitsEnemyBlock
                    ? AllyTransport.CountEligibleEnemies(
                        __instance,
                        __state.Context,
                        false)
                    : 0;
                if (policyPermitsEnemyBlock
                    && DirectTeleportDecision.ShouldBlockPortal(
                        __instance == Player.m_localPlayer,
                        __instance.InInterior(),
                        basementsWorld,
                        __state.IsValid,
                        TeleportCreaturesPlugin.IsEnabled,
                        policy.ServerPolicy.Enemies.Enabled,
                        policy.ServerPolicy.Enemies.Mode,
                        eligibleEnemies))
                {
                    PortalEnemyDisplay.ShowVikingsDontRunAlert(
                        __instance,
                        eligibleEnemies);
                    TeleportCreaturesPlugin.LogDiagnostic(
                        "Blocked direct portal transition because an eligible enemy is nearby (" +
                        "Enemies.Mode: VikingsDontRun).");
                    PortalTransitionState.EndDirectTeleport();
                    // Returning false skips TeleportTo; resetting the state makes the postfix
                    // return at once instead of capturing.
                    __state = default;
                    return false;
                }
            }
            catch (Exception exception)
            {
                TeleportCreaturesPlugin.LogDiagnostic(
                    "Could not safely evaluate " +
                    "Enemies.Mode on the " +
                    "direct portal path; allowing the vanilla transition: " +
                    exception.Message);
            }

            return true;
        }

        /// <summary>
        /// Captures allies with the stored portal context only when DirectTeleportDecision accepts
        /// TeleportTo's result and the current policy; the finally block ends the direct teleport
        /// in every case, clearing the recorded source.
        /// </summary>
        private static void Postfix(
            Player __instance,
            bool __result,
            PortalTransitionState.DirectTeleportCapture __state)
        {
            if (!__state.IsValid)
            {
                return;
            }

            try
            {
                bool basementsWorld = TeleportCreaturesPlugin.BasementsInstalled
                    && EnvMan.instance != null
                    && EnvMan.instance.GetCurrentEnvironment().m_name == "Basement";
                if (DirectTeleportDecision.ShouldCapture(
                    __result,
                    __instance == Player.m_localPlayer,
                    __instance.InInterior(),
                    basementsWorld,
                    false,
                    __state.IsValid,
                    TeleportCreaturesPlugin.IsEnabled
                        && TeleportCreaturesPlugin.Policy.ShouldCapturePortalTransport(
                            TeleportCreaturesPlugin.BasementsInstalled)))
                {
                    AllyTransport.CaptureEligibleAllies(
                        __instance,
                        TransportTransitionKind.Portal,
                        __state.Context);
                    TeleportCreaturesPlugin.LogDiagnostic(
                        "Captured creature portal transport through the direct Player.TeleportTo compatibility path.");
                }
            }
            catch (Exception exception)
            {
                TeleportCreaturesPlugin.Log.LogError(
                    $"Could not capture creatures for a direct portal teleport: {exception}");
            }
            finally
            {
                PortalTransitionState.EndDirectTeleport();
            }
        }
    }

    /// <summary>
    /// Captures allies after a successful, non-hold door interaction that has a target point and
    /// leaves the player teleporting.
    /// </summary>
    [HarmonyPatch(typeof(Teleport), nameof(Teleport.Interact))]
    internal static class DungeonCreatureTeleportPatch
    {
        private static void Postfix(Humanoid character, bool hold, Teleport __instance, bool __result)
        {
            if (!__result || hold || __instance.m_targetPoint == null)
            {
                return;
            }

            if (!(character is Player player) || !TeleportCreaturesPlugin.IsEnabled || !player.IsTeleporting())
            {
                return;
            }

            // Basements applies when that mod is installed and the environment is named Basement
            // or Undercroft; otherwise Dungeon if the player is in an interior, else Temple.
            // Example: outdoors with no basement environment gives Temple.
            TransportTransitionKind kind = TeleportCreaturesPlugin.BasementsInstalled
                && EnvMan.instance != null
                && (EnvMan.instance.GetCurrentEnvironment().m_name == "Basement"
                    || EnvMan.instance.GetCurrentEnvironment().m_name == "Undercroft")
                    ? TransportTransitionKind.Basements
                    : player.InInterior()
                        ? TransportTransitionKind.Dungeon
                        : TransportTransitionKind.Temple;

            try
            {
                AllyTransport.CaptureEligibleAllies(player, kind);
            }
            catch (Exception exception)
            {
                TeleportCreaturesPlugin.Log.LogError(
                    $"Could not capture creatures for a {kind} teleport: {exception}");
            }
        }
    }

    /// <summary>
    /// Is ordered after other patches of this method, so the prefix sees the teleport flag after
    /// their prefixes have run.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
    [HarmonyPriority(Priority.Last)]
    internal static class PlayerCreatureArrivalPatch
    {
        private static void Prefix(Player __instance, out bool __state)
        {
            __state = __instance.IsTeleporting();
        }

        /// <summary>
        /// A change from teleporting to not teleporting within this call means the arrival just
        /// finished, so allies are reconciled once per arrival.
        /// </summary>
        private static void Postfix(Player __instance, bool __state)
        {
            if (!__state || __instance.IsTeleporting())
            {
                return;
            }

            try
            {
                AllyTransport.CompleteAfterNativeArrival(__instance);
            }
            catch (Exception exception)
            {
                TeleportCreaturesPlugin.Log.LogError(
                    $"Could not reconcile creatures after portal arrival: {exception}");
            }
        }
    }

    /// <summary>
    /// Each frame for the local player: a dead player gets both labels hidden, otherwise each label
    /// is checked for staleness.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class PlayerAllyDisplayStalePatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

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
}
