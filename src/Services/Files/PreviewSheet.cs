/*
 * Turns an .xlsx or .xlsm workbook into a self-contained HTML preview page with one table per
 * visible sheet and a bottom tab bar to switch between them. Build opens the zip and reads
 * workbook.xml and its relationships to list the sheets in document order. It then reads the
 * shared string table and the style-to-format classes once and hands both to ReadSheet for each
 * sheet. ReadSheet streams the worksheet XML into a fixed 1000 × 60 grid of Cell values built by
 * MakeCell, and Render walks those grids to emit HTML, truncation notes and the tab-switching
 * script. A failure inside one sheet is recorded on that sheet and shown in its panel instead of
 * aborting the whole preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.IO.Compression;

namespace VelteRix.Prototype.Services.Files;

/// <summary>工作簿 / 表格——只读。xlsx/xlsm 取前 1000 行、每行最多 60 列。老式 xls（BIFF）不是 zip，这里不支持。只读 xl/ 下这几份文件：workbook.xml（表名 / date1904）、workbook.xml.rels（关系）、sharedStrings.xml、每张表的 worksheets/sheetN.xml（dimension + sheetData）、styles.xml（numFmts + cellXfs，按 numFmtId 判日期 / 百分比格式；日期不当数字右对齐）。公式单元格只回显 &lt;v&gt; 那份缓存值，不算公式——没缓存就显示空，这是只读预览，不是查看器。</summary>
internal static class PreviewSheet
{
    // 预览只摸这几格：1000 行 × 60 列
    private const int MaxRows = 1000, MaxCols = 60;
    // 表格再多也只认这么多张
    private const int MaxSheets = 40;
    // 单个 XML 部件摸不到这么大就不摸了（正常 xlsx 的 sharedStrings 也不过几 MB）
    private const long MaxXml = 50L << 20;
    // 共享字符串表条数上限——挡一手病态的
    private const int MaxStrings = 2000000;

    /// <summary>
    /// Stylesheet passed to PreviewHtml.Page: each .sheet panel stays hidden until it gets the on
    /// class, the header row and the row-number column stay sticky while scrolling, and the bottom
    /// 40px are kept free for the fixed tab bar.
    /// </summary>
    private const string Css = ".sheet{position:absolute;left:0;right:0;top:0;bottom:40px;display:none;flex-direction:column}\r\n"
                             + ".sheet.on{display:flex}\r\n"
                             + ".scroll{flex:1;overflow:auto}\r\n"
                              // 等宽数字
                             + "table{border-collapse:separate;border-spacing:0;font-size:13px;line-height:25px;font-variant-numeric:tabular-nums}\r\n"
                             + "th,td{height:26px;padding:0 12px;white-space:nowrap;border-bottom:1px solid var(--hair);border-right:1px solid var(--hair);max-width:320px;overflow:hidden;text-overflow:ellipsis;text-align:left;background:var(--bg)}\r\n"
                             + "td.n{text-align:right}\r\n"
                             + "thead th{position:sticky;top:0;z-index:3;color:var(--tx3);font-weight:400;text-align:center;min-width:64px}\r\n"
                             + "th.rn,td.rn{position:sticky;left:0;z-index:2;min-width:44px;text-align:right;color:var(--tx3);font-weight:400;padding:0 8px}\r\n"
                             + "thead th.rn{z-index:4}\r\n"
                              // 紧跟表头行的那行钉住并加粗
                             + "tbody tr:first-child td{position:sticky;top:26px;z-index:2;font-weight:600}\r\n"
                             + "tbody tr:first-child td.rn{z-index:3;font-weight:400}\r\n"
                              // 底部工作表标签
                             + ".tabs{position:fixed;left:0;right:0;bottom:0;height:40px;display:flex;align-items:center;gap:4px;padding:0 12px;border-top:1px solid var(--hair);background:var(--bg);overflow-x:auto;overflow-y:hidden}\r\n"
                             + ".tab{flex:none;border:0;background:transparent;color:var(--tx2);font:inherit;font-size:13px;line-height:26px;padding:0 12px;border-radius:5px;cursor:pointer;white-space:nowrap}\r\n"
                             + ".tab:hover{background:var(--hover)}\r\n"
                             + ".tab.on{color:var(--acc);font-weight:600}";

    /// <summary>产出 .xlsx / .xlsm 的预览 HTML。</summary>
    public static PreviewBuilt Build(string path, bool dark, CancellationToken ct)
    {
        // ReadWrite | Delete sharing lets the preview open a workbook that another handle still
        // holds open for writing or deletion.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                      FileShare.ReadWrite | FileShare.Delete);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
        var map = PreviewHtml.Entries(zip);
        // Without xl/workbook.xml there is no sheet list, so the caller gets null and no preview.
        if (!map.TryGetValue("xl/workbook.xml", out var wbE)) return null!;

        var wb = PreviewHtml.LoadXml(wbE, 5L << 20);
        // The 1904 date flag may be written as "1" or "true"; it moves the epoch that MakeCell
        // uses for date serials.
        bool date1904 = wb.Descendants().Any(e => e.Name.LocalName == "workbookPr" &&
            ((string?)e.Attribute("date1904") == "1" || (string?)e.Attribute("date1904") == "true"));
        var rels = PreviewHtml.ReadRels(map, "xl/_rels/workbook.xml.rels");

        // 工作表顺序 + 名字（只认关系里确实指向一张真表的那些，跳过隐藏表）
        var sheetDefs = new List<(string Name, string Target)>();
        foreach (var s in wb.Descendants().Where(e => e.Name.LocalName == "sheet"))
        {
            // The fallback name counts the sheets accepted so far, so an unnamed sheet after two
            // visible ones becomes 工作表3.
            string name = (string?)s.Attribute("name") ?? "工作表" + (sheetDefs.Count + 1);
            string state = (string?)s.Attribute("state") ?? "";
            // Hidden and veryHidden sheets never get a panel or a tab.
            if (state is "hidden" or "veryHidden") continue;
            string? rid = (string?)s.Attribute(Rel + "id");
            // A sheet whose r:id has no matching relationship is dropped, since there is no part
            // to read.
            if (rid == null || !rels.TryGetValue(rid, out string? target)) continue;

            sheetDefs.Add((name, PreviewHtml.ResolvePath("xl", target)));
        }
        // Also null when every sheet was hidden or unresolved; past this point sheets[0] exists,
        // because each remaining definition adds exactly one Sheet below.
        if (sheetDefs.Count == 0) return null!;

        // 前 40 张：按 workbook.xml 里 <sheet> 记录的文档顺序
        bool moreSheets = sheetDefs.Count > MaxSheets;
        // Only the first 40 are read, and moreSheets makes Render append a note after the tabs.
        if (moreSheets) sheetDefs = sheetDefs.Take(MaxSheets).ToList();

        ct.ThrowIfCancellationRequested();
        // Shared strings and style classes are read once and reused by every sheet, because cells
        // refer to both by index.
        var shared = ReadShared(map, ct);
        var styles = ReadStyles(map);

        var sheets = new List<Sheet>();
        foreach (var (name, target) in sheetDefs)
        {
            ct.ThrowIfCancellationRequested();
            var sh = new Sheet { Name = name };
            try
            {
                // A continue inside the try skips the Add at the loop's end, so a missing or
                // oversized part still yields exactly one Sheet, carrying its message.
                if (!map.TryGetValue(target, out var se)) { sh.Err = "找不到这张工作表的数据"; sheets.Add(sh); continue; }
                if (se.Length > MaxXml) { sh.Err = "这张工作表过大（超过 50 MB），不显示"; sheets.Add(sh); continue; }

                // Any exception from parsing one sheet becomes that sheet's Err, except
                // cancellation, which propagates and stops the whole build.
                ReadSheet(se, shared, styles, date1904, sh, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { sh.Err = "读取失败：" + ex.Message; }
            sheets.Add(sh);
        }

        var info = new PreviewBuilt { Key = sheets.Count + " 个工作表" };
        info.Info.Add(new KeyValuePair<string, string>("工作表",
            string.Join("、", sheets.Select(s => s.Name))));
        // Row and column counts for the info panel come from the first sheet only and are left out
        // when it has an error or no rows.
        var first = sheets[0];
        if (first.TotalRows > 0)
            info.Info.Add(new KeyValuePair<string, string>("首个工作表",
                $"{first.TotalRows:N0} 行 × {first.TotalCols} 列"));

        info.Html = Render(sheets, dark, moreSheets);
        return info;
    }

    // ---------- 读部件 ----------

    /// <summary>sharedStrings.xml 的每个 &lt;si&gt;：普通 &lt;t&gt; 全收；富文本把 &lt;r&gt;/&lt;t&gt; 拼起来（不带任何格式属性）。逐 si 即时截断到 MaxRows 字符，不把一个失控的共享串整个摸出来。</summary>
    private static List<string> ReadShared(Dictionary<string, ZipArchiveEntry> map, CancellationToken ct)
    {
        var res = new List<string>();
        // A missing sharedStrings part, or one over 50 MB, yields an empty list; type s cells then
        // fail the index check in MakeCell and render blank.
        if (!map.TryGetValue("xl/sharedStrings.xml", out var e) || e.Length > MaxXml) return res;

        using var r = PreviewHtml.OpenXml(e);
        while (!r.EOF)
        {
            if (r.NodeType == XmlNodeType.Element && r.LocalName == "si")
            {
                // Each si is materialized on its own, so memory is bounded by one string item
                // rather than by the whole part.
                var si = (XElement)XNode.ReadFrom(r);   // ReadFrom 把 si 子树收进来，r 落到 </si> 之后
                res.Add(SiText(si));
                if (res.Count >= MaxStrings) break;
                // The mask checks cancellation once every 16384 strings.
                if ((res.Count & 0x3FFF) == 0) ct.ThrowIfCancellationRequested();
                continue;   // ReadFrom 已经把光标落到 si 的 </si> 之后了，不能再读一词
            }
            // Every node that is not an si start tag is stepped over one at a time.
            r.Read();
        }
        return res;
    }

    /// <summary>
    /// Concatenates plain t children and the t elements inside each r run, ignoring run formatting;
    /// collection stops once more than 1000 characters are gathered, and Cut trims the result to
    /// 1000. It is used both for shared strings and for inlineStr cells.
    /// </summary>
    private static string SiText(XElement si)
    {
        var sb = new StringBuilder();
        foreach (var ch in si.Elements())
        {
            if (ch.Name.LocalName == "t") sb.Append(ch.Value);
            else if (ch.Name.LocalName == "r")
                foreach (var t in ch.Elements().Where(x => x.Name.LocalName == "t")) sb.Append(t.Value);
            if (sb.Length > 1000) break;       // 最终格子也就 1000 字，早截免把超长串整个摸出来
        }
        return PreviewHtml.Cut(sb.ToString(), 1000);
    }

    /// <summary>styles.xml 把每个 xf 按 numFmtId 归一：0 数字 / 1 日期 / 2 百分比。</summary>
    private static int[] ReadStyles(Dictionary<string, ZipArchiveEntry> map)
    {
        // Any parse failure collapses to an empty array, the same as a missing styles.xml;
        // MakeCell then treats every cell as class 0, a plain number.
        try
        {
            if (!map.TryGetValue("xl/styles.xml", out var e)) return Array.Empty<int>();
            var doc = PreviewHtml.LoadXml(e, 10L << 20);

            // <numFmts> 里的自定义格式串
            var custom = new Dictionary<int, string>();
            // Custom format codes keyed by numFmtId; a later duplicate id overwrites the earlier
            // one.
            foreach (var f in doc.Descendants().Where(x => x.Name.LocalName == "numFmt"))
                if (int.TryParse((string?)f.Attribute("numFmtId"), out int id))
                    custom[id] = (string?)f.Attribute("formatCode") ?? "";

            var res = new List<int>();
            // A position in this list equals a cell's s attribute, so xf elements are added in
            // document order; an xf without a parsable numFmtId counts as id 0.
            var xfs = doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "cellXfs");
            if (xfs != null)
                foreach (var x in xfs.Elements().Where(x => x.Name.LocalName == "xf"))
                {
                    int id = int.TryParse((string?)x.Attribute("numFmtId"), out int v) ? v : 0;
                    res.Add(Classify(id, custom.TryGetValue(id, out var code) ? code : null));
                }
            return res.ToArray();
        }
        catch { return Array.Empty<int>(); }
    }

    // Excel 内置 numFmtId：9-10 是百分比；14-22 + 45-47 + 27-36 + 50-58 全是日期/时间
    private static int Classify(int id, string? code)
    {
        // Built-in ids are decided before the custom code is consulted.
        if (id == 9 || id == 10) return 2;
        if (id >= 14 && id <= 22 || id >= 27 && id <= 36 || id >= 45 && id <= 47 || id >= 50 && id <= 58) return 1;
        // An id outside the built-in ranges with no custom code is a plain number.
        if (string.IsNullOrEmpty(code)) return 0;

        // 自定义格式串：去掉引号字面量和 [方括号]（[$-404]、[Red]、[h]），剩下只看小写里有没有 d / m / y / h / s
        string f = System.Text.RegularExpressions.Regex.Replace(code, "\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", "")
                                                       .ToLowerInvariant();
        // The regex above strips quoted literals, bracketed sections and backslash-escaped
        // characters before lowercasing, so "[Red]0.00" leaves "0.00" and stays class 0, while
        // "yyyy/mm/dd" is class 1. Percent is checked first, so "0.0%" is class 2.
        if (f.Contains('%')) return 2;
        if (System.Text.RegularExpressions.Regex.IsMatch(f, "[ymdhs]")) return 1;
        return 0;
    }

    // ---------- 读一张表 ----------
    private static void ReadSheet(ZipArchiveEntry entry, List<string> shared, int[] styles,
                                  bool date1904, Sheet sh, CancellationToken ct)
    {
        // Streams the worksheet with a reader instead of loading it. row is the current 1-based
        // row, nextCol is the last column seen in that row, and tick counts loop passes for
        // cancellation checks.
        using var r = PreviewHtml.OpenXml(entry);
        int row = 0, nextCol = -1, tick = 0;
        Cell[]? cur = null;

        while (!r.EOF)
        {
            // Cancellation is checked every 8192 passes.
            if ((++tick & 0x1FFF) == 0) ct.ThrowIfCancellationRequested();
            if (r.NodeType != XmlNodeType.Element) { r.Read(); continue; }

            switch (r.LocalName)
            {
                case "dimension":
                    if (r.GetAttribute("ref") is string d)
                    {
                        // Only the bottom-right corner of a ref like A1:D20 matters, giving
                        // TotalCols 4 and TotalRows 20; a single ref such as A1 is used as is.
                        string bright = d.Contains(':') ? d[(d.IndexOf(':') + 1)..] : d;
                        int dc = PreviewHtml.ColIndex(bright), dr = PreviewHtml.RowOfRef(bright);
                        if (dc >= 0) sh.TotalCols = dc + 1;
                        if (dr > 0) sh.TotalRows = dr;
                    }
                    r.Read();
                    break;

                case "row":
                    // A row without a parsable r attribute is numbered one past the previous row.
                    row = int.TryParse(r.GetAttribute("r"), out int rn) ? rn : row + 1;
                    nextCol = -1;
                    // Reading stops at the first row numbered past 1000 and returns before the
                    // fallbacks at the end, so the totals come only from the dimension and from
                    // cells seen so far.
                    if (row > MaxRows) { sh.Truncated = true; return; }   // 再往下读也只是吞进去丢掉
                    // Row numbers below 1 get no grid; their cells are consumed and dropped.
                    cur = row >= 1 ? new Cell[MaxCols] : null;
                    if (cur != null) { sh.Rows[row] = cur; if (row > sh.LastRow) sh.LastRow = row; }
                    r.Read();
                    break;

                case "c":
                    {
                        var c = (XElement)XNode.ReadFrom(r);   // 一个 <c> 的最小单位——XElement 只拿到当前这条
                        string? rAt = (string?)c.Attribute("r");
                        // A cell without a usable r reference takes the column after the previous
                        // cell in the same row.
                        int col = rAt != null ? PreviewHtml.ColIndex(rAt) : nextCol + 1;
                        if (col < 0) col = nextCol + 1;
                        nextCol = col;
                        // Columns only widen TotalCols when the dimension supplied no row count,
                        // so a declared dimension is kept.
                        if (sh.TotalCols < col + 1 && sh.TotalRows == 0) sh.TotalCols = col + 1;
                        // Columns past 60 mark the sheet truncated and are never stored; continue
                        // avoids a Read, because ReadFrom has already moved past the element.
                        if (col >= MaxCols) { sh.Truncated = true; continue; }
                        if (cur == null) continue;             // 不在有效行里的格子，只吞进去

                        var cell = MakeCell(c, shared, styles, date1904);
                        // 空格子不记，留白
                        if (cell.Text != null && cell.Text.Length > 0)
                        {
                            // Empty cells are not stored, so they never widen UsedCols; UsedCols
                            // ends one past the rightmost non-empty column.
                            cur[col] = cell;
                            if (col + 1 > sh.UsedCols) sh.UsedCols = col + 1;
                        }
                        continue;   // ReadFrom 已经把 r 推到了 </c> 之后——落进循环尾的 r.Read() 会跳过元素开头
                    }

                default:
                    r.Read();
                    break;
            }
        }
        // Without a dimension, the totals fall back to the last row seen and the widest used
        // column.
        if (sh.TotalRows == 0) sh.TotalRows = sh.LastRow;
        if (sh.TotalCols == 0) sh.TotalCols = sh.UsedCols;
        if (sh.TotalRows > MaxRows || sh.TotalCols > MaxCols) sh.Truncated = true;
    }

    private static Cell MakeCell(XElement c, List<string> shared, int[] styles, bool date1904)
    {
        // A missing t means numeric. A missing or unparsable s means style 0, and an s outside the
        // styles array gives class 0 too.
        string t = (string?)c.Attribute("t") ?? "n";
        string? v = c.Elements().FirstOrDefault(x => x.Name.LocalName == "v")?.Value;
        int si = int.TryParse((string?)c.Attribute("s"), out int idx) ? idx : 0;
        int cls = si >= 0 && si < styles.Length ? styles[si] : 0;

        switch (t)
        {
            case "s":                                            // 共享字符串——最常见的一型
                // An index outside the shared list yields a default Cell, whose null Text renders
                // as an empty td.
                if (int.TryParse(v, out int i) && i >= 0 && i < shared.Count) return new Cell { Text = shared[i] };
                return default;

            case "inlineStr":
                {
                    var is_ = c.Elements().FirstOrDefault(x => x.Name.LocalName == "is");
                    return is_ != null ? new Cell { Text = SiText(is_) } : default;
                }

            case "b":
                // Any v other than "1" shows FALSE, including a missing v.
                return new Cell { Text = v == "1" ? "TRUE" : "FALSE" };

            case "str":                                          // 公式的字符串结果
            case "e":
                // Formula strings and error values show their cached text, capped at 1000
                // characters.
                return new Cell { Text = PreviewHtml.Cut(v ?? "", 1000) };

            case "d":                                            // ISO 日期型单元格（少见）
                return new Cell { Text = v };

            default:                                             // "n" 或省略——数字
                // A numeric cell with no cached v is empty.
                if (v == null) return default;
                if (double.TryParse(v, System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out double num))
                {
                    // 日期格式且序列号合理 → 人看的日期时间
                    if (cls == 1 && num >= 0 && num < 2958466)
                    {
                        // Serials count days from the epoch: on the 1900 system, 1.5 becomes
                        // 1899-12-31 12:00. Below 1 only the time is shown (0.25 gives 06:00:00),
                        // and a whole number shows only the date (2 gives 1900-01-01). Values at
                        // or above 2958466 skip this block, and a failed conversion falls through
                        // to numeric output.
                        try
                        {
                            var epoch = date1904 ? new DateTime(1904, 1, 1) : new DateTime(1899, 12, 30);
                            var dt = epoch.AddDays(num);
                            string s = num < 1 ? dt.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                                     : Math.Abs(num - Math.Floor(num)) < 1e-9
                                         ? dt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                                         : dt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                            return new Cell { Text = s };
                        }
                        catch { }
                    }
                    // The percent class multiplies by 100 and keeps up to two decimals, so 0.125
                    // becomes 12.5%.
                    if (cls == 2)
                        return new Cell { Text = (num * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%", Num = true };
                    // Cached text longer than 15 characters is reformatted to 15 significant
                    // digits, so 0.10000000000000001 prints as 0.1; shorter text is kept exactly
                    // as written.
                    string fmt = v.Length > 15
                        ? num.ToString("G15", System.Globalization.CultureInfo.InvariantCulture) : v;
                    return new Cell { Text = fmt, Num = true };
                }
                // Non-numeric text in a numeric cell is shown as left-aligned text.
                return new Cell { Text = PreviewHtml.Cut(v, 1000) };
        }
    }

    // ---------- 渲染 ----------

    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    private sealed class Sheet
    {
        public string Name = "";
        /// <summary>
        /// Indexed directly by the 1-based row number, so slot 0 stays unused and rows 1 to 1000
        /// fit; a null slot is a row that never appeared.
        /// </summary>
        public Cell[]?[] Rows = new Cell[MaxRows + 1][];
        /// <summary>
        /// LastRow is the highest stored row, and UsedCols is one past the rightmost non-empty
        /// column. TotalRows and TotalCols are the sheet size from the dimension or the fallbacks,
        /// used in the truncation note.
        /// </summary>
        public int LastRow, UsedCols, TotalRows, TotalCols;
        public bool Truncated;
        public string? Err;
    }

    /// <summary>
    /// default(Cell) has null Text, which Render draws as an empty cell; Num selects right
    /// alignment.
    /// </summary>
    private struct Cell
    {
        public string? Text;
        public bool Num;
    }

    private static string Render(List<Sheet> sheets, bool dark, bool moreSheets)
    {
        var sb = new StringBuilder(1 << 20);

        for (int n = 0; n < sheets.Count; n++)
        {
            var sh = sheets[n];
            // Only the first panel starts visible; the script at the end toggles on by index.
            sb.Append("<div class=\"sheet").Append(n == 0 ? " on" : "").Append("\">");

            if (sh.Err != null)
            {
                sb.Append("<div class=\"empty-tip\">").Append(PreviewHtml.Esc(sh.Err)).Append("</div></div>\n");
                continue;
            }

            // 只画到用过的最右一列——右边一大片空格 × 60 列没有任何信息量
            int cols = Math.Max(1, sh.UsedCols);
            sb.Append("<div class=\"scroll doc-scroll\"><table><thead><tr><th class=\"rn\"></th>");
            for (int c = 0; c < cols; c++) sb.Append("<th>").Append(PreviewHtml.ColName(c)).Append("</th>");
            sb.Append("</tr></thead><tbody>");

            // At least one row and one column are drawn, so an empty sheet still shows a header
            // and row 1 above its note.
            int last = Math.Max(sh.LastRow, 1);
            for (int r = 1; r <= last; r++)
            {
                var row = sh.Rows[r];
                sb.Append("<tr><td class=\"rn\">").Append(r).Append("</td>");
                for (int c = 0; c < cols; c++)
                {
                    var cell = row == null ? default : row[c];
                    if (cell.Text == null) { sb.Append("<td></td>"); continue; }

                    sb.Append(cell.Num ? "<td class=\"n\"" : "<td");
                    // Text over 28 characters gets a hover title capped at 400 characters, because
                    // the cell itself is clipped at 320px with an ellipsis.
                    if (cell.Text.Length > 28) sb.Append(" title=\"").Append(PreviewHtml.Esc(PreviewHtml.Cut(cell.Text, 400))).Append('"');
                    sb.Append('>').Append(PreviewHtml.Esc(cell.Text)).Append("</td>");
                }
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table></div>");

            // The note reports the full sheet size, so a sheet cut at 1000 rows shows its declared
            // total, such as 5,000 rows.
            if (sh.Truncated)
                sb.Append("<div class=\"note\">只显示前 ").Append(MaxRows).Append(" 行 × ").Append(MaxCols)
                  .Append(" 列（工作表共 ").Append(sh.TotalRows.ToString("N0", System.Globalization.CultureInfo.InvariantCulture))
                  .Append(" 行 × ").Append(sh.TotalCols).Append(" 列）</div>");
            else if (sh.LastRow == 0)
                sb.Append("<div class=\"note\">这张工作表是空的</div>");

            sb.Append("</div>\n");
        }

        sb.Append("<div class=\"tabs\">");
        // Each tab's data-i is its panel's index, which the click handler matches against the
        // order of .sheet elements.
        for (int n = 0; n < sheets.Count; n++)
            sb.Append("<button class=\"tab").Append(n == 0 ? " on" : "").Append("\" data-i=\"").Append(n).Append("\">")
              .Append(PreviewHtml.Esc(sheets[n].Name)).Append("</button>");
        if (moreSheets)
            sb.Append("<span class=\"note\" style=\"border:0\">只列出前 ").Append(MaxSheets).Append(" 张</span>");
        sb.Append("</div>");

        return PreviewHtml.Page("工作簿预览", dark, scroll: true, Css, sb.ToString(),
            "document.querySelectorAll('.tab').forEach(function(b){b.addEventListener('click',function(){var i=+b.dataset.i;\r\n" +
            "document.querySelectorAll('.sheet').forEach(function(s,k){s.classList.toggle('on',k===i)});\r\n" +
            "document.querySelectorAll('.tab').forEach(function(t,k){t.classList.toggle('on',k===i)});});});");
    }
}
