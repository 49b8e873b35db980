/*
 * String conversions for clipboard text: case changes and trimming, newline cleanup by regex,
 * Base64 and URL coding over UTF-8, JSON reformatting and Markdown links. Simplified/Traditional
 * Chinese and half/full-width conversion go through the Win32 LCMapStringEx call with the zh-CN
 * locale. Only the mapping helper falls back to the input on failure. Invalid Base64 or JSON input
 * throws out of the other helpers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelteRix.Prototype.Pawste;

public static class TextTransforms
{
    private const uint LCMAP_SIMPLIFIED_CHINESE = 0x02000000;
    private const uint LCMAP_TRADITIONAL_CHINESE = 0x04000000;
    private const uint LCMAP_HALFWIDTH = 0x00400000;
    private const uint LCMAP_FULLWIDTH = 0x00800000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int LCMapStringEx(
        string lpLocaleName,
        uint dwMapFlags,
        string lpSrcStr,
        int cchSrc,
        StringBuilder? lpDestStr,
        int cchDest,
        IntPtr lpVersionInformation,
        IntPtr lpReserved,
        IntPtr sortHandle
    );

    public static string ToUpper(string s) => s.ToUpper();
    public static string ToLower(string s) => s.ToLower();
    /// <summary>
    /// Lowercases first because TextInfo.ToTitleCase leaves all-uppercase words unchanged.
    /// </summary>
    public static string ToTitleCase(string s) => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(s.ToLower());
    public static string Trim(string s) => s.Trim();

    public static string RemoveNewlines(string s)
    {
        var replaced = Regex.Replace(s, @"[\r\n]+", " ");
        // Only runs of plain spaces collapse; tabs are kept.
        return Regex.Replace(replaced, @"[ ]{2,}", " ").Trim();
    }

    public static string RemoveEmptyLines(string s)
    {
        // Splitting on \n and trimming \r handles both CRLF and LF input. Whitespace-only lines
        // are dropped, and the output is rejoined with Environment.NewLine.
        var lines = s.Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .Where(l => !string.IsNullOrWhiteSpace(l));
        return string.Join(Environment.NewLine, lines);
    }

    private static string MapString(string src, uint flags)
    {
        if (string.IsNullOrEmpty(src)) return "";
        // The first call passes no buffer and a size of 0 to get the required length in
        // characters. The second call fills a buffer of that size.
        int destSize = LCMapStringEx("zh-CN", flags, src, src.Length, null, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        // If either call fails, the input is returned unchanged instead of throwing.
        if (destSize <= 0) return src;
        var sb = new StringBuilder(destSize);
        int result = LCMapStringEx("zh-CN", flags, src, src.Length, sb, sb.Capacity, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (result <= 0) return src;
        return sb.ToString();
    }

    public static string SimplifiedToTraditional(string s) => MapString(s, LCMAP_TRADITIONAL_CHINESE);
    public static string TraditionalToSimplified(string s) => MapString(s, LCMAP_SIMPLIFIED_CHINESE);
    public static string HalfwidthToFullwidth(string s) => MapString(s, LCMAP_FULLWIDTH);
    public static string FullwidthToHalfwidth(string s) => MapString(s, LCMAP_HALFWIDTH);

    public static string Base64Encode(string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        return Convert.ToBase64String(bytes);
    }

    public static string Base64Decode(string s)
    {
        // Trim removes surrounding whitespace or line breaks; any other invalid character still
        // makes FromBase64String throw FormatException.
        var bytes = Convert.FromBase64String(s.Trim());
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// EscapeDataString encodes a space as %20 and non-ASCII as UTF-8 percent escapes.
    /// </summary>
    public static string UrlEncode(string s) => Uri.EscapeDataString(s);
    public static string UrlDecode(string s) => Uri.UnescapeDataString(s);

    public static string JsonFormat(string s)
    {
        using var doc = JsonDocument.Parse(s);
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            doc.WriteTo(writer);
            writer.Flush();
        }
        // Read only after the writer's using block ends, when its output has been flushed to ms.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    public static string JsonMinify(string s)
    {
        using var doc = JsonDocument.Parse(s);
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            doc.WriteTo(writer);
            writer.Flush();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    public static string ToMarkdownLink(string s)
    {
        var trimmed = s.Trim();
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            {
                var host = uri.Host;
                if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                    host = host.Substring(4);
                return $"[{host}]({trimmed})";
            }
        }
        return s;
    }
}
