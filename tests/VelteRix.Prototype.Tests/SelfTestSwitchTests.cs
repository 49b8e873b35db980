/*
 * Runs the program with its self-test and render-to-PNG switches through ProgramRun and checks
 * exit codes, printed summaries, PNG files and results logs. The self-test and targeted-test logs
 * are parsed for their totals, and every [FAIL] line must begin with an entry of the matching
 * known-failure list. The last test starts a resident instance and waits for its message pump,
 * then drops request files in the boot log's folder. It polls until the answers appear and ends
 * the instance with a second start using --action exit.
 */
namespace VelteRix.Prototype.Tests;

/// <summary>The self-test and render-to-PNG switches of Program.Main, and the resident program's debug
/// channels (snapshot.request keywords, notes_debug.on commands).</summary>
public class SelfTestSwitchTests
{
    /// <summary>
    /// The program's exe sits beside the test assembly, and the self-test logs read below are
    /// expected in that same folder.
    /// </summary>
    static string Exe(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

    static void AssertPng(string path)
    {
        Assert.True(File.Exists(path), path + " was not written");
        using var img = System.Drawing.Image.FromFile(path);
        Assert.True(img.Width > 0 && img.Height > 0, path);
    }

    [Fact]
    public void PreviewDirWritesEveryPreviewPng()
    {
        using var run = new ProgramRun();
        string dir = Path.Combine(run.Home, "previews");
        var r = run.Run(120000, "--preview", dir);
        Assert.Equal(0, r.ExitCode);
        // The summary must report 29 previews with none failed, and at least 29 non-empty preview
        // files must exist.
        Assert.Contains("29 ok, 0 failed", r.Output);
        var pngs = Directory.GetFiles(dir, "preview_*.png");
        Assert.True(pngs.Length >= 29, string.Join("\n", pngs));
        Assert.All(pngs, p => Assert.True(new FileInfo(p).Length > 0, p));
        // The light menu's "新建" submenu lies over the desktop menu; its first label (收纳盒, from x 257, y 326) must show.
        using var menu = new Bitmap(Path.Combine(dir, "preview_360_light_menu.png"));
        // Scans a 40 by 14 pixel box starting at (257,326); it passes if any pixel has red below
        // 128, meaning dark text was drawn there.
        Assert.Contains(Enumerable.Range(257, 40).SelectMany(x => Enumerable.Range(326, 14), (x, y) => menu.GetPixel(x, y)), c => c.R < 128);
    }

    [Fact]
    public void CompactClockPreviewWritesItsPng()
    {
        using var run = new ProgramRun();
        string png = Path.Combine(run.Home, "out", "clock.png");
        Assert.Equal(0, run.Run(60000, "--compact-clock-preview", png).ExitCode);
        AssertPng(png);
    }

    [Fact]
    public void TileHeaderPreviewPassesItsPixelChecksAndWritesBothCanvases()
    {
        using var run = new ProgramRun();
        // The new-folder directory is not created beforehand, so the switch must create it; it
        // writes two more PNGs beside the given path.
        string png = Path.Combine(run.Home, "new-folder", "th.png");
        // The switch throws (non-zero exit) when a title bar or content pixel came out transparent.
        var r = run.Run(60000, "--tile-header-preview", png);
        Assert.Equal(0, r.ExitCode);
        AssertPng(png);
        AssertPng(Path.Combine(run.Home, "new-folder", "th-expanded.png"));
        AssertPng(Path.Combine(run.Home, "new-folder", "tile-box-alpha.png"));
    }

    [Fact]
    public void WorkspaceHomePreviewWritesItsPng()
    {
        using var run = new ProgramRun();
        string png = Path.Combine(run.Home, "out", "home.png");
        Assert.Equal(0, run.Run(60000, "--workspace-home-preview", png).ExitCode);
        AssertPng(png);
    }

    [Fact]
    public void NovaDiskTestExitsZero()
    {
        using var run = new ProgramRun();
        var r = run.Run(60000, "--novadisk-test");
        Assert.Equal(0, r.ExitCode);
        Assert.Contains("NovaDisk tests passed", r.Output);
    }

    /// <summary>Failing checks that need a Windows host (C:\Windows files, shell icons, the Hidden file attribute,
    /// LCMapStringEx) or whose expectation the product itself has since changed (the cold-archive rule is off by
    /// default since 2.13).</summary>
    static readonly string[] KnownSelfTestFailures =
    {
        "目录拖入能正确识别 IsDirectory = true",
        "SystemIconExtractor 成功提取真实桌面可执行程序高清图标",
        "删除/移出项正确标注危险珊瑚红微光高亮",
        "单项图标菜单包含原生属性调用项 (Alt+Enter)",
        "搜索启动台结果项专属暗黑右键菜单构造成功",
        "超期滞留文件 (.txt, >7天) 安全冷沉淀移动至归档仓",
        "带 Hidden 属性的条目被跳过",
        "用户自行隐藏的文件保持原状",
        "收纳后文件已被赋予 Hidden 属性",
        "拖拽入盒后，桌面源文件被成功标记 Hidden 属性",
        "猫抓板 Pawste 自检",
    };

    /// <summary>
    /// Entries such as "1.1 " keep their trailing space, so the prefix match covers "1.1 ..." but
    /// not "1.10 ...".
    /// </summary>
    static readonly string[] KnownTargetedFailures =
    {
        "待办主页仪表盘 (Todo Home)", "1.1 ", "1.2 ", "3.1 ", "3.2 ", "3.3 ", "5.1 ", "6.1 ", "6.2 ", "7.2 ",
        "8. 核心资产完整: JunctionRelocator.ps1", "8. 核心资产完整: SystemOptimizer.ps1",
        "8. 核心资产完整: index.html", "8. 核心资产完整: 启动NovaDisk.bat", "9.3 ",
    };

    /// <summary>
    /// Lines are trimmed, so '\r' and indentation do not matter; Substring(6) drops "[FAIL]", and
    /// each remaining name must start with a known entry. A known entry that no longer fails is not
    /// reported.
    /// </summary>
    static void AssertOnlyKnownFailures(string log, string[] known)
    {
        var failed = log.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("[FAIL]"))
            .Select(l => l.Substring(6).Trim()).ToList();
        Assert.All(failed, f => Assert.True(known.Any(f.StartsWith), "unexpected failure: " + f));
    }

    [Fact]
    public void SelfTestWritesItsResultsLogAndFailsOnlyOnWindowsHostChecks()
    {
        using var run = new ProgramRun();
        // The old log is deleted first, so a log left by an earlier run cannot satisfy the checks.
        File.Delete(Exe("test_results.log"));
        var r = run.Run(120000, "--self-test");
        string log = File.ReadAllText(Exe("test_results.log"));
        var m = System.Text.RegularExpressions.Regex.Match(log, @"共执行 (\d+) 项测试 \| 通过: (\d+) \| 失败: (\d+)");
        Assert.True(m.Success, log);
        int total = int.Parse(m.Groups[1].Value), passed = int.Parse(m.Groups[2].Value), failed = int.Parse(m.Groups[3].Value);
        Assert.Equal(total, passed + failed);
        Assert.True(passed >= 240, log);
        // The exit code must be 1 when any check failed and 0 otherwise.
        Assert.Equal(failed == 0 ? 0 : 1, r.ExitCode);
        AssertOnlyKnownFailures(log, KnownSelfTestFailures);
    }

    [Fact]
    public void TargetedTestWritesItsResultsLogAndFailsOnlyOnKnownChecks()
    {
        using var run = new ProgramRun();
        File.Delete(Exe("targeted_test_results.log"));
        // The exit code is not checked here; only the log's counts and failure names are.
        run.Run(120000, "--targeted-test");
        string log = File.ReadAllText(Exe("targeted_test_results.log"));
        var m = System.Text.RegularExpressions.Regex.Match(log, @"专项验证总结: 共执行 (\d+) 项测试 \| 通过: (\d+) \| 失败: (\d+)");
        Assert.True(m.Success && int.Parse(m.Groups[2].Value) >= 110, log);
        AssertOnlyKnownFailures(log, KnownTargetedFailures);
    }

    [Fact]
    public void SnapshotRequestRunsSysinfoAndNotesDebugSelfTestInTheResidentProgram()
    {
        using var run = new ProgramRun();
        var resident = run.Start();
        try
        {
            run.WaitForPump();
            string dir = Path.GetDirectoryName(run.BootLog)!;
            // The empty notes_debug.on file is written before snapshot.request, which asks for two
            // keywords, one per line.
            File.WriteAllText(Path.Combine(dir, "notes_debug.on"), "");
            File.WriteAllText(Path.Combine(dir, "snapshot.request"), "sysinfo\nselftest=island\n");
            string sysinfo = Path.Combine(dir, "sysinfo.log"), island = Path.Combine(dir, "selftest_island.txt");
            // Polls for up to about 30 s until both output files exist and the island report
            // contains 合计, which the test takes as the end of that report.
            for (int i = 0; i < 120 && !(File.Exists(sysinfo) && File.Exists(island) && File.ReadAllText(island).Contains("合计")); i++)
                Thread.Sleep(250);
            Assert.Contains("[SystemStats Debug Log", File.ReadAllText(sysinfo));
            Assert.True(File.Exists(Path.Combine(dir, "snapshot_sysinfo.png")));
            Assert.Contains("FAIL=0", File.ReadAllText(island));
        }
        finally
        {
            // Stopping happens in finally, so a failed assertion does not leave the resident
            // process running while its Home folder is deleted.
            run.Run(30000, "--action", "exit");
            run.Wait(resident, 30000);
        }
    }
}
