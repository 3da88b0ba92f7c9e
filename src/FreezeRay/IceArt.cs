using System;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>
    /// Shared procedural sprites and the sprite material, built on first use and rebuilt if destroyed. As in
    /// PenArt: white pixels with the shape in alpha (renderers tint them), one world unit along the longer side,
    /// pivot in the middle.
    /// </summary>
    internal static class IceArt
    {
        private static Material material;
        private static Sprite dot, glow, drop, pixel, shard;

        /// <summary>The one "Sprites/Default" material; callers copy it rather than change it.</summary>
        public static Material DefaultSpriteMaterial
        {
            get
            {
                if (material != null) return material;
                Shader shader = Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    material = new Material(shader);
                }
                else
                {
                    // Without the shader, the material a fresh SpriteRenderer gets is the same thing.
                    var probe = new GameObject("MitarelMod_MaterialProbe");
                    material = probe.AddComponent<SpriteRenderer>().sharedMaterial;
                    UnityEngine.Object.DestroyImmediate(probe);
                }
                if (material != null)
                {
                    material.name = "MitarelMod_SpriteDefault";
                    material.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                return material;
            }
        }

        /// <summary>A hard-edged disc, 1 across.</summary>
        public static Sprite Dot => dot != null ? dot : dot = Make(32, 32, (x, y) => x * x + y * y <= 0.25f ? 1f : 0f);

        /// <summary>A soft round blob, 1 across: full at the centre, falling smoothly to nothing at the rim.</summary>
        public static Sprite Glow => glow != null ? glow : glow = Make(64, 64, (x, y) =>
        {
            float t = Mathf.Clamp01((x * x + y * y) * 4f);
            return (1f - t) * (1f - t);
        });

        /// <summary>A liquid drop along y, 1 tall and 0.6 wide: round at the bottom, pointed at the top.</summary>
        public static Sprite Drop => drop != null ? drop : drop = Make(40, 64, (x, y) =>
        {
            // The round part is a circle of radius 0.3 resting on the bottom edge; above its centre the sides
            // close in to the point at the top.
            const float r = 0.3f, cy = -0.2f;
            if (y <= cy) return x * x + (y - cy) * (y - cy) <= r * r ? 1f : 0f;
            float half = r * Mathf.Pow(Mathf.Clamp01((0.5f - y) / (0.5f - cy)), 1.4f);
            return Mathf.Abs(x) <= half ? 1f : 0f;
        });

        /// <summary>A plain white square, exactly 1 by 1.</summary>
        public static Sprite Pixel => pixel != null ? pixel : pixel = Make(4, 4, (x, y) => 1f);

        /// <summary>An angular ice splinter along y, 1 long.</summary>
        public static Sprite Shard => shard != null ? shard : shard = Make(18, 64, (x, y) =>
            Inside(x, y, 0f, 0.5f, 0.13f, 0.12f) && Inside(x, y, 0.13f, 0.12f, 0.06f, -0.5f)
            && Inside(x, y, 0.06f, -0.5f, -0.12f, -0.05f) && Inside(x, y, -0.12f, -0.05f, 0f, 0.5f) ? 1f : 0f);

        // Right of the edge a->b (the splinter's corners go clockwise).
        private static bool Inside(float x, float y, float ax, float ay, float bx, float by)
        {
            return (bx - ax) * (y - ay) - (by - ay) * (x - ax) <= 0f;
        }

        /// <summary>
        /// Rasterises alpha f(x, y), with x and y in world units from the centre, at 2x2 samples per pixel.
        /// </summary>
        private static Sprite Make(int w, int h, Func<float, float, float> f)
        {
            int side = Mathf.Max(w, h);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float sum = 0f;
                    for (int j = 0; j < 2; j++)
                        for (int i = 0; i < 2; i++)
                            sum += Mathf.Clamp01(f((x + 0.25f + i * 0.5f - w * 0.5f) / side,
                                (y + 0.25f + j * 0.5f - h * 0.5f) / side));
                    pixels[y * w + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(sum * 0.25f * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), side);
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }
    }
}
