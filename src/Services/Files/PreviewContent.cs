/*
 * Turns a path into a PreviewPlan that tells the preview pane how to show it: a mode, an optional
 * content path and web kind, label/value info rows, a title and a subtitle. PlanAsync runs Plan on
 * the thread pool and turns any exception into an info-only plan. Plan handles folders, missing
 * files, shortcuts and images first. It then sends spreadsheet, document, slide, executable and
 * zip files to HtmlPlan, which caches generated HTML, and sorts the remaining files by
 * PreviewKind. Base and Subtitle build the shared info rows and the " · "-joined byline for every
 * plan backed by a file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelteRix.Prototype.UI.Files;
using VelteRix.Prototype.UI.Files.Preview;
using VelteRix.Prototype.UI.Files.Preview.Look;

namespace VelteRix.Prototype.Services.Files
{
    internal static class PreviewContent
    {
        /// <summary>
        /// No token is passed to Task.Run, so an OperationCanceledException thrown inside Plan is
        /// caught by the general catch. A cancelled call therefore completes with a Fallback plan
        /// carrying the exception message, not a cancelled task.
        /// </summary>
        public static Task<PreviewPlan> PlanAsync(string path, bool dark, CancellationToken ct) =>
            Task.Run(() =>
            {
                try { return Plan(path, dark, ct, 0); }
                catch (Exception ex) { return Fallback(path, ex.Message); }
            });

        public static string SelfTest() => PreviewSelfTest.Run();

        /// <summary>
        /// depth counts shortcut hops. Callers start at 0 and LnkPlan passes depth + 1, so a
        /// shortcut's target is expanded at most once.
        /// </summary>
        internal static PreviewPlan Plan(string path, bool dark, CancellationToken ct, int depth)
        {
            if (string.IsNullOrWhiteSpace(path)) return new PreviewPlan(PreviewMode.None, null, null, NoInfo, "", "");
            // Trailing separators are trimmed so that a folder path like "C:\Docs\" is titled
            // "Docs" rather than an empty name.
            var name = Path.GetFileName(path.TrimEnd('\\', '/'));
            // When the trimmed path has no file-name part, the untrimmed path becomes the title.
            if (name.Length == 0) name = path;

            // Directories must be tested before FileInfo, because FileInfo.Exists is false for a
            // directory and a folder would otherwise get the not-found plan.
            if (Directory.Exists(path)) return FolderPlan(path, name);
            var fi = new FileInfo(path);
            if (!fi.Exists) return new PreviewPlan(PreviewMode.Info, null, null, new[] { new KeyValuePair<string, string>("说明", "文件不存在或无法访问") }, name, "");

            ct.ThrowIfCancellationRequested();
            var ext = fi.Extension.ToLowerInvariant();
            var typeName = TypeName(fi.Name);

            // Shortcuts are checked before the image test, so a .lnk is always resolved rather
            // than treated by its own extension.
            if (ext == ".lnk") return LnkPlan(fi, typeName, dark, ct, depth);
            if (ThumbnailCacheService.IsImageFile(path)) return ImagePlan(fi, typeName);

            switch (ext)
            {
                case ".xlsx":
                case ".xlsm":
                    // Each builder lambda receives the cache key from HtmlPlan. In this switch
                    // only the docx and exe builders use it.
                    return HtmlPlan(fi, typeName, dark, "xlsx", ct, key => PreviewSheet.Build(fi.FullName, dark, ct));
                case ".docx":
                    return HtmlPlan(fi, typeName, dark, "docx", ct,
                        key => PreviewDocx.Build(fi.FullName, dark, key, ct));
                case ".pptx":
                    return HtmlPlan(fi, typeName, dark, "pptx", ct, key => PreviewPptx.Build(fi.FullName, dark, ct));
                case ".exe":
                case ".dll":
                case ".msi":
                    return HtmlPlan(fi, typeName, dark, "exe", ct,
                        key => PreviewExe.Build(fi.FullName, dark, key, ct));
                case ".zip":
                    return HtmlPlan(fi, typeName, dark, "zip", ct, key => PreviewZip.Build(fi.FullName, dark, ct));
            }

            // Only files the extension switch above did not claim reach PreviewKind.
            var kind = PreviewKind.Of(path);
            switch (kind)
            {
                case PreviewKind.Kind.Markdown:
                case PreviewKind.Kind.Text:
                case PreviewKind.Kind.Code:
                case PreviewKind.Kind.Csv:
                    return TextPlan(fi, typeName, PreviewKind.WebKind(kind, path), ct);

                case PreviewKind.Kind.Pdf:
                {
                    int pages = PreviewText.PdfPages(path);
                    var info = Base(fi, typeName);
                    // A page count of zero or less is treated as unknown and adds neither a row
                    // nor a subtitle segment.
                    if (pages > 0) info.Insert(0, new KeyValuePair<string, string>("页数", pages.ToString()));
                    return new PreviewPlan(PreviewMode.Web, path, "pdf", info, name,
                        Subtitle(typeName, fi, pages > 0 ? pages + " 页" : ""));
                }
                case PreviewKind.Kind.Video:
                    return new PreviewPlan(PreviewMode.Web, path, "video", Base(fi, typeName), name, Subtitle(typeName, fi, ""));
                case PreviewKind.Kind.Audio:
                    return new PreviewPlan(PreviewMode.Web, path, "audio", Base(fi, typeName), name, Subtitle(typeName, fi, ""));
                default:
                    return new PreviewPlan(PreviewMode.Info, null, null, Base(fi, typeName), name, Subtitle(typeName, fi, ""));
            }
        }

        private static PreviewPlan ImagePlan(FileInfo fi, string typeName)
        {
            string dims = "";
            var info = Base(fi, typeName);
            try
            {
                var size = ImageHeaderReader.TryGetDimensions(fi.FullName);
                if (size != null && size.Value.Width > 0)
                {
                    dims = $"{size.Value.Width} × {size.Value.Height}";
                    info.Insert(0, new KeyValuePair<string, string>("尺寸", dims + " 像素"));
                }
            }
            catch { }
            return new PreviewPlan(PreviewMode.Image, null, null, info, fi.Name, Subtitle(typeName, fi, dims));
        }

        private static PreviewPlan TextPlan(FileInfo fi, string typeName, string webKind, CancellationToken ct)
        {
            // 5242880 is 5 × 1024 × 1024 bytes, the "5 MB" named in the row texts. partial reports
            // that the file was longer than what was read.
            var head = PreviewText.ReadHead(fi.FullName, 5242880, out bool partial);
            ct.ThrowIfCancellationRequested();
            var (enc, encName) = PreviewText.Sniff(head, partial);
            int lines = PreviewText.CountLines(enc, head);

            var info = Base(fi, typeName);
            // Both rows are inserted at index 0, so the line-count row ends up first and the
            // encoding row second, ahead of the Base rows.
            info.Insert(0, new KeyValuePair<string, string>("编码", encName));
            info.Insert(0, new KeyValuePair<string, string>("行数",
                lines.ToString("N0") + (partial ? "（只统计了前 5 MB）" : "")));

            var byLine = lines > 0 ? lines.ToString("N0") + " 行" : "";
            // For example, 1,234 lines from a truncated read give "1,234 行，只显示前 5 MB". Zero lines
            // from a truncated read give only the notice.
            if (partial) byLine = (byLine.Length > 0 ? byLine + "，" : "") + "只显示前 5 MB";
            return new PreviewPlan(PreviewMode.Web, fi.FullName, webKind, info, fi.Name,
                Subtitle(typeName, fi, byLine));
        }

        /// <summary>表格 / 文档 / 演示 / 可执行 / 压缩包：同一条管线。</summary>
        private static PreviewPlan HtmlPlan(FileInfo fi, string typeName, bool dark, string tag, CancellationToken ct,
            Func<string, PreviewBuilt?> build)
        {
            // The key changes when the file's write time or length changes, or when the theme
            // changes, so stale HTML is not reused. The tag prefix keeps keys from different
            // builders apart.
            var key = tag + "_" + PreviewHtml.HashKey(fi.FullName, fi.LastWriteTimeUtc, fi.Length, dark);
            // Cancellation is rethrown to the caller. Any other failure, while looking up,
            // building or writing, becomes an info-only Fallback that carries the message.
            try
            {
                // A cache hit skips the builder entirely.
                var built = PreviewHtml.TryHit(key);
                if (built == null)
                {
                    built = build(key);
                    if (built == null) return Fallback(fi, typeName, "无法解析这个文件");
                    // Cancellation is checked after the build and before Write, so a cancelled run
                    // throws and its result is not stored.
                    ct.ThrowIfCancellationRequested();
                    PreviewHtml.Write(key, built);
                }
                // The builder's own rows come first, followed by the common Base rows. built.Key
                // becomes the middle segment of the subtitle.
                var info = new List<KeyValuePair<string, string>>(built.Info);
                info.AddRange(Base(fi, typeName));
                return new PreviewPlan(PreviewMode.Web, PreviewHtml.HtmlPath(key), "htmlfile", info, fi.Name,
                    Subtitle(typeName, fi, built.Key));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { return Fallback(fi, typeName, "无法生成预览：" + ex.Message); }
        }

        private static PreviewPlan LnkPlan(FileInfo fi, string typeName, bool dark, CancellationToken ct, int depth)
        {
            string target = "";
            // If resolution throws, target stays empty and the shortcut is reported as
            // unresolvable.
            try { target = PrireNorHotKeyManager.ResolveShortcutTarget(fi.FullName); } catch { }
            // A target counts only when it is non-empty, is not the shortcut itself
            // (case-insensitive), and exists as a file or folder.
            bool resolvable = target.Length > 0
                && !string.Equals(target, fi.FullName, StringComparison.OrdinalIgnoreCase)
                && (File.Exists(target) || Directory.Exists(target));
            if (!resolvable)
            {
                var info = Base(fi, typeName);
                info.Insert(0, new KeyValuePair<string, string>("目标", "无法解析（目标可能已被移动或删除）"));
                return new PreviewPlan(PreviewMode.Info, null, null, info, fi.Name, Subtitle("快捷方式", fi, ""));
            }
            string subtitle = "快捷方式 → " + target;
            // Chains are not followed. When the call is already one hop deep, or the target is
            // another .lnk, only the target path is listed.
            if (depth >= 1 || target.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                var info = Base(fi, typeName);
                info.Insert(0, new KeyValuePair<string, string>("目标", target));
                return new PreviewPlan(PreviewMode.Info, null, null, info, fi.Name, subtitle);
            }
            // The inner plan keeps its mode, content path and web kind. Its info gets a target row
            // in front, and its title and subtitle are replaced by the shortcut's.
            var inner = Plan(target, dark, ct, depth + 1);
            var combined = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("目标", target),
            };
            combined.AddRange(inner.Info);
            return inner with { Info = combined, Title = fi.Name, Subtitle = subtitle };
        }

        private static PreviewPlan FolderPlan(string path, string name)
        {
            var info = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("类型", "文件夹") };
            string byLine = "文件夹";
            // If enumeration or reading the folder's time throws, the plan keeps only the type row
            // and the bare "文件夹" byline.
            try
            {
                var dir = new DirectoryInfo(path);
                int count = 0;
                // Counting stops at 5000 so huge folders are not fully enumerated. Reaching the
                // cap shows "5000+ 项".
                foreach (var _ in dir.EnumerateFileSystemInfos())
                    if (++count >= 5000) break;
                string cnt = count >= 5000 ? "5000+ 项" : count + " 项";
                info.Add(new KeyValuePair<string, string>("包含", cnt));
                info.Add(new KeyValuePair<string, string>("修改时间", dir.LastWriteTime.ToString("yyyy-MM-dd HH:mm")));
                byLine = "文件夹 · " + cnt + " · " + FinderTheme.FriendlyDate(dir.LastWriteTime);
            }
            catch { }
            return new PreviewPlan(PreviewMode.Info, null, null, info, name, byLine);
        }

        private static PreviewPlan Fallback(FileInfo fi, string typeName, string why)
        {
            var info = Base(fi, typeName);
            if (why.Length > 0) info.Insert(0, new KeyValuePair<string, string>("说明", why));
            return new PreviewPlan(PreviewMode.Info, null, null, info, fi.Name, Subtitle(typeName, fi, ""));
        }

        /// <summary>
        /// PlanAsync uses this overload. An existing file still gets its full Base rows; otherwise
        /// only the message row and a best-effort name remain.
        /// </summary>
        private static PreviewPlan Fallback(string path, string why)
        {
            try
            {
                var fi = new FileInfo(path);
                if (fi.Exists) return Fallback(fi, TypeName(fi.Name), why);
            }
            catch { }
            string name = "";
            try { name = Path.GetFileName(path.TrimEnd('\\', '/')); } catch { }
            return new PreviewPlan(PreviewMode.Info, null, null,
                new[] { new KeyValuePair<string, string>("说明", why) }, name, "");
        }

        private static string TypeName(string fileName)
        {
            // If the shell lookup throws, a generic type label is used instead.
            try { return ShellIcons.GetFileIconAndType(fileName).typeName; }
            catch { return "文件"; }
        }

        private static List<KeyValuePair<string, string>> Base(FileInfo fi, string typeName)
        {
            var list = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("类型", typeName),
                new KeyValuePair<string, string>("大小",
                    FinderTheme.FriendlySize(fi.Length, false) + (fi.Length >= 1000 ? $"（{fi.Length:N0} 字节）" : "")),
            };
            // Each timestamp row is guarded on its own, so one failing read does not drop the
            // other rows.
            try { list.Add(new KeyValuePair<string, string>("创建时间", fi.CreationTime.ToString("yyyy-MM-dd HH:mm"))); } catch { }
            try { list.Add(new KeyValuePair<string, string>("修改时间", fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"))); } catch { }
            return list;
        }

        private static string Subtitle(string typeName, FileInfo fi, string key)
        {
            string size = "", date = "";
            try { size = FinderTheme.FriendlySize(fi.Length, false); } catch { }
            try { date = FinderTheme.FriendlyDate(fi.LastWriteTime); } catch { }
            // Empty parts are dropped. For example, an image with unknown dimensions gives "type ·
            // size · date" with no doubled separator.
            return string.Join(" · ", new[] { typeName, size, key, date }.Where(s => !string.IsNullOrEmpty(s)));
        }

        /// <summary>
        /// NoInfo is the shared empty row list used for the blank-path plan.
        /// </summary>
        private static readonly IReadOnlyList<KeyValuePair<string, string>> NoInfo =
            Array.Empty<KeyValuePair<string, string>>();
    }
}
