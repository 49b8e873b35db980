/*
 * Animates the top pill window's width, height and top offset with springs, eases its opacity
 * toward a target, and fades old content out before new content fades in. Kick starts a background
 * thread that waits on each compositor frame and posts at most one Frame call at a time to the UI
 * thread. Frame advances everything and stops the loop once all of it has reached its targets.
 * Vanish and Land jump straight to a state's targets without springing, and TickContent repaints
 * once a second only when time-dependent content is showing. The drawing helpers build the AI
 * card, the code row and the glance texts, and the card also records clickable rectangles in
 * _hits.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Mail;
using VelteRix.Prototype.UI.Notes;
using SPointF = System.Drawing.PointF;
using SSizeF = System.Drawing.SizeF;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>屏幕顶部的胶囊：在几种状态之间用弹簧缓动，显示一眼就能读懂的内容。</summary>
internal sealed partial class TopPill : Form
{
    /// <summary>小组件正停在边上时只有它的颜色能读懂；胶囊是顶部的兜底，所以没有就默认。</summary>
    public Color FillColor => GeniusSkins.BreatheDark ? Color.FromArgb(240, 44, 44, 48)
                                                      : Color.FromArgb(244, 250, 250, 252);

    public Bitmap Snapshot()
    {
        // Returns a copy of the back buffer so the caller owns and disposes it; it gives null when
        // there is no buffer or cloning throws.
        try { return _work == null ? null : (Bitmap)_work.Clone(); } catch { return null; }
    }

    /// <summary>开关关掉时收干净：透明、让过鼠标、画面擦掉。</summary>
    public void Vanish()
    {
        // Raising _animStop first makes the frame thread leave its loop at its next check and
        // makes any already queued Frame call skip itself.
        _animStop = true;
        _mode = _content = PillMode.Away;
        // Full content alpha with _content equal to _mode means no fade is pending.
        _contentA = 1;
        var a = TargetsFor(PillMode.Away);
        // TargetsFor yields width, height, top and opacity in that order, and Reset puts each
        // spring on its target with no motion.
        _w.Reset(a.Item1); _h.Reset(a.Item2); _top.Reset(a.Item3);
        _a = _ta = 0; _settled = true;
        _hits.Clear(); _hover = null;
        SetClickThrough(true);
        Render();
    }

    /// <summary>不带弹跳地落到指定状态——拖动时跟着手指放更自然，也没有抖动。</summary>
    public void Land(PillMode m)
    {
        // Content alpha starts at 0 so the new content fades in; Kick then runs frames until that
        // fade completes, since the springs already sit on their targets.
        _mode = _content = m; _contentA = 0;
        var t = TargetsFor(m);
        _w.Reset(t.Item1); _h.Reset(t.Item2); _top.Reset(t.Item3);
        _a = _ta = t.Item4;
        // Only the thin and away states let clicks pass through to windows below.
        SetClickThrough(m == PillMode.Thin || m == PillMode.Away);
        Kick();
        Render();
    }

    // 薄态非交互、别的状态都可点。没这个，点一下灵动岛会把正在点的应用抢走，结果透过胶囊点到的是它后面那个窗口
    void SetClickThrough(bool on)
    {
        // When no handle exists yet, _through is left unchanged, so a later call still applies the
        // style.
        if (on == _through || !IsHandleCreated) return;
        _through = on;
        // Index -20 is the extended window style (GWL_EXSTYLE), and bit 0x20 is WS_EX_TRANSPARENT,
        // which is what makes the window click-through.
        long ex = GetWindowLongPtr(Handle, -20).ToInt64();
        ex = on ? (ex | 0x20) : (ex & ~0x20);
        SetWindowLongPtr(Handle, -20, new IntPtr(ex));
    }
}

partial class TopPill
{
    /// <summary>每秒一次的兜底刷新：只有画面上有随时间变化的内容时才重画。</summary>
    public void TickContent()
    {
        // The fast paths below repaint on every call; only the remaining path is limited to once
        // per second.
        int sec = DateTime.Now.Second;
        // AI 额度的查看态每次都重画，不等整秒
        if (_settled && _mode == PillMode.Ai && AiKind == 2) { Render(); return; }
        // 输入法动画和薄态的验证码行每次都重画，不等整秒
        if (_settled && (ImeAnimating
                         || (_mode == PillMode.Thin && ThinCode && !NoteMotion.ReducedMotion()))) { Render(); return; }
        // _lastSec drops repeat calls within the same wall-clock second.
        if (sec == _lastSec) return;
        _lastSec = sec;
        // While animating, the frame loop already renders every frame.
        if (!_settled) return;
        // Live and Event content always counts as changing with time, whatever the mode.
        bool tick = Live != null || Event != null;
        if (!tick) switch (_mode)     // 只有这些状态上有随时间变化的内容
        {
            case PillMode.Near: case PillMode.Card: case PillMode.Tray:
            case PillMode.Next: case PillMode.Countdown: case PillMode.DropHint: case PillMode.Toast:
                tick = true; break;
        }
        if (tick) Render();
    }

    // ---- 帧循环：后台线程钉在显示器刷新上，只在这一帧算得完时才驱动下一帧 ----

    /// <summary>变了就补一帧落定——有些改动（薄态的验证码行）不经过行程。</summary>
    void Repaint() { if (_settled) Render(); }

    /// <summary>把帧循环重新跑起来，直到弹簧、不透明度和内容都落定。</summary>
    void Kick()
    {
        // Clearing _settled even when the loop is already running makes Repaint and TickContent
        // leave drawing to the frames.
        _settled = false;
        // A running loop has _animStop false, so this returns without starting a second thread;
        // without a handle, BeginInvoke could not be used.
        if (!_animStop || !IsHandleCreated) return;
        _animStop = false;
        // Restarting the clock with _last at 0 keeps the first dt small.
        _clock.Restart(); _last = 0;
        new Thread(() =>
        {
            try
            {
                while (!_animStop)
                {
                    // DwmFlush blocks until the compositor's next frame, which paces the loop to
                    // the display refresh.
                    DwmFlush();                                  // 钉死在显示器刷新上
                    if (_animStop) break;
                    // _pending allows only one queued Frame; if the UI thread falls behind,
                    // refreshes are skipped instead of piling up.
                    if (Interlocked.CompareExchange(ref _pending, 1, 0) == 0)
                        BeginInvoke(new Action(() => { Interlocked.Exchange(ref _pending, 0); if (!_animStop && !IsDisposed) Frame(); }));
                }
            }
            catch { }
        }) { IsBackground = true, Name = "TopPillVsync" }.Start();
    }

    void Frame()
    {
        double now = _clock.Elapsed.TotalSeconds;
        // Clamping dt stops a stall from making the springs jump; a 200 ms hitch advances only 50
        // ms.
        double dt = Math.Clamp(now - _last, 0, 0.05);
        _last = now;
        // 弹簧积分切成 4ms 一小步，一帧最多推进 50ms。
        for (double t = 0; t < dt - 1e-9; t += 0.004)
        {
            // Example: dt 0.0167 gives four 4 ms steps and a final 0.7 ms step.
            double sub = Math.Min(0.004, dt - t);
            _w.Step(sub); _h.Step(sub); _top.Step(sub);
        }
        // Exponential ease with a 70 ms time constant: about 63% of the remaining gap closes every
        // 70 ms, and the value snaps to the target within 0.004.
        _a += (_ta - _a) * (1 - Math.Exp(-dt / 0.07));
        if (Math.Abs(_ta - _a) < 0.004) _a = _ta;

        // 内容切换：先让旧内容淡出，淡完再换。
        // 状态没变、但要显示的那一张换了，也照样淡出再换。
        bool swap = _content == _mode && _shownKey != WantKey;
        // Fading out takes 70 ms from full alpha; otherwise the fade-in takes 120 ms and waits
        // until width and height reach 75% of their targets, so content does not appear in a
        // half-grown pill.
        if (_content != _mode || swap)
        {
            _contentA = Math.Max(0, _contentA - dt / 0.07);
            if (_contentA <= 0)
            {
                // The old hit rectangles are cleared so controls from the replaced content cannot
                // be clicked.
                _content = _mode;
                _shownSlide = CurSlide; _shownKey = WantKey;
                _hits.Clear();
            }
        }
        else if (_contentA < 1 && _h.X >= _h.Target * 0.75 && _w.X >= _w.Target * 0.75)
            _contentA = Math.Min(1, _contentA + dt / 0.12);

        // 落定判据要满上三样：弹簧全停、不透明停稳、内容状态追平——否则淡入到一半线程就退了
        if (_w.Done && _h.Done && _top.Done && _a == _ta && _content == _mode && !swap && _contentA >= 1)
        {
            // Snapping removes any small leftover spring offset before the loop stops.
            _w.Reset(_w.Target); _h.Reset(_h.Target); _top.Reset(_top.Target);
            _animStop = true; _settled = true;
        }
        Render();
    }

    // ---- 绘制 ----
    /// <summary>给定尺寸的矩形：水平居中于窗口，顶部往下错开 top。</summary>
    Rectangle RectOf(double w, double h, double top)
    {
        // Sizes are in design units scaled to pixels, with height at least 1 pixel; for example, w
        // 200 at scale 1.5 is 300 px, centered in a 600 px window at Left + 150.
        double scale = Scale;
        int W = (int)Math.Round(w * scale);
        int H = (int)Math.Max(1, Math.Round(h * scale));
        return new Rectangle(Left + (Width - W) / 2, Top + (int)Math.Round(top * scale), W, H);
    }
    public Rectangle CurrentRect()
    {
        return RectOf(_w.X, _h.X, _top.X);
    }

    /// <summary>某一状态最终落在的矩形——拖动时用它吸附。</summary>
    public Rectangle RectFor(PillMode m)
    {
        // The size of the Near and Card states depends on the next-line text, so it is refreshed
        // before their targets are read.
        if (m == PillMode.Near || m == PillMode.Card)
        {
            (_line, _soon) = NestTopHandle.NextLine();
            _lineAt = Environment.TickCount64;
        }
        var t = TargetsFor(m);
        return RectOf(t.Item1, t.Item2, t.Item3);
    }

    /// <summary>AI 额度卡片：最多三行，每行一个圆环、名字、余量和回满时间，底下是更新时间和用量页入口。</summary>
    void DrawAiCard(Graphics g, double a, bool dark, float ox, float oy, float s)
    {
        // Rows that loaded come first, then rows by ascending Urgency, with at most three rows.
        var list = Ai.OrderBy(q => q.Ok ? 0 : 1).ThenBy(q => q.Urgency).Take(3).ToList();
        void Hit(double rx, double ry, double rw, double rh, string act)
        {
            // Regions are recorded only above half alpha, so content that is fading cannot be
            // clicked.
            if (a > 0.5)
                _hits.Add((new RectangleF(ox + (float)(rx * s), oy + (float)(ry * s), (float)(rw * s), (float)(rh * s)), act));
        }
        var bold = IFont(13, FontStyle.Bold, false);
        var small = IFont(11, FontStyle.Regular, true);
        var big = IFont(21, FontStyle.Bold, true);
        T(g, "AI 额度", bold, Ink(dark, a), 21, 13, 160, 21, StringAlignment.Near);
        T(g, "这 5 小时 / 这 7 天", small, Sec(dark, a), 196, 13, 160, 21, StringAlignment.Far);
        // Rows start at 34 and step by 55, so three rows end exactly at the footer line at 199.
        double y = 34;
        foreach (var row in list)
        {
            bool paid = row.Balance != null;
            if (_hover == "row:" + row.Id)
            {
                using var path = RR(8, (float)y + 3, 361, 49, 13);
                using var fill = new SolidBrush(dark ? Color.FromArgb(C(a * 0.08), 255, 255, 255)
                                                     : Color.FromArgb(C(a * 0.04), 0, 0, 0));
                g.FillPath(fill, path);
            }
            // Failed rows pass no values to the ring, and paid rows show a full outer ring.
            DrawAiRing(g, 38, y + 27.5, 34, 21, 3, row.Color,
                       row.Ok ? row.SessionLeft : null,
                       row.Ok ? (paid ? 100 : row.WeekLeft) : null,
                       a, dark, row.Out, paid);
            double x = 68;
            // Value precedence: a dash for a failed row, the balance for a paid row, 0% when out,
            // otherwise session left, then week left, then 0.
            string value = !row.Ok ? "—"
                         : paid ? row.Balance
                         : row.Out ? "0%"
                         : $"{row.SessionLeft ?? row.WeekLeft ?? 0:0}%";
            // The value's width is measured first so the name and subtitle can take the width that
            // remains.
            double vw = Measure(g, value, big) + 8;
            T(g, value, big, !row.Ok ? Sec(dark, a) : row.Low || row.Out ? AccText(dark, a) : Ink(dark, a),
              356 - vw, y, vw + 4, 55, StringAlignment.Far);
            T(g, row.Name, bold, Ink(dark, a), x, y + 9, CardW - x - 21 - vw - 8, 21, StringAlignment.Near);
            string sub;
            if (!row.Ok || paid) sub = row.Status;
            else
            {
                string reset = row.Out ? AiLeftText(row.SessionResetsAt, true) + " 后回满"
                             : row.SessionResetsAt.HasValue ? AiLeftText(row.SessionResetsAt, false) + " 后回满"
                             : "这 5 小时";
                sub = reset + (row.WeekLeft is double week ? $" · 本周还剩 {week:0}%" : "");
            }
            T(g, sub, small, Sec(dark, a), x, y + 29, CardW - x - 21 - vw - 8, 18, StringAlignment.Near);
            Hit(8, y + 3, 361, 49, "row:" + row.Id);
            y += 55;
        }
        double foot = 199;
        using (var pen = new Pen(dark ? Color.FromArgb(C(a * 0.1), 255, 255, 255) : Color.FromArgb(C(a * 0.06), 0, 0, 0), 1f))
            g.DrawLine(pen, 21f, (float)foot, 356f, (float)foot);
        // Uses the newest update time among rows that loaded, or now when there are none, which
        // reads as just updated.
        DateTime at = list.Where(q => q.Ok).Select(q => q.UpdatedAt).DefaultIfEmpty(DateTime.Now).Max();
        TimeSpan ago = DateTime.Now - at;
        // Under a minute, under an hour as whole minutes, otherwise the clock time.
        string updated = ago.TotalMinutes < 1 ? "刚刚更新"
                       : ago.TotalMinutes < 60 ? $"{(int)ago.TotalMinutes} 分钟前更新"
                       : at.ToString("HH:mm") + " 更新";
        T(g, updated, small, Sec(dark, a), 21, foot, 160, 34, StringAlignment.Near);
        // The usage link belongs to the first row that loaded, or the first row at all; with an
        // empty list no link is drawn.
        var first = list.FirstOrDefault(q => q.Ok) ?? list.FirstOrDefault();
        if (first != null)
        {
            string link = "打开用量页 ›";
            double lw = Measure(g, link, small) + 8;
            bool hot = _hover == "url:" + first.Id;
            T(g, link, small, hot ? Ink(dark, a) : AccText(dark, a), 356 - lw, foot, lw + 4, 34, StringAlignment.Far);
            Hit(356 - lw - 8, foot, lw + 16, 34, "url:" + first.Id);
        }
    }

    /// <summary>验证码一行：信封、码、来源和剩余时间；快过期时剩余时间变灰。</summary>
    void DrawCode(Graphics g, double wd, double hd, double a, bool dark, bool big)
    {
        var code = Code;
        if (code is null) return;
        float icon = big ? 21 : 13;
        float pad = big ? 10 : 8;
        // Centers the icon vertically in the row height.
        float iy = (float)((hd - icon) / 2);
        DrawMail(g, pad, iy, icon, a, dark);
        var codeFont = IFont(big ? 17 : 12, FontStyle.Bold, true);
        var tailFont = IFont(big ? 12 : 11, FontStyle.Regular, false);
        string text = big ? Spaced(code.Code) : code.Code;
        double x = pad + icon + (big ? 8 : 5);
        double cw = Measure(g, text, codeFont) + 6;
        T(g, text, codeFont, CodeCopied ? Sec(dark, a) : Ink(dark, a), x, 0, cw + 4, hd, StringAlignment.Near);
        string left = NestTopHandle.LeftText(CodeExpire);
        // Under 60 seconds left counts as ending, and the grey tail applies only while the code is
        // not copied.
        bool ending = CodeExpire - Environment.TickCount64 < 60000;
        // The big row shows the source or the copied mark plus the time left; the small row shows
        // one short piece.
        string tail = big ? (CodeCopied ? "已复制 · " + left : code.Source + " · " + left)
                          : (CodeCopied ? "已复制" : left.Replace("还剩 ", ""));
        Color tailColor = ending && !CodeCopied ? Color.FromArgb(C(a), 142, 142, 147) : Sec(dark, a);
        // The tail is right-aligned in the width left after the code, clamped at zero.
        T(g, tail, tailFont, tailColor, x + cw + 4, 0, Math.Max(0, wd - (x + cw + 4) - (big ? 13 : 8)), hd, StringAlignment.Far);
    }

    /// <summary>信封图标，按 21 像素的设计稿缩放。</summary>
    void DrawMail(Graphics g, float x, float y, float sz, double a, bool dark)
    {
        // k scales the 21 px design; at size 13, k is about 0.62.
        float k = sz / 21f;
        using var pen = new Pen(AccText(dark, a), 1.5f)
        {
            LineJoin = LineJoin.Round,
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        };
        using (var body = RR(x + 2.5f * k, y + 5f * k, 16f * k, 11.5f * k, 2.5f * k))
            g.DrawPath(pen, body);
        g.DrawLines(pen, new[]
        {
            new SPointF(x + 3.5f * k, y + 6.5f * k),
            new SPointF(x + 10.5f * k, y + 11.5f * k),
            new SPointF(x + 17.5f * k, y + 6.5f * k)
        });
    }

    /// <summary>一眼态的内容：图标、主文字、副文字、有没有可点的地方。</summary>
    (Lead Icon, string Text, string Sub, bool Act) GlanceOf(PillMode m, SlideKind k)
    {
        // Toast and drop hint override whatever slide kind is passed.
        if (m == PillMode.Toast) return (Lead.None, ToastText ?? "", "", ToastAction);
        if (m == PillMode.DropHint) return (Lead.Tray, "拖到这里，先放进中转", "", true);
        if (k == SlideKind.Ai) return (Lead.None, "AI", "", false);
        switch (k)
        {
            // Each case is guarded by its data being present; when the data is missing, control
            // falls through to the to-do summary at the end.
            case SlideKind.Code when Code is { } code:
                return (Lead.Mail, Spaced(code.Code),
                        (CodeCopied ? "已复制" : code.Source) + " · " + NestTopHandle.LeftText(CodeExpire).Replace("还剩 ", ""), false);
            case SlideKind.Code2 when Code2 is { } code2:
                return (Lead.Mail, Spaced(code2.Code),
                        (Code2Copied ? "已复制" : code2.Source) + " · " + NestTopHandle.LeftText(Code2Expire).Replace("还剩 ", ""), false);
            case SlideKind.Im when Im.Count > 0:
                return (Lead.App,
                        Im.Count == 1 ? Im[0].App + " · 新消息"
                        : Im.Count == 2 ? Im[0].App + "、" + Im[1].App + " 有新消息"
                        : $"{Im[0].App} 等 {Im.Count} 个软件有新消息",
                        ImAgo(Im[0].LastAt), false);
            case SlideKind.Todo when Live is { } live:
            {
                var left = live.When - DateTime.Now;
                return (Lead.Ring, live.Title, left > TimeSpan.Zero ? IslandTodo.Short(left) + "后" : "到点了", true);
            }
            case SlideKind.Tray when Tray.Count > 0:
                return (Lead.Thumb, NameOf(Tray[0].Path), Tray.Count > 1 ? $"中转 · {Tray.Count} 个" : "中转", false);
            case SlideKind.Next when Next is { } next:
            {
                var (_, place, at) = next;
                var until = at - DateTime.Now;
                // Under an hour, minutes are rounded up with a floor of 1, so 90 seconds reads as
                // 2 minutes.
                string when = until.TotalMinutes < 60 ? $"{Math.Max(1, (int)Math.Ceiling(until.TotalMinutes))} 分钟后"
                            : at.Date == DateTime.Today ? at.ToString("HH:mm")
                            : "明天 " + at.ToString("HH:mm");
                return (Lead.Clock, place, when, false);
            }
            case SlideKind.Countdown when Countdown is { } countdown:
            {
                var (_, note, days) = countdown;
                // The countdown is actionable only on the day itself or the day before.
                return (Lead.Calendar, note, days == 0 ? "就是今天" : days == 1 ? "明天" : $"还有 {days} 天", days <= 1);
            }
        }
        return (Lead.Check, TodayLeft > 0 ? $"今天还有 {TodayLeft} 件待办" : "今天的事都做完了", "", false);
    }

    static double Measure(Graphics g, string s, Font f)
    {
        // An empty string returns 0 without measuring; the typographic format leaves out GDI+
        // padding.
        return s.Length == 0 ? 0 : g.MeasureString(s, f, new SSizeF(4000, 60), StringFormat.GenericTypographic).Width;
    }

    /// <summary>一句话的内容：前面的小字、正文、有没有可点的地方。</summary>
    (string Time, string Text, bool Act) GlanceText(PillMode m)
    {
        if (m == PillMode.Toast) return ("", ToastText ?? "", ToastAction);
        if (m == PillMode.DropHint) return ("", "拖到这里，先放进中转", true);
        // Priority order: the live reminder, then the tray, then today's event, then the next-line
        // text.
        if (Live is { } live)
        {
            var left = live.When - DateTime.Now;
            if (left <= TimeSpan.Zero) return ("", "到点 · " + live.Title, true);
            // Minutes are rounded up, so 61 seconds reads as 2 minutes.
            string span = left.TotalSeconds < 60 ? "不到 1 分钟" : $"{(int)Math.Ceiling(left.TotalMinutes)} 分钟";
            return (live.When.ToString("HH:mm"), live.Title + " · 还有 " + span, false);
        }
        if (Tray.Count > 0)
        {
            string name = NameOf(Tray[0].Path);
            return ("中转", Tray.Count > 1 ? $"{name} 等 {Tray.Count} 个 · 点开" : name + " · 点开", false);
        }
        if (Event is { } ev)
        {
            var (_, note, years) = ev;
            return ("今天", years > 0 ? $"{note} · 第 {years} 年" : note, false);
        }
        // The clock is shown only when the next-line text is non-empty; _soon sets whether it is
        // clickable.
        return (_line.Length != 0 ? DateTime.Now.ToString("HH:mm") : "", _line, _soon);
    }
}
