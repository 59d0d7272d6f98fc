/*
 * Stand-in for Unity's rendering types. Nothing is drawn: meshes and materials keep what is set,
 * Shader.Find knows the built-in shaders and those the game registers, textures hold RGBA pixels
 * (row 0 at the bottom, as Unity stores them), Camera.Render fills its target with the clear
 * colour, Graphics.Blit copies a texture, and ImageConversion reads and writes real PNG files
 * through the BigGustave package. Also Screen, Camera projection, Light, ParticleSystem and
 * AudioClip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BigGustave;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_SRGB = 8,
    }
}

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }

    public sealed class Mesh : Object
    {
        public IndexFormat indexFormat { get; set; }
        public int[] triangles { get; private set; } = new int[0];

        /// <summary>Nothing is drawn, so only the triangle list is kept.</summary>
        public void SetVertices(List<Vector3> v)
        {
        }

        /// <summary>
        /// Normals are dropped here, as vertices above and UVs below are, where Unity stores them
        /// on the mesh.
        /// </summary>
        public void SetNormals(List<Vector3> n)
        {
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
        }

        /// <summary>
        /// The submesh index is ignored and the indices are not checked against the vertex count,
        /// which Unity does before it accepts them.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();

        /// <summary>Nothing is drawn, so nothing culls by bounds.</summary>
        public void RecalculateBounds()
        {
        }
    }

    public sealed class Shader : Object
    {
        private static readonly List<Shader> Known = new List<Shader>();
        private readonly string[] _properties;

        static Shader()
        {
            Register("Standard", "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor");
            Register("Unlit/Color", "_Color");
            Register("Sprites/Default", "_MainTex", "_Color");
        }

        private Shader(string name, string[] properties)
        {
            this.name = name;
            _properties = properties;
        }

        /// <summary>Makes a shader that Find knows, as the game's shader assets do when loaded.</summary>
        public static Shader Register(string name, params string[] properties)
        {
            var s = new Shader(name, properties);
            Known.Add(s);
            return s;
        }

        public static Shader Find(string name) => Known.FirstOrDefault(s => s.name == name);

        public int GetPropertyCount() => _properties.Length;
        public string GetPropertyName(int index) => _properties[index];
        internal bool Has(string property) => _properties.Contains(property);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly List<string> _keywords = new List<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new List<string>(source._keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public string[] shaderKeywords => _keywords.ToArray();

        public bool HasProperty(string property) => shader != null && shader.Has(property);

        public void EnableKeyword(string keyword)
        {
            if (!_keywords.Contains(keyword)) _keywords.Add(keyword);
        }

        public void SetColor(string property, Color value) => _values[property] = value;
        public void SetFloat(string property, float value) => _values[property] = value;
        public void SetTexture(string property, Texture value) => _values[property] = value;
    }

    public abstract class Texture : Object
    {
        internal Color32[] Pixels = new Color32[0];

        public int width { get; protected set; }
        public int height { get; protected set; }

        protected void Resize(int w, int h)
        {
            width = w;
            height = h;
            Pixels = new Color32[w * h];
        }

        internal Color32 Sample(float u, float v)
        {
            int x = Math.Clamp((int)(u * width), 0, width - 1), y = Math.Clamp((int)(v * height), 0, height - 1);
            return Pixels[y * width + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            // The format and mip chain arguments are ignored: every texture holds 32-bit RGBA
            // pixels, one Color32 each, all zero at first.
            Resize(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4) { name = "UnityWhite" };
                Array.Fill(_white.Pixels, new Color32(255, 255, 255, 255));
                return _white;
            }
        }

        public GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_SRGB;

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, Pixels, Pixels.Length);

        /// <summary>Copies a block of the active render texture into this one at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            // With no active render texture this returns without reading anything, where Unity
            // reads from the screen instead.
            if (from == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        Pixels[dy * width + dx] = from.Pixels[sy * from.width + sx];
                }
        }

        /// <summary>Uploads to the GPU in Unity; the stand-in keeps pixels in memory already.</summary>
        public void Apply()
        {
        }

        public byte[] GetRawTextureData()
        {
            var raw = new byte[Pixels.Length * 4];
            for (int i = 0; i < Pixels.Length; i++)
            {
                raw[i * 4] = Pixels[i].r;
                raw[i * 4 + 1] = Pixels[i].g;
                raw[i * 4 + 2] = Pixels[i].b;
                raw[i * 4 + 3] = Pixels[i].a;
            }
            return raw;
        }

        internal void Load(int w, int h, Color32[] pixels)
        {
            Resize(w, h);
            Pixels = pixels;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32)
        {
            Resize(width, height);
        }

        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;

        public void Release() => Pixels = new Color32[width * height];

        internal void Fill(Color32 c) => Array.Fill(Pixels, c);
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // Each destination pixel takes the nearest source pixel at its centre, clamped to the
            // edges, where Unity samples with the source's filter and wrap modes. For example, a
            // 4-pixel-wide destination with scale 1 and offset 0 samples u at 0.125, 0.375, 0.625
            // and 0.875.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.Pixels[y * dest.width + x] = source.Sample(
                        (x + 0.5f) / dest.width * scale.x + offset.x, (y + 0.5f) / dest.height * scale.y + offset.y);
        }
    }

    public static class ImageConversion
    {
        /// <summary>Encodes 8-bit RGBA rows (bottom row first) as a PNG with the top row first.</summary>
        public static NativeArray<byte> EncodeNativeArrayToPNG(NativeArray<byte> input, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            byte[] raw = input.ToArray();
            PngBuilder png = PngBuilder.Create((int)width, (int)height, true);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = (((int)height - 1 - y) * (int)width + x) * 4;
                    png.SetPixel(new Pixel(raw[i], raw[i + 1], raw[i + 2], raw[i + 3], false), x, y);
                }
            return new NativeArray<byte>(png.Save(), Allocator.Persistent);
        }

        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                // Only PNG data is read here, where Unity's LoadImage also accepts JPG.
                Png png = Png.Open(data);
                var pixels = new Color32[png.Width * png.Height];
                for (int y = 0; y < png.Height; y++)
                    for (int x = 0; x < png.Width; x++)
                    {
                        Pixel p = png.GetPixel(x, y);
                        pixels[(png.Height - 1 - y) * png.Width + x] = new Color32(p.R, p.G, p.B, p.A);
                    }
                tex.Load(png.Width, png.Height, pixels);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            // The new size takes effect at once and fullscreen is ignored, where Unity applies a
            // resolution change at the end of the frame.
            Screen.width = width;
            Screen.height = height;
        }
    }

    public sealed class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
        }

        /// <summary>Draws no geometry: the target is cleared to the background colour.</summary>
        public void Render()
        {
            // Only a solid-colour clear changes the target. With Skybox no sky is drawn, unlike in
            // Unity.
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor) targetTexture.Fill(backgroundColor);
        }

        /// <summary>Perspective projection into this camera's pane; z is the distance in front.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            Rect px = pixelRect;
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
            float aspect = px.height > 0f ? px.width / px.height : 1f;
            float nx = p.x / (z * t * aspect), ny = p.y / (z * t);
            return new Vector3(px.x + (nx * 0.5f + 0.5f) * px.width, px.y + (ny * 0.5f + 0.5f) * px.height, p.z);
        }
    }

    public sealed class Light : Behaviour
    {
    }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            // Only isPlaying is cleared: stopBehavior is ignored and there are no particles to
            // clear.
            foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
                ps.isPlaying = false;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }
}
