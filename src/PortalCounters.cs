/*
 * Runs two on-screen previews for a portal the local player stands near: how many allies would
 * travel with them, and a red count of nearby enemies. Each display class is fed the portal by
 * repeated UpdateForPortal calls. These check settings, player state, range and portal target, and
 * at most every 0.25 seconds ask AllyTransport for preview counts, then write a localized label
 * into a cloned HUD text element. HideIfStale, called from the Player.Update patch, hides or fades
 * a label once refreshes stop. Each class keeps its own static label, tracked portal and timers,
 * which Dispose destroys and resets.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TeleportCreatures
{
    /// <summary>
    /// Ally preview label plus the ally completion message and the enemy completion message.
    /// </summary>
    internal static class PortalAllyDisplay
    {
        /// <summary>
        /// Throttle between recounts; the same value is also the grace period before a TopCenter
        /// label starts fading in HideIfStale.
        /// </summary>
        private const float RefreshIntervalSeconds = 0.25f;
        /// <summary>
        /// Non-TopCenter labels are hidden outright once this long passes without a successful
        /// refresh.
        /// </summary>
        private const float StaleTimeoutSeconds = 1.0f;
        /// <summary>
        /// A TopCenter label's alpha falls linearly from 1 to 0 over this span after the grace
        /// period.
        /// </summary>
        private const float FadeDurationSeconds = 2.0f;
        private const string TranslationKey = "$tc_transporting_allies_message";
        private const string CompletionTranslationKey = "$tc_transported_allies_message";

        /// <summary>
        /// Portal whose preview is currently shown or being refreshed; EndPreviewIfTracked compares
        /// against it so a call about a different portal leaves this one's state alone.
        /// </summary>
        private static TeleportWorld _trackedPortal;
        private static TMP_Text _counterText;
        private static CanvasGroup _counterCanvasGroup;
        /// <summary>
        /// Mode the current _counterText was built for; a different mode makes GetOrCreateCounter
        /// destroy and rebuild the label.
        /// </summary>
        private static AllyTransportMessageMode _counterMode;
        /// <summary>
        /// Time.time before which UpdateForPortalSafely skips recounting; setting it to 0 makes the
        /// next call recount at once.
        /// </summary>
        private static float _nextRefreshTime;
        /// <summary>
        /// Time of the last successful label write, read by HideIfStale to measure how long
        /// refreshes have stopped.
        /// </summary>
        private static float _lastShownTime;
        /// <summary>
        /// Limits the failure warning to one per Dispose cycle.
        /// </summary>
        private static bool _reportedUpdateError;

        /// <summary>
        /// Any exception from the update hides the label and logs only the first failure's message;
        /// later failures stay silent until Dispose clears the flag.
        /// </summary>
        public static void UpdateForPortal(TeleportWorld portal)
        {
            try
            {
                UpdateForPortalSafely(portal);
            }
            catch (Exception exception)
            {
                Hide();
                if (!_reportedUpdateError)
                {
                    _reportedUpdateError = true;
                    TeleportCreaturesPlugin.Log.LogWarning(
                        $"Could not update the local portal ally counter: {exception.Message}");
                }
            }
        }

        /// <summary>
        /// Shows a top-left message with the number of allies that travelled. It does nothing for a
        /// zero or negative count, a missing or dead local player, or before the message HUD and
        /// localization exist. Unlike the enemy message, it does not consult a display mode.
        /// </summary>
        public static void ShowCompletionMessage(int allyCount)
        {
            if (allyCount <= 0 || Player.m_localPlayer == null || Player.m_localPlayer.IsDead() ||
                MessageHud.instance == null || Localization.instance == null)
            {
                return;
            }

            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.TopLeft,
                LocalizeCompletionCount(allyCount));
        }

        public static void ShowEnemyCompletionMessage(int enemyCount)
        {
            if (enemyCount <= 0 || Player.m_localPlayer == null || Player.m_localPlayer.IsDead() ||
                MessageHud.instance == null || Localization.instance == null)
            {
                return;
            }

            AllyTransportMessageMode mode = TeleportCreaturesPlugin.EnemyTransportMessageMode;
            // The configured enemy message mode and the count decide whether anything is shown; a
            // TopLeft mode maps to the top-left message and every other accepted mode to the
            // center message.
            if (!AllyTransportDisplayPolicy.ShouldShowMessage(mode, enemyCount))
            {
                return;
            }

            MessageHud.MessageType type =
                mode == AllyTransportMessageMode.TopLeft
                    ? MessageHud.MessageType.TopLeft
                    : MessageHud.MessageType.Center;
            MessageHud.instance.ShowMessage(
                type,
                Localization.instance.Localize("$tc_transported_enemies_message", enemyCount.ToString()));
        }

        /// <summary>
        /// Destroys the cloned label and resets the state so the next update rebuilds it and can
        /// report an error again.
        /// </summary>
        public static void Dispose()
        {
            if (_counterText != null)
            {
                UnityEngine.Object.Destroy(_counterText.gameObject);
            }

            _counterText = null;
            _trackedPortal = null;
            _nextRefreshTime = 0;
            _lastShownTime = 0;
            _counterCanvasGroup = null;
            _reportedUpdateError = false;
        }

        /// <summary>
        /// Guards run from broadest to narrowest: a disabled feature or policy hides the label
        /// entirely, while player, range and target failures invalidate cached counts and end the
        /// preview only if this portal is the tracked one.
        /// </summary>
        private static void UpdateForPortalSafely(TeleportWorld portal)
        {
            if (TeleportCreaturesPlugin.AllyTransportMessageMode == AllyTransportMessageMode.Off
                || !TeleportCreaturesPlugin.IsEnabled
                || !TeleportCreaturesPlugin.Policy.ShouldScanAlliesFor(
                    TransportTransitionKind.Portal,
                    TeleportCreaturesPlugin.BasementsInstalled))
            {
                Hide();
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                // Cached counts are invalidated with null here rather than with this portal.
                AllyTransport.InvalidatePortalPreviewCounts(null);
                if (portal != null)
                {
                    HideIfTracked(portal);
                }

                return;
            }

            // A portal with no proximity root cannot be range-checked, so it is treated like one
            // out of range.
            if (portal == null || portal.m_proximityRoot == null || !IsPlayerWithinRange(player, portal))
            {
                AllyTransport.InvalidatePortalPreviewCounts(portal);
                if (portal != null)
                {
                    HideIfTracked(portal);
                }

                return;
            }

            // The portal must have a linked target and the player must pass IsTeleportable under
            // this portal's item rule; otherwise no preview is shown.
            if (!portal.HaveTarget() || !player.IsTeleportable(portal.m_allowAllItems))
            {
                AllyTransport.InvalidatePortalPreviewCounts(portal);
                HideIfTracked(portal);
                return;
            }

            // Tracking is set before the throttle check, so a later call that finds the player out
            // of range can still match this portal even if no recount happened yet.
            _trackedPortal = portal;
            // With the 0.25 s interval, a recount at t = 10.0 sets the next one to 10.25; calls at
            // 10.1 and 10.2 return here and the label keeps its last text.
            if (Time.time < _nextRefreshTime)
            {
                return;
            }

            _nextRefreshTime = Time.time + RefreshIntervalSeconds;
            // An unreadable portal context hides the whole label with Hide, which also clears
            // tracking, rather than only ending the preview.
            if (!PortalContextReader.TryRead(portal, out PortalContext context))
            {
                AllyTransport.InvalidatePortalPreviewCounts(portal);
                Hide();
                return;
            }

            PortalPreviewCounts counts = AllyTransport.GetPortalPreviewCounts(player, portal, context);
            int count = counts.AllyCount;

            // When the display policy rejects the count, the preview ends; in TopCenter mode the
            // label stays visible and HideIfStale fades it out.
            if (!AllyTransportDisplayPolicy.ShouldShowMessage(
                    TeleportCreaturesPlugin.AllyTransportMessageMode,
                    count))
            {
                EndPreviewIfTracked(portal);
                return;
            }

            // Returns null while the template HUD element does not exist; in that case
            // _lastShownTime is not refreshed and the label stays as it was.
            TMP_Text counter = GetOrCreateCounter(TeleportCreaturesPlugin.AllyTransportMessageMode);
            if (counter == null)
            {
                return;
            }

            counter.text = LocalizeCount(count);
            counter.gameObject.SetActive(true);
            // Alpha is reset because a TopCenter fade may have lowered it before this refresh.
            if (_counterCanvasGroup != null)
            {
                _counterCanvasGroup.alpha = 1;
            }
            _lastShownTime = Time.time;
        }

        /// <summary>
        /// Acts only on an active label with a CanvasGroup. Non-TopCenter labels vanish abruptly
        /// after the stale timeout; TopCenter labels stay fully visible for the refresh interval,
        /// then fade over the fade duration.
        /// </summary>
        public static void HideIfStale()
        {
            if (_counterText == null
                || !_counterText.gameObject.activeSelf
                || _counterCanvasGroup == null)
            {
                return;
            }

            float elapsed = Time.time - _lastShownTime;
            if (_counterMode != AllyTransportMessageMode.TopCenter)
            {
                if (elapsed > StaleTimeoutSeconds)
                {
                    Hide();
                }

                return;
            }

            if (elapsed <= RefreshIntervalSeconds)
            {
                return;
            }

            // Example: elapsed 1.25 s gives 1 − (1.0 / 2.0) = 0.5; at 2.25 s alpha reaches 0 and
            // the label is hidden.
            float alpha = 1 - ((elapsed - RefreshIntervalSeconds) / FadeDurationSeconds);
            _counterCanvasGroup.alpha = Mathf.Clamp01(alpha);
            if (alpha <= 0)
            {
                Hide();
            }
        }

        /// <summary>
        /// Deactivates the label without destroying it and clears tracking and the throttle, so the
        /// next update recounts immediately; alpha is left alone and restored to 1 when the label
        /// is next shown.
        /// </summary>
        public static void Hide()
        {
            if (_counterText != null)
            {
                _counterText.gameObject.SetActive(false);
            }
            _trackedPortal = null;
            _nextRefreshTime = 0;
        }

        /// <summary>
        /// Compares squared distances to avoid a square root: an activation range of 5 gives 25,
        /// and a delta of (3, 0, 4) has sqrMagnitude 25, so it counts as in range.
        /// </summary>
        private static bool IsPlayerWithinRange(Player player, TeleportWorld portal)
        {
            Vector3 delta = player.transform.position - portal.m_proximityRoot.position;
            return delta.sqrMagnitude <= portal.m_activationRange * portal.m_activationRange;
        }

        /// <summary>
        /// Reuses the label while the mode is unchanged. Otherwise it destroys the old one and
        /// clones a template under the template's parent: the message HUD text for TopLeft, or the
        /// hover-name text for other modes. Returns null if that template does not exist yet, and
        /// always returns a new label inactive for the caller to fill and show.
        /// </summary>
        private static TMP_Text GetOrCreateCounter(AllyTransportMessageMode mode)
        {
            if (_counterText != null && _counterMode == mode)
            {
                return _counterText;
            }

            if (_counterText != null)
            {
                UnityEngine.Object.Destroy(_counterText.gameObject);
            }

            TMP_Text template = mode == AllyTransportMessageMode.TopLeft
                ? MessageHud.instance?.m_messageText
                : Hud.instance?.m_hoverName;
            if (template == null)
            {
                return null;
            }

            _counterText = UnityEngine.Object.Instantiate(template, template.transform.parent);
            _counterText.name = "TeleportCreaturesAllyCounter";
            _counterText.textWrappingMode = TextWrappingModes.NoWrap;
            _counterText.fontSize = 18;
            // Reuses a CanvasGroup copied from the template if there is one, otherwise adds one;
            // its alpha drives the TopCenter fade.
            _counterCanvasGroup = _counterText.GetComponent<CanvasGroup>()
                ?? _counterText.gameObject.AddComponent<CanvasGroup>();
            _counterCanvasGroup.alpha = 1;

            if (mode == AllyTransportMessageMode.TopLeft)
            {
                _counterText.alignment = TextAlignmentOptions.TopLeft;
                // TopLeft sits 36 canvas units below the template's own position, under the game's
                // top-left messages.
                _counterText.rectTransform.anchoredPosition =
                    template.rectTransform.anchoredPosition + new Vector2(0f, -36f);
            }
            else if (mode == AllyTransportMessageMode.TopCenter)
            {
                _counterText.color = new Color(1, 0.82f, RefreshIntervalSeconds);
                _counterText.fontSize = 22;
                _counterText.alignment = TextAlignmentOptions.Center;
                // TopCenter is anchored and pivoted at the top centre of the parent, 120 units
                // down, so its top edge stays fixed regardless of text height.
                _counterText.rectTransform.anchorMin = new Vector2(0.5f, 1);
                _counterText.rectTransform.anchorMax = new Vector2(0.5f, 1);
                _counterText.rectTransform.pivot = new Vector2(0.5f, 1);
                _counterText.rectTransform.anchoredPosition = new Vector2(0f, -120f);
            }
            else
            {
                // Center mode is anchored at the middle of the parent, 72 units above centre.
                _counterText.alignment = TextAlignmentOptions.Center;
                _counterText.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                _counterText.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                _counterText.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                _counterText.rectTransform.anchoredPosition = new Vector2(0, 72);
            }

            _counterMode = mode;
            _counterText.gameObject.SetActive(false);
            return _counterText;
        }

        private static string LocalizeCount(int allyCount)
        {
            return Localization.instance.Localize(TranslationKey, allyCount.ToString());
        }

        private static string LocalizeCompletionCount(int allyCount)
        {
            return Localization.instance.Localize(CompletionTranslationKey, allyCount.ToString());
        }

        /// <summary>
        /// Only forwards to EndPreviewIfTracked.
        /// </summary>
        private static void HideIfTracked(TeleportWorld portal)
        {
            EndPreviewIfTracked(portal);
        }

        /// <summary>
        /// Acts only for the tracked portal: clears tracking and the throttle, and hides the label
        /// at once except in TopCenter mode, where it is left for HideIfStale to fade.
        /// </summary>
        private static void EndPreviewIfTracked(TeleportWorld portal)
        {
            if (_trackedPortal != portal)
            {
                return;
            }

            _trackedPortal = null;
            _nextRefreshTime = 0;
            if (_counterText != null && _counterMode != AllyTransportMessageMode.TopCenter)
            {
                _counterText.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Enemy preview label with the same update flow as the ally display, but the text is red,
    /// every mode fades after the stale timeout, Center mode follows the mouse cursor, and nothing
    /// is shown when the server enemy mode is VikingsDontRun; that mode uses the blocked-portal
    /// alert instead.
    /// </summary>
    internal static class PortalEnemyDisplay
    {
        private const float RefreshIntervalSeconds = 0.25f;
        private const float StaleTimeoutSeconds = 1.0f;
        private const float FadeDurationSeconds = 2.0f;
        /// <summary>
        /// In Center mode the label's bottom edge is placed this many canvas units above the
        /// cursor.
        /// </summary>
        private const float CursorOffsetPixels = 182;
        private const float TopCenterOffsetPixels = 120;
        /// <summary>
        /// TopLeft places the label this far below the template message text.
        /// </summary>
        private const float TopLeftLineOffsetPixels = 72;
        private const string TranslationKey = "$tc_enemies_nearby_message";
        private const string BlockedAlertTranslationKey =
            "$tc_vikings_dont_run_alert";
        private static readonly Color EnemyColor = new Color(1, 0.2f, 0.2f);

        private static TMP_Text _counterText;
        private static CanvasGroup _counterCanvasGroup;
        private static RectTransform _canvasRect;
        private static TeleportWorld _trackedPortal;
        private static float _nextRefreshTime;
        private static float _lastShownTime;
        private static AllyTransportMessageMode _counterMode;
        private static bool _reportedUpdateError;
        /// <summary>
        /// Frame of the last blocked-portal alert, or -1 if none; passed with the current frame to
        /// the alert decision.
        /// </summary>
        private static int _lastBlockedAlertFrame = -1;

        /// <summary>
        /// Collects the local-player, enabled, alive, HUD and localization conditions and lets
        /// DirectTeleportDecision decide with the enemy count and frames. On acceptance it records
        /// the frame and shows a center message carrying the count.
        /// </summary>
        public static void ShowVikingsDontRunAlert(
            Player player,
            int enemyCount)
        {
            MessageHud messageHud = MessageHud.instance;
            var localization = Localization.instance;
            if (player == null
                || !DirectTeleportDecision.ShouldShowVikingsDontRunAlert(
                    player == Player.m_localPlayer,
                    TeleportCreaturesPlugin.IsEnabled,
                    !player.IsDead(),
                    messageHud != null,
                    localization != null,
                    enemyCount,
                    Time.frameCount,
                    _lastBlockedAlertFrame))
            {
                return;
            }

            _lastBlockedAlertFrame = Time.frameCount;
            string message = localization.Localize(
                BlockedAlertTranslationKey,
                enemyCount.ToString());
            messageHud.ShowMessage(
                MessageHud.MessageType.Center,
                message,
                0,
                null,
                false,
                true);
        }

        /// <summary>
        /// On failure it only ends tracking for this portal, unlike the ally display, which hides
        /// its label; a label already shown is left for HideIfStale to fade.
        /// </summary>
        public static void UpdateForPortal(TeleportWorld portal)
        {
            try
            {
                UpdateForPortalSafely(portal);
            }
            catch (Exception exception)
            {
                EndPreviewIfTracked(portal);
                if (!_reportedUpdateError)
                {
                    _reportedUpdateError = true;
                    TeleportCreaturesPlugin.Log.LogWarning(
                        $"Could not update the local enemy portal preview: {exception.Message}");
                }
            }
        }

        /// <summary>
        /// The label stays fully visible for 1 s after the last write, then fades over 2 s: elapsed
        /// 2.0 s gives 1 − (1.0 / 2.0) = 0.5, and at 3.0 s it is hidden.
        /// </summary>
        public static void HideIfStale()
        {
            if (_counterText == null
                || !_counterText.gameObject.activeSelf
                || _counterCanvasGroup == null)
            {
                return;
            }

            float elapsed = Time.time - _lastShownTime;
            if (elapsed <= StaleTimeoutSeconds)
            {
                return;
            }

            float alpha = 1 - ((elapsed - StaleTimeoutSeconds) / FadeDurationSeconds);
            _counterCanvasGroup.alpha = Mathf.Clamp01(alpha);
            if (alpha <= 0)
            {
                Hide();
            }
        }

        /// <summary>
        /// Unlike the ally Hide, this also restores alpha to 1 so a later show starts opaque.
        /// </summary>
        public static void Hide()
        {
            if (_counterText != null)
            {
                _counterText.gameObject.SetActive(false);
            }

            if (_counterCanvasGroup != null)
            {
                _counterCanvasGroup.alpha = 1f;
            }

            _trackedPortal = null;
            _nextRefreshTime = 0;
        }

        /// <summary>
        /// TryGetOrCreateCounter also calls this when rebuilding for a new mode, so a mode change
        /// also resets the error flag and the alert frame.
        /// </summary>
        public static void Dispose()
        {
            if (_counterText != null)
            {
                UnityEngine.Object.Destroy(_counterText.gameObject);
            }

            _counterText = null;
            _counterCanvasGroup = null;
            _canvasRect = null;
            _trackedPortal = null;
            _nextRefreshTime = 0;
            _lastShownTime = 0;
            _reportedUpdateError = false;
            _lastBlockedAlertFrame = -1;
        }

        private static void UpdateForPortalSafely(TeleportWorld portal)
        {
            if (!TeleportCreaturesPlugin.IsEnabled
                || !TeleportCreaturesPlugin.Policy.ShouldScanEnemiesFor(
                    TransportTransitionKind.Portal,
                    TeleportCreaturesPlugin.BasementsInstalled))
            {
                Hide();
                return;
            }

            AllyTransportMessageMode mode = TeleportCreaturesPlugin.EnemyTransportMessageMode;
            EnemyFilterConfig enemies = TeleportCreaturesPlugin.Policy.ServerPolicy.Enemies;
            // Under VikingsDontRun the portal is blocked rather than previewed, so the preview is
            // hidden.
            if (mode == AllyTransportMessageMode.Off ||
                (enemies.Enabled && enemies.Mode == EnemyFilterMode.VikingsDontRun))
            {
                Hide();
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                AllyTransport.InvalidatePortalPreviewCounts(null);
                EndPreviewIfTracked(portal);
                return;
            }

            // Unlike the ally display, this also requires the portal object to be active in the
            // hierarchy.
            if (portal == null || !portal.gameObject.activeInHierarchy ||
                portal.m_proximityRoot == null || !IsPlayerWithinRange(player, portal))
            {
                AllyTransport.InvalidatePortalPreviewCounts(portal);
                EndPreviewIfTracked(portal);
                return;
            }

            // Computed once so the same value feeds ShouldShowEnemyPreview below.
            bool isTeleportable = portal.HaveTarget() && player.IsTeleportable(portal.m_allowAllItems);
            if (!isTeleportable)
            {
                AllyTransport.InvalidatePortalPreviewCounts(portal);
                EndPreviewIfTracked(portal);
                return;
            }

            // Tracking is set only after a label is shown, so a throttled early return does not
            // mark this portal as tracked.
            if (Time.time < _nextRefreshTime)
            {
                return;
            }

            _nextRefreshTime = Time.time + RefreshIntervalSeconds;
            if (!PortalContextReader.TryRead(portal, out PortalContext context))
            {
                AllyTransport.InvalidatePortalPreviewCounts(portal);
                EndPreviewIfTracked(portal);
                return;
            }

            PortalPreviewCounts counts = AllyTransport.GetPortalPreviewCounts(player, portal, context);
            int count = counts.EnemyCount;
            // Localization is checked here because Localize is called right after; a label that
            // cannot be created also ends the preview.
            if (!AllyTransportDisplayPolicy.ShouldShowEnemyPreview(isTeleportable, count)
                || Localization.instance == null
                || !TryGetOrCreateCounter(mode))
            {
                EndPreviewIfTracked(portal);
                return;
            }

            _counterText.text = Localization.instance.Localize(TranslationKey, count.ToString());
            // Center mode moves the label to the cursor on each refresh; if the conversion fails
            // it keeps its previous position.
            if (mode == AllyTransportMessageMode.Center
                && TryGetCursorLocalPoint(out Vector2 cursorPoint))
            {
                _counterText.rectTransform.anchoredPosition =
                    cursorPoint + new Vector2(0f, CursorOffsetPixels);
            }
            _counterText.gameObject.SetActive(true);
            // Alpha is restored because a fade may have lowered it before this refresh.
            _counterCanvasGroup.alpha = 1;
            _trackedPortal = portal;
            _lastShownTime = Time.time;
        }

        /// <summary>
        /// Reuse also requires the canvas rect, since TryGetCursorLocalPoint needs it. Any rebuild
        /// goes through Dispose, which destroys the old label and resets all state first.
        /// </summary>
        private static bool TryGetOrCreateCounter(AllyTransportMessageMode mode)
        {
            if (_counterText != null && _canvasRect != null && _counterMode == mode)
            {
                return true;
            }

            Dispose();

            TMP_Text template = mode == AllyTransportMessageMode.TopLeft
                ? MessageHud.instance?.m_messageText
                : Hud.instance?.m_hoverName;
            Canvas canvas = template == null ? null : template.GetComponentInParent<Canvas>();
            if (template == null || canvas == null)
            {
                return false;
            }

            _canvasRect = canvas.GetComponent<RectTransform>();
            // TopLeft stays beside the template under its parent; other modes sit directly under
            // the canvas so their anchors are relative to the whole canvas.
            Transform parent = mode == AllyTransportMessageMode.TopLeft
                && template.transform.parent != null
                ? template.transform.parent
                : canvas.transform;
            _counterText = UnityEngine.Object.Instantiate(template, parent);
            _counterText.name = "TeleportCreaturesEnemyPortalPreview";
            _counterText.textWrappingMode = TextWrappingModes.NoWrap;
            _counterText.alignment = mode == AllyTransportMessageMode.TopLeft
                ? TextAlignmentOptions.TopLeft
                : TextAlignmentOptions.Center;
            // Font sizes are 18 for TopLeft, 24 for TopCenter and 22 for Center.
            _counterText.fontSize = mode == AllyTransportMessageMode.TopLeft
                ? 18
                : mode == AllyTransportMessageMode.TopCenter
                    ? 24
                    : 22;
            _counterText.color = EnemyColor;
            _counterCanvasGroup = _counterText.GetComponent<CanvasGroup>()
                ?? _counterText.gameObject.AddComponent<CanvasGroup>();
            _counterCanvasGroup.alpha = 1;

            RectTransform rect = _counterText.rectTransform;
            if (mode == AllyTransportMessageMode.TopLeft)
            {
                rect.anchoredPosition = template.rectTransform.anchoredPosition
                    + new Vector2(0f, -TopLeftLineOffsetPixels);
            }
            else if (mode == AllyTransportMessageMode.TopCenter)
            {
                rect.anchorMin = new Vector2(0.5f, 1);
                rect.anchorMax = new Vector2(0.5f, 1);
                rect.pivot = new Vector2(0.5f, 1);
                rect.anchoredPosition = new Vector2(0f, -TopCenterOffsetPixels);
            }
            else
            {
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                // Bottom-centre pivot makes the cursor offset lift the label's bottom edge above
                // the cursor.
                rect.pivot = new Vector2(0.5f, 0);
                rect.anchoredPosition = new Vector2(0f, 0);
            }
            // Every mode gets the same fixed 420 × 48 box.
            rect.sizeDelta = new Vector2(420, 48);

            _counterMode = mode;
            _counterText.gameObject.SetActive(false);
            return true;
        }

        /// <summary>
        /// Only clears tracking and the throttle; the label itself is not hidden here and fades
        /// through HideIfStale.
        /// </summary>
        private static void EndPreviewIfTracked(TeleportWorld portal)
        {
            if (portal == null || _trackedPortal != portal)
            {
                return;
            }

            _trackedPortal = null;
            _nextRefreshTime = 0;
        }

        private static bool IsPlayerWithinRange(Player player, TeleportWorld portal)
        {
            Vector3 delta = player.transform.position - portal.m_proximityRoot.position;
            return delta.sqrMagnitude <= portal.m_activationRange * portal.m_activationRange;
        }

        /// <summary>
        /// Converts the mouse's screen position into the canvas's local space. Overlay canvases
        /// take a null camera, other render modes use the canvas's world camera. Returns false
        /// without a canvas rect or when the conversion fails.
        /// </summary>
        private static bool TryGetCursorLocalPoint(out Vector2 point)
        {
            point = default;
            if (_canvasRect == null)
            {
                return false;
            }

            Canvas canvas = _canvasRect.GetComponent<Canvas>();
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _canvasRect,
                Input.mousePosition,
                camera,
                out point);
        }
    }
}
