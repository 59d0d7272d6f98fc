/*
 * Finds two of the game's font assets and caches them lazily, builds centred RectTransforms that
 * Shape and Text hang from, and gives each label its own copy of the font material with an outline
 * and a drop shadow. SetOutline later recolours that per-label copy. The colour helpers and easing
 * curves are pure functions that animation code can call every frame.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanleVo.LuckyBlocks
{
    /// <summary>
    /// The HUD's vocabulary: fonts, vector shapes and outlined type.
    ///
    /// Shapes are <see cref="Shape"/> graphics that paint whatever polygon
    /// they are handed, and every string is a <see cref="TextMeshProUGUI"/>
    /// using one of the game's fonts. Each text gets its *own copy* of the
    /// font material, with an outline and a drop shadow of its own.
    /// </summary>
    internal static class Ui
    {
        private static TMP_FontAsset _bold;
        private static TMP_FontAsset _round;
        /// <summary>
        /// Set once a scan has run; the early return below also needs both fonts to be non-null.
        /// </summary>
        private static bool _fontsLooked;

        /// <summary>The headline face - Signika Bold.</summary>
        public static TMP_FontAsset Bold { get { LookUpFonts(); return _bold; } }
        /// <summary>The friendly face - Comfortaa Bold.</summary>
        public static TMP_FontAsset Round { get { LookUpFonts(); return _round; } }

        private static void LookUpFonts()
        {
            // Returns early only after a scan that left both fonts set; if the fallback chain
            // below ends in null, every access scans again.
            if (_fontsLooked && _bold != null && _round != null) return;
            _fontsLooked = true;
            // Scans every loaded font asset, not only those in a scene; the first asset whose name
            // starts with each prefix wins.
            foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (f == null) continue;
                if (_bold == null && f.name.StartsWith("Signika-Bold")) _bold = f;
                if (_round == null && f.name.StartsWith("Comfortaa-Bold")) _round = f;
            }
            // Fallback order: Bold takes Round, else TextMeshPro's default font; Round then copies
            // Bold, so if only one face is found both properties return it.
            if (_bold == null) _bold = _round ?? TMP_Settings.defaultFontAsset;
            if (_round == null) _round = _bold;
            Plugin.Log.LogInfo($"HUD fonts: '{_bold?.name}' and '{_round?.name}'.");
        }

        /// <summary>
        /// Parents without keeping world position, and uses a centred pivot and anchors with zero
        /// size, so callers place children relative to the parent's centre.
        /// </summary>
        public static RectTransform Rect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = Vector2.zero;
            return rt;
        }

        /// <summary>
        /// A vector shape with no image, no sprite and no texture.
        /// </summary>
        public static Shape Shape(string name, Transform parent)
        {
            // Not a raycast target, so the shape never catches pointer events meant for UI beneath
            // it.
            Shape g = Rect(name, parent).gameObject.AddComponent<Shape>();
            g.raycastTarget = false;
            return g;
        }

        /// <summary>
        /// A shadowed, outlined label. Returned as-is: callers position its
        /// rect and set the string.
        /// </summary>
        public static TextMeshProUGUI Text(string name, Transform parent, TMP_FontAsset font,
                                           float size, float outline, Color outlineColor)
        {
            RectTransform rt = Rect(name, parent);
            // A wide rect whose height follows the font size, e.g. size 40 gives 1400 by 64; with
            // wrapping off and overflow on, longer text spills past it rather than being cut.
            rt.sizeDelta = new Vector2(1400, size * 1.6f);

            TextMeshProUGUI t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            t.raycastTarget = false;
            if (font != null) t.font = font;
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            t.color = Color.white;

            if (font != null && font.material != null)
            {
                // A copy, so the outline and underlay set here change only this label and not
                // other text that shares the font's material.
                Material mat = new Material(font.material) { name = "LuckyBlocks_" + name };
                mat.EnableKeyword("OUTLINE_ON");
                mat.SetFloat("_OutlineWidth", outline);
                mat.SetColor("_OutlineColor", outlineColor);
                // The face grows by 0.6 of the outline width, e.g. outline 0.2 gives 0.12, while
                // the shadow below dilates by the full outline.
                mat.SetFloat("_FaceDilate", outline * 0.6f);
                mat.EnableKeyword("UNDERLAY_ON");
                // The shadow is 55% black, shifted right and down and slightly softened.
                mat.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.55f));
                mat.SetFloat("_UnderlayOffsetX", 0.5f);
                mat.SetFloat("_UnderlayOffsetY", -0.6f);
                mat.SetFloat("_UnderlayDilate", outline);
                mat.SetFloat("_UnderlaySoftness", 0.25f);
                t.fontSharedMaterial = mat;
            }
            return t;
        }

        /// <summary>Re-colours a <see cref="Text"/>'s outline, leaving every
        /// other property where the constructor put it.</summary>
        public static void SetOutline(TMP_Text t, Color c)
        {
            // For a label built by Text this is its private copy, so only that label changes;
            // materials without the property are left untouched.
            Material m = t.fontSharedMaterial;
            if (m != null && m.HasProperty("_OutlineColor")) m.SetColor("_OutlineColor", c);
        }

        /// <summary>
        /// Colour arithmetic. `Dark` keeps the hue and cuts the light;
        /// `Light` lifts toward white; `Alpha` scales the opacity.
        /// </summary>
        public static Color Dark(Color c, float k = 0.28f) { return new Color(c.r * k, c.g * k, c.b * k, 1f); }
        /// <summary>
        /// Color.Lerp also moves alpha toward 1, and Dark always sets alpha to 1, while Alpha
        /// multiplies the existing alpha.
        /// </summary>
        public static Color Light(Color c, float k = 0.35f) { return Color.Lerp(c, Color.white, k); }
        public static Color Alpha(Color c, float a) { return new Color(c.r, c.g, c.b, c.a * a); }

        /// <summary>An overshooting ease: reaches 1 early and rocks past it,
        /// then settles.</summary>
        public static float BackOut(float x)
        {
            x = Mathf.Clamp01(x);
            const float o = 2.2f;           // a touch fatter overshoot than BackOut's stock 1.70158
            float c = x - 1f;
            // With c = x - 1 this is 1 + 3.2c³ + 2.2c², giving 0 at x = 0 and 1 at x = 1, peaking
            // near 1.15 around x = 0.54.
            return 1f + (o + 1f) * c * c * c + o * c * c;
        }

        /// <summary>
        /// Cubic ease-out: x = 0.5 gives 1 - 0.125 = 0.875, so most of the motion happens early.
        /// </summary>
        public static float EaseOut(float x) { x = Mathf.Clamp01(x); return 1f - (1f - x) * (1f - x) * (1f - x); }
    }
}
