/*
 * Renders the island into a PNG without ever showing it on screen, for named acceptance and
 * promotional scenes. DebugShot and PromoShot follow the same sequence. Each builds a fresh
 * TopPill parked far off-screen, fills the data fields and picks a PillMode for the requested
 * scene, snaps mode, content opacity and geometry straight to that mode's targets, calls Render
 * once and saves the resulting _work bitmap. DebugShot takes tray contents from DebugTray and
 * writes failures to the log, while PromoShot rejects unknown names and crops the frame before
 * saving. HitAt maps a point to the action string of the first matching hit rectangle, but only in
 * card views.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Mail;
using VelteRix.Prototype.Services.Promo;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>
/// 顶部灵动岛。
/// </summary>
internal sealed partial class TopPill : Form
{
    // ──── 本地验收截图：按给定场景摆好状态，直接落盘首帧位图。
    internal static void DebugShot(string what, string dir)
    {
        // Builds one scene named by what and saves it as snapshot_island_{what}.png under dir. Any
        // exception, including one from Render or Save, is caught and logged with only its
        // message, so the caller sees no failure beyond the log line. A name the switch does not
        // match leaves mode at Idle and still produces a file.
        try
        {
            // A new instance is made for each shot, so instance fields from an earlier shot do not
            // carry over; only the static caches assigned below do.
            var f = new TopPill();
            // Reading Handle forces the native window to exist before it is sized and rendered.
            f.CreateControl(); _ = f.Handle;
            // Coordinates of -30000 keep the window far outside any screen, while it still gets
            // the full island area as its size.
            f.Bounds = new Rectangle(-30000, -30000, f.Dip(AreaWDip), f.Dip(AreaHDip));
            var now = DateTime.Now;
            var todayItem = new IslandTodoItem("debug", "和设计组过一遍首页改版方案",
                now.AddSeconds(5).AddMinutes(12), "工作", Color.FromArgb(142, 142, 147));
            var todo = todayItem with { When = now.AddSeconds(-20) };
            var mode = PillMode.Idle;
            switch (what)
            {
                case "compact": f.Live = todayItem; mode = PillMode.Compact; break;
                case "compactdue": f.Live = todo; mode = PillMode.Compact; break;
                case "glance":
                    f.Live = todayItem;
                    f.Slides = [SlideKind.Todo, SlideKind.Tray, SlideKind.Next];
                    f._shownSlide = SlideKind.Todo;
                    mode = PillMode.Near;
                    break;
                case "card":
                    f.Live = todayItem; f.CardItem = todayItem; f.Extra = 1; mode = PillMode.Card; break;
                case "carddue":
                    f.Live = todo; f.CardItem = todo; mode = PillMode.Card; break;
                case "carddetail":
                    // 步骤但无截图：只有圆点+文字，无图片行——确认 cv≤0 时窗口不撑开留空白。
                    f.Live = f.CardItem = todayItem with { When = now.AddMinutes(3) };
                    // _detailCache and _stepsCache are assigned without an instance, so they are
                    // static and stay set after this shot returns. Their first element matches the
                    // card item's Id ("debug" here), and the current tick count is stored as the
                    // second element.
                    _detailCache = ("debug", Environment.TickCount64,
                        "3 步",
                        "第一步：写清楚这一步做什么；点工具栏「截图」框选，插入到这里　"
                        + "第二步：第二步要做什么；截图里的红圈位置最好标出来");
                    mode = PillMode.Card;
                    break;
                case "cardsteps":
                    // 验收用：有步骤的待办详情卡，检查标题和步骤文字不被胶囊轮廓裁掉。
                    f.Live = f.CardItem = todayItem with { Id = "debug", Title = "新品上架流程",
                        When = now.AddMinutes(14).AddSeconds(52) };
                    // Four steps with one true flag followed by three false ones, so both flag
                    // states appear on the card at once.
                    _stepsCache = ("debug", Environment.TickCount64, [
                        ("主图 5 张：白底 1 + 场景 4", true), ("尺寸 800×800，文件名用货号", false),
                        ("发给运营确认", false), ("上架后看一眼前台显示", false)]);
                    mode = PillMode.Card;
                    break;
                case "cardbody":
                    // 验收：到点待办 + 没有步骤 + 一段备注，看卡下缘是否漂亮
                    f.Live = f.CardItem = todayItem with { Id = "debug", Title = "给供应商打电话",
                        When = now.AddSeconds(45) };
                    // An empty step list, an empty first detail string and text in the second
                    // string give the note-only layout named above.
                    _stepsCache = ("debug", Environment.TickCount64, []);
                    _detailCache = ("debug", Environment.TickCount64, "",
                        "问清楚第二批货的到港时间；顺便确认发票抬头改成新公司名称，别忘了要电子版。");
                    mode = PillMode.Card;
                    break;
                case "cardsimple":
                    // 验收：简洁待办（无步骤无备注无截图）。
                    f.Live = f.CardItem = todayItem with { Id = "debug2", Title = "吃饭",
                        When = now.AddMinutes(14).AddSeconds(52) };
                    // Id "debug2" keeps these simple-card scenes apart from the "debug" entries
                    // other scenes store. Both caches are refilled with empty values, so nothing
                    // left over from an earlier shot is drawn.
                    _stepsCache = ("debug2", Environment.TickCount64, []);
                    _detailCache = ("debug2", Environment.TickCount64, "", "");
                    mode = PillMode.Card;
                    break;
                case "cardlong":
                    // 验收：长标题的简洁待办。
                    f.Live = f.CardItem = todayItem with { Id = "debug2", Title = "和设计组过一遍首页改版方案，顺便定下周的评审时间",
                        When = now.AddHours(1).AddMinutes(5).AddSeconds(12) };
                    _stepsCache = ("debug2", Environment.TickCount64, []);
                    _detailCache = ("debug2", Environment.TickCount64, "", "");
                    mode = PillMode.Card;
                    break;
                case "cardover":
                    // 验收：已过期的简洁待办。
                    f.Live = f.CardItem = todayItem with { Id = "debug2", Title = "吃饭",
                        When = now.AddMinutes(-3).AddSeconds(-12) };
                    _stepsCache = ("debug2", Environment.TickCount64, []);
                    _detailCache = ("debug2", Environment.TickCount64, "", "");
                    mode = PillMode.Card;
                    break;
                // Snooze and Done reuse the already-due item and only switch the card's sub-state
                // through _card.
                case "snooze": f.Live = f.CardItem = todo; f._card = CardState.Snooze; mode = PillMode.Card; break;
                case "done": f.Live = f.CardItem = todo; f._card = CardState.Done; mode = PillMode.Card; break;
                case "event": f.Event = ("debug", "妈妈生日", 52); f.CardIsEvent = true; mode = PillMode.Card; break;
                case "thin": f.Live = todayItem; mode = PillMode.Thin; break;
                case "tray": f.Tray = DebugTray(); mode = PillMode.Tray; break;
                case "codebig": f.Code = new("482913", "淘宝", TimeSpan.FromMinutes(5)); mode = PillMode.CodeBig; break;
                case "aiwarn":
                    f.Ai = DebugAi();
                    // The three AI scenes share the DebugAi data and differ only in AiKind and the
                    // first quota's SessionLeft. The values are 18; 0 with a reset 2 h 13 min 5 s
                    // away; and 100.
                    f.AiQ = f.Ai[0] with { SessionLeft = 18 };
                    f.AiKind = 0;
                    mode = PillMode.Ai;
                    break;
                case "aiout":
                    f.Ai = DebugAi();
                    f.AiQ = f.Ai[0] with { SessionLeft = 0, SessionResetsAt = now.AddHours(2).AddMinutes(13).AddSeconds(5) };
                    f.AiKind = 1;
                    mode = PillMode.Ai;
                    break;
                case "aiback":
                    f.Ai = DebugAi();
                    f.AiQ = f.Ai[0] with { SessionLeft = 100 };
                    f.AiKind = 2;
                    mode = PillMode.Ai;
                    break;
                case "aiglance":
                    f.Ai = DebugAi();
                    f.Slides = [SlideKind.Ai];
                    f._shownSlide = SlideKind.Ai;
                    mode = PillMode.Near;
                    break;
                case "aicard":
                    f.Ai = DebugAi();
                    mode = PillMode.AiCard;
                    break;
                case "im": f.Im = DebugIm(); f.ImQ = f.Im[0]; mode = PillMode.Im; break;
                case "imagain": f.Im = DebugIm(); f.ImQ = f.Im[0] with { Bursts = 3 }; mode = PillMode.Im; break;
                case "imsum": f.Im = DebugIm(); f.ImQ = f.Im[0]; f.ImSummary = true; mode = PillMode.Im; break;
                // Take(1) keeps a single pending IM entry, while immini2 passes the whole DebugIm
                // list to the same mode.
                case "immini": f.Im = DebugIm().Take(1).ToList(); mode = PillMode.ImMini; break;
                case "immini2": f.Im = DebugIm(); mode = PillMode.ImMini; break;
                case "imbubble": f.Live = todayItem; f.Im = DebugIm(); mode = PillMode.Compact; break;
                case "imglance": f.Im = DebugIm(); f.Slides = [SlideKind.Im]; f._shownSlide = SlideKind.Im; mode = PillMode.Near; break;
                case "imglance1": f.Im = DebugIm().Take(1).ToList(); f.Slides = [SlideKind.Im]; f._shownSlide = SlideKind.Im; mode = PillMode.Near; break;
                case "codemini":
                    f.Code = new("482913", "淘宝", TimeSpan.FromMinutes(5));
                    // TickCount64 counts milliseconds, so this expiry lies 272 s ahead, i.e. 4 min
                    // 32 s, against the five-minute span the code was created with.
                    f.CodeExpire = Environment.TickCount64 + 272000;
                    mode = PillMode.CodeMini;
                    break;
                case "codevalid":
                    f.Code = new("482913", "淘宝", TimeSpan.FromMinutes(5));
                    // 232000 ms leaves 3 min 52 s. The copied scenes below use the same value, so
                    // CodeCopied is the only difference.
                    f.CodeExpire = Environment.TickCount64 + 232000;
                    mode = PillMode.CodeBig;
                    break;
                case "codecopied":
                    // 刚复制成功的迷你态
                    f.Code = new("482913", "淘宝", TimeSpan.FromMinutes(5));
                    f.CodeCopied = true;
                    f.CodeExpire = Environment.TickCount64 + 232000;
                    mode = PillMode.CodeMini;
                    break;
                case "codecopiedbig":
                    // 同上，大卡复制态
                    f.Code = new("482913", "淘宝", TimeSpan.FromMinutes(5));
                    f.CodeCopied = true;
                    f.CodeExpire = Environment.TickCount64 + 232000;
                    mode = PillMode.CodeBig;
                    break;
                case "codelast":
                    // 剩 40 秒
                    f.Code = new("482913", "淘宝", TimeSpan.FromMinutes(5));
                    f.CodeExpire = Environment.TickCount64 + 40000;
                    mode = PillMode.CodeMini;
                    break;
                case "codethin": f.Code = new("482913", "淘宝", TimeSpan.FromMinutes(5)); f.ThinCode = true; mode = PillMode.Thin; break;
                case "codequeue":
                    // 两枚验证码同到，轮播停在第二枚
                    f.Code = new("482913", "淘宝", TimeSpan.FromMinutes(5)); f.CodeExpire = Environment.TickCount64 + 232000;
                    f.Code2 = new("7731", "12306", TimeSpan.FromMinutes(10)); f.Code2Expire = Environment.TickCount64 + 545000;
                    f.Slides = [SlideKind.Code, SlideKind.Code2, SlideKind.Summary];
                    // Sel indexes Slides, and index 1 is Code2, which matches _shownSlide. Code2
                    // expires 545000 ms ahead, i.e. 9 min 5 s.
                    f.Sel = 1;
                    f._shownSlide = SlideKind.Code2;
                    mode = PillMode.Near;
                    break;
                case "stack":
                    // 验收：窄卡叠纸
                    f.Live = todayItem; f.Im = DebugIm();
                    f.Code = new("482913", "淘宝", TimeSpan.FromMinutes(5)); f.CodeExpire = Environment.TickCount64 + 232000;
                    f.Slides = [SlideKind.Code, SlideKind.Todo, SlideKind.Im, SlideKind.Tray]; f.Tray = DebugTray();
                    // Four slides are listed but StackVis is 3, and Sel 0 puts the Code slide in
                    // front.
                    f.StackVis = 3; f.Sel = 0;
                    mode = PillMode.Near;
                    break;
                case "stackbg":
                    f.Next = ("d", "给供应商打电话", now.AddHours(2));
                    f.Countdown = ("d", "春节", 82);
                    f.Slides = [SlideKind.Next, SlideKind.Countdown];
                    f.StackVis = 2;
                    mode = PillMode.Near;
                    break;
                case "compactwide":
                    f.Live = todayItem;
                    mode = PillMode.Compact;
                    break;
                case "compactshort":
                    // 验收：更短的小标题
                    f.Live = todayItem with { Title = "交电费" };
                    mode = PillMode.Compact;
                    break;
                case "second":
                    f.Live = todayItem;
                    f.Code = new("482913", "淘宝", TimeSpan.FromMinutes(5));
                    f.Im = DebugIm();
                    f.Second = SlideKind.Code;
                    f.MoreCount = 1;
                    mode = PillMode.Compact;
                    break;
                case "mailbroken":
                    f.StatusEv = new StatusEvent(StatusKind.MailBroken, "QQ邮箱 断开了", "授权码不对");
                    mode = PillMode.Status;
                    break;
                case "caps": f.StatusEv = new StatusEvent(StatusKind.CapsOn, "大写锁定已开", null); mode = PillMode.Status; break;
                case "ime": f.StatusEv = new StatusEvent(StatusKind.ImeChinese, "中", null); mode = PillMode.Status; break;
                case "imeen": f.StatusEv = new StatusEvent(StatusKind.ImeEnglish, "英", null); mode = PillMode.Status; break;
                case "imemid":
                    // 切换后 110ms 的「英」，看过渡中间帧
                    f.StatusEv = new StatusEvent(StatusKind.ImeEnglish, "英", null);
                    mode = PillMode.Status; break;
                case "power": f.StatusEv = new StatusEvent(StatusKind.PowerUnplugged, "正在使用电池", "76%"); mode = PillMode.Status; break;
                case "net": f.StatusEv = new StatusEvent(StatusKind.NetOff, "网络已断开", null); mode = PillMode.Status; break;
                case "bt": f.StatusEv = new StatusEvent(StatusKind.BtConnected, "AirPods Pro 已连接", null); mode = PillMode.Status; break;
                case "extbroken":
                    f.StatusEv = new StatusEvent(StatusKind.ExtBroken, "飞书 需要重新授权", null);
                    mode = PillMode.Status;
                    break;
                case "glancetray":
                    f.Tray = DebugTray(); f.Slides = [SlideKind.Tray, SlideKind.Next, SlideKind.Countdown];
                    f.Sel = 0; f._shownSlide = SlideKind.Tray; mode = PillMode.Near; break;
                case "glancenext":
                    f.Next = ("d", "给我打电话", now.AddHours(2));
                    f.Slides = [SlideKind.Tray, SlideKind.Next, SlideKind.Countdown];
                    // Sel 1 is the index of Next in Slides and is kept equal to _shownSlide.
                    f.Sel = 1; f._shownSlide = SlideKind.Next; mode = PillMode.Near; break;
                case "glancecd":     // 倒数日
                    f.Countdown = ("d", "春节", 82);
                    f.Slides = [SlideKind.Next, SlideKind.Countdown];
                    f.Sel = 1; f._shownSlide = SlideKind.Countdown; mode = PillMode.Near; break;
                case "glancesum":    // 今日摘要
                    f.TodayLeft = 3; f.Slides = [SlideKind.Summary]; f._shownSlide = SlideKind.Summary;
                    mode = PillMode.Near; break;
                case "traybubble":
                    // Live plus Tray under Tray mode; the "bubble" scene below sets the same data
                    // under Compact mode.
                    f.Live = todayItem; f.Tray = DebugTray();
                    mode = PillMode.Tray; break;
                case "bubble":
                    f.Live = todayItem; f.Tray = DebugTray();
                    mode = PillMode.Compact; break;
                case "traycard":     // 托盘卡片，选中一行
                    // The selected path is one of the DebugTray entries, so exactly one listed row
                    // is marked.
                    f.Tray = DebugTray(); f._traySel.Add(@"C:\Windows\win.ini");
                    mode = PillMode.TrayCard; break;
                case "trayboxes":
                    f.Tray = DebugTray(); f._trayPanel = TrayPanel.Boxes;
                    mode = PillMode.TrayCard; break;
                case "dropzone":     // 接收落盘
                    // PromoShot's island_drop uses the same _dropSide value.
                    f.Tray = DebugTray(); f._dropSide = 1;
                    mode = PillMode.DropZone; break;
                case "toast":
                    f.ToastText = "已清空中转 · 撤销"; f.ToastAction = true;
                    mode = PillMode.Toast; break;
            }
            // Mode and content both equal the target mode and content opacity is 1, so the frame
            // shows finished content rather than content partway through fading in. HitAt also
            // treats content below 0.5 as inactive.
            f._mode = mode; f._content = mode; f._contentA = 1;
            // TargetsFor gives width, height, top and alpha for the mode. Resetting each value and
            // assigning both _a and _ta puts the geometry at its target with no motion left before
            // the single Render.
            var t = f.TargetsFor(mode);
            f._w.Reset(t.w); f._h.Reset(t.h); f._top.Reset(t.top); f._a = f._ta = t.a;
            // Status scenes store the event as _imeEv and date it 1000 ms back, or 110 ms back for
            // imemid. Only that scene is therefore captured early in the transition.
            if (f.StatusEv is { } sev) { f._imeEv = sev; f._imeAt = Environment.TickCount64 - (what == "imemid" ? 110 : 1000); }
            // The shot captures this single Render, whose bitmap is held in _work.
            f.Render();
            var path = Path.Combine(dir, $"snapshot_island_{what}.png");
            // If _work is null, the null-conditional operator skips Save.
            f._work?.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            NestTopHandle.Log($"islandtest shot {path}");
            f.Close(); f.Dispose();
        }
        catch (Exception ex) { NestTopHandle.Log($"islandtest fail {ex.Message}"); }
    }

    /// <summary>
    /// Renders one promo scene and writes it to outPath after cropping. Unlike DebugShot, it throws
    /// on an unknown name or a missing bitmap, and exceptions reach the caller. The finally block
    /// closes and disposes the form either way.
    /// </summary>
    internal static void PromoShot(string name, string outPath)
    {
        // Created before the try block so that the finally block can always reach it.
        var f = new TopPill();
        try
        {
            f.CreateControl(); _ = f.Handle;
            f.Bounds = new Rectangle(-30000, -30000, f.Dip(AreaWDip), f.Dip(AreaHDip));
            var now = DateTime.Now;
            // Due 14 min 51.9 s from now; the card scenes replace its Id "promo1".
            var todayItem = new IslandTodoItem("promo1", "给供应商回电话",
                now.AddMinutes(14).AddSeconds(51).AddMilliseconds(900), "工作", Color.FromArgb(255, 159, 10));
            // A local copy of the quota list, which island_ai uses to take its first entry as AiQ.
            List<AiQuota>? ai = null;
            var mode = PillMode.Idle;
            switch (name)
            {
                case "island_compact":
                    f.Live = todayItem;
                    mode = PillMode.Compact;
                    break;
                case "island_stack":
                    f.Live = todayItem;
                    // One pending IM entry with a zero handle and two times, two minutes and eight
                    // seconds in the past.
                    f.Im = [new ImPending("微信", "", IntPtr.Zero, now.AddMinutes(-2), now.AddSeconds(-8), 1)];
                    // Two demo image names resolved under PromoDemo.DemoFiles and stamped with UTC
                    // time, whereas DebugTray uses local time.
                    f.Tray = new[] { "海滩.jpg", "深蓝.jpg" }
                        .Select(x => new TrayEntry { Path = Path.Combine(PromoDemo.DemoFiles, x), AddedAt = DateTime.UtcNow })
                        .ToList();
                    f.Code = new("482913", "淘宝", TimeSpan.FromMinutes(5));
                    f.CodeExpire = Environment.TickCount64 + 232000;
                    f.Slides = [SlideKind.Code, SlideKind.Todo, SlideKind.Im, SlideKind.Tray];
                    f.StackVis = 3;
                    f.Sel = 0;
                    mode = PillMode.Near;
                    break;
                case "island_code":
                    f.Code = new("482913", "淘宝", TimeSpan.FromMinutes(5));
                    f.CodeExpire = Environment.TickCount64 + 232000;
                    mode = PillMode.CodeBig;
                    break;
                case "island_card_steps":
                    f.Live = f.CardItem = todayItem with
                    {
                        Id = "promo_steps",
                        Title = "新品上架流程",
                        When = now.AddMinutes(14).AddSeconds(51).AddMilliseconds(900)
                    };
                    // The cache Id "promo_steps" matches the card item set just above; the step
                    // flags are one true followed by three false.
                    _stepsCache = ("promo_steps", Environment.TickCount64,
                    [
                        ("准备主图 5 张", true), ("填写标题和卖点", false), ("发给运营确认", false), ("上架后看一眼前台显示", false)
                    ]);
                    mode = PillMode.Card;
                    break;
                case "island_card_simple":
                    f.Live = f.CardItem = todayItem with { Id = "promo_simple", Title = "交周报" };
                    _stepsCache = ("promo_simple", Environment.TickCount64, []);
                    _detailCache = ("promo_simple", Environment.TickCount64, "", "");
                    mode = PillMode.Card;
                    break;
                case "island_status_ime":
                    f.StatusEv = new StatusEvent(StatusKind.ImeChinese, "中", null);
                    mode = PillMode.Status;
                    break;
                case "island_status_ime_en":
                    f.StatusEv = new StatusEvent(StatusKind.ImeEnglish, "英", null);
                    mode = PillMode.Status;
                    break;
                case "island_drop":
                    f.Tray = new[] { "海滩.jpg", "深蓝.jpg" }
                        .Select(x => new TrayEntry { Path = Path.Combine(PromoDemo.DemoFiles, x), AddedAt = DateTime.UtcNow })
                        .ToList();
                    f._dropSide = 1;
                    mode = PillMode.DropZone;
                    break;
                case "island_ai_card":
                    f.Ai = ai = [new AiQuota("claude", "Claude", AiQuotaService.ClaudeColor,
                        64, now.AddHours(3).AddMinutes(20),
                        81, now.AddDays(3), null, "",
                        true, now, "")];
                    mode = PillMode.AiCard;
                    break;
                case "island_ai":
                    f.Ai = ai = [new AiQuota("claude", "Claude", AiQuotaService.ClaudeColor,
                        64, now.AddHours(3).AddMinutes(20),
                        81, now.AddDays(3), null, "",
                        true, now, "")];
                    f.AiQ = ai[0];
                    f.Slides = [SlideKind.Ai];
                    f._shownSlide = SlideKind.Ai;
                    mode = PillMode.Near;
                    break;
                default:
                    // Unknown names fail before any rendering happens, and the finally block still
                    // disposes the form.
                    throw new ArgumentException($"unknown promo island shot {name}");
            }
            f._mode = mode; f._content = mode; f._contentA = 1;
            var t = f.TargetsFor(mode);
            f._w.Reset(t.w); f._h.Reset(t.h); f._top.Reset(t.top); f._a = f._ta = t.a;
            // Promo status shots always date the event 1000 ms back, so there is no mid-transition
            // variant here.
            if (f.StatusEv is { } sev) { f._imeEv = sev; f._imeAt = Environment.TickCount64 - 1000; }
            f.Render();
            // Thrown rather than skipped, so a missing frame reaches the caller as an exception.
            if (f._work is null) throw new InvalidOperationException("no bitmap");
            // The crop is a new bitmap, disposed by using after it is saved; the second argument
            // is the integer 40.
            using var crop = PromoDemo.CropToContent(f._work, (int)Math.Round(40d));
            crop.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
            PromoDemo.Log($"ok {name} -> {outPath} {crop.Width}x{crop.Height}");
        }
        finally
        {
            // Failures in Close or Dispose are ignored so they cannot replace an exception thrown
            // from the try block.
            try { f.Close(); f.Dispose(); } catch { /* best effort */ }
        }
    }
    // ──── 托盘模拟条目 ────
    private static List<TrayEntry> DebugTray() =>
        ((string[])
        [
            @"C:\Windows\Web\Wallpaper\Windows\img0.jpg",
            @"C:\Windows\Web\Screen\img100.jpg",
            @"C:\Windows\notepad.exe",
            @"C:\Windows\win.ini",
            @"C:\Windows\Fonts",
            @"C:\Windows\explorer.exe",
            @"C:\Windows\regedit.exe",
            @"C:\Windows\system.ini",
            @"C:\nope\丢了的文件.txt"
        ]).Select(p => new TrayEntry { Path = p, AddedAt = DateTime.Now }).ToList();

    /// <summary>
    /// Returns the action string of the first entry in _hits whose rectangle contains p, or null.
    /// Only Card, TrayCard and AiCard content reacts, and only once content opacity reaches 0.5, so
    /// clicks during an early fade-in return null.
    /// </summary>
    private string? HitAt(Point p)
    {
        // 点击区只在卡片视图生效（其余模式不参与点击）
        if (_content is not (PillMode.Card or PillMode.TrayCard or PillMode.AiCard) || _contentA < .5) return null;
        // The order of _hits settles overlaps: the first rectangle containing the point wins. An
        // action of "none" returns null at once, so that rectangle blocks any later one beneath
        // it.
        foreach (var (rect, act) in _hits)
            if (rect.Contains(p)) return act == "none" ? null : act;
        // Null when no rectangle contains the point.
        return null;
    }
}
