/*
 * Holds the mod's UI colors and borrows a font and sprites from the game's own UI so the mod's
 * widgets match it. Init scans the game UI a single time and stores what it finds in Font,
 * ButtonSprite and CloseSprite. The helpers below read those values and fall back when something
 * wasn't found: GetFont uses built-in Arial, StyleIconButton draws a text cross, and ApplyButton
 * leaves the image alone. The arrow sprite is drawn in code, the navigation sprite is searched for
 * once, and both results are kept in static fields for later calls.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace DSPTaskMaster
{
    public static class GameStyle
    {
        public static readonly Color OverlayPanel = new Color(0.08f, 0.10f, 0.14f, 1f);

        public static readonly Color ButtonColor = new Color(1f, 1f, 1f, 0.12f);

        public static readonly Color SubtleButtonColor = new Color(1f, 1f, 1f, 0.07f);

        public static readonly Color AccentButtonColor = new Color(0.35f, 0.72f, 1f, 0.45f);

        public static readonly Color FieldColor = new Color(0f, 0f, 0f, 0.35f);

        public static readonly Color RowColor = new Color(0f, 0f, 0f, 0.28f);

        public static readonly Color RowDoneColor = new Color(0f, 0f, 0f, 0.14f);

        public static readonly Color BarBackground = new Color(0f, 0f, 0f, 0.45f);

        public static readonly Color TextColor = new Color(0.92f, 0.95f, 1f, 1f);

        public static readonly Color MutedText = new Color(0.62f, 0.68f, 0.76f, 1f);

        public static readonly Color IconColor = new Color(0.85f, 0.9f, 1f, 0.9f);

        public static readonly Color LinkHover = new Color(0.55f, 0.82f, 1f, 1f);

        public static readonly Color StatusBelow = new Color(0.55f, 0.65f, 0.8f, 1f);

        public static readonly Color StatusMet = new Color(0.35f, 0.8f, 0.4f, 1f);

        public static readonly Color StatusLagging = new Color(0.95f, 0.6f, 0.2f, 1f);

        public static readonly Color StatusProblem = new Color(0.9f, 0.35f, 0.31f, 1f);

        public static readonly Color ActualText = new Color(0.8f, 0.87f, 0.93f, 1f);

        /// <summary>
        /// Alpha is dropped: Color(1, 0, 0, 0.5) becomes "#FF0000".
        /// </summary>
        public static string Hex(Color c)
        {
            return "#" + ColorUtility.ToHtmlStringRGB(c);
        }

        /// <summary>
        /// Set before the scan, so a call made before UIRoot has its game UI still counts. Font,
        /// ButtonSprite and CloseSprite then stay null for the rest of the session.
        /// </summary>
        private static bool _initialized;

        public static Font Font { get; private set; }

        public static Sprite ButtonSprite { get; private set; }

        public static Sprite CloseSprite { get; private set; }

        private static Font _fallbackFont;

        private static Sprite _arrowSprite;

        /// <summary>
        /// A separate flag is needed because a search that finds nothing leaves _naviSprite null.
        /// The null alone couldn't tell "not searched yet" apart from "not found".
        /// </summary>
        private static bool _naviSearched;

        private static Sprite _naviSprite;

        public static void Init()
        {
            if (_initialized) return;
            _initialized = true;
            try
            {
                var uiGame = UIRoot.instance?.uiGame;
                if (uiGame != null)
                {
                    // Inactive objects are included. Arial is skipped so that the built-in
                    // fallback font is not taken for the game's own font.
                    foreach (var t in uiGame.GetComponentsInChildren<Text>(true))
                    {
                        if (t.font != null && t.font.name != "Arial") { Font = t.font; break; }
                    }
                    ButtonSprite = uiGame.itemPicker?.typeButton1?.GetComponent<Image>()?.sprite;
                    FindWindowAssets(uiGame.controlPanelWindow);
                    // The stat window is searched only when the control panel gave no close
                    // sprite.
                    if (CloseSprite == null) FindWindowAssets(uiGame.statWindow);
                }
            }
            catch (Exception ex)
            {
                Plugin.Instance.Log.LogWarning("GameStyle: could not read game UI assets: " + ex.Message);
            }
            // A Unity object used as a bool is false when it is null or destroyed, which picks the
            // "fallback" or "none" text.
            Plugin.Instance.Log.LogInfo("GameStyle: font=" + (Font ? Font.name : "Arial (fallback)")
                + ", button=" + (ButtonSprite ? ButtonSprite.name : "none")
                + ", close=" + (CloseSprite ? CloseSprite.name : "none"));
        }

        /// <summary>
        /// Does nothing once CloseSprite is set. Otherwise it takes the first sprite-bearing Image
        /// under the first button whose name contains "close" in any letter case.
        /// </summary>
        private static void FindWindowAssets(Component root)
        {
            if (root == null) return;
            if (CloseSprite == null)
            {
                foreach (var b in root.GetComponentsInChildren<Button>(true))
                {
                    if (b.name.IndexOf("close", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    foreach (var img in b.GetComponentsInChildren<Image>(true))
                    {
                        if (img.sprite != null) { CloseSprite = img.sprite; break; }
                    }
                    if (CloseSprite != null) break;
                }
            }
        }

        public static Image CreateWindowBackground(GameObject go)
        {
            var img = go.AddComponent<Image>();
            img.color = OverlayPanel;
            // The panel is a raycast target, so it receives pointer events over its area.
            img.raycastTarget = true;
            return img;
        }

        /// <summary>
        /// Makes the button's own image transparent. Then it either adds a centered child image of
        /// iconSize showing the close sprite, or turns the label into a "×" at 1.4 times iconSize
        /// (20 becomes 28). The new graphic becomes targetGraphic, so the button's color
        /// transitions apply to it.
        /// </summary>
        public static void StyleIconButton(Button btn, float iconSize)
        {
            var img = btn.GetComponent<Image>();
            img.sprite = null;
            img.color = Color.clear;
            var label = btn.GetComponentInChildren<Text>();
            if (CloseSprite != null)
            {
                if (label != null) label.enabled = false;
                var go = new GameObject("Icon");
                go.transform.SetParent(btn.transform, false);
                var icon = go.AddComponent<Image>();
                icon.sprite = CloseSprite;
                icon.color = IconColor;
                // The child icon ignores raycasts, so clicks fall through to the button's own
                // image.
                icon.raycastTarget = false;
                var rt = icon.rectTransform;
                // Centered anchors and pivot make sizeDelta the icon's exact size.
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(iconSize, iconSize);
                btn.targetGraphic = icon;
            }
            else if (label != null)
            {
                label.text = "×";
                label.fontSize = Mathf.RoundToInt(iconSize * 1.4f);
                label.color = IconColor;
                btn.targetGraphic = label;
            }
        }

        /// <summary>
        /// Built once and cached. The 32×32 white texture carries a triangle in its alpha. Row y
        /// has half-width (31 − y)/2 + 0.5, so row 0, the bottom row of a Unity texture, spans the
        /// full 32 pixels, and row 31 narrows to a tip.
        /// </summary>
        public static Sprite GetArrowSprite()
        {
            if (_arrowSprite != null) return _arrowSprite;
            const int s = 32;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[s * s];
            for (int y = 0; y < s; y++)
            {
                float halfWidth = (s - 1 - y) / 2f + 0.5f;
                for (int x = 0; x < s; x++)
                {
                    float d = Mathf.Abs(x + 0.5f - s / 2f);
                    // Gives a one-pixel soft edge. On row 31 the half-width is 0.5, so columns 15
                    // and 16 (d = 0.5) get alpha 0.5 and every other column gets 0.
                    float a = Mathf.Clamp01(halfWidth - d + 0.5f);
                    pixels[y * s + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            _arrowSprite = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f));
            return _arrowSprite;
        }

        /// <summary>
        /// Searches all loaded planet entries, including inactive ones. It takes the first
        /// sprite-bearing image under a navigation button and skips the button's own image. A
        /// failed search also sets the flag, so later calls return null without searching again.
        /// </summary>
        public static Sprite GetNavigationSprite()
        {
            if (_naviSearched) return _naviSprite;
            _naviSearched = true;
            try
            {
                var entries = Resources.FindObjectsOfTypeAll<UIControlPanelPlanetEntry>();
                foreach (var entry in entries)
                {
                    var button = entry.navigationButton;
                    if (button == null) continue;
                    foreach (var img in button.GetComponentsInChildren<Image>(true))
                    {
                        if (img.gameObject == button.gameObject) continue;
                        if (img.sprite == null) continue;
                        _naviSprite = img.sprite;
                        break;
                    }
                    if (_naviSprite != null) break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Instance.Log.LogWarning("GameStyle: could not find the navigation icon: " + ex.Message);
            }
            Plugin.Instance.Log.LogInfo("GameStyle: navigation icon=" + (_naviSprite ? _naviSprite.name : "none (using text)"));
            return _naviSprite;
        }

        public static Font GetFont()
        {
            if (Font != null) return Font;
            // Built-in Arial is loaded on first need and reused after that.
            if (_fallbackFont == null) _fallbackFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            return _fallbackFont;
        }

        public static void ApplyButton(Image img)
        {
            if (img == null || ButtonSprite == null) return;
            img.sprite = ButtonSprite;
            // A sprite with borders is drawn sliced, so it stretches while its corners keep their
            // shape.
            img.type = ButtonSprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
        }
    }
}
