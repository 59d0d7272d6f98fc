/*
 * Stand-in for Unity's UI (uGUI) and TextMeshPro: RectTransform with anchors, offsets and pivot
 * (its local position follows its anchors in the parent's rect), overlay Canvas (its root spans
 * the screen in pixels), CanvasGroup, Graphic with the canvas update that calls OnPopulateMesh on a
 * dirty graphic and keeps what it filled, VertexHelper and UIVertex, and TextMeshPro texts whose
 * preferred size is a plain estimate from font size and length.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    public sealed class RectTransform : Transform
    {
        private Vector3 _localPosition;

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (parent is RectTransform p) size += Vector2.Scale(p.rect.size, anchorMax - anchorMin);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The pivot's place in the parent's rect, from the anchors.</summary>
        private Vector2 AnchorReference()
        {
            if (!(parent is RectTransform p)) return Vector2.zero;
            Rect pr = p.rect;
            Vector2 min = new Vector2(pr.x, pr.y) + Vector2.Scale(pr.size, anchorMin);
            Vector2 max = new Vector2(pr.x, pr.y) + Vector2.Scale(pr.size, anchorMax);
            return min + Vector2.Scale(max - min, pivot);
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 at = AnchorReference() + anchoredPosition;
                return new Vector3(at.x, at.y, _localPosition.z);
            }
            set
            {
                anchoredPosition = (Vector2)value - AnchorReference();
                _localPosition = value;
            }
        }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;

        public static UIVertex simpleVert => new UIVertex { color = new Color32(255, 255, 255, 255) };
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public sealed class CanvasGroup : Behaviour
    {
        /// <summary>
        /// alpha is only stored here and fades nothing under the group, where Unity multiplies it
        /// into the group's graphics.
        /// </summary>
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        private readonly List<UIVertex> _vertices = new List<UIVertex>();
        private readonly List<int> _indices = new List<int>();

        public int currentVertCount => _vertices.Count;

        public void Clear()
        {
            _vertices.Clear();
            _indices.Clear();
        }

        public void AddVert(UIVertex v) => _vertices.Add(v);

        public void AddTriangle(int a, int b, int c)
        {
            _indices.Add(a);
            _indices.Add(b);
            _indices.Add(c);
        }

        /// <summary>The triangles as a list of three vertices each.</summary>
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            stream.AddRange(_indices.Select(i => _vertices[i]));
        }
    }

    public abstract class Graphic : MonoBehaviour
    {
        private Color _color = Color.white;
        private bool _dirty = true;

        public virtual Color color
        {
            get => _color;
            set
            {
                // Every assignment marks the vertices dirty, even one that sets the same colour,
                // where Unity's Graphic skips the rebuild when the colour is unchanged.
                _color = value;
                SetVerticesDirty();
            }
        }

        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;

        /// <summary>What the last canvas update filled.</summary>
        public VertexHelper populated { get; } = new VertexHelper();

        public void SetVerticesDirty() => _dirty = true;

        /// <summary>
        /// The base fill leaves the helper empty, where Unity's Graphic fills a quad over its rect
        /// in its colour.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        internal void Rebuild()
        {
            if (!_dirty) return;
            _dirty = false;
            OnPopulateMesh(populated);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>The frame's canvas update: sizes overlay canvases to the screen and rebuilds dirty graphics.</summary>
    internal static class CanvasUpdateRegistry
    {
        internal static void Rebuild()
        {
            foreach (Canvas canvas in Object.Live.OfType<Canvas>().Where(c => c.isActiveAndEnabled).ToList())
            {
                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay && canvas.transform is RectTransform rt)
                {
                    float k = canvas.scaleFactor;
                    rt.sizeDelta = new Vector2(Screen.width / k, Screen.height / k);
                    rt.localScale = new Vector3(k, k, k);
                    rt.localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                }
                foreach (Graphic g in canvas.GetComponentsInChildren<Graphic>()) g.Rebuild();
            }
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Center = 514,
        MidlineLeft = 513,
        MidlineRight = 516,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private TMP_FontAsset _font;

        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public Material fontSharedMaterial { get; set; }

        public TMP_FontAsset font
        {
            get => _font;
            set
            {
                _font = value;
                fontSharedMaterial = value?.material;
            }
        }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        /// <summary>Width about 0.55 of the font size per character, height 1.2 lines.</summary>
        public Vector2 GetPreferredValues(string value) => new Vector2((value ?? "").Length * fontSize * 0.55f, fontSize * 1.2f);
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
