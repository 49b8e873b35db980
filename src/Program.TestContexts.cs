/*
 * Holds the state for deferred self-test steps run from Program. Each nested class keeps what its
 * step needs, such as a timer, an output directory or a log path, and exposes a method that is
 * wired up as a timer Tick handler, an event callback or an async runner. The timer-driven
 * handlers stop and dispose their own timer first, so each one acts once. Results are PNG
 * snapshots and text logs written to the given paths, and most steps catch exceptions and either
 * log them or drop them. BigFolderTestContext hands its work to BigFolderOpenContext through
 * BeginInvoke, so the file window is opened on the UI thread.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using VelteRix.Prototype.Screenshot.Services;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Services.Transfer;
using VelteRix.Prototype.UI;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype;

public static partial class Program
{
    // 自测截图：先截专注时钟并关闭，4 秒后再截冥想状态的天才猫
    private sealed class FocusSnapshotContext
    {
        /// <summary>
        /// One-shot timer whose Tick is OnTick; it must be assigned before it fires, because OnTick
        /// stops and disposes it.
        /// </summary>
        public System.Windows.Forms.Timer ft;
        /// <summary>
        /// Directory that receives both PNG snapshots.
        /// </summary>
        public string fdir;

        /// <summary>
        /// Works in two phases: it captures the focus clock if one is open and closes the clock,
        /// then starts a 4000 ms timer that captures the pet window and ends a running focus
        /// session.
        /// </summary>
        internal void OnTick(object sender, EventArgs e)
        {
            ft.Stop();
            ft.Dispose();
            var clock = Application.OpenForms.OfType<FocusClockWindow>().FirstOrDefault();
            if (clock != null)
            {
                using var bmp = CaptureWindowReal(clock, null);
                bmp.Save(Path.Combine(fdir, "snapshot_focusclock.png"));
            }
            // CloseClock runs even when no clock window was found, so the second phase always
            // follows.
            FocusClockWindow.CloseClock();
            // ft2 is a local captured by the lambda; the lambda stops and disposes it on the first
            // tick, so that tick runs once.
            var ft2 = new System.Windows.Forms.Timer { Interval = 4000 };
            ft2.Tick += (_, _) =>
            {
                ft2.Stop();
                ft2.Dispose();
                var pet = Application.OpenForms.OfType<GeniusPetWindow>().FirstOrDefault();
                if (pet != null)
                {
                    // Unlike the clock shot, this copies the on-screen pixels inside the pet's
                    // bounds, so any window overlapping the pet ends up in the image.
                    using var shot = new Bitmap(pet.Width, pet.Height);
                    using (var g = Graphics.FromImage(shot))
                        g.CopyFromScreen(pet.Location, Point.Empty, pet.Size);
                    shot.Save(Path.Combine(fdir, "snapshot_meditate.png"));
                }
                // The toggle is skipped when FocusEndsAt has no value.
                if (GeniusPetManager.FocusEndsAt.HasValue)
                    GeniusPetManager.ToggleFocus();
            };
            ft2.Start();
        }
    }

    // 自测截图：剪贴板历史窗口，截完移除预置条目
    private sealed class ClipSnapshotContext
    {
        /// <summary>
        /// One-shot timer driving OnTick, which stops and disposes it.
        /// </summary>
        public System.Windows.Forms.Timer t2;
        public string shotDir;
        /// <summary>
        /// Entries added to the clipboard history before the capture; OnTick removes each one
        /// afterwards.
        /// </summary>
        public List<ClipItem> seeded;

        internal void OnTick(object sender, EventArgs e)
        {
            t2.Stop();
            t2.Dispose();
            var win = Application.OpenForms.OfType<ClipboardHistoryWindow>().FirstOrDefault();
            if (win != null)
            {
                using var bmp = CaptureWindowReal(win, null);
                bmp.Save(Path.Combine(shotDir, "snapshot_clip.png"));
            }
            // Removal runs even when no history window was found, so the test entries are still
            // taken out of the history.
            foreach (var item in seeded)
                ClipboardHistoryService.Remove(item);
            // The window is hidden, not closed.
            win?.Hide();
        }
    }

    // 自测截图：系统信息小组件 + 写出当前统计值
    private sealed class SysInfoSnapshotContext
    {
        /// <summary>
        /// One-shot timer driving OnTick, which stops and disposes it.
        /// </summary>
        public System.Windows.Forms.Timer sysTimer;
        /// <summary>
        /// Directory for the snapshot and for the stats or error log.
        /// </summary>
        public string sdir;

        internal void OnTick(object sender, EventArgs e)
        {
            sysTimer.Stop();
            sysTimer.Dispose();
            try
            {
                var widget = Application.OpenForms.OfType<GeniusDesktopWidget>()
                    .FirstOrDefault(x => x.Kind == GeniusWidgetKind.SystemInfo);
                var widgetShot = Path.Combine(sdir, "snapshot_widget_SystemInfo.png");
                var target = Path.Combine(sdir, "snapshot_sysinfo.png");
                // A SystemInfo widget snapshot already in sdir is copied over the target
                // (overwrite true). Only when none exists is the live widget captured, and only if
                // it is still undisposed.
                if (File.Exists(widgetShot))
                {
                    File.Copy(widgetShot, target, true);
                }
                else if (widget != null && !widget.IsDisposed)
                {
                    using var bmp = CaptureWindowReal(widget, null);
                    bmp.Save(target);
                }
                // Formats the current SystemStatsService readings; F1 keeps one decimal, so a CPU
                // value of 37.456 is written as "37.5%".
                var sb = new StringBuilder();
                sb.AppendLine($"[SystemStats Debug Log - {DateTime.Now:yyyy-MM-dd HH:mm:ss}]");
                sb.AppendLine($"CPU: {SystemStatsService.Cpu:F1}%");
                sb.AppendLine($"内存: {SystemStatsService.MemPercent:F1}% ({SystemStatsService.FormatBytesGb(SystemStatsService.MemUsed)} / {SystemStatsService.FormatBytesGb(SystemStatsService.MemTotal)})");
                sb.AppendLine($"网络下行: {SystemStatsService.FormatNetSpeed(SystemStatsService.NetDownBps)}");
                sb.AppendLine($"网络上行: {SystemStatsService.FormatNetSpeed(SystemStatsService.NetUpBps)}");
                sb.AppendLine($"磁盘(C:): 剩余 {SystemStatsService.FormatBytesGb(SystemStatsService.DiskFree)} / {SystemStatsService.FormatBytesGb(SystemStatsService.DiskTotal)}");
                // Shows the percentage with "%" when the battery level is known, otherwise the
                // no-battery text; the charging suffix is added on its own.
                sb.AppendLine($"电池: {(SystemStatsService.BatteryPercent.HasValue ? SystemStatsService.BatteryPercent.Value.ToString() + "%" : "无电池/台式机")}{(SystemStatsService.Charging ? " (充电中)" : "")}");
                sb.AppendLine($"开机时长: {SystemStatsService.FormatUptime(SystemStatsService.Uptime)}");
                File.WriteAllText(Path.Combine(sdir, "sysinfo.log"), sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Any exception during capture or logging produces sysinfo_err.log instead;
                // WriteAllText overwrites an earlier file.
                File.WriteAllText(Path.Combine(sdir, "sysinfo_err.log"), ex.ToString());
            }
        }
    }

    // 喵传自测：命名纯函数 + 本机回环服务端的 ping/上传/重名/非法令牌/文字收发
    private sealed class TransferTestContext
    {
        /// <summary>
        /// Base directory; the transfer_test work folder and transfer.log are placed under it.
        /// </summary>
        public string dir;

        /// <summary>
        /// Runs a series of checks, records each result as a bool and a log line, then writes one
        /// PASS or FAIL verdict covering all of them.
        /// </summary>
        internal async Task RunAsync()
        {
            var log = new List<string> { $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 喵传 transfertest 开始自测" };
            var testDir = Path.Combine(dir, "transfer_test");
            try
            {
                // Starts from an empty folder; a leftover "测试 文件.bin" would shift the automatic
                // numbering and break the duplicate-name check.
                if (Directory.Exists(testDir))
                    Directory.Delete(testDir, true);
                Directory.CreateDirectory(testDir);

                log.Add("--- 1. TransferNaming 纯函数测试 ---");
                // Expected results: path segments are dropped, ':' and '?' are removed, and an
                // empty name becomes "未命名".
                var name1 = TransferNaming.CleanFileName("../../a.txt");
                var name2 = TransferNaming.CleanFileName("a:b?.txt");
                var name3 = TransferNaming.CleanFileName("");
                bool n1Ok = name1 == "a.txt";
                bool n2Ok = name2 == "ab.txt";
                bool n3Ok = name3 == "未命名";
                log.Add($"../../a.txt -> {name1} (通过={n1Ok})");
                log.Add($"a:b?.txt -> {name2} (通过={n2Ok})");
                log.Add($"空名称 -> {name3} (通过={n3Ok})");

                log.Add("--- 2. 服务端与 HTTP 交互测试 ---");
                using var server = new TransferServer();
                // Searches for a free port starting from 53820, so a port that is in use does not
                // stop the test.
                int port = TransferNetwork.FindAvailablePort(53820);
                // started is logged but not part of allOk; a failed start shows up through the
                // ping check instead.
                bool started = server.Start("127.0.0.1", null, port, testDir);
                log.Add($"服务端启动 (127.0.0.1:{port}) -> 成功={started}, 令牌={(string.IsNullOrEmpty(server.Token) ? "无" : "已生成")}");

                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                // Every request embeds the server token as a path segment; the invalid-token
                // request below expects 404.
                var baseUrl = $"http://127.0.0.1:{port}/t/{server.Token}/";

                var pingResp = await http.GetAsync(baseUrl + "ping");
                var pingBody = await pingResp.Content.ReadAsStringAsync();
                // Ping passes only when the status is a success and the body contains "pc".
                bool pingOk = pingResp.IsSuccessStatusCode && pingBody.Contains("pc");
                log.Add($"GET ping -> 状态码={pingResp.StatusCode}, 内容={pingBody}, 通过={pingOk}");

                // 1048576 = 1024 × 1024, a 1 MiB random payload; its SHA-256 is compared with the
                // saved file to prove a byte-exact upload.
                var randomBytes = new byte[1048576];
                RandomNumberGenerator.Fill(randomBytes);
                var originalSha256 = Convert.ToHexString(SHA256.HashData(randomBytes));
                // The name contains a space and non-ASCII characters, so it is escaped; the byte
                // length is sent as size.
                var uploadUrl = baseUrl + "upload?name=" + Uri.EscapeDataString("测试 文件.bin") + "&size=" + randomBytes.Length;

                using (var content = new ByteArrayContent(randomBytes))
                {
                    var upResp = await http.PutAsync(uploadUrl, content);
                    var upBody = await upResp.Content.ReadAsStringAsync();
                    log.Add($"PUT upload 1 -> 状态码={upResp.StatusCode}, 回包={upBody}");
                }
                var file1 = Path.Combine(testDir, "测试 文件.bin");
                bool file1Exists = File.Exists(file1);
                // When the file is missing, savedSha256 is empty and cannot equal a 64-character
                // hex hash, so sha1Ok is false.
                var savedSha256 = file1Exists ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file1))) : "";
                bool sha1Ok = originalSha256 == savedSha256;
                log.Add($"上传文件1验证 -> 存在={file1Exists}, SHA256匹配={sha1Ok}");

                // 同名再传一次，服务端应自动编号
                using (var content = new ByteArrayContent(randomBytes))
                {
                    var upResp = await http.PutAsync(uploadUrl, content);
                    var upBody = await upResp.Content.ReadAsStringAsync();
                    log.Add($"PUT upload 2 (同名) -> 状态码={upResp.StatusCode}, 回包={upBody}");
                }
                // The expected name for the repeated upload puts " (1)" before the extension.
                var file2 = Path.Combine(testDir, "测试 文件 (1).bin");
                bool file2Exists = File.Exists(file2);
                log.Add($"上传文件2验证 (自动编号) -> 存在={file2Exists}");

                var badResp = await http.GetAsync($"http://127.0.0.1:{port}/t/invalid_token_xyz/ping");
                bool badOk = badResp.StatusCode == HttpStatusCode.NotFound;
                log.Add($"非法令牌请求 -> 状态码={badResp.StatusCode}, 通过={badOk}");

                // Appending the current time makes the sent text differ between runs, so a stale
                // value cannot match.
                var sentText = "Hello from PrireNor 喵传！" + DateTime.Now;
                var receivedText = "";
                // The handler is attached before the POST, and the 300 ms delay below gives it
                // time to run; a later delivery makes textOk false.
                server.OnTextReceived += txt => receivedText = txt;
                using (var textContent = new StringContent(sentText, Encoding.UTF8))
                {
                    var textResp = await http.PostAsync(baseUrl + "text", textContent);
                    log.Add($"POST text -> 状态码={textResp.StatusCode}");
                }
                await Task.Delay(300);
                bool textOk = receivedText == sentText;
                log.Add($"文字接收验证 -> 匹配={textOk}");

                server.Stop();
                log.Add("--- 测试全部完成，停止服务端 ---");
                bool allOk = n1Ok & n2Ok & n3Ok & pingOk & sha1Ok & file2Exists & badOk & textOk;
                log.Add("【自测结果】: " + (allOk ? "全部通过 PASS" : "存在失败 FAIL"));
                // transfer.log is written only when the run completes; the catch path writes the
                // partial log with the exception instead.
                File.WriteAllLines(Path.Combine(dir, "transfer.log"), log, Encoding.UTF8);
                // Cleanup failures are ignored; the verdict has already been written.
                try { Directory.Delete(testDir, true); }
                catch { }
            }
            catch (Exception ex)
            {
                log.Add($"[异常] {ex}");
                File.WriteAllLines(Path.Combine(dir, "transfer.log"), log, Encoding.UTF8);
            }
        }
    }

    // 识字自测：画一张测试图，依次跑各 OCR 引擎并记录用时与内存
    private sealed class OcrTestContext
    {
        /// <summary>
        /// Directory for ocr_test.png and ocr_test.log.
        /// </summary>
        public string dir;

        internal async Task RunAsync()
        {
            var log = new List<string> { $"[{DateTime.Now:HH:mm:ss}] 识字自测" };
            // A 900×260 white image with lines of text in two font sizes and two colours is drawn
            // to exercise recognition.
            using var bmp = new Bitmap(900, 260);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using var titleFont = new Font("Microsoft YaHei UI", 20f);
                using var bodyFont = new Font("Microsoft YaHei UI", 11f);
                g.DrawString("天才猫桌面 2.0 截图识字测试", titleFont, Brushes.Black, 20f, 20f);
                g.DrawString("PaddleOCR v6 runs locally, 不联网。价格 ¥128.50，日期 2026-10-10。", bodyFont, Brushes.Black, 20f, 90f);
                g.DrawString("小字号测试：收纳盒、全景空间分析、开机自动启动", bodyFont, Brushes.DimGray, 20f, 130f);
                g.DrawString("Email: hello@demo.example  Tel: 400-555-0100", bodyFont, Brushes.Black, 20f, 170f);
            }
            // A failed save is ignored; recognition still uses the in-memory bitmap.
            try { bmp.Save(Path.Combine(dir, "ocr_test.png")); }
            catch { }

            // PaddleOnly appears twice, so both a first call and a repeat call are timed and
            // measured.
            var prefs = new[]
            {
                OcrEnginePreference.PaddleOnly,
                OcrEnginePreference.PaddleOnly,
                OcrEnginePreference.WeChatOnly,
                OcrEnginePreference.WindowsOnly
            };
            foreach (var pref in prefs)
            {
                // Working set is sampled before and after each engine; ">> 20" turns bytes into
                // whole MB, for example 157286400 >> 20 = 150.
                long before = Process.GetCurrentProcess().WorkingSet64;
                var sw = Stopwatch.StartNew();
                try
                {
                    // Runs with the default cancellation token, so the call cannot be cancelled.
                    // An exception from one engine is logged and the loop moves on.
                    var result = await OcrService.RecognizeAsync(bmp, pref, default);
                    long after = Process.GetCurrentProcess().WorkingSet64;
                    log.Add($"== {pref}：{result.EngineName} 成功={result.Success} 用时 {sw.ElapsedMilliseconds} ms 内存 {before >> 20}→{after >> 20} MB {result.ErrorMessage}");
                    foreach (var line in result.Lines)
                        log.Add($"   [{line.BoundingBox.X:0},{line.BoundingBox.Y:0},{line.BoundingBox.Width:0}x{line.BoundingBox.Height:0}] {line.Text}");
                }
                catch (Exception ex)
                {
                    log.Add($"== {pref}：异常 {ex.Message}");
                }
            }
            // The Paddle engine is shut down and a collection is forced, so the last log line
            // shows the memory left after release.
            PaddleOcrEngine.Shutdown();
            GC.Collect();
            log.Add($"释放飞桨后内存 {Process.GetCurrentProcess().WorkingSet64 >> 20} MB");
            File.WriteAllLines(Path.Combine(dir, "ocr_test.log"), log);
        }
    }

    // 性能自测用收纳盒菜单：所有回调均为空操作
    private sealed class PerfBoxMenuContext
    {
        /// <summary>
        /// Box the menu is built for; when it is null, no menu is built.
        /// </summary>
        public TileWindow perfBox;

        /// <summary>
        /// Returns the tile-box menu with a no-op for every callback, or null when perfBox is
        /// unset.
        /// </summary>
        internal ToolStripDropDown BuildMenu()
        {
            if (perfBox != null)
                return ZenithMenuFactory.CreateTileBoxMenu(perfBox, () => { }, () => { }, _ => { }, () => { }, () => { });
            return null;
        }
    }

    // 文件窗口打开自测：记录可见/列完耗时并截图
    private sealed class FileManagerOpenContext
    {
        public FileManagerWindow fmWin;
        public string fmLog;
        /// <summary>
        /// Time until the window became visible, set before OnListed runs and written into the same
        /// log line.
        /// </summary>
        public long fmVisibleMs;
        public string fmDir;
        /// <summary>
        /// The exact delegate subscribed to ListingCompleted, kept so OnListed can unsubscribe that
        /// same instance.
        /// </summary>
        public Action<long> onFmListed;

        /// <summary>
        /// Unsubscribes first so later listings do not append again, then logs both timings and the
        /// item count and captures the window; capture errors are swallowed.
        /// </summary>
        internal void OnListed(long listMs)
        {
            fmWin.ListingCompleted -= onFmListed;
            File.AppendAllText(fmLog, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [fmopen] 调用到窗口可见: {fmVisibleMs} ms, 目录列完: {listMs} ms, 项数: {fmWin.AllItems.Count}{Environment.NewLine}", Encoding.UTF8);
            try
            {
                using var bmp = CaptureWindowReal(fmWin, null);
                bmp.Save(Path.Combine(fmDir, "snapshot_fm.png"), ImageFormat.Png);
            }
            catch { }
        }
    }

    // 延迟初始化动态壁纸
    private sealed class WallpaperInitContext
    {
        public System.Windows.Forms.Timer wpTimer;

        /// <summary>
        /// Defers LiveWallpaperService.Init to the first tick; a failure is logged through LogBoot
        /// with only its message.
        /// </summary>
        internal void OnTick(object sender, EventArgs e)
        {
            wpTimer.Stop();
            wpTimer.Dispose();
            try
            {
                LiveWallpaperService.Init();
            }
            catch (Exception ex)
            {
                LogBoot("LiveWallpaper init failed: " + ex.Message);
            }
        }
    }

    // 文件窗口图标视图自测：切到图标视图，等缩略图出完再截图
    private sealed class FileManagerIconsContext
    {
        public FileManagerWindow icWin;
        public string icLog;
        public string icDir;
        /// <summary>
        /// Delegate subscribed to ListingCompleted, kept for unsubscribing in OnListed.
        /// </summary>
        public Action<long> onIcListed;

        /// <summary>
        /// Logs the listing, switches to icon view by calling the non-public SetViewMode(true)
        /// through reflection, then polls until thumbnails settle before capturing.
        /// </summary>
        internal void OnListed(long icListMs)
        {
            icWin.ListingCompleted -= onIcListed;
            File.AppendAllText(icLog, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [fmicons] 目录列完: {icListMs} ms, 项数: {icWin.AllItems.Count}{Environment.NewLine}", Encoding.UTF8);
            try
            {
                // If the method is not found, "?." skips the call without logging; only exceptions
                // thrown by the invoke are logged.
                typeof(FileManagerWindow)
                    .GetMethod("SetViewMode", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.Invoke(icWin, new object[] { true });
            }
            catch (Exception ex)
            {
                File.AppendAllText(icLog, "[fmicons] 切换图标视图失败: " + ex.Message + Environment.NewLine, Encoding.UTF8);
            }
            var icStart = DateTime.Now;
            // Polls every 300 ms, measuring from icStart.
            var icTimer = new System.Windows.Forms.Timer { Interval = 300 };
            icTimer.Tick += (_, _) =>
            {
                // For example, at 1.2 s it keeps waiting; at 4 s with thumbnails pending it keeps
                // waiting; at 4 s with none pending, or at 15 s or later, it captures.
                double elapsed = (DateTime.Now - icStart).TotalSeconds;
                // 至少等 1.5 秒；缩略图仍在生成时最多等 15 秒
                if (elapsed < 1.5 || (ThumbnailCacheService.HasPending && elapsed < 15d))
                    return;
                icTimer.Stop();
                icTimer.Dispose();
                try
                {
                    using var bmp = CaptureWindowReal(icWin, null);
                    bmp.Save(Path.Combine(icDir, "snapshot_fm_icons.png"), ImageFormat.Png);
                }
                catch { }
            };
            icTimer.Start();
        }
    }

    // 启动器自测：运行目标 3 秒后检查文件窗口是否可见
    private sealed class LauncherTestContext
    {
        /// <summary>
        /// One-shot timer driving OnTick, which stops and disposes it.
        /// </summary>
        public System.Windows.Forms.Timer ltTimer;
        public string ltLog;
        public string ltExe;

        internal void OnTick(object sender, EventArgs e)
        {
            ltTimer.Stop();
            ltTimer.Dispose();
            // A missing window counts as not visible.
            bool visible = FileManager.Window?.Visible ?? false;
            File.AppendAllText(ltLog, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [launchertest] 运行 {Path.GetFileName(ltExe)} 3 秒后，天才猫文件窗口可见={visible}{Environment.NewLine}");
        }
    }

    // 大目录自测：补足 20000 个空文件后在 UI 线程打开
    private sealed class BigFolderTestContext
    {
        public string bigTestDir;
        public string bigLog;

        /// <summary>
        /// Tops the folder up to 20000 files, then asks the UI thread to open it.
        /// </summary>
        internal void Run()
        {
            try
            {
                Directory.CreateDirectory(bigTestDir);
                // Counting starts from the number of files already present, so 12000 existing
                // files means only f_12000 to f_19999 are written; D5 pads the index to five
                // digits.
                for (int i = Directory.GetFiles(bigTestDir).Length; i < 20000; i++)
                    File.WriteAllText(Path.Combine(bigTestDir, $"f_{i:D5}.txt"), "");
                // memBefore is sampled after file creation, so the logged increase covers opening
                // and listing only.
                var open = new BigFolderOpenContext
                {
                    memBefore = Process.GetCurrentProcess().WorkingSet64,
                    owner = this
                };
                // The first open form is used to marshal Open onto the UI thread; with no forms
                // open, nothing is opened or logged.
                var host = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                host?.BeginInvoke(new Action(open.Open));
            }
            catch (Exception ex)
            {
                File.AppendAllText(bigLog, $"[fmbig error] {ex}{Environment.NewLine}", Encoding.UTF8);
            }
        }
    }

    /// <summary>
    /// Opens the big folder in the file window, then logs how long it took until first appearance
    /// and full listing, and the change in working set.
    /// </summary>
    private sealed class BigFolderOpenContext
    {
        public long memBefore;
        public BigFolderTestContext owner;

        /// <summary>
        /// Returns without logging when no file window exists.
        /// </summary>
        internal void Open()
        {
            var bigWin = FileManager.Window;
            if (bigWin == null)
                return;
            long bigVisibleMs = 0;
            // Declared as null first so the lambda can refer to itself when unsubscribing.
            Action<long> onBigListed = null;
            onBigListed = listMs =>
            {
                bigWin.ListingCompleted -= onBigListed;
                long memAfter = Process.GetCurrentProcess().WorkingSet64;
                // The handler reads bigVisibleMs through the closure, so a listing that completes
                // before Open returns logs 0 ms for first appearance.
                File.AppendAllText(owner.bigLog, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [fmbig] 首批出现: {bigVisibleMs} ms, 全部列完: {listMs} ms, 项数: {bigWin.AllItems.Count}, 内存变化: {memBefore >> 20} -> {memAfter >> 20} MB (增量: {(memAfter - memBefore) >> 20} MB){Environment.NewLine}", Encoding.UTF8);
            };
            // Subscribing before Open means a listing that finishes during the call is still
            // caught.
            bigWin.ListingCompleted += onBigListed;
            var sw = Stopwatch.StartNew();
            FileManager.Open(owner.bigTestDir, null, null);
            bigVisibleMs = sw.ElapsedMilliseconds;
        }
    }

    // 原生右键菜单自测：列出测试文件的菜单项
    private sealed class ContextMenuTestContext
    {
        public string menuTestDir;
        public string menuLog;

        /// <summary>
        /// Creates the test file if it is missing, inspects its native context menu and logs the
        /// item count plus each item numbered from 1.
        /// </summary>
        internal void Run()
        {
            try
            {
                Directory.CreateDirectory(menuTestDir);
                var testFile = Path.Combine(menuTestDir, "test_menu_file.txt");
                if (!File.Exists(testFile))
                    File.WriteAllText(testFile, "Zenith ShellContextMenu Test");
                var (count, items) = ShellContextMenu.InspectContextMenu(new[] { testFile });
                var sb = new StringBuilder();
                sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [fmmenu] 原生右键菜单项数: {count}");
                for (int i = 0; i < items.Count; i++)
                    sb.AppendLine($"[fmmenu]   项 {i + 1}: {items[i]}");
                File.AppendAllText(menuLog, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                File.AppendAllText(menuLog, $"[fmmenu error] {ex}{Environment.NewLine}", Encoding.UTF8);
            }
        }
    }

    // 最近改动自测：扫描 24 小时内的变更文件
    private sealed class RecentChangesTestContext
    {
        public string recentLog;

        /// <summary>
        /// Times a scan for changes in the last 24 hours and logs the duration and the count found;
        /// errors are appended to the same log.
        /// </summary>
        internal async Task RunAsync()
        {
            try
            {
                var recentSw = Stopwatch.StartNew();
                var changes = await RecentChanges.GetRecentChangesAsync(TimeSpan.FromHours(24), true, default);
                recentSw.Stop();
                File.AppendAllText(recentLog, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [fmrecent] 最近改动扫描完成: 耗时 {recentSw.ElapsedMilliseconds} ms, 找到 {changes.Count} 个最近变更文件{Environment.NewLine}", Encoding.UTF8);
            }
            catch (Exception ex)
            {
                File.AppendAllText(recentLog, $"[fmrecent error] {ex}{Environment.NewLine}", Encoding.UTF8);
            }
        }
    }

    private sealed partial class LinkTestContext
    {
        /// <summary>
        /// State for the link test: a step counter, an array of step actions, a timer, and
        /// directory and log paths.
        /// </summary>
        public int linkStep;
        public Action[] linkSteps;
        public System.Windows.Forms.Timer linkTimer;
        public string linkDir;
        public string linkLog;
    }
}
