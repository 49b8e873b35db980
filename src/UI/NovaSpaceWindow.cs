using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using VelteRix.Prototype.Assets;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 空间管家：一眼看清系统盘的空间去哪了（体检报告 <see cref="NovaReport"/>），
/// 勾选缓存一键清理、把大文件夹搬到别的盘（原位置留入口）、随时搬回；要逐个目录看就打开全景空间分析。
/// 深色玻璃、全部在 OnPaint 里画；点击区域在每次绘制时登记。
/// </summary>
internal sealed class NovaSpaceWindow : Form
{
    private const int HeaderH = 58, CardTop = 138, RowH = 46, FooterH = 52;

    private static NovaSpaceWindow? _current;
    private static Bitmap? _catLogo;

    /// <summary>已经开着的空间管家；没有就是 null。</summary>
    public static NovaSpaceWindow? Current => _current is { IsDisposed: false } ? _current : null;

    /// <summary>开着的那个；没有就新开一个（显示出来并开始体检）。</summary>
    public static NovaSpaceWindow Instance
    {
        get
        {
            // Creating the window also shows it, and its Shown handler starts a health check, so
            // reading Instance has side effects.
            var w = Current;
            if (w != null) return w;
            w = new NovaSpaceWindow();
            w.Show();
            return w;
        }
    }

    /// <summary>从托盘、桌面菜单、小组件打开：已开着就提到前面。</summary>
    public static void Open()
    {
        var w = Instance;
        if (w.WindowState == FormWindowState.Minimized) w.WindowState = FormWindowState.Normal;
        w.Activate();
    }

    /// <summary>只留当前这一个空间管家，多出来的关掉。</summary>
    public static void EnsureSingleInstance()
    {
        // ToList first: Close removes forms from OpenForms, which would break the enumeration.
        foreach (var w in Application.OpenForms.OfType<NovaSpaceWindow>().Where(w => w != Current).ToList()) w.Close();
    }

    public NovaReport? Report { get; private set; }
    public bool IsScanning { get; private set; }

    /// <summary>
    /// Rebuilt on every Render in drawing order; HitAt searches from the end, so later entries win.
    /// </summary>
    private readonly List<(Rectangle Rect, Action Click)> _hits = new();
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 150 };
    /// <summary>
    /// Cancelled on close and never recreated, so any work still running after close sees
    /// cancellation.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private Point _mouse = new(-1, -1);
    private int _hoverHit = -1;
    private bool _busy;
    private int _progress = -1;
    private string _status = "";

    public NovaSpaceWindow()
    {
        _current = this;
        Text = "空间管家";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1040, 700);
        DoubleBuffered = true;
        KeyPreview = true;
        BackColor = ZenithGlassCapsuleRenderer.BgGradientMid;
        Font = ZenithFontManager.Create(9f);
        // 扫描 / 搬迁在后台改 _status、_progress，这里定时重画
        _tick.Tick += (_, _) => { if (IsScanning || _busy) Invalidate(); };
        _tick.Start();
        Shown += (_, _) => StartScan();
        FormClosed += (_, _) =>
        {
            _cts.Cancel();
            _tick.Dispose();
            // Cleared only if still pointing at this window, so closing an extra instance does not
            // drop the tracked one.
            if (_current == this) _current = null;
        };
    }

    // ═════════════════ 体检 ═════════════════

    private async void StartScan()
    {
        // Only one scan or action at a time; a second request is dropped, not queued.
        if (IsScanning || _busy) return;
        IsScanning = true;
        _status = "正在看空间都去哪了…";
        Invalidate();
        // The scan covers the volume that holds the user profile.
        var root = NovaRelocator.VolumeRoot(NovaGuard.UserProfile);
        try
        {
            // The status callback runs on the worker thread and only writes _status; the timer
            // paints it.
            Report = await Task.Run(() => NovaScanner.Scan(root, s => _status = s, _cts.Token));
            _status = $"体检完成，用了 {Report.Took.TotalSeconds:0} 秒 · {Report.At:HH:mm}";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _status = "体检出错：" + ex.Message; }
        // Reset after errors too, so the rescan button works again.
        IsScanning = false;
        if (!IsDisposed) Invalidate();
    }

    /// <summary>把当前画面存成 snapshot_space.png（调试截图用）。</summary>
    public void SaveDebugSnapshots(string dir)
    {
        using var bmp = new Bitmap(ClientSize.Width, ClientSize.Height);
        using (var g = Graphics.FromImage(bmp)) Render(g);
        bmp.Save(Path.Combine(dir, "snapshot_space.png"), ImageFormat.Png);
    }

    // ═════════════════ 动作 ═════════════════

    private async void CleanSelected()
    {
        // Blocked entries are dropped here even when checked.
        var picked = Report!.Clean.Where(e => e.Checked && e.Blocked == null).ToList();
        if (picked.Count == 0) { ZenithDarkModal.ShowInfo(this, "还没选", "先勾选要清理的项目。"); return; }
        if (!ZenithDarkModal.ShowConfirm(this, "清理缓存",
                $"清理 {picked.Count} 项，预计腾出 {NovaSizer.Format(picked.Sum(e => e.Bytes))}。\n\n只删里面的文件，文件夹本身保留；正在使用的文件自动跳过。",
                "开始清理", "取消")) return;
        await RunAction("清理完成", async () =>
        {
            long freed = 0, deleted = 0, skipped = 0;
            foreach (var e in picked)
                foreach (var p in e.CleanPaths.Where(p => NovaGuard.WhyNotClean(p) == null))
                {
                    _status = "正在清理 " + p;
                    if (e.NeedsAdmin)
                    {
                        // KeepRecent goes to the child process as hours in invariant culture, e.g.
                        // 36 hours → "36" and 1.5 hours → "1.5" on any locale.
                        var r = await NovaRelocator.RunJobProcessAsync("clean", p, e.KeepRecent.TotalHours.ToString(CultureInfo.InvariantCulture), null, useElevation: true);
                        // The elevated path reports no skipped count, so the skipped note covers
                        // only in-process cleaning.
                        freed += r.Bytes; deleted += r.Files;
                    }
                    else
                    {
                        var r = await Task.Run(() => NovaCleaner.CleanContents(p, e.KeepRecent, _cts.Token));
                        freed += r.FreedBytes; deleted += r.Deleted; skipped += r.Skipped;
                    }
                }
            return (true, $"删了 {deleted} 个文件，腾出 {NovaSizer.Format(freed)}" + (skipped > 0 ? $"；{skipped} 个正在使用，跳过了" : "") + "。");
        });
    }

    private async void MoveEntry(NovaEntry e)
    {
        var source = NovaRelocator.VolumeRoot(e.Path);
        // Target: the ready fixed drive, other than the source volume, with the most free space. A
        // drive that throws while being queried is left out.
        var target = DriveInfo.GetDrives()
            .Where(d => { try { return d.IsReady && d.DriveType == DriveType.Fixed && !NovaGuard.SamePath(d.Name, source); } catch { return false; } })
            .OrderByDescending(d => d.AvailableFreeSpace).FirstOrDefault();
        if (target == null) { ZenithDarkModal.ShowWarning(this, "没有别的盘", "这台电脑只有一个盘，没有地方可以搬。"); return; }
        var final = NovaRelocator.ResolveFinalTarget(e.Path, target.Name);
        if (!ZenithDarkModal.ShowConfirm(this, "确认搬家",
                $"📁  {e.Path}\n\n     ↓  搬到（{target.Name} 剩 {NovaSizer.Format(target.AvailableFreeSpace)}）\n\n📦  {final}\n\n" +
                "先检查有没有程序在用 → 复制 → 核对 → 原位置换成入口。\n任何一步出错都会原样退回；以后可以在这里一键搬回。",
                "开始搬家", "取消")) return;
        await RunAction("搬家完成", () => MoveOrRestore("relocate", e.Path, final));
    }

    private async void RestoreEntry(NovaEntry e)
    {
        if (!ZenithDarkModal.ShowConfirm(this, "搬回原位",
                $"把 {e.MovedTo}\n搬回 {e.Path}？\n\n原来的盘要有 {NovaSizer.Format(e.Bytes)} 的空间；搬回后另一个盘上的那份会删掉。",
                "搬回", "取消")) return;
        await RunAction("已搬回", () => MoveOrRestore("restore", e.Path, ""));
    }

    /// <summary>搬家 / 搬回：被占用时列出占用的程序，关掉后可再试；要管理员权限时请求授权后由子进程完成。</summary>
    private async Task<(bool Ok, string Message)> MoveOrRestore(string op, string path, string arg)
    {
        // Runs on worker threads and only stores values; the 150 ms timer repaints them.
        void Progress(int pct, string status) { _progress = pct; _status = status; }
        while (true)
        {
            var r = await Task.Run(() => op == "relocate"
                ? NovaRelocator.Relocate(path, arg, Progress, _cts.Token)
                : NovaRelocator.Restore(path, Progress, _cts.Token));
            // When the in-process attempt needs admin rights, the same operation runs again in an
            // elevated child process.
            if (r.NeedsAdmin) r = await NovaRelocator.RunJobProcessAsync(op, path, arg, Progress, useElevation: true);
            // The lock dialog appears only if at least one locker can be closed. OK retries the
            // whole operation; any other answer returns the locked result.
            if (r.Locked && r.Lockers.Any(l => !l.CannotClose))
            {
                var list = r.Lockers.Select(l => new RunningProcessInfo
                {
                    ProcessId = l.Pid,
                    ProcessName = string.IsNullOrEmpty(l.ExePath) ? l.Name : Path.GetFileName(l.ExePath),
                    DisplayTitle = l.Name,
                    MainExecutablePath = l.ExePath,
                }).ToList();
                // Disposed at the end of each loop pass, including before continue.
                using var dlg = new ZenithProcessLockDialog(path, list);
                if (dlg.ShowDialog(this) == DialogResult.OK) continue;
            }
            return (r.Ok, r.Message);
        }
    }

    private async Task RunAction(string doneTitle, Func<Task<(bool Ok, string Message)>> work)
    {
        // Dropped while a scan or another action is running.
        if (_busy || IsScanning) return;
        _busy = true;
        _progress = -1;
        Invalidate();
        (bool Ok, string Message) result;
        // An exception from the work becomes a failed result, so the busy flag below is always
        // cleared.
        try { result = await work(); }
        catch (Exception ex) { result = (false, ex.Message); }
        _busy = false;
        _progress = -1;
        // When the window closed mid-action, skip the result dialog and the rescan.
        if (IsDisposed) return;
        if (result.Ok) ZenithDarkModal.ShowInfo(this, doneTitle, result.Message);
        else ZenithDarkModal.ShowWarning(this, "没有做成", result.Message);
        // Rescan after success or failure so the cards show the disk as it now is.
        StartScan();
    }

    private void OpenRadar()
    {
        // A new analysis window opens on every click; it is not limited to one.
        var radar = new NovaDiskWindow();
        radar.Show();
        radar.SwitchToDetailedDiskView("TREE");
        _ = radar.StartInitialScanAsync();
    }

    // ═════════════════ 绘制 ═════════════════

    protected override void OnPaint(PaintEventArgs e) => Render(e.Graphics);

    private void Render(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // Hit areas come only from this paint, so a click acts on what was last drawn.
        _hits.Clear();
        int W = ClientSize.Width, H = ClientSize.Height;
        ZenithGlassCapsuleRenderer.DrawObsidianBackground(g, new Rectangle(0, 0, W, H));
        // Width - 1 and Height - 1 keep the 1 px border inside the client area.
        using (var edge = ZenithGlassCapsuleRenderer.CreateRoundedPath(new Rectangle(0, 0, W - 1, H - 1), 12))
        using (var pen = new Pen(ZenithGlassCapsuleRenderer.GlassCapsuleBorder)) g.DrawPath(pen, edge);

        DrawHeader(g, W);
        var r = Report;
        if (r == null)
        {
            DrawText(g, IsScanning ? "正在体检…" : "还没有体检结果", 13f, FontStyle.Bold, ZenithGlassCapsuleRenderer.TextPrimary, new Rectangle(0, H / 2 - 40, W, 30), TextFormatFlags.HorizontalCenter);
            DrawText(g, _status, 9f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextMuted, new Rectangle(40, H / 2, W - 80, 22), TextFormatFlags.HorizontalCenter | TextFormatFlags.PathEllipsis);
            return;
        }

        DrawUsageBar(g, r, W);
        // Three cards share the width after 24 px side margins and two 16 px gaps (48 + 32). At
        // 1040×700: (1040-80)/3 = 320 wide, 700-138-52-12 = 498 high.
        int cardW = (W - 48 - 32) / 3, cardH = H - CardTop - FooterH - 12;
        DrawCleanCard(g, r, new Rectangle(24, CardTop, cardW, cardH));
        DrawMoveCard(g, r, new Rectangle(24 + cardW + 16, CardTop, cardW, cardH));
        DrawSystemCard(g, r, new Rectangle(24 + (cardW + 16) * 2, CardTop, cardW, cardH));
        DrawFooter(g, W, H);
    }

    private void DrawHeader(Graphics g, int W)
    {
        var icon = new Rectangle(20, HeaderH / 2 - 15, 30, 30);
        using (var b = new SolidBrush(Color.FromArgb(45, 14, 165, 233))) g.FillEllipse(b, icon);
        using (var p = new Pen(Color.FromArgb(110, 56, 189, 248), 1.2f)) g.DrawEllipse(p, icon);
        // Built once and shared by every instance through the static field.
        _catLogo ??= PrireNorIconBuilder.BuildCatBitmap(56);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(_catLogo, Rectangle.Inflate(icon, -3, -3));

        DrawText(g, "空间管家", 11f, FontStyle.Bold, ZenithGlassCapsuleRenderer.TextPrimary, new Rectangle(58, 9, 300, 22));
        var r = Report;
        string sub = r == null ? "看清空间去哪了，放心清理和搬家"
            : $"{r.Drive} 盘 · 已用 {NovaSizer.Format(r.Used)} / {NovaSizer.Format(r.Total)} · 剩 {NovaSizer.Format(r.Free)}";
        DrawText(g, sub, 8.5f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextMuted, new Rectangle(58, 31, 460, 18));

        Button(g, new Rectangle(W - 372, 15, 120, 28), "全景空间分析", ZenithGlassCapsuleRenderer.Violet, OpenRadar);
        Button(g, new Rectangle(W - 242, 15, 100, 28), IsScanning ? "体检中…" : "重新体检", ZenithGlassCapsuleRenderer.Sky, StartScan);
        var min = new Rectangle(W - 68, HeaderH / 2 - 13, 26, 26);
        var close = new Rectangle(W - 36, HeaderH / 2 - 13, 26, 26);
        ZenithGlassCapsuleRenderer.DrawWindowControlButton(g, min, "—", min.Contains(_mouse), false);
        ZenithGlassCapsuleRenderer.DrawWindowControlButton(g, close, "✕", close.Contains(_mouse), true);
        _hits.Add((min, () => WindowState = FormWindowState.Minimized));
        _hits.Add((close, Close));
        using var hair = new Pen(ZenithGlassCapsuleRenderer.Hairline);
        g.DrawLine(hair, 0, HeaderH - 1, W, HeaderH - 1);
    }

    private void DrawUsageBar(Graphics g, NovaReport r, int W)
    {
        var bar = new Rectangle(24, 76, W - 48, 14);
        using (var track = ZenithGlassCapsuleRenderer.CreateRoundedPath(bar, 7))
        {
            using (var b = new SolidBrush(Color.FromArgb(20, 255, 255, 255))) g.FillPath(b, track);
            var clip = g.Clip;
            g.SetClip(track);
            double x = bar.X;
            foreach (var s in r.Segments)
            {
                // Each segment's width is proportional to its bytes; a zero total gives zero
                // width. The extra 1 px overlap hides rounding seams, and the clip keeps the ends
                // rounded.
                double w = r.Total > 0 ? bar.Width * (double)s.Bytes / r.Total : 0;
                using var b = new SolidBrush(s.Color);
                g.FillRectangle(b, (float)x, bar.Y, (float)w + 1, bar.Height);
                x += w;
            }
            // Restore the previous clip so the legend and cards are not cut to the bar.
            g.Clip = clip;
        }
        int lx = bar.X;
        foreach (var s in r.Segments)
        {
            using (var b = new SolidBrush(s.Color)) g.FillEllipse(b, lx, 106, 8, 8);
            string label = $"{s.Name} {(s.Estimated ? "约 " : "")}{NovaSizer.Format(s.Bytes)}";
            DrawText(g, label, 8.5f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextSecondary, new Rectangle(lx + 13, 100, 200, 20));
            // The next label starts after the 13 px dot offset, the measured text width and a 22
            // px gap.
            lx += 13 + TextW(label, 8.5f) + 22;
        }
    }

    private Rectangle CardHeader(Graphics g, Rectangle card, string title, string subtitle, long bytes, Color accent)
    {
        ZenithGlassCapsuleRenderer.DrawGlassCapsule(g, card, accent, false, 16);
        DrawText(g, title, 10.5f, FontStyle.Bold, ZenithGlassCapsuleRenderer.TextPrimary, new Rectangle(card.X + 18, card.Y + 14, card.Width - 130, 22));
        DrawText(g, NovaSizer.Format(bytes), 12f, FontStyle.Bold, accent, new Rectangle(card.Right - 128, card.Y + 12, 110, 24), TextFormatFlags.Right);
        DrawText(g, subtitle, 8f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextMuted, new Rectangle(card.X + 18, card.Y + 38, card.Width - 36, 18));
        // The content area starts 64 px below the card top, under the title and subtitle.
        return new Rectangle(card.X + 10, card.Y + 64, card.Width - 20, card.Height - 64);
    }

    private void DrawCleanCard(Graphics g, NovaReport r, Rectangle card)
    {
        var area = CardHeader(g, card, "可以清理", "软件缓存和临时文件，删了会自动重新生成", r.CleanBytes, ZenithGlassCapsuleRenderer.Emerald);
        var rows = r.Clean.OrderByDescending(e => e.Bytes).ToList();
        // 52 px are kept for the bottom button. A 498 px card leaves 434, so (434-52)/46 = 8 rows;
        // never negative.
        int fit = Math.Max(0, (area.Height - 52) / RowH);
        for (int i = 0; i < Math.Min(fit, rows.Count); i++)
        {
            var e = rows[i];
            var row = new Rectangle(area.X, area.Y + i * RowH, area.Width, RowH - 4);
            HoverRow(g, row);
            var box = new Rectangle(row.X + 8, row.Y + 13, 16, 16);
            using (var path = ZenithGlassCapsuleRenderer.CreateRoundedPath(box, 4))
            {
                if (e.Checked) { using var b = new SolidBrush(ZenithGlassCapsuleRenderer.Emerald); g.FillPath(b, path); GeniusIcons.Draw(g, "check", new RectangleF(box.X + 3, box.Y + 3, 10, 10), Color.White, 1.8f); }
                else { using var p = new Pen(Color.FromArgb(90, 255, 255, 255)); g.DrawPath(p, path); }
            }
            EntryText(g, e, new Rectangle(row.X + 32, row.Y, row.Width - 32, row.Height), null);
            _hits.Add((row, () => { e.Checked = !e.Checked; Invalidate(); }));
        }
        MoreNote(g, area, fit, rows.Count);
        var picked = r.Clean.Where(e => e.Checked).ToList();
        Button(g, new Rectangle(area.X + 8, card.Bottom - 48, area.Width - 16, 34),
            picked.Count == 0 ? "勾选要清理的项目" : $"清理选中的 {picked.Count} 项 · {NovaSizer.Format(picked.Sum(e => e.Bytes))}",
            ZenithGlassCapsuleRenderer.Emerald, CleanSelected);
    }

    private void DrawMoveCard(Graphics g, NovaReport r, Rectangle card)
    {
        var area = CardHeader(g, card, "可以搬到别的盘", "原位置留入口，软件照常能用；随时可以搬回", r.MoveBytes, ZenithGlassCapsuleRenderer.Amber);
        // Moved entries come first so their restore buttons stay visible when rows are cut off.
        var rows = r.Move.OrderBy(e => e.Kind == NovaKind.Moved ? 0 : 1).ThenByDescending(e => e.Bytes).ToList();
        int fit = Math.Max(0, (area.Height - 52) / RowH);
        for (int i = 0; i < Math.Min(fit, rows.Count); i++)
        {
            var e = rows[i];
            var row = new Rectangle(area.X, area.Y + i * RowH, area.Width, RowH - 4);
            HoverRow(g, row);
            bool moved = e.Kind == NovaKind.Moved;
            var btn = new Rectangle(row.Right - 62, row.Y + 9, 54, 24);
            EntryText(g, e, new Rectangle(row.X + 10, row.Y, row.Width - 76, row.Height), moved ? ZenithGlassCapsuleRenderer.Sky : null);
            Button(g, btn, moved ? "搬回" : "搬走", moved ? ZenithGlassCapsuleRenderer.Sky : ZenithGlassCapsuleRenderer.Amber, moved ? () => RestoreEntry(e) : () => MoveEntry(e));
        }
        MoreNote(g, area, fit, rows.Count);
        if (rows.Count == 0)
            DrawText(g, "没有发现大到值得搬的文件夹", 9f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextMuted, new Rectangle(area.X + 10, area.Y + 8, area.Width - 20, 20));
        var link = new Rectangle(area.X + 8, card.Bottom - 48, area.Width - 16, 34);
        Button(g, link, "逐个文件夹看 · 全景空间分析 →", Color.FromArgb(70, 80, 95), OpenRadar);
    }

    private void DrawSystemCard(Graphics g, NovaReport r, Rectangle card)
    {
        var area = CardHeader(g, card, "系统与其他", "系统自己占着的，以及用户目录里最占地方的", r.SystemBytes, ZenithGlassCapsuleRenderer.Sky);
        int y = area.Y;
        foreach (var e in r.System)
        {
            var row = new Rectangle(area.X, y, area.Width, RowH - 4);
            // Stop before a row would cross the card's bottom padding.
            if (row.Bottom > card.Bottom - 10) break;
            HoverRow(g, row);
            EntryText(g, e, new Rectangle(row.X + 10, row.Y, row.Width - 10, row.Height), null);
            _hits.Add((row, () => ZenithDarkModal.ShowInfo(this, e.Name, $"占用 {NovaSizer.Format(e.Bytes)}。\n\n{e.Hint}。")));
            y += RowH;
        }
        DrawText(g, "占用最多的文件夹", 9f, FontStyle.Bold, ZenithGlassCapsuleRenderer.TextSecondary, new Rectangle(area.X + 10, y + 6, area.Width - 20, 20));
        y += 32;
        // At least 1, and 1 when Top is empty, so the ratio below never divides by zero.
        long max = Math.Max(1, r.Top.Select(e => e.Bytes).DefaultIfEmpty(1).Max());
        foreach (var e in r.Top)
        {
            if (y + 30 > card.Bottom - 10) break;
            DrawText(g, e.Name, 9f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextPrimary, new Rectangle(area.X + 10, y, area.Width - 100, 18));
            DrawText(g, NovaSizer.Format(e.Bytes), 9f, FontStyle.Bold, ZenithGlassCapsuleRenderer.TextPrimary, new Rectangle(area.Right - 90, y, 80, 18), TextFormatFlags.Right);
            var track = new Rectangle(area.X + 10, y + 20, area.Width - 20, 4);
            using (var b = new SolidBrush(Color.FromArgb(20, 255, 255, 255))) g.FillRectangle(b, track);
            // Bars are at least 2 px wide so small folders still show.
            using (var b = new SolidBrush(ZenithGlassCapsuleRenderer.Sky)) g.FillRectangle(b, track.X, track.Y, Math.Max(2, (int)(track.Width * (double)e.Bytes / max)), 4);
            y += 32;
        }
    }

    private void DrawFooter(Graphics g, int W, int H)
    {
        int y = H - FooterH + 8;
        using (var hair = new Pen(ZenithGlassCapsuleRenderer.Hairline)) g.DrawLine(hair, 0, H - FooterH, W, H - FooterH);
        if (_busy && _progress >= 0)
        {
            var track = new Rectangle(24, y + 26, 320, 4);
            using (var b = new SolidBrush(Color.FromArgb(22, 255, 255, 255))) g.FillRectangle(b, track);
            // Integer math with progress capped at 100: 45% of 320 gives 320*45/100 = 144 px.
            using (var b = new SolidBrush(ZenithGlassCapsuleRenderer.Emerald)) g.FillRectangle(b, track.X, track.Y, track.Width * Math.Min(100, _progress) / 100, 4);
        }
        DrawText(g, _status, 8.5f, FontStyle.Regular, _busy ? ZenithGlassCapsuleRenderer.TextPrimary : ZenithGlassCapsuleRenderer.TextMuted, new Rectangle(24, y, W / 2, 20), TextFormatFlags.PathEllipsis);
        DrawText(g, "清理只删缓存里的文件；搬家先复制核对再换入口，任何一步出错都原样退回。", 8f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextMuted,
            new Rectangle(W / 2, y, W / 2 - 24, 20), TextFormatFlags.Right);
    }

    private void EntryText(Graphics g, NovaEntry e, Rectangle r, Color? nameColor)
    {
        DrawText(g, e.Name, 9.5f, FontStyle.Bold, nameColor ?? ZenithGlassCapsuleRenderer.TextPrimary, new Rectangle(r.X, r.Y + 4, r.Width - 86, 20));
        DrawText(g, (e.SizeUnknown ? "? " : "") + NovaSizer.Format(e.Bytes), 9.5f, FontStyle.Bold, ZenithGlassCapsuleRenderer.TextPrimary, new Rectangle(r.Right - 84, r.Y + 4, 76, 20), TextFormatFlags.Right);
        DrawText(g, e.Blocked ?? e.Hint, 8f, FontStyle.Regular, e.Blocked != null ? ZenithGlassCapsuleRenderer.Rose : ZenithGlassCapsuleRenderer.TextMuted, new Rectangle(r.X, r.Y + 23, r.Width - 8, 17));
    }

    private void HoverRow(Graphics g, Rectangle row)
    {
        if (!row.Contains(_mouse)) return;
        using var path = ZenithGlassCapsuleRenderer.CreateRoundedPath(row, 8);
        using var b = new SolidBrush(Color.FromArgb(12, 255, 255, 255));
        g.FillPath(b, path);
    }

    private void MoreNote(Graphics g, Rectangle area, int shown, int total)
    {
        if (total <= shown) return;
        DrawText(g, $"还有 {total - shown} 项，在全景空间分析里能看到全部", 8f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextMuted,
            new Rectangle(area.X + 10, area.Y + shown * RowH, area.Width - 20, 18));
    }

    private void Button(Graphics g, Rectangle r, string text, Color accent, Action click)
    {
        // Disabled buttons are drawn grey and not registered, so they cannot be clicked while busy
        // or scanning.
        bool enabled = !_busy && !IsScanning;
        ZenithGlassCapsuleRenderer.DrawPillButton(g, r, text, enabled ? accent : Color.FromArgb(70, 80, 95), enabled && r.Contains(_mouse), false, 9f);
        if (enabled) _hits.Add((r, click));
    }

    private static void DrawText(Graphics g, string text, float size, FontStyle style, Color color, Rectangle r, TextFormatFlags align = default)
    {
        // A font is created and disposed on every call.
        using var font = ZenithFontManager.Create(size, style);
        TextRenderer.DrawText(g, text, font, r, color, align | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }

    private static int TextW(string text, float size)
    {
        using var font = ZenithFontManager.Create(size);
        return TextRenderer.MeasureText(text, font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
    }

    // ═════════════════ 鼠标 / 键盘 ═════════════════

    private int HitAt(Point p)
    {
        // 后登记的（按钮）盖在先登记的（整行）上面
        for (int i = _hits.Count - 1; i >= 0; i--) if (_hits[i].Rect.Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        _mouse = e.Location;
        int hit = HitAt(e.Location);
        // Hand cursor only over registered hit areas; disabled buttons show the default cursor.
        Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
        // Repaint only when the hovered hit changes.
        if (hit == _hoverHit) return;
        _hoverHit = hit;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // (-1,-1) lies outside every rectangle, so no row or button stays highlighted.
        _mouse = new Point(-1, -1);
        _hoverHit = -1;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        int hit = HitAt(e.Location);
        // Actions fire on press, not on release.
        if (hit >= 0) _hits[hit].Click();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // KeyPreview lets the form see these keys before any focused control does.
        if (e.KeyCode == Keys.Escape) Close();
        else if (e.KeyCode == Keys.F5) StartScan();
    }

    protected override void WndProc(ref Message m)
    {
        // The base handler runs first so its hit-test result can be inspected.
        base.WndProc(ref m);
        // 标题栏空白处可以拖动窗口（WM_NCHITTEST：HTCLIENT → HTCAPTION）
        if (m.Msg == 0x0084 && (int)m.Result == 1)
        {
            // lParam holds the screen x in its low word and y in its high word.
            var pt = PointToClient(new Point(unchecked((int)m.LParam.ToInt64())));
            // Only empty header area becomes caption; registered buttons stay client so they still
            // get clicks.
            if (pt.Y < HeaderH && HitAt(pt) < 0) m.Result = (IntPtr)2;
        }
    }
}
