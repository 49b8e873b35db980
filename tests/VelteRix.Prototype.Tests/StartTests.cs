/*
 * Starts the program as real processes through ProgramRun and checks what a resident instance does
 * when a second start forwards an action, an --open, --nest or --files request, or when a window
 * message is posted to it. It also checks the one-shot switches --restore-desktop,
 * --enable-startup, --disable-startup and --diag-desktop. Results are read back from the boot log,
 * the saved zenith_state.json, registry value files under the run's home and window files in its
 * run directory. StartResident and WaitFor handle the timing: a resident is used only once its
 * boot log shows the message pump, and saved state is polled because the resident writes it on its
 * own.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace VelteRix.Prototype.Tests;

public class StartTests
{
    [Fact]
    public void ResidentProgramBootsToItsMessagePumpAndExitsOnActionExitFromASecondStart()
    {
        using var run = new ProgramRun();
        var resident = run.Start();
        run.WaitForPump();
        Assert.Contains("Entering message pump", run.ReadBootLog());

        // A second start with --action exit must itself end with code 0 and make the resident
        // leave its pump and finish cleanup, which the next checks read back from the same boot
        // log.
        var second = run.Run(30000, "--action", "exit");
        Assert.Equal(0, second.ExitCode);
        var first = run.Wait(resident, 30000);
        Assert.Equal(0, first.ExitCode);
        Assert.Contains("Message pump exited.", run.ReadBootLog());
        Assert.Contains("Cleanup finished.", run.ReadBootLog());

        // A desktop mascot shown at start (panel home mode) stays enabled through the exit, so it comes back next time.
        using var withMascot = new ProgramRun();
        File.WriteAllText(Path.Combine(withMascot.DataDir, "zenith_state.json"), "{\"Pet\":{\"HomeMode\":\"panel\"},\"Tiles\":[{\"Id\":\"t1\",\"Title\":\"盒子\"}]}");
        // The mascot config sits under Home/.config/Zenith, not under DataDir, so its folder must
        // be created before the file is written.
        string mascotConfig = Path.Combine(withMascot.Home, ".config", "Zenith", "mascot_config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(mascotConfig)!);
        File.WriteAllText(mascotConfig, "{\"IsEnabled\":true}");
        var mascotResident = StartResident(withMascot);
        Assert.Equal(0, withMascot.Run(30000, "--action", "exit").ExitCode);
        Assert.Equal(0, withMascot.Wait(mascotResident, 30000).ExitCode);
        // After exit the config is read back: a LocationX of 0 or more shows the window position
        // was written, and IsEnabled must still be true.
        var saved = JsonDocument.Parse(File.ReadAllText(mascotConfig)).RootElement;
        Assert.True(saved.GetProperty("LocationX").GetInt32() >= 0, "saved from the shown mascot window");
        Assert.True(saved.GetProperty("IsEnabled").GetBoolean());
    }

    /// <summary>
    /// Twelve tray action names, forwarded one by one; exit is left out because the resident must
    /// still be running after the loop.
    /// </summary>
    static readonly string[] ActionNames = { "tidy", "new_todo", "new_box", "new_portal", "toggle_icons", "toggle_boxes", "search", "quick", "settings", "history", "peek_dock", "desktop_menu" };

    [Fact]
    public void EveryTrayActionNameIsForwardedToTheResidentInstanceAndRunThere()
    {
        using var run = new ProgramRun();
        var resident = StartResident(run);
        // Tile count before any action, so the two boxes that tidy and new_box add can be checked
        // as a difference.
        int tiles = Tiles(run).Count;
        foreach (var name in ActionNames)
        {
            // Boot lines are counted before each forward; an unchanged count afterwards shows the
            // second process handed the action over without booting.
            int boots = BootLines(run);
            Assert.Equal(0, run.Run(30000, "--action", name).ExitCode);
            Assert.Equal(boots, BootLines(run)); // 解析成功的命令直接转交，第二个实例不启动
        }
        // Polled, because the resident applies forwarded actions and saves state after the
        // forwarding processes have already exited.
        Assert.True(WaitFor(() => Tiles(run).Count == tiles + 2 && Tiles(run).All(t => t.GetProperty("IsCollapsed").GetBoolean())),
            "tidy and new_box each add a box, toggle_boxes collapses them all");
        // toggle_icons is expected to store 1 in the Explorer Advanced registry values file that
        // HideIconsValue reads.
        Assert.True(HideIconsValue(run) == "1", "toggle_icons records HideIcons=1");
        Assert.False(resident.HasExited);
        Assert.Equal(0, run.Run(30000, "--action", "exit").ExitCode);
        Assert.Equal(0, run.Wait(resident, 30000).ExitCode);
    }

    [Fact]
    public void AFreshInstanceRunsItsActionAfterBootAndActionExitEndsIt()
    {
        using var run = new ProgramRun();
        // Here the action is given to the resident's own first start, so it runs after that
        // instance boots instead of being forwarded.
        var p = StartResident(run, "--action", "toggle_icons");
        Assert.True(WaitFor(() => HideIconsValue(run) == "1"));
        Assert.False(p.HasExited);
        Assert.Equal(0, run.Run(30000, "--action", "exit").ExitCode);
        run.Wait(p, 30000);

        using var fresh = new ProgramRun();
        // With no resident in this fresh run, --action exit boots a full instance that then exits,
        // hence the 60 s limit and the args line in its boot log.
        Assert.Equal(0, fresh.Run(60000, "--action", "exit").ExitCode);
        Assert.Contains("args=--action exit", fresh.ReadBootLog());
        Assert.Contains("Cleanup finished.", fresh.ReadBootLog());
    }

    [Fact]
    public void RestoreDesktopUnhidesOnlyExistingDesktopItemsOfIconBoxes()
    {
        using var run = new ProgramRun();
        File.WriteAllText(Path.Combine(run.Desktop, "a.txt"), "a");
        File.WriteAllText(Path.Combine(run.Desktop, "b.txt"), "b");
        Directory.CreateDirectory(Path.Combine(run.Desktop, "dir"));
        string Item(string path) => "{\"FilePath\":" + JsonSerializer.Serialize(path) + "}";
        // Two tiles: a box (Type 0) holding a.txt and dir on the desktop, missing.txt that does
        // not exist and elsewhere.txt outside the desktop; and a portal (Type 2) holding b.txt.
        // Only a.txt and dir are existing desktop items of a box, so the expected count is 2.
        File.WriteAllText(Path.Combine(run.DataDir, "zenith_state.json"), "{\"Tiles\":[" +
            "{\"Title\":\"box\",\"Type\":0,\"Items\":[" + Item(Path.Combine(run.Desktop, "a.txt")) + "," + Item(Path.Combine(run.Desktop, "dir")) + "," +
            Item(Path.Combine(run.Desktop, "missing.txt")) + "," + Item(Path.Combine(run.Home, "elsewhere.txt")) + "]}," +
            "{\"Title\":\"portal\",\"Type\":2,\"Items\":[" + Item(Path.Combine(run.Desktop, "b.txt")) + "]}]}");
        Assert.Equal(0, run.Run(60000, "--restore-desktop").ExitCode);
        Assert.Contains("--restore-desktop: 放回 2 个桌面图标", run.ReadBootLog());

        // With the state file gone the count is 0, and neither run writes a boot line, so
        // --restore-desktop does its work without booting.
        File.Delete(Path.Combine(run.DataDir, "zenith_state.json"));
        Assert.Equal(0, run.Run(60000, "--restore-desktop").ExitCode);
        Assert.Contains("--restore-desktop: 放回 0 个桌面图标", run.ReadBootLog());
        Assert.DoesNotContain("Boot started", run.ReadBootLog());
    }

    [Fact]
    public void EnableAndDisableStartupWriteAndRemoveTheRunValue()
    {
        using var run = new ProgramRun();
        // Values file of the current user's Run key in the registry kept under the run's home.
        string values = Path.Combine(run.Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml");
        Assert.Equal(0, run.Run(60000, "--enable-startup").ExitCode);
        // Enabling must write the PrireNorDesktop value with the executable's name; disabling must
        // remove that value name from the same file and log that nothing is registered.
        Assert.Contains("PrireNorDesktop", File.ReadAllText(values));
        Assert.Contains("VelteRix.Prototype.exe", File.ReadAllText(values));
        Assert.Contains("--enable-startup: Startup: 自启登记路径一致", run.ReadBootLog());
        Assert.Equal(0, run.Run(60000, "--disable-startup").ExitCode);
        Assert.DoesNotContain("PrireNorDesktop", File.ReadAllText(values));
        Assert.Contains("--disable-startup: Startup: 未登记开机自启", run.ReadBootLog());
    }

    [Fact]
    public void DiagDesktopWritesTheDesktopWindowHandles()
    {
        using var run = new ProgramRun();
        // The diag log lands in the test's base directory; deleting it first keeps a file from an
        // earlier run from passing.
        string diag = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "diag_desktop.log");
        File.Delete(diag);
        Assert.Equal(0, run.Run(60000, "--diag-desktop").ExitCode);
        var lines = File.ReadAllLines(diag);
        // Exactly three lines in this order, each named before its colon, and each with a second
        // space-separated field that starts with 0x.
        Assert.Equal(new[] { "Progman", "DefView", "ListView" }, lines.Select(l => l.Split(':')[0]));
        Assert.All(lines, l => Assert.StartsWith("0x", l.Split(' ')[1]));
    }

    [Fact]
    public void OpenNestAndFilesFromASecondStartAreForwardedThroughTheMessageHost()
    {
        using var run = new ProgramRun();
        var resident = StartResident(run);
        // Each of --open, --nest and --files is started while the resident runs, so each second
        // process forwards its request and exits.
        Assert.Equal(0, run.Run(30000, "--open", run.Desktop).ExitCode);
        Assert.Equal(0, run.Run(30000, "--nest").ExitCode);
        Assert.Equal(0, run.Run(30000, "--files").ExitCode);
        string log = run.ReadBootLog();
        // The resident logs each received request as a CopyData line with pipe-separated fields:
        // --open carries the desktop path and --nest two zero fields.
        Assert.Contains("CopyData: open|" + run.Desktop, log);
        Assert.Contains("CopyData: nest|0|0", log);
        Assert.Contains("CopyData: files|", log);
        // Three forwarded requests must give three "Forward --… sent=True" lines and three second
        // processes exiting on createdNew=false, counted line by line.
        Assert.Equal(3, log.Split('\n').Count(l => l.Contains("Forward --") && l.EndsWith("sent=True")));
        Assert.Equal(3, log.Split('\n').Count(l => l.Contains("Exiting due to createdNew=false")));
        Assert.Equal(0, run.Run(30000, "--action", "exit").ExitCode);
        run.Wait(resident, 30000);
    }

    [Fact]
    public void DesktopDoubleClickCommandHidesTheBoxesAndASecondOneBringsThemBack()
    {
        using var run = new ProgramRun();
        var resident = StartResident(run);
        PostToHost(run, WM_COMMAND, 2028, 0); // 桌面双击钩子投递的命令
        PostToHost(run, WM_COMMAND, 2002, 0); // 显示/隐藏收纳盒：隐藏中的盒子不参与
        // The 1.5 s pause gives both commands time to be handled before the check that no box
        // collapsed while the boxes were hidden.
        Thread.Sleep(1500);
        Assert.All(Tiles(run), t => Assert.False(t.GetProperty("IsCollapsed").GetBoolean()));
        // The second 2028 brings the boxes back, so the same 2002 now collapses every box.
        PostToHost(run, WM_COMMAND, 2028, 0);
        PostToHost(run, WM_COMMAND, 2002, 0);
        Assert.True(WaitFor(() => Tiles(run).All(t => t.GetProperty("IsCollapsed").GetBoolean())));
        // 2006, the exit command also used in the box-management test, ends the resident without a
        // second start.
        PostToHost(run, WM_COMMAND, 2006, 0);
        Assert.Equal(0, run.Wait(resident, 30000).ExitCode);
    }

    [Fact]
    public void TrayLeftClickTogglesTheBoxesAndTheTrayMenuIsDrawnByGeniusMenuWindow()
    {
        using var run = new ProgramRun();
        var resident = StartResident(run);
        PostToHost(run, 0x0465, 0, 0x0202); // 托盘图标 WM_LBUTTONUP，默认动作 toggle
        Assert.True(WaitFor(() => Tiles(run).All(t => t.GetProperty("IsCollapsed").GetBoolean())));
        PostToHost(run, 0x0465, 0, 0x0205); // WM_RBUTTONUP：弹出托盘菜单
        // The snapshot request file goes beside the boot log; the "pet" request is expected to
        // yield snapshot_traymenu.png there while the tray menu is open.
        string dir = Path.GetDirectoryName(run.BootLog)!;
        File.WriteAllText(Path.Combine(dir, "snapshot.request"), "pet");
        string shot = Path.Combine(dir, "snapshot_traymenu.png");
        Assert.True(WaitFor(() => File.Exists(shot), 20000));
        // Short pause so the image is not opened while it may still be being written.
        Thread.Sleep(500);
        using (var bmp = new Bitmap(shot)) Assert.True(bmp.Width > 100 && bmp.Height > 100);
        Assert.False(resident.HasExited);
        Assert.Equal(0, run.Run(30000, "--action", "exit").ExitCode);
        run.Wait(resident, 30000);
    }

    [Fact]
    public void BoxManagementCommandsOfTheTrayChangeTheSavedLayoutAndExitEndsTheProgram()
    {
        using var run = new ProgramRun();
        var resident = StartResident(run);
        int tiles = Tiles(run).Count;
        PostToHost(run, WM_COMMAND, 2003, 0); // 新建收纳盒
        Assert.True(WaitFor(() => Tiles(run).Count == tiles + 1));
        PostToHost(run, WM_COMMAND, 2012, 0); // 场景方案：开发者
        // 2012 applies a scheme whose boxes include 开发工具; 2015 then restores the default layout,
        // which drops it and holds 常用软件.
        Assert.True(WaitFor(() => Titles(run).Contains("开发工具")));
        PostToHost(run, WM_COMMAND, 2015, 0); // 恢复默认
        Assert.True(WaitFor(() => !Titles(run).Contains("开发工具") && Titles(run).Contains("常用软件")));
        PostToHost(run, WM_COMMAND, 2006, 0); // 退出
        Assert.Equal(0, run.Wait(resident, 30000).ExitCode);
        Assert.Contains("Cleanup finished.", run.ReadBootLog());
    }

    [Fact]
    public void ADoubleClickOnADesktopBoxHeaderReachesTheBoxAndCollapsesIt()
    {
        using var run = new ProgramRun();
        var resident = StartResident(run);
        // lParam packs y in the high word and x in the low word: 20 << 16 | 100 = 1310820, a point
        // 100 px right and 20 px down. The window filter "\n办公文件\n" picks that box's .wnd file
        // instead of the message host.
        PostToHost(run, 0x0203, 1, 20 << 16 | 100, "\n办公文件\n"); // WM_LBUTTONDBLCLK 在盒子标题栏上
        Assert.True(WaitFor(() => Tiles(run).Single(t => t.GetProperty("Title").GetString() == "办公文件").GetProperty("IsCollapsed").GetBoolean()));
        Assert.Equal(0, run.Run(30000, "--action", "exit").ExitCode);
        run.Wait(resident, 30000);
    }

    [Fact]
    public void TheAiSummaryOfTheQuickRunnerAddsItsTileAndTheRebuiltBoxesStillTakeMessages()
    {
        using var run = new ProgramRun();
        var resident = StartResident(run);
        // search opens the quick runner; the 1.5 s pause lets its window appear before xdotool
        // sends keys.
        Assert.Equal(0, run.Run(30000, "--action", "search").ExitCode);
        Thread.Sleep(1500);
        Xdotool("key Down Down Down Down Return"); // 第五项：本地AI 一键分析
        // The AI summary adds a tile titled 本地 AI 桌面洞察 and the boxes are rebuilt; the pause lets
        // that finish before the double click is posted.
        Assert.True(WaitFor(() => Titles(run).Contains("本地 AI 桌面洞察")));
        Thread.Sleep(1500);
        PostToHost(run, 0x0203, 1, 20 << 16 | 100, "\n办公文件\n"); // 重建出的盒子窗口要由界面线程收消息
        Assert.True(WaitFor(() => Tiles(run).Single(t => t.GetProperty("Title").GetString() == "办公文件").GetProperty("IsCollapsed").GetBoolean()));
        Assert.Equal(0, run.Run(30000, "--action", "exit").ExitCode);
        run.Wait(resident, 30000);
    }

    [Fact]
    public void PuttingAllBoxesBackOnTheDesktopKeepsAStoredFolderThatCannotMoveThereAndClosesTheBoxes()
    {
        using var run = new ProgramRun();
        // 桌面在另一块盘上（/dev/shm）：盒子里存的文件夹搬不过去，要留在盒子目录里
        string data = Path.Combine(run.Home, ".local", "share", "ZenithWorkspace"), photos = Path.Combine(data, "Boxes", "b1", "photos");
        string desktop = Path.Combine("/dev/shm", Path.GetFileName(run.Home)), state = Path.Combine(data, "zenith_state.json");
        run.Environment["ZENITH_DATA_DIR"] = data; // 不设时的数据目录，收纳盒目录就在它下面
        run.Environment["XDG_DESKTOP_DIR"] = desktop;
        Directory.CreateDirectory(desktop);
        Directory.CreateDirectory(photos);
        File.WriteAllText(Path.Combine(photos, "a.jpg"), "jpg");
        // A single box b1 whose only item is the photos folder holding a.jpg.
        File.WriteAllText(state, "{\"Tiles\":[{\"Id\":\"b1\",\"Title\":\"相册\",\"Type\":0,\"Items\":[{\"FilePath\":" + JsonSerializer.Serialize(photos) + "}]}]}");
        try
        {
            var resident = StartResident(run);
            // desktop_menu opens the desktop menu that the following xdotool clicks walk through.
            Assert.Equal(0, run.Run(30000, "--action", "desktop_menu").ExitCode);
            Thread.Sleep(1500);
            Xdotool("mousemove 73 63 click 1 sleep 1.5 mousemove 290 208 click 1 sleep 2"); // 按类型整理 › 全部放回桌面…
            Xdotool("mousemove 960 530 click 1 sleep 0.5 key Return"); // 确认框：是
            // The box counts as dissolved once b1 is gone from the saved state, yet a.jpg must
            // still be in the box folder.
            Assert.True(WaitFor(() => !File.ReadAllText(state).Contains("\"b1\"")));
            Assert.True(File.Exists(Path.Combine(photos, "a.jpg")));
            string windows = Directory.GetDirectories(Path.Combine(run.Home, "run"), "winapi-standin-*").Single();
            Assert.DoesNotContain(Directory.GetFiles(windows, "*.wnd"), f => File.ReadAllText(f).Contains("\n相册\n")); // 解散的盒子窗口也关掉
            Assert.True(WaitFor(() => Xdotool("search --name . getwindowname %@").Contains("还原未完成"))); // 留下了东西就不报成功
            Xdotool("key Return");
            Assert.Equal(0, run.Run(30000, "--action", "exit").ExitCode);
            run.Wait(resident, 30000);
        }
        finally { Directory.Delete(desktop, true); }
    }

    /// <summary>
    /// Runs xdotool with the given arguments and returns its standard output; all output is read
    /// before WaitForExit so a full pipe cannot block the child.
    /// </summary>
    static string Xdotool(string args)
    {
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    [Fact]
    public void ACollapsedBoxWhoseDockSlotIsTakenAtTheFarEndOfAnEdgeDocksBesideTheOtherBox()
    {
        using var run = new ProgramRun();
        // 两个收起的盒子都停在顶边最右端：乙的位置被甲占了，要排到甲的左边，不能排到屏幕外或压在甲上
        File.WriteAllText(Path.Combine(run.DataDir, "zenith_state.json"), "{\"Tiles\":[" +
            "{\"Id\":\"a\",\"Title\":\"甲\",\"Type\":0,\"X\":1628,\"Y\":12,\"Width\":280,\"IsCollapsed\":true,\"DockEdge\":\"top\"}," +
            "{\"Id\":\"b\",\"Title\":\"乙\",\"Type\":0,\"X\":1200,\"Y\":500,\"Width\":280,\"IsCollapsed\":true,\"DockEdge\":\"top\",\"CollapsedX\":1628,\"CollapsedY\":12}]}");
        var resident = StartResident(run);
        // The layout is read after exit, from the state the resident saved.
        Assert.Equal(0, run.Run(30000, "--action", "exit").ExitCode);
        run.Wait(resident, 30000);
        JsonElement Box(string id) => Tiles(run).Single(t => t.GetProperty("Id").GetString() == id);
        int ax = Box("a").GetProperty("X").GetInt32(), bx = Box("b").GetProperty("X").GetInt32();
        Assert.True(bx + Box("b").GetProperty("Width").GetInt32() <= ax, $"甲 x={ax}, 乙 x={bx}");
    }

    const uint WM_COMMAND = 0x0111;

    /// <summary>
    /// Starts a resident with optional args and waits up to 30 s for its boot log to reach the
    /// message pump; tests forward or post to it only after this.
    /// </summary>
    static System.Diagnostics.Process StartResident(ProgramRun run, params string[] args)
    {
        var p = run.Start(args);
        Assert.True(WaitFor(() => run.ReadBootLog().Contains("Entering message pump"), 30000));
        return p;
    }

    /// <summary>
    /// Polls done every 200 ms until ms elapses (about 50 tries at the default 10000), treating
    /// IOException and JsonException as not yet, since files may be mid-write. The final call after
    /// the loop is unguarded, so such an exception there fails the test.
    /// </summary>
    static bool WaitFor(Func<bool> done, int ms = 10000)
    {
        for (var sw = System.Diagnostics.Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms; Thread.Sleep(200))
        {
            try { if (done()) return true; } catch (IOException) { } catch (JsonException) { }
        }
        return done();
    }

    static int BootLines(ProgramRun run) => run.ReadBootLog().Split('\n').Count(l => l.Contains("Boot started"));

    /// <summary>
    /// Parses the saved state and clones each tile; without Clone the elements would be unusable
    /// once the using disposes the document.
    /// </summary>
    static List<JsonElement> Tiles(ProgramRun run)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(run.DataDir, "zenith_state.json")));
        return doc.RootElement.GetProperty("Tiles").EnumerateArray().Select(t => t.Clone()).ToList();
    }

    /// <summary>
    /// A null title becomes "", so Contains checks never meet null.
    /// </summary>
    static List<string> Titles(ProgramRun run) => Tiles(run).Select(t => t.GetProperty("Title").GetString() ?? "").ToList();

    /// <summary>
    /// Reads the HideIcons int from the Explorer Advanced registry values file; returns null when
    /// the file is missing or the value is absent.
    /// </summary>
    static string? HideIconsValue(ProgramRun run)
    {
        string f = Path.Combine(run.Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "explorer", "advanced", "values.xml");
        if (!File.Exists(f)) return null;
        var m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(f), "name=\"HideIcons\"\\s*type=\"int\">(\\d+)<");
        return m.Success ? m.Groups[1].Value : null;
    }

    // 像 Windows 外壳那样给正在运行的程序的消息宿主（或 .wnd 里含 window 的窗口）投递一条消息：经 Windows 替身的数据报套接字（stubs/native/winapi_core.c 的线格式）。
    [DllImport("libc")] static extern int socket(int domain, int type, int protocol);
    [DllImport("libc")] static extern long sendto(int fd, byte[] buf, UIntPtr len, int flags, byte[] addr, int addrlen);
    [DllImport("libc")] static extern int close(int fd);

    /// <summary>
    /// Finds the one winapi-standin-* folder under Home/run and the one .wnd file whose text holds
    /// window (by default the message host's class and name lines); the file name is the handle.
    /// Single throws if either is missing or ambiguous.
    /// </summary>
    static void PostToHost(ProgramRun run, uint msg, long wParam, long lParam, string window = "ZenithMsgHostClass\nZenithMsgHost\n")
    {
        string dir = Directory.GetDirectories(Path.Combine(run.Home, "run"), "winapi-standin-*").Single();
        long hwnd = Directory.GetFiles(dir, "*.wnd")
            .Where(f => File.ReadAllText(f).Contains(window))
            .Select(f => long.Parse(Path.GetFileNameWithoutExtension(f))).Single();
        // A 56-byte datagram: bytes 0–3 stay zero, offset 4 holds this process id, 8 the handle,
        // 16 the message, 24 wParam, 32 lParam, and the rest stays zero.
        var wire = new byte[56];
        BitConverter.GetBytes(System.Diagnostics.Process.GetCurrentProcess().Id).CopyTo(wire, 4);
        BitConverter.GetBytes(hwnd).CopyTo(wire, 8);
        BitConverter.GetBytes(msg).CopyTo(wire, 16);
        BitConverter.GetBytes(wParam).CopyTo(wire, 24);
        BitConverter.GetBytes(lParam).CopyTo(wire, 32);
        var addr = new byte[110];
        addr[0] = 1; // AF_UNIX
        // The socket file is named by the handle shifted right by 12: handle 8192 gives 2.sock.
        // The zeroed tail of the 110-byte address ends the path.
        System.Text.Encoding.UTF8.GetBytes(Path.Combine(dir, (hwnd >> 12) + ".sock")).CopyTo(addr, 2);
        int fd = socket(1, 2, 0); // SOCK_DGRAM
        // sendto must report all 56 bytes sent; the descriptor is closed even when that check
        // fails.
        try { Assert.Equal(56L, sendto(fd, wire, (UIntPtr)56, 0, addr, addr.Length)); }
        finally { close(fd); }
        // The pause gives the program time to handle the message before the caller checks its
        // effect.
        Thread.Sleep(300);
    }
}
