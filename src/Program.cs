/*
 * Main acts as one entry point for many separate modes, picked by the first command-line switch
 * and checked in a fixed order. Child-process modes (shell host, relocation job) and maintenance
 * modes (startup registration, desktop restore) run and return. Preview and self-test modes draw
 * windows or annotation elements offscreen into PNG files, or run test suites whose result becomes
 * the exit code, and they never start the resident services. Any other start becomes the resident
 * instance: it takes a named mutex, hands --open, --nest and --files to an instance that is
 * already running, or else sets up the message host, workspace manager, hotkeys, tray, services
 * and timers and runs its own GetMessage loop. The static fields of this partial class carry state
 * between Main and the handlers it wires up. On any exit from that loop the hidden boxed desktop
 * icons are put back before Cleanup runs.
 */
using System.Runtime.InteropServices;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace VelteRix.Prototype;

public static partial class Program
{
    /// <summary>
    /// Windows Forms, the OLE drag-and-drop set up by OleInitialize below, and clipboard access all
    /// need a single-threaded apartment, so Main must keep this attribute.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // The DPI mode, visual styles and text rendering default must be set before any window
        // exists, including windows in preview branches. SetCompatibleTextRenderingDefault throws
        // if a window has already been created.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // 外壳宿主子进程：在安装全局异常钩子之前分流。
        if (args.Length >= 3 && args[0] == "--shellhost")
        {
            // The shell host child returns here, before any global handler is attached, so its
            // crashes write no fatal log and put back no desktop icons. It needs at least three
            // arguments; with fewer, "--shellhost" falls through and is matched by no later
            // branch.
            Services.ShellHost.ShellHostProcess.Run(args);
            return;
        }

        // 未处理的 UI 线程异常改为捕获后继续运行，而不是直接终止进程。
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // This error state is reset before the UI-thread exception handler is attached, so the
        // first exception OnUiThreadException receives finds an empty previous message and a
        // DateTime.MinValue timestamp.
        lastUiError = "";
        lastUiErrorAt = DateTime.MinValue;
        Application.ThreadException += (s, e) => OnUiThreadException(e.Exception);
        // This event means the process is ending, so the icons hidden in boxes are put back first.
        // Otherwise they would stay hidden after the crash. _manager is null if the crash comes
        // before the WorkspaceManager is built, and then null tiles are passed on.
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            // 进程崩溃前先把收纳盒里隐藏的桌面图标放回桌面。
            try
            {
                WorkspaceManager.UnhideBoxedDesktopItems(_manager?.Config.Tiles);
            }
            catch { }

            try
            {
                // The same line goes to two log files, one in a folder under LocalApplicationData
                // and one beside the executable. Each write has its own try, so if one location
                // can't be written the other can still get the entry.
                string text = $"[{DateTime.Now}] AppDomain UnhandledException: {e.ExceptionObject}\n";
                try
                {
                    string roamingDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace");
                    if (!System.IO.Directory.Exists(roamingDir)) System.IO.Directory.CreateDirectory(roamingDir);
                    System.IO.File.AppendAllText(System.IO.Path.Combine(roamingDir, "zenith_fatal.log"), text);
                }
                catch { }
                try { System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zenith_fatal.log"), text); } catch { }
            }
            catch { }
        };
        // Unobserved task exceptions don't end the process by default in .NET, so this handler
        // only writes the two log files and doesn't put back desktop icons.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            try
            {
                string text = $"[{DateTime.Now}] Task UnobservedTaskException: {e.Exception}\n";
                try
                {
                    string roamingDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace");
                    if (!System.IO.Directory.Exists(roamingDir)) System.IO.Directory.CreateDirectory(roamingDir);
                    System.IO.File.AppendAllText(System.IO.Path.Combine(roamingDir, "zenith_fatal.log"), text);
                }
                catch { }
                try { System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zenith_fatal.log"), text); } catch { }
            }
            catch { }
        };

        // A value of 0 means no action. The --action branch fills this in and, when no running
        // instance takes the command, startup runs it through HandleTrayCommand once everything is
        // set up.
        uint actionCommand = 0;

        // 独立搬迁任务子进程：--nova-job，详见 NovaRelocator.RunJob。
        if (args.Length > 0 && args[0].Equals("--nova-job", StringComparison.OrdinalIgnoreCase))
        {
            // RunJob's return value becomes the exit code seen by the launching process. Any
            // exception is logged and turned into exit code 3, so the caller can tell a crash from
            // the codes RunJob returns itself.
            try { Environment.ExitCode = Services.NovaRelocator.RunJob(args); }
            catch (Exception ex)
            {
                try
                {
                    // CreateDirectory does nothing when the folder already exists, so no Exists
                    // check is needed before the append.
                    var roamingDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace");
                    System.IO.Directory.CreateDirectory(roamingDir);
                    System.IO.File.AppendAllText(System.IO.Path.Combine(roamingDir, "zenith_fatal.log"),
                        $"[{DateTime.Now}] nova-job failed: {ex}\n");
                }
                catch { }
                Environment.ExitCode = 3;
            }
            return;
        }

        // 全局字体管理器初始化。
        ZenithFontManager.Initialize();

        if (args.Length > 0)
        {
            // The switch is compared once to choose the direction: true enables startup, false
            // disables it. The process then logs the result of EnsureRegisteredPathIsCurrent and
            // exits without any UI.
            if (args[0].Equals("--enable-startup", StringComparison.OrdinalIgnoreCase) ||
                args[0].Equals("--disable-startup", StringComparison.OrdinalIgnoreCase))
            {
                StartupManager.SetStartup(args[0].Equals("--enable-startup", StringComparison.OrdinalIgnoreCase));
                LogBoot(args[0] + ": " + StartupManager.EnsureRegisteredPathIsCurrent());
                return;
            }
        }

        // 紧急自救：按保存的配置把收纳盒里隐藏的桌面图标放回桌面。
        if (args.Length > 0 && args[0].Equals("--restore-desktop", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // The saved state file is read straight from the config folder with
                // System.Text.Json instead of going through WorkspaceManager, so this repair still
                // runs when full startup would fail. A missing file gives a null config, and then
                // null tiles are passed to UnhideBoxedDesktopItems.
                var statePath = System.IO.Path.Combine(ConfigurationService.ConfigDir, "zenith_state.json");
                Storage.ZenithConfig? emergencyConfig = System.IO.File.Exists(statePath)
                    ? System.Text.Json.JsonSerializer.Deserialize<Storage.ZenithConfig>(System.IO.File.ReadAllText(statePath))
                    : null;

                // Bad JSON, or a failure while unhiding, lands in the catch below and is logged.
                // In that case NotifyDesktopChanged is skipped.
                int restored = WorkspaceManager.UnhideBoxedDesktopItems(emergencyConfig?.Tiles);

                // The shell is told the desktop changed so the icons that were put back are
                // redrawn at once. The count returned above goes into the boot log.
                DesktopIconManager.NotifyDesktopChanged();
                LogBoot($"--restore-desktop: 放回 {restored} 个桌面图标");
            }
            catch (Exception ex)
            {
                LogBoot("--restore-desktop failed: " + ex.Message);
            }
            return; // 不进消息循环
        }

        // 顶部速览测试必须在单实例检查之前分流，否则测试进程会打到正在运行的主实例。
        //   --peek-dock-test <结果文件>  纯逻辑/尺寸自检
        //   --peek-dock-test-source      创建一个可见的源窗口，供 UI 自动化核验
        if (args.Length > 0 && args[0].Equals("--peek-dock-test", StringComparison.OrdinalIgnoreCase))
        {
            // AttachConsole(-1) attaches to the console of the parent process, so output from this
            // GUI executable shows up in the terminal that launched it.
            AttachConsole(-1);
            var resultPath = args.Length > 1 ? args[1] : null;
            // PASS is written only when RunSelfTest returns normally. With no result path the
            // exception is rethrown, so a run from a terminal fails visibly instead of ending
            // quietly.
            try { UI.TopPeekDock.RunSelfTest(); if (resultPath != null) System.IO.File.WriteAllText(resultPath, $"[{DateTime.Now}] PASS 顶部速览自检通过\n"); }
            catch (Exception ex) { if (resultPath != null) System.IO.File.WriteAllText(resultPath, $"[{DateTime.Now}] FAIL {ex}\n"); else throw; }
            return;
        }
        if (args.Length > 0 && args[0].Equals("--peek-dock-test-source", StringComparison.OrdinalIgnoreCase))
        {
            // 只建窗口、不建托盘/热键/钩子/剪贴板监听。
            var src = new Form { Text = args.Length > 1 ? args[1] : "Zenith Peek Test Source", Size = new System.Drawing.Size(420, 240), StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-10000, -10000) };
            Application.Run(src);
            return;
        }
        // Without a second argument the single rendered frame goes to top-peek-dock.png in the
        // temp folder.
        if (args.Length > 0 && args[0].Equals("--peek-dock-ui-preview", StringComparison.OrdinalIgnoreCase))
        {
            // 只渲染一帧 UI：不建托盘、热键、剪贴板监听、后台任务。
            UI.TopPeekDock.RenderBarPreview(args.Length > 1
                ? args[1]
                : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "top-peek-dock.png"));
            return;
        }
        if (args.Length > 0 && args[0].Equals("--peek-dock-design", StringComparison.OrdinalIgnoreCase))
        {
            // 渲染各设计状态，失败时把异常写进 error.txt。
            var outputDir = args.Length > 1
                ? args[1]
                : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "top-peek-dock-design");
            // The output folder is created inside the catch because rendering may fail before it
            // creates the folder itself, and error.txt still needs somewhere to go.
            try { UI.TopPeekDock.RenderDesignStates(outputDir); }
            catch (Exception ex) { System.IO.Directory.CreateDirectory(outputDir); System.IO.File.WriteAllText(System.IO.Path.Combine(outputDir, "error.txt"), ex.ToString()); }
            return;
        }
        if (args.Length > 0 && args[0].Equals("--peek-selftest", StringComparison.OrdinalIgnoreCase))
        {
            // 顶部速览端到端自检，产物为结果文件。
            //   --peek-selftest [out.log]
            var resultPath = args.Length > 1 ? args[1] : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peek_selftest.log");
            try
            {
                // SelfTestPeek returns the whole report text. An exception is written in the same
                // file with a trailing RESULT=FAIL line, so whoever reads the file gets a verdict
                // in both cases.
                string summary = UI.TopPeekDock.SelfTestPeek();
                System.IO.File.WriteAllText(resultPath, summary);
            }
            catch (Exception ex)
            {
                System.IO.File.WriteAllText(resultPath, $"FAIL 自检抛出异常: {ex}\nRESULT=FAIL (异常)");
            }
            return;
        }
        if (args.Length > 0 && args[0].Equals("--quickkey-capture-preview", StringComparison.OrdinalIgnoreCase))
        {
            // A full output path comes from the argument. Without one, the capture goes to a fixed
            // folder.
            string outPath = args.Length > 1 ? System.IO.Path.GetFullPath(args[1]) : System.IO.Path.Combine(@"C:\Users\demo-user\.gemini\antigravity\brain\7e37bb3b-6154-4179-af7e-7b7afaddcb92", "quickkey_capture_preview.png");
            using (var dlg = new VelteRix.Prototype.UI.QuickKeyCaptureDialog(10, "微信", "Alt + E", 1u, (uint)Keys.E))
            {
                // The dialog is shown at 100,100 and then given two DoEvents passes with a 200 ms
                // pause between them. This lets layout and the first paint finish before
                // DrawToBitmap copies its pixels.
                dlg.StartPosition = FormStartPosition.Manual;
                dlg.Location = new System.Drawing.Point(100, 100);
                dlg.Show();
                Application.DoEvents();
                System.Threading.Thread.Sleep(200);
                Application.DoEvents();
                // The bitmap matches the dialog's outer size, so the saved PNG holds the whole
                // window. The dialog is closed only after the file is written.
                using (var bmp = new System.Drawing.Bitmap(dlg.Width, dlg.Height))
                {
                    dlg.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, dlg.Width, dlg.Height));
                    bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                    dlg.Close();
                    Console.WriteLine("Saved QuickKeyCapture preview to: " + outPath);
                }
            }
            return;
        }
        // 截图功能的自动化自检通道（不触发托盘与热键）
        if (args.Length > 0 && args[0].Equals("--screenshot-self-test", StringComparison.OrdinalIgnoreCase))
        {
            // No step in this self test has a catch. An exception from any grabber or element ends
            // the branch at once and reaches the AppDomain handler installed above, so every
            // printed PASS line means that step returned.
            AttachConsole(-1);
            Console.WriteLine("==================================================");
            Console.WriteLine("  天才猫桌面·截图与标注引擎 自检套件 (Snipaste + QQ)");
            Console.WriteLine("==================================================");
            
            // 1. 自检 1: 多屏虚拟桌面边界检测
            var bounds = Screenshot.Core.ScreenGrabber.GetVirtualScreenBounds();
            // The virtual screen spans all monitors, so X and Y can be negative when a monitor
            // sits left of or above the primary one.
            Console.WriteLine($"[PASS] 虚拟屏幕探测成功: {bounds.Width} × {bounds.Height} at ({bounds.X}, {bounds.Y})");

            // 2. 自检 2: 全屏冻结捕获
            using var full = Screenshot.Core.ScreenGrabber.CaptureFullScreen();
            Console.WriteLine($"[PASS] 毫秒级全屏冻结捕获成功: {full.Width} × {full.Height}, 像素格式: {full.PixelFormat}");

            // 3. 自检 3: 窗口与子控件嗅探
            var sniff = Screenshot.Core.WindowSniffer.SniffElementRect(new System.Drawing.Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2), IntPtr.Zero);
            Console.WriteLine($"[PASS] DWM 窗口与子控件嗅探测试成功: 嗅探矩形={sniff}");

            // 4. 自检 4: 离屏绘制矢量图元 (矩形、圆、箭头、荧光笔、马赛克)
            using var bmp = new System.Drawing.Bitmap(800, 520, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.FromArgb(245, 247, 250));

                // 矢量图元：矩形 + 圆 + 箭头 + 手绘笔 + 步骤徽章
                var rect = new Screenshot.Models.RectElement(new System.Drawing.RectangleF(30, 30, 200, 110), System.Drawing.Color.FromArgb(235, 47, 47), 3, 8);
                rect.Draw(g);

                var ellipse = new Screenshot.Models.EllipseElement(new System.Drawing.RectangleF(260, 30, 150, 110), System.Drawing.Color.FromArgb(26, 115, 232), 3);
                ellipse.Draw(g);

                var arrow = new Screenshot.Models.ArrowElement(new System.Drawing.PointF(50, 200), new System.Drawing.PointF(260, 280), System.Drawing.Color.FromArgb(235, 47, 47), 4);
                arrow.Draw(g);

                // 荧光笔
                var hi = new Screenshot.Models.BrushElement(System.Drawing.Color.FromArgb(255, 220, 0), 16, isHighlighter: true);
                // A brush element needs its points added before Draw. The highlighter gets two
                // points, a straight 200-pixel stroke, and the pen below gets four points, a
                // zig-zag.
                hi.AddPoint(new System.Drawing.PointF(320, 190));
                hi.AddPoint(new System.Drawing.PointF(520, 190));
                hi.Draw(g);

                // 手绘笔
                var pen = new Screenshot.Models.BrushElement(System.Drawing.Color.FromArgb(40, 167, 69), 3.5f, isHighlighter: false);
                pen.AddPoint(new System.Drawing.PointF(320, 230));
                pen.AddPoint(new System.Drawing.PointF(370, 210));
                pen.AddPoint(new System.Drawing.PointF(420, 250));
                pen.AddPoint(new System.Drawing.PointF(470, 220));
                pen.Draw(g);

                // 步骤徽章
                var b1 = new Screenshot.Models.StepBadgeElement(new System.Drawing.PointF(60, 370), 1);
                var b2 = new Screenshot.Models.StepBadgeElement(new System.Drawing.PointF(120, 370), 2);
                var b3 = new Screenshot.Models.StepBadgeElement(new System.Drawing.PointF(180, 370), 3);
                b1.Draw(g); b2.Draw(g); b3.Draw(g);

                // 文字
                var text = new Screenshot.Models.TextElement(new System.Drawing.PointF(260, 355), "天才猫桌面·全功能矢量标注引擎", System.Drawing.Color.FromArgb(26, 115, 232), 16, true);
                text.Draw(g);

                // 马赛克
                var mos = new Screenshot.Models.MosaicElement(new System.Drawing.RectangleF(560, 250, 190, 140), full, 12);
                mos.Draw(g);
            }

            // The output path comes from the second argument when given, otherwise from a fixed
            // folder. Save creates the file but not a missing folder.
            string previewPath = args.Length > 1 ? args[1] : System.IO.Path.Combine(@"C:\Users\demo-user\.gemini\antigravity\brain\bf09643c-0c65-4f78-8338-4bfec393b491", "preview_screenshot_engine.png");
            bmp.Save(previewPath, System.Drawing.Imaging.ImageFormat.Png);
            Console.WriteLine($"[PASS] 矢量标注图元综合测试图已生成并保存至: {previewPath}");
            Console.WriteLine("==================================================");
            Console.WriteLine("  全部截图子系统自检通过！");
            Console.WriteLine("==================================================");
            return;
        }

        // 离屏渲染完整截图界面的预览通道
        if (args.Length > 0 && args[0].Equals("--screenshot-ui-preview", StringComparison.OrdinalIgnoreCase))
        {
            AttachConsole(-1);
            // The full screenshot UI is faked on a 1280 × 720 canvas in layers: gradient desktop,
            // window frame, dimming mask, selection border, size label, handles, annotations,
            // toolbar and magnifier.
            int w = 1280, h = 720;
            using (var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    // 1. 绘制基础深色背景 (模拟屏幕桌面/窗口)
                    using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                        new System.Drawing.Point(0, 0),
                        new System.Drawing.Point(w, h),
                        System.Drawing.Color.FromArgb(24, 32, 54),
                        System.Drawing.Color.FromArgb(14, 18, 28)))
                    {
                        g.FillRectangle(brush, 0, 0, w, h);
                    }
                    
                    // 模拟底部窗口容器
                    using (var winBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(32, 42, 68)))
                    {
                        g.FillRectangle(winBrush, 120, 60, 1040, 560);
                        using (var borderPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(60, 80, 120), 1.5f))
                        {
                            g.DrawRectangle(borderPen, 120, 60, 1040, 560);
                        }
                    }

                    // 2. 绘制变暗遮罩与控制柄
                    var sniffRect = new System.Drawing.Rectangle(180, 110, 840, 420);
                    // The region starts as the whole canvas with the selection cut out, so the
                    // semi-transparent black (alpha 120) darkens only what lies outside the
                    // selected rectangle.
                    using (var maskBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(120, 0, 0, 0)))
                    {
                        using (var region = new System.Drawing.Region(new System.Drawing.Rectangle(0, 0, w, h)))
                        {
                            region.Exclude(sniffRect);
                            g.FillRegion(maskBrush, region);
                        }
                    }

                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (var borderPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(26, 115, 232), 1.8f))
                    {
                        g.DrawRectangle(borderPen, sniffRect);

                        // 绘制尺寸胶囊
                        string sizeText = $"{sniffRect.Width} × {sniffRect.Height}";
                        using (var font = new System.Drawing.Font("Microsoft YaHei UI", 11, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel))
                        using (var tipBgBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(200, 20, 20, 20)))
                        using (var tipTextBrush = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                        {
                            // The size label is a fixed 90 × 20 box placed 22 px above the
                            // selection's top edge. For top 110 it spans y 88 to 108, which leaves
                            // a 2 px gap above the border.
                            g.FillRectangle(tipBgBrush, sniffRect.X, sniffRect.Y - 22, 90, 20);
                            g.DrawString(sizeText, font, tipTextBrush, sniffRect.X + 6, sniffRect.Y - 19);
                        }

                        // 绘制 4 角 + 4 边中点共 8 个控制手柄
                        var handles = new[]
                        {
                            new System.Drawing.Point(sniffRect.Left, sniffRect.Top),
                            new System.Drawing.Point(sniffRect.Left + sniffRect.Width / 2, sniffRect.Top),
                            new System.Drawing.Point(sniffRect.Right, sniffRect.Top),
                            new System.Drawing.Point(sniffRect.Right, sniffRect.Top + sniffRect.Height / 2),
                            new System.Drawing.Point(sniffRect.Right, sniffRect.Bottom),
                            new System.Drawing.Point(sniffRect.Left + sniffRect.Width / 2, sniffRect.Bottom),
                            new System.Drawing.Point(sniffRect.Left, sniffRect.Bottom),
                            new System.Drawing.Point(sniffRect.Left, sniffRect.Top + sniffRect.Height / 2)
                        };
                        // Each of the eight handles is a 7 × 7 square centred on its point,
                        // running from X-3 to X+3. For the top-left corner (180, 110) that covers
                        // x 177 to 183 and y 107 to 113.
                        using (var handleFill = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                        {
                            foreach (var handle in handles)
                            {
                                g.FillRectangle(handleFill, handle.X - 3, handle.Y - 3, 7, 7);
                                g.DrawRectangle(borderPen, handle.X - 3, handle.Y - 3, 7, 7);
                            }
                        }

                        // 在截图框内绘制标注图元示例 (矩形、马赛克、荧光笔、步骤徽章、箭头)
                        g.SetClip(sniffRect); // 标注限制在截图框内部

                        // 矩形标注
                        var rect = new Screenshot.Models.RectElement(new System.Drawing.RectangleF(220, 160, 240, 130), System.Drawing.Color.FromArgb(235, 47, 47), 3, 6);
                        // These annotations are drawn while the clip set just above is active, so
                        // any part past the selection edges is cut off, as in the real editor.
                        rect.Draw(g);

                        // 荧光笔
                        var hi = new Screenshot.Models.BrushElement(System.Drawing.Color.FromArgb(255, 215, 0), 16, isHighlighter: true);
                        hi.AddPoint(new System.Drawing.PointF(520, 170));
                        hi.AddPoint(new System.Drawing.PointF(720, 170));
                        hi.Draw(g);

                        // 箭头
                        var arrow = new Screenshot.Models.ArrowElement(new System.Drawing.PointF(480, 260), new System.Drawing.PointF(360, 230), System.Drawing.Color.FromArgb(235, 47, 47), 3.5f);
                        arrow.Draw(g);

                        // 步骤徽章
                        var b1 = new Screenshot.Models.StepBadgeElement(new System.Drawing.PointF(250, 360), 1);
                        var b2 = new Screenshot.Models.StepBadgeElement(new System.Drawing.PointF(310, 360), 2);
                        var b3 = new Screenshot.Models.StepBadgeElement(new System.Drawing.PointF(370, 360), 3);
                        b1.Draw(g); b2.Draw(g); b3.Draw(g);

                        // 文字
                        var text = new Screenshot.Models.TextElement(new System.Drawing.PointF(440, 345), "点击这里立即一键导出", System.Drawing.Color.FromArgb(26, 115, 232), 15, true);
                        text.Draw(g);

                        // 马赛克
                        var mos = new Screenshot.Models.MosaicElement(new System.Drawing.RectangleF(750, 250, 180, 110), bmp, 10);
                        mos.Draw(g);

                        // The clip is cleared before the toolbar and magnifier because both are
                        // drawn outside the selection. The toolbar starts 10 px below its bottom
                        // edge.
                        g.ResetClip();

                        // 3. 绘制底部浮动工具栏
                        using (var toolbar = new Screenshot.UI.ScreenshotToolbarControl())
                        using (var tbImg = new System.Drawing.Bitmap(toolbar.Width, toolbar.Height))
                        {
                            toolbar.DrawToBitmap(tbImg, new System.Drawing.Rectangle(0, 0, toolbar.Width, toolbar.Height));
                            // The toolbar is right-aligned to the selection. With Right 1020 and
                            // Bottom 530 it is drawn at x = 1020 - toolbar.Width and y = 540.
                            int tx = sniffRect.Right - toolbar.Width;
                            int ty = sniffRect.Bottom + 10;
                            g.DrawImage(tbImg, tx, ty);
                        }

                        // 4. 绘制放大镜
                        Screenshot.UI.MagnifierView.Render(g, bmp, new System.Drawing.Point(960, 140), new System.Drawing.Rectangle(0, 0, w, h));
                    }
                }

                string outPath = args.Length > 1 ? args[1] : System.IO.Path.Combine(@"C:\Users\demo-user\.gemini\antigravity\brain\bf09643c-0c65-4f78-8338-4bfec393b491", "preview_screenshot_full_ui.png");
                bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine($"[PASS] 截图全界面渲染图已生成: {outPath}");
            }
            return;
        }

        // Two tiles are built offscreen: a collapsed icon box and a compact clock tile from the
        // preview generator. Each is rendered collapsed, then expanded, and single pixels are
        // checked so that an empty render stops the run with an exception rather than saving blank
        // PNGs.
        if (args.Length > 0 && args[0].Equals("--tile-header-preview", StringComparison.OrdinalIgnoreCase))
        {
            string outputPath = args.Length > 1
                ? System.IO.Path.GetFullPath(args[1])
                : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tile-header-preview.png");
            var boxTile = new Storage.TileConfig
            {
                Title = "桌面整理",
                Type = Storage.TileType.IconBox,
                Width = 360,
                Height = 420,
                IsCollapsed = true,
                SkinStyle = "apple",
                ThemeColorHex = "#0078D4",
                OpacityPercent = 50,
                X = -10_000,
                Y = -10_000
            };
            // The window gets callbacks that do nothing, a rectangle source that returns none, and
            // IntPtr.Zero as its last argument, so only its rendering is used here.
            using var box = new TileWindow(
                boxTile,
                () => Array.Empty<System.Drawing.Rectangle>(),
                () => { },
                () => { },
                _ => { },
                IntPtr.Zero);
            var homeTile = Services.ZenithPreviewGenerator.CreateCompactClockPreviewConfig();
            using var home = new TileWindow(
                homeTile,
                () => Array.Empty<System.Drawing.Rectangle>(),
                () => { },
                () => { },
                _ => { },
                IntPtr.Zero);
            using var boxBitmap = box.RenderToBitmap();
            using var homeBitmap = home.RenderToBitmap();
            // Alpha 0 at (180, 20), inside the title bar area, means nothing was painted there.
            // GetPixel throws when the bitmap is narrower than 181 px or shorter than 21 px, and
            // the content check further down needs 151 px of height.
            if (boxBitmap.GetPixel(180, 20).A == 0 || homeBitmap.GetPixel(180, 20).A == 0)
                throw new InvalidOperationException("标题栏预览未生成有效像素");
            // The Config object held by each window is changed in place, so the next
            // RenderToBitmap draws the expanded layout without building the window again.
            box.Config.IsCollapsed = false;
            home.Config.IsCollapsed = false;
            using var boxExpanded = box.RenderToBitmap();
            using var homeExpanded = home.RenderToBitmap();
            if (boxExpanded.GetPixel(180, 20).A == 0 || homeExpanded.GetPixel(180, 20).A == 0)
                throw new InvalidOperationException("展开标题栏预览未生成有效像素");
            if (boxExpanded.GetPixel(180, 150).A == 0 || homeExpanded.GetPixel(180, 150).A == 0)
                throw new InvalidOperationException("主页或收纳盒内容预览未生成有效像素");

            // The collapsed strip is 750 × 104. The box, 360 px wide, is drawn at x 10 and the
            // clock tile at x 380, which leaves a 10 px gap between them and 30 px of backdrop
            // above.
            using var composite = new Bitmap(750, 104);
            using (var graphics = Graphics.FromImage(composite))
            {
                graphics.Clear(System.Drawing.Color.FromArgb(31, 91, 171));
                graphics.DrawImageUnscaled(boxBitmap, 10, 30);
                graphics.DrawImageUnscaled(homeBitmap, 380, 30);
            }
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outputPath)!);
            composite.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
            // The expanded composite sits beside the main output with a suffix. For out\tiles.png
            // it is out\tiles-expanded.png.
            string expandedPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(outputPath)!,
                $"{System.IO.Path.GetFileNameWithoutExtension(outputPath)}-expanded.png");
            using var expandedComposite = new Bitmap(750, 480);
            using (var graphics = Graphics.FromImage(expandedComposite))
            {
                using var backdrop = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(0, 0, expandedComposite.Width, expandedComposite.Height),
                    System.Drawing.Color.FromArgb(27, 86, 171),
                    System.Drawing.Color.FromArgb(66, 127, 193),
                    45F);
                graphics.FillRectangle(backdrop, 0, 0, expandedComposite.Width, expandedComposite.Height);
                graphics.DrawImageUnscaled(boxExpanded, 10, 30);
                graphics.DrawImageUnscaled(homeExpanded, 380, 30);
            }
            expandedComposite.Save(expandedPath, System.Drawing.Imaging.ImageFormat.Png);
            // The two raw expanded renders keep their transparency and go to fixed names in the
            // same folder, so each run overwrites the files from the last one.
            boxExpanded.Save(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(outputPath)!, "tile-box-alpha.png"), System.Drawing.Imaging.ImageFormat.Png);
            homeExpanded.Save(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(outputPath)!, "tile-home-alpha.png"), System.Drawing.Imaging.ImageFormat.Png);
            return;
        }

        if (args.Length > 0 && args[0].Equals("--novadisk-ui-preview", StringComparison.OrdinalIgnoreCase))
        {
            string outputPath = args.Length > 1
                ? System.IO.Path.GetFullPath(args[1])
                : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "novadisk-ui-preview.png");
            using var window = new NovaDiskWindow();
            window.Show();
            // The window is shown and switched to the detailed view before an item is selected, so
            // SelectItem works on a detail layout that already exists. The null argument is passed
            // through unchanged.
            window.SwitchToDetailedDiskView(null);
            var item = new NovaDiskItem
            {
                Id = "preview_videos",
                Name = "用户视频库 (Videos)",
                Path = @"C:\Users\Preview\Videos",
                Owner = "Windows 个人媒体",
                Icon = "🎬",
                Badge = "用户资料",
                Description = "保存视频、录屏和创作素材。迁移前将检查文件与目标空间。",
                RiskLevel = "CAUTION",
                SizeGB = 7.3,
                PctOfUsed = 3.9,
                RecommendedAction = "RELOCATE_JUNCTION",
                ActionTitle = "搬迁至目标磁盘",
                PathExists = true
            };
            window.SelectItem(item);
            // Only RichTextBox controls placed directly inside panels that sit directly on the
            // form are searched. When none is found, the log area keeps whatever the window put
            // there.
            var logBox = window.Controls.OfType<ZenithDoubleBufferedPanel>().SelectMany(panel => panel.Controls.OfType<RichTextBox>()).FirstOrDefault();
            if (logBox != null)
                logBox.Text = "[15:49:33] 目标磁盘已就绪。\n[15:49:34] 文件已复制并完成校验。\n[15:49:35] 原目录链接已建立。";
            Application.DoEvents();
            using (var bitmap = new Bitmap(window.Width, window.Height))
            {
                window.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                // The same item object is changed and selected again so the window redraws it as
                // already relocated. The second image gets a "-moved" suffix next to the first.
                item.IsRelocated = true;
                window.SelectItem(item);
                Application.DoEvents();
                using (var movedBitmap = new Bitmap(window.Width, window.Height))
                {
                    window.DrawToBitmap(movedBitmap, new Rectangle(Point.Empty, movedBitmap.Size));
                    string movedPath = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(outputPath)!,
                        $"{System.IO.Path.GetFileNameWithoutExtension(outputPath)}-moved.png");
                    movedBitmap.Save(movedPath, System.Drawing.Imaging.ImageFormat.Png);
                    window.Close();
                    Console.WriteLine(outputPath + Environment.NewLine + movedPath);
                }
            }
            return;
        }

        if (args.Length > 0 && args[0].Equals("--novadisk-test", StringComparison.OrdinalIgnoreCase))
        {
            AttachConsole(-1);
            // RunAsync is blocked on synchronously because Main is not async.
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException.
            NovaDiskSelfTest.RunAsync().GetAwaiter().GetResult();
            return;
        }

        // 🐋 NovaDisk 磁盘雷达独立程序入口
        if (args.Length > 0 && args[0].Equals("--novadisk", StringComparison.OrdinalIgnoreCase))
        {
            // This branch comes before the mutex check, so the standalone disk window can run
            // alongside a resident instance.
            Application.Run(new NovaDiskWindow());
            return;
        }

        // 🐋 NovaDisk 磁盘雷达独立截图预览入口
        if (args.Length > 0 && args[0].Equals("--novadisk-preview", StringComparison.OrdinalIgnoreCase))
        {
            // Each state is captured after the window gets time to settle through
            // DoEvents-and-sleep loops. At startup that is 15 × 80 ms = 1.2 s. Several images are
            // saved under two file names each.
            string outDir = args.Length > 1 ? args[1] : @"C:\Users\demo-user\.gemini\antigravity\brain\7e37bb3b-6154-4179-af7e-7b7afaddcb92";
            if (!System.IO.Directory.Exists(outDir)) System.IO.Directory.CreateDirectory(outDir);

            var win = new NovaDiskWindow();
            win.Show();

            // 1. 等待动画及 UI 初始化渲染刷新
            for (int i = 0; i < 15; i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(80);
            }

            // 2. 捕获初始状态截图
            using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
            {
                win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
                bmp.Save(System.IO.Path.Combine(outDir, "prirenor_glass_capsule_live.png"), System.Drawing.Imaging.ImageFormat.Png);
                bmp.Save(System.IO.Path.Combine(outDir, "prirenor_glass_capsule_preview.png"), System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("Saved: prirenor_glass_capsule_live.png & prirenor_glass_capsule_preview.png");
            }

            // 3. 切换为磁盘详情态并等待扫描完成
            win.SwitchToDetailedDiskView(null);
            // The scan task is polled while messages are pumped, not waited on. Blocking on it
            // would stop the pump, so work the window queues to its UI thread could not run. After
            // at most 150 × 100 ms = 15 s the capture goes ahead even if the scan is still
            // running.
            var scanTask = win.StartInitialScanAsync();
            for (int i = 0; i < 150 && !scanTask.IsCompleted; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }
            for (int i = 0; i < 5; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }

            win.ClearSelection();
            for (int i = 0; i < 5; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }

            using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
            {
                win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
                bmp.Save(System.IO.Path.Combine(outDir, "prirenor_disk_dashboard.png"), System.Drawing.Imaging.ImageFormat.Png);
                bmp.Save(System.IO.Path.Combine(outDir, "novadisk_v2_dashboard.png"), System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("Saved: novadisk_v2_dashboard.png");
            }

            win.SelectRelocatableItem();
            for (int i = 0; i < 5; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }
            using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
            {
                win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
                bmp.Save(System.IO.Path.Combine(outDir, "prirenor_disk_space_view.png"), System.Drawing.Imaging.ImageFormat.Png);
                bmp.Save(System.IO.Path.Combine(outDir, "novadisk_v2_tree_view.png"), System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("Saved: novadisk_v2_tree_view.png");
            }

            // The filter names are passed exactly as written. The filter is set back to "all"
            // before the treemap capture so that view shows every item.
            win.SetFilter("caution");
            for (int i = 0; i < 5; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }
            using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
            {
                win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
                bmp.Save(System.IO.Path.Combine(outDir, "novadisk_v2_filter_caution.png"), System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("Saved: novadisk_v2_filter_caution.png");
            }

            win.SetFilter("safe");
            for (int i = 0; i < 5; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }
            using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
            {
                win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
                bmp.Save(System.IO.Path.Combine(outDir, "novadisk_v2_filter_safe.png"), System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("Saved: novadisk_v2_filter_safe.png");
            }

            win.SetFilter("all");
            win.SwitchToTreemapMode();
            for (int i = 0; i < 8; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }
            using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
            {
                win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
                bmp.Save(System.IO.Path.Combine(outDir, "novadisk_v2_treemap_view.png"), System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("Saved: novadisk_v2_treemap_view.png");
            }

            win.DrillDownToFirstFolder();
            for (int i = 0; i < 5; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }
            using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
            {
                win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
                bmp.Save(System.IO.Path.Combine(outDir, "novadisk_v2_treemap_drilldown.png"), System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("Saved: novadisk_v2_treemap_drilldown.png");
            }

            // 5. 切换为鲸鱼视图
            win.SwitchToWhaleMode();
            for (int i = 0; i < 12; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }
            using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
            {
                win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
                bmp.Save(System.IO.Path.Combine(outDir, "prirenor_whale_hunter_view.png"), System.Drawing.Imaging.ImageFormat.Png);
                bmp.Save(System.IO.Path.Combine(outDir, "prirenor_ai_dev_radar.png"), System.Drawing.Imaging.ImageFormat.Png);
                bmp.Save(System.IO.Path.Combine(outDir, "novadisk_v2_whale_hunter.png"), System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("Saved: novadisk_v2_whale_hunter.png");
            }

            // 6. 在鲸鱼视图下弹出右键菜单并截取叠加快照
            var contextMenu = win.OpenWhaleContextMenuForPreview();
            for (int i = 0; i < 5; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }
            using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
            {
                win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
                if (contextMenu != null)
                {
                    using (var menuBmp = new System.Drawing.Bitmap(contextMenu.Width, contextMenu.Height))
                    {
                        contextMenu.DrawToBitmap(menuBmp, new System.Drawing.Rectangle(0, 0, contextMenu.Width, contextMenu.Height));
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            var pt = win.PointToClient(contextMenu.Location);
                            g.DrawImage(menuBmp, pt.X, pt.Y);
                        }
                    }
                }
                bmp.Save(System.IO.Path.Combine(outDir, "prirenor_whale_context_menu.png"), System.Drawing.Imaging.ImageFormat.Png);
                bmp.Save(System.IO.Path.Combine(outDir, "novadisk_v2_whale_menu.png"), System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("Saved: novadisk_v2_whale_menu.png");
            }

            win.Close();
            return;
        }

        if (args.Length > 0 && args[0].Equals("--diag-desktop", StringComparison.OrdinalIgnoreCase))
        {
            // The log shows each handle in hex; a value of 0x0 means that window was not found.
            // The file is written next to the executable and replaced on every run.
            string diagPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "diag_desktop.log");
            var sb = new System.Text.StringBuilder();
            IntPtr progman = Win32.FindWindow("Progman", null);
            sb.AppendLine($"Progman: 0x{progman.ToInt64():X}");
            IntPtr defView = DesktopIconManager.FindDefView();
            sb.AppendLine($"DefView: 0x{defView.ToInt64():X}");
            IntPtr listView = DesktopIconManager.FindDesktopListView();
            sb.AppendLine($"ListView: 0x{listView.ToInt64():X}");
            System.IO.File.WriteAllText(diagPath, sb.ToString());
            return;
        }

        // 🐋 NovaDisk 独立服务常驻服务器
        if (args.Length > 0 && args[0].Equals("--novadisk-server", StringComparison.OrdinalIgnoreCase))
        {
            // The server listens on the port given after the switch, else 39281. Application.Run() with no form keeps a message
            // loop going until the process is told to exit.
            NovaDiskServer.Instance.Start(args.Length > 1 && int.TryParse(args[1], out int novaPort) ? novaPort : 39281);
            Application.Run();
            return;
        }

        if (args.Length > 0 && args[0].Equals("--quickkey-test", StringComparison.OrdinalIgnoreCase))
        {
            AttachConsole(-1);
            // The test runner's return value becomes the process exit code, so a script can check
            // pass or fail.
            Environment.ExitCode = Services.ZenithFunctionalSelfTest.RunQuickKeyTest();
            return;
        }

        if (args.Length > 0 && args[0].Equals("--event-editor-test", StringComparison.OrdinalIgnoreCase))
        {
            AttachConsole(-1);
            Environment.ExitCode = Services.EventEditorSelfTest.Run();
            return;
        }

        if (args.Length > 0 && args[0].Equals("--targeted-test", StringComparison.OrdinalIgnoreCase))
        {
            AttachConsole(-1);
            try
            {
                // A new UTF-8 writer over standard output, with AutoFlush on, replaces both Out
                // and Error, so every line reaches the attached console right away and Chinese
                // text is kept. If opening fails, the default writers stay in place.
                var outStream = Console.OpenStandardOutput();
                var writer = new System.IO.StreamWriter(outStream, System.Text.Encoding.UTF8) { AutoFlush = true };
                Console.SetOut(writer);
                Console.SetError(writer);
            }
            catch { }
            Environment.ExitCode = Services.ZenithFunctionalSelfTest.RunTargetedTest();
            return;
        }

        if (args.Length > 0 && (args[0].Equals("--test", StringComparison.OrdinalIgnoreCase) || args[0].Equals("--self-test", StringComparison.OrdinalIgnoreCase)))
        {
            AttachConsole(-1); // 附到父进程的 CMD/PowerShell 终端控制台
            try
            {
                var outStream = Console.OpenStandardOutput();
                var writer = new System.IO.StreamWriter(outStream, System.Text.Encoding.UTF8) { AutoFlush = true };
                Console.SetOut(writer);
                Console.SetError(writer);
            }
            catch { }

            Environment.ExitCode = Services.ZenithFunctionalSelfTest.RunAllTests();
            return;
        }

        if (args.Length > 0 && args[0].Equals("--workspace-home-preview", StringComparison.OrdinalIgnoreCase))
        {
            string outputPath = args.Length > 1
                ? System.IO.Path.GetFullPath(args[1])
                : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zenith-workspace-home.png");
            // The home preview path is made absolute from the argument, or defaults to the temp
            // folder; the generator does all the drawing.
            Services.ZenithPreviewGenerator.GenerateUnifiedWorkspacePreview(outputPath);
            return;
        }

        if (args.Length > 0 && args[0].Equals("--compact-clock-preview", StringComparison.OrdinalIgnoreCase))
        {
            string outputPath = args.Length > 1
                ? System.IO.Path.GetFullPath(args[1])
                : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zenith-compact-clock.png");
            Services.ZenithPreviewGenerator.GenerateCompactClockPreview(outputPath);
            return;
        }

        if (args.Length > 0 && (args[0].Equals("--modern-workspace-demo", StringComparison.OrdinalIgnoreCase) || args[0].Equals("--demo", StringComparison.OrdinalIgnoreCase)))
        {
            Demo.ModernWorkspaceDemo.RunDemo(args);
            return;
        }

        if (args.Length > 0 && args[0].Equals("--preview", StringComparison.OrdinalIgnoreCase))
        {
            // A null folder is passed when no second argument is given, and GenerateAllPreviews
            // decides what to do with it.
            Services.ZenithPreviewGenerator.GenerateAllPreviews(args.Length > 1 ? args[1] : null);
            return;
        }

        if (args.Length > 0 && args[0].Equals("--process-lock-preview", StringComparison.OrdinalIgnoreCase))
        {
            // This preview and the glow preview below both write into the given folder, creating
            // it when needed, under a fixed file name.
            string outDir = args.Length > 1 ? args[1] : @"C:\Users\demo-user\.gemini\antigravity\brain\7e37bb3b-6154-4179-af7e-7b7afaddcb92";
            if (!System.IO.Directory.Exists(outDir)) System.IO.Directory.CreateDirectory(outDir);
            Services.ZenithPreviewGenerator.GenerateProcessLockDialogPreview(System.IO.Path.Combine(outDir, "process_lock_dialog_preview.png"));
            return;
        }

        if (args.Length > 0 && args[0].Equals("--screen-glow-preview", StringComparison.OrdinalIgnoreCase))
        {
            string outDir = args.Length > 1 ? args[1] : @"C:\Users\demo-user\.gemini\antigravity\brain\7e37bb3b-6154-4179-af7e-7b7afaddcb92";
            if (!System.IO.Directory.Exists(outDir)) System.IO.Directory.CreateDirectory(outDir);
            Services.ZenithPreviewGenerator.GenerateScreenGlowPreview(System.IO.Path.Combine(outDir, "screen_glow_preview.png"));
            return;
        }

        // 🕯️ 屏幕呼吸提示：用给定文案与配色弹出一次真实提示窗。
        //   --test-screen-glow [文案] [配色]
        if (args.Length > 0 && args[0].Equals("--test-screen-glow", StringComparison.OrdinalIgnoreCase))
        {
            string text = args.Length > 1 ? args[1] : "⚡ 19:15 准时上1号链接福利秒杀 · 憋单节奏完成";
            var theme = UI.ScreenGlowTheme.Amber;
            // Enum.TryParse with ignoreCase true accepts "amber" as well as "Amber". A name it
            // doesn't know keeps the Amber default without an error.
            if (args.Length > 2 && Enum.TryParse<UI.ScreenGlowTheme>(args[2], true, out var reqTheme))
                theme = reqTheme;
            // The alert runs as the main form of its own message loop, so the process ends when
            // the alert closes.
            Application.Run(new UI.ZenithScreenGlowAlert(text, theme, true, null, null));
            return;
        }

        if (args.Length > 0 && args[0].Equals("--settings-preview", StringComparison.OrdinalIgnoreCase))
        {
            string outDir = args.Length > 1 ? args[1] : @"C:\Users\demo-user\.gemini\antigravity\brain\7e37bb3b-6154-4179-af7e-7b7afaddcb92";
            if (!System.IO.Directory.Exists(outDir)) System.IO.Directory.CreateDirectory(outDir);

            // A fresh WorkspaceManager is created just for the settings window. Each tab switch is
            // followed by 12 × 50 ms = 600 ms of pumping so the tab can finish drawing before it
            // is captured.
            var mgr = new WorkspaceManager();
            var win = new UI.SettingsCenterWindow(mgr);
            win.Show();

            // 切换到「通则」 (index 0) 并提取截屏
            win.SwitchTab(0);
            for (int i = 0; i < 12; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
            {
                win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
                bmp.Save(System.IO.Path.Combine(outDir, "settings_general_preview.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            
            // 切换到「桌面整理」 (index 1) 并提取截屏
            win.SwitchTab(1);
            for (int i = 0; i < 12; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
            {
                win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
                bmp.Save(System.IO.Path.Combine(outDir, "settings_desktop_tidy_preview.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            // 切换到「主题」 (index 2) 并提取截屏
            win.SwitchTab(2);
            for (int i = 0; i < 12; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
            {
                win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
                bmp.Save(System.IO.Path.Combine(outDir, "settings_appearance_preview.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            // 切换到「数据」 (index 3) 并提取截屏
            win.SwitchTab(3);
            for (int i = 0; i < 12; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
            {
                win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
                bmp.Save(System.IO.Path.Combine(outDir, "settings_backup_preview.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            // 切换到「软件信息」 (index 5)
            win.SwitchTab(5);
            for (int i = 0; i < 12; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
            {
                win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
                bmp.Save(System.IO.Path.Combine(outDir, "settings_about_us_preview.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            // 展开 "赞助支持" 页
            win.ToggleSponsor();
            for (int i = 0; i < 12; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
            {
                win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
                bmp.Save(System.IO.Path.Combine(outDir, "settings_about_us_expanded.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            // 切换到「其他工具」 (index 4)
            win.SwitchTab(4);
            for (int i = 0; i < 12; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            using (var bmp = new System.Drawing.Bitmap(win.Width, win.Height))
            {
                win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
                bmp.Save(System.IO.Path.Combine(outDir, "settings_tools_preview.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            // 捕获打开的 "快速功能" 窗体
            win.OpenQuickActionsWindow();
            for (int i = 0; i < 12; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            // The quick actions window is found among Application.OpenForms because its opener
            // returns nothing. If it is not open after the wait, that capture is skipped.
            var qa = Application.OpenForms.OfType<UI.QuickActionsWindow>().FirstOrDefault();
            if (qa != null)
            {
                using (var bmp = new System.Drawing.Bitmap(qa.Width, qa.Height))
                {
                    qa.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, qa.Width, qa.Height));
                    bmp.Save(System.IO.Path.Combine(outDir, "quick_actions_window_preview.png"), System.Drawing.Imaging.ImageFormat.Png);
                    qa.Close();
                }
            }

            win.Close();
            return;
        }

        if (args.Length > 0 && args[0].Equals("--inspect", StringComparison.OrdinalIgnoreCase))
        {
            // The file paths for this branch are fixed in the code and no arguments are read. The
            // output folder has to exist already, or WriteAllText throws outside the try.
            AttachConsole(-1);
            string dllPath = @"C:\Users\demo-user\AppData\Local\Programs\DesktopTool\DesktopTool.dll";
            string outFile = @"C:\Users\demo-user\.gemini\antigravity\brain\7e37bb3b-6154-4179-af7e-7b7afaddcb92\scratch\desktop_tool_inspection.txt";
            
            var sb = new System.Text.StringBuilder();
            try
            {
                // Each type of the loaded assembly is listed with its base type. Only members
                // declared on that type itself are listed, because of DeclaredOnly, and only when
                // their names contain one of the case-insensitive substrings: ten for methods,
                // four for fields. A load failure, including one thrown by GetTypes, is written
                // into the same report.
                var asm = System.Reflection.Assembly.LoadFrom(dllPath);
                var types = asm.GetTypes();
                foreach (var t in types)
                {
                    sb.AppendLine($"[TYPE] {t.FullName} (Base: {t.BaseType?.Name})");
                    var methods = t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly);
                    foreach (var m in methods)
                    {
                        if (m.Name.Contains("Drag", StringComparison.OrdinalIgnoreCase) || 
                            m.Name.Contains("Drop", StringComparison.OrdinalIgnoreCase) || 
                            m.Name.Contains("Menu", StringComparison.OrdinalIgnoreCase) ||
                            m.Name.Contains("Cut", StringComparison.OrdinalIgnoreCase) ||
                            m.Name.Contains("Move", StringComparison.OrdinalIgnoreCase) ||
                            m.Name.Contains("Icon", StringComparison.OrdinalIgnoreCase) ||
                            m.Name.Contains("Desktop", StringComparison.OrdinalIgnoreCase) ||
                            m.Name.Contains("Box", StringComparison.OrdinalIgnoreCase) ||
                            m.Name.Contains("Setting", StringComparison.OrdinalIgnoreCase) ||
                            m.Name.Contains("Right", StringComparison.OrdinalIgnoreCase))
                        {
                            sb.AppendLine($"    [M] {m.Name}({string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name))})");
                        }
                    }
                    var fields = t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly);
                    foreach (var f in fields)
                    {
                         if (f.Name.Contains("drag", StringComparison.OrdinalIgnoreCase) || 
                             f.Name.Contains("drop", StringComparison.OrdinalIgnoreCase) || 
                             f.Name.Contains("menu", StringComparison.OrdinalIgnoreCase) ||
                             f.Name.Contains("box", StringComparison.OrdinalIgnoreCase))
                         {
                             sb.AppendLine($"    [F] {f.FieldType.Name} {f.Name}");
                         }
                    }
                }
            }
            catch (Exception ex) { sb.AppendLine("Exception: " + ex.ToString()); }
            System.IO.File.WriteAllText(outFile, sb.ToString());
            Console.WriteLine("Inspection complete: " + outFile);
            return;
        }

        if (args.Length > 0 && args[0].Equals("--action", StringComparison.OrdinalIgnoreCase))
        {
            // The action name is lowercased before lookup, and a missing name becomes the empty
            // string. When a message host is found, the command is posted to it as WM_COMMAND and
            // this process exits. If not, startup goes on and the command runs locally near the
            // end of setup.
            actionCommand = ResolveActionCommand(args.Length > 1 ? args[1].ToLowerInvariant() : "");
            if (actionCommand != 0)
            {
                nint hwnd = Win32.FindMessageHost();
                if (hwnd != 0)
                {
                    Win32.PostMessage(hwnd, WM_COMMAND, (nint)actionCommand, 0);
                    return;
                }
            }
        }

        // The mutex is requested already owned. createdNew tells whether this call created it, and
        // the handle is kept in a static field so it lives as long as the process.
        _singleInstanceMutex = new System.Threading.Mutex(true, MUTEX_NAME, out bool createdNew);
        // Mono 的命名互斥体只在本进程内有效：已有实例的消息窗口存在时同样视为第二个实例。
        if (createdNew && Win32.FindMessageHost() != 0) createdNew = false;
        LogBoot($"Boot started: createdNew={createdNew}, exe={Environment.ProcessPath}, args={string.Join(" ", args)}");

        // A second instance only forwards its request as "verb|argument" through SendCopyData and
        // then exits. For example, "--open Docs" sends "open|Docs". sent is false when no host
        // window was found, and any other arguments are dropped without a message.
        if (!createdNew)
        {
            if (args.Length > 0 && args[0].Equals("--open", StringComparison.OrdinalIgnoreCase))
            {
                var tile = args.Length > 1 ? args[1] : "";
                nint hwnd = Win32.FindMessageHost();
                bool sent = hwnd != 0 && SendCopyData(hwnd, "open|" + tile);
                LogBoot($"Forward --open: host={hwnd}, sent={sent}");
            }
            else if (args.Length > 0 && args[0].Equals("--nest", StringComparison.OrdinalIgnoreCase))
            {
                nint hwnd = Win32.FindMessageHost();
                bool sent = hwnd != 0 && SendCopyData(hwnd, "nest|0|0");
                LogBoot($"Forward --nest: host={hwnd}, sent={sent}");
            }
            else if (args.Length > 0 && args[0].Equals("--files", StringComparison.OrdinalIgnoreCase))
            {
                nint hwnd = Win32.FindMessageHost();
                bool sent = hwnd != 0 && SendCopyData(hwnd, "files|");
                LogBoot($"Forward --files: host={hwnd}, sent={sent}");
            }
            LogBoot("Exiting due to createdNew=false");
            return;
        }

        try
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            // OLE is set up on this STA thread before any window is made, because OLE drag and
            // drop on the windows created later needs it.
            Win32.OleInitialize(IntPtr.Zero);

            LogBoot("InitMessageHost...");
            // The message host window comes first because _msgHwnd is the owner passed to every
            // RegisterHotKey call and to the clipboard listener below.
            InitMessageHost();
            LogBoot("ZenithFontManager...");
            ZenithFontManager.Initialize();
            LogBoot("HoverItemPublisher (Local\\Zenith.HoverItem)...");
            HoverItemPublisher.Initialize();

            LogBoot("WorkspaceManager...");
            // The manager's tiles are used straight away to sweep orphaned notes, together with
            // the flag for whether the last config came from file. A failure in that sweep is
            // ignored.
            _manager = new WorkspaceManager();
            // 清理上次会话残留的孤儿便签
            try { UI.Notes.NoteStore.SweepOrphans(_manager.Config.Tiles, ConfigurationService.LastLoadFromFile); } catch { }
            // 屏幕呼吸提示：从配置加载，失败时按默认运行。
            try { UI.ZenithScreenGlowAlert.LoadFromConfig(_manager.Config); } catch (Exception) { }

            // 进程退出时保存状态、关闭 OCR 并恢复资源管理器的图标隐藏方式。
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                // Each exit step has its own try, so a failed save doesn't stop the OCR shutdown
                // or the restore of Explorer's icon-hiding mode.
                try { _manager?.SaveState(); } catch (Exception) { }
                try { Screenshot.Services.OcrService.Shutdown(); } catch (Exception) { }
                try { DesktopIconManager.RestoreExplorerHidingMode(); } catch (Exception) { }
            };

            LogBoot("OcrService.WarmUp (background)...");
            // OCR 引擎在后台预热。
            Screenshot.Services.OcrService.EnsureWarmUpStarted();

            LogBoot("DesktopDoubleClickService...");
            // The desktop double-click toggle is on only when the config value is exactly true. A
            // null manager gives false.
            SetDesktopDoubleClickToggle(_manager?.Config.DesktopDoubleClickToggle == true);

            // 注册 Runner 快捷键 Alt+Space
            LogBoot("RegisterHotKey...");
            // The return value is ignored, so if Alt+Space already belongs to another program the
            // runner hotkey is missing and nothing is logged.
            Win32.RegisterHotKey(_msgHwnd, HOTKEY_RUNNER_ID, Win32.MOD_ALT | Win32.MOD_NOREPEAT, (uint)Keys.Space);

            // 截图快捷键候选链：依次尝试，第一个注册成功的组合写入标签。
            (uint mods, uint vk, string label)[] screenHotChain = new[] {
                (Win32.MOD_CONTROL | Win32.MOD_ALT, (uint)Keys.A, "Ctrl+Alt+A"),
                (Win32.MOD_CONTROL | Win32.MOD_SHIFT, (uint)Keys.A, "Ctrl+Shift+A"),
                (Win32.MOD_CONTROL | Win32.MOD_ALT, (uint)Keys.S, "Ctrl+Alt+S"),
                (Win32.MOD_CONTROL | Win32.MOD_SHIFT, (uint)Keys.F12, "Ctrl+Shift+F12"),
                (Win32.MOD_WIN | Win32.MOD_SHIFT, (uint)Keys.A, "Win+Shift+A"),
            };
            // Each candidate is tried first with MOD_NOREPEAT and then without it. The first
            // success sets the label and ends the loop. For example, if Ctrl+Alt+A is taken,
            // Ctrl+Shift+A is tried next. If every candidate fails, the flag stays false and the
            // label is left as it was.
            foreach ((uint mods, uint vk, string label) in screenHotChain)
            {
                _screenshotHotKeyRegistered = Win32.RegisterHotKey(_msgHwnd, HOTKEY_SCREENSHOT_ID, mods | Win32.MOD_NOREPEAT, vk);
                if (!_screenshotHotKeyRegistered) _screenshotHotKeyRegistered = Win32.RegisterHotKey(_msgHwnd, HOTKEY_SCREENSHOT_ID, mods, vk);
                if (_screenshotHotKeyRegistered)
                {
                    Screenshot.ScreenshotManager.SetHotKeyLabel(label);
                    break;
                }
            }
            LogBoot(_screenshotHotKeyRegistered
                ? "Screenshot hotkey registered: " + Screenshot.ScreenshotManager.HotKeyLabel
                : "Screenshot hotkey unavailable: all configured screenshot combinations are already registered.");

            // 截图翻译快捷键候选链，注册成功的组合写入标签。
            (uint mods, uint vk, string label)[] translateChain = new[] {
                (Win32.MOD_ALT, (uint)Keys.CapsLock, "Alt+CapsLock"),
                (Win32.MOD_CONTROL | Win32.MOD_ALT, (uint)Keys.F, "Ctrl+Alt+F"),
                (Win32.MOD_CONTROL | Win32.MOD_ALT, (uint)Keys.Q, "Ctrl+Alt+Q"),
                (Win32.MOD_WIN | Win32.MOD_ALT, (uint)Keys.F, "Win+Alt+F"),
            };
            // translateLabel starts empty and is always handed to SetTranslateHotKeyLabel, so when
            // every candidate is taken the label is set to the empty string. This chain registers
            // before the Nest chain, so if it lands on Ctrl+Alt+Q, the Nest fallback to that same
            // combination cannot be registered.
            string translateLabel = "";
            foreach ((uint mods, uint vk, string label) in translateChain)
            {
                _translateHotKeyRegistered = Win32.RegisterHotKey(_msgHwnd, HOTKEY_TRANSLATE_ID, mods | Win32.MOD_NOREPEAT, vk)
                    || Win32.RegisterHotKey(_msgHwnd, HOTKEY_TRANSLATE_ID, mods, vk);
                if (_translateHotKeyRegistered)
                {
                    translateLabel = label;
                    break;
                }
                Program.LogBoot($"Screenshot translate hotkey {label} is taken by another application, trying next.");
            }
            Screenshot.ScreenshotManager.SetTranslateHotKeyLabel(translateLabel);
            LogBoot(_translateHotKeyRegistered
                ? "Screenshot translate hotkey registered: " + translateLabel
                : "Screenshot translate hotkey unavailable: all candidates are taken.");

            // 动态壁纸延迟 2 秒初始化
            try
            {
                // A Windows Forms timer ticks through this thread's message queue, so wallpaper
                // setup starts at least 2 s after the pump below begins. The handler stops and
                // disposes its own timer on the first tick, so it runs only once.
                var wpTimer = new System.Windows.Forms.Timer { Interval = 2000 };
                wpTimer.Tick += (_, _) =>
                {
                    wpTimer.Stop();
                    wpTimer.Dispose();
                    try { LiveWallpaperService.Init(); }
                    catch (Exception ex) { LogBoot("LiveWallpaper init failed: " + ex.Message); }
                };
                wpTimer.Start();
            }
            catch { }

            LogBoot("ClipboardHistory...");
            try
            {
                // 统一剪贴板历史：监听 + 热键
                ClipboardHistoryService.Start(_msgHwnd);
                // 历史面板快捷键候选链：Ctrl+` → Ctrl+Alt+V
                (uint mods, uint vk, string label)[] clipboardChain = new[] {
                    (Win32.MOD_CONTROL, (uint)Keys.Oemtilde, "Ctrl+`"),
                    (Win32.MOD_CONTROL | Win32.MOD_ALT, (uint)Keys.V, "Ctrl+Alt+V"),
                };
                foreach ((uint mods, uint vk, string label) in clipboardChain)
                {
                    if (Win32.RegisterHotKey(_msgHwnd, HOTKEY_CLIPBOARD_ID, mods | Win32.MOD_NOREPEAT, vk))
                    {
                        UI.ClipboardHistoryWindow.HotkeyLabel = label;
                        LogBoot("Clipboard history hotkey registered: " + label);
                        break;
                    }
                }
            }
            catch (Exception ex) { LogBoot("ClipboardHistory failed: " + ex.Message); }

            // Nest 收容盒快捷键：Ctrl+Alt+E，被占用时退到 Ctrl+Alt+Q。
            try
            {
                (uint mods, uint vk, string label)[] nestChain = new[] {
                    (Win32.MOD_CONTROL | Win32.MOD_ALT, (uint)Keys.E, "Ctrl+Alt+E"),
                    (Win32.MOD_CONTROL | Win32.MOD_ALT, (uint)Keys.Q, "Ctrl+Alt+Q")
                };
                // Only the winning combination is logged; no label is stored anywhere. If both
                // fail, nothing is logged.
                foreach (var (mods, vk, label) in nestChain)
                {
                    if (Win32.RegisterHotKey(_msgHwnd, HOTKEY_NEST_ID, mods | Win32.MOD_NOREPEAT, vk))
                    {
                        LogBoot("Nest hotkey registered: " + label);
                        break;
                    }
                }
            }
            catch (Exception ex) { LogBoot("Nest hotkey failed: " + ex.Message); }

            // 健康用眼守护服务
            LogBoot("RestReminderService...");
            try { Services.RestReminderService.Start(); }
            catch (Exception ex) { LogBoot("RestReminderService failed: " + ex.Message); }

            LogBoot("PrireNorHotKeyManager...");
            Services.PrireNorHotKeyManager.Initialize(_msgHwnd);

            LogBoot("InitSystemTray...");
            InitSystemTray();

            // The peek dock is created after the tray icon and before the scheduler. It is kept in
            // a static field so it lasts for the whole session.
            _topPeekDock = new UI.TopPeekDock();

            LogBoot("PrireNorScheduler...");
            if (_manager != null) Services.PrireNorScheduler.Initialize(_manager);

            LogBoot("DesktopMascotManager...");
            // The mascot is started only when pet mode is off.
            if (!UI.GeniusPetManager.IsPetMode) Services.DesktopMascotManager.InitializeOnStartup();

            LogBoot("ExternalDragMonitor...");
            Services.ExternalDragMonitor.Start();

            LogBoot("FileManager.Prewarm...");
            // Startup arguments for the first instance are handled here, the same way a second
            // instance forwards them. Because they share the try with Prewarm, a prewarm failure
            // also skips them. An empty --open argument opens nothing, and --files opens with an
            // empty path.
            try {
                UI.Files.FileManager.Prewarm();
                UI.Nest.NestWindow.Prewarm();
                try { UI.Nest.NestEdgeTrigger.Refresh(); } catch (Exception ex) { LogBoot("NestEdgeTrigger failed: " + ex.Message); }

                // 处理启动时直接传入的参数
                if (args.Length > 0 && args[0].Equals("--open", StringComparison.OrdinalIgnoreCase))
                {
                    string tile = args.Length > 1 ? args[1] : "";
                    if (!string.IsNullOrEmpty(tile)) UI.Files.FileManager.Open(tile);
                }
                else if (args.Length > 0 && args[0].Equals("--nest", StringComparison.OrdinalIgnoreCase))
                {
                    UI.Nest.NestWindow.ToggleFromHotkey();
                }
                else if (args.Length > 0 && args[0].Equals("--files", StringComparison.OrdinalIgnoreCase))
                {
                    OpenFilesFromCommand("");
                }
            } catch (Exception ex) { LogBoot("FileManager.Prewarm failed: " + ex.Message); }

            LogBoot("DesktopInbox...");
            // 使用统计、自动清理配置与桌面整理收件箱
            try
            {
                // Usage tracking, janitor config and the desktop inbox all start only when a
                // manager exists, and they share one catch, so one failing stops the ones after
                // it.
                if (_manager != null)
                {
                    Services.UsageTracker.EnsureStarted(_manager);
                    Services.AutoJanitorEngine.LoadConfig();
                    Services.DesktopInboxService.Start(_manager);
                }
            }
            catch (Exception ex) { LogBoot("DesktopInbox failed: " + ex.Message); }

            // 归档提示定时器
            _archiveOfferTimer = new System.Windows.Forms.Timer { Interval = 8000 };
            _archiveOfferTimer.Tick += OnArchiveOfferTimerTick;
            _archiveOfferTimer.Start();

            // WinE 默认应用接管
            try
            {
                Services.Files.WinEOverride.Sync(ConfigurationService.CurrentConfig);
            }
            catch (Exception ex) { LogBoot("WinEOverride failed: " + ex.Message); }

            // 注册经典右键菜单扩展
            LogBoot("DesktopContextMenuService.Register...");
            Services.DesktopContextMenuService.RegisterOnStartup();

            LogBoot(Services.StartupManager.EnsureRegisteredPathIsCurrent());

            // 执行命令行 --action 传入的托盘命令
            if (actionCommand != 0)
            {
                // The --action command runs only after every service and the tray are ready, and
                // only in a first instance that found no host to post it to.
                HandleTrayCommand(actionCommand);
            }

            // 每 2 秒检查一次快照请求文件（snapshot.request）
            var snapTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            // The baseline is MinValue, or the write time of a request file already there at
            // startup. A file left over from before startup therefore starts as the baseline
            // instead of being newer than MinValue.
            lastSnapshotRequest = DateTime.MinValue;
            try
            {
                string snapReqPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace", "snapshot.request");
                if (File.Exists(snapReqPath))
                {
                    lastSnapshotRequest = File.GetLastWriteTimeUtc(snapReqPath);
                }
            }
            catch { }

            snapTimer.Tick += OnSnapshotTimerTick;
            snapTimer.Start();
            try
            {
                VelteRix.Prototype.Services.ExternalTodo.ExternalTodoHub.Init();
            }
            catch (System.Exception ex) { LogBoot("ext todo init fail " + ex.GetType().Name); }
            try
            {
                VelteRix.Prototype.Services.Agents.AgentWatch.Init();
            }
            catch (System.Exception ex) { LogBoot("agent watch init fail " + ex.GetType().Name); }

            LogBoot("Entering message pump...");
            while (true)
            {
                if (!Win32.GetMessage(out var msg, IntPtr.Zero, 0, 0)) break;
                // 键盘消息先交给待办按键路由，被处理的消息不再派发。
                if (UI.TodoKeyPump.TryPreProcess(ref msg)) continue;
                Win32.TranslateMessage(ref msg);
                Win32.DispatchMessage(ref msg);
            }
            LogBoot("Message pump exited.");
        }
        catch (Exception ex)
        {
            // The crash log beside the executable is overwritten, not appended, so it holds only
            // the latest fatal exception; the boot log gets it too.
            try { File.WriteAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "zenith_crash.log"), $"[{DateTime.Now}] Fatal crash: {ex}\n"); } catch { }
            LogBoot("Fatal crash: " + ex.ToString());
        }
        finally
        {
            // 退出时把收纳盒里隐藏的桌面图标放回桌面。
            try { Program.LogBoot("退出：放出收纳盒里的桌面图标 " + WorkspaceManager.UnhideBoxedDesktopItems(_manager?.Config.Tiles) + " 个"); } catch { }
            // The finally block runs after a normal pump exit and after a fatal crash alike. Boxed
            // icons are put back first, inside their own try, so a failure there cannot keep
            // Cleanup from running.
            Cleanup();
            LogBoot("Cleanup finished.");
        }
    }
}
