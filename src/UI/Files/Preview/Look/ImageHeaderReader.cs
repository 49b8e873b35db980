using System;
using System.Drawing;
using System.IO;

namespace VelteRix.Prototype.UI.Files.Preview.Look
{
    /// <summary>
    /// 只读文件头取图片宽高（PNG / GIF / BMP / JPEG / WebP / ICO），不解码像素。
    /// 读不出返回 null，调用方再走别的路子。
    /// </summary>
    internal static class ImageHeaderReader
    {
        private const int HeadBytes = 64 * 1024;

        public static Size? TryGetDimensions(string path)
        {
            try
            {
                byte[] b;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    b = new byte[(int)Math.Min(fs.Length, HeadBytes)];
                    int n = 0, r;
                    while (n < b.Length && (r = fs.Read(b, n, b.Length - n)) > 0) n += r;
                    if (n < b.Length) Array.Resize(ref b, n);
                }
                return Parse(b);
            }
            catch { return null; }
        }

        internal static Size? Parse(byte[] b)
        {
            if (b.Length < 10) return null;
            // PNG：签名 8 字节，IHDR 的宽高在 16 / 20（大端）
            if (b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G' && b.Length >= 24)
                return Ok(Be32(b, 16), Be32(b, 20));
            // GIF87a / GIF89a：逻辑屏幕宽高在 6 / 8（小端 16 位）
            if (b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
                return Ok(Le16(b, 6), Le16(b, 8));
            // BMP：BITMAPINFOHEADER 宽在 18、高在 22（高可以是负数 = 自上而下）
            if (b[0] == 'B' && b[1] == 'M' && b.Length >= 26)
                return Ok(Le32(b, 18), Math.Abs(Le32(b, 22)));
            // ICO：第一张图的宽高各 1 字节，0 表示 256
            if (b[0] == 0 && b[1] == 0 && b[2] == 1 && b[3] == 0 && b.Length >= 8)
                return Ok(b[6] == 0 ? 256 : b[6], b[7] == 0 ? 256 : b[7]);
            // WebP：RIFF....WEBP + VP8 / VP8L / VP8X
            if (b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b.Length >= 30
                && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P')
            {
                if (b[12] == 'V' && b[13] == 'P' && b[14] == '8' && b[15] == ' ')
                    return Ok(Le16(b, 26) & 0x3FFF, Le16(b, 28) & 0x3FFF);
                if (b[12] == 'V' && b[13] == 'P' && b[14] == '8' && b[15] == 'L')
                {
                    int bits = b[21] | b[22] << 8 | b[23] << 16 | b[24] << 24;
                    return Ok((bits & 0x3FFF) + 1, ((bits >> 14) & 0x3FFF) + 1);
                }
                if (b[12] == 'V' && b[13] == 'P' && b[14] == '8' && b[15] == 'X')
                    return Ok(1 + (b[24] | b[25] << 8 | b[26] << 16), 1 + (b[27] | b[28] << 8 | b[29] << 16));
                return null;
            }
            // JPEG：沿段头走到 SOF0..SOF15（跳过 DHT C4 / JPG C8 / DAC CC），高在 +5、宽在 +7
            if (b[0] == 0xFF && b[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < b.Length)
                {
                    if (b[i] != 0xFF) { i++; continue; }
                    byte m = b[i + 1];
                    if (m == 0xFF) { i++; continue; }
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                        return Ok(Be16(b, i + 7), Be16(b, i + 5));
                    // 没有长度的标记（RSTn / SOI / TEM）只占两字节
                    if (m == 0x01 || (m >= 0xD0 && m <= 0xD8)) { i += 2; continue; }
                    if (m == 0xD9 || m == 0xDA) return null;
                    i += 2 + Be16(b, i + 2);
                }
            }
            return null;
        }

        private static Size? Ok(int w, int h) => w > 0 && h > 0 ? new Size(w, h) : (Size?)null;
        private static int Be32(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
        private static int Be16(byte[] b, int i) => b[i] << 8 | b[i + 1];
        private static int Le32(byte[] b, int i) => b[i] | b[i + 1] << 8 | b[i + 2] << 16 | b[i + 3] << 24;
        private static int Le16(byte[] b, int i) => b[i] | b[i + 1] << 8;
    }
}
