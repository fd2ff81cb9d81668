/*
 * Writes an image given as packed ARGB pixels to a PNG file as 8-bit RGB, discarding the alpha
 * byte. Save emits the signature, an IHDR header, a single IDAT chunk holding zlib-wrapped deflate
 * data, and an empty IEND. Every chunk goes through Chunk, which frames it with a big-endian
 * length and a CRC-32 from Crc. Adler supplies the checksum that ends the zlib stream.
 */
using System.IO;
using System.Linq;
using System.Text;
namespace SchemeEditor.Sim.Emu
{
    /// <summary>Минимальный запис PNG (RGB, 8 бит на канал, zlib/deflate)
    /// из массива пикселей ARGB.</summary>
    public static class PngWriter
    {
        /// <summary>
        /// argb must hold at least w*h pixels in row-major order. The file at path is created or
        /// overwritten.
        /// </summary>
        public static void Save(string path, uint[] argb, int w, int h)
        {
            using (var fs = File.Create(path))
            {
                fs.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                var ihdr = new byte[13];
                // Bytes 10 to 12 (compression, filter method and interlace) stay zero, meaning the
                // single method PNG defines and no interlacing.
                Be(ihdr, 0, (uint)w); Be(ihdr, 4, (uint)h);
                ihdr[8] = 8; ihdr[9] = 2; // RGB
                Chunk(fs, "IHDR", ihdr);
                // Each row is one filter-type byte followed by three bytes per pixel. For w = 4
                // and h = 2 that is 2 × 13 = 26 bytes.
                var raw = new byte[h * (w * 3 + 1)];
                int rp = 0;
                for (int y = 0; y < h; y++)
                {
                    raw[rp++] = 0; // filter None
                    for (int x = 0; x < w; x++)
                    {
                        uint p = argb[y * w + x];
                        // Shifts of 16, 8 and 0 take the red, green and blue bytes of a 0xAARRGGBB
                        // pixel, and the top byte is dropped.
                        raw[rp++] = (byte)(p >> 16);
                        raw[rp++] = (byte)(p >> 8);
                        raw[rp++] = (byte)(p);
                    }
                }
                using (var ms = new MemoryStream())
                {
                    // DeflateStream writes raw deflate with no zlib header or trailer, so both are
                    // added by hand around it.
                    ms.WriteByte(0x78); ms.WriteByte(0x9C);
                    // leaveOpen is true, so disposing the DeflateStream flushes all compressed
                    // data into ms without closing it before the trailer is written.
                    using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
                    {
                        ds.Write(raw, 0, raw.Length);
                    }
                    // The zlib trailer is the big-endian Adler-32 of the uncompressed bytes, not
                    // of the compressed output.
                    var tail = new byte[4]; Be(tail, 0, Adler(raw));
                    ms.Write(tail, 0, 4);
                    Chunk(fs, "IDAT", ms.ToArray());
                }
                Chunk(fs, "IEND", new byte[0]);
            }
        }

        /// <summary>
        /// Frames data as length, four-byte type, data and CRC. The CRC covers type and data but
        /// not the length.
        /// </summary>
        private static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4]; Be(len, 0, (uint)data.Length); s.Write(len, 0, 4);
            var t = System.Text.Encoding.ASCII.GetBytes(type); s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            // The CRC register starts at all ones and is inverted at the end. Chaining the type
            // pass into the data pass gives the same result as one pass over both.
            uint crc = Crc(t, 0xFFFFFFFF); crc = Crc(data, crc) ^ 0xFFFFFFFF;
            var cb = new byte[4]; Be(cb, 0, crc); s.Write(cb, 0, 4);
        }
        /// <summary>
        /// Big-endian store: v = 0x01020304 puts bytes 01, 02, 03 and 04 at b[o] through b[o+3].
        /// </summary>
        private static void Be(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        private static uint[] _table;
        private static uint Crc(byte[] data, uint crc)
        {
            // The 256-entry table is built on first use and assigned to _table only once it is
            // complete.
            if (_table == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                _table = table;
            }
            // Table-driven CRC-32 step that handles one byte per lookup.
            foreach (var b in data) crc = _table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        private static uint Adler(byte[] data)
        {
            uint a = 1, b = 0;
            // Adler-32: a is 1 plus the byte sum and b is the sum of the running a values, both
            // modulo 65521. Reducing on every byte keeps both far below uint overflow.
            foreach (var x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            return (b << 16) | a;
        }
    }
}
