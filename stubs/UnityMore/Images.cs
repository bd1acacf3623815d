// Stand-in for Unity's image conversion and screen capture (UnityEngine.ImageConversion, ScreenCapture): PNG files are
// read into textures, and a capture writes a PNG of the screen's size (blank: the stand-in draws nothing). Plain; not Unity's code.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Reads 8-bit, non-interlaced PNGs into Texture2D pixels by parsing their chunks, inflating
    /// the IDAT data and undoing the row filters. Screenshots are written as PNGs whose RGBA rows
    /// are all zero bytes, so a capture has the screen's size but is fully transparent black.
    /// </summary>
    public static class ImageConversion
    {
        /// <summary>Replaces the texture's size and pixels with a PNG's (8-bit, not interlaced); false for anything else.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Unity's LoadImage also reads JPG data, but here only PNGs decode. Anything else
            // returns false and leaves the texture as it was. markNonReadable is ignored, so the
            // pixels stay readable.
            try
            {
                var px = Png.Decode(data, out var w, out var h);
                tex.Resize(w, h);
                tex.m_pixels = px;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// Unity captures the rendered frame at the end of the frame. This writes the file at once,
        /// and its pixels never show what the screen holds.
        /// </summary>
        public static void CaptureScreenshot(string filename) =>
            File.WriteAllBytes(filename, Png.Encode(Screen.width, Screen.height));
    }

    internal static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Pixels bottom row first, as Unity keeps them.</summary>
        internal static Color32[] Decode(byte[] d, out int w, out int h)
        {
            if (d.Length < 8 || !d.AsSpan(0, 8).SequenceEqual(Signature)) throw new FormatException("not a PNG");
            int pos = 8, depth = 0, type = 0, interlace = 0;
            w = h = 0;
            byte[] palette = null, alpha = null;
            var idat = new MemoryStream();
            while (pos + 8 <= d.Length)
            {
                int len = BigEndian(d, pos), at = pos + 8;
                var chunk = Encoding.ASCII.GetString(d, pos + 4, 4);
                if (chunk == "IHDR") { w = BigEndian(d, at); h = BigEndian(d, at + 4); depth = d[at + 8]; type = d[at + 9]; interlace = d[at + 12]; }
                else if (chunk == "PLTE") palette = d.AsSpan(at, len).ToArray();
                else if (chunk == "tRNS") alpha = d.AsSpan(at, len).ToArray();
                else if (chunk == "IDAT") idat.Write(d, at, len);
                else if (chunk == "IEND") break;
                pos = at + len + 4;
            }
            if (depth != 8 || interlace != 0) throw new NotSupportedException("only 8-bit, non-interlaced PNGs are read");
            var ch = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new FormatException("bad colour type") };
            if (type == 3 && palette == null) throw new FormatException("no palette");
            int stride = w * ch;
            var raw = new byte[(stride + 1) * h];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.ReadExactly(raw);
            var px = new Color32[w * h];
            byte[] prev = new byte[stride], cur = new byte[stride];
            for (var y = 0; y < h; y++)
            {
                var filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (var i = 0; i < stride; i++)
                {
                    int a = i >= ch ? cur[i - ch] : 0, b = prev[i], c = i >= ch ? prev[i - ch] : 0;
                    cur[i] += (byte)(filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 });
                }
                for (var x = 0; x < w; x++)
                {
                    var o = x * ch;
                    px[(h - 1 - y) * w + x] = type switch
                    {
                        0 => new Color32(cur[o], cur[o], cur[o], 255),
                        2 => new Color32(cur[o], cur[o + 1], cur[o + 2], 255),
                        3 => new Color32(palette[cur[o] * 3], palette[cur[o] * 3 + 1], palette[cur[o] * 3 + 2], alpha != null && cur[o] < alpha.Length ? alpha[cur[o]] : (byte)255),
                        4 => new Color32(cur[o], cur[o], cur[o], cur[o + 1]),
                        _ => new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]),
                    };
                }
                (prev, cur) = (cur, prev);
            }
            return px;
        }

        /// <summary>A blank RGBA PNG of the size.</summary>
        internal static byte[] Encode(int w, int h)
        {
            var raw = new MemoryStream();
            var row = new byte[w * 4 + 1];
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
                for (var y = 0; y < h; y++)
                    z.Write(row);
            var o = new MemoryStream();
            o.Write(Signature);
            var header = new byte[13];
            WriteBigEndian(header, 0, w);
            WriteBigEndian(header, 4, h);
            header[8] = 8;
            header[9] = 6;
            Chunk(o, "IHDR", header);
            Chunk(o, "IDAT", raw.ToArray());
            Chunk(o, "IEND", Array.Empty<byte>());
            return o.ToArray();
        }

        static void Chunk(Stream o, string type, byte[] data)
        {
            var b = new byte[data.Length + 12];
            WriteBigEndian(b, 0, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
            data.CopyTo(b, 8);
            WriteBigEndian(b, b.Length - 4, (int)Crc32.Of(b, 4, data.Length + 4));
            o.Write(b);
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];

        static void WriteBigEndian(byte[] d, int at, int v)
        {
            d[at] = (byte)(v >> 24);
            d[at + 1] = (byte)(v >> 16);
            d[at + 2] = (byte)(v >> 8);
            d[at + 3] = (byte)v;
        }
    }

    /// <summary>CRC-32 (IEEE), for PNG chunks and animator name hashes.</summary>
    internal static class Crc32
    {
        static readonly uint[] Table = new uint[256];

        static Crc32()
        {
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                Table[n] = c;
            }
        }

        internal static uint Of(byte[] d, int at, int len)
        {
            var c = 0xFFFFFFFFu;
            for (var i = at; i < at + len; i++) c = Table[(c ^ d[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
    }
}
