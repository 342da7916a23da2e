/*
 * Shows on the local client how many allies the portal near the player would take along, and
 * afterwards how many allies or enemies were moved. UpdateForPortal checks settings, player state,
 * range, portal target and item rules. At most once per refresh interval it asks AllyTransport for
 * preview counts and writes them into a label cloned from a stock HUD text. Static fields shared
 * by all calls hold the tracked portal, the refresh deadline and the last-shown time, which
 * HideIfStale uses to hide or fade the label. An exception during the update hides the label and
 * is logged only once until Dispose resets the flag.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TeleportCreatures;

/// <summary>
/// Client-only counter of the allies that the portal in front of the player
/// would carry along. Only one portal is tracked at a time, and the label is
/// removed as soon as that portal is no longer active.
/// The label uses preview counts only. It never claims ownership, moves a
/// creature, or changes synchronized portal data.
/// </summary>
internal static class PortalAllyDisplay
{
    /// <summary>
    /// Example: a refresh at 5.00 sets the next one to 5.25, so calls at 5.10 and 5.20 change
    /// nothing.
    /// </summary>
    private const float RefreshIntervalSeconds = 0.25f;
    /// <summary>
    /// Labels outside TopCenter are hidden once this long has passed without a refresh.
    /// </summary>
    private const float StaleTimeoutSeconds = 1f;
    /// <summary>
    /// TopCenter labels fade to zero over this many seconds after the refresh interval has passed.
    /// </summary>
    private const float FadeDurationSeconds = 2f;
    private const string TranslationKey = "$tc_transporting_allies_message";
    private const string CompletionTranslationKey = "$tc_transported_allies_message";

    /// <summary>
    /// The portal whose preview is shown; EndPreviewIfTracked hides only when this portal leaves.
    /// </summary>
    private static TeleportWorld _trackedPortal;
    private static TMP_Text _counterText;
    private static CanvasGroup _counterCanvasGroup;
    /// <summary>
    /// The mode the label was built for; a different mode makes GetOrCreateCounter rebuild it.
    /// </summary>
    private static AllyTransportMessageMode _counterMode;
    private static float _nextRefreshTime;
    private static float _lastShownTime;
    /// <summary>
    /// Limits the update warning to one per session until Dispose.
    /// </summary>
    private static bool _reportedUpdateError;

    public static void UpdateForPortal(TeleportWorld portal)
    {
        try
        {
            UpdateForPortalSafely(portal);
        }
        catch (System.Exception ex)
        {
            // Portal UI is presentation only; a display error must not
            // interrupt the teleport around it.
            Hide();

            // Later failures still hide the label but log nothing.
            if (_reportedUpdateError) return;

            _reportedUpdateError = true;
            TeleportCreaturesPlugin.Log.LogWarning(
                "Could not update the local portal ally counter: " + ex.Message);
        }
    }

    public static void ShowCompletionMessage(int allyCount)
    {
        // Zero or negative counts show nothing.
        if (allyCount <= 0
            || Player.m_localPlayer == null
            || Player.m_localPlayer.IsDead()
            || MessageHud.instance == null
            || Localization.instance == null)
        {
            return;
        }

        MessageHud.instance.ShowMessage(
            MessageHud.MessageType.TopLeft,
            LocalizeCompletionCount(allyCount));
    }

    public static void ShowEnemyCompletionMessage(int enemyCount)
    {
        if (enemyCount <= 0 || Player.m_localPlayer == null
            || Player.m_localPlayer.IsDead() || MessageHud.instance == null
            || Localization.instance == null) return;

        var mode = TeleportCreaturesPlugin.EnemyTransportMessageMode;
        // Enemies use their own mode setting; TopLeft maps to the top-left banner and every other
        // allowed mode to the center.
        if (!AllyTransportDisplayPolicy.ShouldShowMessage(mode, enemyCount)) return;
        var type = mode == AllyTransportMessageMode.TopLeft
            ? MessageHud.MessageType.TopLeft
            : MessageHud.MessageType.Center;
        MessageHud.instance.ShowMessage(type,
            Localization.instance.Localize("$tc_transported_enemies_message",
                enemyCount.ToString()));
    }

    /// <summary>
    /// Destroys the label and resets all tracking, so the next update builds a fresh label.
    /// </summary>
    public static void Dispose()
    {
        if (_counterText != null) Object.Destroy(_counterText.gameObject);
        _counterText = null;
        _trackedPortal = null;
        _nextRefreshTime = 0.0f;
        _lastShownTime = 0.0f;
        _counterCanvasGroup = null;
        _reportedUpdateError = false;
    }

    private static void UpdateForPortalSafely(TeleportWorld portal)
    {
        // Messages off, the feature disabled or a policy that scans no allies for portals all hide
        // the label.
        if (TeleportCreaturesPlugin.AllyTransportMessageMode == AllyTransportMessageMode.NoMessages
            || !TeleportCreaturesPlugin.IsEnabled
            || !TeleportCreaturesPlugin.Policy.ShouldScanAlliesFor(
                TransportTransitionKind.Portal, TeleportCreaturesPlugin.BasementsInstalled))
        {
            Hide();
            return;
        }

        var player = Player.m_localPlayer;
        if (player == null || player.IsDead())
        {
            // A missing or dead player invalidates the preview counts for every portal by passing
            // null.
            AllyTransport.InvalidatePortalPreviewCounts(null);
            if (portal != null) HideIfTracked(portal);
            return;
        }

        if (portal == null || portal.m_proximityRoot == null || !IsPlayerWithinRange(player, portal))
        {
            AllyTransport.InvalidatePortalPreviewCounts(portal);
            if (portal != null) HideIfTracked(portal);
            return;
        }

        // A portal without a target, or a player carrying items this portal does not allow, ends
        // the preview.
        if (!portal.HaveTarget() || !player.IsTeleportable(portal.m_allowAllItems))
        {
            AllyTransport.InvalidatePortalPreviewCounts(portal);
            HideIfTracked(portal);
            return;
        }

        // Tracked before the throttle so hide checks match this portal between refreshes.
        _trackedPortal = portal;
        if (Time.time < _nextRefreshTime) return;
        _nextRefreshTime = Time.time + RefreshIntervalSeconds;

        if (!PortalContextReader.TryRead(portal, out var context))
        {
            AllyTransport.InvalidatePortalPreviewCounts(portal);
            Hide();
            return;
        }

        var allyCount = AllyTransport.GetPortalPreviewCounts(player, portal, context)
            .AllyCount;
        // The display policy decides whether this count warrants a label; if not, only this
        // portal's preview ends.
        if (!AllyTransportDisplayPolicy.ShouldShowMessage(
                TeleportCreaturesPlugin.AllyTransportMessageMode, allyCount))
        {
            EndPreviewIfTracked(portal);
            return;
        }
        var counterText = GetOrCreateCounter(TeleportCreaturesPlugin.AllyTransportMessageMode);
        // Null when no stock HUD text exists to clone; nothing is shown.
        if (counterText == null) return;

        counterText.text = LocalizeCount(allyCount);
        counterText.gameObject.SetActive(true);
        // Resets any fade left over from HideIfStale.
        if (_counterCanvasGroup != null) _counterCanvasGroup.alpha = 1.0f;
        _lastShownTime = Time.time;
    }

    public static void HideIfStale()
    {
        if (_counterText == null || !_counterText.gameObject.activeSelf
            || _counterCanvasGroup == null) return;

        var staleFor = Time.time - _lastShownTime;
        if (_counterMode != AllyTransportMessageMode.TopCenter)
        {
            if (staleFor > StaleTimeoutSeconds) Hide();
            return;
        }
        // Example for TopCenter: 1.25 seconds stale gives alpha 1 - 1.0 / 2 = 0.5, and 2.25
        // seconds gives 0, which hides the label.
        if (staleFor <= RefreshIntervalSeconds) return;
        var alpha = 1.0f - (staleFor - RefreshIntervalSeconds) / FadeDurationSeconds;
        _counterCanvasGroup.alpha = Mathf.Clamp01(alpha);
        if (alpha <= 0.0f) Hide();
    }

    /// <summary>
    /// Clearing the deadline lets the next update refresh immediately.
    /// </summary>
    public static void Hide()
    {
        if (_counterText != null) _counterText.gameObject.SetActive(false);
        _trackedPortal = null;
        _nextRefreshTime = 0.0f;
    }

    private static bool IsPlayerWithinRange(Player player, TeleportWorld portal)
    {
        var offset = player.transform.position - portal.m_proximityRoot.position;
        // Compares squared lengths: with an activation range of 4, any squared offset up to 16 is
        // in range.
        return offset.sqrMagnitude <= portal.m_activationRange * portal.m_activationRange;
    }

    private static TMP_Text GetOrCreateCounter(AllyTransportMessageMode mode)
    {
        // Reused only when it exists and was built for the same mode.
        if (_counterText != null && _counterMode == mode) return _counterText;
        if (_counterText != null) Object.Destroy(_counterText.gameObject);

        // TopLeft clones the message banner text and other modes the hover name; the clone shares
        // the source's parent and so its canvas.
        var source = mode == AllyTransportMessageMode.TopLeft
            ? MessageHud.instance?.m_messageText
            : Hud.instance?.m_hoverName;
        if (source == null) return null;

        _counterText = Object.Instantiate(source, source.transform.parent);
        _counterText.name = "TeleportCreaturesAllyCounter";
        _counterText.textWrappingMode = TextWrappingModes.NoWrap;
        _counterText.fontSize = 18.0f;
        // Added when the clone lacks one, so HideIfStale can fade it.
        _counterCanvasGroup = _counterText.GetComponent<CanvasGroup>()
            ?? _counterText.gameObject.AddComponent<CanvasGroup>();
        _counterCanvasGroup.alpha = 1.0f;
        if (mode == AllyTransportMessageMode.TopLeft)
        {
            // Match the stock message banner's left-side anchor, then sit directly
            // below it.
            _counterText.alignment = TextAlignmentOptions.TopLeft;
            // Sits 36 units below the banner's own position.
            _counterText.rectTransform.anchoredPosition =
                source.rectTransform.anchoredPosition + new Vector2(0.0f, -36.0f);
        }
        else if (mode == AllyTransportMessageMode.TopCenter)
        {
            // Place the counter near the top center of the screen.
            _counterText.color = new Color(1.0f, 0.82f, 0.25f);
            _counterText.fontSize = 22.0f;
            _counterText.alignment = TextAlignmentOptions.Center;
            _counterText.rectTransform.anchorMin = new Vector2(0.5f, 1.0f);
            _counterText.rectTransform.anchorMax = new Vector2(0.5f, 1.0f);
            _counterText.rectTransform.pivot = new Vector2(0.5f, 1.0f);
            _counterText.rectTransform.anchoredPosition = new Vector2(0.0f, -120.0f);
        }
        else
        {
            // Center the counter on screen, slightly above the middle.
            _counterText.alignment = TextAlignmentOptions.Center;
            _counterText.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            _counterText.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _counterText.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _counterText.rectTransform.anchoredPosition = new Vector2(0.0f, 72.0f);
        }

        _counterMode = mode;
        // Created inactive; the caller activates it after setting the text.
        _counterText.gameObject.SetActive(false);
        return _counterText;
    }

    private static string LocalizeCount(int allyCount)
    {
        return Localization.instance.Localize(TranslationKey, allyCount.ToString());
    }

    private static string LocalizeCompletionCount(int allyCount)
    {
        return Localization.instance.Localize(CompletionTranslationKey,
            allyCount.ToString());
    }

    private static void HideIfTracked(TeleportWorld portal)
    {
        EndPreviewIfTracked(portal);
    }

    private static void EndPreviewIfTracked(TeleportWorld portal)
    {
        // Another portal's call leaves the current preview untouched.
        if (_trackedPortal != portal) return;

        _trackedPortal = null;
        _nextRefreshTime = 0.0f;
        // A TopCenter label stays visible so HideIfStale can fade it out.
        if (_counterText != null && _counterMode != AllyTransportMessageMode.TopCenter)
            _counterText.gameObject.SetActive(false);
    }
}
