/*
 * Builds an HTML preview of a .pptx package by opening it as a zip, working out the slide order,
 * and rendering each slide as a card. Build takes the order from the slide id list in
 * presentation.xml, resolved through its relationships file. If that yields nothing, it falls back
 * to slide file names sorted by number. Up to MaxSlides slides are rendered by Slide, which uses
 * ParaText for each paragraph's text and returns a character count; Build sums these for the info
 * list. A slide that fails to read becomes a note in its card, while cancellation still
 * propagates.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace VelteRix.Prototype.Services.Files;

/// <summary>
/// pptx 预览：按 presentation.xml 的顺序列出每一页，每页取出文字框里的段落（带层级），
/// 表格也读出来。图片只数个数注明。
/// </summary>
internal static class PreviewPptx
{
    private const int MaxSlides = 300;
    /// <summary>
    /// Limit handed to LoadXml for each slide part; presentation.xml gets its own 5 MB limit.
    /// </summary>
    private const long MaxXml = 20L * 1024 * 1024;

    private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public static PreviewBuilt? Build(string path, bool dark, CancellationToken ct)
    {
        // The share flags let other processes keep writing to or deleting the file while the
        // preview reads it.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
        var map = PreviewHtml.Entries(zip);

        var order = new List<string>();
        // Any failure in presentation.xml or its rels clears the partial order, so the file-name
        // fallback below runs instead.
        try
        {
            if (map.TryGetValue("ppt/presentation.xml", out var pe))
            {
                var pres = PreviewHtml.LoadXml(pe, 5L * 1024 * 1024);
                var rels = PreviewHtml.ReadRels(map, "ppt/_rels/presentation.xml.rels");
                foreach (var sid in pres.Descendants(P + "sldId"))
                {
                    var rid = (string?)sid.Attribute(R + "id");
                    if (rid != null && rels.TryGetValue(rid, out var target))
                        order.Add(PreviewHtml.ResolvePath("ppt", target));
                }
            }
        }
        catch { order.Clear(); }

        if (order.Count == 0)
        {
            // Sorting by the parsed number puts slide2.xml before slide10.xml, which a plain
            // string sort would reverse.
            order = map.Keys
                .Where(k => Regex.IsMatch(k, @"^ppt/slides/slide\d+\.xml$", RegexOptions.IgnoreCase))
                .OrderBy(k => int.Parse(Regex.Match(k, @"(\d+)\.xml$").Groups[1].Value))
                .ToList();
        }
        // Null means no slide could be located by either route.
        if (order.Count == 0) return null;

        // Counts every slide, including those past the cap, for the key, the info list and the
        // "more" note.
        var total = order.Count;
        var sb = new StringBuilder("<div class=\"wrap\">");
        int n = 0, chars = 0;
        foreach (var target in order.Take(MaxSlides))
        {
            ct.ThrowIfCancellationRequested();
            // Page numbers follow the position in the order, so a missing slide part still uses up
            // a number.
            n++;
            sb.Append("<section class=\"card\"><div class=\"no\">第 ").Append(n).Append(" 页</div>");
            try
            {
                if (!map.TryGetValue(target, out var entry)) sb.Append("<p class=\"sub\">（找不到这一页）</p>");
                else chars += Slide(PreviewHtml.LoadXml(entry, MaxXml), sb);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { sb.Append("<p class=\"sub\">（这一页读取失败：").Append(PreviewHtml.Esc(ex.Message)).Append("）</p>"); }
            sb.Append("</section>");
        }
        if (total > MaxSlides)
            sb.Append("<div class=\"more\">只显示前 ").Append(MaxSlides).Append(" 页（共 ")
              .Append(total).Append(" 页）</div>");
        sb.Append("</div>");

        var built = new PreviewBuilt { Key = total + " 页" };
        built.Info.Add(new("页数", total.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (chars > 0) built.Info.Add(new("字数", "约 " + chars.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)));
        built.Html = PreviewHtml.Page("演示文稿预览", dark, false, Css, sb.ToString(), "");
        return built;
    }

    private const string Css = @"body{padding:24px 16px 48px}
.wrap{max-width:760px;margin:0 auto}
.card{border:1px solid var(--hair);border-radius:12px;padding:24px 32px;margin:0 0 16px;background:var(--bg)}
.card .no{font-size:12px;line-height:20px;color:var(--tx3);margin-bottom:8px}
.card h2{font-size:20px;line-height:1.4;font-weight:600;margin:0 0 12px}
.card p{margin:0 0 .45em;white-space:pre-wrap;overflow-wrap:anywhere}
.card p.b::before{content:""•"";display:inline-block;width:1.1em;color:var(--tx2)}
.card .sub{color:var(--tx2)}
.card table{border-collapse:collapse;width:100%;font-size:13px;line-height:1.55;margin:.4em 0 .8em}
.card td{border:1px solid var(--hair);padding:4px 8px;vertical-align:top}
.card .pic{font-size:12px;color:var(--tx3);margin-top:8px}
.more{color:var(--tx3);font-size:12px;text-align:center;margin-top:16px}";

    /// <summary>一页幻灯片</summary>
    private static int Slide(XDocument doc, StringBuilder sb)
    {
        int chars = 0;
        // Only the first shape tree is read; with none, the slide adds nothing and no empty-slide
        // note is written.
        var spTree = doc.Descendants(P + "spTree").FirstOrDefault();
        if (spTree == null) return 0;
        var heading = new StringBuilder();
        var body = new StringBuilder();
        // Pictures are counted anywhere in the tree, including inside groups, but are never
        // rendered.
        int pics = spTree.Descendants(P + "pic").Count();

        // Descendants runs in document order, so shapes inside groups are reached, and tables from
        // graphic frames are mixed in where they appear.
        foreach (var el in spTree.Descendants().Where(e => e.Name == P + "sp" || e.Name == A + "tbl"))
        {
            if (el.Name == A + "tbl")
            {
                body.Append("<table>");
                foreach (var tr in el.Elements(A + "tr"))
                {
                    body.Append("<tr>");
                    foreach (var tc in tr.Elements(A + "tc"))
                    {
                        // Each cell paragraph is escaped before joining, so the br separators stay
                        // markup; empty paragraphs are dropped.
                        var cell = string.Join("<br>",
                            tc.Descendants(A + "p").Select(ParaText).Where(s => s.Length > 0)
                                .Select(PreviewHtml.Esc));
                        chars += cell.Length;
                        body.Append("<td>").Append(cell).Append("</td>");
                    }
                    body.Append("</tr>");
                }
                body.Append("</table>");
                continue;
            }

            var phType = (string?)el.Element(P + "nvSpPr")?.Element(P + "nvPr")?.Element(P + "ph")?.Attribute("type") ?? "";
            // phType is empty both for a shape with no placeholder and for a placeholder without a
            // type; isPlaceholder tells these apart.
            var isPlaceholder = el.Element(P + "nvSpPr")?.Element(P + "nvPr")?.Element(P + "ph") != null;
            // Slide number, date and footer placeholders are left out of the preview.
            if (phType is "sldNum" or "dt" or "ftr") continue;

            var txBody = el.Element(P + "txBody");
            if (txBody == null) continue;
            foreach (var p in txBody.Elements(A + "p"))
            {
                var text = ParaText(p);
                if (text.Trim().Length == 0) continue;
                chars += text.Length;
                // All title paragraphs merge into one heading, joined by spaces with line breaks
                // flattened, and it is emitted before the body whatever its position.
                bool isHeading = phType is "title" or "ctrTitle";
                if (isHeading)
                {
                    if (heading.Length > 0) heading.Append(' ');
                    heading.Append(PreviewHtml.Esc(text.Replace("\n", " ")));
                    continue;
                }
                var pPr = p.Element(A + "pPr");
                int lvl;
                // A missing or unparsable level counts as 0; after clamping to 0..8, level 2 gives
                // a 40px indent.
                if (!(int.TryParse((string?)pPr?.Attribute("lvl"), out lvl))) lvl = 0;
                lvl = Math.Clamp(lvl, 0, 8);
                // The pattern binds to phType alone, so this is true only for a placeholder typed
                // empty or body whose pPr has no buNone; class b then gets the CSS bullet.
                bool noBullet = isPlaceholder && phType is "" or "body" && pPr?.Element(A + "buNone") == null;
                // A subtitle takes the sub class ahead of the bullet class.
                string cls = phType == "subTitle" ? "sub" : noBullet ? "b" : "";
                body.Append("<p");
                if (cls.Length > 0) body.Append(" class=\"").Append(cls).Append('"');
                if (lvl > 0) body.Append(" style=\"margin-left:").Append(lvl * 20).Append("px\"");
                body.Append('>').Append(PreviewHtml.Esc(text)).Append("</p>");
            }
        }

        if (heading.Length > 0) sb.Append("<h2>").Append(heading).Append("</h2>");
        sb.Append(body);
        // The empty note appears only when there is no heading, no body and no picture.
        if (heading.Length == 0 && body.Length == 0 && pics == 0) sb.Append("<p class=\"sub\">（这一页没有文字）</p>");
        if (pics > 0) sb.Append("<div class=\"pic\">本页含 ").Append(pics).Append(" 张图片（预览中不显示）</div>");
        return chars;
    }

    private static string ParaText(XElement p)
    {
        var sb = new StringBuilder();
        foreach (var node in p.Elements())
        {
            // Runs and fields each contribute their a:t text, a:br becomes a newline, and every
            // other child element is ignored.
            if (node.Name == A + "r" || node.Name == A + "fld") sb.Append(node.Element(A + "t")?.Value);
            else if (node.Name == A + "br") sb.Append('\n');
        }
        return sb.ToString();
    }
}
