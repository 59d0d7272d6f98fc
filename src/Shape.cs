/*
 * Keeps a list of polygons that callers queue through Add, Gradient, Slant and Box, each marking
 * the vertices dirty so that the Canvas later calls OnPopulateMesh to rebuild the mesh from the
 * whole list. Each polygon is fan-triangulated from its first point, so convex shapes fill
 * correctly. Feathered polygons also get a rim ring pushed outward by Feather pixels at zero
 * alpha, fading the edge out. The graphic's own color multiplies every vertex colour.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LanleVo.LuckyBlocks
{
    /// <summary>
    /// A vector shape rendered through the Canvas's ordinary UI pipeline:
    /// convex polygon fills plus a feathered rim, masked and clipped like
    /// any other graphic.
    /// </summary>
    internal sealed class Shape : MaskableGraphic
    {
        /// <summary>
        /// Points and Colours are parallel arrays of equal length; Feathered chooses whether a soft
        /// rim is added.
        /// </summary>
        private readonly List<(Vector2[] Points, Color[] Colours, bool Feathered)> _polys =
            new List<(Vector2[] Points, Color[] Colours, bool Feathered)>();

        /// <summary>Pixels of soft edge.</summary>
        public float Feather = 1.2f;

        public void Clear()
        {
            _polys.Clear();
            // Schedules a mesh rebuild, so the emptied list draws nothing.
            SetVerticesDirty();
        }

        /// <summary>A flat-coloured polygon with a feathered rim.</summary>
        public void Add(Color colour, params Vector2[] points)
        {
            Color[] colours = new Color[points.Length];
            for (int i = 0; i < colours.Length; i++) colours[i] = colour;
            // The points array is stored by reference, not copied.
            _polys.Add((points, colours, true));
            SetVerticesDirty();
        }

        /// <summary>An unfeathered triangle with per-vertex colours.</summary>
        public void Gradient(Vector2 a, Color ca, Vector2 b, Color cb, Vector2 c, Color cc)
        {
            _polys.Add((new[] { a, b, c }, new[] { ca, cb, cc }, false));
            SetVerticesDirty();
        }

        /// <summary>A parallelogram around <paramref name="centre"/> whose top
        /// edge sits <paramref name="skew"/> to the right of its bottom edge.</summary>
        public void Slant(Color c, Vector2 centre, float width, float height, float skew)
        {
            // Example: centre 0, width 10, height 4, skew 2 puts the bottom edge at x -6 to 4 and
            // the top edge at -4 to 6, listed counter-clockwise.
            float hw = width * 0.5f, hh = height * 0.5f, sk = skew * 0.5f;
            Add(c,
                new Vector2(centre.x - hw - sk, centre.y - hh),
                new Vector2(centre.x + hw - sk, centre.y - hh),
                new Vector2(centre.x + hw + sk, centre.y + hh),
                new Vector2(centre.x - hw + sk, centre.y + hh));
        }

        /// <summary>
        /// Either winding works, since the rim code detects it from the signed area.
        /// </summary>
        public void Box(Color c, float x0, float y0, float x1, float y1)
        {
            Add(c, new Vector2(x0, y0), new Vector2(x1, y0),
                   new Vector2(x1, y1), new Vector2(x0, y1));
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Color tint = color;
            foreach (var poly in _polys)
            {
                Vector2[] pts = poly.Points;
                // Entries with fewer than three points are skipped.
                if (pts == null || pts.Length < 3) continue;
                int n = pts.Length;
                // Holds the index of this polygon's first vertex, offsetting every index that
                // follows.
                int centre = vh.currentVertCount;

                for (int i = 0; i < n; i++) Vert(vh, pts[i], Tint(poly.Colours[i], tint, 1f));
                // A fan of n - 2 triangles: a quad gives (0,1,2) and (0,2,3).
                for (int i = 1; i < n - 1; i++) vh.AddTriangle(centre, centre + i, centre + i + 1);

                if (!poly.Feathered || Feather <= 0f) continue;

                int rim = vh.currentVertCount;
                // The winding decides which side Out treats as outward.
                bool ccw = Area(pts) > 0f;
                for (int i = 0; i < n; i++)
                {
                    Vector2 prev = pts[(i + n - 1) % n];
                    Vector2 next = pts[(i + 1) % n];
                    Vector2 outA = Out(pts[i] - prev, ccw);
                    Vector2 outB = Out(next - pts[i], ccw);
                    // Averaging the outward normals of the two edges meeting at this point gives
                    // the corner's bisector.
                    Vector2 dir = (outA + outB).normalized;
                    // Clamped so that a sharp corner's rim does not spike
                    // far out along its bisector.
                    float miter = Mathf.Max(0.3f, Vector2.Dot(dir, outA));
                    // Dividing by the cosine keeps the rim edges Feather away from the polygon's
                    // edges: a square corner has dot 0.707, so 1.2 becomes about 1.70, and the 0.3
                    // floor caps it at four times Feather.
                    Vert(vh, pts[i] + dir * (Feather / miter), Tint(poly.Colours[i], tint, 0f));
                }
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    // Two triangles per edge form a quad strip joining inner edge i to j with its
                    // rim edge.
                    vh.AddTriangle(centre + i, rim + i, rim + j);
                    vh.AddTriangle(centre + i, rim + j, centre + j);
                }
            }
        }

        private static Color Tint(Color c, Color tint, float alpha)
        {
            // Multiplies by the tint; alpha is 1 for inner points and 0 for rim points.
            return new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a * tint.a * alpha);
        }

        private static Vector2 Out(Vector2 edge, bool ccw)
        {
            Vector2 n = edge.normalized;
            // Example: on a counter-clockwise polygon, a bottom edge heading (1,0) gives (0,-1),
            // pointing outside.
            return ccw ? new Vector2(n.y, -n.x) : new Vector2(-n.y, n.x);
        }

        /// <summary>Twice the signed area: positive for a counter-clockwise
        /// polygon.</summary>
        private static float Area(Vector2[] p)
        {
            float a = 0f;
            for (int i = 0; i < p.Length; i++)
            {
                int j = (i + 1) % p.Length;
                // Shoelace sum: a counter-clockwise unit square gives 2.
                a += p[i].x * p[j].y - p[j].x * p[i].y;
            }
            return a;
        }

        private static void Vert(VertexHelper vh, Vector2 point, Color colour)
        {
            UIVertex v = UIVertex.simpleVert;
            v.position = point;
            v.color = colour;
            vh.AddVert(v);
        }
    }
}
