/*
 * Produces demo screenshots by name. One switches the skin to a light or dark variant and
 * dispatches the name to a capture routine, then crops the returned bitmap to its content, saves
 * it as PNG and restores the skin in every case. Each capture routine builds its window off screen
 * at -6000,-6000, waits until icons, thumbnails or page content settle, grabs a frame and disposes
 * its windows in a finally block. The settle loops compare Sig hashes of successive frames and
 * also check the ThumbnailCacheService and SystemIconExtractor pending flags. RenderForm tries up
 * to three render paths and keeps the frame with the fewest magenta and black pixels.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using VelteRix.Prototype;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;
using VelteRix.Prototype.UI.Nest;

namespace VelteRix.Prototype.Services.Promo;

/// <summary>
/// 官网演示截图：按名字渲染一张图，切好皮肤与深浅色，裁边后存成 PNG。
/// </summary>
internal static class PromoShots
{
    // 净图：整块画面都是一个颜色 = 上一张的窗口没了，下一张拿到的是桌面。
    // 浅背景主题里窗口是白的，颜色判定放过它（色差太小），所以改抽样去重：
    // 真内容至少有十几种颜色，净图只有一两种。
    public static bool IsBlank(Bitmap b)
    {
        // Collects distinct ARGB values from a roughly 17 by 17 sample grid that starts 3 pixels
        // in from the top-left corner.
        var set = new HashSet<int>();
        // The step is a seventeenth of the size, clamped to at least 1. For a 340-pixel-tall image
        // it is 20, so rows 3, 23, 43 and so on are sampled. An image 3 pixels or smaller on
        // either side yields no samples and counts as blank.
        for (int y = 3; y < b.Height; y += Math.Max(1, b.Height / 17))
            for (int x = 3; x < b.Width; x += Math.Max(1, b.Width / 17))
            {
                set.Add(b.GetPixel(x, y).ToArgb());
                // A seventh distinct colour ends the scan early and marks the image as real
                // content.
                if (set.Count > 6) return false;
            }
        // Six or fewer distinct colours across the whole grid counts as blank.
        return true;
    }

    // 按圆角裁窗口，外面透明。
    private static Bitmap RoundMask(Bitmap src, int radius)
    {
        // A new premultiplied ARGB bitmap starts fully transparent, so whatever the path does not
        // cover stays transparent.
        var dst = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(dst))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The rectangle is one pixel smaller than the bitmap so the anti-aliased right and
            // bottom edges stay inside it.
            using var path = UI.ZenithGlassRenderer.CreateRoundedPath(
                new Rectangle(0, 0, src.Width - 1, src.Height - 1), radius);
            using var tb = new TextureBrush(src);
            g.FillPath(tb, path);
        }
        return dst;
    }

    static async Task<Bitmap> NestShot(string n)
    {
        // Maps the name prefix to a capture mode: nest_boxes is 1, nest_todo is 2, nest_recent is
        // 3, and anything else (nest_fav, nest_fav_dark) is 0.
        var mode = n.StartsWith("nest_boxes", StringComparison.Ordinal) ? 1
                 : n.StartsWith("nest_todo", StringComparison.Ordinal) ? 2
                 : n.StartsWith("nest_recent", StringComparison.Ordinal) ? 3 : 0;

        // The nest state is saved before any demo data is injected. The finally block restores it
        // after the window is closed and the tiles are disposed.
        var saved = NestWindow.PromoSaveState();
        NestWindow? nest = null;
        Bitmap? view = null;
        var tiles = new List<TileWindow>();
        try
        {
            PromoData.EnsureDemoNav();
            if (mode == 1)
            {
                foreach (var cfg in new[]
                    { PromoData.TileConfigFor("box_tile_design"), PromoData.TileConfigFor("box_tile_docs"),
                      PromoData.PackagesBoxConfig() })
                {
                    // Each of the three box configs is marked as living in the nest. PromoCtor is
                    // set only around the constructor and is cleared in finally, so a constructor
                    // that throws cannot leave it set for later tiles.
                    cfg.InNest = true;
                    TileWindow.PromoCtor = true;
                    try
                    {
                        tiles.Add(new TileWindow(cfg, () => Array.Empty<Rectangle>(),
                            () => {}, () => {}, _ => {}, IntPtr.Zero));
                    }
                    finally { TileWindow.PromoCtor = false; }
                }
                // The nest capture in box mode reads these tiles through DemoBoxList. The finally
                // block sets it back to null.
                PromoData.DemoBoxList = tiles;
            }

            // Captures up to 8 frames. The nest window is created once, and the previous frame is
            // disposed before each recapture. The first wait is 700 ms and later waits are 450 ms.
            for (int i = 0; i < 8; i++)
            {
                using (PromoDemo.Scope())
                {
                    nest ??= NestWindow.PromoCreate();
                    view?.Dispose();
                    view = nest.PromoCapture(mode, 1);
                }
                await Task.Delay(i == 0 ? 700 : 450);
                // Leaving early is allowed only from the fourth pass on, once no system icons or
                // thumbnails are pending. At least four captures therefore always happen before
                // the final one.
                if (i >= 3 && !SystemIconExtractor.HasPending && !ThumbnailCacheService.HasPending) break;
            }
            using (PromoDemo.Scope())
            {
                view?.Dispose();
                // This final capture, made after the last wait, is the frame actually used.
                view = nest!.PromoCapture(mode, 1);
            }

            // The frame is clipped to a 42-pixel corner radius, and the unclipped frame is
            // disposed once the masked copy exists.
            int radius = (int)Math.Round(42.0);
            var sh = RoundMask(view!, radius);
            view!.Dispose();
            return sh;
        }
        finally
        {
            PromoData.DemoBoxList = null;
            try { using (PromoDemo.Scope()) nest?.PromoClose(); } catch { }
            foreach (var t in tiles) { try { t.Dispose(); } catch { } }
            NestWindow.PromoRestoreState(saved);
        }
    }

    /// <summary>
    /// 三条渲染路径（draw 普通绘制 / tree 窗口树 / pw 真窗口捕获）择优：
    /// 未画到（洋红）与纯黑的比例之和最小者胜出，已是干净图就不再试下一条。
    /// </summary>
    private static Bitmap RenderForm(Form w, string tag, Color fill)
    {
        // PromoDemo.Mode can force a single path. Null or any other value tries draw, tree and pw
        // in that order.
        var mode = PromoDemo.Mode ?? "";
        var modes = mode == "draw" ? new[] { "draw" }
                  : mode == "tree" ? new[] { "tree" }
                  : mode == "pw" ? new[] { "pw" }
                  : new[] { "draw", "tree", "pw" };
        Bitmap? best = null;
        // Each badness score is the sum of two fractions, so it is at most 2. The starting value
        // of 9 ensures the first successful frame is always kept.
        double bestBad = 9;
        foreach (var m in modes)
        {
            Bitmap shot;
            try
            {
                w.Refresh();
                // The form is refreshed and three short message-pump rounds are run before each
                // attempt so pending paints land first.
                for (int i = 0; i < 3; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                if (m == "draw")
                {
                    shot = new Bitmap(w.Width, w.Height, PixelFormat.Format32bppPArgb);
                    // DrawToBitmap leaves untouched pixels magenta, and Probe counts those as
                    // unpainted.
                    using (var g = Graphics.FromImage(shot)) g.Clear(Color.FromArgb(255, 255, 0, 255)); // 洋红 = 未画到
                    w.DrawToBitmap(shot, new Rectangle(0, 0, w.Width, w.Height));
                }
                else shot = m == "tree" ? PromoTree.Render(w, 1.0)
                          : Program.CaptureWindowReal(w, null);
            }
            catch (Exception ex) { PromoDemo.Log($"render {tag} mode={m} fail: {ex.Message}"); continue; }
            var pr = PromoFrame.Probe(shot);
            var unpainted = pr.Item1; var black = pr.Item2;
            PromoDemo.Log($"render {tag} mode={m} {shot.Width}x{shot.Height} 未画到(洋红)={unpainted:P2} 纯黑={black:P2}");
            var bad = unpainted + black; // 两种病态的合成指标
            // Only a strictly lower score replaces the best frame, so on a tie the earlier path
            // wins. Every losing frame is disposed.
            if (bad < bestBad) { best?.Dispose(); best = shot; bestBad = bad; }
            else shot.Dispose();
            // For example, draw scores 0.10 unpainted and 0 black and is kept. Tree then scores
            // 0.002 and 0.01, for a total of 0.012, replaces it and is clean, so pw is never
            // tried.
            if (unpainted < 0.004 && black < 0.06) break; // 已是干净图
        }
        if (best is null) throw new InvalidOperationException("render failed: " + tag);
        // Flattening uses the caller's fill colour. For file windows that colour is white.
        PromoFrame.Flatten(best, fill);
        return best;
    }

    // 抽样像素签名：用来判断画面是否已经稳定。
    private static int Sig(Bitmap b)
    {
        unchecked
        {
            // The hash starts at 17 and takes each sampled ARGB times 31. The unchecked block lets
            // it wrap on overflow instead of throwing. The grid steps are 13 pixels across and 11
            // down, so any change at a sampled pixel changes the result.
            int h = 17;
            for (int y = 3; y < b.Height; y += 11)
                for (int x = 3; x < b.Width; x += 13)
                    h = h * 31 + b.GetPixel(x, y).ToArgb();
            return h;
        }
    }

    /// <summary>
    /// One routes any name in these arrays to NestShot, FilesShot or TileWindow.PromoRenderAsync
    /// respectively.
    /// </summary>
    public static readonly string[] NestShots = { "nest_fav", "nest_boxes", "nest_todo", "nest_recent", "nest_fav_dark" };
    public static readonly string[] FilesShots = { "files_gallery", "files_list", "files_preview", "files_column", "files_column_text" };
    public static readonly string[] Tiles = { "box_tile_design", "box_tile_docs", "home_panel" };

    // 文件管理：UI 在专用的 UI 线程上跑。
    private static Task<Bitmap> FilesShot(string n) => PromoUiThread.Run(() => FilesShotCore(n));
    /// <summary>
    /// Runs on the dedicated UI thread through FilesShot. Every await here resumes on that thread,
    /// and the file manager window is hidden and disposed on exit.
    /// </summary>
    static async Task<Bitmap> FilesShotCore(string n)
    {
        PromoData.EnsureDemoNav();
        PromoDemo.EnsureDemoFiles();
        double zoom = 2.0;
        VelteRix.Prototype.UI.Files.FileManagerWindow? fm = null;
        try
        {
            VelteRix.Prototype.UI.Files.FileManagerWindow.PromoCtor = true;
            // PromoCtor is raised only while the window is constructed and is always lowered
            // afterwards, even if construction throws.
            try { fm = new VelteRix.Prototype.UI.Files.FileManagerWindow(true); }
            finally { VelteRix.Prototype.UI.Files.FileManagerWindow.PromoCtor = false; }
            // 分栏必须给足宽度，分栏类增大窗口。
            bool colMode = (n == "files_column" || n == "files_column_text");
            // At zoom 2 the column views use 3000 x 1520 and the others use 2360 x 1440, placed
            // far off screen.
            fm.ShowTestNoActivate(new Point(-6000, -6000),
                colMode ? new Size((int)Math.Round(1500 * zoom), (int)Math.Round(760 * zoom))
                        : new Size((int)Math.Round(1180 * zoom), (int)Math.Round(720 * zoom)));
            var lv = fm.ListView;
            // Waits up to 80 x 100 ms, or 8 s, for at least 14 items to be listed. After that it
            // goes on with whatever is there.
            for (int i = 0; i < 80 && lv.AllItems.Count < 14; i++) await Task.Delay(100);
            PromoDemo.Log($"files {n}: items={lv.AllItems.Count} window={fm.Width}x{fm.Height} dpi={MonoDpi.Of(fm)}");
            if (n.StartsWith("files_tabs", StringComparison.Ordinal))
                await VelteRix.Prototype.UI.Files.FileTabsPromo.Setup(fm, n);
            string picPath = System.IO.Path.Combine(PromoDemo.DemoFiles, "海边日落.jpg");
            // 分栏：逐级下钻后再截
            if (colMode)
            {
                // EnsureDemo supplies the image folder, document folder and default leaf. The text
                // variant replaces the leaf with TextPick.
                var (cImg, cDoc, cLeaf) = PromoColumns.EnsureDemo();
                string leaf = n == "files_column_text" ? PromoColumns.TextPick : cLeaf;
                fm.TestShowColumns(cImg, cDoc, leaf);
                // Waits at most 10 s for the column view to report ready. Without it the readiness
                // check below keeps resetting the stability counter.
                for (int i = 0; i < 100 && !(fm.ColumnViewForTest?.TestReady ?? false); i++) await Task.Delay(100);
                PromoDemo.Log($"files {n}: 分栏 {fm.ColumnViewForTest?.ColumnCount} 栏 就绪={fm.ColumnViewForTest?.TestReady} 预览={fm.ColumnViewForTest?.PreviewModeText}");
                if (n == "files_column_text")
                {
                    await Task.Delay(1500); // 文本块异步加载
                }
            }
            else
            {
                // The list and tab variants use details view with one spreadsheet selected. The
                // others use justified large icons with 160-pixel thumbnails, and the preview
                // variant selects the picture.
                if (n == "files_list" || n.StartsWith("files_tabs", StringComparison.Ordinal))
                { lv.SetViewMode(View.Details); lv.SelectItemByPath(System.IO.Path.Combine(PromoDemo.DemoFiles, "Q4 预算.xlsx")); }
                else
                {
                    lv.SetViewMode(View.LargeIcon);
                    lv.SetThumbSize(160);
                    lv.SetJustified(true);
                    if (n == "files_preview") lv.SelectItemByPath(picPath);
                }
            }
            // 等系统图标与缩略图装稳：连续几轮画面一致才算定
            int same = 0, lastSig = 0;
            // Each round renders a quick white-background frame and hashes it. The first three
            // waits are 400 ms and later ones 250 ms, for at most 90 rounds.
            for (int i = 0; i < 90; i++)
            {
                await Task.Delay(i < 3 ? 400 : 250);
                using var fr = PromoShots.RenderQuick(fm);
                int s = Sig(fr);
                // 分栏态还要等"子栏走完已知路径"的链条跑完（就绪），别被空白帧骗过门
                bool pending = ThumbnailCacheService.HasPending || SystemIconExtractor.HasPending
                               || (colMode && !(fm.ColumnViewForTest?.TestReady ?? false));
                // The counter grows only when nothing is pending and the hash equals the previous
                // round's. Any change or pending work resets it to 0.
                same = (!pending && s == lastSig) ? same + 1 : 0;
                lastSig = s;
                // If frames already match from round 2, the counter reaches 4 at round 6 and the
                // loop stops. Both conditions apply, so at least seven rounds always run.
                if (same >= 4 && i >= 6) { PromoDemo.Log($"files {n}: 加载完成 第 {i} 轮"); break; }
            }
            // The full window frame is taken only after settling. The web and preview overlays
            // below are painted onto this bitmap.
            Bitmap? winShot = PromoShots.RenderForm(fm, n, Color.White);
            // 分栏预览（含文本块）必须先在 fm 上抓取：fm 在出口处隐藏并释放
            if (n == "files_column_text")
            {
                try
                {
                    var cv = fm.ColumnViewForTest;
                    var webRect = cv?.WebScreenRect;
                    // The web preview area is grabbed separately and painted over the same screen
                    // rectangle, converted to window client coordinates. Any failure is logged and
                    // the plain frame is kept.
                    Bitmap? webShot = cv != null ? await cv.CaptureWebAsync() : null;
                    using (webShot)
                    {
                        PromoDemo.Log($"files {n}: 网页区域={webRect} 抓图={(webShot != null ? $"{webShot.Width}x{webShot.Height}" : "无")}");
                        if (webShot != null && webRect.HasValue)
                        {
                            var wr = webRect.Value;
                            var pv = fm.PointToClient(wr.Location);
                            using (var gs = Graphics.FromImage(winShot!))
                            {
                                gs.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                gs.DrawImage(webShot, new Rectangle(pv.X, pv.Y, wr.Width, wr.Height));
                            }
                        }
                    }
                }
                catch (Exception ex) { PromoDemo.Log("files_column_text 网页抓图失败: " + ex.Message); }
            }
            // 预览态：图片页打开 + 缩略条定位
            if (n == "files_preview")
            {
                try
                {
                    // Only non-directory .jpg items, matched case-insensitively, go to the preview
                    // strip in list order.
                    var imgs = new List<string>();
                    foreach (var it in lv.AllItems)
                        if (!it.IsDirectory && it.FullPath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)) imgs.Add(it.FullPath);
                    await ComposePreview(winShot!, imgs, picPath);
                }
                catch (Exception ex) { PromoDemo.Log("preview compose fail: " + ex); }
            }
            // At zoom 2 the window frame gets a 16-pixel corner radius and 80 pixels of padding.
            // The source frame is disposed once the framed copy exists.
            int r = (int)Math.Round(8 * zoom);
            using (winShot)
                return PromoFrame.Window(winShot!, r, (int)Math.Round(40 * zoom));
        }
        finally
        {
            // Hide and Dispose are guarded separately so a failure in one still runs the other,
            // and neither hides the method's result.
            try { fm?.Hide(); } catch { }
            try { fm?.Dispose(); } catch { }
        }
    }

    // 快速一帧（白底普通绘制），只用来做签名比对。
    private static Bitmap RenderQuick(Form w)
    {
        var bmp = new Bitmap(w.Width, w.Height, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp)) g.Clear(Color.White);
        w.Refresh();
        w.DrawToBitmap(bmp, new Rectangle(0, 0, w.Width, w.Height));
        return bmp;
    }

    /// <summary>
    /// 预览窗一帧：居中的圆角图片页带阴影，等缩略条画稳后合成进窗口帧。
    /// </summary>
    static async Task ComposePreview(Bitmap win, List<string> imgs, string img)
    {
        // An image not found in the list gives -1, which is clamped to 0 so the overlay opens on
        // the first image.
        int draw = System.Math.Max(0, imgs.FindIndex(p => string.Equals(p, img, StringComparison.OrdinalIgnoreCase)));
        // 宿主按图片原像素比例取盒
        double ar = 16.0 / 9.0; // 读不出图片时的默认比例
        try { using var im = System.Drawing.Image.FromFile(img); ar = (double)im.Width / im.Height; } catch { }
        double maxW = win.Width * 0.76, maxH = win.Height * 0.80;
        // The box fits within 76% of the window width and 80% of its height. For a 2360 x 1440
        // window and a 1.5 ratio, 1793.6 / 1.5 is 1195.7, which exceeds 1152, so the box becomes
        // 1728 x 1152.
        double fitW = maxW / ar <= maxH ? maxW : maxH * ar;
        int pvW = (int)fitW, pvH = (int)(pvW / ar);
        PromoHost? host = null;
        Bitmap? preview = null;
        try
        {
            host = new PromoHost(new Size(pvW, pvH));
            var ov = new VelteRix.Prototype.UI.Files.Preview.PreviewOverlay { Dock = DockStyle.Fill };
            host.Controls.Add(ov);
            host.Show();
            ov.Load(imgs, draw);
            // Waits up to 8 s for the current image's first frame, then 500 ms more for neighbour
            // thumbnails before showing the strip.
            for (int i = 0; i < 80 && !ov.HasContent; i++) await Task.Delay(100); // 当前图像首帧
            await Task.Delay(500);                     // 邻图缩略再落一会
            ov.DebugShowStrip();                       // 显示缩略条
            // 签名探针：邻图或当前图晚到会改变抽样，下面的门会等它。
            int same = 0, lastSig = 0;
            // Settles like the window loop, with 200 ms rounds. It needs six matching hashes with
            // no pending thumbnails and at least 13 rounds before it stops, and it stops after 80
            // rounds regardless.
            for (int i = 0; i < 80; i++)
            {
                await Task.Delay(200);
                using var probe = new Bitmap(pvW, pvH, PixelFormat.Format32bppPArgb);
                ov.DrawToBitmap(probe, new Rectangle(0, 0, pvW, pvH));
                int s = PromoShots.Sig(probe);
                same = (!ThumbnailCacheService.HasPending && s == lastSig) ? same + 1 : 0;
                lastSig = s;
                if (i >= 12 && same >= 6) break;
            }
            await Task.Delay(300);
            PromoDemo.Log($"preview overlay: hasContent={ov.HasContent} state={ov.StateText} box={pvW}x{pvH}");
            // 抓取控件本体（PreviewOverlay 自己的绘制），不走宿主整帧捕获。
            preview = new Bitmap(pvW, pvH, PixelFormat.Format32bppPArgb);
            using (var gp = Graphics.FromImage(preview)) gp.Clear(Color.FromArgb(18, 18, 20));
            ov.DrawToBitmap(preview, new Rectangle(0, 0, pvW, pvH));
            PromoFrame.Flatten(preview, Color.FromArgb(18, 18, 20));
            // If the overlay never got content, the source image is stretched over the whole box
            // so the composite is not an empty dark card.
            if (!ov.HasContent)   // 内容兜底：直接把原图画进去
            {
                using (var pim = Image.FromFile(img))
                using (var gp = Graphics.FromImage(preview))
                {
                    gp.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    gp.DrawImage(pim, 0, 0, pvW, pvH);
                }
            }
            // The card is centred horizontally and placed 20 pixels below vertical centre.
            int gx = (win.Width - pvW) / 2, gy = (win.Height - pvH) / 2 + 20;
            using var gg = Graphics.FromImage(win);
            gg.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int rr = (int)Math.Round(24.0);
            // Two shadows are drawn first, offset downward by the radius (24) and by a third of it
            // (8), so the card covers their upper parts.
            PromoFrame.Shadow(gg, new Rectangle(gx, gy + rr, pvW, pvH), rr, 12, 120, 120);
            PromoFrame.Shadow(gg, new Rectangle(gx, gy + rr / 3, pvW, pvH), rr, 5, 48, 90);
            using var path = PromoFrame.Rounded(new RectangleF(gx, gy, pvW, pvH), rr);
            using var tb = new TextureBrush(preview);
            // The brush is shifted to the card's corner so the preview's origin lines up with the
            // path. Without the shift the texture would tile from the window's origin.
            tb.TranslateTransform(gx, gy);
            gg.FillPath(tb, path);
        }
        finally
        {
            preview?.Dispose();
            try { host?.Dispose(); } catch { }
        }
    }

    // ===== 设置 —— 全局快捷键 =====
    /// <summary>
    /// 全局快捷键设置页的一帧：设置中心的快捷键工作区放进快捷面板窗口，离屏显示后按窗口树渲染。
    /// </summary>
    static async Task<Bitmap> HotkeysShot() => await PromoUiThread.Run(async () =>
    {
        // Throws before creating any window if no workspace manager exists.
        var mgr = WorkspaceManager.Current ?? throw new InvalidOperationException("no WorkspaceManager");
        PromoData.EnsureDemoNav();
        SettingsCenterWindow? settings = null;
        QuickActionsWindow? peek = null;
        try
        {
            settings = new SettingsCenterWindow(mgr);
            settings.PromoNoActivate = true;
            // The settings window is never shown. It only supplies the hotkey workspace builder to
            // the quick actions window, which is the one displayed and rendered.
            peek = new QuickActionsWindow(settings.BuildQuickKeyWorkspace, () => {}, () => {}, null);
            peek.PromoNoActivate = true;
            peek.ShowInTaskbar = false;
            peek.StartPosition = FormStartPosition.Manual;
            peek.Location = new Point(-6000, -6000);
            peek.Show();
            // The workspace is refreshed a second time after a 1.5 s wait, and the render follows
            // a further 600 ms.
            peek.RefreshWorkspace();
            await Task.Delay(1500);
            peek.RefreshWorkspace();
            await Task.Delay(600);
            PromoDemo.Log($"hotkeys window {peek.Width}x{peek.Height}");
            using var tree = PromoTree.Render(peek, 2.0);
            return PromoFrame.Window(tree, (int)Math.Round(18.0), (int)Math.Round(80.0));
        }
        finally
        {
            // The quick actions window is disposed before the settings window that supplied its
            // workspace.
            try { peek?.Dispose(); } catch { }
            try { settings?.Dispose(); } catch { }
        }
    });

    // ===== 设置 —— 设置中心第 11 页 =====
    static async Task<Bitmap> IslandSettingsShot() => await PromoUiThread.Run(async () =>
    {
        var mgr = WorkspaceManager.Current ?? throw new InvalidOperationException("no WorkspaceManager");
        SettingsCenterWindow? settings = null;
        try
        {
            settings = new SettingsCenterWindow(mgr);
            settings.PromoNoActivate = true;
            settings.ShowInTaskbar = false;
            settings.StartPosition = FormStartPosition.Manual;
            settings.Location = new Point(-6000, -6000);
            settings.Size = new Size(920, 900);
            // Tab 11 is selected both before showing and again after a 1.5 s wait.
            // Invalidate(true) then repaints all children before the tree render at scale 2.
            settings.SwitchTab(11);
            settings.Show();
            await Task.Delay(1500);
            settings.SwitchTab(11);
            settings.Invalidate(true);
            await Task.Delay(700);
            PromoDemo.Log($"island settings window {settings.Width}x{settings.Height}");
            using var tree = PromoTree.Render(settings, 2.0);
            return PromoFrame.Window(tree, (int)Math.Round(20.0), (int)Math.Round(80.0));
        }
        finally
        {
            try { settings?.Dispose(); } catch { }
        }
    });

    // ===== 待办详情 =====
    /// <summary>
    /// 待办详情视口的一帧：笔记网页视图离屏加载演示条目，按页面报出的高度收口后抓图。
    /// </summary>
    static async Task<Bitmap> TodoDetailShot()
    {
        PromoData.EnsureDemoNotes();
        var it = PromoData.BuildItems().Find(i => i.Id == "promo_steps") ?? throw new InvalidOperationException("no demo item");
        double zoom = 2.0;
        PromoHost? host = null;
        VelteRix.Prototype.UI.Notes.NoteBridge? bridge = null;
        try
        {
            // 宿主先给足高度，页面报出高度后再收口。
            host = new PromoHost(new Size((int)Math.Round(560 * zoom), (int)Math.Round(1600 * zoom)));
            host.BackColor = Color.FromArgb(247, 247, 249); // 页面背景色
            var wv = new VelteRix.Prototype.UI.Notes.NoteWebView { PromoMode = true };
            host.Controls.Add(wv);
            // The bridge's size callback records the reported page height and when it last
            // changed.
            int pageH = -1; long lastChange = Environment.TickCount64;
            bridge = new VelteRix.Prototype.UI.Notes.NoteBridge(host, wv, it, false, false)
            {
                SizeChanged = h => { if (h != pageH) { pageH = h; lastChange = Environment.TickCount64; } },
            };
            host.Show();
            await wv.NavigateAsync("viewer.html");
            wv.SetZoom(zoom);
            bridge.SendLoad(false);
            // Waits in 100 ms steps, at most 10 s, until a height has been reported and has held
            // for 900 ms.
            for (int i = 0; i < 100 && (pageH < 0 || Environment.TickCount64 - lastChange < 900); i++) await Task.Delay(100);
            PromoDemo.Log($"todo_detail: page height={pageH} css px, zoom={wv.ZoomFactor}");
            // The host is shrunk to the page height, capped at 1500, times the zoom. For example,
            // 820 gives 1640 pixels, while 2000 is capped at 3000.
            if (pageH > 0) host.Height = (int)Math.Round(Math.Min(pageH, 1500) * zoom);
            await Task.Delay(1200); // 等页面稳定
            // A null capture throws. The bitmap is disposed after the framed copy, with a 52-pixel
            // radius and 80-pixel padding, is built.
            var bmp = await wv.CaptureBitmapAsync() ?? throw new InvalidOperationException("capture failed");
            PromoDemo.Log($"todo_detail: CapturePreviewAsync {bmp.Width}x{bmp.Height}");
            using (bmp) // 裁完明示释放
            return PromoFrame.Window(bmp, (int)Math.Round(26 * zoom), (int)Math.Round(40 * zoom));
        }
        finally
        {
            // The bridge is detached before the host holding the web view is disposed. Both steps
            // are guarded.
            try { bridge?.Detach(); } catch { }
            try { host?.Dispose(); } catch { }
        }
    }

    // ===== 待办中心 =====
    static Bitmap TodoCenterShot(bool dark, string mode)
    {
        // Refuses to run while a to-do center window is already open, so that window is never
        // closed or altered.
        if (TodoCenterWindow.Current != null)
            throw new InvalidOperationException("负责人的待办中心开着，跳过");
        using var scope = PromoDemo.Scope();
        // NextDark is set before OpenAt so the new window picks up the requested theme. The demo
        // scope stays open for the whole method.
        TodoCenterWindow.NextDark = dark;
        var win = TodoCenterWindow.OpenAt(new Rectangle(0, 0, 340, 250), activate: true, inGate: false);
        win.DebugMade = true;
        win.DebugNoAutoClose(true);
        try
        {
            // Only "events" selects the events view. Any other mode shows today.
            win.DebugSetSmart(mode == "events" ? "events" : "today", "");
            return win.DebugBitmap();
        }
        finally { try { win.Close(); } catch { } }
    }

    static Bitmap TodoWidgetShot()
    {
        var mgr = VelteRix.Prototype.UI.GeniusWidgetManager.Instance ?? throw new InvalidOperationException("no widget manager");
        Bitmap? last = null;
        using var scope = PromoDemo.Scope();
        var w = new VelteRix.Prototype.UI.GeniusDesktopWidget(VelteRix.Prototype.UI.GeniusWidgetKind.Todo, mgr);
        try
        {
            w.PromoMode = true;
            w.DebugOffscreenInstance = true;
            w.DebugWorkHDip = 2000;
            w.StartPosition = FormStartPosition.Manual;
            w.Location = new Point(-6000, -6000);
            // Each delivered frame is copied, and the previous copy is disposed, so last holds
            // only the newest frame.
            w.PromoCapture = b => { last?.Dispose(); last = new Bitmap(b); };
            // Reading Handle forces the window handle to exist before RenderWidget runs, without
            // showing the window.
            var force = w.Handle;
            w.RenderWidget();
        }
        finally // 不把未释放的窗口留给下一张
        {
            w.PromoCapture = null;
            try { w.Close(); w.Dispose(); } catch { }
        }
        // The copy outlives the closed widget. Without any delivered frame the method throws.
        return last ?? throw new InvalidOperationException("widget produced no frame");
    }

    /// <summary>按名字渲染一张图，裁到内容边缘后存成 PNG；结束时恢复原皮肤。</summary>
    public static async Task One(string n, string outPath)
    {
        // The _dark suffix picks breathe_dark over breathe and forces the file theme dark. The
        // current accent is kept either way.
        bool dark = n.EndsWith("_dark", StringComparison.Ordinal);
        string startKey = GeniusSkins.Current.Key;
        string startAccent = GeniusSkins.AccentHex;
        GeniusSkins.Set(dark ? "breathe_dark" : "breathe", startAccent);
        VelteRix.Prototype.UI.Files.FinderTheme.DebugForceDark(dark);
        try
        {
            Bitmap? bmp = null;
            int pad = (int)Math.Round(40.0);
            // Branch order matters. Any files_tabs name is caught by its prefix before the
            // FilesShots list is checked. An unknown name throws ArgumentException, which still
            // restores the skin.
            if (Array.IndexOf(Tiles, n) >= 0)
                bmp = await TileWindow.PromoRenderAsync(n);
            else if (n == "todo_center" || n == "todo_center_dark")
                bmp = TodoCenterShot(dark, "today");
            else if (n == "countdown_cards")
                bmp = TodoCenterShot(false, "events");
            else if (n == "todo_widget")
                bmp = TodoWidgetShot();
            else if (Array.IndexOf(NestShots, n) >= 0)
                bmp = await NestShot(n);
            else if (n.StartsWith("files_tabs", StringComparison.Ordinal))
                bmp = await FilesShot(n);
            else if (Array.IndexOf(FilesShots, n) >= 0)
                bmp = await FilesShot(n);
            else if (n == "settings_hotkeys")
                bmp = await HotkeysShot();
            else if (n == "settings_island")
                bmp = await IslandSettingsShot();
            else if (n == "todo_detail")
                bmp = await TodoDetailShot();
            else if (n.StartsWith("files_toolbar", StringComparison.Ordinal))
                bmp = await VelteRix.Prototype.UI.Files.FinderToolbar.PromoRender(n);
            else if (n.StartsWith("files_home", StringComparison.Ordinal))
                bmp = await VelteRix.Prototype.UI.Files.HomeView.PromoRender(n);
            else if (n.StartsWith("files_sidebar", StringComparison.Ordinal))
                bmp = await VelteRix.Prototype.UI.Files.SideBar.PromoRender(n);
            else if (n == "files_board_multisel" || n == "files_board_multisel_dark")
                bmp = await VelteRix.Prototype.UI.Files.BoardView.PromoMultiSel();
            else if (n == "files_board_drag")
                bmp = await PromoBoard.RenderDragBitmap();
            else if (n == "files_board")
                bmp = await PromoBoard.RenderBitmap();
            else if (n == "peek_bar")
                bmp = TopPeekDock.PromoBarShot(false);
            else if (n == "peek_bar_overflow")
                bmp = TopPeekDock.PromoBarShot(true);
            else if (n == "peek_folder")
                bmp = await VelteRix.Prototype.UI.Peek.FolderPeekWindow.PromoRender(PromoDemo.DemoFiles, 2.0);
            else if (n == "peek_bar_files")
                bmp = TopPeekDock.PromoBarFilesShot();
            else if (n == "peek_file_image")
                bmp = await VelteRix.Prototype.UI.Peek.FilePeekWindow.PromoRender(System.IO.Path.Combine(PromoDemo.DemoFiles, "海边日落.jpg"), 2.0);
            else if (n == "peek_file_text")
                bmp = await VelteRix.Prototype.UI.Peek.FilePeekWindow.PromoRender(System.IO.Path.Combine(PromoDemo.DemoFiles, "演示说明.txt"), 2.0);
            else if (n == "peek_file_csv")
                bmp = await VelteRix.Prototype.UI.Peek.FilePeekWindow.PromoRender(System.IO.Path.Combine(PromoDemo.DemoFiles, "本周销量.csv"), 2.0);
            else
                throw new ArgumentException("这张图还没有演示数据实现: " + n);

            // The source and the cropped copy are both disposed after saving. Cropping keeps 40
            // pixels of padding around the content.
            if (bmp is null) throw new InvalidOperationException("no bitmap");
            using (bmp)
            using (var cropped = PromoDemo.CropToContent(bmp, pad))
            {
                cropped.Save(outPath, ImageFormat.Png);
                PromoDemo.Log($"ok {n} -> {outPath} {cropped.Width}x{cropped.Height}");
            }
        }
        finally
        {
            // Runs on success and on failure: the starting skin and accent come back, and the
            // forced file theme is cleared by passing null.
            GeniusSkins.Set(startKey, startAccent);
            VelteRix.Prototype.UI.Files.FinderTheme.DebugForceDark(null);
        }
    }
}
