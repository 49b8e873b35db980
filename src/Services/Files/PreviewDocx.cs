/*
 * Turns a .docx package into an HTML preview page with summary statistics. Build opens the zip and
 * fills one shared Ctx with the relationship map, style names and numbering formats, then walks
 * the document body. BlockContainer sends paragraphs to Paragraph, tables to Table, and content
 * controls back into itself. Paragraph builds its inline HTML through Runs, and Image copies
 * embedded pictures into the cache folder. All markup goes into the single Ctx.Out builder, whose
 * length limits how much is rendered, and the counters in Ctx become the info entries. The styles
 * and numbering catalogs must be filled before the body walk, because Paragraph and Marker read
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace VelteRix.Prototype.Services.Files;

/// <summary>
/// Word 文档（.docx）转 HTML 预览。
/// 支持段落对齐、标题层级、有序与无序列表、表格（含合并单元格）、内嵌图片，
/// 以及粗体、斜体、下划线、删除线和上下标；超长文档只显示前面一部分。
/// </summary>
internal static class PreviewDocx
{
    /// <summary>
    /// WordprocessingML main namespace; almost every element and attribute lookup is built as W +
    /// name.
    /// </summary>
    private static readonly XNamespace W =
        "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// Relationships namespace for the r:embed and r:id attributes that point an image at a package
    /// part.
    /// </summary>
    private static readonly XNamespace R =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    private static readonly XNamespace A =
        "http://schemas.openxmlformats.org/drawingml/2006/main";

    /// <summary>
    /// Holds wp:extent, which gives a drawing's displayed size.
    /// </summary>
    private static readonly XNamespace WP =
        "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";

    /// <summary>
    /// Older VML pictures reference their image through v:imagedata instead of a:blip.
    /// </summary>
    private static readonly XNamespace V =
        "urn:schemas-microsoft-com:vml";

    /// <summary>
    /// Size limit passed to LoadXml for document.xml; styles and numbering use their own 10 MiB
    /// limit.
    /// </summary>
    private const long MaxXml = 20L * 1024 * 1024;
    /// <summary>
    /// Soft limit: it is checked only before each block and each table row, so the output can run
    /// past it by one block's worth before rendering stops.
    /// </summary>
    private const int MaxOutChars = 6000000;

    /// <summary>
    /// Returns null when the package has no word/document.xml or no w:body. The key becomes the
    /// file-name prefix for images cached by SaveImage.
    /// </summary>
    internal static PreviewBuilt? Build(string path, bool dark, string key, CancellationToken ct)
    {
        // The share flags let the file open while another process holds it for writing or
        // deletion, and do not block that process.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var archive = new ZipArchive(fs, ZipArchiveMode.Read);
        var zip = PreviewHtml.Entries(archive);
        if (!zip.TryGetValue("word/document.xml", out var docEntry)) return null;

        // One Ctx carries all state for this call; the catalogs load before document.xml is
        // parsed.
        var cx = new Ctx { Map = zip, Key = key, Ct = ct };
        cx.Rels = PreviewHtml.ReadRels(zip, "word/_rels/document.xml.rels");
        LoadStyles(cx);
        LoadNumbering(cx);

        var doc = PreviewHtml.LoadXml(docEntry, MaxXml);

        // Document body
        var body = doc.Root?.Element(W + "body");
        if (body is null) return null;
        cx.Out.Append("<div class=\"page\">");
        BlockContainer(cx, body);
        if (cx.Overflow)
            cx.Out.Append("<div class=\"more\">内容较长，只显示到这里</div>");
        cx.Out.Append("</div>");

        // Chars counts only non-whitespace characters from w:t text, so "Hi there" adds 7. The
        // label stays empty when nothing was counted.
        var built = new PreviewBuilt { Key = cx.Chars > 0 ? $"约 {cx.Chars:N0} 字" : "" };
        // The paragraph count is always listed, even when it is zero, and it includes empty
        // paragraphs and paragraphs inside table cells. The other entries appear only when they
        // are nonzero.
        built.Info.Add(new KeyValuePair<string, string>("段落", cx.Paras.ToString("N0", CultureInfo.InvariantCulture)));
        if (cx.Tables > 0)
            built.Info.Add(new KeyValuePair<string, string>("表格", cx.Tables.ToString(CultureInfo.InvariantCulture)));
        if (cx.ImageCount > 0)
            built.Info.Add(new KeyValuePair<string, string>("图片", cx.ImageCount.ToString(CultureInfo.InvariantCulture)));
        if (cx.Chars > 0)
            built.Info.Add(new KeyValuePair<string, string>("字数", "约 " + cx.Chars.ToString("N0", CultureInfo.InvariantCulture)));
        built.Html = PreviewHtml.Page("文档预览", dark, false, Css, cx.Out.ToString(), "");
        return built;
    }

    // ---------- style / numbering catalog ----------

    private static void LoadStyles(Ctx cx)
    {
        // Maps styleId to display name. Any failure is swallowed, so entries read before the error
        // remain and Paragraph falls back to raw ids for the rest.
        try
        {
            if (!cx.Map.TryGetValue("word/styles.xml", out var e)) return;
            foreach (var s in PreviewHtml.LoadXml(e, 10L * 1024 * 1024).Descendants(W + "style"))
            {
                var id = (string?)s.Attribute(W + "styleId");
                // Styles without an id or a w:name are skipped, and a later duplicate id
                // overwrites an earlier one.
                if (id is not null && (string?)s.Element(W + "name")?.Attribute(W + "val") is { } nm)
                    cx.StyleNames[id] = nm;
            }
        }
        catch { }
    }

    /// <summary>
    /// Numbering goes through two lookups: a w:num maps a numId to an abstractNumId, and each
    /// (abstractNumId, ilvl) pair maps to a numFmt. A level with no numFmt counts as decimal. If
    /// this fails, Marker treats every list as bulleted.
    /// </summary>
    private static void LoadNumbering(Ctx cx)
    {
        try
        {
            if (!cx.Map.TryGetValue("word/numbering.xml", out var e)) return;
            var xml = PreviewHtml.LoadXml(e, 10L * 1024 * 1024);
            foreach (var an in xml.Descendants(W + "abstractNum"))
            {
                if (!int.TryParse((string?)an.Attribute(W + "abstractNumId"), out var aid)) continue;
                foreach (var lv in an.Elements(W + "lvl"))
                {
                    if (!int.TryParse((string?)lv.Attribute(W + "ilvl"), out var ilvl)) continue;
                    cx.LvlFmt[(aid, ilvl)] = (string?)lv.Element(W + "numFmt")?.Attribute(W + "val") ?? "decimal";
                }
            }
            foreach (var n in xml.Descendants(W + "num"))
            {
                if (!int.TryParse((string?)n.Attribute(W + "numId"), out var nid)) continue;
                if (int.TryParse((string?)n.Element(W + "abstractNumId")?.Attribute(W + "val"), out var aid))
                    cx.NumAbstract[nid] = aid;
            }
        }
        catch { }
    }

    // ---------- body / block-level ----------

    private static void BlockContainer(Ctx cx, XElement parent)
    {
        // Only w:p, w:tbl and w:sdt children are rendered; every other element is ignored. The
        // method runs again for each table cell and each content control.
        foreach (var child in parent.Elements())
        {
            // Cancellation is checked before each block, so a cancelled token throws out of Build.
            cx.Ct.ThrowIfCancellationRequested();
            // Returning ends only this level. In a cell, the enclosing Table loop sees the same
            // length on its next row and stops, and each outer container then stops at its own
            // check.
            if (cx.Out.Length > MaxOutChars) { cx.Overflow = true; return; }
            if (child.Name == W + "p") Paragraph(cx, child);
            else if (child.Name == W + "tbl") Table(cx, child);
            else if (child.Name == W + "sdt")
            {
                // Content controls (dates, lists, form fields) wrap their content in sdtContent
                var c = child.Element(W + "sdtContent");
                if (c is not null) BlockContainer(cx, c);
            }
        }
    }

    // ---------- paragraph ----------

    private static bool On(XElement? e)
    {
        // Toggle reading: a missing element is off, a present element with no w:val is on, and
        // "0", "false", "none" or "off" turn it off. Any other value, such as "single" on
        // underline, is on.
        if (e is null) return false;
        var v = (string?)e.Attribute(W + "val");
        return v is null || v is not ("0" or "false" or "none" or "off");
    }

    /// <summary>
    /// Each w:p is counted before any check. A heading style takes priority over numbering, so a
    /// numbered heading gets no list marker.
    /// </summary>
    private static void Paragraph(Ctx cx, XElement p)
    {
        cx.Paras++;
        var pPr = p.Element(W + "pPr");
        string? styleId = (string?)pPr?.Element(W + "pStyle")?.Attribute(W + "val");
        string? style = styleId is not null && cx.StyleNames.TryGetValue(styleId, out var prettyName)
            ? prettyName : styleId; // Many OOXML builtins use opaque ids (Heading1); fall back to id if name unknown
        string? jc = (string?)pPr?.Element(W + "jc")?.Attribute(W + "val");
        var numPr = pPr?.Element(W + "numPr");
        string runs = Runs(cx, p);
        // Runs returns "" for content made only of spaces, tabs and breaks, so such paragraphs
        // count as empty.
        bool hasText = runs.Length > 0;

        int hLevel = HeadingLevel(styleId, style);
        string? align = jc switch
        {
            "center" => "text-align:center", "right" or "end" => "text-align:right",
            "both" => "text-align:justify", _ => null
        };
        string al = align is null ? "" : $" style=\"{align}\"";
        // An empty paragraph becomes a fixed-height spacer and drops any heading style or
        // alignment.
        if (!hasText) { cx.Out.Append("<p class=\"e\"></p>"); return; }

        if (hLevel >= 0)
        {
            // Level 0 (Title) uses the nonstandard h0 tag, which the CSS shows as a block. Levels
            // 7 to 9 become h6.
            string tag = hLevel == 0 ? "h0" : "h" + Math.Min(6, hLevel);
            cx.Out.Append('<').Append(tag).Append(al).Append('>')
              .Append(runs).Append("</").Append(tag).Append('>');
            return;
        }
        if (numPr is not null)
        {
            // A numId of 0 means no numbering, so the paragraph falls through to a plain p.
            if (int.TryParse((string?)numPr.Element(W + "numId")?.Attribute(W + "val"), out var numId)
                && numId > 0)
            {
                // ilvl is clamped to 0–8 because it indexes the nine-slot counter arrays. The
                // indent is 24 + lvl*24, so level 2 gets 72px.
                int lvl = int.TryParse((string?)numPr.Element(W + "ilvl")?.Attribute(W + "val"), out var l) ? Math.Clamp(l, 0, 8) : 0;
                string marker = Marker(cx, numId, lvl);
                cx.Out.Append("<div class=\"li\" style=\"margin-left:")
                  .Append(24 + lvl * 24).Append("px\"><span class=\"mk\">")
                  .Append(PreviewHtml.Esc(marker)).Append("</span>")
                  .Append(runs).Append("</div>");
                return;
            }
        }
        cx.Out.Append("<p").Append(al).Append('>').Append(runs).Append("</p>");
    }

    /// <summary>
    /// Returns 0 for a title, 1–9 for "heading N", and -1 otherwise. The display name is checked
    /// first and allows a space, as in "heading 2"; the id form has no space, as in "Heading3". The
    /// pattern takes one digit only, so "heading 10" is not a heading.
    /// </summary>
    private static int HeadingLevel(string? id, string? name)
    {
        if (string.Equals(name, "title", StringComparison.OrdinalIgnoreCase) || name == "标题" ||
            string.Equals(id, "Title", StringComparison.OrdinalIgnoreCase)) return 0;
        var m = Regex.Match(name ?? "", @"^(?:heading|标题)\s*(\d)$", RegexOptions.IgnoreCase);
        if (m.Success) return int.Parse(m.Groups[1].Value);
        if (id is not null)
        {
            m = Regex.Match(id, @"^(?:Heading|标题)(\d)$", RegexOptions.IgnoreCase);
            if (m.Success) return int.Parse(m.Groups[1].Value);
        }
        return -1;
    }

    /// <summary>
    /// An unknown numId or level is treated as a bullet, and bullets alternate • and ◦ by level
    /// parity. Numbered lists keep nine counters per numId for the whole document. Bumping one
    /// level zeroes all deeper levels, so items at levels 0, 1, 1, 0 read 1, 1, 2, 2, and the next
    /// level-1 item restarts at 1.
    /// </summary>
    private static string Marker(Ctx cx, int numId, int lvl)
    {
        string fmt = "bullet";
        if (cx.NumAbstract.TryGetValue(numId, out var aid)
            && cx.LvlFmt.TryGetValue((aid, lvl), out var f)) fmt = f;
        if (fmt is "bullet" or "none")
            return lvl % 2 == 0 ? "•" : "◦";
        // Creates the counter array on first use and stores the same reference in c.
        if (!cx.Counters.TryGetValue(numId, out var c)) cx.Counters[numId] = c = new int[9];
        c[lvl]++;
        for (int i = lvl + 1; i < 9; i++) c[i] = 0;
        int n = c[lvl];
        // Unlisted formats fall back to decimal, such as "3.".
        return fmt switch
        {
            "lowerLetter" => Letter(n, false) + ".",
            "upperLetter" => Letter(n, true) + ".",
            "lowerRoman" => Roman(n).ToLowerInvariant() + ".",
            "upperRoman" => Roman(n) + ".",
            "chineseCounting" or "chineseCountingThousand" or "ideographTraditional" =>
                ChineseNum(n) + "、",
            _ => n + "."
        };
    }

    /// <summary>
    /// Bijective base 26, so 1 gives a, 26 gives z and 27 gives aa. For 28: (27 % 26) = 1 gives b,
    /// n becomes 1, then 0 gives a, which yields "ab". Zero or a negative number gives an empty
    /// string.
    /// </summary>
    private static string Letter(int n, bool upper)
    {
        var sb = new StringBuilder();
        while (n > 0) { int d = (n - 1) % 26; sb.Insert(0, (char)((upper ? 'A' : 'a') + d)); n = (n - 1) / 26; }
        return sb.ToString();
    }

    /// <summary>
    /// Greedy subtraction from the largest value, so 1994 gives M, CM, XC, IV. Values outside
    /// 1–3999 come back as plain digits.
    /// </summary>
    private static string Roman(int n)
    {
        if (n <= 0 || n > 3999) return n.ToString();
        ReadOnlySpan<string> r = ["M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I"];
        ReadOnlySpan<int> v = [1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1];
        var sb = new StringBuilder();
        for (int i = 0; i < v.Length; i++)
            while (n >= v[i]) { sb.Append(r[i]); n -= v[i]; }
        return sb.ToString();
    }

    /// <summary>
    /// Covers 0–99: 15 gives 十五, 23 gives 二十三 and 30 gives 三十. Larger values come back as plain
    /// digits.
    /// </summary>
    private static string ChineseNum(int n)
    {
        ReadOnlySpan<string> d = ["零", "一", "二", "三", "四", "五", "六", "七", "八", "九", "十"];
        if (n <= 10) return d[n];
        if (n < 20) return "十" + d[n - 10];
        if (n < 100) return d[n / 10] + "十" + (n % 10 == 0 ? "" : d[n % 10]);
        return n.ToString();
    }

    // ---------- inline content ----------

    private static string Runs(Ctx cx, XElement parent)
    {
        var sb = new StringBuilder();
        RunsInto(cx, parent, sb);
        string body = sb.ToString();
        // Paragraph with only spaces/tabs/line breaks counts as empty, unless it holds an image or placeholder
        string core = body.Replace("<br>", "").Replace("&emsp;", "").Trim();
        return core.Length > 0 || body.Contains("<img") || body.Contains("class=\"ph\"") ? body : "";
    }

    /// <summary>
    /// Hyperlinks, insertions, smart tags, simple fields and inline content controls are flattened
    /// into their runs, with no link target emitted. Anything else, such as deleted text, is
    /// skipped.
    /// </summary>
    private static void RunsInto(Ctx cx, XElement parent, StringBuilder sb)
    {
        foreach (var child in parent.Elements())
        {
            if (child.Name == W + "r") Run(cx, child, sb);
            else if (child.Name == W + "hyperlink" || child.Name == W + "ins" ||
                     child.Name == W + "smartTag" || child.Name == W + "fldSimple")
                RunsInto(cx, child, sb);
            else if (child.Name == W + "sdt" &&
                     child.Element(W + "sdtContent") is { } sc) RunsInto(cx, sc, sb);
        }
    }

    /// <summary>
    /// Only direct run properties are read. The wrappers nest in a fixed order with strong
    /// innermost, so bold italic becomes &lt;em&gt;&lt;strong&gt;…&lt;/strong&gt;&lt;/em&gt;, and
    /// sup or sub sit outermost.
    /// </summary>
    private static void Run(Ctx cx, XElement r, StringBuilder sb)
    {
        var rPr = r.Element(W + "rPr");
        bool b = On(rPr?.Element(W + "b"));
        bool i = On(rPr?.Element(W + "i"));
        bool u = On(rPr?.Element(W + "u"));
        bool s = On(rPr?.Element(W + "strike"));
        var va = (string?)rPr?.Element(W + "vertAlign")?.Attribute(W + "val");

        // text pieces
        var piece = new StringBuilder();
        foreach (var c in r.Elements())
        {
            if (c.Name == W + "t") { piece.Append(PreviewHtml.Esc(c.Value)); cx.Chars += c.Value.Count(ch => !char.IsWhiteSpace(ch)); }
            else if (c.Name == W + "tab") piece.Append("&emsp;");
            else if (c.Name == W + "br" || c.Name == W + "cr")
                piece.Append((string?)c.Attribute(W + "type") == "page" ? "<br><br>" : "<br>");
            else if (c.Name == W + "noBreakHyphen") piece.Append('-');
            else if (c.Name == W + "drawing" || c.Name == W + "pict") piece.Append(Image(cx, c));
        }
        // Runs with no output emit nothing, so empty formatting tags never appear.
        if (piece.Length == 0) return;
        string html = piece.ToString();
        if (b) html = "<strong>" + html + "</strong>";
        if (i) html = "<em>" + html + "</em>";
        if (u) html = "<u>" + html + "</u>";
        if (s) html = "<s>" + html + "</s>";
        if (va == "superscript") html = "<sup>" + html + "</sup>";
        else if (va == "subscript") html = "<sub>" + html + "</sub>";
        sb.Append(html);
    }

    /// <summary>
    /// DrawingML references are tried before VML. Results are cached per relationship id, so a
    /// picture used twice is saved once. A failed save is cached as null and shows the placeholder
    /// each time without retrying.
    /// </summary>
    private static string Image(Ctx cx, XElement drawing)
    {
        // DrawingML: a:blip r:embed, VML: v:imagedata r:id
        string? rid = (string?)drawing.Descendants(A + "blip").FirstOrDefault()?.Attribute(R + "embed")
                      ?? (string?)drawing.Descendants(V + "imagedata").FirstOrDefault()?.Attribute(R + "id");
        if (rid is null) return "";
        int width = 0;
        // EMU to pixels at 96 dpi is 914400 / 96 = 9525 EMU per pixel, so an extent of 1905000
        // gives 200px. The width is capped at 4000.
        if (drawing.Descendants(WP + "extent").FirstOrDefault() is { } ext &&
            long.TryParse((string?)ext.Attribute("cx"), out var cx_emu) && cx_emu > 0)
            width = (int)Math.Min(4000, cx_emu / 9525.0); // EMU -> px
        if (!cx.Images.TryGetValue(rid, out var url))
            cx.Images[rid] = url = SaveImage(cx, rid);
        if (url is null) return "<span class=\"ph\">[图片：无法在预览中显示]</span>";
        string w = width > 0 ? $" style=\"width:{width}px\"" : "";
        // url is the cached file name only; it is percent-encoded and then HTML-escaped for the
        // attribute.
        return $"<img src=\"{PreviewHtml.Esc(Uri.EscapeDataString(url))}\"{w} alt=\"\">";
    }

    /// <summary>
    /// Once this many images are saved, SaveImage returns null and the placeholder shows for every
    /// later picture.
    /// </summary>
    private const int MaxImages = 30;
    private const long MaxImageBytes = 20L * 1024 * 1024;

    /// <summary>
    /// Checks run in order: the image limit, the relationship, the extension allowlist, then that
    /// the entry exists and its uncompressed length is within the limit. Failures return null.
    /// </summary>
    private static string? SaveImage(Ctx cx, string rid)
    {
        if (cx.ImageCount >= MaxImages) { cx.ImgSkipped++; return null; }
        if (!cx.Rels.TryGetValue(rid, out var target)) return null;
        // Resolves the relationship target against the word folder to get the zip entry name.
        var zipPath = PreviewHtml.ResolvePath("word", target);
        var ext = Path.GetExtension(zipPath).ToLowerInvariant();
        if (ext is not (".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".svg" or ".webp")) return null;
        if (!cx.Map.TryGetValue(zipPath, out var entry) || entry.Length > MaxImageBytes) return null;
        try
        {
            Directory.CreateDirectory(PreviewHtml.CacheDir);
            // The name comes from the key and a running index, so the third saved PNG for key
            // "abc" is "abc_m3.png". FileMode.Create overwrites an existing file of that name.
            string name = cx.Key + "_m" + (cx.ImageCount + 1) + ext;
            using (var s = entry.Open())
            using (var f = new FileStream(Path.Combine(PreviewHtml.CacheDir, name), FileMode.Create, FileAccess.Write, FileShare.Read))
                s.CopyTo(f);
            // The index goes up only after a successful copy, which keeps the names consecutive.
            cx.ImageCount++;
            return name;
        }
        catch { return null; }
    }

    // ---------- tables ----------

    private sealed class TCell
    {
        /// <summary>
        /// Start is the cell's first grid column, Span comes from gridSpan, and Continue marks a
        /// vMerge continuation that is not emitted. RowSpan is filled in by Table's second pass.
        /// </summary>
        public XElement El = null!; public int Start; public bool Continue;
        public int Span = 1; public int RowSpan = 1;
    }

    /// <summary>
    /// Works in three passes: place each cell on grid columns, work out row spans for vertical
    /// merges, then emit the HTML.
    /// </summary>
    private static void Table(Ctx cx, XElement tbl)
    {
        cx.Tables++;
        var rows = new List<List<TCell>>();
        foreach (var tr in tbl.Elements(W + "tr"))
        {
            var cells = new List<TCell>();
            int col = 0;
            foreach (var tc in tr.Elements(W + "tc"))
            {
                var pr = tc.Element(W + "tcPr");
                // A missing or invalid gridSpan is 1, and values below 1 are raised to 1.
                int span = int.TryParse((string?)pr?.Element(W + "gridSpan")?.Attribute(W + "val"), out var gs) ? Math.Max(1, gs) : 1;
                var vm = pr?.Element(W + "vMerge");
                // A vMerge with no w:val means continue; only "restart" starts a merged block.
                bool cont = vm is not null && ((string?)vm.Attribute(W + "val") ?? "continue") != "restart";
                cells.Add(new TCell { El = tc, Start = col, Span = span, Continue = cont });
                col += span;
            }
            rows.Add(cells);
        }
        // vertical merge: the number of down-continuing cells each start cell occupies
        for (int ri = 0; ri < rows.Count; ri++)
            foreach (var c in rows[ri].Where(x => !x.Continue))
            {
                // Only cells that carry vMerge (restart) can span rows; plain cells are skipped.
                if (c.El.Element(W + "tcPr")?.Element(W + "vMerge") is null) continue;
                for (int rj = ri + 1; rj < rows.Count; rj++)
                {
                    // The row below is matched by starting grid column. The span ends at the first
                    // row with no cell at that column or with a cell that does not continue. A
                    // restart in row 0 with continuations in rows 1 and 2 gives RowSpan 3.
                    var below = rows[rj].FirstOrDefault(x => x.Start == c.Start);
                    if (below is null || !below.Continue) break;
                    c.RowSpan++;
                }
            }
        cx.Out.Append("<table>");
        foreach (var cells in rows)
        {
            cx.Ct.ThrowIfCancellationRequested();
            // After an overflow the loop breaks, but the table is still closed below.
            if (cx.Out.Length > MaxOutChars) { cx.Overflow = true; break; }
            cx.Out.Append("<tr>");
            foreach (var c in cells)
            {
                // Continuation cells are covered by the rowspan above them, so any content they
                // hold is not rendered.
                if (c.Continue) continue;
                cx.Out.Append("<td");
                if (c.Span > 1) cx.Out.Append(" colspan=\"").Append(c.Span).Append('"');
                if (c.RowSpan > 1) cx.Out.Append(" rowspan=\"").Append(c.RowSpan).Append('"');
                cx.Out.Append('>');
                int start = cx.Out.Length;
                BlockContainer(cx, c.El);
                // A cell that produced no markup gets a non-breaking space so it still renders
                // with its borders.
                if (cx.Out.Length == start) cx.Out.Append("&nbsp;");
                cx.Out.Append("</td>");
            }
            cx.Out.Append("</tr>");
        }
        cx.Out.Append("</table>");
    }

    // ---------- context ----------

    private sealed class Ctx
    {
        /// <summary>
        /// State for one Build call, mutated by every rendering step. Map is the zip entry lookup
        /// used for parts and images.
        /// </summary>
        public Dictionary<string, ZipArchiveEntry> Map = null!;
        public int ImageCount;
        public bool Overflow;
        public int Paras;
        public int Tables;
        public int Chars;
        public int ImgSkipped;
        public CancellationToken Ct;
        /// <summary>
        /// Maps relationship id to target path, as read from document.xml.rels.
        /// </summary>
        public Dictionary<string, string> Rels = new();
        public Dictionary<string, string> StyleNames = new();
        public Dictionary<int, int> NumAbstract = new();
        public Dictionary<(int, int), string> LvlFmt = new();
        /// <summary>
        /// Per-numId list counters with nine levels, updated only by Marker.
        /// </summary>
        public Dictionary<int, int[]> Counters = new();
        /// <summary>
        /// Maps relationship id to cached image file name, or null when saving failed or was
        /// refused.
        /// </summary>
        public Dictionary<string, string?> Images = new();
        public string Key = "";
        /// <summary>
        /// The single output buffer; its Length is also what the MaxOutChars checks test.
        /// </summary>
        public StringBuilder Out = new();
    }

    // ---------- css ----------

    private const string Css = """
        body{padding:24px 16px 48px}
        .page{max-width:760px;margin:0 auto;padding:56px 64px;border:1px solid var(--edge);border-radius:6px;box-shadow:var(--shadow);background:var(--bg);overflow-wrap:anywhere}
        .page p{margin:0 0 .6em;white-space:pre-wrap}
        .page p.e{margin:0;height:.7em}
        .page h1,.page h2,.page h3,.page h4,.page h5,.page h6{font-weight:600;line-height:1.4;margin:1.4em 0 .5em}
        .page h1{font-size:24px}.page h2{font-size:20px}.page h3{font-size:17px}.page h4,.page h5,.page h6{font-size:15px}
        .page h0{display:block;font-size:28px;font-weight:700;line-height:1.3;margin:0 0 .6em}
        .page .li{position:relative;margin:0 0 .3em}
        .page .mk{position:absolute;left:-1.8em;width:1.5em;text-align:right;color:var(--tx2)}
        .page table{border-collapse:collapse;margin:.6em 0 1em;width:100%;font-size:14px;line-height:1.55}
        .page td{border:1px solid var(--hair);padding:6px 10px;vertical-align:top}
        .page td p{margin:0 0 .3em;white-space:pre-wrap}
        .page td p:last-child{margin-bottom:0}
        .page img{max-width:100%;height:auto;border-radius:4px;display:block;margin:.4em 0}
        .page .ph{color:var(--tx3);font-size:12px}
        .page hr.pb{border:0;border-top:1px dashed var(--hair);margin:1.6em 0}
        .page .more{color:var(--tx3);font-size:12px;text-align:center;margin-top:24px}
        @media (max-width:560px){.page{padding:32px 24px}}
        """;
}
