/*
 * Reports an image's or video's pixel size without a full decode. Probe checks a per-path cache
 * keyed on write time and length, then runs ProbeCore on the thread pool, which picks a path by
 * extension. MP4-family files go through a box walk to the largest track header, and the other
 * listed video extensions give null. RAW files use their embedded JPEG, and everything else asks
 * the WIC decoder first, then falls back to parsing the file head. Helpers return null on failure
 * and may leave a message in the shared LastError, which Probe fills with a default if nothing set
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ImgHeader = VelteRix.Prototype.UI.Files.Preview.Look.ImageHeaderReader;
namespace VelteRix.Prototype.Services.Imaging;
internal static class ImageSizeProbe
{
    /// <summary>
    /// Upper bound on what ReadHead reads (256 KiB); a JPEG whose SOF marker lies beyond it cannot
    /// be measured from the head.
    /// </summary>
    private const int HeadBytes = 256 * 1024;
    /// <summary>
    /// Largest moov payload ProbeMp4 will buffer (64 MiB); a bigger one makes the probe return
    /// null.
    /// </summary>
    private const long MaxMoov = 64L << 20;

    /// <summary>
    /// Orientation is the EXIF value (1 to 8), or 1 when the size already accounts for rotation;
    /// Source names the path that produced the size; Ms is filled in by Probe.
    /// </summary>
    internal sealed record Result(Size Size, int Orientation, string Source, double Ms);

    private static readonly ConcurrentDictionary<string, (long Key, Result Value)> _cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Message for the most recent failure, written by several helpers and cleared by Probe on
    /// success.
    /// </summary>
    internal static string LastError = "";

    public static Result? Probe(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return null;
            // Fingerprint of the file's current state: a rewrite that changes its time or length
            // gives a new key and forces a fresh probe. For example, ticks 1000 and length 24 give
            // 1008.
            var key = fi.LastWriteTimeUtc.Ticks ^ fi.Length;
            // A hit returns a copy with Source marked as cached and Ms zeroed, leaving the stored
            // record unchanged.
            if (_cache.TryGetValue(path, out var c) && c.Key == key)
                return c.Value with { Source = c.Value.Source + "（缓存）", Ms = 0 };

            // Timing starts before the thread-pool hop, so Ms includes queueing as well as the
            // probe itself.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // 所有解码都丢到线程池：探测可能触发 WIC 托底，不能在 UI 线程同步等
            var r = Task.Run(() => ProbeCore(path)).GetAwaiter().GetResult();
            if (r is null)
            {
                if (LastError.Length == 0) LastError = "头部与 WIC 都读不出";
                return null;
            }
            LastError = "";
            r = r with { Ms = sw.Elapsed.TotalMilliseconds };
            // Only successes are stored, so a file that failed is probed again on every call.
            _cache[path] = (key, r);
            return r;
        }
        catch (Exception ex)
        {
            // ProbeWic catches its own errors, but I/O errors from ReadHead or ProbeMp4 end up
            // here as null with the type and message recorded.
            LastError = $"Probe 异常 {ex.GetType().Name}: {ex.Message}";
            return null;
        }
    }

    private static readonly HashSet<string> Mp4Exts = new(StringComparer.OrdinalIgnoreCase)
    { ".mp4", ".m4v", ".mov" };
    private static readonly HashSet<string> OtherVideoExts = new(StringComparer.OrdinalIgnoreCase)
    { ".webm", ".mkv", ".avi", ".flv", ".wmv" };

    private static Result? ProbeCore(string path)
    {
        var ext = Path.GetExtension(path);
        if (Mp4Exts.Contains(ext)) return ProbeMp4(path);
        // These containers have no size parser here, so they give null without trying WIC.
        if (OtherVideoExts.Contains(ext)) return null;
        return PreviewFormats.IsRaw(path) ? ProbeRaw(path) : ProbeImage(path);
    }

    private static Result? ProbeImage(string path)
    {
        // 系统解码器优先（含 EXIF 朝向），读不出再看文件头
        var w = ProbeWic(path);
        if (w is not null) return w;
        // If WIC failed, read at most HeadBytes; when the data starts with a JPEG start-of-image
        // marker, take the SOF size with EXIF orientation applied.
        var head = ReadHead(path);
        if (head.Length >= 4 && head[0] == 0xFF && head[1] == 0xD8 &&
            JpegSize(head, out var jw, out var jh, out var jo)) return Oriented(jw, jh, jo, "JPEG 文件头");
        // This last resort carries no orientation, so 1 is reported.
        var fb = ImgHeader.TryGetDimensions(path);
        if (fb is null) LastError = $"文件头也读不出（{Path.GetExtension(path)}）";
        return fb is { } ? new Result(fb.Value, 1, "文件头", 0) : null;
    }

    // 先找内嵌 JPEG 取尺寸；找不到再问 WIC。
    private static Result? ProbeRaw(string path)
    {
        // The out value from Extract is used as the orientation, so a portrait preview comes back
        // with width and height swapped.
        var jpg = RawEmbeddedJpeg.Extract(path, out var kind);
        if (jpg is not null && JpegSize(jpg, out var jw, out var jh, out _))
            return Oriented(jw, jh, kind, "RAW 内嵌预览");

        var w = ProbeWic(path);
        return w is null ? null : w with { Source = "WIC（RAW）" };
    }

    /// <summary>
    /// Blocks on each WinRT async step and reports orientation 1, because the oriented dimensions
    /// are used. Any exception, such as an unsupported format, is recorded in LastError and gives
    /// null.
    /// </summary>
    private static Result? ProbeWic(string path)
    {
        try
        {
            var file = global::Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(path))
                .AsTask().GetAwaiter().GetResult();
            using var stream = file.OpenReadAsync().AsTask().GetAwaiter().GetResult();
            // BitmapDecoder 的 OrientedPixelWidth/Height 已按 EXIF 朝向翻转。
            var decoder = global::Windows.Graphics.Imaging.BitmapDecoder
                .CreateAsync(stream).AsTask().GetAwaiter().GetResult();
            int w = (int)decoder.OrientedPixelWidth, h = (int)decoder.OrientedPixelHeight;
            return w > 0 && h > 0 ? new Result(new Size(w, h), 1, "WIC 头部", 0) : null;
        }
        catch (Exception ex) { LastError = $"WIC {ex.GetType().Name}: {ex.Message}"; return null; }
    }

    /// <summary>
    /// EXIF orientations 5 to 8 include a 90-degree turn, so width and height swap: a 4000×3000
    /// frame with orientation 6 is reported as 3000×4000.
    /// </summary>
    private static Result? Oriented(int w, int h, int ori, string source) =>
        new(ori is >= 5 and <= 8 ? new Size(h, w) : new Size(w, h), ori, source, 0);

    private static byte[] ReadHead(string path)
    {
        // Sharing read, write and delete lets the probe open a file that another process still
        // holds open for writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 65536);
        int n = (int)Math.Min(fs.Length, HeadBytes);
        var buf = new byte[n];
        int r = ReadFull(fs, buf, 0, n);
        // If the file shrank between the length check and the read, the buffer is cut to the bytes
        // actually read.
        if (r != n) Array.Resize(ref buf, r);
        return buf;
    }

    // ---- JPEG SOF + EXIF 朝向：只遍历段头，绝不触 SOS 后的整包熵数据 ----
    internal static bool JpegSize(byte[] d, out int w, out int h, out int orientation)
    {
        // Jumps from segment to segment by their length fields. It stops at a size-bearing SOF,
        // start-of-scan, end-of-image or the end of the buffer; orientation keeps the last EXIF
        // value seen before the SOF, or 1.
        w = h = 0; orientation = 1;
        if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
        int p = 2;
        while (p + 4 <= d.Length)
        {
            if (d[p] != 0xFF) { p++; continue; }
            int marker = d[p + 1];
            if (marker == 0xFF) { p++; continue; }            // 填充
            // Start-of-image, TEM and restart markers have no length field, so only their two
            // marker bytes are skipped.
            if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { p += 2; continue; }
            if (marker == 0xD9 || marker == 0xDA) break;      // EOI / SOS：像素块开始
            // The big-endian length counts itself but not the marker, so the next segment starts
            // at p + 2 + len.
            int len = (d[p + 2] << 8) | d[p + 3];
            if (len < 2) break;
            int body = p + 4;
            // The end is clamped so a segment cut off by HeadBytes never lets the EXIF reader run
            // past the buffer.
            int segEnd = Math.Min(d.Length, p + 2 + len);

            if (marker == 0xE1 &&                              // EXIF APP1
                body + 6 <= segEnd && d[body] == 0x45 && d[body + 1] == 0x78 && d[body + 2] == 0x69 && d[body + 3] == 0x66)
                orientation = ReadTiffOrientation(d, body + 6, segEnd);

            // Every C0–CF marker except DHT (C4), JPG (C8) and DAC (CC) starts a frame; its body
            // is one precision byte followed by big-endian height, then width.
            if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
            {
                if (body + 5 > d.Length) return false;
                h = (d[body + 1] << 8) | d[body + 2];
                w = (d[body + 3] << 8) | d[body + 4];
                return w > 0 && h > 0;
            }
            p += 2 + len;
        }
        return false;
    }

    /// <summary>
    /// Reads the first IFD of the TIFF block d[t..end) and returns the Orientation tag (274) when
    /// it is in 1..8. Every other case, including an index exception caught below, gives 1.
    /// </summary>
    private static int ReadTiffOrientation(byte[] d, int t, int end)
    {
        try
        {
            if (t + 8 > end) return 1;
            bool le = d[t] == 0x49 && d[t + 1] == 0x49;
            int U16(int q) => le ? d[q] | (d[q + 1] << 8) : (d[q] << 8) | d[q + 1];
            int U32(int q) => le ? d[q] | (d[q + 1] << 8) | (d[q + 2] << 16) | (d[q + 3] << 24)
                                 : (d[q] << 24) | (d[q + 1] << 16) | (d[q + 2] << 8) | d[q + 3];
            // The IFD offset is relative to the TIFF header; an offset whose top bit is set reads
            // as a negative int and fails the ifd < t check.
            int ifd = t + U32(t + 4);
            if (ifd < t || ifd + 2 > end) return 1;
            int n = U16(ifd);
            for (int i = 0; i < n; i++)
            {
                // Each entry is 12 bytes: tag, type, count, then a value field whose first two
                // bytes hold a SHORT value, hence e + 8.
                int e = ifd + 2 + i * 12;
                if (e + 12 > end) break;
                if (U16(e) != 274) continue;
                int v = U16(e + 8);
                return v is >= 1 and <= 8 ? v : 1;
            }
        }
        catch { }
        return 1;
    }

    // ---- MP4/MOV：moov→trak→tkhd 宽高（单位 16.16 定点，取各轨最大）----
    private static Result? ProbeMp4(string path)
    {
        // Top-level boxes are reached by seeking, so only box headers and the moov payload are
        // read, wherever moov sits in the file.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 65536);
        long off = 0;
        var head = new byte[16];
        while (off + 8 <= fs.Length)
        {
            fs.Position = off;
            if (!ReadFull(fs, head, 0, 8).Equals(8)) break;
            long size = U32BE(head, 0);
            string type = Encoding.ASCII.GetString(head, 4, 4);
            long header = 8;
            // Size 1 means a 64-bit size follows the type, giving a 16-byte header; size 0 means
            // the box runs to the end of the file.
            if (size == 1)
            {
                if (ReadFull(fs, head, 8, 8) < 8) break;
                size = U32BE(head, 8) << 32 | U32BE(head, 12);
                header = 16;
            }
            else if (size == 0) size = fs.Length - off;

            // A size smaller than its own header would stall or reverse the walk, so it ends here.
            if (size < header) break;
            if (type == "moov")
            {
                long payload = size - header;
                if (payload <= 0 || payload > MaxMoov) return null;
                var moov = new byte[payload];
                fs.Position = off + header;
                if (ReadFull(fs, moov, 0, moov.Length) < moov.Length) return null;
                return FindVideoTrack(moov);
            }
            off += size;
        }
        return null;
    }

    /// <summary>
    /// Looks at each trak's direct children for tkhd and keeps the largest width × height, compared
    /// as long to avoid overflow. Tracks with a zero dimension, such as audio, are rejected by
    /// TkhdSize.
    /// </summary>
    private static Result? FindVideoTrack(byte[] moov)
    {
        var best = Size.Empty;
        foreach (var (type, s, e) in Boxes(moov, 0, moov.Length))
        {
            if (type != "trak") continue;
            foreach (var (t, ts, te) in Boxes(moov, s, e))
            {
                if (t != "tkhd") continue;
                if (TkhdSize(moov, ts, te, out var sz) &&
                    (long)sz.Width * sz.Height > (long)best.Width * best.Height) best = sz;
            }
        }
        return best.IsEmpty ? null : new Result(best, 1, "mp4 tkhd", 0);
    }

    /// <summary>
    /// s..e is the tkhd payload. In version 0 the width sits at byte 76; version 1 widens the
    /// creation time, modification time and duration to 64 bits, which adds 12 bytes and puts it at
    /// 88.
    /// </summary>
    private static bool TkhdSize(byte[] d, int s, int e, out Size sz)
    {
        sz = Size.Empty;
        if (s >= e) return false;
        byte v = d[s];
        int w = v == 1 ? 88 : 76;
        if (s + w + 8 > e) return false;
        // Width and height are 16.16 fixed point, and the shift keeps the integer part: 0x07800000
        // becomes 1920.
        long wf = U32BE(d, s + w) >> 16, hf = U32BE(d, s + w + 4) >> 16;
        if (wf <= 0 || hf <= 0) return false;
        sz = new Size((int)wf, (int)hf);
        return true;
    }

    /// <summary>
    /// Lists the direct child boxes of d[start..end) as (type, payload start, box end), using the
    /// same size-1 and size-0 rules as ProbeMp4; callers descend by passing a payload range back
    /// in.
    /// </summary>
    private static List<(string type, int start, int end)> Boxes(byte[] d, int start, int end)
    {
        var list = new List<(string, int, int)>();
        long p = start;
        while (p + 8 <= end)
        {
            int o = (int)p;
            long size = U32BE(d, o);
            string type = Encoding.ASCII.GetString(d, o + 4, 4);
            int header = 8;
            if (size == 1)
            {
                if (p + 16 > end) break;
                size = U32BE(d, o + 8) << 32 | U32BE(d, o + 12);
                header = 16;
            }
            else if (size == 0) size = end - p;
            // A box that overruns its parent ends the listing, so every returned range stays
            // inside the buffer.
            if (size < header || p + size > end) break;
            list.Add((type, o + header, (int)(p + size)));
            p += size;
        }
        return list;
    }

    private static long U32BE(byte[] d, int p) =>
        ((long)d[p] << 24) | ((long)d[p + 1] << 16) | ((long)d[p + 2] << 8) | d[p + 3];

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops until count bytes arrive or the
    /// stream reports its end; callers compare the returned total with count.
    /// </summary>
    private static int ReadFull(Stream s, byte[] buf, int off, int count)
    {
        int got = 0;
        while (got < count)
        {
            int n = s.Read(buf, off + got, count - got);
            if (n <= 0) break;
            got += n;
        }
        return got;
    }
}
