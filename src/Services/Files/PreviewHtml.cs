/*
 * Provides the shared page skeleton and the on-disk cache used by the preview builders, plus zip
 * and XML helpers for Office-style packages. Page wraps a body in themed CSS, the key-handling
 * script and a <!--META--> placeholder. Write replaces that placeholder with a JSON comment
 * carrying Key and Info, saves the page atomically under the HashKey name, then trims the cache.
 * TryHit reads back only that comment and bumps the timestamps of every file sharing the key, so
 * oldest-first trimming spares recently used previews.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.Services.Files;

/// <summary>一次预览构建的产物：HTML 正文 + 信息面板条目 + 摘要键。</summary>
internal sealed class PreviewBuilt
{
    /// <summary>
    /// Html is the full page from Page; Key and Info are the only parts that survive a round trip
    /// through Write and TryHit.
    /// </summary>
    public string Html = "";
    public string Key = "";
    public List<KeyValuePair<string, string>> Info = new();
}

/// <summary>
/// 预览文档的公共骨架：CSS 变量（亮暗双套）、滚动条、缓存目录与清理、
/// 压缩包类格式的公用工具（Office / eBook 共用）。
/// </summary>
internal static class PreviewHtml
{
    /// <summary>缓存版本号：渲染逻辑大改时递增，旧缓存自然失效。</summary>
    public const string Version = "v1";

    /// <summary>
    /// Trimming starts above CacheMax and stops at or below CacheTarget, so once triggered it frees
    /// roughly 50 MB rather than just enough to fit.
    /// </summary>
    private const long CacheMax = 200L * 1024 * 1024; // 200 MB
    private const long CacheTarget = 150L * 1024 * 1024; // 150 MB

    // 亮暗两套完整变量，WebView 内的一切样式都走这套，跨主题一致
    private const string LightVars =
        "--bg:#FFFFFF;--tx:#1D1D1F;--tx2:#6E6E73;--tx3:#8E8E93;" +
        "--hair:#E8E8ED;--field:#F2F2F5;--hover:#F2F2F5;" +
        "--edge:rgba(0,0,0,.07);--shadow:0 1px 3px rgba(0,0,0,.05);" +
        "color-scheme:light;";

    private const string DarkVars =
        "--bg:#1E1E1F;--tx:#ECECEE;--tx2:#98989D;--tx3:#6E6E73;" +
        "--hair:#363638;--field:#2C2C2E;--hover:#2C2C2E;" +
        "--edge:rgba(255,255,255,.10);--shadow:0 1px 3px rgba(0,0,0,.30);" +
        "color-scheme:dark;";

    /// <summary>
    /// --acc is not in either variable set; Page adds it to :root from the current accent colour.
    /// </summary>
    private const string BaseCss =
        "*{box-sizing:border-box}\r\n" +
        "html,body{margin:0;height:100%;background:var(--bg);color:var(--tx)}\r\n" +
        "body{font:15px/1.75 \"Microsoft YaHei UI\",\"Segoe UI Variable Text\",\"Segoe UI\",\"PingFang SC\",sans-serif;-webkit-font-smoothing:antialiased;overflow:auto}\r\n" +
        "body.fixed{overflow:hidden}\r\n" +
        "::selection{background:color-mix(in srgb,var(--acc) 28%,transparent)}\r\n" +
        "::-webkit-scrollbar{width:10px;height:10px}\r\n" +
        "::-webkit-scrollbar-thumb{background:var(--hair);border-radius:5px;border:2px solid var(--bg)}\r\n" +
        "::-webkit-scrollbar-thumb:hover{background:var(--tx3)}\r\n" +
        "::-webkit-scrollbar-corner{background:var(--bg)}\r\n" +
        ".mono{font-family:\"Cascadia Mono\",Consolas,\"Microsoft YaHei UI\",monospace}\r\n" +
        ".note{font-size:12px;line-height:20px;color:var(--tx3);padding:6px 16px;border-top:1px solid var(--hair)}\r\n" +
        ".empty-tip{padding:48px 24px;text-align:center;color:var(--tx3);font-size:13px}";

    // 文档页脚本：Esc/Enter/F/空格传回宿主，右键双击关闭，右键菜单屏蔽
    private const string KeysJs =
        "(function(){function post(m){try{window.chrome.webview.postMessage(m)}catch(e){}}\r\n" +
        "addEventListener('keydown',function(e){if(e.key===' '){e.preventDefault();post({key:' '});return}\r\n" +
        "if(e.key==='Escape'||e.key==='Enter'||e.key==='f'||e.key==='F'){post({key:e.key})}});\r\n" +
        "addEventListener('contextmenu',function(e){e.preventDefault()});\r\n" +
        "var t=0,x=0,y=0;addEventListener('mousedown',function(e){if(e.button!==2)return;var n=Date.now();\r\n" +
        "if(n-t<=450&&Math.abs(e.clientX-x)<=15&&Math.abs(e.clientY-y)<=15){t=0;post({key:'close'})}else{t=n;x=e.clientX;y=e.clientY}});})();";

    public static string CacheDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenithWorkspace", "cache", "preview");

    public static string Esc(string s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// The key is the first 24 hex digits (96 bits) of SHA-1 over version, lower-cased path, mtime
    /// ticks, size and theme. A change to mtime or size, a theme switch or a Version bump yields a
    /// new key, and the stale files are left for TrimCache to age out.
    /// </summary>
    public static string HashKey(string path, DateTime mtimeUtc, long size, bool dark)
    {
        string raw = $"{Version}|{path.ToLowerInvariant()}|{mtimeUtc.Ticks}|{size}|{(dark ? 1 : 0)}";
        return Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(raw))).ToLowerInvariant()[..24];
    }

    public static string HtmlPath(string key) => Path.Combine(CacheDir, key + ".html");

    /// <summary>试取缓存：存在就解出摘要键和信息面板条目，同时刷新目录下同键文件的时间戳（算一次命中）。</summary>
    public static PreviewBuilt? TryHit(string key)
    {
        try
        {
            string htmlPath = HtmlPath(key);
            if (!File.Exists(htmlPath))
            {
                return null;
            }
            // 只读文件头部 16 KB 找元数据注释：不读整个文件，GB 级缓存也不爆
            string head;
            // The 16 KB window suffices because Page puts the placeholder on the second line; a
            // multi-byte character cut at the buffer end only garbles text after the comment.
            using (FileStream fs = new FileStream(htmlPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                byte[] buf = new byte[16 * 1024];
                int n = fs.Read(buf, 0, buf.Length);
                head = System.Text.Encoding.UTF8.GetString(buf, 0, n);
            }
            // System.Text.Json's default encoder escapes < and >, so the serialized meta cannot
            // contain "-->" and the lazy match ends at the comment's real end.
            Match m = Regex.Match(head, @"<!--ZMETA:(.*?)-->", RegexOptions.Singleline);
            if (!m.Success)
            {
                return null;
            }
            using JsonDocument doc = JsonDocument.Parse(m.Groups[1].Value);
            // A missing "k" or "i" property or a malformed element throws into the outer catch, so
            // a bad header counts as a miss rather than an error.
            PreviewBuilt r = new PreviewBuilt { Key = doc.RootElement.GetProperty("k").GetString() ?? "" };
            foreach (JsonElement e in doc.RootElement.GetProperty("i").EnumerateArray())
            {
                r.Info.Add(new KeyValuePair<string, string>(e[0].GetString() ?? "", e[1].GetString() ?? ""));
            }
            // 命中算一次使用：同键文件（html + 派生产物）都顶到最新，清缓存时别人优先删（非致命）
            try
            {
                DateTime now = DateTime.UtcNow;
                // key + "*" matches the page and every file named with the key prefix, such as the
                // exe icon PNG; a failure here does not spoil the hit.
                foreach (string f in Directory.EnumerateFiles(CacheDir, key + "*"))
                {
                    File.SetLastWriteTimeUtc(f, now);
                }
            }
            catch { }
            return r;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>写 HTML 缓存（元数据塞进一行注释），超大小限额就按更新时间淘汰。</summary>
    public static string Write(string key, PreviewBuilt b)
    {
        Directory.CreateDirectory(CacheDir);
        // Info is stored as two-element arrays, the shape TryHit reads back through e[0] and e[1].
        string meta = JsonSerializer.Serialize(new
        {
            k = b.Key,
            i = b.Info.Select(x => new[] { x.Key, x.Value }).ToArray()
        });
        // If Html lacks the <!--META--> placeholder, the page is saved without metadata and TryHit
        // will always miss for it.
        string doc = b.Html.Replace("<!--META-->", "<!--ZMETA:" + meta + "-->");
        string dest = HtmlPath(key);
        // Writing to .tmp and then moving it over the destination means a reader never opens a
        // half-written page.
        string tmp = dest + ".tmp";
        File.WriteAllText(tmp, doc, new System.Text.UTF8Encoding(false));
        File.Move(tmp, dest, true);
        // The key just written is passed as keep, so this page and its derived files survive the
        // trim.
        TrimCache(key);
        return dest;
    }

    /// <summary>缓存总量超 200 MB 就按更新时间从旧删到 150 MB（本次键不删）。</summary>
    public static void TrimCache(string? keep = null)
    {
        try
        {
            DirectoryInfo dir = new DirectoryInfo(CacheDir);
            if (!dir.Exists)
            {
                return;
            }
            FileInfo[] files = dir.GetFiles();
            long total = 0;
            foreach (FileInfo f in files)
            {
                total += f.Length;
            }
            if (total <= CacheMax)
            {
                return;
            }
            // For example, 230 MB in total triggers a trim. Files are visited oldest
            // LastWriteTimeUtc first and deleted until the running total is at most 150 MB. Names
            // starting with keep are skipped, and a file that cannot be deleted leaves the total
            // unchanged while the loop moves on.
            foreach (FileInfo f in files.OrderBy(x => x.LastWriteTimeUtc))
            {
                if (total <= CacheTarget)
                {
                    break;
                }
                if (keep != null && f.Name.StartsWith(keep, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    long len = f.Length;
                    f.Delete();
                    total -= len;
                }
                catch { }
            }
        }
        catch { }
    }

    private static string AccentHex()
    {
        try
        {
            Color a = FinderTheme.Accent;
            return $"#{a.R:X2}{a.G:X2}{a.B:X2}";
        }
        catch
        {
            // This fixed colour is used when the theme accent cannot be read.
            return "#2F7BF6";
        }
    }

    /// <summary>套完整的预览页骨架：DOCTYPE / META 注释占位 / 变量 / 公共 CSS / 自定义 CSS / body / 按键脚本。</summary>
    public static string Page(string title, bool dark, bool scroll, string extraCss, string body, string script = "")
    {
        // The capacity reserves about 6000 characters beyond the body for the fixed head, styles
        // and script.
        StringBuilder sb = new StringBuilder(body.Length + 6000);
        // The placeholder must stay exactly as written and near the top, because Write replaces it
        // and TryHit searches only the first 16 KB.
        sb.Append("<!DOCTYPE html>\n<!--META-->\n<html lang=\"zh-CN\" data-theme=\"")
            .Append(dark ? "dark" : "light").Append("\">\n<head><meta charset=\"utf-8\">");
        sb.Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>")
            .Append(Esc(title)).Append("</title>\n<style>\n");
        sb.Append(":root{").Append(dark ? DarkVars : LightVars).Append("--acc:").Append(AccentHex()).Append(";}\n");
        // Passing scroll = true adds class fixed, which BaseCss sets to overflow:hidden; false
        // leaves the body on overflow:auto.
        sb.Append(BaseCss).Append('\n').Append(extraCss).Append("\n</style></head>\n")
            .Append("<body class=\"").Append(scroll ? "fixed" : "").Append("\">\n");
        sb.Append(body);
        // KeysJs runs before any page-specific script in the same block.
        sb.Append("\n<script>").Append(KeysJs).Append('\n').Append(script).Append("</script>\n</body></html>\n");
        return sb.ToString();
    }

    /// <summary>
    /// A trimmed result is max + 1 characters long because of the ellipsis.
    /// </summary>
    public static string Cut(string s, int max) => s.Length > max ? s[..max] + "…" : s;

    // ---------- 列名 / 坐标（表格预览 xlsx / numbers 共用）----------

    public static string ColName(int idx)
    {
        // Converts a zero-based index to column letters in bijective base 26: 0 → A, 25 → Z, 26 →
        // AA (idx 27 gives rem 0 → A, then idx 1 gives A), 701 → ZZ.
        StringBuilder sb = new StringBuilder();
        idx++;
        while (idx > 0)
        {
            int rem = (idx - 1) % 26;
            sb.Insert(0, (char)('A' + rem));
            idx = (idx - 1) / 26;
        }
        return sb.ToString();
    }

    public static int ColIndex(string cellRef)
    {
        // Leading letters are read in bijective base 26 and the result is zero-based: "AB12" gives
        // 1·26 + 2 = 28, so 27. Lower case is accepted, and a reference that does not start with a
        // letter returns -1.
        int col = 0, i = 0;
        for (; i < cellRef.Length; i++)
        {
            char c = char.ToUpperInvariant(cellRef[i]);
            if (c < 'A' || c > 'Z')
            {
                break;
            }
            col = col * 26 + (c - 'A' + 1);
        }
        return i == 0 ? -1 : col - 1;
    }

    public static int RowOfRef(string cellRef)
    {
        // Skips the leading non-digits and parses the rest as the row: "AB12" gives 12, "AB" gives
        // -1, and a trailing non-digit as in "A1:B2" makes the parse fail, so -1.
        int i = 0;
        while (i < cellRef.Length && !char.IsDigit(cellRef[i]))
        {
            i++;
        }
        return i < cellRef.Length && int.TryParse(cellRef.AsSpan(i), out int r) ? r : -1;
    }

    // ---------- OXML（Office / Pages / WPS）共用：条目索引 + XML 安全读 + 路径解析 ----------

    public static Dictionary<string, ZipArchiveEntry> Entries(ZipArchive zip)
    {
        // Names are normalized to forward slashes without a leading slash and matched ignoring
        // case; when two entries normalize to the same name, the later one wins.
        Dictionary<string, ZipArchiveEntry> map = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (ZipArchiveEntry e in zip.Entries)
        {
            map[e.FullName.Replace('\\', '/').TrimStart('/')] = e;
        }
        return map;
    }

    /// <summary>禁 DTD 的安全 XmlReader（防实体炸弹；调用后记得 Dispose，别让它关掉 zip）。</summary>
    public static XmlReader OpenXml(ZipArchiveEntry e)
    {
        // CloseInput closes only the entry stream opened here, not the archive.
        return XmlReader.Create(e.Open(), new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            CloseInput = true
        });
    }

    public static XDocument LoadXml(ZipArchiveEntry e, long maxBytes)
    {
        // The uncompressed length is checked before parsing. The MB figure in the message uses
        // integer division, so a limit under 1 MB reads as 0.
        if (e.Length > maxBytes)
        {
            throw new InvalidDataException($"{e.FullName} 超过 {maxBytes / 1024 / 1024} MB");
        }
        using (XmlReader r = OpenXml(e))
        {
            return XDocument.Load(r);
        }
    }

    public static string ResolvePath(string baseDir, string target)
    {
        // Resolves a target against its source folder: base "word" with "../media/a.png" gives
        // "media/a.png". A leading slash makes the target package-absolute, and ".." at the root
        // is ignored instead of leaving the package.
        target = target.Replace('\\', '/');
        if (target.StartsWith("/"))
        {
            return target.TrimStart('/');
        }
        List<string> parts = new List<string>(baseDir.Split('/', StringSplitOptions.RemoveEmptyEntries));
        foreach (string p in target.Split('/'))
        {
            if (p == "..")
            {
                if (parts.Count > 0)
                {
                    parts.RemoveAt(parts.Count - 1);
                }
            }
            else if (p != "." && p.Length > 0)
            {
                parts.Add(p);
            }
        }
        return string.Join("/", parts);
    }

    public static Dictionary<string, string> ReadRels(Dictionary<string, ZipArchiveEntry> map, string relsPath)
    {
        // Maps each Relationship Id to its raw Target. A missing part or a size or parse failure
        // returns an empty map, and a repeated Id keeps the last Target.
        Dictionary<string, string> rels = new Dictionary<string, string>();
        if (!map.TryGetValue(relsPath, out ZipArchiveEntry? e))
        {
            return rels;
        }
        try
        {
            // Elements are matched by local name so the relationships namespace need not be
            // spelled out; the part may be at most 5 MB.
            foreach (XElement r in LoadXml(e, 5 * 1024 * 1024).Descendants().Where(x => x.Name.LocalName == "Relationship"))
            {
                string? id = (string?)r.Attribute("Id");
                string? t = (string?)r.Attribute("Target");
                if (id != null && t != null)
                {
                    rels[id] = t;
                }
            }
        }
        catch { }
        return rels;
    }
}
