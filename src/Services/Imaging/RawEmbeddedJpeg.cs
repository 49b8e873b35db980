/*
 * Pulls the embedded JPEG preview out of a camera RAW file without decoding the sensor data. For
 * RAF files, Extract takes one candidate from fixed big-endian header fields. Everything else goes
 * through WalkTiff, which walks the IFD chain and its sub-IFDs collecting (offset, length)
 * candidates. Pick returns the largest candidate that is a lossy JPEG. Orientation comes from IFD0
 * when valid, otherwise from the preview's own EXIF. All reads go through Read, which clamps at
 * the stream end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VelteRix.Prototype.Services.Imaging;

/// <summary>
/// 相机 RAW 里内嵌的 JPEG 预览。TIFF 家族（CR2/NEF/ARW/DNG/PEF/SRW/3FR/IIQ，ORF、RW2 的变体头）沿 IFD 链与
/// SubIFD 找 JPEGInterchangeFormat、以 JPEG 压缩的条带、RW2 的 JpgFromRaw；富士 RAF 看文件头里的偏移。
/// 候选里取最大的一张有损 JPEG（无损 JPEG 是 RAW 数据本身，跳过）。朝向取 IFD0 的 Orientation，
/// 没有则取预览自己 EXIF 里的。找不到返回 null，不抛异常。
/// </summary>
internal static class RawEmbeddedJpeg
{
    /// <summary>
    /// MaxIfds caps how many distinct IFDs are visited. HeadProbe caps how much of each candidate
    /// is read just to check its JPEG headers.
    /// </summary>
    private const int MaxIfds = 64;
    private const int HeadProbe = 256 * 1024;

    public static byte[]? Extract(string path, out int orientation)
    {
        orientation = 1;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var head = Read(fs, 0, 16);
            if (head.Length < 16) return null;
            byte[]? jpg;
            int ori = 0;
            // RAF files skip the TIFF walk, so ori stays 0 and the orientation always comes from
            // the preview's EXIF.
            if (Encoding.ASCII.GetString(head, 0, 15) == "FUJIFILMCCD-RAW")
            {
                // RAF：大端，84 处是预览 JPEG 偏移，88 处是长度
                var p = Read(fs, 84, 8);
                if (p.Length < 8) return null;
                jpg = Pick(fs, new List<(long, long)> { (U32(p, 0, false), U32(p, 4, false)) });
            }
            else
            {
                var cands = new List<(long Off, long Len)>();
                ori = WalkTiff(fs, 0, cands);
                if (ori < 0) return null;
                jpg = Pick(fs, cands);
            }
            if (jpg == null) return null;
            // IFD0's orientation is kept when it is 1–8. Otherwise the JPEG's EXIF is read, and
            // anything still outside 1–8 is reported as 1.
            if (ori < 1 || ori > 8) ori = ExifOrientation(jpg);
            orientation = ori is >= 1 and <= 8 ? ori : 1;
            return jpg;
        }
        catch { return null; }
    }

    /// <summary>
    /// 从 baseOff 处的 TIFF 头开始走所有 IFD，收集 JPEG 候选；返回 IFD0 的 Orientation（0 = 没有），
    /// 不是 TIFF 头返回 -1。
    /// </summary>
    private static int WalkTiff(Stream s, long baseOff, List<(long Off, long Len)> cands)
    {
        var h = Read(s, baseOff, 8);
        if (h.Length < 8) return -1;
        bool le;
        if (h[0] == 'I' && h[1] == 'I') le = true;
        else if (h[0] == 'M' && h[1] == 'M') le = false;
        else return -1;
        // 42 = TIFF；0x55 = 松下 RW2；"RO"/"RS" = 奥林巴斯 ORF
        int magic = U16(h, 2, le);
        if (magic != 42 && magic != 0x55 && magic != 0x4F52 && magic != 0x5352) return -1;

        int orientation = 0;
        var queue = new Queue<long>();
        // IFD offsets are relative to baseOff. The seen set stops chains that point back at an
        // earlier IFD, and MaxIfds bounds the total visited.
        var seen = new HashSet<long>();
        queue.Enqueue(U32(h, 4, le));
        bool first = true;
        while (queue.Count > 0 && seen.Count < MaxIfds)
        {
            long ifd = queue.Dequeue();
            if (ifd <= 0 || ifd + 2 > s.Length - baseOff || !seen.Add(ifd)) continue;
            var cnt = Read(s, baseOff + ifd, 2);
            if (cnt.Length < 2) continue;
            int n = U16(cnt, 0, le);
            // An entry count of 0 or above 1000 is treated as garbage rather than as an IFD.
            if (n == 0 || n > 1000) continue;
            // Each entry is 12 bytes (tag, type, count, value), and the 4 bytes after the entries
            // hold the next IFD offset. For example, n = 10 reads 124 bytes.
            var e = Read(s, baseOff + ifd + 2, n * 12 + 4);
            if (e.Length < n * 12) continue;
            long jOff = 0, jLen = 0, stripOff = 0, stripLen = 0;
            int compression = 0;
            for (int i = 0; i < n; i++)
            {
                int p = i * 12;
                int tag = U16(e, p, le), type = U16(e, p + 2, le);
                long count = U32(e, p + 4, le);
                // Type 3 is SHORT. A single SHORT sits in the first two bytes of the value field,
                // so only those are read; every other case is read as a 32-bit value or offset.
                long val = type == 3 && count == 1 ? U16(e, p + 8, le) : U32(e, p + 8, le);
                switch (tag)
                {
                    case 0x0103: compression = (int)val; break;
                    // Strip offset and length are taken only for single-strip images, so that one
                    // strip can be read as one contiguous JPEG.
                    case 0x0111: if (count == 1) stripOff = val; break;
                    case 0x0117: if (count == 1) stripLen = val; break;
                    case 0x0112: if (first) orientation = (int)val; break;
                    case 0x0201: jOff = val; break;
                    case 0x0202: jLen = val; break;
                    case 0x002E: if (magic == 0x55) cands.Add((baseOff + val, count)); break; // RW2 JpgFromRaw
                    case 0x014A: // SubIFDs：一个时值就在项里，多个时是偏移表
                        if (count == 1) queue.Enqueue(val);
                        else if (count > 1 && count < 32)
                        {
                            var t = Read(s, baseOff + val, (int)count * 4);
                            for (int k = 0; k + 4 <= t.Length; k += 4) queue.Enqueue(U32(t, k, le));
                        }
                        break;
                }
            }
            if (jOff > 0 && jLen > 0) cands.Add((baseOff + jOff, jLen));
            // 6 = 旧式 JPEG，7 = JPEG；整条带就是一张图
            if ((compression == 6 || compression == 7) && stripOff > 0 && stripLen > 0) cands.Add((baseOff + stripOff, stripLen));
            // The next-IFD pointer is queued only when its 4 bytes were actually read. Sub-IFDs
            // and next IFDs share one queue, so the traversal is breadth-first.
            if (e.Length >= n * 12 + 4) queue.Enqueue(U32(e, n * 12, le));
            first = false;
        }
        return orientation;
    }

    /// <summary>候选按长度从大到小，第一张以 SOI 开头、SOF 不是无损的就是预览。</summary>
    private static byte[]? Pick(Stream s, List<(long Off, long Len)> cands)
    {
        // Candidates are sorted largest first, so the full-size preview beats thumbnails; with
        // candidates of 1.2 MB and 8 KB, the 1.2 MB one is tried first.
        cands.Sort((a, b) => b.Len.CompareTo(a.Len));
        foreach (var (off, len) in cands)
        {
            // Candidates that point outside the file, are shorter than 4 bytes, or are too large
            // for a byte array are skipped.
            if (off <= 0 || len < 4 || len > int.MaxValue || off + len > s.Length) continue;
            var head = Read(s, off, (int)Math.Min(len, HeadProbe));
            if (!IsLossyJpeg(head)) continue;
            var all = Read(s, off, (int)len);
            if (all.Length == len) return all;
        }
        return null;
    }

    /// <summary>只走段头：找到第一个 SOF；C3/C7/CB/CF 是无损 JPEG。</summary>
    private static bool IsLossyJpeg(byte[] d)
    {
        if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
        int p = 2;
        while (p + 4 <= d.Length)
        {
            if (d[p] != 0xFF) return false;
            int m = d[p + 1];
            if (m == 0xFF) { p++; continue; }
            // The C0–CF range holds the frame headers, except C4, C8 and CC, which are other
            // markers.
            if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                return m != 0xC3 && m != 0xC7 && m != 0xCB && m != 0xCF;
            if (m == 0xDA || m == 0xD9) return false;
            // The segment length is big-endian and includes its own two bytes, so the next marker
            // sits at p + 2 + length.
            p += 2 + ((d[p + 2] << 8) | d[p + 3]);
        }
        return false;
    }

    /// <summary>预览 JPEG 自带的 APP1 Exif 里的朝向；没有返回 1。</summary>
    private static int ExifOrientation(byte[] jpg)
    {
        int p = 2;
        while (p + 4 <= jpg.Length && jpg[p] == 0xFF)
        {
            int m = jpg[p + 1], len = (jpg[p + 2] << 8) | jpg[p + 3];
            if (m == 0xDA || m == 0xD9) break;
            if (m == 0xE1 && len > 8 && p + 2 + len <= jpg.Length && Encoding.ASCII.GetString(jpg, p + 4, 4) == "Exif")
            {
                // The length field counts its own 2 bytes, and "Exif\0\0" takes 6 more. So the
                // TIFF block starts at p + 10 and is len - 8 bytes long.
                using var ms = new MemoryStream(jpg, p + 10, len - 8, false);
                int o = WalkTiff(ms, 0, new List<(long, long)>());
                return o is >= 1 and <= 8 ? o : 1;
            }
            p += 2 + len;
        }
        return 1;
    }

    private static byte[] Read(Stream s, long off, int len)
    {
        if (off < 0 || off >= s.Length || len <= 0) return Array.Empty<byte>();
        len = (int)Math.Min(len, s.Length - off);
        var buf = new byte[len];
        s.Position = off;
        int got = 0;
        while (got < len)
        {
            int r = s.Read(buf, got, len - got);
            if (r <= 0) break;
            got += r;
        }
        if (got != len) Array.Resize(ref buf, got);
        return buf;
    }

    /// <summary>
    /// Byte order follows the TIFF header: bytes 2A 00 read as 42 little-endian but as 10752
    /// big-endian.
    /// </summary>
    private static int U16(byte[] b, int p, bool le) =>
        le ? b[p] | (b[p + 1] << 8) : (b[p] << 8) | b[p + 1];

    /// <summary>
    /// The cast through uint makes a set top bit give a large positive offset rather than a
    /// negative one.
    /// </summary>
    private static long U32(byte[] b, int p, bool le) =>
        le ? (uint)(b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24))
           : (uint)((b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3]);
}
