// Stand-in for the Unity engine: ImageConversion.LoadImage, a small PNG decoder (8-bit, non-interlaced, grey/RGB with or without alpha).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>Decodes a PNG into tex (resized to the image); false, with tex unchanged, for anything it cannot read.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null) return false;
            try
            {
                Color32[] px = DecodePng(data, out int w, out int h);
                if (px == null) return false;
                tex.Replace(w, h, px);
                return true;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                return false;
            }
        }

        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        static Color32[] DecodePng(byte[] data, out int w, out int h)
        {
            w = h = 0;
            // Unity's LoadImage also reads JPG files and PNGs that are paletted, 16-bit, below 8
            // bits or interlaced. This stub returns false for all of these.
            if (data == null || data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return null;
            int colorType = -1;
            var idat = new MemoryStream();
            for (int pos = 8; pos + 8 <= data.Length;)
            {
                int len = BigEndian(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (len < 0 || body + len > data.Length) return null;
                if (type == "IHDR")
                {
                    w = BigEndian(data, body);
                    h = BigEndian(data, body + 4);
                    colorType = data[body + 9];
                    // Bit depth 8, compression 0, filter 0, no interlace.
                    if (data[body + 8] != 8 || data[body + 10] != 0 || data[body + 11] != 0 || data[body + 12] != 0) return null;
                }
                else if (type == "IDAT") idat.Write(data, body, len);
                else if (type == "IEND") break;
                pos = body + len + 4;
            }
            int bpp = colorType == 0 ? 1 : colorType == 4 ? 2 : colorType == 2 ? 3 : colorType == 6 ? 4 : 0;
            if (bpp == 0 || w <= 0 || h <= 0 || (long)w * h > 1 << 26) return null;

            int stride = w * bpp;
            byte[] raw = new byte[(stride + 1) * h];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
                z.ReadExactly(raw, 0, raw.Length);

            byte[] prev = new byte[stride], cur = new byte[stride];
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    switch (filter)
                    {
                        case 0: break;
                        case 1: cur[i] += (byte)a; break;
                        case 2: cur[i] += (byte)b; break;
                        case 3: cur[i] += (byte)((a + b) / 2); break;
                        case 4: cur[i] += (byte)Paeth(a, b, c); break;
                        default: return null;
                    }
                }
                // PNG rows run top-down; texture rows run from the bottom.
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    int o = x * bpp;
                    px[row + x] = bpp switch
                    {
                        1 => new Color32(cur[o], cur[o], cur[o], 255),
                        2 => new Color32(cur[o], cur[o], cur[o], cur[o + 1]),
                        3 => new Color32(cur[o], cur[o + 1], cur[o + 2], 255),
                        _ => new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]),
                    };
                }
                (prev, cur) = (cur, prev);
            }
            return px;
        }

        static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
