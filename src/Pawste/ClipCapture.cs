/*
 * Turns whatever the clipboard holds into one ClipItem, or null, and classifies text along the
 * way. Capture checks file drops first, then Unicode text, then bitmaps, and the first of these
 * formats that is present decides the outcome, even when its record switch is off. Text goes
 * through the color and code sniffers, may have HTML and RTF copies saved, and is flagged
 * sensitive by the card, ID and code checks. Images are normalized and hashed by ImageItem, which
 * writes the full PNG and a thumbnail. Every file is named by a SHA-1 content hash, so capturing
 * the same content twice reuses the existing files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.Pawste;

/// <summary>
/// 把系统剪贴板当前的内容读成一条 ClipItem（文件 / 文字 / 图片），并负责内容嗅探：
/// 颜色、链接、代码与语言、银行卡号（Luhn）、身份证号（GB 11643 校验位）。
/// </summary>
public static class ClipCapture
{
    /// <summary>
    /// Windows 约定的格式：带这个格式的内容（密码管理器、SensitiveClipboard）不进任何剪贴板历史。
    /// </summary>
    internal const string ExcludeFormat = "ExcludeClipboardContentFromMonitorProcessing";

    /// <summary>缩略图长边（像素），卡片架上够清楚。</summary>
    private const int ThumbSide = 480;

    /// <summary>
    /// Accepts 3, 4, 6 or 8 hex digits after '#', so "#fff" and "#ff000080" match while a
    /// five-digit "#12345" does not.
    /// </summary>
    private static readonly Regex HexColor = new(@"^#(?:[0-9a-f]{3,4}|[0-9a-f]{6}|[0-9a-f]{8})$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Three numeric components of up to three digits, each with optional decimals and an optional
    /// percent sign, plus an optional fourth alpha value; whitespace around commas is allowed, and
    /// the whole trimmed string must match.
    /// </summary>
    private static readonly Regex FuncColor = new(@"^(?:rgba?|hsla?)\(\s*\d{1,3}(?:\.\d+)?%?\s*,\s*\d{1,3}(?:\.\d+)?%?\s*,\s*\d{1,3}(?:\.\d+)?%?\s*(?:,\s*(?:\d*\.)?\d+%?\s*)?\)$", RegexOptions.IgnoreCase);

    /// <summary>
    /// 每种语言的特征；命中条数最多的语言胜出，同分时排在前面的优先（所以 "public class" 归 C# 而不是 Java）。
    /// </summary>
    private static readonly (string Lang, Regex[] Marks)[] LangRules =
    {
        ("C#", Marks(@"\busing\s+System\b", @"\bnamespace\s+[\w.]+", @"\b(?:public|private|internal|protected)\s+(?:(?:static|sealed|partial|abstract|async|override)\s+)*(?:class|record|struct|interface|void|string|int|bool)\b",
                     @"\b(?:int|string|bool|var|double)\s+\w+\s*=", @"\bConsole\.Write", @"\{\s*get;", @"\bnew\s*\(\)")),
        ("Java", Marks(@"\bimport\s+java\.", @"\bSystem\.out\.print", @"\bpublic\s+static\s+void\s+main\b", @"@Override\b", @"\bString\[\]")),
        ("JavaScript", Marks(@"\bfunction\s*\w*\s*\(", @"\b(?:const|let)\s+\w+\s*=", @"=>\s*[{(]?", @"\bconsole\.log\(", @"\bdocument\.", @"\brequire\(")),
        ("Python", Marks(@"^\s*def\s+\w+\(.*\):", @"^\s*(?:from\s+[\w.]+\s+)?import\s+\w+", @"\bself\.", @"^\s*elif\b", @"\bprint\(", @"^\s*class\s+\w+.*:\s*$")),
        ("C++", Marks(@"^\s*#include\b", @"\bstd::", @"\bprintf\(", @"\bint\s+main\s*\(", @"\bcout\s*<<")),
        ("Go", Marks(@"^\s*package\s+\w+", @"\bfunc\s+\w*\s*\(", @":=", @"\bfmt\.")),
        ("Rust", Marks(@"\bfn\s+\w+\s*\(", @"\blet\s+mut\b", @"\bprintln!\(", @"\bimpl\b")),
        ("SQL", Marks(@"(?i)\bselect\b[\s\S]+\bfrom\b", @"(?i)\binsert\s+into\b", @"(?i)\bupdate\s+\w+\s+set\b", @"(?i)\bcreate\s+table\b", @"(?i)\bwhere\b")),
        ("HTML", Marks(@"<(?:html|head|body|div|span|p|a|script|style|ul|li|table)\b[^>]*>", @"</\w+>")),
        ("CSS", Marks(@"^\s*[.#]?[\w-]+(?:\s*[,>]\s*[.#]?[\w-]+)*\s*\{\s*$", @"^\s*[\w-]+\s*:\s*[^;]+;\s*$")),
        ("JSON", Marks(@"^\s*[\[{]\s*$", @"^\s*""[^""]+""\s*:")),
        ("Shell", Marks(@"^\s*(?:sudo|cd|ls|echo|export|apt|git|npm|pip)\s", @"\$\{?\w+\}?")),
    };

    /// <summary>
    /// Every pattern is compiled with Multiline so ^ and $ anchor at each line's start and end,
    /// which the Python, CSS, JSON and Shell rules depend on.
    /// </summary>
    private static Regex[] Marks(params string[] patterns)
        => patterns.Select(p => new Regex(p, RegexOptions.Multiline)).ToArray();

    // ==================== 嗅探 ====================

    /// <summary>#RGB / #RRGGBB / #RRGGBBAA，或 rgb()/rgba()/hsl()/hsla()。</summary>
    public static bool LooksLikeColor(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Surrounding whitespace is dropped before matching, so " #FFF\n" still counts as a color.
        var t = text.Trim();
        return HexColor.IsMatch(t) || FuncColor.IsMatch(t);
    }

    /// <summary>一整段没有空白、带 http/https/ftp 协议头的绝对地址才算链接；"a.com" 不算。</summary>
    public static bool LooksLikeLink(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        // Any inner whitespace rejects the text, so a URL followed by other words stays plain
        // text.
        if (t.Any(char.IsWhiteSpace)) return false;
        // Only absolute http, https and ftp URIs with a non-empty host pass; "a.com" fails
        // TryCreate as an absolute URI, and a file URI fails the scheme check.
        return Uri.TryCreate(t, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFtp)
            && uri.Host.Length > 0;
    }

    /// <summary>
    /// 至少两行，并且认得出一种语言：一半以上的行有代码的样子（以 ; { } ) : 结尾、以括号或 # 开头、或缩进），
    /// 或者语言特征命中三条以上。language 是猜到的语言，认不出时为空串。
    /// </summary>
    public static bool LooksLikeCode(string text, out string language)
    {
        // The returns before scoring leave language empty; a text that scores but then fails the
        // final test keeps the guessed language.
        language = "";
        if (string.IsNullOrWhiteSpace(text)) return false;
        // CRLF is normalized and blank or whitespace-only lines are dropped, so "x\n\n" counts as
        // one line and is rejected.
        var lines = text.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).ToList();
        if (lines.Count < 2) return false;

        int best = 0;
        foreach (var (lang, marks) in LangRules)
        {
            // Each rule's score is how many of its patterns match anywhere in the full text; the
            // strict greater-than keeps the earlier rule on ties, e.g. C# and Java both scoring 2
            // yields "C#".
            int score = marks.Count(m => m.IsMatch(text));
            if (score > best)
            {
                best = score;
                language = lang;
            }
        }
        // No pattern of any language matched, so even heavily indented text is not treated as
        // code.
        if (best == 0) return false;

        int codeLines = lines.Count(l =>
        {
            // Trimmed lines are never empty here, so the first and last characters can be indexed;
            // indentation is tested on the untrimmed line, as four spaces or a tab.
            var t = l.Trim();
            return ";{}):".IndexOf(t[t.Length - 1]) >= 0 || "{}#".IndexOf(t[0]) >= 0 || t.StartsWith("//") || l.StartsWith("    ") || l.StartsWith("\t");
        });
        // Either at least half the non-blank lines look like code or the winning language hit
        // three or more patterns; e.g. 3 code-like lines out of 6 gives 6 >= 6 and passes.
        return codeLines * 2 >= lines.Count || best >= 3;
    }

    /// <summary>Luhn 校验（银行卡号）。只接受数字串。</summary>
    public static bool CheckLuhn(string digits)
    {
        // An empty string or any non-digit, including spaces, fails; IsSensitive strips separators
        // before calling this.
        if (string.IsNullOrEmpty(digits) || digits.Any(c => c < '0' || c > '9')) return false;
        int sum = 0;
        bool dbl = false;
        // Walks from the rightmost digit and doubles every second one; a doubled digit above 9
        // drops 9, which equals summing its two digits. For "59": 9 stays 9, 5 doubles to 10 and
        // becomes 1, the sum is 10, so it passes.
        for (int i = digits.Length - 1; i >= 0; i--)
        {
            int d = digits[i] - '0';
            if (dbl)
            {
                d *= 2;
                if (d > 9) d -= 9;
            }
            sum += d;
            dbl = !dbl;
        }
        return sum % 10 == 0;
    }

    /// <summary>18 位居民身份证号：前 17 位数字、出生日期有效、第 18 位是 GB 11643 校验码（X 大小写都认）。</summary>
    public static bool CheckChineseIdCard(string id)
    {
        // Length is checked before upper-casing, and upper-casing lets a lowercase 'x' check
        // character compare equal to 'X'.
        if (string.IsNullOrEmpty(id) || id.Length != 18) return false;
        id = id.ToUpperInvariant();
        if (id.Take(17).Any(c => c < '0' || c > '9')) return false;
        // Characters 7 to 14 must form a real calendar date in yyyyMMdd form no later than today;
        // a date such as February 30 fails the parse.
        if (!DateTime.TryParseExact(id.Substring(6, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var birth) || birth > DateTime.Today)
            return false;
        int[] weights = { 7, 9, 10, 5, 8, 4, 2, 1, 6, 3, 7, 9, 10, 5, 8, 4, 2 };
        int sum = 0;
        // Each of the 17 digits is multiplied by its fixed weight and summed; the sum mod 11
        // indexes the check-character string, so a remainder of 2 requires 'X' as the last
        // character.
        for (int i = 0; i < 17; i++) sum += (id[i] - '0') * weights[i];
        return "10X98765432"[sum % 11] == id[17];
    }

    /// <summary>敏感内容：银行卡号（13–19 位且过 Luhn）、身份证号、4–8 位纯数字验证码。空格和短横线不计。</summary>
    internal static bool IsSensitive(string text)
    {
        var t = text.Trim();
        // Spaces, tabs and hyphens are removed for the card and ID checks, so
        // "1234-5678-9012-3456" is tested as 16 digits.
        var compact = Regex.Replace(t, @"[\s-]", "");
        if (compact.Length >= 13 && compact.Length <= 19 && CheckLuhn(compact)) return true;
        if (CheckChineseIdCard(compact)) return true;
        // The verification-code test uses the trimmed text rather than the compacted one, so "12
        // 34" is not treated as a code while "123456" is.
        return Regex.IsMatch(t, @"^\d{4,8}$");
    }

    // ==================== 读取剪贴板 ====================

    /// <summary>
    /// 按 文件 → 文字 → 图片 的顺序读当前剪贴板；对应的记录开关关着、内容带排除格式或是空的，返回 null。
    /// 图片、缩略图与富文本文件按内容哈希命名写进 ClipStore 的文件夹，相同内容共用一份。
    /// </summary>
    internal static ClipItem? Capture(ClipSettings s)
    {
        var data = Clipboard.GetDataObject();
        // Content carrying the exclude format is dropped before any format is read, so nothing
        // from it is stored or hashed.
        if (data == null || data.GetDataPresent(ExcludeFormat)) return null;

        if (data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = Clipboard.GetFileDropList().Cast<string>().ToList();
            // When a file drop is present but RecordFiles is off, null is returned here without
            // falling through to the text or image checks.
            if (!s.RecordFiles || files.Count == 0) return null;
            var joined = string.Join("\n", files);
            // The kind prefixes "F:", "T:" and "I:" keep a file list and an identical string of
            // text from sharing a hash.
            return new ClipItem { Kind = ClipKind.Files, Files = files, Text = joined, Hash = Hash("F:" + joined) };
        }

        if (data.GetDataPresent(DataFormats.UnicodeText))
        {
            // Non-string data, empty or whitespace-only text, or RecordText off all yield null; as
            // with files, images are not tried afterwards.
            if (!s.RecordText || data.GetData(DataFormats.UnicodeText) is not string text || string.IsNullOrWhiteSpace(text)) return null;
            var item = new ClipItem { Kind = ClipKind.Text, Text = text, Hash = Hash("T:" + text) };
            // Color is tested before code, so a color string never reaches the code sniffer;
            // Language is set only for code.
            if (LooksLikeColor(text))
            {
                item.Kind = ClipKind.Color;
            }
            else if (LooksLikeCode(text, out var lang))
            {
                item.Kind = ClipKind.Code;
                item.Language = lang;
            }

            if (s.KeepRichText)
            {
                // CF_HTML 原样保存（带 Version/StartHTML 头），粘回去时原样写回。
                if (data.GetData(DataFormats.Html) is string html && html.Length > 0)
                {
                    // Rich files are named by the text hash, so recapturing the same text rewrites
                    // the same .html and .rtf files.
                    item.HtmlFile = item.Hash + ".html";
                    File.WriteAllText(Path.Combine(ClipStore.RichFolder, item.HtmlFile), html, Encoding.UTF8);
                }
                if (data.GetData(DataFormats.Rtf) is string rtf && rtf.Length > 0)
                {
                    item.RtfFile = item.Hash + ".rtf";
                    File.WriteAllText(Path.Combine(ClipStore.RichFolder, item.RtfFile), rtf, Encoding.UTF8);
                }
                // Only plain Text is promoted to RichText; Color and Code items keep their kind
                // even when rich copies were saved.
                if (item.Kind == ClipKind.Text && (item.HtmlFile != null || item.RtfFile != null)) item.Kind = ClipKind.RichText;
            }

            if (s.SensitiveProtect && IsSensitive(text))
            {
                item.Sensitive = true;
                // Expiry is local time plus SensitiveMinutes, e.g. a capture at 10:00 with 5
                // minutes expires at 10:05.
                item.ExpiresAt = DateTime.Now.AddMinutes(s.SensitiveMinutes);
            }
            return item;
        }

        if (data.GetDataPresent(DataFormats.Bitmap))
        {
            if (!s.RecordImages || data.GetData(DataFormats.Bitmap) is not Image img) return null;
            // The clipboard image is disposed once ImageItem has built its own copy and saved it.
            using (img)
            {
                return ImageItem(img);
            }
        }
        // Also reached when none of the three formats is present.
        return null;
    }

    /// <summary>
    /// 图片先画成 32 位 ARGB 再取像素做哈希，同一张图不管剪贴板给的是哪种像素格式都对得上。
    /// </summary>
    private static ClipItem ImageItem(Image img)
    {
        // Drawing into a fresh 32-bit ARGB bitmap gives every source format the same byte layout
        // before hashing.
        using var bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.DrawImage(img, 0, 0, img.Width, img.Height);
        }

        var bits = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        // The buffer holds stride bytes per row, including any row padding, and the lock is
        // released right after the copy.
        var pixels = new byte[Math.Abs(bits.Stride) * bmp.Height];
        Marshal.Copy(bits.Scan0, pixels, 0, pixels.Length);
        bmp.UnlockBits(bits);
        // Width and height are folded into the outer hash, so two images with identical pixel
        // bytes but different shapes, such as 2x8 and 4x4, get different hashes.
        var hash = Hash($"I:{bmp.Width}x{bmp.Height}:" + Hash(pixels));

        // The thumbnail uses the same file name as the full image but lives in ThumbFolder.
        var item = new ClipItem { Kind = ClipKind.Image, Hash = hash, ImageFile = hash + ".png", ThumbFile = hash + ".png", ImageWidth = bmp.Width, ImageHeight = bmp.Height };
        var full = Path.Combine(ClipStore.ImageFolder, item.ImageFile);
        // An existing file is kept as is, which is how identical images share one PNG.
        if (!File.Exists(full)) bmp.Save(full, ImageFormat.Png);

        var thumbPath = Path.Combine(ClipStore.ThumbFolder, item.ThumbFile);
        if (!File.Exists(thumbPath))
        {
            // The scale caps the longer side at ThumbSide without enlarging: 1920x1080 gives k =
            // 0.25 and a 480x270 thumbnail, while 200x100 keeps k = 1. Max(1, ...) keeps thin
            // images valid, so 3840x2 becomes 480x1 rather than 480x0.
            double k = Math.Min(1.0, (double)ThumbSide / Math.Max(bmp.Width, bmp.Height));
            using var thumb = new Bitmap(Math.Max(1, (int)(bmp.Width * k)), Math.Max(1, (int)(bmp.Height * k)), PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(thumb))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(bmp, 0, 0, thumb.Width, thumb.Height);
            }
            thumb.Save(thumbPath, ImageFormat.Png);
        }
        return item;
    }

    private static string Hash(string s) => Hash(Encoding.UTF8.GetBytes(s));

    private static string Hash(byte[] bytes)
    {
        using var sha = SHA1.Create();
        // The SHA-1 digest becomes 40 lowercase hex characters without dashes, serving both as
        // record identity and as file name.
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
}
