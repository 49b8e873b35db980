/*
 * Builds and shows the right-click menu for the file area, either for a clicked item or for empty
 * background, and talks to the file view only through an IFilesMenuHost. ShowForItems and
 * ShowForBackground log instead of popping up when the host is a test instance. Otherwise both
 * call Build, which picks the item or background branch and wires each entry to a host callback or
 * a static file helper, many of them first checked by TestGuard. BuildItemLabels runs the same
 * Build against a private StubHost and flattens the result with LabelsOf, so the menu's shape can
 * be checked without a window. The item menu also hosts a TagDotsRow whose colour dots toggle tags
 * on the selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 文件管理右键菜单的构建与显示 —— 从 FinderControl 抽出。
/// 经 <see cref="IFilesMenuHost"/> 回调与宿主通信，菜单与文件区 UI 解耦。
/// </summary>
internal static class FilesContextMenu
{
    /// <summary>右键菜单 —— 对照 Finder（文件夹与通用项复核）+ Everything(磁盘工具)</summary>
    public static void ShowForItems(IFilesMenuHost host, Point screenPt, string? target = null)
    {
        // In a test instance no menu is built; the log names the target, falling back to the first
        // selected path and then to the blank-area label, plus the whole selection.
        if (host.IsTestInstance)
        {
            GalleryTest.Log($"测试实例：将弹菜单：目标={target ?? host.SelectedPaths.FirstOrDefault() ?? "（空白处）"}，选中=[{string.Join(", ", host.SelectedPaths)}]");
            return;
        }
        // The same screen point is passed to Build, so "show more options" later opens the native
        // menu at the spot of the right-click.
        Build(host, false, target, screenPt).Show(screenPt);
    }

    /// <summary>空白处右键：新建 / 粘贴 / 终端 / 原生菜单</summary>
    public static void ShowForBackground(IFilesMenuHost host, Point screenPt)
    {
        if (host.IsTestInstance)
        {
            GalleryTest.Log($"测试实例：将弹菜单：目标=（空白处），选中=[{string.Join(", ", host.SelectedPaths)}]");
            return;
        }
        Build(host, true, null, screenPt).Show(screenPt);
    }

    /// <summary>
    /// In 360 light mode the item goes through Add360LightItem; otherwise a custom item is added,
    /// with a null onClick replaced by an empty action.
    /// </summary>
    internal static ToolStripMenuItem AddMenuItem(ZenithContextMenuStrip menu, string text,
        Action onClick, Image? icon = null, string? shortcut = null)
    {
        if (menu.Is360LightMode)
            return menu.Add360LightItem(text, onClick, icon, with360Accent: false, showArrow: true, shortcutText: shortcut);
        return menu.AddCustomItem(text, onClick ?? (() => { }), icon, null, false, shortcut);
    }

    // ── 组装（可测：host 来自调用方，测试注入桩）──

    internal static ZenithContextMenuStrip Build(IFilesMenuHost host, bool background,
        string? target, Point screenPt, Func<string, bool>? isDir = null,
        bool? canPaste = null)
    {
        Control owner = host.Owner;
        var menu = new ZenithContextMenuStrip(!FinderTheme.Dark);
        // The selection is copied into a new list at build time, and every handler below captures
        // this copy, so later selection changes do not affect an open menu.
        var selected = host.SelectedPaths.ToList();
        // Defaults to the real file system; tests inject a predicate so no disk check happens.
        isDir ??= p => Directory.Exists(p);
        // An explicit target wins over the selection; if both are absent, cur is null and the
        // background branch is built even when background is false.
        string? cur = target ?? selected.FirstOrDefault();

        if (!background && cur != null)
        {
            bool curIsDir = isDir(cur);
            if (curIsDir)
            {
                // 文件夹优先：打开动词 + 在新标签中打开（Finder 式 cmd 风格）
                AddMenuItem(menu, "打开", () => host.OpenPaths(selected.Count > 0 ? selected : new List<string> { cur }), null, "Enter");
                AddMenuItem(menu, "在新标签中打开", () => host.OpenInNewTab(cur));
                AddMenuItem(menu, "在终端中打开", () =>
                    {
                        if (TestGuard.Block(owner, "在终端中打开")) return;
                        TerminalLauncher.LogClick("文件夹右键");
                        FileListView.OpenTerminal(cur);
                    });
                AddMenuItem(menu, "在终端中打开（管理员）", () =>
                    {
                        if (TestGuard.Block(owner, "在终端中打开（管理员）")) return;
                        TerminalLauncher.LogClick("文件夹右键（管理员）");
                        FileListView.OpenTerminalAdmin(cur);
                    });
                // At most the first three configured commands are used; each is split on the first
                // '|' only, so "A|run x|y" gives title "A" and template "run x|y", and entries
                // without a '|' are skipped.
                var customCmds = ConfigurationService.CurrentConfig.CustomAiCommands;
                if (customCmds is { Count: > 0 })
                {
                    foreach (var cmdStr in customCmds.Take(3))
                    {
                        string[] parts = cmdStr.Split('|', 2);
                        if (parts.Length == 2)
                        {
                            string title = parts[0].Trim();
                            string cTpl = parts[1].Trim();
                            AddMenuItem(menu, title, () =>
                            {
                                if (TestGuard.Block(owner, "自定义命令")) return;
                                FileListView.ExecuteCustomCommand(cTpl, cur);
                            });
                        }
                    }
                }
                menu.Items.Add(new ToolStripSeparator());
                // Favourite state is read once here, so both the label and the click action follow
                // this snapshot.
                bool isFavFolder = FilesFavStore.IsFavorite(cur);
                // Trailing separators are trimmed so "C:\Work\" yields "Work"; a drive root such
                // as "C:\" leaves an empty name, and the full path is used instead.
                string folderName = Path.GetFileName(cur.TrimEnd('\\', '/'));
                if (string.IsNullOrEmpty(folderName)) folderName = cur;
                AddMenuItem(menu, isFavFolder ? "从收藏中移除" : "添加到收藏", () =>
                {
                    if (TestGuard.Block(owner, "收藏写入（天才猫文件收藏）")) return;
                    if (isFavFolder)
                    {
                        FilesFavStore.Remove(cur);
                        host.Status("已从收藏中移除");
                    }
                    else
                    {
                        FilesFavStore.Add(cur, folderName, "#F2C14E", "常用");
                        host.Status("已添加到收藏");
                    }
                    // Runs after either add or remove so the view picks up the new favourite
                    // state.
                    host.RefreshAfterChange();
                });
                // Build can be called directly, so the test check is repeated here even though the
                // Show methods already return early for test instances.
                if (!host.IsTestInstance)
                    NestInterop.AddMenuItem(menu, cur, msg => host.Status(msg));
                // Everything：右键文件夹 → 用 VS Code 打开该文件夹
                if (FileListView.IsVsCodeInstalled())
                    AddMenuItem(menu, "用 VS Code 打开", () =>
                        {
                            if (TestGuard.Block(owner, "用 VS Code 打开（启动外部程序）")) return;
                            FileListView.OpenInVsCode(cur);
                        });
            }
            else
            {
                AddMenuItem(menu, "打开", () => host.OpenPaths(selected.Count > 0 ? selected : new List<string> { cur }), null, "Enter");
                AddMenuItem(menu, "打开方式...", () =>
                {
                    if (TestGuard.Block(owner, "打开方式（启动外部程序）")) return;
                    FileListView.OpenWithDialog(cur);
                });  // 始终可用
                if (FileListView.IsVsCodeInstalled())
                    AddMenuItem(menu, "用 VS Code 打开", () =>
                        {
                            if (TestGuard.Block(owner, "用 VS Code 打开（启动外部程序）")) return;
                            FileListView.OpenInVsCode(cur);
                        });
                // GetDirectoryName returns null for a root path; an empty string is then passed to
                // the host.
                if (host.IsSearchMode)
                    AddMenuItem(menu, "在新标签中打开所在文件夹", () => host.OpenInNewTab(Path.GetDirectoryName(cur) ?? ""));
            }
            // Everything from here on is shared by the file and folder menus.
            menu.Items.Add(new ToolStripSeparator());
            AddMenuItem(menu, "剪切", () =>
                {
                    if (TestGuard.Block(owner, "剪切（剪贴板）")) return;
                    // Cut and copy act on the whole selection, not just cur, and the status
                    // reports the selection count.
                    FileOps.CopyToClipboard(selected, cut: true);
                    host.Status($"已剪切 {selected.Count} 项");
                }, null, "Ctrl+X");
            AddMenuItem(menu, "复制", () =>
                {
                    if (TestGuard.Block(owner, "复制（剪贴板）")) return;
                    FileOps.CopyToClipboard(selected, cut: false);
                    host.Status($"已复制 {selected.Count} 项");
                }, null, "Ctrl+C");
            // 移到/复制到 某文件夹 —— 与工具栏应用操作条的子菜单同源（对照 Finder「移到 ▸」）
            var siblings = host.SiblingFolders;
            // The pattern also rejects a null list, so the move and copy submenus need at least
            // two sibling folders from the host.
            if (siblings is { Count: >= 2 })
            {
                menu.Items.Add(BoardActionBar.MakeTargetSubMenu(
                    "移到", ZenithMenuIcons.Folder, siblings, selected, p => host.MoveTo(p), owner));
                menu.Items.Add(BoardActionBar.MakeTargetSubMenu(
                    "复制到", ZenithMenuIcons.Copy, siblings, selected, p => host.CopyTo(p), owner));
            }
            // Rename applies to cur only, even when several items are selected.
            AddMenuItem(menu, "重命名", () => host.BeginRename(cur), null, "F2");
            AddMenuItem(menu, "移到回收站", () =>
                {
                    if (TestGuard.BlockFileOp(owner, host.CurrentFolder, "移到回收站")) return;
                    // The refresh runs through the callback handed to the delete, while the status
                    // text is shown right away.
                    FileOps.DeleteToRecycleBin(selected, () => host.RefreshAfterChange());
                    host.Status("已移到回收站，Ctrl+Z 可还原");
                }, null, "Del");
            menu.Items.Add(new ToolStripSeparator());
            AddMenuItem(menu, "复制路径", () =>
            {
                // With an empty selection nothing is copied; otherwise the paths are joined one
                // per line.
                if (selected.Count == 0) return;
                if (TestGuard.Block(owner, "复制路径（剪贴板）")) return;
                Clipboard.SetText(string.Join(Environment.NewLine, selected));
                host.Status($"已复制 {selected.Count} 个路径");
            }, null, "Ctrl+Shift+C");
            // For folders the Nest item was already added inside the folder block, so it appears
            // once in either case.
            if (!curIsDir && !host.IsTestInstance)
                NestInterop.AddMenuItem(menu, cur, msg => host.Status(msg));
            AddMenuItem(menu, "复制给 AI", () =>
            {
                if (TestGuard.Block(owner, "复制给 AI（剪贴板）")) return;
                // Puts the selected paths, one per line, on the clipboard without a status
                // message.
                if (selected.Count > 0) Clipboard.SetText(string.Join(Environment.NewLine, selected));
            });
            // The initialiser is needed because short-circuiting can skip IsTextFile, leaving the
            // out value unassigned; the tag it outputs is captured by the handler.
            string langTag = "";
            if (!curIsDir && selected.Count == 1 && FileListView.IsTextFile(cur, out langTag))
                AddMenuItem(menu, "复制内容给 AI", () =>
                {
                    if (TestGuard.Block(owner, "复制内容给 AI（剪贴板）")) return;
                    FileListView.CopyFileContentForAi(cur, langTag);
                });
            menu.Items.Add(new ToolStripSeparator());
            AddTagRow(host, menu, selected);
            menu.Items.Add(new ToolStripSeparator());
            // 原生菜单只认同一父目录：选中项跨多个父目录时不出「显示更多选项」
            int distinctParents = selected.Select(p => { try { return Path.GetDirectoryName(p.TrimEnd('\\', '/')) ?? ""; } catch { return ""; } })
                .Distinct(StringComparer.OrdinalIgnoreCase).Count();
            if (distinctParents <= 1)
                AddMenuItem(menu, "显示更多选项", () =>
                {
                    if (TestGuard.Block(owner, "显示更多选项（原生菜单）")) return;
                    // The host hooks bracket the native menu; the finally block makes
                    // AfterShellMenu run even if Show throws.
                    host.BeforeShellMenu();
                    // The owning form's handle is used when there is one, otherwise the control's
                    // own handle.
                    try { ShellContextMenu.Show(owner.FindForm()?.Handle ?? owner.Handle, selected, screenPt); }
                    finally { host.AfterShellMenu(); }
                });  // 原生菜单（开打方式/复制路径/属性…）
        }
        else
        {
            // 空白处 —— Finder 风格「新建」子分类 + cmd AI 命令 + 终端
            AddMenuItem(menu, "新建文件夹", () => host.NewFolder());
            // The current folder is supplied as a callback, so it is read when a new item is
            // created rather than now; the submenu is only added for non-test hosts.
            var newMenu = ZenithMenuFactory.CreateNewSubMenu(
                newPath => host.AfterNewItem(newPath),
                () => host.CurrentFolder);
            if (!host.IsTestInstance)
                menu.Items.Add(newMenu);
            menu.Items.Add(new ToolStripSeparator());
            // Paste availability is fixed at build time; tests pass canPaste so the clipboard is
            // not queried.
            bool pasteOn = canPaste ?? FileOps.CanPaste();
            AddMenuItem(menu, "粘贴", () =>
            {
                if (TestGuard.Block(owner, "粘贴（剪贴板）")) return;
                // Without a current folder the paste is silently skipped.
                if (!string.IsNullOrEmpty(host.CurrentFolder))
                    FileOps.PasteFromClipboard(host.CurrentFolder, onDone: () => host.RefreshAfterChange());
            }, null, "Ctrl+V").Enabled = pasteOn;
            menu.Items.Add(new ToolStripSeparator());
            // The separator follows only when the host actually added view or sort items.
            if (host.AddViewSortItems(menu))
                menu.Items.Add(new ToolStripSeparator());
            // The folder is captured once, and every background handler below uses this value,
            // which may be null.
            string? folder = host.CurrentFolder;
            // Parsed like the folder-menu commands, but each template runs against the current
            // folder instead of a selected item.
            var bgCmds = ConfigurationService.CurrentConfig.CustomAiCommands;
            if (bgCmds is { Count: > 0 })
            {
                foreach (var cmdStr in bgCmds.Take(3))
                {
                    string[] parts = cmdStr.Split('|', 2);
                    if (parts.Length == 2)
                    {
                        string title = parts[0].Trim();
                        string cTpl = parts[1].Trim();
                        AddMenuItem(menu, title, () =>
                        {
                            if (TestGuard.Block(owner, "自定义命令（空白处）")) return;
                            FileListView.ExecuteCustomCommand(cTpl, folder);
                        });
                    }
                }
            }
            AddMenuItem(menu, "复制当前文件夹路径", () =>
            {
                // A null or empty folder leaves the clipboard untouched.
                if (string.IsNullOrEmpty(folder)) return;
                if (TestGuard.Block(owner, "复制路径（剪贴板）")) return;
                Clipboard.SetText(folder);
                host.Status("已复制路径：" + folder);
            }, null, "Ctrl+Shift+C");
            AddMenuItem(menu, "在终端中打开", () =>
                {
                    if (TestGuard.Block(owner, "在终端中打开（空白处）")) return;
                    TerminalLauncher.LogClick("空白处右键");
                    FileListView.OpenTerminal(folder);
                });
            AddMenuItem(menu, "在终端中打开（管理员）", () =>
                {
                    if (TestGuard.Block(owner, "在终端中打开（空白处，管理员）")) return;
                    TerminalLauncher.LogClick("空白处右键（管理员）");
                    FileListView.OpenTerminalAdmin(folder);
                });
            AddMenuItem(menu, "显示更多选项", () =>
            {
                if (TestGuard.Block(owner, "显示更多选项（原生菜单）")) return;
                host.BeforeShellMenu();
                try { ShellContextMenu.ShowFolderBackground(owner.FindForm()?.Handle ?? owner.Handle, folder, screenPt); }
                finally { host.AfterShellMenu(); }
            });  // 原生（复制路径 / Open in Terminal）
        }
        // The menu is returned unshown; callers either show it or read its labels.
        return menu;
    }

    /// <summary>把菜单压平成项标签序列（测试用：核对项名/顺序/分隔线）。
    /// 子菜单显示为「名▸」，标签行显示为「[标签行]」。</summary>
    internal static IReadOnlyList<string> LabelsOf(ZenithContextMenuStrip menu)
    {
        // Check order matters: separators become "-", hosted controls (the tag row) become
        // "[标签行]", items with children become "name▸", and all others show their text.
        var list = new List<string>();
        foreach (ToolStripItem it in menu.Items)
        {
            if (it is ToolStripSeparator) list.Add("-");
            else if (it is ToolStripControlHost) list.Add("[标签行]");
            else if (it is ToolStripMenuItem mi && mi.DropDownItems.Count > 0) list.Add(mi.Text + "▸");
            else list.Add(it.Text);
        }
        return list;
    }

    /// <summary>可测入口：按上下文组装右键菜单项标签序列（不弹出）。
    /// background=空白处菜单；selectedCount=选中条数（0 表示空白/无选中）；hasFolder=选中项是否为文件夹；
    /// canPaste=「粘贴」是否可用；hasSort=主菜单尾部是否出查看/排序项。</summary>
    internal static IReadOnlyList<string> BuildItemLabels(bool background, int selectedCount, bool hasFolder,
        bool canPaste, bool hasSort = false)
    {
        // Background forces an empty selection; otherwise at least one stub path exists even for a
        // count of 0, so the item branch always runs. For example, count 3 with hasFolder gives
        // three folder paths, all treated as directories.
        var host = new StubHost(background ? 0 : Math.Max(1, selectedCount), hasFolder, hasSort);
        using ZenithContextMenuStrip menu = Build(host, background, null, Point.Empty, isDir: p => host.IsDir(p), canPaste: canPaste);
        return LabelsOf(menu);
    }

    /// <summary>测试桩：模拟 FilesPage 的「查看+排序」两项，让列表模式菜单形状可 headless 出结果</summary>
    private static bool AddStubViewSort(ZenithContextMenuStrip menu, bool on)
    {
        // Each submenu gets a dummy child, so LabelsOf renders "查看方式▸" and "排序方式▸"; returning true
        // makes Build add the trailing separator.
        if (!on) return false;
        menu.Items.Add(new ToolStripMenuItem("查看方式") { DropDownItems = { new ToolStripMenuItem("x") } });
        menu.Items.Add(new ToolStripMenuItem("排序方式") { DropDownItems = { new ToolStripMenuItem("x") } });
        return true;
    }

    /// <summary>右键菜单里的「标签」圆点行：一行色点，点亮=环绕当前标签；点圆点切换该标签色（走 FolderColors.ToggleTag）。</summary>
    private static void AddTagRow(IFilesMenuHost host, ZenithContextMenuStrip menu, List<string> paths)
    {
        var tags = FinderTheme.Tags;
        var isChecked = new bool[tags.Length];
        for (int i = 0; i < tags.Length; i++)
        {
            string hex = tags[i].Item1;
            // A dot is lit only if every path already carries that colour; with two folders where
            // only one is tagged, it stays unlit, and an empty selection lights none.
            isChecked[i] = paths.Count > 0 && paths.All(s => FolderColors.SameHex(FolderColors.GetColor(s), hex));
        }
        Color bg = FinderTheme.Dark ? ZenithUiPalette.Surface : Color.White;
        var row = new TagDotsRow(isChecked, bg, idx =>
        {
            // The menu closes before the index, selection and guard checks, so a rejected pick
            // still dismisses it.
            menu.Close();
            if (paths.Count == 0 || idx < 0 || idx >= tags.Length) return;
            if (TestGuard.Block(host.Owner, "标签（写文件夹颜色）")) return;
            FolderColors.ToggleTag(paths, tags[idx].Item1);
            host.AfterTagChange();
        });
        // The host is sized to the row with no margin or padding, and its background matches the
        // row so no strip of menu colour shows around it.
        menu.Items.Add(new ToolStripControlHost(row)
        {
            AutoSize = false, Size = row.Size, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = bg
        });
    }

    /// <summary>菜单构建的无副作用宿主替身：不访问真实文件系统、不弹窗</summary>
    private sealed class StubHost : IFilesMenuHost
    {
        private readonly bool _folder;
        private readonly bool _extras;
        private readonly List<string> _paths = new();
        private readonly Control _owner = new();
        public StubHost(int count, bool folder, bool extras)
        {
            _folder = folder;
            _extras = extras;
            // Paths are fixed fakes; for example, count 2 without folder gives file0.bin and
            // file1.bin under the stub root.
            for (int i = 0; i < count; i++) _paths.Add(folder ? $"Z:\\__zenith_stub__\\folder{i}" : $"Z:\\__zenith_stub__\\file{i}.bin");
        }
        /// <summary>
        /// Every path gets the same answer, the folder flag.
        /// </summary>
        public bool IsDir(string p) => _folder;
        public Control Owner => _owner;
        public string? CurrentFolder => "Z:\\__zenith_stub__";
        public IReadOnlyList<string> SelectedPaths => _paths;
        public void OpenPaths(IReadOnlyList<string> paths) { }
        public void OpenInNewTab(string folder) { }
        public void BeginRename(string path) { }
        public void NewFolder() { }
        public void RefreshAfterChange() { }
        public bool AddViewSortItems(ZenithContextMenuStrip menu) => AddStubViewSort(menu, _extras);
        // 构建菜单时用不到的宿主成员：空实现。
        public bool IsTestInstance => false;
        public bool IsSearchMode => false;
        /// <summary>
        /// A null list means the move and copy submenus never appear in test labels.
        /// </summary>
        public IReadOnlyList<(string path, string title)>? SiblingFolders => null;
        public void Status(string message) { }
        public void MoveTo(string folder) { }
        public void CopyTo(string folder) { }
        public void AfterTagChange() { }
        public void AfterNewItem(string newPath) { }
        public void BeforeShellMenu() { }
        public void AfterShellMenu() { }
    }

    /// <summary>菜单里的标签圆点行：一行绘制（点亮的那枚环绕），自管悬停与点击。</summary>
    private sealed class TagDotsRow : Control
    {
        /// <summary>
        /// May be shorter than the tag list; painting checks the bounds before reading it.
        /// </summary>
        private readonly bool[] _checked;
        private readonly Action<int> _onPick;
        /// <summary>
        /// -1 means no dot is hovered.
        /// </summary>
        private int _hover = -1;

        public TagDotsRow(bool[] isChecked, Color background, Action<int> onPick)
        {
            _checked = isChecked;
            _onPick = onPick;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = background;
            // A base size of 195 by 34 is scaled through S for the current DPI.
            Size = new Size(S(195), S(34));
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Math.Round rounds halves to even: with a factor of 1.5, S(13) = 19.5 becomes 20 and
        /// S(195) = 292.5 becomes 292.
        /// </summary>
        private int S(int v) => (int)Math.Round(v * FinderTheme.Ui(MonoDpi.Of(this)));
        private Rectangle Slot(int i)
        {
            // At scale 1, dot i starts at x = 13 + 26i and is centred vertically; with height 34,
            // i = 2 gives (65, 10).
            int d = S(13), gap = S(13);
            return new Rectangle(S(13) + i * (d + gap), (Height - d) / 2, d, d);
        }
        private int HitIndex(Point p)
        {
            // Each slot is enlarged by S(4) on every side to make hits easier; at scale 1 slot 0
            // covers x 9 to 30 and slot 1 starts at 35, so the gap between them misses and returns
            // -1.
            for (int i = 0; i < FinderTheme.Tags.Length; i++)
                if (Rectangle.Inflate(Slot(i), S(4), S(4)).Contains(p)) return i;
            return -1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            // The previous smoothing mode is saved here and restored after drawing.
            var oldSmooth = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            for (int i = 0; i < FinderTheme.Tags.Length; i++)
            {
                var slot = Slot(i);
                // A tag colour that fails to parse is drawn gray.
                var c = FolderColors.ParseColor(FinderTheme.Tags[i].Item1, Color.Gray);
                // The hovered dot is drawn S(2) larger on each side.
                var draw = (i == _hover) ? Rectangle.Inflate(slot, S(2), S(2)) : slot;
                using (var fill = new SolidBrush(c)) g.FillEllipse(fill, draw);
                // The ring sits S(5) outside the slot, so it surrounds the dot without touching
                // it.
                if (i < _checked.Length && _checked[i])
                    using (var ring = new Pen(FinderTheme.Text, S(2)))
                        g.DrawEllipse(ring, Rectangle.Inflate(slot, S(5), S(5)));
            }
            g.SmoothingMode = oldSmooth;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = HitIndex(e.Location);
            // Repaints only when the hovered index changes, not on every mouse move.
            if (h != _hover) { _hover = h; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = -1; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a left-button release on a dot triggers a pick; misses are ignored.
            if (e.Button != MouseButtons.Left) return;
            int h = HitIndex(e.Location);
            if (h >= 0) _onPick(h);
        }
    }
}
