/*
 * Builds derived sprites from a sprite's own pixels: a body-tinted ghost copy, a white mask of the
 * eye whites, a red-veined version of that mask, and the centres and radii of the two main eyes.
 * Every builder finds the sprite's pixel area with Region and reads the texture through Read,
 * which is cached per texture and so shared by all sprites on one sheet. The eye builders give
 * each pixel one of four kinds with the same thresholds and use Hits to close dark outline pixels
 * into the whites. Every result is cached per sprite, or per sprite and colour, including a null
 * or empty result after a failure, so a failed sprite is not tried again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Abilities.Possession
{
    /// <summary>
    /// Ghost-tinted copies of sprites and masks of their eye whites, built from the sprites' own pixels and cached.
    /// </summary>
    internal static class GhostSprites
    {
        /// <summary>
        /// Readable copy of a sprite's pixels. Sprites packed into the sheet are not readable, so they're blitted onto
        /// a temporary target first; the result is cached.
        /// </summary>
        static readonly Dictionary<Texture2D, Color32[]> pixels = new Dictionary<Texture2D, Color32[]>();

        /// <summary>
        /// Ghost sprites keyed by sprite instance id and body colour; the eye results have their
        /// own caches keyed by sprite.
        /// </summary>
        static readonly Dictionary<long, Sprite> ghosts = new Dictionary<long, Sprite>();
        static readonly Dictionary<Sprite, Sprite> eyes = new Dictionary<Sprite, Sprite>();
        static readonly Dictionary<Sprite, Sprite> eyeMasks = new Dictionary<Sprite, Sprite>();
        static readonly Dictionary<Sprite, List<Vector3>> eyeSpots = new Dictionary<Sprite, List<Vector3>>();

        /// <summary>
        /// Copies the texture onto a temporary render target on the GPU and reads it back, which
        /// also works for textures that are not marked readable.
        /// </summary>
        static Color32[] Read(Texture2D tex)
        {
            Color32[] cached;
            if (pixels.TryGetValue(tex, out cached)) return cached;
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            Texture2D readable = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            readable.Apply();
            // The previously active render target is restored before the temporary one is
            // released, so other rendering is not left drawing into it.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            cached = readable.GetPixels32();
            // Only the pixel array is kept; the readable copy is destroyed right away.
            UnityEngine.Object.Destroy(readable);
            pixels[tex] = cached;
            return cached;
        }

        /// <summary>
        /// Where the sprite's pixels live in its texture: <c>textureRect</c> when available, otherwise <c>rect</c>.
        /// </summary>
        static bool Region(Sprite s, out RectInt r, out Vector2 pivot)
        {
            r = default; pivot = new Vector2(0.5f, 0.5f);
            if (s == null || s.texture == null) return false;
            Rect region;
            Vector2 offset;
            // textureRect throws for sprites that are not packed as a rectangle; in that case rect
            // is used with no offset.
            try { region = s.textureRect; offset = s.textureRectOffset; }
            catch (Exception) { region = s.rect; offset = Vector2.zero; }
            // Width and height are at least 1, so the pivot division below never divides by zero.
            r = new RectInt(Mathf.RoundToInt(region.x), Mathf.RoundToInt(region.y),
                Mathf.Max(1, Mathf.RoundToInt(region.width)), Mathf.Max(1, Mathf.RoundToInt(region.height)));
            // Turns the pixel pivot into a 0-1 pivot for the cropped area; for example, pivot
            // (32,16) with no offset in a 64x32 area gives (0.5,0.5).
            pivot = new Vector2((s.pivot.x - offset.x) / r.width, (s.pivot.y - offset.y) / r.height);
            return true;
        }

        static Sprite Make(Color32[] px, int w, int h, Vector2 pivot, float ppu)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.SetPixels32(px);
            t.Apply();
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            // DontUnloadUnusedAsset keeps Unity's unused-asset unloading from freeing these
            // textures and sprites while the caches still hold them.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // FullRect keeps the mesh as the whole rectangle; passing the source pixels per unit
            // keeps the world size unchanged.
            Sprite s = Sprite.Create(t, new Rect(0, 0, w, h), pivot, ppu, 0, SpriteMeshType.FullRect);
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }

        public static Sprite Ghost(Sprite s, Color body)
        {
            if (s == null) return null;
            // The sprite id is shifted above the three colour bytes; for example, body (1, 0.5, 0)
            // adds 255<<16 and 127<<8.
            long key = ((long)s.GetInstanceID() << 24) ^ ((long)(body.r * 255) << 16) ^ ((long)(body.g * 255) << 8) ^ (long)(body.b * 255);
            Sprite cached;
            if (ghosts.TryGetValue(key, out cached)) return cached;
            // result stays null if the region cannot be read or an exception occurs, and that null
            // is cached too.
            Sprite result = null;
            try
            {
                RectInt r; Vector2 pivot;
                if (Region(s, out r, out pivot))
                {
                    Color32[] src = Read(s.texture);
                    int stride = s.texture.width;
                    Color32[] dst = new Color32[r.width * r.height];

                    // A palette made from the body colour: a brightened tone, a deep tone at 45%,
                    // and a shadow tone at 20%.
                    Color bright = Color.Lerp(body, Color.white, 0.45f);
                    Color deep = body * 0.45f;
                    Color shadow = body * 0.2f;
                    for (int yy = 0; yy < r.height; yy++)
                    {
                        for (int xx = 0; xx < r.width; xx++)
                        {
                            Color32 px = src[(r.y + yy) * stride + r.x + xx];
                            // Pixels with alpha below 8 become fully clear.
                            if (px.a < 8) { dst[yy * r.width + xx] = new Color32(0, 0, 0, 0); continue; }
                            float rr = px.r / 255f, gg = px.g / 255f, bb = px.b / 255f;

                            Color c;
                            // Pixels where green leads red and blue by more than 0.15 map from
                            // deep to bright by green/0.88, so green 0.44 lands halfway.
                            // Red-leading pixels get a fixed dark tone, and all other pixels map
                            // from shadow toward white by their average brightness.
                            if (gg > rr + 0.15f && gg > bb + 0.15f) c = Color.Lerp(deep, bright, Mathf.Clamp01(gg / 0.88f));
                            else if (rr > gg + 0.2f) c = Color.Lerp(Color.black, body * 0.35f, 0.5f);
                            else c = Color.Lerp(shadow, Color.white, (rr + gg + bb) / 3f);
                            // The source alpha is kept, so soft edges stay soft.
                            c.a = px.a / 255f;
                            dst[yy * r.width + xx] = c;
                        }
                    }
                    result = Make(dst, r.width, r.height, pivot, s.pixelsPerUnit);
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Hayalet resmi yapilamadi: " + e.Message); }
            ghosts[key] = result;
            return result;
        }

        /// <summary>Plain white mask of the sprite's eye whites.</summary>
        public static Sprite EyeMask(Sprite s)
        {
            // EyeMask and ScaredEyes use separate caches because the same sprite gives a different
            // result for each.
            return Eyes(s, false, eyeMasks);
        }

        /// <summary>The sprite's eye whites with red veins, from the same template as <see cref="EyeMask"/>.</summary>
        public static Sprite ScaredEyes(Sprite s)
        {
            return Eyes(s, true, eyes);
        }

        static Sprite Eyes(Sprite s, bool veins, Dictionary<Sprite, Sprite> cache)
        {
            if (s == null) return null;
            Sprite cached;
            if (cache.TryGetValue(s, out cached)) return cached;
            Sprite result = null;
            try
            {
                RectInt r; Vector2 pivot;
                if (Region(s, out r, out pivot))
                {
                    Color32[] src = Read(s.texture);
                    int stride = s.texture.width;
                    int w = r.width, h = r.height;

                    // Alpha below 100 is transparent; a minimum channel above 150 with a spread
                    // below 50 is white; a maximum below 80 is dark. For example, (200,190,180) is
                    // white.
                    byte[] kind = new byte[w * h]; // 0 transparent, 1 white, 2 dark, 3 other
                    for (int yy = 0; yy < h; yy++)
                        for (int xx = 0; xx < w; xx++)
                        {
                            Color32 p = src[(r.y + yy) * stride + r.x + xx];
                            int min = Mathf.Min(p.r, Mathf.Min(p.g, p.b)), max = Mathf.Max(p.r, Mathf.Max(p.g, p.b));
                            kind[yy * w + xx] = p.a < 100 ? (byte)0 : (min > 150 && max - min < 50 ? (byte)1 : (max < 80 ? (byte)2 : (byte)3));
                        }

                    bool[] eye = new bool[w * h];
                    for (int i = 0; i < eye.Length; i++) eye[i] = kind[i] == 1;

                    // Complete the outline: a dark cell with white on opposite sides of it goes white, so the
                    // whites read as solid shapes instead of a stroke that frames them.
                    for (int yy = 0; yy < h; yy++)
                        for (int xx = 0; xx < w; xx++)
                        {
                            if (kind[yy * w + xx] != 2) continue;
                            bool l = Hits(kind, w, h, xx, yy, -1, 0, 18), rt = Hits(kind, w, h, xx, yy, 1, 0, 18);
                            bool u = Hits(kind, w, h, xx, yy, 0, 1, 18), d = Hits(kind, w, h, xx, yy, 0, -1, 18);
                            // A dark pixel is filled only when white is reached both left and
                            // right within 18 pixels, and also up or down.
                            if (l && rt && (u || d)) eye[yy * w + xx] = true;
                        }
                    Color32[] dst = new Color32[w * h];

                    bool anyEye = false;
                    for (int yy = 0; yy < h; yy++)
                        for (int xx = 0; xx < w; xx++)
                        {
                            // Pixels outside the mask stay clear; the plain mask is pure opaque
                            // white.
                            if (!eye[yy * w + xx]) { dst[yy * w + xx] = new Color32(0, 0, 0, 0); continue; }
                            anyEye = true;
                            if (!veins) { dst[yy * w + xx] = new Color32(255, 255, 255, 255); continue; }
                            // Distance to the mask edge, capped at 7; it controls both the pink
                            // rim and how strong the veins are.
                            int d = EdgeDistance(eye, w, h, xx, yy, 7);
                            float s1 = Mathf.Abs(Mathf.Sin(xx * 0.55f + Mathf.Sin(yy * 0.4f) * 3f));
                            float s2 = Mathf.Abs(Mathf.Sin(yy * 0.7f - xx * 0.25f + 1.3f));
                            // Each sine band gives a vein where its value is near zero, below 0.16
                            // or below 0.1, and the stronger of the two wins.
                            float vein = Mathf.Max(1f - s1 / 0.16f, 1f - s2 / 0.1f);
                            // Veins fade toward the middle: at distance 2 or less they are at full
                            // strength, and at 7 they are gone.
                            vein = Mathf.Clamp01(vein) * Mathf.Clamp01((7 - d) / 5f);
                            // The white turns pinker near the edge; at distance 4 or more it is
                            // the lightest tone.
                            Color c = Color.Lerp(new Color(1f, 0.97f, 0.97f), new Color(1f, 0.82f, 0.82f), Mathf.Clamp01((4 - d) / 4f));
                            c = Color.Lerp(c, new Color(0.85f, 0.05f, 0.08f), vein);
                            dst[yy * w + xx] = c;
                        }
                    // A sprite with no eye pixels gets no texture and caches null.
                    if (anyEye) result = Make(dst, w, h, pivot, s.pixelsPerUnit);
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Korkmus goz resmi yapilamadi: " + e.Message); }
            cache[s] = result;
            return result;
        }

        /// <summary>
        /// The two largest eye whites of the sprite as (x, y, radius) in sprite-local units, left to right.
        /// </summary>
        public static List<Vector3> EyeSpots(Sprite s)
        {
            if (s == null) return null;
            List<Vector3> cached;
            if (eyeSpots.TryGetValue(s, out cached)) return cached;
            List<Vector3> result = new List<Vector3>();
            try
            {
                RectInt r; Vector2 pivot;
                if (Region(s, out r, out pivot))
                {
                    Color32[] src = Read(s.texture);
                    int stride = s.texture.width;
                    int w = r.width, h = r.height;

                    // Classify exactly as the eye renderers do (same thresholds), so spots sit on real mask pixels.
                    byte[] kind = new byte[w * h];
                    for (int yy = 0; yy < h; yy++)
                        for (int xx = 0; xx < w; xx++)
                        {
                            Color32 p = src[(r.y + yy) * stride + r.x + xx];
                            int min = Mathf.Min(p.r, Mathf.Min(p.g, p.b)), max = Mathf.Max(p.r, Mathf.Max(p.g, p.b));
                            kind[yy * w + xx] = p.a < 100 ? (byte)0 : (min > 150 && max - min < 50 ? (byte)1 : (max < 80 ? (byte)2 : (byte)3));
                        }
                    bool[] eye = new bool[w * h];
                    bool[] filled = new bool[w * h]; // dark pixels closed over by the outline
                    for (int i = 0; i < eye.Length; i++) eye[i] = kind[i] == 1;
                    for (int yy = 0; yy < h; yy++)
                        for (int xx = 0; xx < w; xx++)
                        {
                            if (kind[yy * w + xx] != 2) continue;
                            bool l = Hits(kind, w, h, xx, yy, -1, 0, 18), rr = Hits(kind, w, h, xx, yy, 1, 0, 18);
                            bool u = Hits(kind, w, h, xx, yy, 0, 1, 18), d = Hits(kind, w, h, xx, yy, 0, -1, 18);
                            // filled marks the dark pixels that were closed into the whites; those
                            // pixels decide the centre below.
                            if (l && rr && (u || d)) eye[yy * w + xx] = filled[yy * w + xx] = true;
                        }

                    // Each connected run of eye pixels is a candidate. Runs holding closed-over outline pixels are
                    // preferred and centre on those pixels.
                    bool[] visited = new bool[w * h];
                    Stack<int> stack = new Stack<int>();
                    List<Vector3> outlined = new List<Vector3>();
                    float ppu = s.pixelsPerUnit;
                    Vector2 origin = new Vector2(pivot.x * w, pivot.y * h);
                    for (int start = 0; start < eye.Length; start++)
                    {
                        if (!eye[start] || visited[start]) continue;
                        int count = 0, filledCount = 0;
                        float sumX = 0f, sumY = 0f, filledX = 0f, filledY = 0f;
                        stack.Push(start);
                        visited[start] = true;
                        while (stack.Count > 0)
                        {
                            int j = stack.Pop();
                            // The flat index is split back into column and row; rows run upward
                            // from the bottom of the area.
                            int jx = j % w, jy = j / w;
                            count++; sumX += jx; sumY += jy;
                            if (filled[j]) { filledCount++; filledX += jx; filledY += jy; }
                            if (jx > 0 && eye[j - 1] && !visited[j - 1]) { visited[j - 1] = true; stack.Push(j - 1); }
                            if (jx < w - 1 && eye[j + 1] && !visited[j + 1]) { visited[j + 1] = true; stack.Push(j + 1); }
                            if (jy > 0 && eye[j - w] && !visited[j - w]) { visited[j - w] = true; stack.Push(j - w); }
                            if (jy < h - 1 && eye[j + w] && !visited[j + w]) { visited[j + w] = true; stack.Push(j + w); }
                        }
                        // Regions smaller than 25 pixels are ignored as noise.
                        if (count < 25) continue;
                        // With at least four closed outline pixels, the centre is their average;
                        // otherwise it is the average of the whole region.
                        Vector2 center = filledCount >= 4
                            ? new Vector2(filledX / filledCount, filledY / filledCount)
                            : new Vector2(sumX / count, sumY / count);
                        // The centre is measured from the pivot in world units, and the radius is
                        // that of a circle with the same area; 100 pixels give about 5.64 pixels
                        // divided by ppu.
                        Vector3 spot = new Vector3((center.x - origin.x) / ppu, (center.y - origin.y) / ppu, Mathf.Sqrt(count / 3.1415927f) / ppu);
                        result.Add(spot);
                        if (filledCount >= 4) outlined.Add(spot);
                    }
                    // If any region has closed outline pixels, only those regions are kept.
                    if (outlined.Count > 0) result = outlined;
                    // Sorted by radius, largest first, cut to two, then sorted from left to right.
                    result.Sort((a, b) => b.z.CompareTo(a.z));
                    if (result.Count > 2) result.RemoveRange(2, result.Count - 2);
                    result.Sort((a, b) => a.x.CompareTo(b.x));
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Goz yerleri bulunamadi: " + e.Message); }
            // An empty list is cached when nothing is found or an error occurs; only a null sprite
            // returns null.
            eyeSpots[s] = result;
            return result;
        }

        /// <summary>
        /// Walks from the pixel in one direction, passing only through dark pixels, and is true
        /// only if it reaches white within reach steps. The image edge, a transparent pixel or an
        /// other-kind pixel ends the walk as false.
        /// </summary>
        static bool Hits(byte[] kind, int w, int h, int x, int y, int dx, int dy, int reach)
        {
            for (int k = 1; k <= reach; k++)
            {
                int x2 = x + dx * k, y2 = y + dy * k;
                if (x2 < 0 || y2 < 0 || x2 >= w || y2 >= h) return false;
                byte kind2 = kind[y2 * w + x2];
                if (kind2 == 1) return true;
                if (kind2 != 2) return false;
            }
            return false;
        }

        /// <summary>Nearest edge of this run's mask, capped (caller only asks for a shallow ramp).</summary>
        static int EdgeDistance(bool[] eye, int w, int h, int x, int y, int max)
        {
            // Returns the first ring distance k at which any of the four axis neighbours is
            // outside the mask or the image; for example, a mask pixel whose left neighbour is
            // outside gives 1.
            for (int k = 1; k <= max; k++)
                if (x - k < 0 || !eye[y * w + x - k] || x + k >= w || !eye[y * w + x + k] ||
                    y - k < 0 || !eye[(y - k) * w + x] || y + k >= h || !eye[(y + k) * w + x]) return k;
            return max;
        }
    }
}
