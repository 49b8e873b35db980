/*
 * Scripted self-tests and screenshot captures, each chosen by a ZENITH_CAP value and writing PNGs
 * and logs into a given output directory. Most of them arm a System.Windows.Forms.Timer whose Tick
 * fires on the UI thread after a fixed delay. A tick then either steps through a numbered script,
 * one action per tick, or stops and disposes its own timer and arms a further one-shot timer for
 * the next stage. Captures go through CaptureWindowReal or Graphics.CopyFromScreen, and most
 * failures are swallowed or written to a log instead of being thrown. The Task-returning tests run
 * on the thread pool and reach the UI through Invoke.
 */
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Runtime.InteropServices;
using VelteRix.Prototype.UI;
using VelteRix.Prototype.UI.Nest;


namespace VelteRix.Prototype;

public static partial class Program
{
    /// <summary>
    /// ZENITH_CAP=fmlinktest：在文件管理里按「新建→下一步→下一步→确定」建联动标签，
    /// 完成后记录标签列表并截图。
    /// </summary>
    private static void RunFmLinkTest(string outDir)
    {
        // WriteAllText replaces any earlier log, so each run starts with only this start line;
        // later entries are appended.
        string linkLog = Path.Combine(outDir, "fmlinktest.log");
        File.WriteAllText(linkLog, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [fmlinktest] start{Environment.NewLine}", Encoding.UTF8);
        try
        {
            // 确保标签管家与文件管理窗口就绪
            VelteRix.Prototype.UI.Files.FileManagerWindow.Instance.Show();
            // Show followed at once by Hide runs synchronously before the timer is armed, so the
            // window instance has been touched once and left hidden before the first scripted step
            // fires.
            VelteRix.Prototype.UI.Files.FileManagerWindow.Instance.Hide();

            // Captured by the Tick lambda and shared across ticks; it indexes the next entry of
            // linkSteps to run.
            int linkStep = 0;
            // 700 ms between ticks gives each dialog step time to appear before the next button is
            // invoked.
            System.Windows.Forms.Timer linkTimer = new() { Interval = 700 };
            // One step per tick: tick 1 runs New("联动"), ticks 2 and 3 run Next, tick 4 runs Ok,
            // and tick 5 falls through to the finishing code, about 3.5 s after Start.
            Action[] linkSteps = { () => InvokeFmNew("联动"), () => InvokeFmNext(), () => InvokeFmNext(), () => InvokeFmOk() };
            linkTimer.Tick += (_, _) =>
            {
                try
                {
                    // While steps remain, run one and return, so the finishing code below runs
                    // only on the tick after the last step.
                    if (linkStep < linkSteps.Length)
                    {
                        linkSteps[linkStep]();
                        linkStep++;
                        return;
                    }
                    // Stop comes before Dispose so no further tick can re-enter the finished
                    // script.
                    linkTimer.Stop();
                    linkTimer.Dispose();
                    // When the window is null, no snapshot is taken and the log line gets an empty
                    // tag list.
                    var fm = VelteRix.Prototype.UI.Files.FileManager.Window;
                    StringBuilder sb = new();
                    if (fm != null)
                    {
                        // Builds a line like "[a] [b] " from each tab title in TabBar order.
                        foreach (var t in fm.TabBar.Tabs) sb.Append('[').Append(t.Title).Append("] ");
                        // The using disposes the bitmap once Save has written the PNG.
                        using var bmp = CaptureWindowReal(fm);
                        bmp.Save(Path.Combine(outDir, "snapshot_fm_link.png"), ImageFormat.Png);
                    }
                    File.AppendAllText(linkLog, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [fmlinktest] 三步完成，标签: {sb}{Environment.NewLine}", Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    // Any exception in a step stops the timer, so the remaining steps never run;
                    // the full exception text is appended to the log.
                    linkTimer.Stop();
                    File.AppendAllText(linkLog, $"[fmlinktest error] {ex}{Environment.NewLine}", Encoding.UTF8);
                }
            };
            linkTimer.Start();
        }
        catch (Exception ex)
        {
            // Catches only setup failures; exceptions raised inside ticks are handled by the inner
            // catch.
            File.AppendAllText(linkLog, $"[fmlinktest error] {ex}{Environment.NewLine}", Encoding.UTF8);
        }
    }

    /// <summary>ZENITH_CAP=nestbox1：打开猫窝第一个收纳盒的页面（或操作菜单）并截图</summary>
    private static void RunNestBox1Test(string outDir, string log)
    {
        Log("caps: nestbox1");
        // True only when ZENITH_CAP is exactly "nestbox1". It selects both the argument passed to
        // DebugOpenFirstBoxPage and the output file name (menu versus page).
        bool nb1Menu = Environment.GetEnvironmentVariable("ZENITH_CAP") == "nestbox1";
        try
        {
            // 1800 ms initial delay before the box is opened.
            System.Windows.Forms.Timer nb1Timer = new() { Interval = 1800 };
            nb1Timer.Tick += (_, _) =>
            {
                // One-shot: the timer stops and disposes itself on its first tick.
                nb1Timer.Stop();
                nb1Timer.Dispose();
                try
                {
                    NestWindow.DebugOpenFirstBoxPage(nb1Menu);
                    // A second one-shot timer waits 1500 ms so the opened page or menu is drawn
                    // before capture.
                    var nb1Shot = new System.Windows.Forms.Timer { Interval = 1500 };
                    nb1Shot.Tick += (_, _) =>
                    {
                        nb1Shot.Stop();
                        nb1Shot.Dispose();
                        try
                        {
                            // Copies a screen rectangle rather than the window, so the image holds
                            // whatever is on screen inside DebugScreenArea at that moment.
                            var area = NestWindow.Instance.DebugScreenArea();
                            // A zero-sized area makes the Bitmap constructor throw; the empty
                            // catch below swallows it and no file is written.
                            using var bmp = new Bitmap(area.Width, area.Height);
                            using (Graphics g = Graphics.FromImage(bmp))
                                g.CopyFromScreen(area.Location, Point.Empty, area.Size);
                            bmp.Save(Path.Combine(outDir, nb1Menu ? "snapshot_nest_box_menu.png" : "snapshot_nest_box_page.png"), ImageFormat.Png);
                        }
                        catch { }
                    };
                    nb1Shot.Start();
                }
                catch { }
            };
            nb1Timer.Start();
        }
        catch (Exception ex)
        {
            // Only setup exceptions reach the log; failures inside the ticks are discarded
            // silently.
            File.AppendAllText(log, ex + "\n");
        }
    }

    /// <summary>
    /// ZENITH_CAP=space：诺瓦空间自检。先静态自检，再等扫描完成后保存调试截图。
    /// </summary>
    private static void RunSpaceTest(string outDir, string log)
    {
        // 1) 静态自检（无窗体）
        try
        {
            // Static stage: SpaceIso3D.SelfTest fills a list of lines, and each line is appended
            // to the log with a "[space-static]" prefix. An exception here is logged and the scan
            // stage still runs.
            Program.LogBoot("caps: space (NovaSpace iso3D selftest)");
            var selfLog = new List<string>();
            SpaceIso3D.SelfTest(selfLog);
            foreach (var l in selfLog) File.AppendAllText(log, "[space-static] " + l + "\n");
        }
        catch (Exception ex) { File.AppendAllText(log, "[space-static] 自检异常: " + ex + "\n"); }

        // 2) 临时目录实扫 + 窗体截图
        NovaSpaceWindow? space = null;
        try
        {
            DirectoryInfo? found = null;
            var start = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the application base directory toward the root; the nearest ancestor
            // that contains 性能回归/scan_cases wins.
            for (var dir = start; dir != null; dir = dir.Parent)
            {
                var candidate = new DirectoryInfo(Path.Combine(dir.FullName, "性能回归", "scan_cases"));
                if (Directory.Exists(candidate.FullName)) { found = candidate; break; }
            }
            // Falls back to the current working directory when no ancestor has the scan cases.
            string target = found != null ? found.FullName : Directory.GetCurrentDirectory();

            // A GUID in "N" format (32 hex digits, no hyphens) gives every run its own temp
            // directory.
            string tempDir = Path.Combine(Path.GetTempPath(), "zenith_space_scan_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            // The chosen directory is copied into the temp directory before the window instance is
            // fetched.
            FileSystemHelper.CopyDirectory(new DirectoryInfo(target), new DirectoryInfo(tempDir));
            Program.LogBoot("caps: space temp=" + tempDir);

            space = NovaSpaceWindow.Instance;

            // Waiting for the scan happens only when ZENITH_SPACE_SCAN is exactly "1". Otherwise
            // the method ends after the copy and the Instance access.
            bool wantScan = Environment.GetEnvironmentVariable("ZENITH_SPACE_SCAN") == "1";
            if (wantScan)
            {
                // ZENITH_SPACE_TEMP of exactly "1" makes the wait loop close the window after
                // saving snapshots.
                bool temp = Environment.GetEnvironmentVariable("ZENITH_SPACE_TEMP") == "1";
                // Polls every 500 ms.
                var waitTimer = new System.Windows.Forms.Timer { Interval = 500 };
                int waited = 0;
                waitTimer.Tick += (_, e) =>
                {
                    waited++;
                    // Keeps waiting while a scan runs or no report exists, for at most 240 ticks
                    // (about 120 s), and stops early if the window is disposed. For example, a
                    // report ready by tick 7 is snapshotted about 3.5 s after Start.
                    if ((space.IsScanning || space.Report == null) && waited < 240 && !space.IsDisposed) return;
                    waitTimer.Stop();
                    waitTimer.Dispose();
                    try
                    {
                        // After the 240-tick limit, snapshots are saved even if the scan has not
                        // finished, unless the window is disposed.
                        if (!space.IsDisposed) space.SaveDebugSnapshots(outDir);
                    }
                    catch (Exception exx2)
                    {
                        // When saving fails, the exception text goes to snapshot_space.txt in
                        // place of the images.
                        File.WriteAllText(Path.Combine(outDir, "snapshot_space.txt"), exx2.ToString());
                    }
                    // Errors from Close are ignored so they cannot escape the tick handler.
                    if (temp) { try { space.Close(); } catch { } }
                };
                waitTimer.Start();
                File.AppendAllText(log, "[space] debug scan " + target + "\n");
            }
        }
        catch (Exception ex)
        {
            // A setup failure is both logged and written to snapshot_space.txt, the same file the
            // snapshot step uses for its errors.
            File.AppendAllText(log, "[space] 异常: " + ex + "\n");
            File.WriteAllText(Path.Combine(outDir, "snapshot_space.txt"), ex.ToString());
        }
    }

    // ZENITH_CAP=nestfolder1：打开第一个文件夹后截猫窝快照
    private static void RunNestFolder1Test(string nestDir)
    {
        try
        {
            // Waits 2400 ms, opens the first folder, then waits another 1500 ms before capturing.
            // Each stage swallows its own errors.
            System.Windows.Forms.Timer nfoTimer = new() { Interval = 2400 };
            nfoTimer.Tick += (_, e) =>
            {
                nfoTimer.Stop();
                nfoTimer.Dispose();
                try
                {
                    NestWindow.DebugOpenFirstFolder();
                    // The second delay lets the opened folder draw before CaptureWindowReal reads
                    // the window.
                    var nfoShot = new System.Windows.Forms.Timer { Interval = 1500 };
                    nfoShot.Tick += (_, _) =>
                    {
                        nfoShot.Stop();
                        nfoShot.Dispose();
                        try
                        {
                            using var bmp = CaptureWindowReal(NestWindow.Instance);
                            bmp.Save(Path.Combine(nestDir, "snapshot_nest_folder1.png"), ImageFormat.Png);
                        }
                        catch { }
                    };
                    nfoShot.Start();
                }
                catch { }
            };
            nfoTimer.Start();
        }
        catch { }
    }

    /// <summary>NovaDisk 引擎自检，日志写到 novadisk_selftest.log</summary>
    private static Task RunNovaDiskSelfTestAsync(string dir)
        => Task.Run(() => VelteRix.Prototype.Services.NovaDiskEngineSelfTest.RunAsync(Path.Combine(dir, "novadisk_selftest.log")));

    /// <summary>Alchemy 自检，日志写到 alchemy_selftest.log</summary>
    private static Task RunAlchemySelfTestAsync(string dir)
        => Task.Run(() => VelteRix.Prototype.Services.AlchemySelfTest.RunAsync(Path.Combine(dir, "alchemy_selftest.log")));

    /// <summary>ZENITH_CAP=nestfolder1p2：截 1P+2P 整体快照</summary>
    private static void RunNestFolder1p2Test(string nestDir)
    {
        try
        {
            // 2600 ms delay, then DebugOpenBiggestFolderPage(1), then a 1500 ms wait before the
            // window capture.
            System.Windows.Forms.Timer nfpTimer = new() { Interval = 2600 };
            nfpTimer.Tick += (_, e) =>
            {
                nfpTimer.Stop();
                nfpTimer.Dispose();
                try
                {
                    NestWindow.DebugOpenBiggestFolderPage(1);
                    var nfpShot = new System.Windows.Forms.Timer { Interval = 1500 };
                    nfpShot.Tick += (_, _) =>
                    {
                        nfpShot.Stop();
                        nfpShot.Dispose();
                        try
                        {
                            using var bmp = CaptureWindowReal(NestWindow.Instance);
                            bmp.Save(Path.Combine(nestDir, "snapshot_nest_folder1p2.png"), ImageFormat.Png);
                        }
                        catch { }
                    };
                    nfpShot.Start();
                }
                catch { }
            };
            nfpTimer.Start();
        }
        catch { }
    }

    // ZENITH_CAP=nestfolderframe：打开再关闭第一个文件夹，期间逐帧落盘文件夹动画
    private static void RunNestFolderFrameTest(string nestDir)
    {
        try
        {
            // The frame directory is set before the folder opens and cleared only after the close,
            // so frames from both the open and the close land in nestDir.
            NestFolder.DebugFrameDir = nestDir;
            // Timeline: open at 2400 ms, close 1200 ms later, clear the frame directory 800 ms
            // after that, about 4.4 s in all.
            System.Windows.Forms.Timer nffTimer = new() { Interval = 2400 };
            nffTimer.Tick += (_, e) =>
            {
                nffTimer.Stop();
                nffTimer.Dispose();
                NestWindow.DebugOpenFirstFolder();
                var nffClose = new System.Windows.Forms.Timer { Interval = 1200 };
                nffClose.Tick += (_, _) =>
                {
                    nffClose.Stop();
                    nffClose.Dispose();
                    NestWindow.DebugCloseFolder();
                    var nffEnd = new System.Windows.Forms.Timer { Interval = 800 };
                    nffEnd.Tick += (_, _) =>
                    {
                        nffEnd.Stop();
                        nffEnd.Dispose();
                        // Resetting to null ends frame output once the close has had 800 ms to
                        // play.
                        NestFolder.DebugFrameDir = null;
                    };
                    nffEnd.Start();
                };
                nffClose.Start();
            };
            nffTimer.Start();
        }
        catch { }
    }

    // ZENITH_CAP=nestfolderclose：打开再关闭第一个文件夹，截关闭后的一帧
    private static void RunNestFolderCloseTest(string nestDir)
    {
        try
        {
            // Three chained one-shots: open at 2400 ms, close 1500 ms later, capture 800 ms after
            // the close. A failure in one stage prevents the later stages from being armed.
            System.Windows.Forms.Timer nfcTimer = new() { Interval = 2400 };
            nfcTimer.Tick += (_, e) =>
            {
                nfcTimer.Stop();
                nfcTimer.Dispose();
                try
                {
                    NestWindow.DebugOpenFirstFolder();
                    var nfcClose = new System.Windows.Forms.Timer { Interval = 1500 };
                    nfcClose.Tick += (_, _) =>
                    {
                        nfcClose.Stop();
                        nfcClose.Dispose();
                        try
                        {
                            NestWindow.DebugCloseFolder();
                            var nfcShot = new System.Windows.Forms.Timer { Interval = 800 };
                            nfcShot.Tick += (_, _) =>
                            {
                                nfcShot.Stop();
                                nfcShot.Dispose();
                                try
                                {
                                    using var bmp = CaptureWindowReal(NestWindow.Instance);
                                    // Saved as snapshot_nest_folder_closed.png, separate from the
                                    // open-folder capture.
                                    bmp.Save(Path.Combine(nestDir, "snapshot_nest_folder_closed.png"), ImageFormat.Png);
                                }
                                catch { }
                            };
                            nfcShot.Start();
                        }
                        catch { }
                    };
                    nfcClose.Start();
                }
                catch { }
            };
            nfcTimer.Start();
        }
        catch { }
    }

    /// <summary>ZENITH_CAP=nestscreenshot：调用猫窝的截图入口，按给定文件名落盘</summary>
    private static void RunNestScreenshotTest(string nestDir, string screenshotName)
    {
        try
        {
            // After 800 ms, DebugScreenShot does the capture and writes the file itself, named by
            // the caller.
            System.Windows.Forms.Timer nsTimer = new() { Interval = 800 };
            nsTimer.Tick += (_, e) =>
            {
                nsTimer.Stop();
                nsTimer.Dispose();
                try { NestWindow.DebugScreenShot(nestDir, screenshotName); } catch { }
            };
            nsTimer.Start();
        }
        catch { }
    }

    // ZENITH_CAP=nestmenu / nestsearch：只截左右键菜单 / 搜索候选浮层（fn=文件名）
    private static void RunNestMenuTest(string nestDir, bool nmMenu)
    {
        // ZENITH_CAP_FN overrides the file name. Without it, menu mode writes
        // snapshot_nest_menu.png and search mode writes snapshot_nest_search.png.
        string name = Environment.GetEnvironmentVariable("ZENITH_CAP_FN") ?? (nmMenu ? "snapshot_nest_menu.png" : "snapshot_nest_search.png");
        try
        {
            System.Windows.Forms.Timer nmTimer = new() { Interval = 700 };
            nmTimer.Tick += (_, e) =>
            {
                nmTimer.Stop();
                nmTimer.Dispose();
                try
                {
                    // nmMenu picks which debug entry point is called; both receive the same
                    // directory and name.
                    if (nmMenu)
                        NestWindow.DebugMenuShot(nestDir, name);
                    else
                        NestWindow.DebugSearchShot(nestDir, name);
                }
                catch { }
            };
            nmTimer.Start();
        }
        catch { }
    }

    // ZENITH_CAP=nesthover：模拟鼠标悬停到第一个收纳盒(或指定名字)，停留指定毫秒后截图
    private static void RunNestHoverTest(string nestDir)
    {
        // An unset ZENITH_CAP_TARGET becomes an empty string, which is passed through unchanged.
        string target = Environment.GetEnvironmentVariable("ZENITH_CAP_TARGET") ?? "";
        // Dwell time in ms. An unset or non-integer value gives 300; "1200" gives 1200. Any
        // integer that parses, including a negative one, is passed as is.
        int stayMs = int.TryParse(Environment.GetEnvironmentVariable("ZENITH_CAP_STAY"), out var s) ? s : 300;
        try
        {
            // 900 ms delay before DebugHoverShot runs on the UI thread.
            System.Windows.Forms.Timer nhTimer = new() { Interval = 900 };
            nhTimer.Tick += (_, _) =>
            {
                nhTimer.Stop();
                nhTimer.Dispose();
                try
                {
                    NestWindow.DebugHoverShot(nestDir, target, stayMs);
                }
                catch { }
            };
            nhTimer.Start();
        }
        catch { }
    }

    /// <summary>
    /// Shows the nest through the hotkey path right away, then captures it after 700 ms into
    /// snapshot_nest_pinned.png.
    /// </summary>
    private static void RunNestPinnedTest(string nestDir)
    {
        try
        {
            var nestWin = NestWindow.Instance;
            nestWin.ShowFromHotkey();
            // NestWindow.Instance is read again at capture time, not taken from nestWin.
            Action shot = () =>
            {
                try
                {
                    using var bmp = CaptureWindowReal(NestWindow.Instance);
                    bmp.Save(Path.Combine(nestDir, "snapshot_nest_pinned.png"), ImageFormat.Png);
                }
                catch { }
            };
            var t = new System.Windows.Forms.Timer { Interval = 700 };
            t.Tick += (_, _) =>
            {
                t.Stop();
                t.Dispose();
                shot();
            };
            t.Start();
        }
        catch { }
    }

    // 收起猫窝后截图
    private static void RunNestUnpinnedTest(string nestDir)
    {
        try
        {
            var nestWin = NestWindow.Instance;
            // Hides the nest immediately, then captures the window 700 ms later into
            // snapshot_nest_unpinned.png.
            nestWin.HideNestNow();
            Action shot = () =>
            {
                try
                {
                    using var bmp = CaptureWindowReal(NestWindow.Instance);
                    bmp.Save(Path.Combine(nestDir, "snapshot_nest_unpinned.png"), ImageFormat.Png);
                }
                catch { }
            };
            var t = new System.Windows.Forms.Timer { Interval = 700 };
            t.Tick += (_, _) =>
            {
                t.Stop();
                t.Dispose();
                shot();
            };
            t.Start();
        }
        catch { }
    }

    // 电影模式开着时收起猫窝，再按给定文件名截图
    private static void RunNestRoute2Test(string nestDir, string shotName)
    {
        try
        {
            // These EnsureSingleInstance calls all run before MovieMode.Root is set and movie mode
            // is activated.
            DialogService.EnsureSingleInstance();
            IpcService.EnsureSingleInstance();
            WindowCtlPanel.EnsureSingleInstance();
            NovaSpaceWindow.EnsureSingleInstance();
            GeniusPetManagerWindow.EnsureSingleInstance();
            // Root is assigned before Activate is called.
            MovieMode.Root = nestDir;
            MovieMode.Activate();
            var nestWin = NestWindow.Instance;
            // The nest is hidden after movie mode is active; the capture follows 700 ms later.
            nestWin.HideNestNow();
            Action<string> shot = name =>
            {
                try
                {
                    using var bmp = CaptureWindowReal(NestWindow.Instance);
                    bmp.Save(Path.Combine(nestDir, name), ImageFormat.Png);
                }
                catch { }
            };
            var t = new System.Windows.Forms.Timer { Interval = 700 };
            t.Tick += (_, _) =>
            {
                t.Stop();
                t.Dispose();
                // The caller supplies the file name, so one routine serves several captures.
                shot(shotName);
            };
            t.Start();
        }
        catch { }
    }

    /// <summary>按文件名把猫窝快照存到指定目录</summary>
    private static Action<string> NestShotSaver(string nsDir) => name =>
    {
        // Each call of the returned delegate takes a new capture of the nest window. Errors are
        // swallowed, so the caller gets no sign that a save failed.
        try
        {
            using var bmp = CaptureWindowReal(NestWindow.Instance);
            bmp.Save(Path.Combine(nsDir, name), ImageFormat.Png);
        }
        catch { }
    };

    /// <summary>按文件名把已有截图存到指定目录</summary>
    private static Action<string, Bitmap> NestBitmapSaver(string neDir) => (name, bmp) =>
    {
        try
        {
            // The bitmap is saved but not disposed here; the caller keeps ownership of it.
            bmp.Save(Path.Combine(neDir, name), ImageFormat.Png);
        }
        catch { }
    };

    private static void RunDialogTest(string nestDir)
    {
        try
        {
            Log("caps: dlgtest");
            DialogService.EnsureSingleInstance();
            // Input returns a result. The lambda passed with it shows an "ok" Notice when the
            // dialog invokes it.
            var r = DialogService.Input("请输入“取消入口”", "取消入口", "", false,
                () => DialogService.Notice("取消入口", "截图已保存", icon: "ok"), "取消");
            // The returned Text, Changed and Canceled fields are logged so the dialog outcome can
            // be checked from the boot log.
            Log($"dlgtest InputResult Text='{r.Text}' Changed={r.Changed} Canceled={r.Canceled}");
        }
        catch (Exception ex) { Log("dlgtest error: " + ex); }
    }

    /// <summary>
    /// ZENITH_CAP=favnames：截猫窝收藏名称快照
    /// </summary>
    private static void RunNestFavNamesTest(string nestDir)
    {
        try
        {
            // A single 1500 ms delay, then a window capture to snapshot_nest_favnames.png.
            System.Windows.Forms.Timer nfnTimer = new() { Interval = 1500 };
            nfnTimer.Tick += (_, e) =>
            {
                nfnTimer.Stop();
                nfnTimer.Dispose();
                try
                {
                    using var bmp = CaptureWindowReal(NestWindow.Instance);
                    bmp.Save(Path.Combine(nestDir, "snapshot_nest_favnames.png"), ImageFormat.Png);
                }
                catch { }
            };
            nfnTimer.Start();
        }
        catch { }
    }

    /// <summary>
    /// Same one-shot 1500 ms capture as the favourite-names test, written to snapshot_nest_fav.png.
    /// </summary>
    private static void RunNestFavTest(string nestDir)
    {
        try
        {
            System.Windows.Forms.Timer nfvTimer = new() { Interval = 1500 };
            nfvTimer.Tick += (_, e) =>
            {
                nfvTimer.Stop();
                nfvTimer.Dispose();
                try
                {
                    using var bmp = CaptureWindowReal(NestWindow.Instance);
                    bmp.Save(Path.Combine(nestDir, "snapshot_nest_fav.png"), ImageFormat.Png);
                }
                catch { }
            };
            nfvTimer.Start();
        }
        catch { }
    }

    /// <summary>
    /// ZENITH_CAP=nestboxes：截猫窝收纳盒快照；
    /// ZENITH_CAP_BOXFLY=1 时弹出第一个收纳盒，截弹出页并把它的内容写到日志
    /// </summary>
    private static void RunNestBoxesTest(string nestDir)
    {
        // Flyout mode only when ZENITH_CAP_BOXFLY is exactly "1".
        bool nbFly = Environment.GetEnvironmentVariable("ZENITH_CAP_BOXFLY") == "1";
        try
        {
            // Flyout mode waits 2900 ms before acting; plain mode captures after 1300 ms.
            System.Windows.Forms.Timer nbTimer = new() { Interval = nbFly ? 2900 : 1300 };
            nbTimer.Tick += (_, e) =>
            {
                nbTimer.Stop();
                nbTimer.Dispose();
                try
                {
                    // Plain mode captures the window and returns, so no second timer is armed.
                    if (!nbFly)
                    {
                        using var bmp = CaptureWindowReal(NestWindow.Instance);
                        bmp.Save(Path.Combine(nestDir, "snapshot_nest_boxes.png"), ImageFormat.Png);
                        return;
                    }
                    // Opens the first box's flyout, then waits 1500 ms before copying the
                    // DebugScreenArea rectangle from the screen.
                    NestWindow.DebugFlyoutFirstBox();
                    System.Windows.Forms.Timer flyTimer = new() { Interval = 1500 };
                    flyTimer.Tick += (_, _) =>
                    {
                        flyTimer.Stop();
                        flyTimer.Dispose();
                        try
                        {
                            var area = NestWindow.Instance.DebugScreenArea();
                            using var bmp = new Bitmap(area.Width, area.Height);
                            using (Graphics g = Graphics.FromImage(bmp))
                                g.CopyFromScreen(area.Location, Point.Empty, area.Size);
                            bmp.Save(Path.Combine(nestDir, "snapshot_nest_boxes_flyout.png"), ImageFormat.Png);
                            // 弹出页内容单独落日志，便于自检
                            NestWindow.DebugLogFlyout(Path.Combine(nestDir, "nestboxes_fly.log"));
                        }
                        catch { }
                    };
                    flyTimer.Start();
                }
                catch { }
            };
            nbTimer.Start();
        }
        catch { }
    }

    /// <summary>
    /// ZENITH_CAP=nestPrograms：截猫窝快照并写出最近运行程序的报告
    /// </summary>
    private static void RunNestProgramsTest(string nestDir)
    {
        // Remembers whether this method made the nest visible, so it hides the nest again only in
        // that case.
        bool npOpenedHere = false;
        try
        {
            var nestWin = NestWindow.Instance;
            // 猫窝没显示时先显示出来，截完图再收起
            if (!nestWin.Visible)
            {
                nestWin.ShowFromHotkey();
                npOpenedHere = true;
            }
            System.Windows.Forms.Timer npTimer = new() { Interval = 1500 };  // 等图标渲得满
            npTimer.Tick += (_, e) =>
            {
                npTimer.Stop();
                npTimer.Dispose();
                try
                {
                    using var bmp = CaptureWindowReal(NestWindow.Instance);
                    bmp.Save(Path.Combine(nestDir, "snapshot_nest_programs.png"), ImageFormat.Png);
                    // Overwrites nestprograms.log with the current value of
                    // NestRecentPrograms.LastReport.
                    File.WriteAllText(Path.Combine(nestDir, "nestprograms.log"), NestRecentPrograms.LastReport);
                    // The hide sits after the capture and the log write in the same try, so if
                    // either throws, a nest this method opened stays shown.
                    if (npOpenedHere) NestWindow.Instance.HideNestNow();  // 截完即收起，不改变玩家看到的常态
                }
                catch { }
            };
            npTimer.Start();
        }
        catch { }
    }

    /// <summary>
    /// ZENITH_CAP=nestFiles：截猫窝文件快照
    /// </summary>
    private static void RunNestFilesTest(string nestDir)
    {
        try
        {
            // One-shot capture after 1500 ms to snapshot_nest_files.png.
            System.Windows.Forms.Timer nfTimer = new() { Interval = 1500 };
            nfTimer.Tick += (_, e) =>
            {
                nfTimer.Stop();
                nfTimer.Dispose();
                try
                {
                    using var bmp = CaptureWindowReal(NestWindow.Instance);
                    bmp.Save(Path.Combine(nestDir, "snapshot_nest_files.png"), ImageFormat.Png);
                }
                catch { }
            };
            nfTimer.Start();
        }
        catch { }
    }

    /// <summary>
    /// ZENITH_CAP=nest：启动阶段 5「猫窝 / 拖拽放置 / 面板弹出」自检
    /// </summary>
    private static Task RunNestTestAsync(string nestDir, string nestLog) => Task.Run(async () =>
    {
        // The body runs on the thread-pool task, so every UI action goes through nestWin.Invoke.
        try
        {
            var nestSb = new StringBuilder();
            nestSb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [nest] === 开始阶段 5 猫窝面板自检 ===");

            // 1. 模拟快捷键弹出触发，测延迟
            var nestWin = NestWindow.Instance;
            // Invoke blocks until the delegate finishes on the UI thread, so popMs is set before
            // the next line reads it.
            long popMs = 0;
            nestWin.Invoke(() =>
            {
                var sw = Stopwatch.StartNew();
                nestWin.ShowFromHotkey();
                popMs = sw.ElapsedMilliseconds;
            });
            // Under 100 ms passes and anything else warns: 42 gives PASS, 130 gives WARN: SLOW.
            nestSb.AppendLine($"[nest] 1. 猫窝弹出延迟: {popMs} ms (标准 < 100 ms) -> {(popMs < 100 ? "PASS" : "WARN: SLOW")}");

            // 2. 准备一个模拟文件与物理拖拽复制测试
            string dragTestDir = Path.Combine(nestDir, "nest_test_drag");
            // Both test directories are deleted recursively and recreated, so files left from an
            // earlier run cannot make the copy check pass.
            if (Directory.Exists(dragTestDir)) Directory.Delete(dragTestDir, true);
            Directory.CreateDirectory(dragTestDir);

            string dragFile = Path.Combine(dragTestDir, "nest_drag_test.txt");
            File.WriteAllText(dragFile, "Nest drag and drop test file content");

            // 模拟目标目录
            string targetProject = Path.Combine(nestDir, "nest_target_project");
            if (Directory.Exists(targetProject)) Directory.Delete(targetProject, true);
            Directory.CreateDirectory(targetProject);

            // Copies the file into the target directory. The check then needs the file to exist at
            // the same name and contain the marker text.
            VelteRix.Prototype.Services.Files.FileOps.CopySync(dragFile, targetProject);
            var dragDest = Path.Combine(targetProject, "nest_drag_test.txt");
            bool dragSuccess = File.Exists(dragDest) && File.ReadAllText(dragDest).Contains("Nest drag and drop");
            nestSb.AppendLine($"[nest] 2. 拖拽文件到“项目A”格子复制验证: {(dragSuccess ? "PASS" : "FAIL")} -> {dragDest}");

            // 3. 截取真实的宫格面板图
            await Task.Delay(600);
            nestWin.Invoke(() =>
            {
                try
                {
                    using var bmp = CaptureWindowReal(nestWin);
                    bmp.Save(Path.Combine(nestDir, "snapshot_nest.png"), ImageFormat.Png);
                }
                catch (Exception ex4) { nestSb.AppendLine($"[nest] 截图异常: {ex4.Message}"); }
            });

            nestSb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [nest] === 阶段 5 猫窝面板自检完成 ===");
            // The report is written once at the end. If an earlier step throws, the lines
            // collected so far are lost and only the error line is appended.
            File.AppendAllText(nestLog, nestSb.ToString(), Encoding.UTF8);
        }
        catch (Exception nex)
        {
            File.AppendAllText(nestLog, $"[nest error] {nex}{Environment.NewLine}", Encoding.UTF8);
        }
    });

    /// <summary>ZENITH_CAP=guardstow：连续切换只留桌面，再应用收纳模式</summary>
    private static void RunGuardStowTest(string dir)
    {
        // Creates or empties guardstow.log; the step messages go through NestGuard.Write.
        string log = Path.Combine(dir, "guardstow.log");
        File.WriteAllText(log, "");
        // One step every 1800 ms.
        System.Windows.Forms.Timer gtTimer = new() { Interval = 1800 };
        int gtStep = 0;
        gtTimer.Tick += (_, e) =>
        {
            try
            {
                gtStep++;
                var ws = WorkspaceManager.Current;
                // Ticks 1–4 each call ToggleCleanDesktop, tick 5 calls ApplyBoxStowMode, and tick
                // 6 stops the timer. With no current workspace a step is still counted but does
                // nothing.
                if (gtStep <= 4)
                {
                    NestGuard.Write("[测试] 第" + gtStep + "步：切换只留桌面");
                    ws?.ToggleCleanDesktop();
                }
                else if (gtStep == 5)
                {
                    NestGuard.Write("[测试] 第5步：ApplyBoxStowMode");
                    ws?.ApplyBoxStowMode();
                }
                else
                {
                    NestGuard.Write("[测试] 结束");
                    gtTimer.Stop();
                    gtTimer.Dispose();
                }
            }
            catch (Exception x) { NestGuard.Write("[测试] 异常 " + x.Message); }
        };
        gtTimer.Start();
    }

    /// <summary>ZENITH_CAP=guardstow2：新建/改名/删除收纳盒链路自动压测</summary>
    private static void RunNestGuardTest(string dir)
    {
        // Creates or empties guardnest.log, then runs one step every 1800 ms.
        string log = Path.Combine(dir, "guardnest.log");
        File.WriteAllText(log, "");
        System.Windows.Forms.Timer gnTimer = new() { Interval = 1800 };
        int gnStep = 0;
        gnTimer.Tick += (_, e) =>
        {
            try
            {
                gnStep++;
                // Step 1 creates a box, step 2 renames the box just created, step 3 deletes it by
                // that new title, and step 4 stops. Each step relies on the previous one having
                // worked.
                switch (gnStep)
                {
                    case 1:
                        NestGuard.Write("[测试] 新建收纳盒");
                        NestWindow.DebugCreateBox();
                        break;
                    case 2:
                        NestGuard.Write("[测试] 改名为 测试盒子");
                        NestWindow.DebugRenameCreated("测试盒子");
                        break;
                    case 3:
                        NestGuard.Write("[测试] 删除 测试盒子");
                        NestWindow.DebugDeleteBoxByTitle("测试盒子");
                        break;
                    default:
                        NestGuard.Write("[测试] 结束");
                        gnTimer.Stop();
                        gnTimer.Dispose();
                        break;
                }
            }
            catch (Exception x) { NestGuard.Write("[测试] 异常 " + x.Message); }
        };
        gnTimer.Start();
    }

    /// <summary>ZENITH_CAP=guardstow3：桌面盒子「收进猫窝」按钮链路自检+截图</summary>
    private static void RunStowBtnTest(string dir)
    {
        // Uses the same guardstow.log as RunGuardStowTest and empties it.
        string log = Path.Combine(dir, "guardstow.log");
        File.WriteAllText(log, "");
        System.Windows.Forms.Timer stTimer = new() { Interval = 1500 };
        int stStep = 0;
        // Shared across ticks: set in step 1 and used by every later step. While it is null, the
        // steps that need it skip their work.
        TileWindow? stTile = null;
        stTimer.Tick += (_, e) =>
        {
            try
            {
                stStep++;
                var ws = WorkspaceManager.Current;
                switch (stStep)
                {
                    case 1:
                        NestGuard.Write("[测试] 新建桌面盒子 测试桌面盒子");
                        ws?.CreateNewTile(Storage.TileType.IconBox, "测试桌面盒子");
                        // Finds the tile by title; if several tiles share the title,
                        // FirstOrDefault takes the first one.
                        stTile = ws?.Tiles.FirstOrDefault(t => t.Config.Title == "测试桌面盒子");
                        break;
                    case 2:
                        NestGuard.Write($"[测试] 盒子存在={stTile != null} 收进猫窝={stTile?.Config.InNest} 位置=({stTile?.Config.X},{stTile?.Config.Y}) 模拟悬停");
                        // Places the tile at (200, 150), reveals it and turns on simulated hover,
                        // so the capture on the next tick shows the hover state.
                        stTile?.PlaceOnDesktop(new Point(200, 150));
                        stTile?.Reveal();
                        stTile?.DebugSetHover(true);
                        break;
                    case 3:
                        if (stTile != null)
                        {
                            // Captured through the tile's own DebugCaptureSelf before hover is
                            // switched off.
                            using var bmpS = stTile.DebugCaptureSelf();
                            bmpS.Save(Path.Combine(dir, "snapshot_stow_hover.png"), ImageFormat.Png);
                        }
                        stTile?.DebugSetHover(false);
                        break;
                    case 4:
                        if (stTile != null)
                        {
                            // 点按钮中心
                            TileWindow.DebugStowFrameDir = dir;
                            var bb = stTile.StowButtonRect();
                            // Clicks the center with integer division: a rect at X=10, Y=20, W=30,
                            // H=16 gives (25, 28). The returned hit flag is logged.
                            bool ok = stTile.TryHandleStowClick(new Point(bb.X + bb.Width / 2, bb.Y + bb.Height / 2));
                            NestGuard.Write($"[测试] 点“收进猫窝”按钮 命中={ok}");
                        }
                        break;
                    case 5:
                        TileWindow.DebugStowFrameDir = null;
                        // Logs the InNest and EdgeHidden values read after the click.
                        NestGuard.Write($"[测试] 点击后 收进猫窝={stTile?.Config.InNest} 边缘隐藏={stTile?.Config.EdgeHidden}");
                        break;
                    case 6:
                        NestGuard.Write("[测试] 删除 测试桌面盒子");
                        // Removes the test tile so the workspace returns to its earlier tile set.
                        if (stTile != null) ws?.DeleteTile(stTile);
                        break;
                    default:
                        NestGuard.Write("[测试] 结束");
                        stTimer.Stop();
                        stTimer.Dispose();
                        break;
                }
            }
            catch (Exception x) { NestGuard.Write("[测试] 异常 " + x.Message); }
        };
        stTimer.Start();
    }

    // 专注时钟样式循环，每款截一张
    private static void RunClockStylesTest(string cdir)
    {
        // Six styles; each tick captures one.
        string[] styles = { "classic", "mewpet", "petal", "droplet", "paper", "compact" };
        // The user's current style is saved and restored once every style has been shown.
        string oldStyle = Settings.FocusClockStyle;
        int si = 0;
        System.Windows.Forms.Timer ct = new() { Interval = 650 };
        // Applies styles[si] and shows the preview. Once si is past the end, it stops and disposes
        // the timer, restores the old style and closes the clock.
        void ApplyNext()
        {
            if (si >= styles.Length) { ct.Stop(); ct.Dispose(); Settings.FocusClockStyle = oldStyle; FocusClockWindow.CloseClock(); return; }
            Settings.FocusClockStyle = styles[si];
            FocusClockWindow.ApplySettings();
            FocusClockWindow.ShowPreview();
        }
        // Each tick captures the style applied before it, then advances. Start applies classic
        // (si=0); tick 1 shoots classic and applies mewpet; tick 6 shoots compact, si becomes 6
        // and cleanup runs, about 3.9 s in all.
        ct.Tick += (_, _) =>
        {
            // Takes the first open FocusClockWindow; a missing or hidden one is logged instead of
            // captured.
            var clk = Application.OpenForms.OfType<FocusClockWindow>().FirstOrDefault();
            if (clk != null && clk.Visible)
                try
                {
                    using var bmp = new Bitmap(clk.Width, clk.Height);
                    // Copies the clock's on-screen rectangle, so anything drawn over it is
                    // captured too.
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(clk.Location, Point.Empty, clk.Size);
                    bmp.Save(Path.Combine(cdir, "snapshot_clock_" + styles[si] + ".png"));
                }
                catch (Exception ex) { LogBoot("clockstyles shot failed: " + ex.Message); }
            else LogBoot("clockstyles: " + styles[si] + " 没有窗口");
            // Advances even after a failed or skipped capture, so one bad style does not stall the
            // loop.
            si++; ApplyNext();
        };
        // The first style is applied before Start, so the first tick already has a clock to
        // capture.
        ApplyNext();
        ct.Start();
    }
}
