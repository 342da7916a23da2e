/*
 * Shows a short readout of the current ally selection mode just below the mouse cursor, on the
 * canvas that holds the HUD hover-name text. The UI is built lazily on first Show by cloning that
 * text, and is then reused and kept in static fields. Show localizes the strings, records the
 * start time and position, and activates the root. Tick must then keep being called: it fades the
 * readout in while sliding it sideways, holds it, fades it out, and deactivates it. Dispose
 * destroys the UI so the next Show rebuilds it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TeleportCreatures
{
    internal static class AllyModeSwitchDisplay
    {
        /// <summary>
        /// The full cycle lasts 0.2 + 1.2 + 0.4 = 1.8 seconds, after which Tick hides the root.
        /// </summary>
        private const float FadeInSeconds = 0.20f;
        private const float HoldSeconds = 1.20f;
        private const float FadeOutSeconds = 0.40f;
        /// <summary>
        /// During fade-in the readout starts this far to the side, toward the sign of _direction,
        /// and slides to its base position.
        /// </summary>
        private const float SwipeDistancePixels = 36f;
        /// <summary>
        /// Measured in canvas local units, this offset places the readout's top edge below the
        /// cursor.
        /// </summary>
        private const float CursorOffsetPixels = 208f;
        private const string LabelTranslationKey = "$tc_ally_mode_label";
        private static readonly Color ModeColor = new Color(1f, 0.851f, 0.302f);

        private static GameObject _root;
        private static CanvasGroup _canvasGroup;
        private static TMP_Text _labelText;
        private static TMP_Text _modeText;
        private static RectTransform _canvasRect;
        /// <summary>
        /// Kept between shows, so it reuses the previous spot when the cursor cannot be mapped onto
        /// the canvas.
        /// </summary>
        private static Vector2 _basePosition;
        private static int _direction = 1;
        private static float _shownAt;
        /// <summary>
        /// Only the first failure is logged; Dispose clears this so a later failure is logged
        /// again.
        /// </summary>
        private static bool _reportedShowError;

        public static void Show(AllySelectionMode mode, int direction)
        {
            try
            {
                ShowSafely(mode, direction);
            }
            catch (Exception exception)
            {
                // Hides any readout that was only partly updated when the exception was thrown.
                Hide();
                if (_reportedShowError)
                {
                    return;
                }

                _reportedShowError = true;
                TeleportCreaturesPlugin.Log.LogWarning("Could not show the allies mode readout: " + exception.Message);
            }
        }

        public static void Tick()
        {
            // The readout is inactive or was never built, so there is nothing to animate.
            if (_root == null || !_root.activeSelf || _canvasGroup == null)
            {
                return;
            }

            float age = Time.time - _shownAt;
            // Deactivating the root here also makes every later Tick return early until the next
            // Show.
            if (age >= FadeInSeconds + HoldSeconds + FadeOutSeconds)
            {
                _root.SetActive(false);
                return;
            }

            float alpha;
            float offsetX = 0f;
            if (age < FadeInSeconds)
            {
                // For example, at age 0.1 progress is 0.5, alpha is 0.5 and the offset is 18 px
                // times the direction sign.
                float progress = age / FadeInSeconds;
                alpha = progress;
                offsetX = (1f - progress) * SwipeDistancePixels * _direction;
            }
            else if (age < FadeInSeconds + HoldSeconds)
            {
                alpha = 1f;
            }
            else
            {
                // For example, at age 1.6 alpha is 1 - (1.6 - 1.4) / 0.4 = 0.5, falling to 0 at
                // 1.8.
                alpha = 1f - ((age - FadeInSeconds - HoldSeconds) / FadeOutSeconds);
            }

            _canvasGroup.alpha = alpha;
            ((RectTransform)_root.transform).anchoredPosition = _basePosition + new Vector2(offsetX, 0f);
        }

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
            // Without the local player, HUD or localization, the call does nothing and nothing is
            // logged.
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
            // Any negative direction maps to -1 and everything else maps to 1, so the swipe
            // distance never scales.
            _direction = direction < 0 ? -1 : 1;
            _shownAt = Time.time;
            if (TryGetCursorLocalPoint(out Vector2 cursorPoint))
            {
                _basePosition = new Vector2(cursorPoint.x, cursorPoint.y - CursorOffsetPixels);
            }

            _root.SetActive(true);
            // Applies the first frame's alpha and offset immediately, so the readout never appears
            // at full opacity for a frame.
            Tick();
        }

        private static bool TryEnsureCreated()
        {
            // If either object was lost, the UI is rebuilt from scratch; Dispose first clears what
            // remains.
            if (_root != null && _canvasRect != null)
            {
                return true;
            }

            Dispose();

            TMP_Text template = Hud.instance.m_hoverName;
            Canvas canvas = template == null ? null : template.GetComponentInParent<Canvas>();
            if (template == null || canvas == null)
            {
                return false;
            }

            _canvasRect = canvas.GetComponent<RectTransform>();
            _root = new GameObject(
                "TeleportCreaturesAllyModeSwitch",
                typeof(RectTransform),
                typeof(CanvasGroup));
            _root.transform.SetParent(canvas.transform, false);
            _canvasGroup = _root.GetComponent<CanvasGroup>();

            RectTransform rootRect = (RectTransform)_root.transform;
            rootRect.anchorMin = new Vector2(0.5f, 0.5f);
            rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            // The top-centre pivot makes the base position mark the readout's top edge, within a
            // 300 by 76 box.
            rootRect.pivot = new Vector2(0.5f, 1f);
            rootRect.sizeDelta = new Vector2(300f, 76f);

            _labelText = CreateLine(template, rootRect, "Label", 0f, 20f, Color.white);
            // The mode line sits 30 units below the label and uses a larger font with the
            // highlight colour.
            _modeText = CreateLine(template, rootRect, "Mode", -30f, 32f, ModeColor);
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
            // The clone keeps the template's font and styling; only wrapping, size, colour,
            // alignment and position are overridden.
            TMP_Text text = UnityEngine.Object.Instantiate(template, parent);
            text.name = name;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;

            RectTransform rect = text.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, y);
            return text;
        }

        private static bool TryGetCursorLocalPoint(out Vector2 point)
        {
            // This default is the value returned when no canvas is known.
            point = _basePosition;
            if (_canvasRect == null)
            {
                return false;
            }

            Canvas canvas = _canvasRect.GetComponent<Canvas>();
            // Screen-space overlay canvases need a null camera for the conversion; other render
            // modes use the canvas's world camera.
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
