/*
 * Remembers the local player's most recent portal entry, so a Player.TeleportTo that does not come
 * from the native TeleportWorld.Teleport can still be treated as a portal trip with that portal's
 * context. The portal trigger prefix records the portal, the player's position and the time. The
 * native portal path raises a flag that keeps the direct path out while it runs.
 * DirectPortalCreatureTeleportPatch's prefix validates the recorded entry with
 * BeginDirectTeleport, may refuse the teleport for nearby enemies, and its postfix captures the
 * mount and allies, then always calls EndDirectTeleport to clear the entry. A door press calls
 * Clear to reset everything.
 */
using UnityEngine;

namespace TeleportCreatures
{
    internal static class PortalTransitionState
    {
        /// <summary>
        /// A recorded entry is usable for 30 seconds, and only while the player is within 10 units
        /// of where it was recorded.
        /// </summary>
        private const float SourceStateLifetimeSeconds = 30f;
        private const float MaximumSourceDistance = 10f;

        private static TeleportWorld _sourcePortal;
        private static Vector3 _sourcePosition;
        private static float _sourceCapturedAt;
        private static bool _hasSource;
        private static bool _nativePortalTransition;
        /// <summary>
        /// Set between a valid BeginDirectTeleport and EndDirectTeleport. A second TeleportTo in
        /// that window gets an invalid capture.
        /// </summary>
        private static bool _directTeleportInProgress;

        /// <summary>
        /// The default value has IsValid false, and callers use it to mean no capture.
        /// </summary>
        internal readonly struct DirectTeleportCapture
        {
            public DirectTeleportCapture(bool isValid, Vector3 sourcePosition, PortalContext context)
            {
                IsValid = isValid;
                SourcePosition = sourcePosition;
                Context = context;
            }

            public bool IsValid { get; }
            public Vector3 SourcePosition { get; }
            public PortalContext Context { get; }
        }

        /// <summary>
        /// Each new local entry replaces the previous record and restarts the clock.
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
        /// Example: the player entered at t=100 at point P. A TeleportTo at t=125 with the player 3
        /// units from P passes, but one at t=131 is too old and returns the default, invalid
        /// capture.
        /// </summary>
        public static DirectTeleportCapture BeginDirectTeleport(Player player)
        {
            if (_nativePortalTransition
                || _directTeleportInProgress
                || player == null
                || player != Player.m_localPlayer
                || !_hasSource
                || Time.time - _sourceCapturedAt > SourceStateLifetimeSeconds
                || Vector3.Distance(player.transform.position, _sourcePosition) > MaximumSourceDistance)
            {
                return default;
            }

            if (!TryReadContext(_sourcePortal, out PortalContext context))
            {
                // The remembered portal reference is dropped while _hasSource stays set, so a
                // later attempt goes straight to the nearby-portal scan.
                _sourcePortal = null;
                return default;
            }

            _directTeleportInProgress = true;
            return new DirectTeleportCapture(true, _sourcePosition, context);
        }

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
            _sourceCapturedAt = 0f;
            _hasSource = false;
        }

        /// <summary>
        /// Tries the remembered portal first. If it is gone or unreadable, the method scans every
        /// TeleportWorld in the scene, in no particular order, and takes the first readable one
        /// within 10 units of the recorded position.
        /// </summary>
        private static bool TryReadContext(TeleportWorld portal, out PortalContext context)
        {
            if (portal != null && PortalContextReader.TryRead(portal, out context))
            {
                return true;
            }

            foreach (TeleportWorld candidate in UnityEngine.Object.FindObjectsByType<TeleportWorld>(
                         FindObjectsSortMode.None))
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
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    internal static class DirectPortalCreatureTeleportPatch
    {
        private static bool Prefix(Player __instance, out PortalTransitionState.DirectTeleportCapture __state)
        {
            // A default __state tells the postfix to skip ally capture.
            __state = default;
            if (__instance != Player.m_localPlayer)
            {
                return true;
            }
            if (!TeleportCreaturesPlugin.IsEnabled)
            {
                // When the mod is off, or the policy needs no portal work, any recorded entry is
                // discarded so it cannot be used by a later teleport.
                PortalTransitionState.EndDirectTeleport();
                return true;
            }

            EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
            if (!policy.ShouldEvaluatePortalWork(TeleportCreaturesPlugin.BasementsInstalled))
            {
                PortalTransitionState.EndDirectTeleport();
                return true;
            }

            __state = PortalTransitionState.BeginDirectTeleport(__instance);
            if (!__state.IsValid)
            {
                return true;
            }

            try
            {
                bool insideBasement = TeleportCreaturesPlugin.BasementsInstalled
                    && EnvMan.instance != null
                    && EnvMan.instance.GetCurrentEnvironment().m_name == "Basement";
                // Enemies are counted only when the policy counts them for blocking. Otherwise the
                // count stays 0.
                bool canBlock = policy.ShouldCountEnemiesForPortalBlock;
                int nearbyEnemyCount = canBlock
                    ? AllyTransport.CountEligibleEnemies(__instance, __state.Context, false)
                    : 0;
                if (canBlock && DirectTeleportDecision.ShouldBlockPortal(
                        __instance == Player.m_localPlayer,
                        __instance.InInterior(),
                        insideBasement,
                        __state.IsValid,
                        TeleportCreaturesPlugin.IsEnabled,
                        policy.ServerPolicy.Enemies.Enabled,
                        policy.ServerPolicy.Enemies.Mode,
                        nearbyEnemyCount))
                {
                    PortalEnemyDisplay.ShowVikingsDontRunAlert(__instance, nearbyEnemyCount);
                    TeleportCreaturesPlugin.LogDiagnostic("Blocked direct portal transition because an eligible enemy is nearby (Enemies.Mode: VikingsDontRun).");
                    // Releasing the in-progress guard, clearing the entry and resetting __state
                    // keeps the postfix from capturing. Returning false skips TeleportTo, so
                    // __result stays false and the mount step is skipped as well.
                    PortalTransitionState.EndDirectTeleport();
                    __state = default;
                    return false;
                }
            }
            catch (System.Exception error)
            {
                TeleportCreaturesPlugin.LogDiagnostic("Could not safely evaluate Enemies.Mode on the direct portal path; allowing the vanilla transition: " + error.Message);
            }

            return true;
        }

        /// <summary>
        /// The mount step runs for every accepted local teleport, whether or not a direct capture
        /// exists. It uses a dungeon kind while a door press is in progress and Portal otherwise.
        /// </summary>
        private static void Postfix(Player __instance, bool __result, PortalTransitionState.DirectTeleportCapture __state)
        {
            if (__result && __instance == Player.m_localPlayer && TeleportCreaturesPlugin.IsEnabled)
            {
                try
                {
                    TransportTransitionKind kind = DungeonCreatureTeleportPatch.IsInteracting
                        ? DungeonCreatureTeleportPatch.ResolveKind(__instance)
                        : TransportTransitionKind.Portal;
                    MountTransport.OnTeleportAccepted(__instance, kind);
                }
                catch (System.Exception error)
                {
                    TeleportCreaturesPlugin.Log.LogError($"Could not capture the mount for a teleport: {error}");
                }
            }

            // Ally capture on this path needs a valid capture from the prefix.
            if (!__state.IsValid)
            {
                return;
            }

            try
            {
                bool insideBasement = TeleportCreaturesPlugin.BasementsInstalled
                    && EnvMan.instance != null
                    && EnvMan.instance.GetCurrentEnvironment().m_name == "Basement";
                if (DirectTeleportDecision.ShouldCapture(
                        __result,
                        __instance == Player.m_localPlayer,
                        __instance.InInterior(),
                        insideBasement,
                        false,
                        __state.IsValid,
                        TeleportCreaturesPlugin.IsEnabled
                            && TeleportCreaturesPlugin.Policy.ShouldCapturePortalTransport(
                                TeleportCreaturesPlugin.BasementsInstalled)))
                {
                    AllyTransport.CaptureEligibleAllies(__instance, TransportTransitionKind.Portal,
                                                        __state.Context);
                    TeleportCreaturesPlugin.LogDiagnostic("Captured creature portal transport through the direct Player.TeleportTo compatibility path.");
                }
            }
            catch (System.Exception error)
            {
                TeleportCreaturesPlugin.Log.LogError($"Could not capture creatures for a direct portal teleport: {error}");
            }
            finally
            {
                // Always clears the guard and the recorded entry, so one portal entry is not
                // reused by a later TeleportTo.
                PortalTransitionState.EndDirectTeleport();
            }
        }
    }
}
