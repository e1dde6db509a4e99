// Part of a stand-in for Unity's engine, written for IxraTia from what its code calls. It is not Unity.
// Meshes hold their data for real (colliders, surfaces and tests read it back); everything that would draw
// is a plain holder with no output.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Vertices, normals, uvs, colours and triangles per submesh, with bounds.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] verticesField = new Vector3[0];
        private List<int[]> submeshes = new List<int[]> { new int[0] };

        /// <summary>How indices are stored; kept, as both hold any count here.</summary>
        public Rendering.IndexFormat indexFormat { get; set; }

        public Vector3[] vertices { get => (Vector3[])verticesField.Clone(); set => verticesField = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Bounds bounds { get; set; }

        /// <summary>Always readable: the data is kept.</summary>
        public bool isReadable => true;

        /// <summary>Every submesh's triangles, one after another; setting it leaves one submesh.</summary>
        public int[] triangles
        {
            get => submeshes.SelectMany(s => s).ToArray();
            set
            {
                submeshes = new List<int[]> { (int[])(value ?? new int[0]).Clone() };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count < value) submeshes.Add(new int[0]);
                if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value);
            }
        }

        /// <summary>The vertices as they are stored, not copied (the physics reads them often).</summary>
        internal Vector3[] VerticesShared => verticesField;

        public void SetVertices(List<Vector3> v) { verticesField = v.ToArray(); }
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); else uv2 = uvs.ToArray(); }
        public void SetColors(List<Color> c) => colors = c.ToArray();

        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true) => SetTriangles(tris.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            submeshes[submesh] = (int[])tris.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();

        public void RecalculateBounds()
        {
            if (verticesField.Length == 0) { bounds = default; return; }
            var b = new Bounds(verticesField[0], Vector3.zero);
            foreach (var v in verticesField) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Flat-averaged vertex normals from the triangles.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verticesField.Length];
            foreach (var s in submeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = verticesField[s[i]], b = verticesField[s[i + 1]], c = verticesField[s[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        /// <summary>The unit shapes CreatePrimitive gives; a cube for shapes the game does not make.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            var verts = new List<Vector3>();
            var tris = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var n in axes)
            {
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(n, u);
                int start = verts.Count;
                verts.Add((n - u - v) * 0.5f);
                verts.Add((n - u + v) * 0.5f);
                verts.Add((n + u + v) * 0.5f);
                verts.Add((n + u - v) * 0.5f);
                // Wound clockwise seen from outside, as Unity's front faces are.
                tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                if (Vector3.Dot(Vector3.Cross(verts[start + 1] - verts[start], verts[start + 2] - verts[start]), n) < 0)
                {
                    tris.RemoveRange(tris.Count - 6, 6);
                    tris.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
                }
            }
            m.SetVertices(verts);
            m.triangles = tris.ToArray();
            m.RecalculateNormals();
            return m;
        }
    }

    /// <summary>Holds an object's mesh for its renderer.</summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Something that would be drawn: its materials and shadow settings, kept.</summary>
    public class Renderer : Component
    {
        private Material[] materials = new Material[1];

        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
    }

    /// <summary>Would draw its MeshFilter's mesh.</summary>
    public sealed class MeshRenderer : Renderer { }

    /// <summary>A shader name, kept.</summary>
    public sealed class Shader : Object
    {
        /// <summary>A shader by name; any name is found.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>A material: colour, values and textures kept by name.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source?.shader;
            if (source == null) return;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            renderQueue = source.renderQueue;
            name = source.name;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetTextureScale(string name, Vector2 value) => values[name + "_ST"] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void EnableKeyword(string keyword) => values["kw:" + keyword] = true;
    }

    /// <summary>An image's size and sampling, kept.</summary>
    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A picture: its pixels are kept.</summary>
    public sealed class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        /// <summary>A plain white texture.</summary>
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4) { name = "white" };

        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public void Apply() { }
    }

    /// <summary>A render target: a size, kept.</summary>
    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;
    }

    public enum TextureFormat { RGB24 }
    public enum FilterMode { Point }
    public enum TextureWrapMode { Repeat, Clamp }

    /// <summary>How a camera clears its view.</summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    /// <summary>A view: its settings are kept; the screen maths are real.</summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }

        /// <summary>Width over height of what it draws to.</summary>
        public float aspect => (float)pixelWidth / pixelHeight;

        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;

        /// <summary>The first enabled camera tagged MainCamera, else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera any = null;
                foreach (var go in EngineLoop.Objects)
                {
                    if (!go || !go.activeInHierarchy) continue;
                    var cam = go.GetComponent<Camera>();
                    if (cam == null || !cam.enabled) continue;
                    if (go.tag == "MainCamera") return cam;
                    any ??= cam;
                }
                return any;
            }
        }

        /// <summary>The ray from the camera through a screen point (pixels, origin bottom left).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = (pos.x / pixelWidth * 2 - 1) * tan * aspect;
            float y = (pos.y / pixelHeight * 2 - 1) * tan;
            Vector3 dir = transform.TransformDirection(new Vector3(x, y, 1)).normalized;
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }

        /// <summary>Where a world point falls on the screen, in pixels, with its depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 local = transform.InverseTransformPoint(world);
            Vector3 scale = transform.lossyScale;
            local = Vector3.Scale(local, scale);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = local.z == 0 ? 1e-6f : local.z;
            float x = local.x / (z * tan * aspect);
            float y = local.y / (z * tan);
            return new Vector3((x + 1) * 0.5f * pixelWidth, (y + 1) * 0.5f * pixelHeight, local.z);
        }
    }

    public enum LightType { Directional, Point }

    /// <summary>A light: its settings are kept.</summary>
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
    }

    public enum FogMode { ExponentialSquared = 3 }

    /// <summary>The scene's fog, kept.</summary>
    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
    }

    /// <summary>A font: blank, with no glyphs.</summary>
    public sealed class Font : Object
    {
        public Material material { get; set; } = new Material((Shader)null);

        /// <summary>No glyphs here.</summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal)
        {
            info = default;
            return false;
        }

        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
    }

    /// <summary>A glyph's size.</summary>
    public struct CharacterInfo
    {
        public int advance;
    }

    public enum TextAlignment { Left, Center, Right }

    /// <summary>Text in the world: kept. Like Unity's, it brings its renderer with it.</summary>
    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public FontStyle fontStyle { get; set; }
    }

    public enum LineAlignment { View, TransformZ }

    /// <summary>A trail behind a moving object: kept.</summary>
    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5;
        public float widthMultiplier { get; set; } = 1;
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCapVertices { get; set; }
        public Gradient colorGradient { get; set; }
        public bool autodestruct { get; set; }
        public LineAlignment alignment { get; set; }
        public bool generateLightingData { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>16- or 32-bit indices.</summary>
    public enum IndexFormat { UInt16, UInt32 }

    /// <summary>Whether a renderer casts shadows.</summary>
    public enum ShadowCastingMode { Off }

    public enum BlendMode { One = 1 }
    public enum CullMode { Off }
    public enum RenderQueue { Transparent = 3000 }

    /// <summary>The graphics API; Null when there is none.</summary>
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
