/*
 * Builds the look of the lucky blocks in code. Meshes are assembled once with MeshBuilder and kept
 * in static fields. Materials are copied from the game's own obstacle materials and cached per
 * colour. Resolve must run first with the obstacle catalog, because Lit and Glow fall back to
 * other shaders when it has found nothing. BuildBlock and Burst combine the shared meshes and
 * cached materials into new GameObjects through Part, and the private Shards component animates
 * each burst and later destroys it. The remaining helpers pick and apply a collision layer,
 * destroy objects and describe a material for the log.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Obstacles;
using UnityEngine;

namespace LanleVo.LuckyBlocks
{
    /// <summary>
    /// Art for Lucky Blocks: procedural meshes for the block and its effects, and materials derived from
    /// whatever the game's own obstacle renderers use.
    /// </summary>
    internal static class Art
    {
        private const float Half = 0.75f;
        /// <summary>
        /// Bar is the cross-section of the frame's edge bars, the leg length of the face gussets
        /// and the size of a burst shard; Guard is the size of each corner cube.
        /// </summary>
        private const float Bar = 0.22f;
        private const float Guard = 0.30f;
        /// <summary>
        /// Panel is the distance from the centre to each face plane, equal to half the body's 1.36
        /// size, so decoration placed with Face sits on the body surface plus its lift; Opening is
        /// the outer half-width of the border around each face's opening.
        /// </summary>
        private const float Panel = 0.68f;
        private const float Opening = 0.53f;

        /// <summary>
        /// _baseLit and _bubble are the game's own materials found by Resolve, and _unlit is the
        /// shader for glowing parts; each stays null when nothing suitable is found.
        /// </summary>
        private static Material _baseLit;
        private static Shader _unlit;
        private static bool _resolved;
        /// <summary>
        /// The meshes are built together by EnsureMeshes on first use and then shared by every
        /// block and burst; _sphere is built separately by SphereMesh.
        /// </summary>
        private static Mesh _body;
        private static Mesh _frame;
        private static Mesh _bolts;
        private static Mesh _ink;
        private static Mesh _glyph;
        private static Mesh _sparkle;
        private static Mesh _ring;
        private static Mesh _cone;
        private static Mesh _disc;
        private static Mesh _shard;
        private static Material _bubble;
        private static Mesh _sphere;

        public static readonly Color Steel = new Color(0.42f, 0.46f, 0.51f);
        public static readonly Color SteelLight = new Color(0.57f, 0.61f, 0.66f);
        public static readonly Color BoltColor = new Color(0.76f, 0.79f, 0.84f);
        public static readonly Color QuestionBlue = new Color(0.20f, 0.63f, 0.96f);
        public static readonly Color Ink = new Color(0.06f, 0.15f, 0.28f);
        public static readonly Color SparkleBlue = new Color(0.62f, 0.88f, 1f);

        /// <summary>
        /// Inspects the renderers the game's own obstacles use and keeps a toon-shaded lit material and a
        /// bubble material, then finds an unlit shader for glowing parts. Safe to call repeatedly.
        /// </summary>
        public static void Resolve(ObstacleDescription[] catalog)
        {
            // The flag is set before scanning, so a later call returns at once, even when the
            // first call found nothing or is given a different catalog. catalog must not be null.
            if (_resolved)
            {
                return;
            }
            _resolved = true;

            foreach (var description in catalog)
            {
                if (description == null || description.prefab == null)
                {
                    continue;
                }

                // Passing true includes renderers on inactive children.
                foreach (var renderer in description.prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    foreach (var material in renderer.sharedMaterials)
                    {
                        if (material == null || material.shader == null)
                        {
                            continue;
                        }

                        // The first toon-shaded material that has a _Color property wins; later
                        // matches are ignored.
                        if (_baseLit == null && material.shader.name.EndsWith("ToonShading")
                            && material.HasProperty("_Color"))
                        {
                            _baseLit = material;
                        }

                        if (_bubble == null && material.shader.name.EndsWith("/Bubble"))
                        {
                            _bubble = material;
                        }
                    }
                }

                // The search stops only between descriptions, once both materials have been found.
                if (_baseLit != null && _bubble != null)
                {
                    break;
                }
            }

            // Shaders are tried in this order and the first one the build contains is kept; when
            // none exists _unlit stays null and Get gives glowing parts the lit material with
            // emission.
            foreach (var name in new[] { "Universal Render Pipeline/Unlit", "Unlit/Color", "Sprites/Default" })
            {
                _unlit = Shader.Find(name);
                if (_unlit != null)
                {
                    break;
                }
            }

            Plugin.Log.LogInfo($"Art: lit material '{_baseLit?.name}' (shader '{_baseLit?.shader?.name}'), " +
                               $"glow shader '{_unlit?.name ?? "none, using lit + emission"}', bubble '{_bubble?.name}'.");
        }

        /// <summary>The game's own bubble material, or a glowing material in the fallback colour.</summary>
        public static Material Bubble(Color fallback)
        {
            // The game's bubble material is returned itself, not a copy, so changing its
            // properties would also change the game's obstacles.
            return _bubble != null ? _bubble : Glow(fallback);
        }

        /// <summary>Lazily built unit sphere mesh.</summary>
        public static Mesh SphereMesh => _sphere != null ? _sphere : _sphere = new MeshBuilder().Sphere(Vector3.zero, 1f, 14, 24).ToMesh("LuckyBlocks_Sphere");

        /// <summary>
        /// Lit and Glow return one shared material per colour, built by Get.
        /// </summary>
        public static Material Lit(Color c)
        {
            return Get("lit", c, glow: false);
        }

        public static Material Glow(Color c)
        {
            return Get("glow", c, glow: true);
        }

        private static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();
        private static readonly string[] ColorProps = { "_BaseColor", "_Color", "_MainColor", "_ColorPrimary", "_PrimaryColor" };
        private static readonly string[] TextureProps = { "_BaseMap", "_MainTex", "_Albedo", "_Texture" };

        private static Material Get(string kind, Color c, bool glow)
        {
            // The key holds the kind plus the colour as 8-bit RGBA hex, so colours that round to
            // the same bytes share one material, while a lit and a glow material of the same
            // colour stay apart.
            var key = kind + ":" + ColorUtility.ToHtmlStringRGBA(c);
            // A cached material that has been destroyed compares equal to null under Unity's
            // object equality, so it is rebuilt here instead of returned.
            if (Cache.TryGetValue(key, out var cached) && cached != null)
            {
                return cached;
            }

            Material m;
            // Glow materials use the unlit shader when Resolve found one; otherwise every material
            // copies the game's toon material, and only when both are missing does it fall back to
            // the unlit or the built-in Standard shader.
            if (glow && _unlit != null)
            {
                m = new Material(_unlit);
            }
            else if (_baseLit != null)
            {
                m = new Material(_baseLit);
            }
            else
            {
                m = new Material(_unlit != null ? _unlit : Shader.Find("Standard"));
            }

            // The name leaves out alpha, so two cached materials can share a name while their keys
            // differ.
            m.name = "LuckyBlocks_" + kind + "_" + ColorUtility.ToHtmlStringRGB(c);
            // Cached materials must not be unloaded as unused assets.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Textures are set to white so a source texture doesn't tint the colour, and the
            // colour is written to every known property name because the game's shaders name it
            // differently.
            foreach (var prop in TextureProps)
            {
                if (m.HasProperty(prop))
                {
                    m.SetTexture(prop, Texture2D.whiteTexture);
                }
            }

            foreach (var prop in ColorProps)
            {
                if (m.HasProperty(prop))
                {
                    m.SetColor(prop, c);
                }
            }

            // Emission is set at 1.6 times the colour, so glowing parts come out brighter than the
            // colour itself even when they fall back to the lit material.
            if (glow)
            {
                m.EnableKeyword("_EMISSION");
                if (m.HasProperty("_EmissionColor"))
                {
                    m.SetColor("_EmissionColor", c * 1.6f);
                }
            }

            // Materials stay in the cache for the life of the process; nothing here removes them.
            Cache[key] = m;
            return m;
        }

        private static readonly Vector3[] Faces =
        {
            Vector3.forward, Vector3.back, Vector3.right, Vector3.left, Vector3.up, Vector3.down
        };

        /// <summary>
        /// Checking only _body is enough, because all mesh fields are assigned in this one call and
        /// never reset.
        /// </summary>
        private static void EnsureMeshes()
        {
            if (_body != null)
            {
                return;
            }

            // The body is 1.36 across, so its faces lie at 0.68, the Panel distance.
            _body = new MeshBuilder()
                .ChamferBox(Vector3.zero, Vector3.one * 1.36f, 0.03f)
                .ToMesh("LuckyBlock_Body");

            var frame = new MeshBuilder();
            var bolts = new MeshBuilder();
            var edge = 0.64f;
            // barLength = 2 * (0.64 - 0.15) + 0.04 = 1.02, so each edge bar ends at ±0.51. That is
            // 0.02 inside the corner cubes, which span 0.49 to 0.79 from the centre (0.64 ± 0.15).
            var barLength = 2f * (edge - 0.15f) + 0.04f;
            // Each of the four (sx, sy) pairs gives one bar along each axis, making the cube's
            // twelve edges.
            foreach (var sx in new[] { -edge, edge })
            {
                foreach (var sy in new[] { -edge, edge })
                {
                    frame.ChamferBox(new Vector3(0f, sx, sy), new Vector3(barLength, Bar, Bar), 0.045f);
                    frame.ChamferBox(new Vector3(sx, 0f, sy), new Vector3(Bar, barLength, Bar), 0.045f);
                    frame.ChamferBox(new Vector3(sx, sy, 0f), new Vector3(Bar, Bar, barLength), 0.045f);
                }
            }

            // Places one guard cube at each of the eight corners, with a six-sided bolt on each of
            // its three outward faces. Each bolt sits 0.162 out, which is 0.012 beyond the cube's
            // 0.15 half-size.
            foreach (var sx in new[] { -edge, edge })
            {
                foreach (var sy in new[] { -edge, edge })
                {
                    foreach (var sz in new[] { -edge, edge })
                    {
                        var corner = new Vector3(sx, sy, sz);
                        frame.ChamferBox(corner, Vector3.one * Guard, 0.08f);
                        foreach (var outward in new[]
                        {
                            Vector3.right * Mathf.Sign(sx),
                            Vector3.up * Mathf.Sign(sy),
                            Vector3.forward * Mathf.Sign(sz)
                        })
                        {
                            bolts.Disc(corner + outward * 0.162f, outward, 0.05f, 0.03f, 6);
                        }
                    }
                }
            }

            // On every face: a border around the opening, corner gussets and bolts, and the question mark
            // with a dark rim behind it.
            var rim = new MeshBuilder();
            var glyph = new MeshBuilder();
            foreach (var n in Faces)
            {
                // The helper axis is forward for the top and bottom faces, where crossing n with
                // up would give a zero vector; right and up then span the face plane.
                var right = Vector3.Cross(n, Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up).normalized;
                var up = Vector3.Cross(right, n).normalized;
                // Face maps panel coordinates onto the face plane pushed out by lift: for the
                // forward face, right is (-1, 0, 0) and up is (0, 1, 0), so Face(0.53, 0.53,
                // 0.012) is (-0.53, 0.53, 0.692).
                Vector3 Face(float u, float v, float lift) => n * (Panel + lift) + right * u + up * v;
                // The border strips around the opening.
                const float far = Opening;
                const float near = Opening - 0.045f;
                // Each strip is 0.045 wide (0.53 down to 0.485). The top and bottom strips run the
                // full width and the side strips only between them, so no two strips overlap at a
                // corner.
                frame.Polygon(new[] { Face(-far, far, 0.012f), Face(far, far, 0.012f), Face(far, near, 0.012f), Face(-far, near, 0.012f) }, n, 0.024f);
                frame.Polygon(new[] { Face(-far, -near, 0.012f), Face(far, -near, 0.012f), Face(far, -far, 0.012f), Face(-far, -far, 0.012f) }, n, 0.024f);
                frame.Polygon(new[] { Face(-far, near, 0.012f), Face(-near, near, 0.012f), Face(-near, -near, 0.012f), Face(-far, -near, 0.012f) }, n, 0.024f);
                frame.Polygon(new[] { Face(near, near, 0.012f), Face(far, near, 0.012f), Face(far, -near, 0.012f), Face(near, -near, 0.012f) }, n, 0.024f);
                // A gusset and a bolt at every corner of the opening.
                foreach (var sx in new[] { -1f, 1f })
                {
                    foreach (var sy in new[] { -1f, 1f })
                    {
                        var cx = sx * far;
                        var cy = sy * far;
                        // Each gusset is a right triangle with legs of Bar (0.22) pointing inward
                        // from the opening's corner, lifted 0.02 so it lies above the border
                        // strips; the bolt sits 0.07 in from that corner along both axes.
                        frame.Polygon(new[] { Face(cx, cy, 0.02f), Face(cx - sx * Bar, cy, 0.02f), Face(cx, cy - sy * Bar, 0.02f) }, n, 0.04f);
                        bolts.Disc(Face(cx - sx * 0.07f, cy - sy * 0.07f, 0.05f), n, 0.034f, 0.03f, 6);
                    }
                }

                // The rim copy is 0.025 wider on every side and lies 0.012 out, while the lit copy
                // lies 0.03 out, so the glyph sits 0.018 in front and the rim shows as a dark
                // outline around it.
                QuestionMark(rim, n, Face, 0.025f, 0.012f, 0.024f);
                QuestionMark(glyph, n, Face, 0f, 0.03f, 0.024f);
            }

            _frame = frame.ToMesh("LuckyBlock_Frame");
            _bolts = bolts.ToMesh("LuckyBlock_Bolts");
            _ink = rim.ToMesh("LuckyBlock_QuestionRim");
            _glyph = glyph.ToMesh("LuckyBlock_Question");

            // These effect meshes are built along with the block's, which is why the mesh
            // accessors below also call EnsureMeshes.
            _sparkle = new MeshBuilder().Diamond(Vector3.zero, 0.09f).ToMesh("LuckyBlock_Sparkle");
            _shard = new MeshBuilder().Box(Vector3.zero, Vector3.one * Bar).ToMesh("LuckyBlock_Shard");
            _ring = new MeshBuilder().Ring(Vector3.zero, Vector3.up, 1f, 0.045f, 40, 6).ToMesh("LuckyBlocks_Ring");
            _cone = new MeshBuilder().Cone(Vector3.zero, Vector3.back, 0.35f, 14).ToMesh("LuckyBlocks_Flame");
            _disc = new MeshBuilder().Disc(Vector3.zero, Vector3.up, 0.85f, 0.04f, 16).ToMesh("LuckyBlocks_Butter");
        }

        /// <summary>
        /// The question mark: the top arc as short segments, the stem as two rectangles with round joints,
        /// and an octagonal dot. face(u, v, lift) places a point on the panel's plane; grow widens the
        /// stroke and lift raises it, so a rim layer can sit behind the same glyph.
        /// </summary>
        private static void QuestionMark(MeshBuilder mb, Vector3 n, Func<float, float, float, Vector3> face, float grow, float lift, float depth)
        {
            // w is half the stroke width: 0.075 for the glyph and 0.1 for the rim.
            var w = 0.075f + grow;
            var centre = new Vector2(0f, 0.15f);

            Vector3 P(Vector2 p) => face(p.x, p.y, lift);
            Vector2 OnArc(float deg, float r)
            {
                return centre + new Vector2(Mathf.Cos(deg * Mathf.Deg2Rad), Mathf.Sin(deg * Mathf.Deg2Rad)) * r;
            }

            void Segment(Vector2 a, Vector2 b)
            {
                // across is the unit perpendicular scaled by w, so each segment is a quad 2w wide,
                // centred on the line from a to b.
                var along = (b - a).normalized;
                var across = new Vector2(-along.y, along.x) * w;
                mb.Polygon(new[] { P(a + across), P(b + across), P(b - across), P(a - across) }, n, depth);
            }

            // The top arc, from 205 down to -45 degrees, as short chords.
            var steps = 16;
            // The arc sweeps 250 degrees clockwise in 16 chords of 15.625 degrees. Each chord is a
            // quad between radius 0.175 - w and 0.175 + w; for the glyph that is 0.1 to 0.25
            // around (0, 0.15).
            for (var i = 0; i < steps; i++)
            {
                var a0 = Mathf.Lerp(205f, -45f, i / (float)steps);
                var a1 = Mathf.Lerp(205f, -45f, (i + 1) / (float)steps);
                mb.Polygon(new[] { P(OnArc(a0, 0.175f - w)), P(OnArc(a0, 0.175f + w)), P(OnArc(a1, 0.175f + w)), P(OnArc(a1, 0.175f - w)) }, n, depth);
            }

            // Round joints at both ends of the arc and at the stem's bend.
            var arcEnd = OnArc(205f, 0.175f);
            // At -45 degrees the stem starts near (0.124, 0.026) and runs to the bend at (0,
            // -0.07), then straight down.
            var stemTop = OnArc(-45f, 0.175f);
            var bend = new Vector2(0f, -0.07f);
            // The stem's end drops by grow as well, so the rim also covers the stem's square end:
            // -0.15 for the glyph and -0.175 for the rim.
            var stemEnd = new Vector2(0f, -0.15f - grow);
            // Each disc's radius is the stroke's half-width; the discs fill the gaps that chords
            // and segments leave where they meet at an angle.
            mb.Disc(P(arcEnd), n, w, depth, 14);
            mb.Disc(P(stemTop), n, w, depth, 14);
            Segment(stemTop, bend);
            mb.Disc(P(bend), n, w, depth, 14);
            Segment(bend, stemEnd);

            // The dot: a square with chamfered corners.
            var dot = new Vector2(0f, -0.31f);
            // For the glyph the dot spans -0.395 to -0.225, leaving a 0.075 gap below the stem;
            // cutting 0.032 off each corner gives the eight-sided outline.
            var g = 0.085f + grow;
            mb.Polygon(new[]
            {
                P(dot + new Vector2(-g + 0.032f, -g)), P(dot + new Vector2(g - 0.032f, -g)),
                P(dot + new Vector2(g, -g + 0.032f)), P(dot + new Vector2(g, g - 0.032f)),
                P(dot + new Vector2(g - 0.032f, g)), P(dot + new Vector2(-g + 0.032f, g)),
                P(dot + new Vector2(-g, g - 0.032f)), P(dot + new Vector2(-g, -g + 0.032f))
            }, n, depth);
        }

        /// <summary>
        /// These accessors build all meshes on first use, so any of them can be read before
        /// BuildBlock runs.
        /// </summary>
        public static Mesh RingMesh
        {
            get
            {
                EnsureMeshes();
                return _ring;
            }
        }

        public static Mesh FlameMesh
        {
            get
            {
                EnsureMeshes();
                return _cone;
            }
        }

        public static Mesh ButterMesh
        {
            get
            {
                EnsureMeshes();
                return _disc;
            }
        }

        public static Mesh ShardMesh
        {
            get
            {
                EnsureMeshes();
                return _shard;
            }
        }

        /// <summary>
        /// The part shares the mesh and material passed in and casts no shadow; callers turn
        /// shadows on where wanted, as BuildBlock does for the body.
        /// </summary>
        public static GameObject Part(Transform parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// The dressed block: a chamfered steel body that casts shadows, a frame, bolts, a glowing question
        /// mark with a dark rim on every face, and three small glowing diamonds around it. Returns the
        /// pivot holding the block's parts.
        /// </summary>
        public static Transform BuildBlock(Transform parent)
        {
            EnsureMeshes();
            // All block parts hang under the pivot, so rotating or scaling the returned transform
            // moves the whole block together.
            var pivot = new GameObject("LuckyBlockPivot").transform;
            pivot.SetParent(parent, false);

            var body = Part(pivot, "Body", _body, Lit(Steel));
            body.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            Part(pivot, "Frame", _frame, Lit(SteelLight));
            Part(pivot, "Bolts", _bolts, Lit(BoltColor));
            Part(pivot, "QuestionRim", _ink, Glow(Ink));
            Part(pivot, "Question", _glyph, Glow(QuestionBlue));

            // Three diamonds spaced evenly around the block at staggered heights.
            var sparkles = new GameObject("Sparkles").transform;
            // The sparkles are parented to parent, not to the pivot, so they stay in place when
            // the pivot turns.
            sparkles.SetParent(parent, false);
            for (var i = 0; i < 3; i++)
            {
                var s = Part(sparkles, "Sparkle" + i, _sparkle, Glow(SparkleBlue)).transform;
                var a = Mathf.PI * 2f * i / 3f;
                // At radius 1.35 the diamonds sit at 0, 120 and 240 degrees, with heights -0.25, 0
                // and 0.25; Sparkle0, for example, is at (1.35, -0.25, 0).
                s.localPosition = new Vector3(Mathf.Cos(a) * 1.35f, 0.25f * (i - 1), Mathf.Sin(a) * 1.35f);
            }

            return pivot;
        }

        /// <summary>A burst of glowing shards in two alternating colours, thrown mostly along up.</summary>
        public static void Burst(Vector3 at, Vector3 up, Color a, Color b, int count = 16)
        {
            EnsureMeshes();
            // The root has no parent and lives in world space; Shards destroys it, with every
            // shard, after 0.8 seconds.
            var root = new GameObject("LuckyBlocks_Burst");
            root.transform.position = at;
            var burst = root.AddComponent<Shards>();
            for (var i = 0; i < count; i++)
            {
                // Even-numbered shards take colour a and odd ones colour b, so the default 16
                // gives eight of each.
                var p = Part(root.transform, "Shard", _shard, Glow(i % 2 == 0 ? a : b)).transform;
                // A random direction biased towards up.
                var dir = (UnityEngine.Random.onUnitSphere + up * 0.8f).normalized;
                // Speed is 6 to 11 units per second. Spin is drawn inside a sphere of 720, so its
                // axis is random and its rate stays below 720 degrees per second.
                burst.Add(p, dir * UnityEngine.Random.Range(6f, 11f), UnityEngine.Random.insideUnitSphere * 720f);
            }
        }

        /// <summary>
        /// Returns the layer of the CarModifierApplier in the BoostPad obstacle's prefab; a
        /// BoostPad entry without one is skipped and the search goes on.
        /// </summary>
        public static int TriggerLayer(ObstacleDescription[] catalog)
        {
            foreach (var description in catalog)
            {
                if (description == null || description.prefab == null)
                {
                    continue;
                }

                if (description.name != "BoostPad")
                {
                    continue;
                }

                var applier = description.prefab.GetComponentInChildren<Player.CarModifierApplier>(true);
                if (applier != null)
                {
                    return applier.gameObject.layer;
                }
            }

            // NameToLayer returns -1 for an unknown name, in which case layer 0 is used.
            var layer = LayerMask.NameToLayer("Obstacle");
            return layer >= 0 ? layer : 0;
        }

        public static void SetLayer(GameObject go, int layer)
        {
            // GetComponentsInChildren includes go itself and its inactive children, so the whole
            // hierarchy gets the layer.
            foreach (var child in go.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = layer;
            }
        }

        public static void Destroy(UnityEngine.Object o)
        {
            // Unity's null test also catches objects already destroyed; UnityEngine.Object.Destroy
            // takes effect later in the frame, not at once.
            if (o != null)
            {
                UnityEngine.Object.Destroy(o);
            }
        }

        /// <summary>
        /// Builds a one-line log description: name, shader, render queue, enabled keywords and
        /// every shader property name. A failure while reading the shader is reported in the
        /// returned text instead of thrown.
        /// </summary>
        public static string Describe(Material m)
        {
            if (m == null)
            {
                return "null";
            }

            try
            {
                var shader = m.shader;
                var props = new List<string>();
                for (var i = 0; i < shader.GetPropertyCount(); i++)
                {
                    props.Add(shader.GetPropertyName(i));
                }

                return $"{m.name} [{shader.name}] q{m.renderQueue} kw[{string.Join(" ", m.shaderKeywords)}] props[{string.Join(" ", props)}]";
            }
            catch (Exception e)
            {
                return $"{m.name} (describe failed: {e.Message})";
            }
        }

        /// <summary>
        /// Moves the burst's shards under reduced gravity while spinning and shrinking them, then destroys
        /// the burst once its life is over. Frame-rate independent.
        /// </summary>
        private sealed class Shards : MonoBehaviour
        {
            /// <summary>
            /// _age counts seconds since the burst began; Life is the burst's full duration of 0.8
            /// seconds.
            /// </summary>
            float _age;
            const float Life = 0.8f;

            /// <summary>
            /// Each entry is a value tuple, so changing a fetched entry's velocity changes only a
            /// copy until it is written back.
            /// </summary>
            private readonly List<(Transform t, Vector3 velocity, Vector3 spin)> _parts = new List<(Transform t, Vector3 velocity, Vector3 spin)>();

            public void Add(Transform t, Vector3 velocity, Vector3 spin)
            {
                _parts.Add((t, velocity, spin));
            }

            void Update()
            {
                _age += Time.deltaTime;
                // k falls linearly from 1 to 0 over the life (0.5 at 0.4 seconds) and becomes the
                // shards' scale.
                var k = Mathf.Clamp01(1f - _age / Life);
                for (var i = 0; i < _parts.Count; i++)
                {
                    var p = _parts[i];
                    // Applies gravity at 0.6 of the physics setting. Velocity is updated before
                    // position, so each step moves with the new velocity.
                    p.velocity += Physics.gravity * Time.deltaTime * 0.6f;
                    // Writing the copy back keeps the new velocity for the next frame; without it
                    // the shards would never fall.
                    _parts[i] = p;
                    p.t.position += p.velocity * Time.deltaTime;
                    p.t.Rotate(p.spin * Time.deltaTime, Space.World);
                    p.t.localScale = Vector3.one * k;
                }

                // Destroying the root also destroys every shard under it.
                if (_age >= Life)
                {
                    Destroy(gameObject);
                }
            }
        }
    }
}
