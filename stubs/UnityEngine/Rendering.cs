// Stand-in for the Unity engine: renderers, meshes, materials, textures with real pixels, sprites and text. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Only the members the mod names, with Unity's values.
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, sRGB = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum SpriteMaskInteraction { None = 0 }
    public enum FontStyle { Bold = 1 }
    public enum TextAnchor { MiddleCenter = 4 }
    public enum TextAlignment { Center = 1 }
    public enum LineAlignment { View = 0 }
    public enum LineTextureMode { Tile = 1 }

    /// <summary>AddComponent adds the named components first when the object lacks them.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }

        public Type m_Type0;
    }

    /// <summary>A camera is only its place (its transform): nothing is drawn.</summary>
    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object, or null.</summary>
        public static Camera main => Array.Find(Object.FindObjectsOfType<Camera>(false), c => c.enabled);
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>Nothing is drawn here: a renderer counts as seen while it is enabled on an active object.</summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;

        internal MaterialPropertyBlock block;

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }

        public void SetPosition(int index, Vector3 position) => points[index] = position;

        /// <summary>Sets the first positions.Length points (Unity does not change positionCount here).</summary>
        public void SetPositions(Vector3[] positions) =>
            Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; private set; }

        public void Clear()
        {
            vertices = new Vector3[0];
            colors = new Color[0];
            triangles = new int[0];
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (Vector3 v in vertices)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (!known.TryGetValue(name, out Shader s)) known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            name = source.name;
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => colors[name] = value;
    }

    /// <summary>A texture here is its pixels: width x height Color32 values, row-major from the bottom row.</summary>
    public class Texture : Object
    {
        internal int w, h;
        internal Color32[] pixels = new Color32[0];

        internal void Resize(int width, int height)
        {
            w = Math.Max(1, width);
            h = Math.Max(1, height);
            pixels = new Color32[w * h];
        }

        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("SetPixels32 needs width * height pixels");
            Array.Copy(colors, pixels, pixels.Length);
        }

        /// <summary>Uploads the pixels; the stand-in keeps a single copy, so nothing is left to do.</summary>
        public void Apply()
        {
        }

        /// <summary>Copies a region of RenderTexture.active (y from the bottom) to (destX, destY) of this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null) return;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= src.w || fy >= src.h || tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                    pixels[ty * w + tx] = src.pixels[fy * src.w + fx];
                }
        }

        /// <summary>LoadImage resizes the texture to the image.</summary>
        internal void Replace(int width, int height, Color32[] data)
        {
            Resize(width, height);
            Array.Copy(data, pixels, pixels.Length);
        }
    }

    public class RenderTexture : Texture
    {
        internal RenderTexture(int width, int height) { Resize(width, height); }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            if (ReferenceEquals(active, temp)) active = null;
            temp.pixels = new Color32[0];
            temp.destroyed = true;
        }
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, scaling by nearest pixel when the sizes differ.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.h; y++)
            {
                int sy = Math.Min(source.h - 1, (int)((y + 0.5f) * source.h / dest.h));
                for (int x = 0; x < dest.w; x++)
                {
                    int sx = Math.Min(source.w - 1, (int)((x + 0.5f) * source.w / dest.w));
                    dest.pixels[y * dest.w + x] = source.pixels[sy * source.w + sx];
                }
            }
        }
    }

    public class Sprite : Object
    {
        Vector2 pivotPx;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pixelsPerUnit = pixelsPerUnit,
                pivotPx = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            };
        }

        public Texture2D texture { get; private set; }

        /// <summary>The sprite's region of its texture in pixels, y from the bottom.</summary>
        public Rect rect { get; private set; }

        /// <summary>Unpacked sprites fill their rect, so the texture region is the rect with no offset.</summary>
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;

        /// <summary>Pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot => pivotPx;
        public float pixelsPerUnit { get; private set; }

        /// <summary>Local bounds in units: the rect around the pivot.</summary>
        public Bounds bounds
        {
            get
            {
                Vector2 size = new Vector2(rect.width, rect.height) / pixelsPerUnit;
                Vector2 center = (new Vector2(rect.width, rect.height) * 0.5f - pivotPx) / pixelsPerUnit;
                return new Bounds(center, size);
            }
        }
    }

    public class Font : Object
    {
        public Material material { get; set; }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
    }

    public static class Resources
    {
        static Font legacy;

        /// <summary>The built-in font "LegacyRuntime.ttf"; anything else is not a built-in resource here.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font) && path == "LegacyRuntime.ttf")
            {
                if (legacy == null)
                    legacy = new Font { name = "LegacyRuntime", material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" } };
                return legacy as T;
            }
            throw new ArgumentException("The resource " + path + " could not be loaded from the resource file!");
        }
    }

    public struct SortingLayer
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int> { ["Default"] = 0 };

        /// <summary>A stable id per layer name: "Default" is 0, other names are numbered as they are first asked for.</summary>
        public static int NameToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count;
            return id;
        }
    }
}

// The mod imports these namespaces without using anything from them; a namespace exists only through a type in it.
namespace UnityEngine.Rendering
{
    internal static class NamespaceAnchor
    {
    }
}

namespace UnityEngine.InputSystem
{
    internal static class NamespaceAnchor
    {
    }
}
