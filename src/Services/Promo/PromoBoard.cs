/*
 * Builds a demo image folder on disk, then renders a board view control into a bitmap in either a
 * normal or a drag state. Render and RenderDrag go through RenderTo, which runs RenderCore on the
 * UI thread and saves the result as PNG; the Bitmap methods return the bitmap instead. RenderCore
 * first fills the demo folder with EnsureDemoBoard, then hosts a BoardView and waits until
 * RenderCtx.Settle sees stable pixels. It then captures the view, falling back to a whole-control
 * snapshot when too much of the capture is unpainted. The view and host are disposed before
 * returning, and the caller owns the bitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.Services.Promo;

/// <summary>
/// files_board 宣传图：把演示画板渲染成 PNG（普通态和拖拽态）。
/// </summary>
internal static class PromoBoard
{
    // 演示画板的图：子文件夹、文件名、源图序号、宽高比、焦点、裁剪比例
    private static readonly Pic[] Pics = new[]
    {
        // 人物
        new Pic("人物", "女主-正面.jpg",    0, 0.75, 0.35, 0.40, 0.62),
        new Pic("人物", "女主-侧脸.jpg",    1, 0.75, 0.62, 0.35, 0.56),
        new Pic("人物", "男主-正面.jpg",    2, 0.80, 0.50, 0.45, 0.50),
        new Pic("人物", "反派-全身.jpg",    3, 0.56, 0.45, 0.50, 0.72),
        new Pic("人物", "女主-少年版.jpg",  4, 0.75, 0.30, 0.55, 0.46),
        new Pic("人物", "路人甲.jpg",       5, 1.00, 0.70, 0.40, 0.42),
        // 场景
        new Pic("场景", "茶馆-内景.jpg",    6, 1.50, 0.50, 0.50, 0.80),
        new Pic("场景", "茶馆-外景.jpg",    7, 1.78, 0.40, 0.55, 0.90),
        new Pic("场景", "古镇-清晨.jpg",    8, 1.78, 0.55, 0.45, 0.75),
        new Pic("场景", "码头-黄昏.jpg",    0, 1.50, 0.50, 0.70, 0.85),
        new Pic("场景", "山门-远景.jpg",    2, 2.00, 0.50, 0.35, 0.95),
        // 道具
        new Pic("道具", "油纸伞.jpg",       3, 1.00, 0.30, 0.30, 0.38),
        new Pic("道具", "玉佩.jpg",         4, 1.00, 0.65, 0.65, 0.34),
        new Pic("道具", "折扇.jpg",         5, 1.33, 0.50, 0.50, 0.40),
        new Pic("道具", "茶具.jpg",         6, 1.00, 0.20, 0.60, 0.36),
        // 顶层散落
        new Pic("",     "灵感-01.jpg",      1, 1.50, 0.50, 0.50, 0.70),
        new Pic("",     "封面草图.jpg",     7, 1.78, 0.50, 0.50, 1.00),
    };

    /// <summary>
    /// Src indexes the sorted demo sources modulo their count. Aspect is width over height. Fx and
    /// Fy place the crop centre as fractions of the source width and height. Zoom is the fraction
    /// of the source height (or width, after correction) that the crop spans.
    /// </summary>
    private sealed record Pic(string Dir, string Name, int Src, double Aspect, double Fx, double Fy, double Zoom);

    /// <summary>演示画板文件夹。</summary>
    public static string DemoBoardDir => Path.Combine(PromoDemo.Root, "demo_board");

    /// <summary>files_board.png：普通态。</summary>
    public static Task Render(string outPath) => RenderTo(outPath, false, "files_board");

    /// <summary>files_board_drag.png：拖拽态（调整列宽、悬停分隔条）。</summary>
    public static Task RenderDrag(string outPath) => RenderTo(outPath, true, "files_board_drag");

    /// <summary>
    /// The bitmap comes back from the UI thread and is saved and disposed here. The directory is
    /// created only when outPath has a directory part, because a bare file name gives an empty one.
    /// </summary>
    private static async Task RenderTo(string outPath, bool drag, string tag)
    {
        using var bmp = await PromoUiThread.Run(() => RenderCore(drag));
        var dir = Path.GetDirectoryName(outPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        bmp.Save(outPath, ImageFormat.Png);
        PromoDemo.Log($"ok {tag} -> {outPath} {bmp.Width}x{bmp.Height}");
    }

    /// <summary>取渲染后的位图，不落盘。</summary>
    public static Task<Bitmap> RenderBitmap() => PromoUiThread.Run(() => RenderCore(false));

    /// <summary>取拖拽态（drag=true）位图。</summary>
    public static Task<Bitmap> RenderDragBitmap() => PromoUiThread.Run(() => RenderCore(true));

    /// <summary>
    /// 生成演示画板：从演示图里按 Pics 的宽高比和焦点裁剪出各文件；
    /// 没有演示图时画渐变色块。已存在的文件不重建。
    /// </summary>
    public static void EnsureDemoBoard()
    {
        // A failure here is only logged. If no jpg files are then found, every image falls back to
        // a gradient.
        try { PromoDemo.EnsureDemoFiles(); } catch (Exception ex) { PromoDemo.Log("demo_files: " + ex.Message); }
        var src = DemoBoardDir;
        Directory.CreateDirectory(src);
        foreach (var s in new[] { "人物", "场景", "道具" }) Directory.CreateDirectory(Path.Combine(src, s));

        // 演示图按文件名排序，按 Src 循环取用
        var demoSources = new List<string>();
        // Case-insensitive ordering keeps each Src index pointing at the same file across runs.
        // Any error leaves the list empty, which selects the gradient path.
        try { demoSources = Directory.GetFiles(PromoDemo.DemoFiles, "*.jpg").OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList(); } catch { }

        // nth counts only files created in this run, because the continue below skips the
        // increment. It seeds the gradient colours and the timestamp offsets: the first new file
        // is dated 20 minutes back, the second 57, the third 94.
        int nth = 0;
        foreach (var p in Pics)
        {
            var dst = Path.Combine(src, p.Dir, p.Name);
            // Existing files keep their content and time and do not advance nth.
            if (File.Exists(dst)) continue;
            try
            {
                // Src wraps around the source list: with 5 sources, Src 8 picks index 3.
                if (demoSources.Count > 0)
                    MakeVariant(demoSources[p.Src % demoSources.Count], dst, p);
                else
                    // 回退：没有演示图时画色块，保证宣传图"不空"
                    MakeGradient(dst, p, nth);
                // 各文件的修改时间错开，散落在过去几个小时内
                File.SetLastWriteTime(dst, DateTime.Now.AddMinutes(-20 - 37 * nth));
            }
            catch (Exception ex) { PromoDemo.Log("demo_board " + p.Name + ": " + ex.Message); }
            nth++;
        }
    }

    /// <summary>
    /// The JPEG encoder is looked up so that quality 86 can be set. Without one, the image is saved
    /// with the default JPEG settings.
    /// </summary>
    private static void SaveJpeg(Bitmap bmp, string dst)
    {
        var codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(e => e.MimeType == "image/jpeg");
        if (codec == null) { bmp.Save(dst, ImageFormat.Jpeg); return; }
        using var ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 86L);
        bmp.Save(dst, codec, ep);
    }

    /// <summary>
    /// The long side is always 720. For example, aspect 1.78 gives 720x404 (720/1.78 ≈ 404.5,
    /// rounded to 404), and aspect 0.75 gives 540x720.
    /// </summary>
    private static (int w, int h) OutSize(double aspect) => aspect >= 1
        ? (720, (int)Math.Round(720 / aspect))
        : ((int)Math.Round(720 * aspect), 720);

    private static void MakeVariant(string src, string dst, Pic p)
    {
        using var im = Image.FromFile(src);
        // The crop height is Zoom times the image height, and the width follows from the aspect.
        // If that is too wide, the width is based on the image instead. For example, a 1000x800
        // image with Zoom 0.9 and aspect 1.78 gives sw 1281.6, which becomes sw 900 and sh ≈
        // 505.6.
        double sh = im.Height * p.Zoom, sw = sh * p.Aspect;
        if (sw > im.Width) { sw = im.Width * p.Zoom; sh = sw / p.Aspect; }   // 缩放不够则校正
        // The centre is clamped so the crop stays inside the image. For example, Fx 0.35 on width
        // 1000 with sw 900 gives 350, which is raised to 450.
        double cx = Math.Clamp(p.Fx * im.Width, sw / 2, im.Width - sw / 2);   // 裁剪框不出图像边界
        double cy = Math.Clamp(p.Fy * im.Height, sh / 2, im.Height - sh / 2);
        var src2 = new RectangleF((float)(cx - sw / 2), (float)(cy - sh / 2), (float)sw, (float)sh);
        var (W, H) = OutSize(p.Aspect);
        using var dstBmp = new Bitmap(W, H, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(dstBmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // The crop rectangle is scaled to fill the whole output size.
            g.DrawImage(im, new Rectangle(0, 0, W, H), src2.X, src2.Y, src2.Width, src2.Height, GraphicsUnit.Pixel);
        }
        SaveJpeg(dstBmp, dst);
    }

    /// <summary>（回退）渐变色块，颜色按 seed 错开。</summary>
    private static void MakeGradient(string dst, Pic p, int seed)
    {
        var (W, H) = OutSize(p.Aspect);
        using var bmp = new Bitmap(W, H, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // 颜色按 seed 错开，各图互不相同
            var c1 = Color.FromArgb(255, 90 + (seed * 23) % 120, 120 + (seed * 37) % 100, 200 - (seed * 19) % 90);
            var c2 = Color.FromArgb(255, 230 - (seed * 29) % 90, 190 - (seed * 17) % 80, 120 + (seed * 31) % 110);
            using var br = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, W, H), c1, c2, 45f);
            g.FillRectangle(br, 0, 0, W, H);
            // 装饰圆
            using var dot = new SolidBrush(Color.FromArgb(60, 255, 255, 255));
            // Both circles use W for width and height, so they stay round whatever the aspect.
            g.FillEllipse(dot, W * 0.15f, H * 0.20f, W * 0.45f, W * 0.45f);
            g.FillEllipse(dot, W * 0.50f, H * 0.45f, W * 0.30f, W * 0.30f);
        }
        SaveJpeg(bmp, dst);
    }

    // ── 画面稳定检测 ────────────────────────────────

    /// <summary>像素抽样签名：每 11 行、每 13 列取一点，用于判断画面是否已稳定。</summary>
    private static int Sig(Bitmap b)
    {
        // The hash covers a sparse grid starting at (3,3), so it is much cheaper than reading
        // every pixel. Overflow wraps because of unchecked.
        int h = 17;
        for (int y = 3; y < b.Height; y += 11)
            for (int x = 3; x < b.Width; x += 13)
                h = unchecked(h * 31 + b.GetPixel(x, y).ToArgb());
        return h;
    }

    /// <summary>整控件同步快照（仅用于轮询变化，不落盘）。</summary>
    private static Bitmap Quick(Control c)
    {
        // The white clear makes areas the control does not paint look the same between polls. The
        // caller disposes the bitmap.
        var bmp = new Bitmap(c.Width, c.Height, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp)) g.Clear(Color.White);
        c.Refresh();
        c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
        return bmp;
    }

    private sealed class RenderCtx
    {
        public BoardView? view;
        public bool drag;

        /// <summary>等缩略图和图标加载完、画面连续几轮不变再继续。</summary>
        public async Task Settle(int minRounds)
        {
            // Polls up to 120 rounds: the first 3 wait 400 ms and the rest 250 ms, about 30
            // seconds of delay in all. stable counts consecutive rounds that are not busy and
            // whose signature equals the previous one, and resets otherwise. If that never reaches
            // 4 after minRounds, the method returns silently after the loop.
            int stable = 0, last = 0;
            for (int i = 0; i < 120; i++)
            {
                await Task.Delay(i < 3 ? 400 : 250);
                // view must be assigned before Settle is called. Pending thumbnails, icons or
                // loading all count as busy, even if the pixels have not changed.
                bool busy = ThumbnailCacheService.HasPending || SystemIconExtractor.HasPending || view!.IsLoading;
                using var q = Quick(view!);
                int s = Sig(q);
                stable = !busy && s == last ? stable + 1 : 0;
                last = s;
                if (stable >= 4 && i >= minRounds)
                { PromoDemo.Log($"{(drag ? "files_board_drag" : "files_board")}: 加载完成 第 {i} 轮"); break; }
            }
        }
    }

    private static async Task<Bitmap> RenderCore(bool drag)
    {
        EnsureDemoBoard();
        double scale = 2;   // 2 倍缩放
        // 1100x680 at scale 2 gives a 2200x1360 host.
        int W = (int)Math.Round(1100 * scale), H = (int)Math.Round(680 * scale);
        PromoHost? host = null;
        RenderCtx? ctx = null;
        try
        {
            host = new PromoHost(new Size(W, H));
            host.BackColor = FinderTheme.Content;

            ctx = new RenderCtx { drag = drag };
            ctx.view = new BoardView { Dock = DockStyle.Fill };
            host.Controls.Add(ctx.view);
            host.Show();

            // 打开演示画板并选中第一张人物图
            var demoDir = Path.Combine(DemoBoardDir, "人物");
            var first = Path.Combine(demoDir, "女主-正面.jpg");
            // The board root is opened, with the first character image passed as the second
            // argument.
            ctx.view.SetFolder(DemoBoardDir, first);
            // At least 6 rounds must pass before a stable picture is accepted, so early frames
            // cannot end the wait.
            await ctx.Settle(6);

            if (ctx.drag)
            {
                // 拖拽态：调整列宽并悬停分隔条
                ctx.view.PromoSetWidths(new[] { 240, 320, 300, 0 });
                // After changing the widths and the hovered splitter, a shorter settle of at least
                // 3 rounds lets the repaint show.
                ctx.view.PromoHoverSplitter(1);
                await ctx.Settle(3);
            }

            // 稍等让最后的绘制完成
            await Task.Delay(300);

            var tree = PromoTree.Render(ctx.view, 1.0);
            // Probe returns the share of magenta (unpainted) and of pure black pixels. Both are
            // logged together with the view's status.
            var (mag, black) = PromoFrame.Probe(tree);
            PromoDemo.Log($"{(ctx.drag ? "files_board_drag" : "files_board")}: tree {tree.Width}x{tree.Height} 未画到(洋红)={mag:P2} 纯黑={black:P2} 状态={ctx.view.StatusText}");

            // 有未画到的洋红区域时，改用 DrawToBitmap 整控件截图
            if (mag > 0.004)
            {
                // Above 0.4% magenta, the tree capture is dropped and the whole control is drawn
                // instead, onto a background already filled with the content colour.
                tree.Dispose();
                tree = new Bitmap(ctx.view.Width, ctx.view.Height, PixelFormat.Format32bppPArgb);
                using (var g = Graphics.FromImage(tree)) g.Clear(FinderTheme.Content);
                ctx.view.DrawToBitmap(tree, new Rectangle(0, 0, ctx.view.Width, ctx.view.Height));
            }

            // 把背景压成不透明
            PromoFrame.Flatten(tree, FinderTheme.Content);
            // The returned bitmap is not disposed here; RenderTo disposes it through using.
            return tree;
        }
        finally
        {
            // Each dispose runs even when rendering failed. Exceptions from disposal are swallowed
            // so they cannot replace an earlier exception.
            try { ctx?.view?.Dispose(); } catch { }
            try { host?.Dispose(); } catch { }
        }
    }
}
