/*
 * Runs a self-check of the files context menu and returns a text report whose first line is "ALL
 * PASS" or the failure count. It first compares the labels from FilesContextMenu.BuildItemLabels
 * with expected sequences for one file, one folder, a multi-selection and the blank area. It then
 * builds real menus to see whether the paste item's enabled state follows canPaste. Last, it
 * builds four scenarios through the list, column and board view hosts and requires the labels to
 * match. Expected lists vary only with VS Code detection and up to three custom AI commands.
 */
using System.Windows.Forms;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 右键菜单自检：核对文件夹/多选/空白处等场景的菜单项与期望一致，
/// 并核对列表、分栏、看板三种视图构建出的菜单一致。
/// </summary>
internal static class FilesContextMenuTest
{
    /// <summary>
    /// Labels are compared through this so an item with trailing submenu markers still equals its
    /// plain name, e.g. "查看方式▸" matches "查看方式".
    /// </summary>
    private static string N(string s) => s.TrimEnd('▸'); // 去掉子菜单标记「▸」后按原名比较

    public static string Run()
    {
        var sb = new System.Text.StringBuilder();
        int fail = 0;
        // Normalises both sides with N, adds one failure per mismatch and always logs the actual
        // labels, adding the expected ones only on failure; the logged labels stay raw, so markers
        // still show in the report.
        void Check(string name, IEnumerable<string> expected, IEnumerable<string> actual)
        {
            var e = expected.Select(N).ToList(); var a = actual.Select(N).ToList();
            bool ok = e.SequenceEqual(a);
            if (!ok) fail++;
            sb.AppendLine((ok ? "PASS " : "FAIL ") + name);
            sb.AppendLine("   实际：" + string.Join(" | ", actual));
            if (!ok) sb.AppendLine("   期望：" + string.Join(" | ", expected));
        }

        try
        {
            // 本机环境（不影响三视图一致性判定）
            bool vs = FileListView.IsVsCodeInstalled();
            var ai = new List<string>();
            // Reads ai when called, not when declared, so it sees the AI command names filled in
            // below; with extras, the view/sort pair and its separator follow paste's separator.
            List<string> BlankExp(bool extras)
            {
                var b = Seq("新建文件夹", "新建 (W)", "-", "粘贴", "-");
                if (extras) b.AddRange(new[] { "查看方式", "排序方式", "-" });
                b.AddRange(ai);
                b.AddRange(new[] { "复制当前文件夹路径", "在终端中打开", "在终端中打开（管理员）", "显示更多选项" });
                return b;
            }
            // Of the first three entries, each is split once on '|' and its trimmed first part
            // becomes the label, e.g. "A |b|c" gives "A"; entries without '|' are dropped rather
            // than replaced by later ones.
            var customs = VelteRix.Prototype.Storage.ConfigurationService.CurrentConfig.CustomAiCommands;
            if (customs != null)
                foreach (var s in customs.Take(3))
                {
                    var p = s.Split('|', 2);
                    if (p.Length == 2) ai.Add(p[0].Trim());
                }
            sb.AppendLine($"环境：VS Code 已装={vs}，自定义 AI 命令={ai.Count} 条");

            // ————— 期望菜单 —————
            var dirExp = Seq("打开", "在新标签中打开", "在终端中打开", "在终端中打开（管理员）");
            dirExp.AddRange(ai);
            dirExp.AddRange(vs ? new[] { "-", "添加到收藏", "添加到猫窝", "用 VS Code 打开" }
                                : new[] { "-", "添加到收藏", "添加到猫窝" });
            dirExp.AddRange(new[] { "-", "剪切", "复制", "重命名", "移到回收站", "-", "复制路径", "复制给 AI",
                                     "-", "[标签行]", "-", "显示更多选项" });

            var multiExp = Seq("打开", "打开方式...");
            if (vs) multiExp.Add("用 VS Code 打开");
            multiExp.AddRange(new[] { "-", "剪切", "复制", "重命名", "移到回收站", "-", "复制路径", "添加到猫窝", "复制给 AI",
                                       "-", "[标签行]", "-", "显示更多选项" });

            // ————— 各场景菜单项与期望一致 —————
            Check("单个文件", multiExp, FilesContextMenu.BuildItemLabels(false, 1, false, canPaste: false, hasSort: false));
            Check("单个文件夹", dirExp, FilesContextMenu.BuildItemLabels(false, 1, true, canPaste: false, hasSort: false));
            Check("多选（3 个文件）", multiExp, FilesContextMenu.BuildItemLabels(false, 3, false, canPaste: false, hasSort: false));
            // Both clipboard states expect the same labels: paste appears either way and only its
            // enabled state differs, which the loop below checks.
            Check("空白处（剪贴板有文件，列表视图含查看/排序）", BlankExp(true), FilesContextMenu.BuildItemLabels(true, 0, false, true, true));
            Check("空白处（剪贴板没文件，列表视图含查看/排序）", BlankExp(true), FilesContextMenu.BuildItemLabels(true, 0, false, false, true));
            Check("空白处（分栏/看板，无查看/排序）", BlankExp(false), FilesContextMenu.BuildItemLabels(true, 0, false, false, false));

            // 「粘贴」是否可用取决于剪贴板，这里按有/无文件各构建一次菜单核对
            foreach (var canPaste in new[] { true, false })
            {
                // The host has no selection and blank is true, so this is the blank-area menu;
                // First throws if no item is titled "粘贴", and the outer catch counts that as a
                // failure.
                using var menu = FilesContextMenu.Build(new TestHost(Array.Empty<string>()),
                    true, null, System.Drawing.Point.Empty, null, canPaste: canPaste);
                var paste = menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "粘贴");
                bool ok = paste.Enabled == canPaste;
                if (!ok) fail++;
                sb.AppendLine(((ok ? "PASS " : "FAIL ") + $"粘贴可用 = 剪贴板有文件（{canPaste}）：实际 {paste.Enabled}"));
            }

            // ————— 同一场景下，三种视图的菜单必须一致 —————
            using var lv = new FileListView();
            using var cv = new ColumnView();
            using var bv = new BoardView();
            IFilesMenuHost Host(int i, IReadOnlyList<string> paths) => i switch
            {
                0 => lv.CreateMenuHost(paths),
                1 => cv.CreateMenuHost(@"Z:\__zenith_stub__", paths),
                _ => bv.CreateMenuHost(@"Z:\__zenith_stub__", paths),
            };
            string stubDir = @"Z:\__zenith_stub__\folder0";
            string stubFile = @"Z:\__zenith_stub__\file0.bin";
            string stubFile2 = @"Z:\__zenith_stub__\file1.bin";
            // Folder status is decided by name, not the file system: any path containing "folder"
            // counts as a directory, so stubDir is a folder and both .bin paths are files.
            Func<string, bool> isDir = p => p.Contains("folder");

            var cases = new (string Name, bool Blank, string[] Paths)[]
            {
                ("单个文件", false, new[] { stubFile }),
                ("单个文件夹", false, new[] { stubDir }),
                ("多选", false, new[] { stubFile, stubFile2 }),
                ("空白处", true, Array.Empty<string>()),
            };
            string[] viewNames2 = { "列表", "分栏", "看板" };
            foreach (var c in cases)
            {
                var snapshots = new List<IReadOnlyList<string>>();
                for (int i = 0; i < 3; i++)
                {
                    // All three views build the same case with canPaste false; LabelsOf keeps menu
                    // order so snapshots compare element by element.
                    using var menu = FilesContextMenu.Build(Host(i, c.Paths), c.Blank, null, System.Drawing.Point.Empty, isDir, canPaste: false);
                    snapshots.Add(FilesContextMenu.LabelsOf(menu));
                }
                // "空白处"下，列表视图会额外多两项「查看方式/排序方式」，分栏/看板不会；
                // 因此比较对象是列表视图去掉这两项之后的结果。
                var trimmed = c.Blank ? snapshots[0].Where(s => N(s) != "查看方式" && N(s) != "排序方式").ToList()
                                       : snapshots[0].ToList();
                // 去掉这两项后，「粘贴」之后会留下连续两条分隔线，删掉多出的一条再比较。
                if (c.Blank)
                {
                    int i = trimmed.IndexOf("粘贴");
                    // Example: "粘贴 - 查看方式 排序方式 - …" becomes "粘贴 - - …" after filtering, and
                    // removing the second "-" gives the column and board shape; the bounds test
                    // prevents indexing past the end.
                    if (i >= 0 && i + 2 < trimmed.Count && trimmed[i + 1] == "-" && trimmed[i + 2] == "-") trimmed.RemoveAt(i + 2);
                }
                // The trimmed list is compared with the column view and the column view with the
                // board view, so all three must agree.
                bool same = trimmed.Select(N).SequenceEqual(snapshots[1].Select(N))
                         && snapshots[1].Select(N).SequenceEqual(snapshots[2].Select(N));
                if (!same) fail++;
                sb.AppendLine(((same ? "PASS " : "FAIL ") +
                    $"三个视图 host 一致：{c.Name}（{snapshots[0].Count}/{snapshots[1].Count}/{snapshots[2].Count} 项）"));
                if (!same)
                {
                    for (int i = 0; i < 3; i++)
                        sb.AppendLine($"   {viewNames2[i]}：" + string.Join(" | ", snapshots[i]));
                }
            }
        }
        catch (Exception ex) { fail++; sb.AppendLine("FAIL 异常：" + ex); }

        sb.Insert(0, (fail == 0 ? "ALL PASS" : $"FAIL {fail} 项") + Environment.NewLine);
        return sb.ToString();
    }

    internal static List<string> Seq(params string[] x) => x.ToList();

    /// <summary>
    /// 自检用的最小假宿主：菜单构建阶段不会调用这些成员（它们只在菜单项被点击时才用
    /// 到），所以空实现即可。避免为了一次自检去拉起一个真实的视图。
    /// </summary>
    private sealed class TestHost(IReadOnlyList<string> p) : IFilesMenuHost
    {
        public Control Owner => _o;
        private readonly Control _o = new();
        public string CurrentFolder => @"Z:\__zenith_stub__";
        public IReadOnlyList<string> SelectedPaths => p;
        public void OpenPaths(IReadOnlyList<string> paths) { }
        public void OpenInNewTab(string folder) { }
        public void BeginRename(string path) { }
        public void NewFolder() { }
        public void RefreshAfterChange() { }
        public bool IsTestInstance => false;
        public bool IsSearchMode => false;
        public IReadOnlyList<(string path, string title)>? SiblingFolders => null;
        public void Status(string message) { }
        public void MoveTo(string folder) { }
        public void CopyTo(string folder) { }
        public void AfterTagChange() { }
        public void AfterNewItem(string newPath) { }
        public void BeforeShellMenu() { }
        public void AfterShellMenu() { }
        public bool AddViewSortItems(ZenithContextMenuStrip menu) => false;
    }
}
