/*
 * Holds the helpers behind creature transport: a counter bag for scan work, pure predicates that
 * decide whether to alert, block a portal or capture creatures after a teleport, a pass that greys
 * out player configuration rows from the server configuration, a regex rewrite of a YAML Mode
 * line, and a HUD readout that fades an ally mode name in near the cursor. The predicates and the
 * writer keep no state. The readout keeps one lazily built UI object in static fields: Show builds
 * and starts it, repeated Tick calls animate it, and Dispose destroys it.
 */
using System;
using System.Text.RegularExpressions;
using Branomex.Shared.ConfigurationUi;
using TMPro;
using UnityEngine;

namespace TeleportCreatures
{
    /// <summary>
    /// Each counter starts at zero and only grows through its Record method; there is no reset, so
    /// counts cover the whole life of the instance.
    /// </summary>
    internal sealed class CreatureTransportMetrics
    {
        public int CharactersScanned { get; private set; }
        public int CandidatesEvaluated { get; private set; }
        public int ClearanceChecks { get; private set; }
        public void RecordCharacterScanned() { CharactersScanned++; }
        public void RecordCandidateEvaluated() { CandidatesEvaluated++; }
        public void RecordClearanceCheck() { ClearanceChecks++; }
    }

    internal static class DirectTeleportDecision
    {
        /// <summary>
        /// True only when every condition holds; a count of zero or below gives false, and
        /// comparing frame with lastAlertFrame keeps the alert from firing twice in the same frame.
        /// </summary>
        public static bool ShouldShowVikingsDontRunAlert(
            bool isLocalPlayer,
            bool pluginEnabled,
            bool isAlive,
            bool messageHudAvailable,
            bool localizationAvailable,
            int eligibleEnemyCount,
            int frame,
            int lastAlertFrame)
        {
            return isLocalPlayer
                && pluginEnabled
                && isAlive
                && messageHudAvailable
                && localizationAvailable
                && eligibleEnemyCount > 0
                && frame != lastAlertFrame;
        }

        /// <summary>
        /// Only Block mode stops the portal, and basement moves are never blocked here; any other
        /// mode lets the teleport proceed even with eligible enemies nearby.
        /// </summary>
        public static bool ShouldBlockPortal(
            bool isLocalPlayer,
            bool isBasement,
            bool hasPortalContext,
            bool pluginEnabled,
            bool enemiesEnabled,
            EnemyPortalMode mode,
            int eligibleEnemyCount)
        {
            return isLocalPlayer
                && !isBasement
                && hasPortalContext
                && pluginEnabled
                && enemiesEnabled
                && mode == EnemyPortalMode.Block
                && eligibleEnemyCount > 0;
        }

        /// <summary>
        /// Capture happens only after a successful teleport of the local player that is neither a
        /// basement move nor a native portal transition, and only when a portal context exists.
        /// </summary>
        public static bool ShouldCapture(
            bool teleportSucceeded,
            bool isLocalPlayer,
            bool isBasement,
            bool nativePortalTransition,
            bool hasPortalContext,
            bool transitionEnabled)
        {
            return teleportSucceeded
                && isLocalPlayer
                && !isBasement
                && !nativePortalTransition
                && hasPortalContext
                && transitionEnabled;
        }
    }

    internal static class PlayerDescriptorAvailability
    {
        /// <summary>
        /// Only ever sets rows to disabled and never re-enables them; a later matching rule
        /// overwrites the reason of an earlier one. Allies and Enemies are dereferenced without
        /// null checks, so the server config must supply both.
        /// </summary>
        internal static void Apply(
            ModuleConfigurationView view,
            bool moduleEnabled,
            CreatureConfig server)
        {
            // With the module off, every row is disabled and the finer rules are skipped by the
            // early return.
            if (!moduleEnabled)
            {
                Disable(
                    view,
                    _ => true,
                    "The creature module is off. Saved preferences are retained.");
                return;
            }

            // Turning allies off covers the Allies subtree plus the separate display rows and both
            // mode hotkeys, so the per-destination checks below are only needed when allies are
            // on.
            if (!server.Allies.Enabled)
            {
                Disable(
                    view,
                    row => Under(row, "Allies")
                        || row.StableId.StartsWith(
                            "cfg:Allies Display/",
                            StringComparison.Ordinal)
                        || row.StableId == "cfg:Controls/Previous Allies Mode Hotkey"
                        || row.StableId == "cfg:Controls/Next Allies Mode Hotkey",
                    "Ally transport is off. Saved preferences are retained.");
            }
            else
            {
                if (!server.Allies.Teleport.Portals.Enabled)
                {
                    Disable(
                        view,
                        row => Under(row, "Allies.Teleport.Portals"),
                        "Portal ally transport is off. Saved preferences are retained.");
                }

                if (!server.Allies.Teleport.Dungeons.Enabled)
                {
                    Disable(
                        view,
                        row => Under(row, "Allies.Teleport.Dungeons"),
                        "Dungeon ally transport is off. Saved preferences are retained.");
                }

                if (!server.Allies.Teleport.Basements.Enabled)
                {
                    Disable(
                        view,
                        row => Under(row, "Allies.Teleport.Basements"),
                        "Basement ally transport is off. Saved preferences are retained.");
                }
            }

            // A null Mounts section is treated as no restriction, and its rows stay as they are.
            if (server.Mounts != null)
            {
                if (!server.Mounts.Enabled)
                {
                    Disable(
                        view,
                        row => Under(row, "Mounts"),
                        "Mount transport is off. Saved preferences are retained.");
                }
                else
                {
                    if (!server.Mounts.Teleport.Portals.Enabled)
                    {
                        Disable(
                            view,
                            row => Under(row, "Mounts.Teleport.Portals"),
                            "Portal mount transport is off. Saved preferences are retained.");
                    }

                    if (!server.Mounts.Teleport.Dungeons.Enabled)
                    {
                        Disable(
                            view,
                            row => Under(row, "Mounts.Teleport.Dungeons"),
                            "Dungeon mount transport is off. Saved preferences are retained.");
                    }

                    if (!server.Mounts.Teleport.Basements.Enabled)
                    {
                        Disable(
                            view,
                            row => Under(row, "Mounts.Teleport.Basements"),
                            "Basement mount transport is off. Saved preferences are retained.");
                    }
                }
            }

            // Only display rows are matched for enemies, by their cfg prefix, not an Enemies
            // subtree.
            if (!server.Enemies.Enabled)
            {
                Disable(
                    view,
                    row =>
                    row.StableId.StartsWith(
                        "cfg:Enemies Display/",
                        StringComparison.Ordinal),
                    "Enemy transport is off. Saved preferences are retained.");
            }
        }

        /// <summary>
        /// Matches the path itself or a dotted child: "Allies" matches "Allies" and
        /// "Allies.Teleport" but not "AlliesX", so sibling keys sharing a prefix are left alone.
        /// </summary>
        private static bool Under(ConfigurationDescriptor row, string path)
        {
            return row.StableId.Equals(path, StringComparison.Ordinal)
                || row.StableId.StartsWith(path + ".", StringComparison.Ordinal);
        }

        /// <summary>
        /// Applies the predicate to every descriptor in the view and prefixes the reason with
        /// "Disabled by server: ".
        /// </summary>
        private static void Disable(
            ModuleConfigurationView view,
            Func<ConfigurationDescriptor, bool> matches,
            string reason)
        {
            foreach (var descriptor in view.Descriptors)
            {
                if (matches(descriptor))
                {
                    descriptor.Enabled = false;
                    descriptor.DisabledReason = "Disabled by server: " + reason;
                }
            }
        }
    }

    internal static class PlayerYamlModeWriter
    {
        /// <summary>
        /// Multiline makes ^ and $ work per line; group 1 captures the indentation so the rewritten
        /// line keeps its nesting, and the key is matched at any depth.
        /// </summary>
        private static readonly Regex ModeLine = new Regex(
            @"^([ \t]*)Mode\s*:.*$",
            RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// Rewrites only the first Mode line found. For null or empty yaml, a blank mode name or no
        /// Mode line, it returns false and updated is the input unchanged. Example: "  Mode: Follow
        /// # note" with "Stay" becomes "  Mode: Stay", because .* consumes the rest of the line,
        /// comment included.
        /// </summary>
        public static bool TryReplaceModeLine(string yaml, string modeName, out string updated)
        {
            updated = yaml;
            if (string.IsNullOrEmpty(yaml) || string.IsNullOrWhiteSpace(modeName))
            {
                return false;
            }

            var match = ModeLine.Match(yaml);
            if (!match.Success)
            {
                return false;
            }

            // Splices the text before the match, the indentation, the new value and the text after
            // the match, so other lines are untouched.
            updated = yaml.Substring(0, match.Index)
                + match.Groups[1].Value + "Mode: " + modeName
                + yaml.Substring(match.Index + match.Length);
            return true;
        }
    }

    internal static class AllyModeSwitchDisplay
    {
        /// <summary>
        /// Timeline: 0.2 s fade in, 1.2 s hold, 0.4 s fade out, 1.8 s in total.
        /// </summary>
        private const float FadeInSeconds = 0.2f;
        private const float HoldSeconds = 1.2f;
        private const float FadeOutSeconds = 0.4f;
        private const float SwipeDistancePixels = 36f;
        /// <summary>
        /// The readout's top edge sits this far below the cursor, since the root pivot is top
        /// center.
        /// </summary>
        private const float CursorOffsetPixels = 208f;
        private const string LabelTranslationKey = "$tc_ally_mode_label";
        private static readonly Color ModeColor = new Color(1f, 0.851f, 0.302f);

        private static GameObject _root;
        private static CanvasGroup _canvasGroup;
        private static TMP_Text _labelText;
        private static TMP_Text _modeText;
        private static RectTransform _canvasRect;
        private static Vector2 _basePosition;
        private static float _shownAt;
        /// <summary>
        /// Only -1 or 1 after Show normalises it; it sets which side the swipe starts from.
        /// </summary>
        private static int _direction = 1;
        /// <summary>
        /// Limits the warning to one per Dispose cycle so a repeating failure does not flood the
        /// log.
        /// </summary>
        private static bool _reportedShowError;

        /// <summary>
        /// Any exception hides the readout instead of leaving a half-updated one on screen; only
        /// the first failure is logged.
        /// </summary>
        public static void Show(AllySelectionMode mode, int direction)
        {
            try
            {
                ShowSafely(mode, direction);
            }
            catch (Exception exception)
            {
                Hide();
                if (_reportedShowError)
                {
                    return;
                }

                _reportedShowError = true;
                TeleportCreaturesPlugin.Log.LogWarning(
                    "Could not show the allies mode readout: " + exception.Message);
            }
        }

        /// <summary>
        /// Does nothing unless the readout is active. Example: age 0.1 gives t 0.5, alpha 0.5 and
        /// offset 18 px times direction; age 1.6 gives alpha 1 - 0.2 / 0.4 = 0.5; at 1.8 or later
        /// the root is deactivated.
        /// </summary>
        public static void Tick()
        {
            if (_root == null || !_root.activeSelf || _canvasGroup == null)
            {
                return;
            }

            var age = Time.time - _shownAt;
            if (age >= FadeInSeconds + HoldSeconds + FadeOutSeconds)
            {
                _root.SetActive(false);
                return;
            }

            float alpha;
            float horizontalOffset;
            if (age < FadeInSeconds)
            {
                var t = age / FadeInSeconds;
                alpha = t;
                // Slides from 36 px on the direction side to zero, so a negative direction swipes
                // in from the left.
                horizontalOffset = (1f - t) * SwipeDistancePixels * _direction;
            }
            else if (age < FadeInSeconds + HoldSeconds)
            {
                alpha = 1f;
                horizontalOffset = 0f;
            }
            else
            {
                alpha = 1f - (age - FadeInSeconds - HoldSeconds) / FadeOutSeconds;
                horizontalOffset = 0f;
            }

            _canvasGroup.alpha = alpha;
            _root.transform.GetComponent<RectTransform>().anchoredPosition =
                _basePosition + new Vector2(horizontalOffset, 0f);
        }

        /// <summary>
        /// Also clears the error flag so the next failure is logged again; _basePosition, _shownAt
        /// and _direction are kept.
        /// </summary>
        public static void Dispose()
        {
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }

            _root = null;
            _canvasGroup = null;
            _labelText = null;
            _modeText = null;
            _canvasRect = null;
            _reportedShowError = false;
        }

        private static void Hide()
        {
            if (_root != null)
            {
                _root.SetActive(false);
            }
        }

        private static void ShowSafely(AllySelectionMode mode, int direction)
        {
            // Quietly returns until the local player, HUD and localization exist, so calls made
            // early in startup have no effect.
            if (Player.m_localPlayer == null || Hud.instance == null || Localization.instance == null)
            {
                return;
            }

            if (!TryEnsureCreated())
            {
                return;
            }

            _labelText.text = Localization.instance.Localize(LabelTranslationKey);
            _modeText.text = Localization.instance.Localize(AllyModeCycle.LocalizationKey(mode));
            // Zero counts as forward, giving 1.
            _direction = direction < 0 ? -1 : 1;
            _shownAt = Time.time;

            // If the cursor cannot be mapped into the canvas, the previous base position is
            // reused, which starts at the canvas center.
            if (TryGetCursorLocalPoint(out var point))
            {
                _basePosition = new Vector2(point.x, point.y - CursorOffsetPixels);
            }

            _root.SetActive(true);
            // Applies the age-zero state at once (alpha 0, full swipe offset) so the new text does
            // not flash at full opacity before the next Tick.
            Tick();
        }

        /// <summary>
        /// Reuses the existing object only when both root and canvas are still alive; Unity's null
        /// check is also true for destroyed objects, so a destroyed canvas causes a rebuild.
        /// Dispose first clears any partial state.
        /// </summary>
        private static bool TryEnsureCreated()
        {
            if (_root != null && _canvasRect != null)
            {
                return true;
            }

            Dispose();

            // The HUD hover name text is the template for both lines so they share its font and
            // style, and its canvas becomes the parent.
            var hoverName = Hud.instance.m_hoverName;
            var parentCanvas = hoverName == null ? null : hoverName.GetComponentInParent<Canvas>();
            if (hoverName == null || parentCanvas == null)
            {
                return false;
            }

            _canvasRect = parentCanvas.GetComponent<RectTransform>();
            _root = new GameObject(
                "TeleportCreaturesAllyModeSwitch",
                typeof(RectTransform),
                typeof(CanvasGroup));
            _root.transform.SetParent(parentCanvas.transform, false);
            _canvasGroup = _root.GetComponent<CanvasGroup>();

            var rootRect = _root.transform.GetComponent<RectTransform>();
            rootRect.anchorMin = new Vector2(0.5f, 0.5f);
            rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            // A top-center pivot in a 300 by 76 box lets CreateLine stack lines downward from the
            // top edge.
            rootRect.pivot = new Vector2(0.5f, 1f);
            rootRect.sizeDelta = new Vector2(300f, 76f);

            // The label sits at the top at 20 pt, and the mode name 30 px lower at 32 pt in the
            // highlight color.
            _labelText = CreateLine(hoverName, rootRect, "Label", 0f, 20f, Color.white);
            _modeText = CreateLine(hoverName, rootRect, "Mode", -30f, 32f, ModeColor);

            _root.SetActive(false);
            return true;
        }

        private static TMP_Text CreateLine(
            TMP_Text template,
            RectTransform parent,
            string name,
            float y,
            float fontSize,
            Color color)
        {
            // Cloning the template carries over its font and materials; wrapping, size, color,
            // alignment and anchors are then overridden so the clone does not inherit the hover
            // name layout.
            var text = UnityEngine.Object.Instantiate(template, parent);
            text.name = name;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;

            var rect = text.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, y);
            return text;
        }

        /// <summary>
        /// Overlay canvases need a null camera for the conversion, and other render modes use the
        /// canvas world camera. Returns false without a canvas rect, leaving point at the current
        /// base position.
        /// </summary>
        private static bool TryGetCursorLocalPoint(out Vector2 point)
        {
            point = _basePosition;
            if (_canvasRect == null)
            {
                return false;
            }

            var canvas = _canvasRect.GetComponent<Canvas>();
            var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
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
