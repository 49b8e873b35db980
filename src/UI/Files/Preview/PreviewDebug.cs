/*
 * Runs debug actions on the image preview, chosen by markers found in a flag text, and writes the
 * results to a log file. TryRun scans the text with regular expressions and starts one routine for
 * each marker it finds, so several can run in the same call. Most routines take the file manager
 * window from FileManager.Window and run their actions on its UI thread through Invoke. They wait
 * fixed delays for the UI to settle, then append state lines to ql_debug.log in the given
 * directory and may save PNG screenshots. The decode test runs on the thread pool and tests
 * ImageDecoder and PreviewCache directly.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Services.Imaging;

namespace VelteRix.Prototype.UI.Files.Preview;

/// <summary>
/// 图片预览的调试支持：解码自测和界面截图。
/// </summary>
static class PreviewDebug
{
    /// <summary>
    /// Win32 call that asks a window to draw itself into a device context, so a window can be
    /// captured even when other windows cover it on screen.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);

    private static void Log(string dir, string s)
    {
        // Every exception is swallowed so that logging can never fail a routine or a catch block
        // that calls it. Each line is appended in UTF-8 with a millisecond timestamp, for example
        // "[14:03:07.125] qlsteps 结束".
        try { File.AppendAllText(Path.Combine(dir, "ql_debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] {s}{Environment.NewLine}", Encoding.UTF8); } catch { }
    }

    /// <summary>
    /// 读 debug 标记，按标记触发测试。目前支持：
    /// qldecode=路径1|路径2|...    解码并输出每个文件的格式/尺寸/耗时，生成验收截图
    /// qlfile=路径                 在预览层里打开该文件并截图
    /// qlclose                     关掉预览层
    /// </summary>
    public static void TryRun(string dir, string flagText)
    {
        // The markers do not exclude each other: each one found starts its routine. The async
        // routines are discarded without awaiting, so they run at the same time once they reach
        // their first await. Each one catches and logs its own exceptions.
        try
        {
            // The value runs to the end of its line, so the paths for this test and for qlsteps
            // must sit on one line each.
            var m = Regex.Match(flagText, @"qldecode=([^\r\n]+)");
            if (m.Success) RunDecodeTest(dir, m.Groups[1].Value.Trim());

            // qlfile=路径 → 在预览层打开；qlfile2=路径 → 打开后再翻下一张
            var f = Regex.Match(flagText, @"qlfile(2?)=([^\r\n]+)");
            // The optional "2" is captured on its own, so "qlfile2=D:\a.jpg" gives isFile2 true
            // and the path "D:\a.jpg". A plain "qlfile=" leaves group 1 empty.
            if (f.Success) _ = RunFileAsync(dir, f.Groups[2].Value.Trim(), f.Groups[1].Value == "2");

            // The negative lookahead stops "qlcloseweb" from also starting the plain close.
            // Contains cannot be used here because "qlclose" is a prefix of "qlcloseweb".
            if (Regex.IsMatch(flagText, @"qlclose(?!web)")) _ = CloseAsync(dir);
            if (flagText.Contains("qlspace")) _ = SpaceAsync(dir);
            if (flagText.Contains("qldrag")) DragProbe(dir);
            if (flagText.Contains("qlzoom")) _ = ZoomAsync(dir);
            if (flagText.Contains("qlcloseweb")) _ = CloseWebAsync(dir);
            if (flagText.Contains("qlmin")) _ = MinimizeAsync(dir);
            var st = Regex.Match(flagText, @"qlsteps=([^\r\n]+)");
            if (st.Success) _ = RunStepsAsync(dir, st.Groups[1].Value.Trim());
        }
        catch (Exception ex) { Log(dir, "!! TryRun 异常: " + ex); }
    }

    private static async Task RunFileAsync(string dir, string spec, bool isFile2)
    {
        try
        {
            // 路径后面可以加 ",next"，表示打开后再翻下一张
            string file = spec; bool next = isFile2;
            // Cuts the five characters of ",next", so "D:\a.png,next" becomes "D:\a.png" and the
            // next-page step is turned on.
            if (file.EndsWith(",next", StringComparison.OrdinalIgnoreCase)) { file = file[..^5]; next = true; }

            var win = FileManager.Window;
            if (win == null || win.IsDisposed || !win.Visible)
            {
                Log(dir, "天才猫文件窗口不存在或不可见，跳过");
                return;
            }
            var preview = win.PreviewLayer;
            Log(dir, $"qlfile 开始：目标={file}；next={next}");
            string folder = Path.GetDirectoryName(file) ?? "";
            string name = Path.GetFileName(file);
            string ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();

            // Navigation must happen on the UI thread. The file name is passed with the folder so
            // that the list can find the target once it loads.
            win.Invoke(() => win.NavigateTo(folder, true, name));

            bool hasItem = false;
            // Polls the list up to 80 times with 50 ms between checks, which is about 4 seconds,
            // because the folder loads asynchronously after NavigateTo. The path compare ignores
            // case to match Windows paths.
            for (int i = 0; i < 80 && !hasItem; i++)
            {
                await Task.Delay(50);
                hasItem = (bool)win.Invoke(() => win.ListView.AllItems.Any(x => string.Equals(x.FullPath, file, StringComparison.OrdinalIgnoreCase)));
            }
            if (!hasItem) { Log(dir, "列表里没有找到目标文件"); return; }

            // Waits a fixed second after opening so the decode and layout finish before the state
            // is logged and the window is captured.
            bool opened = (bool)win.Invoke(() => win.OpenPreviewFor(file));
            await Task.Delay(1000);

            Log(dir, $"打开预览={opened} 可见={preview.Visible} 索引={preview.CurrentIndex + 1}/{preview.Count} 文件={Path.GetFileName(preview.CurrentPath ?? "")} 窗口={preview.Bounds} 状态={preview.ImageView.StateText}");

            Log(dir, "窗口与抓手：" + preview.DebugGripRects());
            Log(dir, preview.DebugStyle());

            // The file name takes the extension of the target, so a PNG gives
            // "snapshot_ql2_png.png" and each format keeps its own screenshot.
            CaptureWindow(preview, Path.Combine(dir, "snapshot_ql2_" + ext + ".png"));

            if (next)
            {
                // Logs whether the page is playing audio before and after the page turn, so the
                // log shows if changing files stops any sound.
                Log(dir, $"翻页前 出声={PlayingOn(win)}");
                win.Invoke(() => preview.DebugStep(1));
                await Task.Delay(1000);
                Log(dir, $"翻到下一张 索引={preview.CurrentIndex + 1}/{preview.Count} 文件={Path.GetFileName(preview.CurrentPath ?? "")} 窗口={preview.Bounds} 状态={preview.ImageView.StateText} 出声={PlayingOn(win)}");
                CaptureWindow(preview, Path.Combine(dir, "snapshot_ql2_" + ext + "_next.png"));
            }
        }
        catch (Exception ex) { Log(dir, "!! qlfile 异常: " + ex); }
    }

    /// <summary>
    /// qlsteps=步骤1;步骤2;... 按顺序执行一串动作。
    /// 用法：wait:毫秒, sel:路径, info:on|off, full, step:1|-1, move:屏号,x,y(逻辑像素),
    ///       shot:名字, state, nav:路径, log:文字
    /// </summary>
    private static async Task RunStepsAsync(string dir, string spec)
    {
        try
        {
            var win = FileManager.Window;
            if (win == null || win.IsDisposed || !win.Visible) { Log(dir, "qlsteps：天才猫文件窗口不存在或不可见，跳过"); return; }
            var preview = win.PreviewLayer;
            Log(dir, "qlsteps 开始：" + spec);

            // Empty pieces, such as those left by a trailing ';', are skipped. A failing step only
            // logs its message, and the steps after it still run.
            foreach (var raw in spec.Split(';'))
            {
                var step = raw.Trim();
                if (step.Length == 0) continue;
                // Splits at the first colon only, so arguments that hold colons stay whole. For
                // example, "sel:D:\pics\a.jpg" gives op "sel" and arg "D:\pics\a.jpg".
                int i = step.IndexOf(':');
                string op = i < 0 ? step : step[..i];
                string arg = i < 0 ? "" : step[(i + 1)..];
                try
                {
                    switch (op)
                    {
                        case "wait": await Task.Delay(int.Parse(arg)); break;
                        case "sel":  win.Invoke(() => win.ListView.SelectItemByPath(arg)); Log(dir, "sel 选中 " + Path.GetFileName(arg)); break;
                        // Toggles only when the current state differs from the one asked for, so
                        // "info:on" twice leaves the panel open.
                        case "info": win.Invoke(() => { if (preview.InfoOpen != (arg == "on")) preview.ToggleInfo(); }); Log(dir, "info -> " + arg); break;
                        case "full": win.Invoke(() => preview.ToggleFullscreen()); Log(dir, "full 切换全屏"); break;
                        case "step": win.Invoke(() => preview.DebugStep(int.Parse(arg))); break;
                        // Expects three comma-separated values, screen index, x and y, as in
                        // "move:1,120.5,80". The coordinates are parsed with the invariant culture
                        // so that '.' is the decimal point on every locale.
                        case "move": { var p = arg.Split(','); int idx = int.Parse(p[0]); double x = double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture); double y = double.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture); win.Invoke(() => preview.DebugMoveTo(idx, x, y)); Log(dir, $"move 第{idx}屏 ({x},{y}) dip"); } break;
                        case "shot": CaptureWindow(preview, Path.Combine(dir, "snapshot_" + arg + ".png")); Log(dir, "shot snapshot_" + arg + ".png"); break;
                        case "state": Log(dir, (string)win.Invoke(() => $"状态 可见={preview.Visible} 索引={preview.CurrentIndex + 1}/{preview.Count} 文件={Path.GetFileName(preview.CurrentPath ?? "")} 窗口={preview.Bounds} 信息={preview.InfoOpen} 全屏={preview.IsFullscreen} 缩放={preview.DebugScale:0.00} 屏={preview.DebugScreen}")); break;
                        case "nav": win.Invoke(() => win.NavigateTo(arg, true)); Log(dir, "nav 进入 " + arg); break;
                        // The task is created on the UI thread through Invoke and then awaited
                        // here. This step therefore waits for the media query to finish before the
                        // next step runs.
                        case "media": { string s = await (Task<string>)win.Invoke(() => preview.DebugMediaStateAsync()); Log(dir, "媒体 " + s); } break;
                        case "chrome": win.Invoke(() => preview.ImageView.ShowChrome()); Log(dir, "chrome 显示顶栏和按钮（模拟鼠标在窗口里，1.5 秒后淡出）"); break;
                        case "tool": win.Invoke(() => preview.DebugTool(arg)); Log(dir, "tool " + arg); break;
                        case "strip": win.Invoke(() => preview.ImageView.DebugShowStrip()); Log(dir, "strip 显示胶片条（模拟鼠标在底部，调试截图用）"); break;
                        case "hide": win.Invoke(() => win.Hide()); Log(dir, "hide 天才猫文件窗口已隐藏（测试结束恢复为不可见）"); break;
                        case "screens": Log(dir, DescribeScreens()); break;
                        // Invoke returns an object, and its string form is appended as it is. The
                        // same pattern serves the other probe steps below.
                        case "press": Log(dir, "press " + win.Invoke(() => preview.DebugPress(arg))); break;
                        case "dragwin": { var p = arg.Split(','); double dx = double.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture), dy = double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture); Log(dir, "dragwin " + win.Invoke(() => preview.DebugDragWindow(dx, dy))); } break;
                        case "snap": { var p = arg.Split(','); double sx = double.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture), sy = double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture); Log(dir, "snap " + win.Invoke(() => preview.DebugSnapTo(sx, sy))); } break;
                        case "fmpath": Log(dir, "fmpath 天才猫文件目录=" + win.Invoke(() => win.CurrentPath + "  可见=" + win.Visible)); break;
                        case "fill": Log(dir, "fill " + win.Invoke(() => preview.DebugFill())); break;
                        case "display": win.Invoke(() => preview.ImageView.DebugCheckNow()); Log(dir, "display 已写显示记录"); break;
                        case "dragprobe": Log(dir, "dragprobe " + win.Invoke(() => preview.ImageView.DebugDragProbe())); break;
                        case "log":  Log(dir, "步骤 " + arg); break;
                        default:     Log(dir, "!! 未知步骤 " + op); break;
                    }
                }
                catch (Exception ex) { Log(dir, "!! 步骤 " + op + " 异常: " + ex.Message); }
            }
            Log(dir, "qlsteps 结束");
        }
        catch (Exception ex) { Log(dir, "!! qlsteps 异常: " + ex); }
    }

    /// <summary>把所有显示器写进日志：编号、坐标范围、是否主屏、工作区。</summary>
    private static string DescribeScreens()
    {
        // The "#i" numbers follow the order of Screen.AllScreens. These are the same indices the
        // "move" step passes to DebugMoveTo.
        var screens = Screen.AllScreens;
        return $"屏 {screens.Length} 个：" + string.Join(" | ", screens.Select((s, i) => $"#{i} {s.DeviceName} 主屏={s.Primary} 范围={s.Bounds} 工作区={s.WorkingArea}"));
    }

    /// <summary>在界面线程上读预览层的网页是否在出声。</summary>
    private static bool PlayingOn(FileManagerWindow win)
    {
        var p = win.PreviewLayer;
        // The audio state is read on the UI thread through Invoke, so the helper can be called
        // from the async routines after an await.
        return (bool)win.Invoke(() => p.DebugWebPlaying());
    }

    /// <summary>右键双击网页关闭预览，之后分几次看网页是否还在出声。</summary>
    private static async Task CloseWebAsync(string dir)
    {
        try
        {
            var win = FileManager.Window;
            if (win == null || win.IsDisposed) return;
            var preview = win.PreviewLayer;
            Log(dir, $"qlcloseweb 开始：浮窗可见={preview.Visible} 网页展示={win.Invoke(() => preview.DebugWebShown)} 出声前={PlayingOn(win)}");
            win.Invoke(() => preview.DebugRightDoubleClickWeb());
            // Each delay is the gap since the previous checkpoint, 300, then 700, then 2000 ms.
            // The three checks therefore land 300 ms, 1 s and 3 s after the close, as the log
            // labels say.
            int prev = 0;
            foreach (int at in new[] { 300, 1000, 3000 })
            {
                await Task.Delay(at - prev); prev = at;
                Log(dir, $"关闭后 {at}ms：浮窗可见={preview.Visible} IsDocumentPlayingAudio={PlayingOn(win)}");
            }
        }
        catch (Exception ex) { Log(dir, "!! qlcloseweb 异常: " + ex); }
    }

    /// <summary>最小化 → 1 秒后看网页是否还在出声，然后恢复窗口。</summary>
    private static async Task MinimizeAsync(string dir)
    {
        try
        {
            var win = FileManager.Window;
            if (win == null || win.IsDisposed) return;
            var preview = win.PreviewLayer;
            Log(dir, $"qlmin 开始：出声前={PlayingOn(win)} 浮窗可见={preview.Visible}");
            // The window state is changed on the UI thread. After one second the audio check shows
            // whether playback continues while the window is minimized.
            win.Invoke(() => win.WindowState = FormWindowState.Minimized);
            await Task.Delay(1000);
            Log(dir, $"最小化后 1s：浮窗可见={preview.Visible} IsDocumentPlayingAudio={PlayingOn(win)}");
            win.Invoke(() => win.WindowState = FormWindowState.Normal);  // 测完恢复，不影响后续
        }
        catch (Exception ex) { Log(dir, "!! qlmin 异常: " + ex); }
    }

    /// <summary>在预览层上按 Z，1 秒后记录状态并截图。</summary>
    private static async Task ZoomAsync(string dir)
    {
        try
        {
            var win = FileManager.Window;
            if (win == null || win.IsDisposed || !win.Visible) { Log(dir, "qlzoom：天才猫文件窗口不存在或不可见"); return; }
            var preview = win.PreviewLayer;
            // A built KeyEventArgs is handed straight to the preview's key handler, which skips
            // the message loop and focus.
            win.Invoke(() => preview.HandleKey(new KeyEventArgs(Keys.Z)));
            await Task.Delay(1000);
            Log(dir, $"qlzoom 后：浮窗可见={preview.Visible} 文件={Path.GetFileName(preview.CurrentPath ?? "")}");
            CaptureWindow(preview, Path.Combine(dir, "snapshot_zoom.png"));
        }
        catch (Exception ex) { Log(dir, "!! qlzoom 异常: " + ex); }
    }

    /// <summary>抓手层命中测试报告。</summary>
    private static void DragProbe(string dir)
    {
        try
        {
            var win = FileManager.Window;
            if (win == null || win.IsDisposed || !win.Visible) { Log(dir, "qldrag：天才猫文件窗口不存在或不可见"); return; }
            var preview = win.PreviewLayer;
            // Runs on the caller's thread and blocks it until the UI thread returns the probe
            // text.
            string s = (string)win.Invoke(() => preview.ImageView.DebugDragProbe());
            Log(dir, "qldrag " + s);
        }
        catch (Exception ex) { Log(dir, "!! qldrag 异常: " + ex.Message); }
    }

    /// <summary>在预览层上按空格，0.6 秒后看网页是否还在出声。</summary>
    private static async Task SpaceAsync(string dir)
    {
        try
        {
            var win = FileManager.Window;
            if (win == null || win.IsDisposed || !win.Visible) { Log(dir, "qlspace：天才猫文件窗口不存在或不可见"); return; }
            var preview = win.PreviewLayer;
            Log(dir, $"qlspace 前：浮窗可见={preview.Visible} 文件={Path.GetFileName(preview.CurrentPath ?? "")} 出声={PlayingOn(win)}");
            win.Invoke(() => preview.HandleKey(new KeyEventArgs(Keys.Space)));
            await Task.Delay(600);
            Log(dir, $"qlspace 后 0.6 秒：浮窗可见={preview.Visible} 出声={PlayingOn(win)}");
        }
        catch (Exception ex) { Log(dir, "!! qlspace 异常: " + ex); }
    }

    private static async Task CloseAsync(string dir)
    {
        try
        {
            var win = FileManager.Window;
            if (win == null || win.IsDisposed) return;
            var preview = win.PreviewLayer;
            // The close runs on the UI thread. The 600 ms wait lets the close finish before
            // IsPreviewing and Visible are read.
            win.Invoke(() => preview.Close());
            await Task.Delay(600);
            Log(dir, $"qlclose：仍在预览={preview.IsPreviewing} 可见={preview.Visible}");
        }
        catch (Exception ex) { Log(dir, "!! qlclose 异常: " + ex); }
    }

    /// <summary>
    /// 截屏幕上的一块区域。
    /// </summary>
    internal static void CaptureScreenRect(Rectangle r, string path)
    {
        // An empty or negative area returns without writing a file, because a Bitmap cannot be
        // created with a zero size.
        if (r.Width <= 0 || r.Height <= 0) return;
        using var bmp = new Bitmap(r.Width, r.Height);
        // Copies the pixels now shown on screen in that area, including any windows that cover it.
        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
        bmp.Save(path, ImageFormat.Png);
    }

    internal static void CaptureWindow(Form f, string path)
    {
        // A window with no size is skipped without creating a file, the same rule as for screen
        // areas.
        if (f.Width <= 0 || f.Height <= 0) return;
        using var bmp = new Bitmap(f.Width, f.Height);
        using (var g = Graphics.FromImage(bmp))
        {
            var hdc = g.GetHdc();
            // Flag 2 is PW_RENDERFULLCONTENT, which also draws content composed on the GPU. The
            // HDC must be released before the Graphics is disposed, which is why the release sits
            // in finally.
            try { PrintWindow(f.Handle, hdc, 2); } finally { g.ReleaseHdc(hdc); }
        }
        bmp.Save(path, ImageFormat.Png);
    }

    private static void RunDecodeTest(string dir, string spec)
    {
        // Runs on the thread pool so that TryRun returns at once while large files decode.
        Task.Run(() =>
        {
            var files = spec.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            Log(dir, $"qldecode 开始：{files.Length} 个文件");
            for (int i = 0; i < files.Length; i++)
            {
                string f = files[i];
                try
                {
                    // Every file is decoded with the same pair of values, 1000 and 700. The log
                    // then shows the original size next to the size of the bitmap that comes back.
                    var img = ImageDecoder.Decode(f, 1000, 700);
                    // Output files are numbered from one with two digits in list order, so the
                    // third path gives "snapshot_qldecode_03.png".
                    img.Bitmap.Save(Path.Combine(dir, $"snapshot_qldecode_{i + 1:D2}.png"), ImageFormat.Png);
                    Log(dir, $"qldecode {Path.GetFileName(f)}: 格式={img.Format} 原图={img.OriginalWidth}x{img.OriginalHeight} " +
                             $"位图={img.Bitmap.Width}x{img.Bitmap.Height} 耗时={img.DecodeMs}ms 内嵌JPEG={img.IsRawPreview}");
                    img.Dispose();
                }
                catch (PreviewDecodeException pdx)
                {
                    Log(dir, $"qldecode {Path.GetFileName(f)}: 失败 kind={pdx.Kind} ext={pdx.Ext} msg={pdx.Message}");
                }
                catch (Exception ex)
                {
                    Log(dir, $"qldecode {Path.GetFileName(f)}: 异常 {ex.GetType().Name} {ex.Message}");
                }
            }

            // 缓存测试：第一次解码完成后 TryGetReady 应直接命中；再按原图尺寸请求一次
            if (files.Length > 0)
            {
                try
                {
                    // Blocks this pool thread until the first path is in the cache. TryGetReady is
                    // then asked with the same arguments, so a hit shows the cache entry matches
                    // them.
                    PreviewCache.GetOrStart(files[0], 1000, 700).Wait();
                    bool hit = PreviewCache.TryGetReady(files[0], 1000, 700) != null;
                    Log(dir, $"qldecode 缓存：第一次解码完成后 TryGetReady 命中={hit}");
                    // The arguments 0, 0, true differ from the earlier call, so this is a separate
                    // cache request. It is awaited with Wait before Result is read.
                    var full = PreviewCache.GetOrStart(files[0], 0, 0, true);
                    full.Wait();
                    Log(dir, $"qldecode 原图：原图={full.Result.OriginalWidth}x{full.Result.OriginalHeight} " +
                             $"位图={full.Result.Bitmap.Width}x{full.Result.Bitmap.Height} 半尺寸={full.Result.Half} 耗时={full.Result.DecodeMs}ms");
                }
                catch (Exception ex) { Log(dir, "qldecode 缓存/原图测试异常: " + ex.GetType().Name + " " + ex.Message); }
            }
            Log(dir, "qldecode 结束");
        });
    }
}
