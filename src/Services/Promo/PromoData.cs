using System.Drawing;
using System.Drawing.Imaging;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services.Promo;

internal static class PromoData
{
    public const string StepsId = "promo_steps";
    public const string DemoCrumb = "此电脑 › 文档 › 天才猫演示";
    /// <summary>
    /// Holds an optional demo list of TileWindow objects. The class never reads or writes it
    /// itself.
    /// </summary>
    public static List<TileWindow>? DemoBoxList;
    public static string NotesRoot => Path.Combine(PromoDemo.Root, "demo_notes");

    static List<TileCustomItem>? _items;

    /// <summary>
    /// The match is ordinal and case-sensitive. Null returns false.
    /// </summary>
    public static bool IsDemoId(string? id) => id != null && id.StartsWith("promo_", StringComparison.Ordinal);

    /// <summary>
    /// Returns the cached list after the first call. Later calls get the same objects and the times
    /// computed then, so a caller that changes an item changes it for every later caller.
    /// </summary>
    public static List<TileCustomItem> BuildItems()
    {
        if (_items != null) return _items;
        var now = DateTime.Now;
        var today = DateTime.Today;
        var list = new List<TileCustomItem>();

        var a = NewItem("design", "和设计组过首页改版", "工作", "blue");
        a.ReminderTime = today.AddHours(10).AddMinutes(30);
        a.ReminderEnabled = true;
        var b = NewItem("call", "给供应商回电话", "工作", "orange");
        b.ReminderTime = now.AddMinutes(14).AddSeconds(52); // 演示一条"14 分钟后提醒"
        b.ReminderEnabled = true;
        var c = NewItem("steps", "新品上架流程", "工作", "green");
        // NewItem("steps") already produces "promo_steps". Setting it from StepsId keeps the id
        // tied to the same constant that names the note folder in EnsureDemoNotes.
        c.Id = StepsId;
        // The relative path matches the folder and note.md that EnsureDemoNotes writes beneath
        // NotesRoot.
        c.DetailFile = StepsId + "\\note.md";
        // Only the first step is done, matching the checked box in the markdown written by
        // EnsureDemoNotes.
        c.Steps = new List<TodoStepItem>
        {
            new() { Title = "准备主图 5 张", IsCompleted = true, CompletedAt = DateTime.UtcNow.AddMinutes(-30) },
            new() { Title = "填写标题和卖点" },
            new() { Title = "发给运营确认" },
            new() { Title = "上架后看一眼前台显示" },
        };
        c.ReminderTime = today.AddHours(16);
        c.ReminderEnabled = true;
        var d = NewItem("report", "交周报", "今日要事", "purple");
        var e = NewItem("life", "取干洗的衣服", "生活", "yellow");
        var f = NewItem("ssh", "服务器登录命令", "工作");
        f.IsPinned = true;
        var g = NewItem("cs", "客服话术", "工作");
        g.IsPinned = true;
        // 已完成一项
        var h = NewItem("standup", "晨会", "工作", "blue");
        h.ReminderTime = today.AddHours(9);
        h.IsCompleted = true;
        h.CompletedAt = DateTime.UtcNow.AddHours(-2);
        // The eight ordinary items go in before the three countdown entries, so list order is a
        // through h, then the events.
        list.AddRange(new[] { a, b, c, d, e, f, g, h });

        // 事项页：倒数日与纪念日
        var anni = today.AddDays(45).AddYears(-3);
        list.Add(Ev("ev_spring", "春节", TodoItemType.Countdown, DateTime.Today.AddDays(82), "#FF6B6B"));
        list.Add(Ev("ev_wedding", "结婚纪念日", TodoItemType.Anniversary, anni, "#FF4D8D"));
        list.Add(Ev("ev_launch", "项目上线", TodoItemType.Countdown, DateTime.Today.AddDays(12), "#0A84FF"));
        _items = list;
        return list;
    }

    /// <summary>
    /// Builds a countdown or anniversary entry under the fixed countdown tag. It overrides the
    /// default PriorityColor from NewItem with the given colour. Only anniversaries repeat yearly.
    /// </summary>
    static TileCustomItem Ev(string id, string title, TodoItemType type, DateTime target, string color)
    {
        var it = NewItem(id, title, "⏳ 倒数", color);
        it.ItemType = type;
        it.TargetDate = target;
        it.PriorityColor = color;
        it.IsAnniversaryRepeatYearly = type == TodoItemType.Anniversary;
        return it;
    }

    /// <summary>
    /// Prefixes every id with "promo_" and backdates creation three hours in UTC. The colour is
    /// optional, and without it ItemColor stays null.
    /// </summary>
    static TileCustomItem NewItem(string id, string title, string tag, string? color = null) =>
        new() { Id = "promo_" + id, Title = title, Tag = tag, ItemColor = color, PriorityColor = "#00DCA0",
            CreatedAt = DateTime.UtcNow.AddHours(-3) };

    // ---------- 步骤详情附件：真实 jpg + md ----------
    public static void EnsureDemoNotes()
    {
        // This folder name equals StepsId, which lines up with the item's DetailFile path.
        var dir = Path.Combine(NotesRoot, StepsId);
        var files = Path.Combine(dir, "files");
        Directory.CreateDirectory(files);
        var img = Path.Combine(files, "main.jpg");
        if (!File.Exists(img))
        {
            try
            {
                var src = Path.Combine(PromoDemo.DemoFiles, "海滩.jpg");
                using var orig = Image.FromFile(src);
                // Only downscales. A 3000-pixel-wide source gives s = 0.4 and a 1200-pixel-wide
                // copy. An 800-pixel source keeps s = 1 and its size.
                var s = Math.Min(1.0, 1200.0 / orig.Width);
                using var bmp = new Bitmap((int)(orig.Width * s), (int)(orig.Height * s), PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(orig, 0, 0, bmp.Width, bmp.Height);
                }
                bmp.Save(img, ImageFormat.Jpeg);
            }
            catch (Exception ex) { PromoDemo.Log("demo note image failed: " + ex.Message); }
        }
        var md = Path.Combine(dir, "note.md");
        // The note is written only when absent, so edits to an existing note survive.
        // UTF8Encoding(false) writes the file without a byte-order mark.
        if (!File.Exists(md))
            File.WriteAllText(md,
@"# 新品上架流程

按这个顺序走一遍，每一步完成就勾掉。

## 步骤

- [x] 准备主图 5 张
- [ ] 填写标题和卖点
- [ ] 发给运营确认
- [ ] 上架后看一眼前台显示

## 主图参考

![主图示例](files/main.jpg)

> 主图统一 1600 像素宽，留出上下 8% 的安全边距。
", new System.Text.UTF8Encoding(false));
    }

    // ---------- 文件系统快照 ----------
    public static string NavRoot => Path.Combine(PromoDemo.Root, "demo_nav");
    public static string PkgRoot => Path.Combine(PromoDemo.Root, "demo_pkgs");

    static string Sys(string rel) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), rel);

    /// <summary>
    /// The prefix test is case-insensitive and purely textual. Null and empty paths are not demo
    /// paths.
    /// </summary>
    public static bool IsDemoPath(string? p) => !string.IsNullOrEmpty(p) &&
        p.StartsWith(PromoDemo.Root, StringComparison.OrdinalIgnoreCase);

    // 演示路径没有注册为系统知识文件夹（FOLDERID GUID），GetFolderPath 解析不出来；
    // 拦一层把段名画成"此电脑 › 文档 › ..."的样子，系统文件夹仍走正常逻辑
    public static List<(string Title, string Path)>? DemoParts(string? path)
    {
        // Returning null tells callers to use their normal path handling. This happens when demo
        // mode is off or the path lies outside the demo root.
        if (!PromoDemo.Active || !IsDemoPath(path)) return null;
        var p = path!.TrimEnd('\\', '/');
        // Both leading crumbs point at the root itself, so clicking either one navigates there.
        var parts = new List<(string, string)> { ("此电脑", PromoDemo.Root), ("文档", PromoDemo.Root) };
        string anchor; string anchorTitle;
        // Checks the demo files folder first, then the nav root, then falls back to the root. Only
        // the demo files anchor adds its own titled crumb.
        if (p.StartsWith(PromoDemo.DemoFiles, StringComparison.OrdinalIgnoreCase)) { anchor = PromoDemo.DemoFiles; anchorTitle = "天才猫演示"; }
        else if (p.StartsWith(NavRoot, StringComparison.OrdinalIgnoreCase)) { anchor = NavRoot; anchorTitle = ""; }
        else { anchor = PromoDemo.Root; anchorTitle = ""; }
        var cur = anchor;
        if (anchorTitle.Length > 0) parts.Add((anchorTitle, cur));
        // If the path equals the anchor, rest is empty and no segment crumbs are added.
        var rest = p.Length > anchor.Length ? p[anchor.Length..].Trim('\\', '/') : "";
        // Each segment gets a cumulative path. For NavRoot\下载\a the crumbs are 此电脑, 文档, (下载,
        // NavRoot\下载) and (a, NavRoot\下载\a).
        foreach (var seg in rest.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            cur = Path.Combine(cur, seg);
            parts.Add((seg, cur));
        }
        return parts;
    }

    public static string? DemoTitle(string? path)
    {
        var parts = DemoParts(path);
        // Returns the last crumb's title. For the demo root itself that is 文档.
        return parts == null ? null : parts[^1].Title;
    }

    /// <summary>
    /// Creates the four navigation folders and the package folder. Each installer is a zero-byte
    /// file, written only when missing.
    /// </summary>
    public static void EnsureDemoNav()
    {
        foreach (var sub in new[] { "下载", "文档", "图片", "项目" })
            Directory.CreateDirectory(Path.Combine(NavRoot, sub));
        Directory.CreateDirectory(PkgRoot);
        foreach (var pkg in new[] { "DemoSetup.exe", "StudioInstaller.exe" })
        {
            var f = Path.Combine(PkgRoot, pkg);
            if (!File.Exists(f)) File.WriteAllBytes(f, Array.Empty<byte>());
        }
    }

    /// <summary>
    /// These paths exist on disk only after EnsureDemoNav has run, except FolderDesign, which sits
    /// under DemoFiles.
    /// </summary>
    public static string FolderDownloads => Path.Combine(NavRoot, "下载");
    public static string FolderDocs => Path.Combine(NavRoot, "文档");
    public static string FolderPics => Path.Combine(NavRoot, "图片");
    public static string FolderProjects => Path.Combine(NavRoot, "项目");
    public static string FolderDesign => Path.Combine(PromoDemo.DemoFiles, "设计稿");

    // 常用与置顶
    public static IReadOnlyList<VelteRix.Prototype.Services.Files.FavItem> Favs(string fileName)
    {
        // Runs first so the favourite folders exist before they are listed.
        EnsureDemoNav();
        var l = new List<VelteRix.Prototype.Services.Files.FavItem>();
        int o = 0;
        // Each call uses the running counter o for id, order and fake statistics. The third entry
        // (o = 2) gets id promo_fav_2, was added 28 days ago, has 18 opens and was last opened 6
        // hours ago.
        void k(string path, string label, string group = "常用")
        {
            l.Add(new VelteRix.Prototype.Services.Files.FavItem
            {
                Id = "promo_fav_" + o, Path = path, Label = label, Group = group, Order = o,
                Added = DateTime.Now.AddDays(-30 + o), OpenCount = 20 - o,
                LastOpened = DateTime.Now.AddHours(-o * 3)
            });
            o++;
        }
        k(FolderDownloads, "下载");
        k(FolderDocs, "文档");
        k(FolderPics, "图片");
        k(FolderDesign, "设计稿");
        // The favorites.json request gets nine entries, including system programs in the 工作 group.
        // Any other file name gets the same first four folders plus 项目, so five in all.
        if (fileName == "favorites.json")
        {
            k(FolderProjects, "项目");
            k(Sys("notepad.exe"), "记事本");
            k(Sys("calc.exe"), "计算器", "工作");
            k(Sys("mspaint.exe"), "画图", "工作");
            k(Sys(@"WindowsPowerShell\v1.0\powershell.exe"), "终端", "工作");
        }
        else k(FolderProjects, "项目");
        return l;
    }

    // 最近文件夹
    public static IReadOnlyList<VelteRix.Prototype.Services.Files.RecentFolderItem> RecentFolders()
    {
        EnsureDemoNav();
        var now = DateTime.Now;
        // Entries are ordered newest first. The 灵感 folder under DemoFiles is not created by
        // EnsureDemoNav.
        return new List<VelteRix.Prototype.Services.Files.RecentFolderItem>
        {
            new VelteRix.Prototype.Services.Files.RecentFolderItem { Path = FolderDesign, LastOpened = now.AddMinutes(-12) },
            new VelteRix.Prototype.Services.Files.RecentFolderItem { Path = Path.Combine(PromoDemo.DemoFiles, "灵感"), LastOpened = now.AddMinutes(-47) },
            new VelteRix.Prototype.Services.Files.RecentFolderItem { Path = FolderProjects, LastOpened = now.AddHours(-3) },
            new VelteRix.Prototype.Services.Files.RecentFolderItem { Path = FolderPics, LastOpened = now.AddHours(-5) },
            new VelteRix.Prototype.Services.Files.RecentFolderItem { Path = FolderDocs, LastOpened = now.AddDays(-1).AddHours(-2) },
            new VelteRix.Prototype.Services.Files.RecentFolderItem { Path = FolderDownloads, LastOpened = now.AddDays(-2) },
        };
    }

    // 最近文件：按"修改时间"排
    public static List<VelteRix.Prototype.Services.Files.FileEntry> RecentFiles()
    {
        var now = DateTime.Now;
        // Each tuple holds a file name and minutes since modification. The minutes grow by 41 per
        // entry from 9, so the array is already newest first.
        var l = new (string N, int M)[]
        {
            ("2026 品牌手册.pdf", 9), ("发布会讲稿.docx", 50), ("Q4 预算.xlsx", 91),
            ("天空.jpg", 132), ("鲸鱼.jpg", 173), ("产品演示.mp4", 214),
            ("云端.jpg", 255), ("海滩.jpg", 296), ("封面.jpg", 337),
        };
        var list = new List<VelteRix.Prototype.Services.Files.FileEntry>();
        for (int i = 0; i < l.Length; i++)
        {
            var p = Path.Combine(PromoDemo.DemoFiles, l[i].N);
            // Every entry reports the same 81920-byte size and Normal attributes. File existence
            // is not checked.
            list.Add(new VelteRix.Prototype.Services.Files.FileEntry(p, l[i].N, 81920,
                now.AddMinutes(-l[i].M), false, FileAttributes.Normal));
        }
        return list;
    }

    // 最近程序：系统里存在的才加入
    public static List<UI.Nest.RecentProgramItem> RecentPrograms()
    {
        var now = DateTime.Now;
        var l = new List<UI.Nest.RecentProgramItem>();
        // Programs missing from the system folder are silently skipped, so the list can hold
        // anywhere from none to all six entries.
        void add(string name, string rel, int mins)
        {
            var p = Sys(rel);
            if (File.Exists(p)) l.Add(new UI.Nest.RecentProgramItem { Name = name, Path = p, LastRun = now.AddMinutes(-mins) });
        }
        add("记事本", "notepad.exe", 6);
        add("计算器", "calc.exe", 38);
        add("画图", "mspaint.exe", 95);
        add("终端", @"WindowsPowerShell\v1.0\powershell.exe", 180);
        add("任务管理器", "Taskmgr.exe", 400);
        add("资源监视器", "resmon.exe", 1500);
        return l;
    }

    // ---------- 安装包工具箱 ----------
    public static TileConfig PackagesBoxConfig()
    {
        // The package files must exist before tile items point at them.
        EnsureDemoNav();
        var c = new TileConfig
        {
            Id = "promo_tile_pkgs", Title = "安装包", Type = TileType.IconBox,
            Width = 360, Height = 260, X = -6000, Y = -6000,
            SkinStyle = "softui", ThemeColorHex = "#0A84FF", InNest = true,
            ActiveCategory = "程序"
        };
        foreach (var pkg in new[] { "DemoSetup.exe", "StudioInstaller.exe" })
            c.Items.Add(new TileCustomItem { Id = "promo_p_" + pkg, Title = Path.GetFileNameWithoutExtension(pkg), FilePath = Path.Combine(PkgRoot, pkg) });
        return c;
    }

    // ---------- 快捷键 Alt+1~5 ----------
    static IReadOnlyList<QuickKeyItem>? _quickKeys;

    public static IReadOnlyList<QuickKeyItem> QuickKeys()
    {
        // The list is cached like BuildItems, so the demo folders and files are ensured only on
        // the first call.
        if (_quickKeys != null) return _quickKeys;
        EnsureDemoNav();
        PromoDemo.EnsureDemoFiles();
        const uint alt = 1; // MOD_ALT
        var l = new List<QuickKeyItem>();
        void add(int pos, string name, string path, bool folder) => l.Add(new QuickKeyItem
        {
            Position = pos, KeyLabel = "Alt+" + pos, Modifiers = alt, VirtualKey = (uint)(0x30 + pos),
            TargetType = folder ? QuickKeyTargetType.Folder : QuickKeyTargetType.File,
            TargetPath = path, DisplayName = name, Enabled = true, Status = QuickKeyStatus.Normal
        });
        add(1, "记事本", Sys("notepad.exe"), false);
        // Folder shortcuts get an empty display name, while program shortcuts are named.
        add(2, "", FolderDesign, true);
        add(3, "终端", Sys(@"WindowsPowerShell\v1.0\powershell.exe"), false);
        add(4, "计算器", Sys("calc.exe"), false);
        add(5, "", FolderDownloads, true);
        _quickKeys = l;
        return l;
    }

    // ---------- 活宝盒 ----------
    static TileCustomItem FileItem(string name, bool dir = false)
    {
        var p = Path.Combine(PromoDemo.DemoFiles, name);
        // Directories keep their full name as title, while files lose the extension. FilePath is
        // built without checking that the file exists.
        return new TileCustomItem { Id = "promo_f_" + name, Title = dir ? name : Path.GetFileNameWithoutExtension(name), FilePath = p, IsDirectory = dir };
    }

    /// <summary>
    /// Accepts only the three tile names in the switch and throws ArgumentException for any other
    /// name. It ensures the demo files first, because the icon boxes point into DemoFiles.
    /// </summary>
    public static TileConfig TileConfigFor(string name)
    {
        PromoDemo.EnsureDemoFiles();
        var c = new TileConfig
        {
            Id = "promo_tile_" + name, X = -6000, Y = -6000,
            SkinStyle = "softui", ThemeColorHex = "#0A84FF", OpacityPercent = 92, BlurBackground = true
        };
        string[] items;
        switch (name)
        {
            case "box_tile_design":
                c.Title = "设计素材"; c.Type = TileType.IconBox; c.Width = 360; c.Height = 330;
                c.ShowCategoryBar = true; c.ActiveCategory = "图片";
                items = new[] { "天空.jpg", "鲸鱼.jpg", "云端.jpg", "海滩.jpg", "沙滩.jpg", "深蓝.jpg", "海边日落.jpg", "封面.jpg" };
                foreach (var n in items) c.Items.Add(FileItem(n));
                c.Items.Add(FileItem("设计稿", true));
                break;
            case "box_tile_docs":
                c.Title = "工作文档"; c.Type = TileType.IconBox; c.Width = 360; c.Height = 250;
                c.ShowCategoryBar = true; c.ActiveCategory = "文档";
                items = new[] { "2026 品牌手册.pdf", "Q4 预算.xlsx", "发布会讲稿.docx" };
                foreach (var n in items) c.Items.Add(FileItem(n));
                c.Items.Add(FileItem("产品演示.mp4"));
                break;
            case "home_panel":
                c.Title = "天才猫桌面"; c.Type = TileType.TodoBox;
                c.HasDesktopAssistantHome = true; c.ActiveTodoTag = "主页";
                c.Width = 340; c.Height = 305; c.OpacityPercent = 88;
                break;
            default: throw new ArgumentException("unknown tile shot " + name);
        }
        return c;
    }

    // ---------- 壁纸：深蓝水面 ----------
    public static Bitmap? WallpaperFor(int w, int h)
    {
        try
        {
            var path = Path.Combine(PromoDemo.DemoFiles, "深蓝.jpg");
            using var src = Image.FromFile(path);
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(bmp);
            // 小图会被底盘原样拉伸，底盘是插值出来的 —— 这里先在小图上模糊再放大
            var sw = Math.Max(6, w / 45);
            var sh = Math.Max(6, h / 45);
            using var tiny = new Bitmap(sw, sh);
            using (var tg = Graphics.FromImage(tiny))
            {
                tg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Uses the larger scale factor so the source covers the tiny bitmap completely. It
                // is centred, and the overflow on one axis is cropped evenly on both sides.
                var scale = Math.Max((double)sw / src.Width, (double)sh / src.Height);
                var dw = src.Width * scale; var dh = src.Height * scale;
                tg.DrawImage(src, (float)((sw - dw) / 2), (float)((sh - dh) / 2), (float)dw, (float)dh);
            }
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Bicubic upscaling of the 42×24 image spreads every pixel across about 45 target
            // pixels, which gives the soft, blurred look.
            g.DrawImage(tiny, new Rectangle(0, 0, w, h));
            return bmp;
        }
        catch { return null; }
    }
}
