/*
 * Turns a ZIP archive into an HTML directory listing for a preview. Build reads every entry to
 * total the counts and sizes, but places only the first MaxShown entries into a case-insensitive
 * tree of Node objects. Sum then rolls file sizes up into each directory, and Render walks the
 * tree depth-first into table rows. The result carries summary fields and the page built by Page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using VelteRix.Prototype.UI.Files;
using static VelteRix.Prototype.Services.Files.PreviewHtml;

namespace VelteRix.Prototype.Services.Files;

internal static class PreviewZip
{
    private const int MaxShown = 2000, MaxDepth = 40;
    private const string Css = """
        body{padding:0}
        table{border-collapse:separate;border-spacing:0;width:100%;font-size:13px;line-height:25px}
        th,td{height:26px;padding:0 12px;border-bottom:1px solid var(--hair);white-space:nowrap;text-align:left;background:var(--bg)}
        thead th{position:sticky;top:0;z-index:2;color:var(--tx3);font-weight:400}
        td.s,th.s{text-align:right;width:110px;font-variant-numeric:tabular-nums;color:var(--tx2)}
        td.nm{max-width:0;width:100%;overflow:hidden;text-overflow:ellipsis}
        tr.d td.nm{font-weight:600}
        tr.d td.s{color:var(--tx3)}
        """;

    /// <summary>
    /// A directory or file in the listing. For directories, Len and Comp start at zero and are
    /// filled in by Sum. Kids ignores case, so entries that differ only in case share one node.
    /// </summary>
    private sealed class Node
    {
        public bool Dir;
        public long Len, Comp;
        public string Name = "";
        public SortedDictionary<string, Node> Kids = new(StringComparer.OrdinalIgnoreCase);
    }

    public static PreviewBuilt? Build(string path, bool dark, CancellationToken ct)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        ZipArchive za;
        // A stream that isn't a readable archive yields null instead of an exception. Entry names
        // are decoded with PreviewText.Gb.
        try { za = new ZipArchive(fs, ZipArchiveMode.Read, false, PreviewText.Gb); }
        catch (InvalidDataException) { return null; }
        using (za)
        {
            Node root = new() { Dir = true };
            int files = 0, shown = 0; long total = 0, comp = 0;
            foreach (var e in za.Entries)
            {
                // Checks for cancellation once every 256 entries, at files = 0, 256, 512 and so
                // on.
                if ((files & 0xff) == 0)
                    ct.ThrowIfCancellationRequested();
                files++; total += e.Length; comp += e.CompressedLength;
                // Entries past MaxShown still add to files, total and comp, so the summary covers
                // the whole archive while the table stops at 2000 entries.
                if (shown >= MaxShown) continue;
                shown++;
                string full = e.FullName.Replace('\\', '/');
                bool isDir = full.EndsWith("/");
                string[] parts = full.Split('/', StringSplitOptions.RemoveEmptyEntries);
                // Names made only of slashes split into nothing and are skipped, though they still
                // count toward shown.
                if (parts.Length == 0) continue;
                // Caps the depth. With 45 parts, the first 39 stay as folders and parts 40 to 45
                // are joined with '/' into one last name.
                if (parts.Length > MaxDepth)
                    parts = parts.Take(MaxDepth - 1).Append(string.Join("/", parts.Skip(MaxDepth - 1))).ToArray();
                Node n = root;
                for (int i = 0; i < parts.Length; i++)
                {
                    bool last = i == parts.Length - 1;
                    // Intermediate parts are always directories, and the last part is one only
                    // when the entry name ended in '/'. If a file entry later arrives with the
                    // same path as an existing directory node, the next step turns that node into
                    // a file.
                    if (!n.Kids.TryGetValue(parts[i], out var k)) n.Kids[parts[i]] = k = new() { Name = parts[i], Dir = !last || isDir };
                    if (last && !isDir) { k.Len = e.Length; k.Comp = e.CompressedLength; k.Dir = false; }
                    n = k;
                }
            }
            Sum(root);
            var sb = new StringBuilder("<div class=\"doc-scroll\"><table><thead><tr><th>名称</th><th class=\"s\">大小</th><th class=\"s\">压缩后</th></tr></thead><tbody>");
            Render(root, 0, sb);
            sb.Append("</tbody></table>");
            if (files > MaxShown) sb.Append("<div class=\"note\">只显示前 ").Append(MaxShown).Append(" 项（共 ").Append(files.ToString("N0", CultureInfo.InvariantCulture)).Append(" 项）</div>");
            sb.Append("</div>");
            return new PreviewBuilt
            {
                Key = $"{files:N0} 项",
                Info =
                {
                    new("项目数", files.ToString("N0", CultureInfo.InvariantCulture)),
                    new("解压后大小", FinderTheme.FriendlySize(total, false)),
                    new("压缩后大小", FinderTheme.FriendlySize(comp, false)),
                },
                Html = Page("压缩包目录", dark, false, Css, sb.ToString())
            };
        }
    }

    /// <summary>
    /// Runs post-order: child directories are summed first, so a directory's totals include
    /// everything below it. Calling it twice on the same tree would double-count.
    /// </summary>
    private static void Sum(Node n)
    {
        foreach (var c in n.Kids.Values) { if (c.Dir) Sum(c); n.Len += c.Len; n.Comp += c.Comp; }
    }

    private static void Render(Node n, int depth, StringBuilder sb)
    {
        // Directories come before files, each group in the key order of Kids. Indentation is 12px
        // plus 16px per level, for example 44px at depth 2.
        foreach (var c in n.Kids.Values.Where(x => x.Dir).Concat(n.Kids.Values.Where(x => !x.Dir)))
        {
            sb.Append(c.Dir ? "<tr class=\"d\">" : "<tr>")
              .Append("<td class=\"nm\" style=\"padding-left:").Append(12 + depth * 16).Append("px\">").Append(Esc(c.Name)).Append(c.Dir ? "/" : "").Append("</td>")
              .Append("<td class=\"s\">").Append(FinderTheme.FriendlySize(c.Len, false)).Append("</td>")
              .Append("<td class=\"s\">").Append(FinderTheme.FriendlySize(c.Comp, false)).Append("</td></tr>");
            if (c.Dir) Render(c, depth + 1, sb);
        }
    }
}
