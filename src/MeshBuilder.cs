/*
 * Collects vertices, normals, UVs and triangle indices in parallel lists; each primitive appends
 * to them and returns the builder so calls chain, and ToMesh bakes everything into a Unity Mesh.
 * Quad, Tri and the shapes built from them give each face its own vertices, so faces shade hard,
 * while Ring and Sphere share a grid of vertices and shade smoothly. Tri orients each triangle
 * from an outward hint, and ToMesh runs a final pass that flips any triangle whose winding
 * disagrees with its stored normals.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LanleVo.LuckyBlocks {
	/// <summary>
	/// Tiny procedural mesh builder.
	/// </summary>
	internal sealed class MeshBuilder {
		/// <summary>
		/// Entry i of _v, _n and _uv describes one vertex; _t holds indices into them in threes.
		/// </summary>
		private readonly List<Vector3> _v = new List<Vector3>();
		private readonly List<Vector3> _n = new List<Vector3>();
		private readonly List<Vector2> _uv = new List<Vector2>();
		private readonly List<int> _t = new List<int>();

		/// <summary>One quad, as two triangles.</summary>
		private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal) {
			// The first new vertex; the triangles (a, b, c) and (a, c, d) split the quad along its
			// a–c diagonal.
			int i = _v.Count;
			_v.Add(a); _v.Add(b); _v.Add(c); _v.Add(d);
			_n.Add(normal); _n.Add(normal); _n.Add(normal); _n.Add(normal);
			_uv.Add(new Vector2(0, 0)); _uv.Add(new Vector2(0, 1)); _uv.Add(new Vector2(1, 1)); _uv.Add(new Vector2(1, 0));
			_t.Add(i); _t.Add(i + 1); _t.Add(i + 2);
			_t.Add(i); _t.Add(i + 2); _t.Add(i + 3);
		}

		/// <summary>One triangle, with its winding fixed so the normal points along <paramref name="outward"/>.</summary>
		private void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 outward) {
			// If the winding's normal points against outward, swapping b and c reverses both; a
			// degenerate triangle gets a zero normal and keeps its order.
			Vector3 n = Vector3.Cross(b - a, c - a).normalized;
			if (Vector3.Dot(n, outward) < 0f) {
				Vector3 swap = b; b = c; c = swap;
				n = -n;
			}
			int i = _v.Count;
			_v.Add(a); _v.Add(b); _v.Add(c);
			_n.Add(n); _n.Add(n); _n.Add(n);
			_uv.Add(new Vector2(0, 0)); _uv.Add(new Vector2(0, 1)); _uv.Add(new Vector2(1, 1));
			_t.Add(i); _t.Add(i + 1); _t.Add(i + 2);
		}

		/// <summary>A box, with flat (faceted) normals.</summary>
		public MeshBuilder Box(Vector3 center, Vector3 size, Quaternion? rotation = null) {
			Quaternion r = rotation ?? Quaternion.identity;
			Vector3 h = size * 0.5f;
			// Scales a corner of signs ±1 by the half-size, then rotates and offsets it; e.g. size
			// (2, 4, 2) puts P(1, 1, 1) at center + r * (1, 2, 1).
			Vector3 P(float x, float y, float z) => center + r * new Vector3(x * h.x, y * h.y, z * h.z);
			Vector3 N(float x, float y, float z) => r * new Vector3(x, y, z);
			Quad(P(-1, -1, 1), P(-1, 1, 1), P(1, 1, 1), P(1, -1, 1), N(0, 0, 1));
			Quad(P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), P(-1, -1, -1), N(0, 0, -1));
			Quad(P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), P(1, -1, -1), N(1, 0, 0));
			Quad(P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1), P(-1, -1, 1), N(-1, 0, 0));
			Quad(P(-1, 1, 1), P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), N(0, 1, 0));
			Quad(P(-1, -1, -1), P(-1, -1, 1), P(1, -1, 1), P(1, -1, -1), N(0, -1, 0));
			return this;
		}

		/// <summary>
		/// A box with its corners and edges chamfered: six inset faces, a bevel quad along each of the
		/// twelve edges and a triangle at each of the eight corners.
		/// </summary>
		public MeshBuilder ChamferBox(Vector3 center, Vector3 size, float bevel, Quaternion? rotation = null) {
			Quaternion r = rotation ?? Quaternion.identity;
			Vector3 h = size * 0.5f;
			// The bevel is capped at 95% of the smallest half-extent so the inner extents stay
			// positive; e.g. size (1, 2, 2) with bevel 0.6 gives c = 0.475 and k = (0.025, 0.525,
			// 0.525).
			float c = Mathf.Min(bevel, Mathf.Min(h.x, Mathf.Min(h.y, h.z)) * 0.95f);
			Vector3 k = new Vector3(h.x - c, h.y - c, h.z - c); // inner extents
			Vector3 P(Vector3 q) => center + r * q;

			// the six faces, inset on their two in-plane axes
			for (int axis = 0; axis < 3; axis++) {
				// Each face lies at the full half-extent on its axis but spans only the inner
				// extents on the other two, leaving a strip c wide for the bevels.
				int u = (axis + 1) % 3, v = (axis + 2) % 3;
				for (int sign = -1; sign <= 1; sign += 2) {
					Vector3 C(float su, float sv) {
						Vector3 q = Vector3.zero;
						q[axis] = sign * h[axis];
						q[u] = su * k[u];
						q[v] = sv * k[v];
						return P(q);
					}
					Vector3 normal = Vector3.zero;
					normal[axis] = sign;
					Quad(C(-1, -1), C(-1, 1), C(1, 1), C(1, -1), r * normal);
				}
			}

			// the twelve edges: the two in-plane extents swap for the pair they bevel
			for (int w = 0; w < 3; w++) {
				// The edge runs along w; one long side is at the full extent on a and inner on u,
				// touching that face, the other the reverse, and its normal points diagonally
				// between the two.
				int a = (w + 1) % 3, u = (w + 2) % 3;
				for (int sa = -1; sa <= 1; sa += 2)
				for (int sb = -1; sb <= 1; sb += 2) {
					Vector3 E(bool onA, float sw) {
						Vector3 q = Vector3.zero;
						q[w] = sw * k[w];
						q[a] = sa * (onA ? h[a] : k[a]);
						q[u] = sb * (onA ? k[u] : h[u]);
						return P(q);
					}
					Vector3 normal = Vector3.zero;
					normal[a] = sa;
					normal[u] = sb;
					Quad(E(true, -1), E(true, 1), E(false, 1), E(false, -1), r * normal.normalized);
				}
			}

			// the eight corners
			for (int dr = -1; dr <= 1; dr += 2)
			for (int s = -1; s <= 1; s += 2)
			for (int t = -1; t <= 1; t += 2) {
				Vector3 Z(Vector3 q) => P(q);
				// Each corner triangle joins the three bevel vertices nearest that corner, each at
				// the full extent on one axis and inner on the other two, oriented along the
				// diagonal (dr, s, t).
				Tri(
					Z(new Vector3(dr * h.x, s * k.y, t * k.z)),
					Z(new Vector3(dr * k.x, s * h.y, t * k.z)),
					Z(new Vector3(dr * k.x, s * k.y, t * h.z)),
					r * new Vector3(dr, s, t));
			}
			return this;
		}

		/// <summary>A disc in the plane through <paramref name="center"/> with the given normal.</summary>
		public MeshBuilder Disc(Vector3 center, Vector3 normal, float radius, float thickness, int segments = 20) {
			// Turns local up onto the normal, so the circle laid out in XZ lies in the disc's
			// plane.
			Quaternion align = Quaternion.FromToRotation(Vector3.up, normal.normalized);
			Vector3 top = center + normal.normalized * thickness * 0.5f;
			Vector3 bottom = center - normal.normalized * thickness * 0.5f;
			for (int i = 0; i < segments; i++) {
				float a = Mathf.PI * 2 * i / segments;
				float b = Mathf.PI * 2 * (i + 1) / segments;
				Vector3 ra = align * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
				Vector3 rb = align * new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b)) * radius;
				Tri(top, top + rb, top + ra, normal);
				Tri(bottom, bottom + ra, bottom + rb, -normal);
				// Each side facet uses the radial direction at its segment's middle, so it shades
				// flat.
				Vector3 n = ((ra + rb) * 0.5f).normalized;
				Quad(bottom + ra, top + ra, top + rb, bottom + rb, n);
			}
			return this;
		}

		/// <summary>A flat polygon (either winding) extruded by <paramref name="thickness"/> along its normal.</summary>
		public MeshBuilder Polygon(IList<Vector3> points, Vector3 normal, float thickness) {
			Vector3 n = normal.normalized;
			Vector3 half = n * thickness * 0.5f;
			Vector3 center = Vector3.zero;
			foreach (Vector3 p in points) center += p;
			// Caps fan from the vertex average; at least three points are needed, since ring[1]
			// and ring[2] are read below.
			center /= points.Count;
			var ring = new List<Vector3>(points);
			// The first three points decide the winding; it is made counter-clockwise about n so
			// Cross(b - a, n) points out of each side.
			if (Vector3.Dot(Vector3.Cross(ring[1] - ring[0], ring[2] - ring[0]), n) < 0f) ring.Reverse();
			for (int i = 0; i < ring.Count; i++) {
				Vector3 a = ring[i];
				Vector3 b = ring[(i + 1) % ring.Count];
				Tri(center + half, b + half, a + half, n);
				Tri(center - half, a - half, b - half, -n);
				Vector3 side = Vector3.Cross(b - a, n).normalized;
				Quad(a - half, a + half, b + half, b - half, side);
			}
			return this;
		}

		/// <summary>A ring (torus) around <paramref name="axis"/> through <paramref name="center"/>.</summary>
		public MeshBuilder Ring(Vector3 center, Vector3 axis, float radius, float tube, int segments = 32, int sides = 6) {
			Quaternion align = Quaternion.FromToRotation(Vector3.up, axis.normalized);
			// A (segments + 1) × (sides + 1) grid: the last column and row repeat the first so UVs
			// can run the full 0 to 1.
			int start = _v.Count;
			for (int i = 0; i <= segments; i++) {
				float a = Mathf.PI * 2 * i / segments;
				Vector3 ring = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
				for (int j = 0; j <= sides; j++) {
					float b = Mathf.PI * 2 * j / sides;
					// a goes around the main circle and b around the tube; the normal is the same
					// sum without the radii.
					Vector3 point = ring * (radius + Mathf.Cos(b) * tube) + Vector3.up * (Mathf.Sin(b) * tube);
					Vector3 normal = ring * Mathf.Cos(b) + Vector3.up * Mathf.Sin(b);
					_v.Add(center + align * point);
					_n.Add(align * normal);
					_uv.Add(new Vector2((float)i / segments, (float)j / sides));
				}
			}
			int row = sides + 1;
			for (int i = 0; i < segments; i++)
			for (int j = 0; j < sides; j++) {
				// p and q are one tube position in adjacent columns; the two triangles are added
				// without Tri, so ToMesh settles their winding.
				int p = start + i * row + j;
				int q = start + (i + 1) * row + j;
				_t.Add(p); _t.Add(p + 1); _t.Add(q);
				_t.Add(q); _t.Add(p + 1); _t.Add(q + 1);
			}
			return this;
		}

		/// <summary>A closed cone, base then apex toward <paramref name="tip"/>.</summary>
		public MeshBuilder Cone(Vector3 baseCenter, Vector3 tip, float radius, int segments = 16) {
			Vector3 axis = (tip - baseCenter).normalized;
			Quaternion align = Quaternion.FromToRotation(Vector3.up, axis);
			for (int i = 0; i < segments; i++) {
				float a = Mathf.PI * 2 * i / segments;
				float b = Mathf.PI * 2 * (i + 1) / segments;
				Vector3 ra = align * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
				Vector3 rb = align * new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b)) * radius;
				// ra + rb points outward from the segment's middle and serves only to orient the
				// slanted side.
				Tri(baseCenter + ra, tip, baseCenter + rb, ra + rb);
				Tri(baseCenter, baseCenter + ra, baseCenter + rb, -axis);
			}
			return this;
		}

		/// <summary>A UV sphere.</summary>
		public MeshBuilder Sphere(Vector3 center, float radius, int rings, int segments) {
			int start = _v.Count;
			for (int i = 0; i <= rings; i++) {
				// phi runs from the top pole at 0 to the bottom at π; the unit direction is both
				// the normal and the scaled offset.
				float phi = Mathf.PI * i / rings;
				for (int j = 0; j <= segments; j++) {
					float theta = Mathf.PI * 2 * j / segments;
					Vector3 n = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
					_v.Add(center + n * radius);
					_n.Add(n);
					_uv.Add(new Vector2((float)j / segments, 1f - (float)i / rings));
				}
			}
			int row = segments + 1;
			for (int i = 0; i < rings; i++)
			for (int j = 0; j < segments; j++) {
				int a = start + i * row + j;
				int b = a + row;
				_t.Add(a); _t.Add(a + 1); _t.Add(b);
				_t.Add(b); _t.Add(a + 1); _t.Add(b + 1);
			}
			return this;
		}

		/// <summary>An octahedron stretched along the vertical, a diamond.</summary>
		public MeshBuilder Diamond(Vector3 center, float radius) {
			// The poles stand 1.4 × radius from the centre, so the diamond is taller than wide.
			Vector3 up = center + Vector3.up * (radius * 1.4f);
			Vector3 down = center - Vector3.up * (radius * 1.4f);
			Vector3[] eq = { center + Vector3.right * radius, center + Vector3.forward * radius,
				center - Vector3.right * radius, center - Vector3.forward * radius };
			for (int i = 0; i < 4; i++) {
				Vector3 a = eq[i], b = eq[(i + 1) % 4];
				// Each face's centroid minus the centre is its outward hint.
				Tri(up, b, a, (up + a + b) / 3f - center);
				Tri(down, a, b, (down + a + b) / 3f - center);
			}
			return this;
		}

		public Mesh ToMesh(string name) {
			// Flip any triangle whose winding disagrees with its vertex normals.
			for (int i = 0; i + 2 < _t.Count; i += 3) {
				int a = _t[i], b = _t[i + 1], c = _t[i + 2];
				Vector3 n = Vector3.Cross(_v[b] - _v[a], _v[c] - _v[a]);
				if (Vector3.Dot(n, _n[a] + _n[b] + _n[c]) < 0f) {
					_t[i + 1] = c;
					_t[i + 2] = b;
				}
			}
			var mesh = new Mesh { name = name };
			// The default 16-bit index format can't address beyond 65535 vertices, so larger
			// meshes switch to 32-bit.
			if (_v.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			mesh.SetVertices(_v);
			mesh.SetNormals(_n);
			mesh.SetUVs(0, _uv);
			mesh.SetTriangles(_t, 0);
			mesh.RecalculateBounds();
			return mesh;
		}
	}
}
