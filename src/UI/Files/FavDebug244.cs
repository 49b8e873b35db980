#if FAV_DEBUG
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Nest;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// #244 天才猫文件收藏联动——验收自测。
/// 只在编译常量 FAV_DEBUG 时编译，不进 release。
///   --fav244      只读检查 + 联动实测 + 截图（不碰真实收藏数据）
///   --fav244real  真实鼠标右键自测（另收集时机日志）
/// </summary>
internal static class FavDebug244
{
    private const string TestFolder = @"E:\AI\桌面\__fav244_test_folder__";
    private const string TestFile = @"E:\AI\桌面\__fav244_test_folder__\fav244_test_file.txt";
    private const string ShotFolder = @"E:\AI\桌面\ProjectZenith\_to_delete";
    private const string ProjectDirFav = @"E:\AI\桌面\ProjectZenith";

    private const BindingFlags Bf = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint dwData, UIntPtr dwExtraInfo);
    [DllImport("user32.dll")] private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
    private const uint MOUSE_RIGHTDOWN = 0x0008, MOUSE_RIGHTUP = 0x0010;
    private const byte VK_ESCAPE = 0x1B;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    // ----------------------------------------------------------------
    // 模式一：--fav244  联动实测
    // ----------------------------------------------------------------
    public static void Run(string dir, string logPath)
    {
        string configDir = ConfigurationService.ConfigDir;
        string favPath = Path.Combine(configDir, "files", "favorites.json");
        string filesFavPath = Path.Combine(configDir, "files", "files_favorites.json");
        string migratePath = Path.Combine(configDir, "files_fav_migrate.log");
        void G(string s) => File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] {s}{Environment.NewLine}", Encoding.UTF8);

        G("== fav244 开始 ==");
        G($"开始 favorites.json md5={Md5(favPath)}");

        int filesCountBefore = FilesFavStore.GetAll().Count;
        int nestCountBefore = FavStore.GetAll().Count;
        G($"开始 files_favorites.json md5={Md5(filesFavPath)} 条数={filesCountBefore}；猫窝收藏条数={nestCountBefore}");
        G("迁移日志：" + (File.Exists(migratePath) ? File.ReadAllText(migratePath, Encoding.UTF8).TrimEnd() : "(无)"));
        G("天才猫文件收藏：" + Describe(FilesFavStore.GetAll()));
        G("猫窝收藏：" + Describe(FavStore.GetAll()));

        try
        {
            // A. 双向联动：存储层
            FilesFavStore.Add(TestFolder, name: "测试244", group: "常用");
            G($"A1 天才猫文件加测试文件夹：files含={FilesFavStore.IsFavorite(TestFolder)} 猫窝含={FavStore.IsFavorite(TestFolder)}（期望 true / false）");
            FavStore.Add(TestFile, name: "测试244文件", group: "常用");
            G($"A2 猫窝加测试文件：猫窝含={FavStore.IsFavorite(TestFile)} files含={FilesFavStore.IsFavorite(TestFile)}（期望 true / false）");

            FilesFavStore.Remove(TestFolder);
            G($"A3 天才猫文件取消测试文件夹：files含={FilesFavStore.IsFavorite(TestFolder)} 猫窝含={FavStore.IsFavorite(TestFolder)}（期望 false / false）；猫窝里的测试文件仍在={FavStore.IsFavorite(TestFile)}（期望 true）");

            // B. 右键菜单项
            using (var menu = new ZenithContextMenuStrip(!FinderTheme.Dark))
            {
                NestInterop.AddMenuItem(menu, TestFolder, msg => G($"   状态条：{msg}"));
                G("B1 测试文件夹（不在猫窝）菜单项：" + DescribeItems(menu));
                var fav = menu.Items.OfType<ToolStripMenuItem>().First();
                G("B2 子菜单分组：" + string.Join("、", fav.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text)));

                // 点「工作」
                fav.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "工作").PerformClick();
                G($"B3 点「工作」后：猫窝含={FavStore.IsFavorite(TestFolder)} 分组={FavStore.GetAll().FirstOrDefault(x => x.Path == TestFolder)?.Group} files含={FilesFavStore.IsFavorite(TestFolder)}（期望 true / 工作 / false）");
            }
            using (var menu2 = new ZenithContextMenuStrip(!FinderTheme.Dark))
            {
                NestInterop.AddMenuItem(menu2, TestFolder, msg => G($"   状态条：{msg}"));
                G("B4 测试文件夹（已在猫窝）菜单项：" + DescribeItems(menu2));
                menu2.Items.Cast<ToolStripItem>().First(i => i.Text == "从猫窝移除").PerformClick();
                G($"B5 点「从猫窝移除」后：猫窝含={FavStore.IsFavorite(TestFolder)}（期望 false）");
            }
        }
        catch (Exception ex) { G("测试异常：" + ex); }
        finally
        {
            FavStore.Remove(TestFile);
            FavStore.Remove(TestFolder);
            FilesFavStore.Remove(TestFolder);
            G($"清理完成：files条数={FilesFavStore.GetAll().Count}（开始 {filesCountBefore}）；猫窝条数={FavStore.GetAll().Count}（开始 {nestCountBefore}）");
        }

        G($"结束 favorites.json md5={Md5(favPath)}");
        G($"结束 files_favorites.json md5={Md5(filesFavPath)}");
        G("结束 天才猫文件收藏：" + Describe(FilesFavStore.GetAll()));

        Shots(dir, G);
        G("== fav244 结束 ==");
    }

    // ----------------------------------------------------------------
    // 模式二：--fav244real  真实鼠标验证右键入口
    // ----------------------------------------------------------------
    public static void RunReal(string dir, string logPath)
    {
        string configDir = ConfigurationService.ConfigDir;
        string favPath = Path.Combine(configDir, "files", "favorites.json");
        string filesFavPath = Path.Combine(configDir, "files", "files_favorites.json");
        void L(string s) => File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] {s}{Environment.NewLine}", Encoding.UTF8);

        L("== favreal 开始 ==");
        L($"开始 favorites.json md5={Md5(favPath)}");
        L($"开始 files_favorites.json md5={Md5(filesFavPath)}");

        try
        {
            // 打开天才猫文件并定位到测试目录（有文件夹有文件）
            FileManager.Open(ShotFolder);
            var win = FileManager.Window ?? throw new InvalidOperationException("没有天才猫文件窗口");
            Wait(() => win.AllItems.Count > 0, 8000);
            win.Activate();
            Pump(3000);
            var lv = win.ListView;

            var side = FindChild<SideBar>(win);
            var bar = FindChild<FavBar>(win);
            L($"控件：列表={lv != null} 侧边栏={side != null} 顶部收藏栏={bar != null}");

            // -- 截整窗 + 记录控件坐标 -----------------------------
            L($"窗口 Bounds={win.Bounds} 状态={win.WindowState} 列表屏幕={lv.PointToScreen(Point.Empty)} 列表大小={lv.Size} 侧边栏屏幕={side?.PointToScreen(Point.Empty)} 侧边栏大小={side?.Size}");
            Save(Program.CaptureWindowReal(win, null), Path.Combine(dir, "real_00_window.png"));

            // -- 真实右键 文件夹 -----------------------------------
            int fi = IndexOf(win.AllItems, e => e.IsDirectory);
            if (fi >= 0)
            {
                lv.EnsureVisible(fi);
                Pump(300);                    // 等布局稳定
                L($"文件夹行：EnsureVisible 完成，列表视图={lv.View} 项数={lv.VirtualListSize}");
                var rect = lv.GetItemRect(fi, ItemBoundsPortion.Entire);
                L($"文件夹行：rect={rect}");
                var screen = lv.PointToScreen(new Point(rect.Left + rect.Width / 3, rect.Top + rect.Height / 2));
                RealRightClick(screen, L);
                ShowMenuAndSub(dir, "real_folder", screen, "文件夹 " + win.AllItems[fi].Name, L);
            }
            else L("没有文件夹可右键");

            // -- 真实右键 文件 -------------------------------------
            int fj = IndexOf(win.AllItems, e => !e.IsDirectory);
            if (fj >= 0)
            {
                lv.EnsureVisible(fj);
                Pump(300);
                var rect = lv.GetItemRect(fj, ItemBoundsPortion.Entire);
                var screen = lv.PointToScreen(new Point(rect.Left + rect.Width / 3, rect.Top + rect.Height / 2));
                RealRightClick(screen, L);
                ShowMenuAndSub(dir, "real_file", screen, "文件 " + win.AllItems[fj].Name, L);
            }

            // -- 真实右键 侧边栏收藏项 ------------------------------
            if (side != null)
            {
                Pump(800);
                var rows = ((System.Collections.IEnumerable)Fld(side, "_rows")).Cast<object>().ToList();
                int scroll = (int)Fld(side, "_scrollY");
                var target = rows.FirstOrDefault(r => (string?)Fld(r, "FavId") != null && (string?)Fld(r, "Text") == "AI");
                if (target != null)
                {
                    var b = (Rectangle)Fld(target, "Bounds");
                    var screen = side.PointToScreen(new Point(b.Left + b.Width / 2, b.Top + b.Height / 2 - scroll));
                    RealRightClick(screen, L);
                    ShowMenuAndSub(dir, "real_sidebar", screen, "侧边栏收藏 AI", L);
                }
                else L("侧边栏没有找到收藏项 AI");
            }

            // -- 顶部收藏栏 ----------------------------------------
            if (bar == null) L("顶部收藏栏 FavBar 未挂载在天才猫文件窗口上（代码里没有 new FavBar），无法真实右键");

            // 收尾：回到 ProjectZenith
            FileManager.Open(ProjectDirFav);
            Pump(1000);
            L("已导航回 E:\\AI\\桌面\\ProjectZenith");
        }
        catch (Exception ex) { L("真实鼠标自测异常：" + ex); }

        L($"结束 favorites.json md5={Md5(favPath)}");
        L($"结束 files_favorites.json md5={Md5(filesFavPath)}");
        L("== favreal 结束 ==");
    }

    // 想办法把弹出的菜单收起来
    private static void EscapeAll()
    {
        for (int i = 0; i < 2; i++)
        {
            keybd_event(VK_ESCAPE, 0, 0, UIntPtr.Zero);
            keybd_event(VK_ESCAPE, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            Pump(250);
        }
    }

    /// <summary>弹出菜单截图 + 悬停子菜单截图，再 Esc 关掉</summary>
    private static void ShowMenuAndSub(string dir, string tag, Point at, string what, System.Action<string> L)
    {
        var menu = ZenithContextMenuStrip.LastOpened;
        if (menu is not { Visible: true }) { L(what + "：没有弹出菜单"); return; }
        L(what + "：真实右键弹出菜单，项 = " + DescribeItems(menu));
        Save(ScreenRegion(at, 340, 760), Path.Combine(dir, tag + "_menu.png"));

        var item = menu.Items.Cast<ToolStripItem>().FirstOrDefault(i => i.Text == "添加到猫窝") as ToolStripMenuItem;
        if (item == null) { L("  没有「添加到猫窝」项，只截了菜单"); EscapeAll(); return; }
        L($"  父项 Bounds={item.Bounds}");

        // 鼠标按 12 步平滑移到「添加到猫窝」上，模拟真实鼠标操作
        var curPos = menu.PointToScreen(new Point(item.Bounds.Left + item.Bounds.Width / 2,
                                                  item.Bounds.Top + item.Bounds.Height / 2));
        var pos = menu.PointToScreen(item.Bounds.Location);
        var start = Cursor.Position;
        for (int i = 1; i <= 12; i++)
        {
            var x = start.X + (curPos.X - start.X) * i / 12;
            var y = start.Y + (curPos.Y - start.Y) * i / 12;
            SetCursorPos(x, y);
            Pump(30);
        }

        // 等子菜单弹出，最多等 1500ms
        bool ok = false;
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 1500 && !ok)
        {
            Application.DoEvents();
            Thread.Sleep(30);
            ok = item.DropDown.Visible;
        }
        Pump(400);
        L($"  真实鼠标移到「添加到猫窝」，悬停后子菜单可见={item.DropDown.Visible}（用时 {sw.ElapsedMilliseconds}ms），父项屏幕位置={pos}");
        var sub = ScreenRegion(pos, 720, 460);
        Save(sub, Path.Combine(dir, tag + "_submenu.png"));

        EscapeAll();
        L($"  已按 Esc 关闭，菜单可见={menu.Visible}");
    }

    // 真实鼠标右键点击
    private static void RealRightClick(Point screen, Action<string> L)
    {
        var sw = Stopwatch.StartNew();

        // 记录右键前最后弹出的菜单
        var before = ZenithContextMenuStrip.LastOpened;

        bool ok = SetCursorPos(screen.X, screen.Y);
        Pump(250);
        L($"  右键：目标={screen} SetCursorPos={ok} 当前光标={Cursor.Position}");
        mouse_event(MOUSE_RIGHTDOWN, 0, 0, 0, UIntPtr.Zero);
        Pump(60);
        mouse_event(MOUSE_RIGHTUP, 0, 0, 0, UIntPtr.Zero);
        Wait(() => { var m = ZenithContextMenuStrip.LastOpened; return m is { Visible: true } && m != before; }, 30000);
        L($"  右键后：新菜单出现={ZenithContextMenuStrip.LastOpened is { Visible: true } m && m != before} 用时={sw.ElapsedMilliseconds}ms");
        Pump(300);
    }

    // ----------------------------------------------------------------
    // 工具
    // ----------------------------------------------------------------
    private static object? Fld(object o, string name) => o.GetType().GetField(name, Bf)!.GetValue(o);

    private static int IndexOf(IReadOnlyList<FileEntry> items, Func<FileEntry, bool> pred)
    {
        for (int i = 0; i < items.Count; i++) if (pred(items[i])) return i;
        return -1;
    }

    private static T? FindChild<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T hit) return hit;
            var deep = FindChild<T>(c);
            if (deep != null) return deep;
        }
        return null;
    }

    // ----------------------------------------------------------------
    // 截图（--fav244 模式）
    // ----------------------------------------------------------------
    private static void Shots(string dir, Action<string> L)
    {
        try
        {
            FileManager.Open(ShotFolder);
            var win = FileManager.Window;
            if (win == null) { L("截图：没有天才猫文件窗口"); return; }
            Wait(() => win.AllItems.Count > 0, 8000);
            win.Activate();
            Pump(800);
            Save(Program.CaptureWindowReal(win, null), Path.Combine(dir, "fav244_files_window.png"));
            L($"截图 fav244_files_window.png 项数={win.AllItems.Count}");

            // 右键菜单：用列表里的某个项的右键菜单
            var lv = win.ListView;
            var folder = win.AllItems.FirstOrDefault(e => e.IsDirectory);
            var file = win.AllItems.FirstOrDefault(e => !e.IsDirectory);

            var at = win.PointToScreen(new Point(win.ClientSize.Width / 2, 120));
            if (folder != null)
            {
                var pos = new Point(at.X - 120, at.Y);
                lv.ShowContextMenu(pos, folder);
                Pump(600);
                Save(ScreenRegion(pos, 340, 760), Path.Combine(dir, "fav244_menu_folder.png"));
                L("截图 fav244_menu_folder.png 右键 " + folder.Name);
            }
            if (file != null)
            {
                var pos = new Point(at.X + 260, at.Y);
                lv.ShowContextMenu(pos, file);
                Pump(600);
                Save(ScreenRegion(pos, 340, 760), Path.Combine(dir, "fav244_menu_file.png"));
                L("截图 fav244_menu_file.png 右键 " + file.Name);
            }

            // 子菜单分组
            if (file != null)
            {
                var pos = new Point(at.X + 260, at.Y + 420);
                using (var one = new ZenithContextMenuStrip(!FinderTheme.Dark))
                {
                    NestInterop.AddMenuItem(one, file.FullPath);
                    var fav = one.Items.OfType<ToolStripMenuItem>().FirstOrDefault();
                    one.Show(pos);
                    fav?.ShowDropDown();
                    Pump(600);
                    Save(ScreenRegion(pos, 620, 420), Path.Combine(dir, "fav244_menu_submenu.png"));
                    L("截图 fav244_menu_submenu.png");
                    one.Close();
                }
            }

            // 猫窝：常用 / 工作
            var nest = NestWindow.Instance;
            nest.ShowFromHotkey();
            Pump(1000);
            Save(Program.CaptureWindowReal(nest, null), Path.Combine(dir, "fav244_nest.png"));
            L("截图 fav244_nest.png（常用）");
            SetNestGroup(nest, "工作", L);
            Pump(800);
            Save(Program.CaptureWindowReal(nest, null), Path.Combine(dir, "fav244_nest_work.png"));
            L("截图 fav244_nest_work.png（工作）");
            SetNestGroup(nest, "常用", L);
            NestWindow.ToggleFromHotkey();
        }
        catch (Exception ex) { L("截图异常：" + ex); }
    }

    /// <summary>切猫窝分组（通过反射从外部调）</summary>
    private static void SetNestGroup(NestWindow w, string group, Action<string> L)
    {
        var t = typeof(NestWindow);
        t.GetField("_activeGroup", Bf)?.SetValue(w, group);
        t.GetField("_selRow", Bf)?.SetValue(w, -1);
        var reload = t.GetMethod("ReloadData", Bf, null, Type.EmptyTypes, null);
        var layout = t.GetMethod("UpdateLayoutAndSize", Bf, null, Type.EmptyTypes, null);
        L($"切换猫窝分组到「{group}」：ReloadData={reload != null} UpdateLayoutAndSize={layout != null}");
        reload?.Invoke(w, null);
        layout?.Invoke(w, null);
        w.Invalidate();
    }

    // ----------------------------------------------------------------
    // 输出
    // ----------------------------------------------------------------
    private static string Describe(IEnumerable<FavItem> items)
        => string.Join(" | ", items.Select(x => $"{x.DisplayName}<{x.Path}>[{x.Group}]"));

    private static string DescribeItems(ToolStrip menu)
        => string.Join(" / ", menu.Items.Cast<ToolStripItem>().Select(i => i.Text));

    private static Bitmap ScreenRegion(Point at, int w, int h)
    {
        var screen = Screen.FromPoint(at).Bounds;
        var r = Rectangle.Intersect(new Rectangle(at.X - 6, at.Y - 6, w, h), screen);
        var bmp = new Bitmap(r.Width, r.Height);
        using var g = Graphics.FromImage(bmp);
        g.CopyFromScreen(r.Location, Point.Empty, r.Size);
        return bmp;
    }

    private static void Save(Bitmap bmp, string path)
    {
        using (bmp) bmp.Save(path, ImageFormat.Png);
    }

    private static void Pump(int ms)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
    }

    private static void Wait(Func<bool> cond, int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        while (!cond() && sw.ElapsedMilliseconds < timeoutMs) { Application.DoEvents(); Thread.Sleep(50); }
    }

    private static string Md5(string path)
    {
        try
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            using var fs = File.OpenRead(path);
            return Convert.ToHexString(md5.ComputeHash(fs)).ToLowerInvariant();
        }
        catch (Exception ex) { return "ERR " + ex.Message; }
    }
}
#endif
