/*
 * Watches for a request file in the per-user local application data folder. When the file's last
 * write time is newer than the last one handled, reads its text and runs every debug or self-test
 * routine whose keyword appears in it. Screenshots, images and logs are written into the same
 * folder as the request file. Some handlers finish at once; others chain System.Windows.Forms
 * timers to give windows time to appear or settle, or hand work to thread-pool tasks that return
 * to the UI thread through Invoke or BeginInvoke. The only shared state here is the stored request
 * timestamp, plus static debug hooks on other types that some tests set and later clear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Net.Http;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Transfer;
using VelteRix.Prototype.Screenshot.Services;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;
using VelteRix.Prototype.UI.Files.Preview;
using VelteRix.Prototype.UI.Nest;
using static VelteRix.Prototype.UI.Files.Preview.PreviewDebug;

namespace VelteRix.Prototype
{
    public static partial class Program
    {
        /// <summary>
        /// UTC write time of the last request file acted on. It starts at DateTime.MinValue, so the
        /// first request file seen after startup always counts as newer and is handled. Later calls
        /// act only when the file has been written again with a later time. The value is updated
        /// before any keyword runs, so a request whose handling throws is not retried until the
        /// file is rewritten.
        /// </summary>
        static DateTime lastSnapshotRequest;

        /// <summary>
        /// Each call makes at most one pass over one request. Keyword checks run in source order. A
        /// synchronous handler finishes before the next check, while timer and task handlers only
        /// schedule their work, so several tests named in one request can overlap in time. The
        /// timers are System.Windows.Forms timers, so this must run on a thread with a message loop
        /// for their Tick handlers to fire, and those handlers then run on that same thread.
        /// </summary>
        static void TrySnapshot()
        {
            // The catch at the end swallows every exception from the synchronous part. An error in
            // one handler therefore skips all later keyword checks for this request. Exceptions
            // raised later inside timer ticks or tasks are not caught here; those handlers carry
            // their own try blocks or none.
            try
            {
                // Every output file below is written into this same folder, taken from
                // Path.GetDirectoryName(path).
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace", "snapshot.request");
                // Without a request file nothing happens, and the stored timestamp is left
                // unchanged.
                if (!File.Exists(path)) return;
                DateTime mtime = File.GetLastWriteTimeUtc(path);
                // The check is strictly newer: a time equal to the stored one counts as already
                // handled. For example, with 10:00:05 stored, a file time of 10:00:05 returns
                // here, while 10:00:07 proceeds and becomes the new stored value.
                if (mtime <= lastSnapshotRequest) return;
                lastSnapshotRequest = mtime;

                // Every tile is redrawn, then every widget, before any keyword is examined, so the
                // screenshots below see current content. When _manager is not set, the empty array
                // fallback simply skips the tiles.
                foreach (TileWindow tile in _manager?.Tiles ?? Array.Empty<TileWindow>())
                    tile.Render();
                // When the widget manager instance is null, widget redrawing is skipped.
                GeniusWidgetManager.Instance?.RenderAll();

                // The note handler gets the whole raw text and the folder on every new request,
                // whatever keywords it contains. It reads the file separately from triggerContent.
                UI.Notes.NoteDebug.Handle(File.ReadAllText(path), Path.GetDirectoryName(path));

                // Read once and reused by nearly every keyword check below. Some handlers read the
                // file again because they parse their own parameters from the raw text.
                string triggerContent = File.ReadAllText(path);
                if (SnapshotKeywords.Has(triggerContent, "pet"))
                {
                    string? petDir = Path.GetDirectoryName(path)!;
                    // When no primary screen is reported, a 1920×1040 rectangle at the origin is
                    // used instead, so the offsets still give on-screen points. With that
                    // rectangle the pet card is drawn at (1920−380, 1040−300) = (1540, 740).
                    var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1040);
                    GeniusPetCard.SaveDebugSnapshot(Path.Combine(petDir, "snapshot_petcard.png"),
                        new Point(wa.Right - 380, wa.Bottom - 300));
                    // Each menu sheet is placed at its own offset from the working area's
                    // bottom-right corner. With the 1920×1040 rectangle the three menus land at
                    // (1280, 520), (1020, 620) and (1620, 620).
                    GeniusMenuWindow.SaveDebugSnapshot(Path.Combine(petDir, "snapshot_petmenu.png"),
                        "天才猫", GeniusPetManager.BuildPetMenu(false), 1,
                        new Point(wa.Right - 640, wa.Bottom - 520));
                    GeniusMenuWindow.SaveDebugSnapshot(Path.Combine(petDir, "snapshot_petcontrol.png"),
                        "喵喵", GeniusPetManager.BuildPetControlMenu(), 2,
                        new Point(wa.Right - 900, wa.Bottom - 420));
                    GeniusMenuWindow.SaveDebugSnapshot(Path.Combine(petDir, "snapshot_traymenu.png"),
                        "天才猫桌面", GeniusMenus.BuildTrayMenu(), 4,
                        new Point(wa.Right - 300, wa.Bottom - 420));
                    GeniusPetWindow.SaveDebugSheet(Path.Combine(petDir, "snapshot_petsheet.png"));
                }
                if (SnapshotKeywords.Has(triggerContent, "space"))
                {
                    string dir = Path.GetDirectoryName(path)!;
                    NovaSpaceWindow? space = NovaSpaceWindow.Current;
                    // temp records whether the window is created here. Only a window this branch
                    // opened is closed afterwards, so a space window the user already has open
                    // stays open.
                    bool temp = space == null;
                    if (space == null)
                    {
                        // A new window is moved far off-screen to (−4000, −4000) and kept out of
                        // the taskbar, so it can scan and render without showing up for the user.
                        space = new NovaSpaceWindow
                        {
                            StartPosition = FormStartPosition.Manual,
                            Location = new Point(-4000, -4000),
                            ShowInTaskbar = false
                        };
                        space.Show();
                    }
                    // Checks once per second without blocking the UI thread, so the window's scan
                    // keeps running while this waits.
                    System.Windows.Forms.Timer waitTimer = new System.Windows.Forms.Timer { Interval = 1000 };
                    int waited = 0;
                    waitTimer.Tick += (_, _) =>
                    {
                        waited++;
                        // Operator precedence reads this as (not scanning and a report present) or
                        // waited ≥ 240 or disposed. It fires once a scan has produced a report,
                        // after 240 one-second ticks (about four minutes) in any case, or as soon
                        // as the window has been disposed.
                        if (!space.IsScanning && space.Report != null || waited >= 240 || space.IsDisposed)
                        {
                            // Stopping and disposing before saving makes this body run only once,
                            // even if saving is slow enough for another tick to be due.
                            waitTimer.Stop();
                            waitTimer.Dispose();
                            try
                            {
                                // A window disposed during the wait gets no snapshot. An exception
                                // from saving is written as text to snapshot_space.txt instead of
                                // leaving the Tick handler.
                                if (!space.IsDisposed) space.SaveDebugSnapshots(dir);
                            }
                            catch (Exception ex)
                            {
                                File.WriteAllText(Path.Combine(dir, "snapshot_space.txt"), ex.ToString());
                            }
                            if (temp)
                            {
                                // Errors from Close are ignored, since the snapshots are already
                                // written by this point.
                                try { space.Close(); } catch { }
                            }
                        }
                    };
                    waitTimer.Start();
                }
                if (SnapshotKeywords.Has(triggerContent, "novatest"))
                {
                    string ndir = Path.GetDirectoryName(path)!;
                    // Runs on the thread pool without being awaited, so the self-test keeps
                    // running after this method returns. It reports only through its log file.
                    _ = Task.Run(() => NovaDiskEngineSelfTest.RunAsync(Path.Combine(ndir, "novadisk_selftest.log")));
                }
                if (SnapshotKeywords.Has(triggerContent, "alchemy"))
                {
                    string alchDir = Path.GetDirectoryName(path)!;
                    // A failure rendering the preview sheet is written as text beside it, so the
                    // live snapshots and the self-test below still run.
                    try { AlchemyBoxWindow.RenderPreviewSheet(Path.Combine(alchDir, "snapshot_alchemy.png")); } catch (Exception ex) { File.WriteAllText(Path.Combine(alchDir, "snapshot_alchemy.txt"), ex.ToString()); }
                    AlchemyBoxManager.SaveLiveSnapshots(alchDir);
                    // Another fire-and-forget task on the thread pool. Its results appear only in
                    // alchemy_selftest.log.
                    _ = Task.Run(() => AlchemySelfTest.RunAsync(Path.Combine(alchDir, "alchemy_selftest.log")));
                }
                if (SnapshotKeywords.Has(triggerContent, "peektest"))
                {
                    string pdir = Path.GetDirectoryName(path)!;
                    // Each inner array is the argument list for one child run of this same
                    // executable: a flag, then its output path. Two separate processes start, one
                    // writing a log and one an image.
                    foreach (var parms in new[] {
                        new[] { "--peek-dock-test", Path.Combine(pdir, "peekdock_selftest.log") },
                        new[] { "--peek-dock-ui-preview", Path.Combine(pdir, "snapshot_peekbar.png") } })
                    {
                        var psi = new System.Diagnostics.ProcessStartInfo
                        { FileName = Environment.ProcessPath, UseShellExecute = false, CreateNoWindow = true };
                        // ArgumentList passes each element as a separate argument, so output paths
                        // that contain spaces need no manual quoting.
                        foreach (string a in parms) psi.ArgumentList.Add(a);
                        // Process.Start can return null, which ?. handles. Dispose only releases
                        // this process's handle on the child; the child keeps running and nothing
                        // waits for it.
                        System.Diagnostics.Process.Start(psi)?.Dispose();
                    }
                }
                if (SnapshotKeywords.Has(triggerContent, "guardtest"))
                {
                    // 自动：每 1.5 秒切换一次“只留桌面”，第 5 步调用 ApplyBoxStowMode，过程写入守卫日志。
                    System.Windows.Forms.Timer gtTimer = new System.Windows.Forms.Timer { Interval = 1500 };
                    // gtStep lives in the closure, so each tick advances one step. Ticks 1 to 4
                    // toggle, tick 5 stows, and tick 6 logs the end and shuts the timer down,
                    // about nine seconds in total.
                    int gtStep = 0;
                    gtTimer.Tick += (_, _) =>
                    {
                        try
                        {
                            gtStep++;
                            // The manager is fetched fresh on every tick rather than captured
                            // once. With no current manager a step still writes its log line but
                            // does nothing else.
                            WorkspaceManager? gtManager = WorkspaceManager.Current;
                            if (gtStep <= 4)
                            {
                                NestGuard.Write($"[测试] 第{gtStep}步：切换只留桌面");
                                gtManager?.ToggleCleanDesktop();
                            }
                            else if (gtStep == 5)
                            {
                                NestGuard.Write("[测试] 第5步：ApplyBoxStowMode");
                                gtManager?.ApplyBoxStowMode();
                            }
                            else
                            {
                                NestGuard.Write("[测试] 结束");
                                gtTimer.Stop();
                                gtTimer.Dispose();
                            }
                        }
                        catch (Exception ex) { NestGuard.Write($"[测试] 异常 {ex.Message}"); }
                    };
                    gtTimer.Start();
                }
                if (SnapshotKeywords.Has(triggerContent, "guardnew"))
                {
                    // 依次新建、改名、删除收纳盒，每一步写入守卫日志。
                    NestWindow.DebugShowBoxesTab();
                    // The boxes tab is shown before the timer starts, so the create, rename and
                    // delete steps act on a visible page. Ticks 1 to 3 run those steps 1.5 s
                    // apart, and the fourth tick stops the timer.
                    System.Windows.Forms.Timer gnTimer = new System.Windows.Forms.Timer { Interval = 1500 };
                    int gnStep = 0;
                    gnTimer.Tick += (_, _) =>
                    {
                        try
                        {
                            gnStep++;
                            switch (gnStep)
                            {
                                case 1:
                                    NestGuard.Write("[测试] 新建收纳盒");
                                    NestWindow.DebugCreateBox();
                                    break;
                                case 2:
                                    NestGuard.Write("[测试] 改名为 测试盒子");
                                    // The rename targets the box created on the previous tick, and
                                    // the next tick finds it again by this new title, so the three
                                    // steps only work in this order.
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
                        catch (Exception ex) { NestGuard.Write($"[测试] 异常 {ex.Message}"); }
                    };
                    gnTimer.Start();
                }
                if (SnapshotKeywords.Has(triggerContent, "stowtest"))
                {
                    // 全自动复现：新建桌面盒子 -> 放到桌面并模拟悬停 -> 截下盒子自身 ->
                    // 模拟点“收进猫窝”按钮 -> 记录点击后的状态 -> 删除盒子。
                    string stDir = Path.GetDirectoryName(path)!;
                    // stTile is set on step 1 and reused by every later tick. If creation fails or
                    // no tile with that title is found, it stays null and the later steps only log
                    // null values.
                    TileWindow? stTile = null;
                    int stStep = 0;
                    // Each step is 1.2 s apart. The run has seven ticks, the seventh stopping the
                    // timer, so it lasts about 8.4 s.
                    System.Windows.Forms.Timer stTimer = new System.Windows.Forms.Timer { Interval = 1200 };
                    stTimer.Tick += (_, _) =>
                    {
                        try
                        {
                            stStep++;
                            WorkspaceManager? stManager = WorkspaceManager.Current;
                            switch (stStep)
                            {
                                case 1:
                                    NestGuard.Write("[测试] 新建桌面盒子 测试桌面盒子");
                                    stManager?.CreateNewTile(TileType.IconBox, "测试桌面盒子");
                                    // The tile is found by title right after creation. If another
                                    // tile with the same title comes earlier in Tiles, that one is
                                    // used instead.
                                    stTile = stManager?.Tiles.FirstOrDefault(t => t.Config.Title == "测试桌面盒子");
                                    break;
                                case 2:
                                    NestGuard.Write($"[测试] 盒子存在={stTile != null} 收进猫窝={stTile?.Config.InNest} 位置=({stTile?.Config.X},{stTile?.Config.Y}) 模拟悬停");
                                    // The tile is put at a fixed desktop point, revealed and set
                                    // to hover, so the next tick's capture shows it in the hover
                                    // state.
                                    stTile?.PlaceOnDesktop(new Point(200, 150));
                                    stTile?.Reveal();
                                    stTile?.DebugSetHover(true);
                                    break;
                                case 3:
                                    // 截下盒子自身
                                    if (stTile != null)
                                    {
                                        // The using declaration disposes the captured bitmap at
                                        // the end of the if block, after it has been saved.
                                        using var bmp = stTile.DebugCaptureSelf();
                                        bmp.Save(Path.Combine(stDir, "snapshot_stow_hover.png"), System.Drawing.Imaging.ImageFormat.Png);
                                    }
                                    stTile?.DebugSetHover(false);
                                    break;
                                case 4:
                                    // 模拟点“收进猫窝”：点在按钮矩形的中心
                                    if (stTile != null)
                                    {
                                        // Setting this static folder before the click lets the
                                        // tile write stow frames there. Step 5 sets it back to
                                        // null, so the hook is active only across this one click.
                                        TileWindow.DebugStowFrameDir = stDir;
                                        Rectangle sbtn = stTile.StowButtonRect();
                                        // The center uses integer division. A button at (300, 8)
                                        // sized 25×24 gives the point (312, 20). hit records
                                        // whether the tile accepted that point as a stow click.
                                        bool hit = stTile.TryHandleStowClick(new Point(sbtn.X + sbtn.Width / 2, sbtn.Y + sbtn.Height / 2));
                                        NestGuard.Write($"[测试] 点“收进猫窝”按钮 命中={hit}");
                                    }
                                    break;
                                case 5:
                                    TileWindow.DebugStowFrameDir = null;
                                    NestGuard.Write($"[测试] 点击后 收进猫窝={stTile?.Config.InNest} 边缘隐藏={stTile?.Config.EdgeHidden}");
                                    break;
                                case 6:
                                    NestGuard.Write("[测试] 删除 测试桌面盒子");
                                    // Deleting through the manager removes the test tile again, so
                                    // a fully successful run leaves the tile list as it was
                                    // before.
                                    if (stTile != null) stManager?.DeleteTile(stTile);
                                    break;
                                default:
                                    NestGuard.Write("[测试] 结束");
                                    stTimer.Stop();
                                    stTimer.Dispose();
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception in any step is logged and the timer keeps running, so
                            // the later steps still fire on schedule.
                            NestGuard.Write($"[测试] 异常 {ex.Message}");
                        }
                    };
                    stTimer.Start();
                }
                if (SnapshotKeywords.Has(triggerContent, "showdesk"))
                {
                    // The second argument is true only when the text also contains "showdesk2",
                    // which selects that variant of the same test.
                    Native.DesktopLayer.RunShowDesktopTest(Path.GetDirectoryName(path)!, SnapshotKeywords.Has(triggerContent, "showdesk2"));
                }
                if (SnapshotKeywords.Has(triggerContent, "petdemo"))
                {
                    UI.GeniusPetManager.DebugDemo(Path.GetDirectoryName(path)!);
                }
                if (SnapshotKeywords.Has(triggerContent, "petside"))
                {
                    UI.GeniusPetManager.DebugSide(Path.GetDirectoryName(path)!);
                }
                if (SnapshotKeywords.Has(triggerContent, "perfbench"))
                {
                    // The rows start with a timestamped header. Each tile then adds one line from
                    // DebugPerfBench, or its title and the exception message, so one failing tile
                    // does not stop the rest.
                    var rows = new List<string>
                    {
                        $"[{DateTime.Now:HH:mm:ss}] 收纳盒绘制耗时（每项取 5 次平均）"
                    };
                    // ToList copies the tile sequence first, so anything the benchmark does to the
                    // manager's tiles cannot disturb this loop.
                    foreach (TileWindow t in _manager?.Tiles.ToList() ?? new List<TileWindow>())
                    {
                        try { rows.Add(t.DebugPerfBench()); }
                        catch (Exception ex) { rows.Add($"{t.Config.Title}: {ex.Message}"); }
                    }
                    File.WriteAllLines(Path.Combine(Path.GetDirectoryName(path)!, "perf_bench.txt"), rows);
                }
                if (SnapshotKeywords.Has(triggerContent, "dragtest"))
                {
                    string dir = Path.GetDirectoryName(path)!;
                    var report = new List<string>();
                    int di = 0;
                    foreach (TileWindow t in _manager?.Tiles.ToList() ?? new List<TileWindow>())
                    {
                        // di++ is evaluated while the path is built, before DebugDragTest runs, so
                        // the index moves on even when a tile throws. Files stay numbered by tile
                        // position; for example, a failing second tile still uses up
                        // snapshot_drag_1.png.
                        try { report.Add(t.DebugDragTest(Path.Combine(dir, $"snapshot_drag_{di++}.png"))); }
                        catch (Exception ex) { report.Add(ex.Message); }
                    }
                    // The report has one line per tile, either a result or an exception message,
                    // and replaces any earlier drag_test.txt.
                    File.WriteAllLines(Path.Combine(dir, "drag_test.txt"), report);
                }
                if (SnapshotKeywords.Has(triggerContent, "settingsperf"))
                {
                    try
                    {
                        // The window is created only to run its perf routine and is disposed by
                        // the using declaration. A failure goes to the window's own perf log.
                        using var sw = new SettingsCenterWindow(Program._manager);
                        sw.DebugPerf();
                    }
                    catch (Exception ex)
                    {
                        SettingsCenterWindow.PerfLog($"perf fail {ex.Message}");
                    }
                }
                if (SnapshotKeywords.Has(triggerContent, "settingsshot"))
                {
                    string dir = Path.GetDirectoryName(path)!;
                    try
                    {
                        // This settings window exists only for screenshots. It is moved to (−4000,
                        // −4000) and hidden from the taskbar, so the user does not see it while
                        // each tab is drawn.
                        using var sw = new SettingsCenterWindow(Program._manager);
                        sw.StartPosition = FormStartPosition.Manual;
                        sw.Location = new Point(-4000, -4000);
                        sw.ShowInTaskbar = false;
                        sw.Show();
                        // Only these tab indices are captured. Each one produces two images,
                        // snapshot_settings_N.png and snapshot_settings_N_real.png.
                        foreach (int tab in new[] { 4, 5, 6, 7, 9, 11 })
                        {
                            sw.SwitchTab(tab);
                            // DoEvents handles pending messages, so the newly selected tab can lay
                            // out and paint before it is drawn to the bitmap.
                            Application.DoEvents();
                            using var bmp = new Bitmap(sw.Width, sw.Height);
                            // DrawToBitmap asks the form to render its controls into the bitmap,
                            // which does not depend on the window being on screen. The
                            // CaptureWindowReal image is saved next to it for comparison.
                            sw.DrawToBitmap(bmp, new Rectangle(0, 0, sw.Width, sw.Height));
                            bmp.Save(Path.Combine(dir, $"snapshot_settings_{tab}.png"), System.Drawing.Imaging.ImageFormat.Png);
                            using var real = CaptureWindowReal(sw);
                            real.Save(Path.Combine(dir, $"snapshot_settings_{tab}_real.png"), System.Drawing.Imaging.ImageFormat.Png);
                        }
                        sw.Close();
                    }
                    catch (Exception ex)
                    {
                        // Any failure creating or drawing the settings window is written as text.
                        // The edge-handle shots below still run.
                        File.WriteAllText(Path.Combine(dir, "snapshot_settings.txt"), ex.ToString());
                    }
                    // si counts only tiles that are edge-hidden. With tiles that are hidden,
                    // visible, hidden, the files are snapshot_edge_0.png and snapshot_edge_1.png.
                    // Errors for a single tile are ignored.
                    int si = 0;
                    foreach (TileWindow t in _manager?.Tiles.ToList() ?? new List<TileWindow>())
                    {
                        try
                        {
                            if (t.Config.EdgeHidden)
                                t.DebugEdgeHandleShot(Path.Combine(dir, $"snapshot_edge_{si++}.png"));
                        }
                        catch { }
                    }
                }
                if (SnapshotKeywords.Has(triggerContent, "diskshot"))
                {
                    Program.DebugDiskShots(Path.GetDirectoryName(path)!);
                }
                if (SnapshotKeywords.Has(triggerContent, "clockstyles"))
                {
                    string cdir = Path.GetDirectoryName(path)!;
                    // The current style is saved here so the final step can restore it after all
                    // five previews.
                    var oldStyle = GeniusPetManager.Settings.FocusClockStyle;
                    string[] styles = { "flip", "apple", "aura", "orbit", "cinema" };
                    int si = 0;
                    // The first tick comes after 1.6 s and only starts the chain. This timer stops
                    // and disposes itself inside that tick, and every later step runs through a
                    // new one-shot timer.
                    var ct = new System.Windows.Forms.Timer { Interval = 1600 };
                    // Shows one style, then schedules the next: set the style, open the preview,
                    // capture 700 ms later, then wait 900 ms before the next style. Five styles
                    // take about 1.6 + 5 × 1.6 = 9.6 s.
                    void CtNext()
                    {
                        // After the last style the clock is closed and the saved style is
                        // restored, so the user's setting ends up unchanged.
                        if (si >= styles.Length)
                        {
                            ct.Stop(); ct.Dispose();
                            FocusClockWindow.CloseClock();
                            GeniusPetManager.SetClockStyle(oldStyle);
                            return;
                        }
                        GeniusPetManager.SetClockStyle(styles[si]);
                        FocusClockWindow.ShowPreview();
                        System.Windows.Forms.Timer ct1 = new System.Windows.Forms.Timer { Interval = 700 };
                        ct1.Tick += (_, _) =>
                        {
                            ct1.Stop(); ct1.Dispose();
                            // If no clock window is open at capture time, no image is saved, but
                            // the chain still moves on to the next style.
                            FocusClockWindow? f = Application.OpenForms.OfType<FocusClockWindow>().FirstOrDefault();
                            if (f != null)
                            {
                                using var bmp = CaptureWindowReal(f);
                                // si is still the index of the style just shown, because it is
                                // incremented only after the save. The files are therefore
                                // snapshot_clock_0.png to snapshot_clock_4.png, in the order of
                                // the styles array.
                                bmp.Save(Path.Combine(cdir, $"snapshot_clock_{si}.png"));
                            }
                            si++;
                            System.Windows.Forms.Timer ct2 = new System.Windows.Forms.Timer { Interval = 900 };
                            ct2.Tick += (_, _) => { ct2.Stop(); ct2.Dispose(); CtNext(); };
                            ct2.Start();
                        };
                        ct1.Start();
                    }
                    ct.Tick += (_, _) => { ct.Stop(); ct.Dispose(); CtNext(); };
                    ct.Start();
                }
                if (SnapshotKeywords.Has(triggerContent, "focusclock"))
                {
                    string fdir = Path.GetDirectoryName(path)!;
                    // A focus session is started only when none is running, that is, when
                    // FocusEndsAt is null.
                    if (GeniusPetManager.FocusEndsAt == null)
                        GeniusPetManager.ToggleFocus();
                    FocusClockWindow.ShowClock();
                    // The 3.5 s delay lets the clock window settle before its capture. The window
                    // is then closed, and a second 4 s timer captures the pet window.
                    System.Windows.Forms.Timer ft = new System.Windows.Forms.Timer { Interval = 3500 };
                    ft.Tick += (_, _) =>
                    {
                        ft.Stop(); ft.Dispose();
                        FocusClockWindow? fcw = Application.OpenForms.OfType<FocusClockWindow>().FirstOrDefault();
                        if (fcw != null)
                        {
                            using var bmp = CaptureWindowReal(fcw);
                            bmp.Save(Path.Combine(fdir, "snapshot_focusclock.png"));
                        }
                        FocusClockWindow.CloseClock();

                        System.Windows.Forms.Timer ft2 = new System.Windows.Forms.Timer { Interval = 4000 };
                        ft2.Tick += (_, _) =>
                        {
                            ft2.Stop(); ft2.Dispose();
                            GeniusPetWindow? gwin = Application.OpenForms.OfType<GeniusPetWindow>().FirstOrDefault();
                            if (gwin != null)
                            {
                                using (var bmp = new Bitmap(gwin.Width, gwin.Height))
                                using (var g = Graphics.FromImage(bmp))
                                {
                                    // Copies the screen pixels inside the pet window's bounds, so
                                    // anything drawn there on screen ends up in the image,
                                    // including windows on top of it.
                                    g.CopyFromScreen(gwin.Location, Point.Empty, gwin.Size);
                                    bmp.Save(Path.Combine(fdir, "snapshot_meditate.png"));
                                }
                            }
                            // Ends the focus session if one is still running. This includes a
                            // session that was already running before the test began.
                            if (GeniusPetManager.FocusEndsAt != null)
                                GeniusPetManager.ToggleFocus();
                        };
                        ft2.Start();
                    };
                    ft.Start();
                }
                if (SnapshotKeywords.Has(triggerContent, "wallpaper"))
                {
                    Services.LiveWallpaperService.DebugDump();
                }
                if (SnapshotKeywords.Has(triggerContent, "taskbartest"))
                    Services.TaskbarStyler.RunTest(Path.GetDirectoryName(path)!);
                if (SnapshotKeywords.Has(triggerContent, "memreport"))
                    Services.MemReport.Write(Path.GetDirectoryName(path)!);
                if (SnapshotKeywords.Has(triggerContent, "warmintent"))
                    UI.Notes.NoteWindows.WarmOnIntent();
                if (SnapshotKeywords.Has(triggerContent, "warmrelease"))
                    UI.Notes.NoteWindows.ReleaseWarm("调试");
                if (SnapshotKeywords.Has(triggerContent, "cliptest"))
                {
                    // 图片复制往返：先把一条图片写进剪贴板，再把系统当前剪贴板里的格式列出来
                    ClipItem? img = ClipboardHistoryService.Items.FirstOrDefault(x => x.Kind == ClipKind.Image);
                    // Only the first image entry in the history is used. If there is none, or
                    // putting it on the clipboard reports failure, nothing is logged.
                    if (img != null && ClipboardHistoryService.PutOnClipboard(img))
                    {
                        try
                        {
                            var obj = Clipboard.GetDataObject();
                            // When GetDataObject returns null, an empty format list is logged.
                            // Exceptions from reading the clipboard are ignored.
                            string fmts = string.Join(", ", obj?.GetFormats() ?? Array.Empty<string>());
                            ClipboardHistoryService.Log("剪贴板格式：" + fmts);
                        }
                        catch { }
                    }
                }
                if (SnapshotKeywords.Has(triggerContent, "hotkeyprobe"))
                {
                    // 试注册 Ctrl+`，并列出当前用户会话里的进程
                    var outp = new List<string>();
                    // Registers a probe hotkey with id 9999 on the message window, using the
                    // modifier and key values given here. Success means no other registration
                    // holds that combination at the moment.
                    bool tildeOk = Win32.RegisterHotKey(Program._msgHwnd, 9999,
                        0x4002, 0xC0);
                    // The error code is read straight after the call, before any other call can
                    // replace it.
                    int tildeErr = Marshal.GetLastWin32Error();
                    // A successful probe is unregistered at once, so the test does not keep the
                    // hotkey.
                    if (tildeOk) Win32.UnregisterHotKey(Program._msgHwnd, 9999);
                    outp.Add($"Ctrl+` 注册：{(tildeOk ? "可以（没人占用）" : $"失败 err={tildeErr}")}");
                    // Processes are sorted by name and each Process object is disposed after use.
                    // Session 0 processes are skipped. An entry whose properties throw, for
                    // example on access denied or a process that has exited, is simply dropped.
                    // Distinct then removes repeated name and title lines, such as several
                    // instances of one program with no window title.
                    foreach (var p in Process.GetProcesses().OrderBy(p => p.ProcessName))
                    {
                        using (p)
                        {
                            try
                            {
                                if (p.SessionId == 0) continue;
                                outp.Add($"{p.ProcessName}\t{p.MainWindowTitle}");
                            }
                            catch { }
                        }
                    }
                    File.WriteAllLines(
                        Path.Combine(Path.GetDirectoryName(path)!, "hotkey_probe.txt"),
                        outp.Distinct());
                }
                if (SnapshotKeywords.Has(triggerContent, "edgeslide"))
                {
                    // 优先取贴右缘隐藏或收进猫窝的盒子，跑一轮贴边循环
                    TileWindow? e = _manager?.Tiles.FirstOrDefault(
                        t => (t.Config.EdgeHidden || t.Config.InNest) && t.Config.EdgeSide == "right")
                        ?? _manager?.Tiles.FirstOrDefault(t => t.Config.EdgeHidden || t.Config.InNest);
                    // Prefers a tile on the right edge that is edge-hidden or in the nest.
                    // Otherwise it takes the first tile that is hidden or in the nest on any side.
                    // If there is neither, nothing runs.
                    e?.DebugEdgeCycle();
                }
                if (SnapshotKeywords.Has(triggerContent, "clipshot"))
                {
                    // 放入测试条目并打开面板，截图后移除这些条目
                    var seeded = ClipboardHistoryService.DebugSeed();
                    // The seeded entries are kept so that exactly those can be removed after the
                    // screenshot, leaving the rest of the history as it was. The 600 ms delay lets
                    // the panel appear before the capture.
                    ClipboardHistoryWindow.ShowPanel();
                    string shotDir = Path.GetDirectoryName(path)!;
                    var t2 = new System.Windows.Forms.Timer { Interval = 600 };
                    t2.Tick += (_, _) =>
                    {
                        t2.Stop(); t2.Dispose();
                        var cw = Application.OpenForms.OfType<ClipboardHistoryWindow>().FirstOrDefault();
                        if (cw != null)
                        {
                            using var bmp = CaptureWindowReal(cw);
                            bmp.Save(Path.Combine(shotDir, "snapshot_clip.png"));
                        }
                        // Removal happens even when no panel window was found, and the panel is
                        // hidden only if one exists.
                        foreach (var f in seeded) ClipboardHistoryService.Remove(f);
                        cw?.Hide();
                    };
                    t2.Start();
                }
                if (SnapshotKeywords.Has(triggerContent, "resttest"))
                {
                    RestReminderService.DebugTrigger();
                }
                if (SnapshotKeywords.Has(triggerContent, "sysinfo"))
                {
                    var gm = GeniusWidgetManager.Instance;
                    // The system info widget is turned on only when it is hidden, so a widget that
                    // is already visible is not toggled off.
                    if (gm != null && !gm.IsVisible(GeniusWidgetKind.SystemInfo))
                        gm.Toggle(GeniusWidgetKind.SystemInfo);

                    string sysDir = Path.GetDirectoryName(path)!;
                    var sysTimer = new System.Windows.Forms.Timer { Interval = 3000 };
                    sysTimer.Tick += (_, _) =>
                    {
                        sysTimer.Stop(); sysTimer.Dispose();
                        try
                        {
                            // 优先使用小组件已保存的调试截图
                            var widget = Application.OpenForms.OfType<GeniusDesktopWidget>()
                                .FirstOrDefault(x => x.Kind == GeniusWidgetKind.SystemInfo);
                            string widgetDebugPng = Path.Combine(sysDir, "snapshot_widget_SystemInfo.png");
                            string sysInfoPng = Path.Combine(sysDir, "snapshot_sysinfo.png");

                            // A debug image the widget has already saved takes priority and is
                            // copied over snapshot_sysinfo.png, with overwrite on. Otherwise the
                            // live widget window is captured. If neither exists, no image is
                            // written.
                            if (File.Exists(widgetDebugPng))
                            {
                                File.Copy(widgetDebugPng, sysInfoPng, true);
                            }
                            else if (widget != null && !widget.IsDisposed)
                            {
                                using var bmp = CaptureWindowReal(widget);
                                bmp.Save(sysInfoPng);
                            }

                            // 保存结构化的日志信息，确认数据准确
                            var log = new System.Text.StringBuilder();
                            // The log reads the stats service's values as they are at tick time,
                            // three seconds after the widget was shown. When there is no battery
                            // percentage, placeholder text is printed instead of a number.
                            log.AppendLine($"[SystemStats Debug Log - {DateTime.Now:yyyy-MM-dd HH:mm:ss}]");
                            log.AppendLine($"CPU: {SystemStatsService.Cpu:F1}%");
                            log.AppendLine($"内存: {SystemStatsService.MemPercent:F1}% ({SystemStatsService.FormatBytesGb(SystemStatsService.MemUsed)} / {SystemStatsService.FormatBytesGb(SystemStatsService.MemTotal)})");
                            log.AppendLine($"网络下行: {SystemStatsService.FormatNetSpeed(SystemStatsService.NetDownBps)}");
                            log.AppendLine($"网络上行: {SystemStatsService.FormatNetSpeed(SystemStatsService.NetUpBps)}");
                            log.AppendLine($"磁盘(C:): 剩余 {SystemStatsService.FormatBytesGb(SystemStatsService.DiskFree)} / {SystemStatsService.FormatBytesGb(SystemStatsService.DiskTotal)}");
                            log.AppendLine($"电池: {(SystemStatsService.BatteryPercent.HasValue ? SystemStatsService.BatteryPercent.Value + "%" : "无电池/台式机")}{(SystemStatsService.Charging ? " (充电中)" : "")}");
                            log.AppendLine($"开机时长: {SystemStatsService.FormatUptime(SystemStatsService.Uptime)}");
                            File.WriteAllText(Path.Combine(sysDir, "sysinfo.log"), log.ToString(), Encoding.UTF8);
                        }
                        catch (Exception ex)
                        {
                            // A failure in either the capture or the log writes the exception to
                            // sysinfo_err.log instead.
                            File.WriteAllText(Path.Combine(sysDir, "sysinfo_err.log"), ex.ToString());
                        }
                    };
                    sysTimer.Start();
                }
                if (SnapshotKeywords.Has(triggerContent, "transfertest"))
                {
                    string dir = Path.GetDirectoryName(path)!;
                    _ = Task.Run(async () =>
                    {
                        var log = new List<string> { $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 喵传 transfertest 开始自测" };
                        string testDir = Path.Combine(dir, "transfer_test");
                        try
                        {
                            // The test folder is deleted and created again, so uploads start in an
                            // empty folder. The duplicate-name check below depends on this.
                            if (Directory.Exists(testDir)) Directory.Delete(testDir, true);
                            Directory.CreateDirectory(testDir);

                            // 1. 纯函数测试
                            log.Add("--- 1. TransferNaming 纯函数测试 ---");
                            string n1 = TransferNaming.CleanFileName("../../a.txt");
                            string n2 = TransferNaming.CleanFileName("a:b?.txt");
                            string n3 = TransferNaming.CleanFileName("");
                            // Expected cleanups: path parts are dropped ("../../a.txt" becomes
                            // "a.txt"), ':' and '?' are removed ("a:b?.txt" becomes "ab.txt"), and
                            // an empty name is replaced by a fixed default.
                            bool n1Ok = n1 == "a.txt";
                            bool n2Ok = n2 == "ab.txt";
                            bool n3Ok = n3 == "未命名";
                            log.Add($"../../a.txt -> {n1} (通过={n1Ok})");
                            log.Add($"a:b?.txt -> {n2} (通过={n2Ok})");
                            log.Add($"空名称 -> {n3} (通过={n3Ok})");

                            // 2. 服务端、Http交互测试
                            log.Add("--- 2. 服务端与 HTTP 交互测试 ---");
                            using (var server = new TransferServer())
                            {
                                // Looks for a free port starting from 53820, so the test avoids
                                // ports that are already taken.
                                int testPort = TransferNetwork.FindAvailablePort(53820);
                                bool started = server.Start("127.0.0.1", null, testPort, testDir);
                                // started and the token are only logged. started is not part of
                                // the final verdict.
                                log.Add($"服务端启动 (127.0.0.1:{testPort}) -> 成功={started}, 令牌={server.Token}");

                                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                                // Every route sits under /t/<token>/, so the bad-token request
                                // below differs only in that path segment.
                                string baseUrl = $"http://127.0.0.1:{testPort}/t/{server.Token}/";

                                // ping
                                var pingResp = await http.GetAsync(baseUrl + "ping");
                                string pingJson = await pingResp.Content.ReadAsStringAsync();
                                // Ping passes when the status is a success and the body contains
                                // the text "pc".
                                bool pingOk = pingResp.IsSuccessStatusCode && pingJson.Contains("pc");
                                log.Add($"GET ping -> 状态码={pingResp.StatusCode}, 内容={pingJson}, 通过={pingOk}");

                                // 文件上传测试
                                byte[] randomBytes = new byte[1024 * 1024];
                                // 1 MiB (1,048,576 bytes) of random data, hashed so the saved copy
                                // can be compared byte for byte through its SHA-256 hex string.
                                RandomNumberGenerator.Fill(randomBytes);
                                string originalSha256 = Convert.ToHexString(SHA256.HashData(randomBytes));

                                string uploadName1 = "测试 文件.bin";
                                // The name is URL-escaped because it contains a space and
                                // non-ASCII characters. size carries the byte count, 1048576.
                                string uploadUrl1 = baseUrl + $"upload?name={Uri.EscapeDataString(uploadName1)}&size={randomBytes.Length}";
                                using (var content1 = new ByteArrayContent(randomBytes))
                                {
                                    var upResp1 = await http.PutAsync(uploadUrl1, content1);
                                    string upJson1 = await upResp1.Content.ReadAsStringAsync();
                                    log.Add($"PUT upload 1 -> 状态码={upResp1.StatusCode}, 回包={upJson1}");
                                }

                                string savedFile1 = Path.Combine(testDir, uploadName1);
                                bool file1Exists = File.Exists(savedFile1);
                                // A missing file gives an empty string, which can never equal a
                                // 64-character hex digest, so sha1Ok also confirms that the file
                                // exists.
                                string savedSha256 = file1Exists ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(savedFile1))) : "";
                                bool sha1Ok = originalSha256 == savedSha256;
                                log.Add($"上传文件1验证 -> 存在={file1Exists}, SHA256匹配={sha1Ok}");

                                // 测试重名自动编号
                                using (var content1 = new ByteArrayContent(randomBytes))
                                {
                                    var upResp1 = await http.PutAsync(uploadUrl1, content1);
                                    string upJson1 = await upResp1.Content.ReadAsStringAsync();
                                    log.Add($"PUT upload 2 (同名) -> 状态码={upResp1.StatusCode}, 回包={upJson1}");
                                }
                                // Uploading under the same name a second time is expected to
                                // create a numbered copy, with " (1)" placed before the extension.
                                string savedFile2 = Path.Combine(testDir, "测试 文件 (1).bin");
                                bool file2Exists = File.Exists(savedFile2);
                                log.Add($"上传文件2验证 (自动编号) -> 存在={file2Exists}");

                                // 非法令牌 404 测试
                                var badTokenResp = await http.GetAsync($"http://127.0.0.1:{testPort}/t/invalid_token_xyz/ping");
                                // A request with a token the server did not issue must get 404 Not
                                // Found.
                                bool badOk = badTokenResp.StatusCode == System.Net.HttpStatusCode.NotFound;
                                log.Add($"非法令牌请求 -> 状态码={badTokenResp.StatusCode}, 通过={badOk}");

                                // 文字传输
                                string sentText = "Hello from PrireNor 喵传！" + DateTime.Now.ToString();
                                string receivedText = "";
                                // The handler keeps the last text the server reports. The 300 ms
                                // delay after the POST gives the event time to fire before the
                                // comparison.
                                server.OnTextReceived += (txt) => receivedText = txt;
                                using (var textContent = new StringContent(sentText, Encoding.UTF8))
                                {
                                    var textResp = await http.PostAsync(baseUrl + "text", textContent);
                                    log.Add($"POST text -> 状态码={textResp.StatusCode}");
                                }
                                await Task.Delay(300);
                                // True only when the received text equals the sent text exactly,
                                // including the appended timestamp.
                                bool tt = receivedText == sentText;
                                log.Add($"文字接收验证 -> 匹配={tt}");

                                server.Stop();
                                log.Add("--- 测试全部完成，停止服务端 ---");

                                // The verdict combines eight checks. started and file1Exists are
                                // logged but left out; file1Exists is already implied by sha1Ok.
                                bool finalPass = n1Ok && n2Ok && n3Ok && pingOk && sha1Ok && file2Exists && badOk && tt;
                                log.Add($"【自测结果】: {(finalPass ? "全部通过 PASS" : "存在失败 FAIL")}");

                                // The log is written inside the using block, before the server is
                                // disposed. Failures while deleting the test folder are ignored.
                                File.WriteAllLines(Path.Combine(dir, "transfer.log"), log, Encoding.UTF8);
                                // 清理
                                try { Directory.Delete(testDir, true); } catch { }
                            }
                        }
                        catch (Exception ex)
                        {
                            // On any exception, the partial log plus the exception is written, so
                            // results gathered before the failure are kept.
                            log.Add($"[异常] {ex}");
                            File.WriteAllLines(Path.Combine(dir, "transfer.log"), log, Encoding.UTF8);
                        }
                    });
                }
                if (SnapshotKeywords.Has(triggerContent, "ocrtest"))
                {
                    // 识字自测：生成一张含中文+英文+数字的图，依次交给各引擎识别（飞桨跑两次），
                    // 记录用时 / 内存变化 / 结果，并额外保存测试图到 debug 目录。
                    string dir = Path.GetDirectoryName(path)!;
                    // The text-recognition test runs on the thread pool. It awaits each engine in
                    // turn and writes ocr_test.log at the end.
                    _ = Task.Run(async () =>
                    {
                        var log = new List<string> { $"[{DateTime.Now:HH:mm:ss}] 识字自测" };
                        // A 900×260 white bitmap with four lines of mixed text at fixed offsets is
                        // the input for every engine, so their timings and results can be
                        // compared.
                        using var bmp = new Bitmap(900, 260);
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.Clear(Color.White);
                            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                            using var f1 = new Font("Microsoft YaHei UI", 20);
                            using var f2 = new Font("Microsoft YaHei UI", 11);
                            g.DrawString("天才猫桌面 2.0 截图识字测试", f1, Brushes.Black, 20, 20);
                            g.DrawString("PaddleOCR v6 runs locally, 不联网。价格 ¥128.50，日期 2026-10-10。", f2, Brushes.Black, 20, 90);
                            g.DrawString("小字号测试：收纳盒、全景空间分析、开机自动启动", f2, Brushes.DimGray, 20, 130);
                            g.DrawString("Email: hello@sample-studio.example  Tel: 400-555-0100", f2, Brushes.Black, 20, 170);
                        }
                        // The input image is saved for inspection. A failed save does not stop the
                        // test.
                        try { bmp.Save(Path.Combine(dir, "ocr_test.png")); } catch { }
                        // PaddleOnly appears twice so its second run, with the engine already
                        // loaded, can be compared with its first. The other two preferences run
                        // once each.
                        foreach (var pref in new[] {
                            OcrEnginePreference.PaddleOnly, OcrEnginePreference.PaddleOnly,
                            OcrEnginePreference.WeChatOnly, OcrEnginePreference.WindowsOnly })
                        {
                            // Working set before and after each call is logged in megabytes by
                            // shifting right 20 bits; for example, 157,286,400 bytes >> 20 = 150
                            // MB.
                            long before = Process.GetCurrentProcess().WorkingSet64;
                            var sw = Stopwatch.StartNew();
                            try
                            {
                                var r = await OcrService.RecognizeAsync(bmp, pref);
                                long after = Process.GetCurrentProcess().WorkingSet64;
                                log.Add($"== {pref}：{r.EngineName} 成功={r.Success} 用时 {sw.ElapsedMilliseconds} ms 内存 {before >> 20}→{after >> 20} MB {r.ErrorMessage}");
                                // Each recognized line is logged with its bounding box rounded to
                                // whole numbers, followed by its text.
                                foreach (var l in r.Lines)
                                    log.Add($"   [{l.BoundingBox.X:0},{l.BoundingBox.Y:0},{l.BoundingBox.Width:0}x{l.BoundingBox.Height:0}] {l.Text}");
                            }
                            catch (Exception ex) { log.Add($"== {pref}：异常 {ex.Message}"); }
                        }
                        // After the engine is shut down and a garbage collection is forced, the
                        // working set is logged again to show how much memory was released.
                        PaddleOcrEngine.Shutdown();
                        GC.Collect();
                        log.Add($"释放飞桨后内存 {Process.GetCurrentProcess().WorkingSet64 >> 20} MB");
                        File.WriteAllLines(Path.Combine(dir, "ocr_test.log"), log);
                    });
                }
                if (SnapshotKeywords.Has(triggerContent, "petface"))
                    UI.GeniusPetManager.DebugFace(Path.GetDirectoryName(path)!);
                if (SnapshotKeywords.Has(triggerContent, "petnew"))
                    UI.GeniusPetManager.DebugNew(Path.GetDirectoryName(path)!);
                if (SnapshotKeywords.Has(triggerContent, "menus"))
                {
                    string mdir = Path.GetDirectoryName(path)!;
                    // Each page holds a title, its menu items and an integer. The integer comes
                    // from PageOf, from the index of the first item with children (FindIndex gives
                    // −1 when there is none), or is a fixed value.
                    var pages = new List<(string Title, List<GeniusMenuItem> Items, int Calendar)>();
                    var petNorm = UI.GeniusPetManager.BuildPetMenu(false);
                    pages.Add(("天才猫", petNorm, PageOf(petNorm, "")));
                    var petCompact = UI.GeniusPetManager.BuildPetMenu(true);
                    pages.Add(("天才猫", petCompact, PageOf(petCompact, "")));
                    var tray = GeniusMenus.BuildTrayMenu();
                    pages.Add(("天才猫桌面", tray, PageOf(tray, "")));
                    var deskStart = GeniusMenus.BuildDesktopMenu(false);
                    pages.Add(("桌面整理", deskStart, PageOf(deskStart, "")));
                    pages.Add(("桌面整理", GeniusMenus.BuildDesktopMenu(false), 0));
                    pages.Add(("喵喵", UI.GeniusPetManager.BuildPetControlMenu(), -1));
                    TileWindow? homeTile = UI.GeniusPetManager.HomeTile;
                    if (homeTile != null)
                    {
                        var plus = homeTile.BuildGeniusPlusMenuItems();
                        pages.Add(("新建", plus, 7));
                    }
                    var acTest = AlchemyBoxManager.All.FirstOrDefault(a => !a.IsDisposed);
                    if (acTest != null)
                    {
                        var mi = acTest.BuildMenuItems();
                        pages.Add(("炼金盒", mi, PageOf(mi, "")));
                    }
                    // Uses the first icon box that has at least one item, since its first item and
                    // up to three of its items feed the item menus below.
                    TileWindow? boxTile = _manager?.Tiles.FirstOrDefault(t => t.Config.Type == TileType.IconBox && t.Config.Items.Count > 0);
                    if (boxTile != null)
                    {
                        // All menu callbacks are empty lambdas. The menus are only built and
                        // converted for drawing, never used to run actions.
                        var bm = ZenithMenuFactory.CreateTileBoxMenu(
                            boxTile, () => { }, () => { }, _ => { }, () => { }, () => { });
                        var bp = GeniusMenuWindow.ConvertStrip(bm);
                        pages.Add((bp.Title, bp.Items, bp.Items.FindIndex(i => i.HasChildren)));
                        var itemMenu = ZenithMenuFactory.CreateTileItemMenu(boxTile.Config.Items[0], boxTile, () => { });
                        var ip = GeniusMenuWindow.ConvertStrip(itemMenu);
                        pages.Add((ip.Title, ip.Items, ip.Items.FindIndex(i => i.HasChildren)));
                        // The multi-item menu is built only when the box has two or more items,
                        // and Take(3) limits it to three.
                        if (boxTile.Config.Items.Count > 1)
                        {
                            var multi = ZenithMenuFactory.CreateMultiItemMenu(boxTile.Config.Items.Take(3).ToList(), boxTile, () => { }, () => { });
                            var mp = GeniusMenuWindow.ConvertStrip(multi);
                            pages.Add((mp.Title, mp.Items, -1));
                        }
                    }
                    if (homeTile != null)
                    {
                        var hm = GeniusMenuWindow.ConvertStrip(
                            ZenithMenuFactory.CreateHomeMainMenu(homeTile, () => { }, () => { }, _ => { }, () => { }, () => { }));
                        pages.Add((hm.Title, hm.Items, hm.Items.FindIndex(i => i.HasChildren)));
                        // Only the first item of the home tile is used, and only if one exists.
                        TileCustomItem? todo = homeTile.Config.Items.FirstOrDefault();
                        if (todo != null)
                        {
                            var dm = GeniusMenuWindow.ConvertStrip(
                                ZenithMenuFactory.CreateTodoItemMenu(todo, homeTile, () => { }));
                            pages.Add((dm.Title, dm.Items, dm.Items.FindIndex(i => i.HasChildren)));
                        }
                    }
                    // All collected pages, in the order added, are drawn into one sheet image.
                    GeniusMenuWindow.SaveDebugSheet(Path.Combine(mdir, "snapshot_menus.png"), pages);
                }
                if (SnapshotKeywords.Has(triggerContent, "menuperf"))
                {
                    string dir = Path.GetDirectoryName(path)!;
                    // The tag is "after" when the text also contains "after", otherwise "before",
                    // so two runs can be told apart by their output.
                    string tag = SnapshotKeywords.Has(triggerContent, "after") ? "after" : "before";
                    TileWindow? perfBox = _manager?.Tiles.FirstOrDefault(
                        t => t.Config.Type == TileType.IconBox && t.Config.Items.Count > 0);
                    // The factory delegate returns null when no icon box with items exists.
                    // RunPerfTest is given the delegate itself, so building the menu is left to
                    // it.
                    GeniusMenuWindow.RunPerfTest(dir, tag, () =>
                        perfBox == null
                            ? null
                            : ZenithMenuFactory.CreateTileBoxMenu(perfBox, () => { }, () => { }, _ => { }, () => { }, () => { }));
                }
                if (SnapshotKeywords.Has(triggerContent, "climbtest"))
                {
                    UI.GeniusPetManager.DebugClimbTest(Path.GetDirectoryName(path)!);
                }
                if (SnapshotKeywords.Has(triggerContent, "full"))
                {
                    // 每个盒子保存一张整体截图
                    string dir = Path.GetDirectoryName(path)!;
                    foreach (TileWindow t in _manager?.Tiles ?? Array.Empty<TileWindow>())
                    {
                        // The file tag comes from the tile id. A null id becomes "x", ids of six
                        // characters or fewer are used whole, and longer ones are cut to their
                        // first six, e.g. "a1b2c3d4" becomes "a1b2c3".
                        string idTag = (t.Config.Id ?? "x").Length <= 6 ? t.Config.Id ?? "x" : t.Config.Id.Substring(0, 6);
                        t.SaveDebugFullSnapshot(Path.Combine(dir, $"snapshot_full_{idTag}.png"));
                    }
                }
                if (SnapshotKeywords.Has(triggerContent, "terminalmenu"))
                {
                    UI.Files.TerminalLauncher.MenuTest();
                }
                if (SnapshotKeywords.Has(triggerContent, "filesblank"))
                {
                    // This handler gets the raw text as well as the folder, so it can read its own
                    // options from the request.
                    UI.Files.FilesBlankDebug.Run(Path.GetDirectoryName(path)!, File.ReadAllText(path));
                }
                // Called on every new request, whatever keywords it contains, like the note
                // handler near the top. It gets the folder and a fresh read of the raw text.
                PreviewDebug.TryRun(Path.GetDirectoryName(path)!, File.ReadAllText(path));
                if (SnapshotKeywords.Has(triggerContent, "fav244"))
                {
                    string dir = Path.GetDirectoryName(path)!;
                    // Both favourites tests append failures to their own log file instead of
                    // overwriting it.
                    string logPath = Path.Combine(dir, "fav244_test.log");
                    try
                    {
                        UI.Files.FavDebug244.Run(dir, logPath);
                    }
                    catch (Exception ex)
                    {
                        File.AppendAllText(logPath, $"[fav244 error] {ex}{Environment.NewLine}", Encoding.UTF8);
                    }
                }
                if (SnapshotKeywords.Has(triggerContent, "favreal"))
                {
                    string dir = Path.GetDirectoryName(path)!;
                    string logPath = Path.Combine(dir, "favreal_test.log");
                    try
                    {
                        UI.Files.FavDebug244.RunReal(dir, logPath);
                    }
                    catch (Exception ex)
                    {
                        File.AppendAllText(logPath, $"[favreal error] {ex}{Environment.NewLine}", Encoding.UTF8);
                    }
                }
                if (SnapshotKeywords.Has(triggerContent, "fmclean"))
                {
                    // 清理测试留下的收藏、最近文件夹和文件夹颜色
                    string dir = Path.GetDirectoryName(path)!;
                    Directory.CreateDirectory(Path.Combine(dir, "files"));
                    string logPath = Path.Combine(dir, "files", "fm.log");
                    try
                    {
                        // The counts from the two favourites stores are added into one total for
                        // the log line.
                        int favRemoved = Services.Files.FavStore.RemoveTestData()
                                       + Services.Files.FilesFavStore.RemoveTestData();
                        int recRemoved = Services.Files.RecentFolders.RemoveTestData();
                        int tagRemoved = 0;
                        // The loop runs over a copied list of keys, so clearing colours inside it
                        // cannot disturb the enumeration.
                        foreach (string p in new List<string>(Services.Files.TagStore.ReadColorMap().Keys))
                        {
                            if (Services.Files.TagStore.IsWorkspacePath(p))
                            {
                                // Only paths that IsWorkspacePath accepts have their colour
                                // cleared, by setting it to null, and each one counts once.
                                Services.Files.FolderColors.SetColor(p, null);
                                tagRemoved++;
                            }
                        }
                        File.AppendAllText(logPath,
                            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [fmclean] 收藏删除 {favRemoved} 条，最近删除 {recRemoved} 条，颜色删除 {tagRemoved} 条{Environment.NewLine}",
                            Encoding.UTF8);
                    }
                    catch (Exception ex)
                    {
                        File.AppendAllText(logPath, $"[fmclean error] {ex}{Environment.NewLine}", Encoding.UTF8);
                    }
                }
                if (SnapshotKeywords.Has(triggerContent, "iconsheet"))
                {
                    // 图标总表
                    string dir = Path.GetDirectoryName(path)!;
                    try
                    {
                        using Bitmap sheet = UI.ZenIcons.RenderSheet();
                        // The sheet bitmap is disposed by the using declaration after saving. Any
                        // failure is appended to iconsheet_error.log.
                        sheet.Save(Path.Combine(dir, "snapshot_icons.png"), System.Drawing.Imaging.ImageFormat.Png);
                    }
                    catch (Exception ex)
                    {
                        File.AppendAllText(Path.Combine(dir, "iconsheet_error.log"),
                            $"[iconsheet error] {ex}{Environment.NewLine}", Encoding.UTF8);
                    }
                }
                if (SnapshotKeywords.Has(triggerContent, "winetest"))
                {
                    // Win+E 接管开关全链路：临时切开关并同步，写入文件列出登记表状态，再恢复
                    string logPath = Path.Combine(Path.GetDirectoryName(path)!, "winE_test.log");
                    // The live config object is changed in place, so its original flag is saved
                    // first.
                    ZenithConfig cfg = ConfigurationService.CurrentConfig;
                    bool original = cfg.FileManagerTakeOverWinE;
                    try
                    {
                        // The registry description is logged before, with takeover on, with it
                        // off, and after restoring, so the effect of each Sync call can be
                        // compared.
                        File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] before: {Services.Files.WinEOverride.DescribeRegistry()}{Environment.NewLine}", Encoding.UTF8);
                        cfg.FileManagerTakeOverWinE = true;
                        Services.Files.WinEOverride.Sync(cfg);
                        File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] on: {Services.Files.WinEOverride.DescribeRegistry()}{Environment.NewLine}", Encoding.UTF8);
                        cfg.FileManagerTakeOverWinE = false;
                        Services.Files.WinEOverride.Sync(cfg);
                        File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] off: {Services.Files.WinEOverride.DescribeRegistry()}{Environment.NewLine}", Encoding.UTF8);
                    }
                    catch (Exception ex)
                    {
                        File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] error: {ex}{Environment.NewLine}", Encoding.UTF8);
                    }
                    finally
                    {
                        // The finally block restores the original flag, syncs and saves the config
                        // even when a step throws, so the test leaves the takeover setting as it
                        // found it.
                        cfg.FileManagerTakeOverWinE = original;
                        Services.Files.WinEOverride.Sync(cfg);
                        ConfigurationService.Save(cfg);
                        File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] restored ({original}): {Services.Files.WinEOverride.DescribeRegistry()}{Environment.NewLine}", Encoding.UTF8);
                    }
                }
                if (SnapshotKeywords.Has(triggerContent, "fmopen"))
                {
                    // 记录打开文件管理器的关键耗时到 fm.log，列完后截图
                    string dir = Path.GetDirectoryName(path)!;
                    Directory.CreateDirectory(Path.Combine(dir, "files"));
                    string logPath = Path.Combine(dir, "files", "fm.log");
                    // visibleMs is captured by the listener below and only filled in after Open
                    // returns. If listing completes before Open returns, the logged value is still
                    // 0.
                    long visibleMs = 0;
                    UI.Files.FileManagerWindow? fmWin = UI.Files.FileManager.Window;
                    // Declared as null first so the lambda can refer to itself and unsubscribe on
                    // its first call, which makes it a one-shot listener.
                    Action<long>? onFmListed = null;
                    // The listener is attached only when a file manager window already exists
                    // before Open is called.
                    if (fmWin != null)
                    {
                        onFmListed = listMs =>
                        {
                            fmWin.ListingCompleted -= onFmListed;
                            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [fmopen] 调用到窗口可见: {visibleMs} ms, 目录列完: {listMs} ms, 项数: {fmWin.AllItems.Count}{Environment.NewLine}", Encoding.UTF8);
                            try
                            {
                                using Bitmap shot = CaptureWindowReal(fmWin);
                                shot.Save(Path.Combine(dir, "snapshot_fm.png"), System.Drawing.Imaging.ImageFormat.Png);
                            }
                            catch { }
                        };
                        fmWin.ListingCompleted += onFmListed;
                    }
                    // The stopwatch times the Open call alone, and that elapsed time is logged as
                    // the cost of the call.
                    var sw = Stopwatch.StartNew();
                    UI.Files.FileManager.Open(@"E:\AI\桌面\ProjectZenith");
                    visibleMs = sw.ElapsedMilliseconds;
                    File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [fmopen] Open 调用耗时: {visibleMs} ms{Environment.NewLine}", Encoding.UTF8);
                }

                if (SnapshotKeywords.Has(triggerContent, "fmicons"))
                {
                    // 打开下载目录，列完后切换到大图标视图，等缩略图加载稳定后截图
                    string dir = Path.GetDirectoryName(path)!;
                    Directory.CreateDirectory(Path.Combine(dir, "files"));
                    string logPath = Path.Combine(dir, "files", "fm.log");
                    // Here the window is fetched after Open, so a window created by this call also
                    // gets the listener.
                    UI.Files.FileManager.Open(@"C:\Users\demo\Downloads");
                    UI.Files.FileManagerWindow? fmWin = UI.Files.FileManager.Window;
                    Action<long>? onIcListed = null;
                    if (fmWin != null)
                    {
                        onIcListed = icListMs =>
                        {
                            fmWin.ListingCompleted -= onIcListed;
                            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [fmicons] 目录列完: {icListMs} ms, 项数: {fmWin.AllItems.Count}{Environment.NewLine}", Encoding.UTF8);
                            // 私有 SetViewMode 真实切换到大图标视图
                            try
                            {
                                // Private SetViewMode is invoked by reflection with true. If the
                                // method is not found, ?. skips the call silently; an exception it
                                // throws is logged.
                                typeof(UI.Files.FileManagerWindow)
                                    .GetMethod("SetViewMode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?
                                    .Invoke(fmWin, new object[] { true });
                            }
                            catch (Exception ex)
                            {
                                File.AppendAllText(logPath, $"[fmicons] 切换图标视图失败: {ex.Message}{Environment.NewLine}", Encoding.UTF8);
                            }
                            DateTime icStart = DateTime.Now;
                            // Polls every 300 ms, counting from the moment the view was switched.
                            var icTimer = new System.Windows.Forms.Timer { Interval = 300 };
                            icTimer.Tick += (_, _) =>
                            {
                                double waited = (DateTime.Now - icStart).TotalSeconds;
                                // Waits at least 1.5 s, then keeps waiting while thumbnails are
                                // pending, but never past 15 s. At 3 s with thumbnails pending it
                                // waits; at 3 s with none pending, or at 15.1 s in any case, it
                                // captures.
                                if (waited < 1.5 || Services.ThumbnailCacheService.HasPending && waited < 15) return;
                                icTimer.Stop(); icTimer.Dispose();
                                try
                                {
                                    using Bitmap shot = CaptureWindowReal(fmWin);
                                    shot.Save(Path.Combine(dir, "snapshot_fm_icons.png"), System.Drawing.Imaging.ImageFormat.Png);
                                }
                                catch { }
                            };
                            icTimer.Start();
                        };
                        fmWin.ListingCompleted += onIcListed;
                    }
                }
                if (SnapshotKeywords.Has(triggerContent, "openzoom="))
                {
                    UI.Files.OpenZoomAnimator.DebugRun(Path.GetDirectoryName(path)!, File.ReadAllText(path));
                }
                if (SnapshotKeywords.Has(triggerContent, "fmmaxrestore"))
                {
                    string dir = Path.GetDirectoryName(path)!;
                    // Opens a fixed folder, then hands the maximize/restore check to the window,
                    // which writes its image to the given path.
                    UI.Files.FileManager.Open(@"E:\AI\桌面\ProjectZenith");
                    UI.Files.FileManager.Window?.DebugMaxRestore(Path.Combine(dir, "snapshot_fm_restore.png"));
                }
                {
                    // The whole text is read again for this group, whose handlers parse their own
                    // parameters from it.
                    string content = File.ReadAllText(path);
                    if (SnapshotKeywords.Has(content, "thumb") || SnapshotKeywords.Has(content, "fmgo="))
                    {
                        // thumb 自检 / fmgo=<目录>：交给文件管理器窗口处理
                        string dir = Path.GetDirectoryName(path)!;
                        UI.Files.FileManagerWindow? win = UI.Files.FileManager.Window;
                        // When no file manager window exists, one is opened on a fixed folder
                        // first. If there is still no window after that, the thumb run is skipped.
                        if (win == null)
                        {
                            UI.Files.FileManager.Open(@"E:\AI\桌面\ProjectZenith");
                            win = UI.Files.FileManager.Window;
                        }
                        win?.DebugThumbRun(content, dir);
                    }
                    // Multiline mode makes ^ match at the start of every line. A line such as "
                    // galgrid" matches; "gal" alone does not, because at least one lowercase
                    // letter must follow.
                    if (Regex.IsMatch(content, @"(?m)^\s*gal[a-z]+"))
                    {
                        // 以 gal 开头的指令：画廊视图自检
                        UI.Files.GalleryTest.Run(content, Path.GetDirectoryName(path)!);
                    }
                    if (SnapshotKeywords.Has(triggerContent, "fmwin"))
                    {
                        UI.Files.FilesWindowPlacementTest.Run(Path.GetDirectoryName(path)!);
                    }
                    if (SnapshotKeywords.Has(triggerContent, "skindark"))
                    {
                        UI.Files.FilesWindowPlacementTest.RunSkin(Path.GetDirectoryName(path)!);
                    }
                    if (SnapshotKeywords.Has(triggerContent, "skinlist"))
                    {
                        UI.Files.FilesWindowPlacementTest.RunSettingsShot(Path.GetDirectoryName(path)!, Program._manager);
                    }
                    if (SnapshotKeywords.Has(triggerContent, "launchertest"))
                    {
                        // 先藏起文件管理器窗口，再直接启动独立 EXE，3 秒后记录窗口是否可见
                        string ltLog = Path.Combine(Path.GetDirectoryName(path)!, "files", "fm.log");
                        try
                        {
                            // Hiding the current window first means the check 3 s later shows
                            // whether starting the executable made it visible again.
                            UI.Files.FileManager.Window?.Hide();
                        }
                        catch { }
                        // 诊断：记录消息窗口的状态
                        try
                        {
                            var sb = new StringBuilder(128);
                            var sbT = new StringBuilder(128);
                            // Records whether the message window handle is valid, its class name
                            // and title (up to 128 characters each), its parent from GetAncestor,
                            // and the handle that FindMessageHost returns, so they can be compared
                            // in the log.
                            bool iw = DiagIsWindow(Program._msgHwnd);
                            DiagGetClassName(Program._msgHwnd, sb, 128);
                            DiagGetWindowText(Program._msgHwnd, sbT, 128);
                            IntPtr mine = Native.Win32.FindMessageHost();
                            IntPtr par = DiagGetAncestor(Program._msgHwnd, 1u /*GA_PARENT*/);
                            File.AppendAllText(ltLog, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [launchertest] 消息窗口 hwnd={Program._msgHwnd} 存在={iw} 类名={sb} 标题={sbT} 父窗口={par} 自己找到={mine}{Environment.NewLine}");
                        }
                        catch (Exception ex)
                        {
                            File.AppendAllText(ltLog, $"[launchertest] 诊断失败 {ex.Message}{Environment.NewLine}");
                        }
                        // The companion executable is expected in the application's base
                        // directory. UseShellExecute starts it the way the shell would open it.
                        string ltExe = Path.Combine(AppContext.BaseDirectory, "天才猫文件.exe");
                        try
                        {
                            Process.Start(new ProcessStartInfo(ltExe) { UseShellExecute = true });
                        }
                        catch (Exception ex)
                        {
                            File.AppendAllText(ltLog, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [launchertest] 启动失败 {ex.Message}{Environment.NewLine}");
                        }
                        var ltTimer = new System.Windows.Forms.Timer { Interval = 3000 };
                        ltTimer.Tick += (_, _) =>
                        {
                            ltTimer.Stop(); ltTimer.Dispose();
                            // Visibility is read on the UI thread 3 s later. A missing window
                            // counts as not visible.
                            bool visible = UI.Files.FileManager.Window?.Visible == true;
                            File.AppendAllText(ltLog, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [launchertest] 运行 {Path.GetFileName(ltExe)} 3 秒后，天才猫文件窗口可见={visible}{Environment.NewLine}");
                        };
                        ltTimer.Start();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "fmbig"))
                    {
                        // 超大文件夹实测：2 万个文件，记录首批可见/全部列完耗时与内存增量
                        string dir = Path.GetDirectoryName(path)!;
                        Directory.CreateDirectory(Path.Combine(dir, "files"));
                        string logPath = Path.Combine(dir, "files", "fm.log");
                        string testDir = Path.Combine(dir, "fm_test");
                        // File creation runs on the thread pool, so the UI thread stays responsive
                        // while up to 20,000 empty files are written.
                        _ = Task.Run(() =>
                        {
                            try
                            {
                                Directory.CreateDirectory(testDir);
                                // Creation continues from the number of files already present.
                                // With 12,000 files there, only f_12000.txt to f_19999.txt are
                                // written. The D5 format pads the index to five digits, e.g.
                                // f_00042.txt.
                                int have = Directory.GetFiles(testDir).Length;
                                for (int i = have; i < 20000; i++)
                                    File.WriteAllText(Path.Combine(testDir, $"f_{i:D5}.txt"), "");
                                // Memory is measured here, after file creation and before the
                                // folder is opened, so the logged increase covers the listing.
                                long memBefore = Process.GetCurrentProcess().WorkingSet64;
                                // The first open form is used only to get back to the UI thread
                                // through BeginInvoke. With no open form the test ends silently.
                                Form? uiForm = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                                if (uiForm == null) return;
                                uiForm.BeginInvoke(new Action(() =>
                                {
                                    UI.Files.FileManagerWindow? fmWin = UI.Files.FileManager.Window;
                                    // An existing file manager window is needed to attach the
                                    // one-shot listener. Without one, nothing more happens.
                                    if (fmWin == null) return;
                                    long visibleMs = 0;
                                    Action<long>? onBigListed = null;
                                    onBigListed = listMs =>
                                    {
                                        fmWin.ListingCompleted -= onBigListed;
                                        long memAfter = Process.GetCurrentProcess().WorkingSet64;
                                        File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [fmbig] 首批出现: {visibleMs} ms, 全部列完: {listMs} ms, 项数: {fmWin.AllItems.Count}, 内存变化: {memBefore >> 20} -> {memAfter >> 20} MB (增量: {(memAfter - memBefore) >> 20} MB){Environment.NewLine}", Encoding.UTF8);
                                    };
                                    fmWin.ListingCompleted += onBigListed;
                                    var sw = Stopwatch.StartNew();
                                    UI.Files.FileManager.Open(testDir);
                                    // visibleMs is the time Open took to return. It is logged as
                                    // the first-batch time once listing completes.
                                    visibleMs = sw.ElapsedMilliseconds;
                                }));
                            }
                            catch (Exception ex)
                            {
                                File.AppendAllText(logPath, $"[fmbig error] {ex}{Environment.NewLine}", Encoding.UTF8);
                            }
                        });
                    }
                    if (SnapshotKeywords.Has(triggerContent, "fmmenu"))
                    {
                        // 原生右键菜单实测：对一个测试文件读取菜单项，把每一项的名字写进 fm.log
                        string dir = Path.GetDirectoryName(path)!;
                        Directory.CreateDirectory(Path.Combine(dir, "files"));
                        string menuLog = Path.Combine(dir, "files", "fm.log");
                        string menuTestDir = Path.Combine(dir, "fm_test");
                        _ = Task.Run(() =>
                        {
                            try
                            {
                                Directory.CreateDirectory(menuTestDir);
                                // The small test file is created only if it is missing, so
                                // repeated runs reuse it.
                                string csv = Path.Combine(menuTestDir, "test_menu_file.txt");
                                if (!File.Exists(csv))
                                    File.WriteAllText(csv, "Zenith ShellContextMenu Test");

                                (int itemCount, List<string> names) = Services.Files.ShellContextMenu.InspectContextMenu(new[] { csv });
                                // The item count, then each name from the context menu inspection
                                // numbered from 1, are built into one block and appended to fm.log
                                // in a single write.
                                var sb = new StringBuilder();
                                sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [fmmenu] 原生右键菜单项数: {itemCount}");
                                for (int i = 0; i < names.Count; i++)
                                    sb.AppendLine($"[fmmenu]   项 {i + 1}: {names[i]}");

                                File.AppendAllText(menuLog, sb.ToString(), Encoding.UTF8);
                            }
                            catch (Exception ex)
                            {
                                File.AppendAllText(menuLog, $"[fmmenu error] {ex}{Environment.NewLine}", Encoding.UTF8);
                            }
                        });
                    }
                    if (SnapshotKeywords.Has(triggerContent, "fmrecent"))
                    {
                        // 最近改动实测：扫描 24 小时内被改动的文件，统计耗时与结果数
                        string dir = Path.GetDirectoryName(path)!;
                        Directory.CreateDirectory(Path.Combine(dir, "files"));
                        string recentLog = Path.Combine(dir, "files", "fm.log");
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                var recentSw = Stopwatch.StartNew();
                                // Scans for files changed in the last 24 hours. The elapsed time
                                // and the number of results are logged.
                                System.Collections.Generic.List<Services.Files.FileEntry> recentList = await Services.Files.RecentChanges.GetRecentChangesAsync(TimeSpan.FromHours(24), true);
                                recentSw.Stop();
                                File.AppendAllText(recentLog, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [fmrecent] 最近改动扫描完成: 耗时 {recentSw.ElapsedMilliseconds} ms, 找到 {recentList.Count} 个最近变更文件{Environment.NewLine}", Encoding.UTF8);
                            }
                            catch (Exception ex)
                            {
                                File.AppendAllText(recentLog, $"[fmrecent error] {ex}{Environment.NewLine}", Encoding.UTF8);
                            }
                        });
                    }
                    if (SnapshotKeywords.Has(triggerContent, "fmlinktest"))
                    {
                        // 联动自测：依次执行 最近文件夹 / 最近改动 / 搜索 三个动作，
                        // 结束后记录各标签标题并截图。
                        string dir = Path.GetDirectoryName(path)!;
                        Directory.CreateDirectory(Path.Combine(dir, "files"));
                        string linkLog = Path.Combine(dir, "files", "fm.log");
                        // Three actions, run one per tick at 1.5 s intervals. The fourth tick
                        // stops the timer, lists the tab titles and captures the window.
                        Action[] linkSteps = {
                            () => UI.Files.FileManager.ShowRecentFolders(),
                            () => UI.Files.FileManager.ShowRecentChanges(),
                            () => UI.Files.FileManager.SearchFromNest("md"),
                        };
                        int linkStep = 0;
                        var linkTimer = new System.Windows.Forms.Timer { Interval = 1500 };
                        linkTimer.Tick += (_, _) =>
                        {
                            try
                            {
                                if (linkStep < linkSteps.Length)
                                {
                                    // linkStep only advances after a step returns. If a step
                                    // throws, the catch stops the timer, so no later step runs.
                                    linkSteps[linkStep]();
                                    linkStep++;
                                    return;
                                }
                                linkTimer.Stop();
                                linkTimer.Dispose();
                                UI.Files.FileManagerWindow? w = UI.Files.FileManager.Window;
                                var sb = new StringBuilder();
                                if (w != null)
                                {
                                    // Tab titles are appended in bracket pairs, e.g. "[A] [B] [C]
                                    // ", in the tab bar's order.
                                    foreach (UI.Files.FileTab t in w.TabBar.Tabs)
                                        sb.Append('[').Append(t.Title).Append("] ");
                                    using Bitmap shot = CaptureWindowReal(w);
                                    shot.Save(Path.Combine(dir, "snapshot_fm_link.png"), System.Drawing.Imaging.ImageFormat.Png);
                                }
                                File.AppendAllText(linkLog, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [fmlinktest] 三步完成，标签: {sb}{Environment.NewLine}", Encoding.UTF8);
                            }
                            catch (Exception ex)
                            {
                                linkTimer.Stop();
                                File.AppendAllText(linkLog, $"[fmlinktest error] {ex}{Environment.NewLine}", Encoding.UTF8);
                            }
                        };
                        linkTimer.Start();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestbox1"))
                    {
                        // 打开第一个收纳盒页（nestbox1menu 时走菜单）后截图
                        string dir = Path.GetDirectoryName(path)!;
                        // The text is read again to look for the longer "nestbox1menu" keyword. It
                        // selects opening through the menu and a different output file name.
                        string mode = File.ReadAllText(path);
                        bool fromMenu = SnapshotKeywords.Has(mode, "nestbox1menu");
                        NestWindow.DebugShowBoxesTab();
                        // Waits 2.5 s for the boxes tab to appear, then 1.5 s after opening the
                        // page before the capture.
                        var t = new System.Windows.Forms.Timer { Interval = 2500 };
                        t.Tick += (_, _) =>
                        {
                            t.Stop(); t.Dispose();
                            try
                            {
                                NestWindow.DebugOpenFirstBoxPage(fromMenu);
                                var t2 = new System.Windows.Forms.Timer { Interval = 1500 };
                                t2.Tick += (_, _) =>
                                {
                                    t2.Stop(); t2.Dispose();
                                    try
                                    {
                                        // The area is copied from the screen, not from the window,
                                        // so it includes anything drawn over the nest area, such
                                        // as an open menu.
                                        Rectangle area = NestWindow.Instance.DebugScreenArea();
                                        using (var bmp = new Bitmap(area.Width, area.Height))
                                        {
                                            using (var gfx = Graphics.FromImage(bmp)) gfx.CopyFromScreen(area.Location, Point.Empty, area.Size);
                                            bmp.Save(Path.Combine(dir, fromMenu ? "snapshot_nest_box_menu.png" : "snapshot_nest_box_page.png"), System.Drawing.Imaging.ImageFormat.Png);
                                        }
                                    }
                                    catch { }
                                };
                                t2.Start();
                            }
                            catch { }
                        };
                        t.Start();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestfolderclose"))
                    {
                        // 打开第一个文件夹页，再关闭文件夹，然后截图
                        string dir = Path.GetDirectoryName(path)!;
                        NestWindow.DebugShowBoxesTab();
                        // The chain waits 2.5 s, opens a folder, waits 1.5 s and closes it, then
                        // waits 0.8 s before the capture: about 4.8 s in all.
                        var t = new System.Windows.Forms.Timer { Interval = 2500 };
                        t.Tick += (_, _) =>
                        {
                            t.Stop(); t.Dispose();
                            try
                            {
                                NestWindow.DebugOpenFirstFolder();
                                var t2 = new System.Windows.Forms.Timer { Interval = 1500 };
                                t2.Tick += (_, _) =>
                                {
                                    t2.Stop(); t2.Dispose();
                                    try
                                    {
                                        NestWindow.DebugCloseFolder();
                                        var t3 = new System.Windows.Forms.Timer { Interval = 800 };
                                        t3.Tick += (_, _) =>
                                        {
                                            t3.Stop(); t3.Dispose();
                                            try
                                            {
                                                using var bmp = CaptureWindowReal(NestWindow.Instance);
                                                bmp.Save(Path.Combine(dir, "snapshot_nest_folder_closed.png"), System.Drawing.Imaging.ImageFormat.Png);
                                            }
                                            catch { }
                                        };
                                        t3.Start();
                                    }
                                    catch { }
                                };
                                t2.Start();
                            }
                            catch { }
                        };
                        t.Start();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestperf"))
                    {
                        // 打开文件夹页的耗时探针
                        NestFolder.DebugPerfTag = SnapshotKeywords.Has(triggerContent, "after") ? "after" : "before";
                        // Runs the probe with the tag set just above: "after" when the text also
                        // contains "after", otherwise "before".
                        NestWindow.DebugRunPerf();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestrename"))
                    {
                        NestWindow.DebugRunRenameTest();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestfolder1p2"))
                    {
                        // 打开最大的文件夹页后截图
                        string dir = Path.GetDirectoryName(path)!;
                        NestWindow.DebugShowBoxesTab();
                        var t = new System.Windows.Forms.Timer { Interval = 2500 };
                        t.Tick += (_, _) =>
                        {
                            t.Stop(); t.Dispose();
                            try
                            {
                                // Argument 1 is passed through as given; the 1.5 s wait that
                                // follows lets the page finish drawing before capture.
                                NestWindow.DebugOpenBiggestFolderPage(1);
                                var shot = new System.Windows.Forms.Timer { Interval = 1500 };
                                shot.Tick += (_, _) =>
                                {
                                    shot.Stop(); shot.Dispose();
                                    try
                                    {
                                        using var bmp = CaptureWindowReal(NestWindow.Instance);
                                        bmp.Save(Path.Combine(dir, "snapshot_nest_folder1p2.png"), System.Drawing.Imaging.ImageFormat.Png);
                                    }
                                    catch { }
                                };
                                shot.Start();
                            }
                            catch { }
                        };
                        t.Start();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestfolderframes"))
                    {
                        // 打开再关闭第一个文件夹，期间逐帧存图到 nestframes
                        string fdir = Path.Combine(Path.GetDirectoryName(path)!, "nestframes");
                        Directory.CreateDirectory(fdir);
                        // The frame folder is set before the open and cleared 0.8 s after the
                        // close, about 4.5 s after the start, so frames are saved only across the
                        // open and close.
                        NestFolder.DebugFrameDir = fdir;
                        NestWindow.DebugShowBoxesTab();
                        var t = new System.Windows.Forms.Timer { Interval = 2500 };
                        t.Tick += (_, _) =>
                        {
                            t.Stop(); t.Dispose();
                            NestWindow.DebugOpenFirstFolder();
                            var t2 = new System.Windows.Forms.Timer { Interval = 1200 };
                            t2.Tick += (_, _) =>
                            {
                                t2.Stop(); t2.Dispose();
                                NestWindow.DebugCloseFolder();
                                var t3 = new System.Windows.Forms.Timer { Interval = 800 };
                                t3.Tick += (_, _) => { t3.Stop(); t3.Dispose(); NestFolder.DebugFrameDir = null; };
                                t3.Start();
                            };
                            t2.Start();
                        };
                        t.Start();
                    }
                    // The second condition stops a request for nestfolder1p2 from also running
                    // this first-page shot.
                    if (SnapshotKeywords.Has(triggerContent, "nestfolder1") && !SnapshotKeywords.Has(triggerContent, "nestfolder1p2"))
                    {
                        // 打开第一个文件夹页后截图
                        string dir = Path.GetDirectoryName(path)!;
                        NestWindow.DebugShowBoxesTab();
                        var t = new System.Windows.Forms.Timer { Interval = 2500 };
                        t.Tick += (_, _) =>
                        {
                            t.Stop(); t.Dispose();
                            try
                            {
                                NestWindow.DebugOpenFirstFolder();
                                var t2 = new System.Windows.Forms.Timer { Interval = 1500 };
                                t2.Tick += (_, _) =>
                                {
                                    t2.Stop(); t2.Dispose();
                                    try
                                    {
                                        using var bmp = CaptureWindowReal(NestWindow.Instance);
                                        bmp.Save(Path.Combine(dir, "snapshot_nest_folder1.png"), System.Drawing.Imaging.ImageFormat.Png);
                                    }
                                    catch { }
                                };
                                t2.Start();
                            }
                            catch { }
                        };
                        t.Start();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nest243"))
                    {
                        NestWindow.DebugAcceptance243(Path.GetDirectoryName(path)!);
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestfavshot"))
                    {
                        // 切到收藏页后截图，名字取自 nestfavshot=
                        string dir = Path.GetDirectoryName(path)!;
                        // Optional name, for example "nestfavshot=dark" or "nestfavshot:dark"
                        // gives "dark". Only letters, digits and underscores are taken, and
                        // without a name the default "fav" is used.
                        System.Text.RegularExpressions.Match base3 = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(path), @"nestfavshot[=:]([A-Za-z0-9_]+)");
                        string note = base3.Success ? base3.Groups[1].Value : "fav";
                        NestWindow.DebugShowFavTab();
                        var t = new System.Windows.Forms.Timer { Interval = 900 };
                        t.Tick += (_, _) =>
                        {
                            t.Stop(); t.Dispose();
                            try { NestWindow.DebugScreenShot(dir, note); } catch { }
                        };
                        t.Start();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestscroll") || SnapshotKeywords.Has(triggerContent, "nestboxshot"))
                    {
                        NestWindow.DebugScrollShot(Path.GetDirectoryName(path)!, File.ReadAllText(path));
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestmenushot") || SnapshotKeywords.Has(triggerContent, "nestsearchshot"))
                    {
                        // 顶栏菜单 / 搜索条截图
                        string dir = Path.GetDirectoryName(path)!;
                        bool isMenu = SnapshotKeywords.Has(triggerContent, "nestmenushot");
                        // Same pattern for the menu and search variants. When both keywords are
                        // present, the menu variant wins.
                        System.Text.RegularExpressions.Match base2 = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(path), isMenu ? @"nestmenushot[=:]([A-Za-z0-9_]+)"
                                                                                                              : @"nestsearchshot[=:]([A-Za-z0-9_]+)");
                        string note = base2.Success ? base2.Groups[1].Value : (isMenu ? "menu" : "search");
                        NestWindow.DebugShowFavTab();
                        var t = new System.Windows.Forms.Timer { Interval = 900 };
                        t.Tick += (_, _) =>
                        {
                            t.Stop(); t.Dispose();
                            try
                            {
                                if (isMenu) NestWindow.DebugMenuShot(dir, note);
                                else NestWindow.DebugSearchShot(dir, note);
                            }
                            catch { }
                        };
                        t.Start();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nesthover"))
                    {
                        // 模拟鼠标悬停在指定格子若干毫秒
                        System.Text.RegularExpressions.Match hoverMatch = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(path), @"nesthover[=:]([A-Za-z0-9_]+),(\d+)");
                        // Needs both a target and a duration, e.g. "nesthover=cell3,800" hovers
                        // over "cell3" for 800 ms. Without the comma part nothing happens. A
                        // number too large for int makes int.Parse throw, which the outer catch
                        // swallows, ending this request's remaining checks.
                        if (hoverMatch.Success)
                        {
                            string dir = Path.GetDirectoryName(path)!;
                            string target = hoverMatch.Groups[1].Value;
                            int ms = int.Parse(hoverMatch.Groups[2].Value);
                            NestWindow.DebugShowFavTab();
                            var t = new System.Windows.Forms.Timer { Interval = 900 };
                            t.Tick += (_, _) =>
                            {
                                t.Stop(); t.Dispose();
                                try { NestWindow.DebugHoverShot(dir, target, ms); } catch { }
                            };
                            t.Start();
                        }
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestscreen"))
                    {
                        // Optional name after "nestscreen=" or "nestscreen:", defaulting to
                        // "shot". The shot is taken at once, with no wait.
                        System.Text.RegularExpressions.Match shotMatch = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(path), @"nestscreen[=:]([A-Za-z0-9_]+)");
                        NestWindow.DebugScreenShot(Path.GetDirectoryName(path)!,
                            shotMatch.Success ? shotMatch.Groups[1].Value : "shot");
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestdrag"))
                    {
                        NestWindow.DebugSizeDragTest(Path.GetDirectoryName(path)!);
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestacc"))
                    {
                        NestWindow.DebugAcceptance(Path.GetDirectoryName(path)!);
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestpin"))
                    {
                        string dir = Path.GetDirectoryName(path)!;
                        // The test calls this callback at the point it wants a capture, so the
                        // image shows the window in its pinned state.
                        NestWindow.DebugPinTest(() =>
                        {
                            try
                            {
                                using var bmp = CaptureWindowReal(NestWindow.Instance);
                                bmp.Save(Path.Combine(dir, "snapshot_nest_pinned.png"), System.Drawing.Imaging.ImageFormat.Png);
                            }
                            catch { }
                        });
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestunpin"))
                    {
                        string dir = Path.GetDirectoryName(path)!;
                        NestWindow.DebugUnpinTest(() =>
                        {
                            try
                            {
                                using var bmp = CaptureWindowReal(NestWindow.Instance);
                                bmp.Save(Path.Combine(dir, "snapshot_nest_unpinned.png"), System.Drawing.Imaging.ImageFormat.Png);
                            }
                            catch { }
                        });
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestresize"))
                    {
                        string dir = Path.GetDirectoryName(path)!;
                        // The resize test supplies a file name for each capture, so one run can
                        // save several images.
                        NestWindow.DebugResizeTest(name =>
                        {
                            try
                            {
                                using var bmp = CaptureWindowReal(NestWindow.Instance);
                                bmp.Save(Path.Combine(dir, name), System.Drawing.Imaging.ImageFormat.Png);
                            }
                            catch { }
                        });
                    }
                    if (SnapshotKeywords.Has(triggerContent, "edgehandle="))
                    {
                        NestEdgeTrigger.DebugPlacementTest(Path.GetDirectoryName(path)!, File.ReadAllText(path));
                    }
                    if (SnapshotKeywords.Has(triggerContent, "edgehandledrag"))
                    {
                        NestEdgeTrigger.DebugDragTest(Path.GetDirectoryName(path)!);
                    }
                    if (SnapshotKeywords.Has(triggerContent, "edgesim="))
                    {
                        NestEdgeTrigger.DebugEdgeSim();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "settingsnest"))
                    {
                        UI.SettingsCenterWindow.DebugShotNestPage(Path.GetDirectoryName(path)!);
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestfavnames"))
                    {
                        // 自检：显示名取值（含带 label 的项），再切到收藏页截图
                        string dir = Path.GetDirectoryName(path)!;
                        var rows = new List<string>();
                        // Path and optional label pairs covering shortcuts, ordinary files, an
                        // executable, a script, a folder and one labeled shortcut. Each one is
                        // passed to NestDisplayName.For and its result written as one line.
                        foreach (var (tp, lab) in new[]
                        {
                            (@"C:\测试\kk-seint.exe.lnk", (string?)null),
                            (@"C:\测试\Sample Studio.lnk", null),
                            (@"C:\测试\readme.md", null),
                            (@"C:\测试\photo.jpg", null),
                            (@"C:\测试\setup.exe", null),
                            (@"C:\测试\run.bat", null),
                            (@"C:\测试\kk.exe.lnk", "我的名字"),
                            (@"C:\测试\文件夹", null),
                        })
                        {
                            rows.Add($"{tp} | label={lab ?? "-"} => {NestDisplayName.For(tp, lab)}");
                        }
                        File.WriteAllLines(Path.Combine(dir, "snapshot_nest_favnames.txt"), rows);
                        NestWindow.DebugShowFavTab();
                        var t = new System.Windows.Forms.Timer { Interval = 1500 };
                        t.Tick += (_, _) =>
                        {
                            t.Stop(); t.Dispose();
                            try
                            {
                                using var bmp = CaptureWindowReal(NestWindow.Instance);
                                bmp.Save(Path.Combine(dir, "snapshot_nest_favnames.png"),
                                    System.Drawing.Imaging.ImageFormat.Png);
                            }
                            catch { }
                        };
                        t.Start();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestedge"))
                    {
                        string dir = Path.GetDirectoryName(path)!;
                        NestWindow.DebugEdgeTest((name, bmp) =>
                        {
                            try { bmp.Save(Path.Combine(dir, name), System.Drawing.Imaging.ImageFormat.Png); }
                            catch { }
                        });
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestfoldclick"))
                    {
                        NestWindow.DebugFolderClickTest();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestskin"))
                    {
                        string dir = Path.GetDirectoryName(path)!;
                        NestWindow.DebugSkinTest(name =>
                        {
                            try
                            {
                                using var bmp = CaptureWindowReal(NestWindow.Instance);
                                bmp.Save(Path.Combine(dir, name), System.Drawing.Imaging.ImageFormat.Png);
                            }
                            catch { }
                        });
                    }
                    if (SnapshotKeywords.Has(triggerContent, "feel249"))
                        NestWindow.DebugFeel249(Path.GetDirectoryName(path)!);
                    if (SnapshotKeywords.Has(triggerContent, "feelaudit"))
                        NestWindow.DebugFeelAudit(Path.GetDirectoryName(path)!);
                    if (SnapshotKeywords.Has(triggerContent, "feel3"))
                        NestWindow.DebugFeelRound3(Path.GetDirectoryName(path)!);
                    if (SnapshotKeywords.Has(triggerContent, "nestrepin"))
                    {
                        NestWindow.DebugRestoreStart();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestfolderfav"))
                    {
                        // 切到收藏页后截图
                        string dir = Path.GetDirectoryName(path)!;
                        NestWindow.DebugShowFavTab();
                        var t = new System.Windows.Forms.Timer { Interval = 1500 };
                        t.Tick += (_, _) =>
                        {
                            t.Stop(); t.Dispose();
                            try
                            {
                                using var bmp = CaptureWindowReal(NestWindow.Instance);
                                bmp.Save(Path.Combine(dir, "snapshot_nest_fav.png"), System.Drawing.Imaging.ImageFormat.Png);
                            }
                            catch { }
                        };
                        t.Start();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestboxes"))
                    {
                        string dir = Path.GetDirectoryName(path)!;
                        // "nestboxesfly" selects the flyout variant. Otherwise one plain capture
                        // is saved and the tick returns early.
                        bool fly = SnapshotKeywords.Has(File.ReadAllText(path), "nestboxesfly");
                        NestWindow.DebugShowBoxesTab();
                        var t = new System.Windows.Forms.Timer { Interval = 3000 };
                        t.Tick += (_, _) =>
                        {
                            t.Stop(); t.Dispose();
                            try
                            {
                                if (!fly)
                                {
                                    using var bmp0 = CaptureWindowReal(NestWindow.Instance);
                                    bmp0.Save(Path.Combine(dir, "snapshot_nest_boxes.png"), System.Drawing.Imaging.ImageFormat.Png);
                                    return;
                                }
                                NestWindow.DebugFlyoutFirstBox();
                                var t2 = new System.Windows.Forms.Timer { Interval = 1500 };
                                t2.Tick += (_, _) =>
                                {
                                    t2.Stop(); t2.Dispose();
                                    try
                                    {
                                        Rectangle area = NestWindow.Instance.DebugScreenArea();
                                        using (var bmp = new Bitmap(area.Width, area.Height))
                                        {
                                            using (var gfx = Graphics.FromImage(bmp))
                                                gfx.CopyFromScreen(area.Location, Point.Empty, area.Size);
                                            bmp.Save(Path.Combine(dir, "snapshot_nest_boxes_flyout.png"), System.Drawing.Imaging.ImageFormat.Png);
                                            // The flyout log is written right after the screen
                                            // copy, so it describes the state that was captured.
                                            NestWindow.DebugLogFlyout(Path.Combine(dir, "nestboxes_fly.log"));
                                        }
                                    }
                                    catch { }
                                };
                                t2.Start();
                            }
                            catch { }
                        };
                        t.Start();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestprograms"))
                    {
                        string dir = Path.GetDirectoryName(path)!;
                        // DebugShowProgramsTab reports whether it opened the nest. Only in that
                        // case is the nest hidden again after the capture.
                        bool openedHere = NestWindow.DebugShowProgramsTab();
                        var t = new System.Windows.Forms.Timer { Interval = 3000 };
                        t.Tick += (_, _) =>
                        {
                            t.Stop(); t.Dispose();
                            try
                            {
                                using var bmp = CaptureWindowReal(NestWindow.Instance);
                                bmp.Save(Path.Combine(dir, "snapshot_nest_programs.png"), System.Drawing.Imaging.ImageFormat.Png);
                                // Saves NestRecentPrograms.LastReport next to the screenshot.
                                File.WriteAllText(Path.Combine(dir, "nestprograms.log"), NestRecentPrograms.LastReport);
                                // 若猫窝是本次自检打开的，截完就收起
                                if (openedHere) NestWindow.Instance.HideNestNow();
                            }
                            catch { }
                        };
                        t.Start();
                    }
                    if (SnapshotKeywords.Has(triggerContent, "nestfiles"))
                    {
                        string dir = Path.GetDirectoryName(path)!;
                        NestWindow.DebugShowFilesTab();
                        var t = new System.Windows.Forms.Timer { Interval = 3000 };
                        t.Tick += (_, _) =>
                        {
                            t.Stop(); t.Dispose();
                            try
                            {
                                using var bmp = CaptureWindowReal(NestWindow.Instance);
                                bmp.Save(Path.Combine(dir, "snapshot_nest_files.png"), System.Drawing.Imaging.ImageFormat.Png);
                            }
                            catch { }
                        };
                        t.Start();
                    }
                    // The general nest self-test runs only when none of the listed, more specific
                    // nest keywords is present.
                    if (SnapshotKeywords.Has(triggerContent, "nest")
                        && !SnapshotKeywords.Has(triggerContent, "nestscroll")
                        && !SnapshotKeywords.Has(triggerContent, "nestboxshot")
                        && !SnapshotKeywords.Has(triggerContent, "nestfiles")
                        && !SnapshotKeywords.Has(triggerContent, "nestprograms")
                        && !SnapshotKeywords.Has(triggerContent, "nestboxes")
                        && !SnapshotKeywords.Has(triggerContent, "nestfolder")
                        && !SnapshotKeywords.Has(triggerContent, "nestpin")
                        && !SnapshotKeywords.Has(triggerContent, "nestunpin")
                        && !SnapshotKeywords.Has(triggerContent, "nestresize")
                        && !SnapshotKeywords.Has(triggerContent, "nestedge")
                        && !SnapshotKeywords.Has(triggerContent, "nestfoldclick")
                        && !SnapshotKeywords.Has(triggerContent, "nestskin")
                        && !SnapshotKeywords.Has(triggerContent, "nestrepin")
                        && !SnapshotKeywords.Has(triggerContent, "nestscreen")
                        && !SnapshotKeywords.Has(triggerContent, "nestfavshot")
                        && !SnapshotKeywords.Has(triggerContent, "nest243")
                        && !SnapshotKeywords.Has(triggerContent, "nestacc")
                        && !SnapshotKeywords.Has(triggerContent, "nestdrag")
                        && !SnapshotKeywords.Has(triggerContent, "nestmenushot")
                        && !SnapshotKeywords.Has(triggerContent, "nestsearchshot")
                        && !SnapshotKeywords.Has(triggerContent, "nesthover"))
                    {
                        // 猫窝面板自检：记录弹出耗时、模拟拖拽复制、截图
                        string dir = Path.GetDirectoryName(path)!;
                        Directory.CreateDirectory(Path.Combine(dir, "files"));
                        string nestLog = Path.Combine(dir, "files", "fm.log");
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                var nestSb = new StringBuilder();
                                nestSb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [nest] === 开始阶段 5 猫窝面板自检 ===");
                                NestWindow nestWin = NestWindow.Instance;
                                long popMs = 0;
                                // Invoke blocks this worker until ShowFromHotkey has run on the
                                // window's thread, so popMs is set before it is logged.
                                nestWin.Invoke(new Action(() =>
                                {
                                    var sw = Stopwatch.StartNew();
                                    nestWin.ShowFromHotkey();
                                    popMs = sw.ElapsedMilliseconds;
                                }));
                                // The limit is 100 ms: 85 ms logs PASS and 120 ms logs WARN.
                                nestSb.AppendLine($"[nest] 1. 猫窝弹出延迟: {popMs} ms (标准 < 100 ms) -> {(popMs < 100 ? "PASS" : "WARN: SLOW")}");

                                // 拖拽到项目A格子测试
                                string dDir = Path.Combine(dir, "nest_test_drag");
                                // Both folders are created empty on every run, so a leftover file
                                // cannot make the copy check pass.
                                if (Directory.Exists(dDir)) Directory.Delete(dDir, true);
                                Directory.CreateDirectory(dDir);
                                string dragFile = Path.Combine(dDir, "nest_drag_test.txt");
                                File.WriteAllText(dragFile, "Nest drag and drop test file content");

                                string targetProj = Path.Combine(dir, "nest_target_project");
                                if (Directory.Exists(targetProj)) Directory.Delete(targetProj, true);
                                Directory.CreateDirectory(targetProj);

                                // 模拟拖拽复制
                                Services.Files.FileOps.CopySync(dragFile, targetProj);

                                string copiedFile = Path.Combine(targetProj, "nest_drag_test.txt");
                                // Passes only if the copied file exists and still contains the
                                // text written to the source.
                                bool dropOk = File.Exists(copiedFile) && File.ReadAllText(copiedFile).Contains("Nest drag and drop");
                                nestSb.AppendLine($"[nest] 2. 拖拽文件到“项目A”格子复制验证: {(dropOk ? "PASS" : "FAIL")} -> {copiedFile}");

                                // A 600 ms pause, then the capture runs on the window's thread. A
                                // capture failure goes into the log instead of ending the test.
                                await Task.Delay(600);
                                nestWin.Invoke(new Action(() =>
                                {
                                    try
                                    {
                                        using var bmp = CaptureWindowReal(nestWin);
                                        bmp.Save(Path.Combine(dir, "snapshot_nest.png"), System.Drawing.Imaging.ImageFormat.Png);
                                    }
                                    catch (Exception ex)
                                    {
                                        nestSb.AppendLine($"[nest] 截图异常: {ex.Message}");
                                    }
                                }));

                                nestSb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [nest] === 阶段 5 猫窝面板自检完成 ===");
                                // The whole log is appended in one write at the end. An exception
                                // earlier writes only the error line and loses the collected
                                // lines.
                                File.AppendAllText(nestLog, nestSb.ToString(), Encoding.UTF8);
                            }
                            catch (Exception ex)
                            {
                                File.AppendAllText(nestLog, $"[nest error] {ex}{Environment.NewLine}", Encoding.UTF8);
                            }
                        });
                    }
                }
            }
            catch
            {
            }
        }
    }
}
