/*
 * Reads the start of a text file, guesses its encoding and counts its lines, and estimates a PDF's
 * page count from raw bytes. ReadHead supplies the bytes and the truncation flag that Sniff needs,
 * and Sniff's encoding then feeds CountLines.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace VelteRix.Prototype.Services.Files;

/// <summary>文本预览的读头、猜编码、数行，以及 PDF 页数的粗估。</summary>
internal static class PreviewText
{
    /// <summary>文本预览摸这么多字节。</summary>
    public const int MaxBytes = 5 << 20;

    /// <summary>
    /// Filled on the first Gb access and returned as is afterwards.
    /// </summary>
    private static Encoding? _gb;

    /// <summary>GB18030；取不到就退 GB2312，再不行 Latin1。</summary>
    public static Encoding Gb
    {
        get
        {
            if (_gb != null) return _gb;
            // Registering the code-pages provider makes code-page encodings available; a failure
            // here is ignored, and the fallbacks below cover it.
            try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }
            catch { }
            try { _gb = Encoding.GetEncoding(54936); }
            catch
            {
                try { _gb = Encoding.GetEncoding("GB2312"); }
                catch { _gb = Encoding.Latin1; }
            }
            return _gb;
        }
    }

    /// <summary>从文件开头摸 max 字节——截断标志一并出来。</summary>
    public static byte[] ReadHead(string path, int max, out bool truncated)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                      FileShare.ReadWrite | FileShare.Delete);
        long len = fs.Length;
        truncated = len > max;
        int n = (int)Math.Min(len, max);
        var b = new byte[n];
        int off = 0;
        // Read may return fewer bytes than requested, so this loops until n bytes or end of
        // stream; if the file shrank meanwhile, the array is trimmed to what was read.
        while (off < n)
        {
            int r = fs.Read(b, off, n - off);
            if (r <= 0) break;
            off += r;
        }
        if (off < n) Array.Resize(ref b, off);
        return b;
    }

    /// <summary>猜编码：BOM → UTF-8（尾部截断时容许最多 3 个坏字节）→ GBK/GB18030。</summary>
    public static (Encoding Enc, string Name) Sniff(byte[] b, bool truncated)
    {
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            return (new UTF8Encoding(true), "UTF-8（带 BOM）");
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
            return (Encoding.Unicode, "UTF-16 LE");
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
            return (Encoding.BigEndianUnicode, "UTF-16 BE");

        // 没 BOM：先按严格 UTF-8 解码，遇坏序列就抛；都不成再当 GBK
        var utf8 = new UTF8Encoding(false, true);
        // A cut head may split a multi-byte UTF-8 character, so up to 3 trailing bytes are dropped
        // and decoding is retried; a head ending in the first two bytes of a three-byte character
        // still counts as UTF-8.
        for (int tail = 0; tail <= (truncated ? 3 : 0); tail++)
        {
            try { utf8.GetString(b, 0, b.Length - tail); return (new UTF8Encoding(false), "UTF-8"); }
            catch { /* 坏字节 */ }
        }
        return (Gb, "GBK / GB18030");
    }

    /// <summary>数换行符得出行数。</summary>
    public static int CountLines(Encoding enc, byte[] b)
    {
        if (b.Length == 0) return 0;
        string s = enc.GetString(b);
        int n = 0;
        foreach (char ch in s) if (ch == '\n') n++;
        // "a\nb" gives 2, and "a\n" gives 1.
        if (s.Length > 0 && s[^1] != '\n') n++;   // 末尾没换行的那一行照样是一行
        return n;
    }

    /// <summary>大致页数：在头尾各 2.5 MB 里找 /Type /Pages 节点的 /Count，取最大值。</summary>
    public static int PdfPages(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete);
            long len = fs.Length;
            byte[] head;
            // Files up to 5 MB are read whole; larger ones get their first and last 2.5 MB joined
            // in one buffer.
            if (len <= 5 << 20) { head = new byte[len]; fs.ReadExactly(head, 0, (int)len); }
            else
            {
                int w = (5 << 20) / 2;
                head = new byte[w * 2];
                fs.ReadExactly(head, 0, w);
                fs.Seek(len - w, SeekOrigin.Begin);
                fs.ReadExactly(head, w, w);
            }
            // Latin1 maps each byte to one char, so the regex sees the raw bytes at the same
            // positions.
            string s = Encoding.Latin1.GetString(head);
            int best = 0;
            // /Type /Pages and /Count may appear in either order, within 400 characters that do
            // not cross a '>'; the largest count found is kept.
            foreach (Match m in Regex.Matches(s, @"/Type\s*/Pages\b[^>]{0,400}?/Count\s+(\d+)|/Count\s+(\d+)[^>]{0,400}?/Type\s*/Pages\b"))
            {
                if (int.TryParse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, out int v) && v > best)
                    best = v;
            }
            // Returns 0 when nothing matches or reading fails.
            return best;
        }
        catch { return 0; }
    }
}
