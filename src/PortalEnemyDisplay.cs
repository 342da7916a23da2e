/*
 * Shows the local player a red count of eligible enemies near a portal they are standing at, and a
 * one-off centre message when a portal trip is refused because of enemies. UpdateForPortal runs
 * for each portal update. It checks the policy, message mode, player state, range and portal
 * readiness, throttles count queries, reads the portal context, and then writes the count into a
 * TextMeshPro element cloned lazily from a HUD text. The static fields are shared by all portals:
 * _trackedPortal and _lastShownTime link the update path to HideIfStale, which Player.Update calls
 * to fade the counter once refreshes stop. Dispose tears everything down and is also used before
 * rebuilding for a new mode.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TeleportCreatures
{
    internal static class PortalEnemyDisplay
    {
        /// <summary>
        /// One throttle shared across every portal. After a refresh, no portal queries counts again
        /// for 0.25 seconds.
        /// </summary>
        private const float RefreshIntervalSeconds = 0.25f;
        private const float StaleTimeoutSeconds = 1f;
        private const float FadeDurationSeconds = 2f;
        /// <summary>
        /// In Center mode the counter's bottom edge sits this many canvas units above the cursor.
        /// </summary>
        private const float CursorOffsetPixels = 182f;
        private const float TopCenterOffsetPixels = 120f;
        private const float TopLeftLineOffsetPixels = 72f;
        private const string TranslationKey = "$tc_enemies_nearby_message";
        private const string BlockedAlertTranslationKey = "$tc_vikings_dont_run_alert";
        private static readonly Color EnemyColor = new Color(1f, 0.2f, 0.2f);
        private static TMP_Text _counterText;
        private static CanvasGroup _counterCanvasGroup;
        private static RectTransform _canvasRect;
        private static TeleportWorld _trackedPortal;
        private static float _nextRefreshTime;
        private static float _lastShownTime;
        /// <summary>
        /// Holds the mode the current clone was built for. A change of mode forces
        /// TryGetOrCreateCounter to dispose and rebuild it.
        /// </summary>
        private static AllyTransportMessageMode _counterMode;
        private static bool _reportedUpdateError;
        /// <summary>
        /// Frame of the last shown block alert, where -1 means none yet. DirectTeleportDecision
        /// compares it with the current frame.
        /// </summary>
        private static int _lastBlockedAlertFrame = -1;

        public static void ShowVikingsDontRunAlert(Player player, int enemyCount)
        {
            MessageHud messageHud = MessageHud.instance;
            Localization localization = Localization.instance;

            // All gating is delegated to DirectTeleportDecision, with the checks passed in as
            // flags. The player null check short-circuits before IsDead, and messageHud and
            // localization are used below only after their non-null flags have passed.
            if (player == null || !DirectTeleportDecision.ShouldShowVikingsDontRunAlert(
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
            // The enemy count fills the argument of the localized alert text.
            string message = localization.Localize(BlockedAlertTranslationKey, enemyCount.ToString());
            messageHud.ShowMessage(MessageHud.MessageType.Center, message);
        }

        public static void UpdateForPortal(TeleportWorld portal)
        {
            try
            {
                UpdateForPortalSafely(portal);
            }
            catch (Exception error)
            {
                // An error stops tracking this portal, and the warning is logged once until
                // Dispose resets _reportedUpdateError, so a failing portal does not log every
                // frame.
                EndPreviewIfTracked(portal);
                if (_reportedUpdateError)
                {
                    return;
                }

                _reportedUpdateError = true;
                TeleportCreaturesPlugin.Log.LogWarning("Could not update the local enemy portal preview: "
                    + error.Message);
            }
        }

        public static void HideIfStale()
        {
            // Does nothing while the counter was never built or is already hidden.
            if (_counterText == null || !_counterText.gameObject.activeSelf || _counterCanvasGroup == null)
            {
                return;
            }

            float age = Time.time - _lastShownTime;
            if (age <= StaleTimeoutSeconds)
            {
                return;
            }

            // Example: last shown at t=10. At t=11 the age is 1, which is not past the timeout, so
            // there is no fade. At t=12 the alpha is 1-(2-1)/2=0.5. At t=13 it reaches 0 and the
            // counter is hidden.
            float remainingAlpha = 1f - (age - StaleTimeoutSeconds) / FadeDurationSeconds;
            _counterCanvasGroup.alpha = Mathf.Clamp01(remainingAlpha);
            if (remainingAlpha <= 0f)
            {
                Hide();
            }
        }

        /// <summary>
        /// Deactivates without destroying, so the clone is reused next time. Alpha is restored to 1
        /// so the next show is not half faded.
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
            _nextRefreshTime = 0f;
        }

        /// <summary>
        /// Destroys the cloned text object and resets every field to its initial value, including
        /// the once-only error flag and the alert frame.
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
            _nextRefreshTime = 0f;
            _lastShownTime = 0f;
            _reportedUpdateError = false;
            _lastBlockedAlertFrame = -1;
        }

        private static void UpdateForPortalSafely(TeleportWorld portal)
        {
            EffectiveCreaturePolicy policy = TeleportCreaturesPlugin.Policy;
            if (!TeleportCreaturesPlugin.IsEnabled
                || !policy.ShouldScanEnemiesFor(TransportTransitionKind.Portal,
                       TeleportCreaturesPlugin.BasementsInstalled))
            {
                Hide();
                return;
            }

            AllyTransportMessageMode displayMode = TeleportCreaturesPlugin.EnemyTransportMessageMode;
            EnemyFilterConfig enemyFilter = policy.ServerPolicy.Enemies;
            // In VikingsDontRun mode a nearby enemy refuses the trip and ShowVikingsDontRunAlert
            // is used instead, so the counter stays hidden.
            if (displayMode == AllyTransportMessageMode.NoMessages
                || (enemyFilter.Enabled && enemyFilter.Mode == EnemyPortalMode.VikingsDontRun))
            {
                Hide();
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                // With no living local player there is no portal to scope the invalidation to, so
                // null is passed.
                AllyTransport.InvalidatePortalPreviewCounts(null);
                EndPreviewIfTracked(portal);
                return;
            }

            if (portal == null
                || !portal.gameObject.activeInHierarchy
                || portal.m_proximityRoot == null
                || !IsPlayerWithinRange(player, portal))
            {
                AllyTransport.InvalidatePortalPreviewCounts(portal);
                EndPreviewIfTracked(portal);
                return;
            }

            // Ready means the portal has a linked target and the player's inventory is allowed
            // through this portal.
            bool portalReady = portal.HaveTarget() && player.IsTeleportable(portal.m_allowAllItems);
            if (!portalReady)
            {
                AllyTransport.InvalidatePortalPreviewCounts(portal);
                EndPreviewIfTracked(portal);
                return;
            }

            // The throttle is checked after the range and readiness gates, so walking away ends
            // the preview at once instead of waiting out the interval.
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

            // Only the enemy part of the shared preview counts is used here.
            int enemyCount = AllyTransport.GetPortalPreviewCounts(player, portal, context).EnemyCount;
            if (!AllyTransportDisplayPolicy.ShouldShowEnemyPreview(portalReady, enemyCount)
                || Localization.instance == null
                || !TryGetOrCreateCounter(displayMode))
            {
                EndPreviewIfTracked(portal);
                return;
            }

            _counterText.text = Localization.instance.Localize(TranslationKey, enemyCount.ToString());
            // Center mode follows the cursor on every refresh. If the cursor point cannot be
            // computed, the last position is kept. Other modes keep the fixed placement set at
            // creation.
            if (displayMode == AllyTransportMessageMode.Center
                && TryGetCursorLocalPoint(out Vector2 position))
            {
                _counterText.rectTransform.anchoredPosition =
                    position + new Vector2(0f, CursorOffsetPixels);
            }
            _counterText.gameObject.SetActive(true);
            _counterCanvasGroup.alpha = 1f;
            // These two values tie this portal to the shown text, which EndPreviewIfTracked and
            // HideIfStale rely on.
            _trackedPortal = portal;
            _lastShownTime = Time.time;
        }

        /// <summary>
        /// Returns true at once when a clone for this mode already exists. Otherwise it disposes
        /// the old one and clones a HUD text so the counter inherits the game's font and style.
        /// </summary>
        private static bool TryGetOrCreateCounter(AllyTransportMessageMode mode)
        {
            if (_counterText != null && _canvasRect != null && _counterMode == mode)
            {
                return true;
            }

            Dispose();

            // TopLeft copies the message HUD line, and every other mode copies the hover-name
            // text.
            TMP_Text source = mode == AllyTransportMessageMode.TopLeft
                ? MessageHud.instance?.m_messageText
                : Hud.instance?.m_hoverName;
            Canvas canvas = source == null ? null : source.GetComponentInParent<Canvas>();
            // When no HUD source or canvas exists yet, everything stays disposed and the caller
            // ends the preview. The next refresh tries again.
            if (source == null || canvas == null)
            {
                return false;
            }

            _canvasRect = canvas.GetComponent<RectTransform>();
            // TopLeft is parented beside its source, so the offset below can be taken from the
            // source's anchoredPosition in the same space. The other modes attach to the canvas
            // root.
            Transform parent = mode == AllyTransportMessageMode.TopLeft && source.transform.parent != null
                ? source.transform.parent
                : canvas.transform;
            _counterText = UnityEngine.Object.Instantiate(source, parent);
            _counterText.name = "TeleportCreaturesEnemyPortalPreview";
            _counterText.textWrappingMode = TextWrappingModes.NoWrap;
            _counterText.alignment = mode == AllyTransportMessageMode.TopLeft
                ? TextAlignmentOptions.TopLeft
                : TextAlignmentOptions.Center;
            // Font size is 18 for TopLeft, 24 for TopCenter and 22 for every other mode.
            _counterText.fontSize = mode == AllyTransportMessageMode.TopLeft ? 18f : mode == AllyTransportMessageMode.TopCenter ? 24f : 22f;
            _counterText.color = EnemyColor;

            // The CanvasGroup's alpha is what HideIfStale fades. An existing group on the clone is
            // reused instead of adding a second.
            _counterCanvasGroup = _counterText.GetComponent<CanvasGroup>()
                ?? _counterText.gameObject.AddComponent<CanvasGroup>();
            _counterCanvasGroup.alpha = 1f;

            RectTransform rect = _counterText.rectTransform;
            if (mode == AllyTransportMessageMode.TopLeft)
            {
                // Places the counter 72 units below the message line it was cloned from.
                rect.anchoredPosition = source.rectTransform.anchoredPosition
                    + new Vector2(0f, -TopLeftLineOffsetPixels);
            }
            else if (mode == AllyTransportMessageMode.TopCenter)
            {
                // Anchored to the top-centre edge with a top pivot, the counter hangs 120 units
                // below the top of the canvas.
                rect.anchorMin = new Vector2(0.5f, 1f);
                rect.anchorMax = new Vector2(0.5f, 1f);
                rect.pivot = new Vector2(0.5f, 1f);
                rect.anchoredPosition = new Vector2(0f, -TopCenterOffsetPixels);
            }
            else
            {
                // Centre anchor with a bottom pivot, so anchoredPosition names the text's bottom
                // edge. The cursor offset written on each refresh overrides this starting point.
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.anchoredPosition = new Vector2(0f, 0f);
            }
            rect.sizeDelta = new Vector2(420f, 48f);
            _counterMode = mode;

            // The clone starts hidden, and UpdateForPortalSafely activates it after filling in the
            // text.
            _counterText.gameObject.SetActive(false);
            return true;
        }

        /// <summary>
        /// Only drops tracking and resets the throttle so another portal can refresh at once.
        /// Visible text is not hidden here and fades through HideIfStale.
        /// </summary>
        private static void EndPreviewIfTracked(TeleportWorld portal)
        {
            if (portal == null || _trackedPortal != portal)
            {
                return;
            }

            _trackedPortal = null;
            _nextRefreshTime = 0f;
        }

        private static bool IsPlayerWithinRange(Player player, TeleportWorld portal)
        {
            float distanceSquared = (player.transform.position - portal.m_proximityRoot.position).sqrMagnitude;
            // Compares squared lengths to avoid a square root. For a range of 5 the limit is 25,
            // so a player 4 units away (16) is in range and one 6 away (36) is not.
            return distanceSquared <= portal.m_activationRange * portal.m_activationRange;
        }

        private static bool TryGetCursorLocalPoint(out Vector2 point)
        {
            point = default;
            if (_canvasRect == null)
            {
                return false;
            }

            Canvas canvas = _canvasRect.GetComponent<Canvas>();
            // Screen Space Overlay canvases need a null camera for the conversion. Other render
            // modes use the canvas's world camera.
            Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _canvasRect,
                Input.mousePosition,
                eventCamera,
                out point);
        }
    }
}
