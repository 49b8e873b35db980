/*
 * Runs a scripted self-check of the notice islands and returns a text report with one PASS or FAIL
 * line per check, a timestamp header and a final total. It overrides the shared static hooks on
 * NoticeIslandHost, closes every open toast and clears the recents list. It then drives
 * GeniusNoticeToast, NoticeKinds and NoticeIslandRenderer through scenarios: same-key replacement,
 * stack limits, hover pausing, lifetimes, error persistence, fullscreen suppression, window-owned
 * islands, progress completion, the recents cap and measured sizes. The finally block restores the
 * hooks whatever happened, so the self-check can run inside a live session.
 */
using System.Windows.Forms;

namespace VelteRix.Prototype.UI.NoticeIsland;

internal static class NoticeIslandSelfTest
{
    public static string Run()
    {
        var sb = new System.Text.StringBuilder();
        var pass = 0;
        var fail = 0;
        // Records every check both in the counters and in the report, so a failed condition never
        // stops the later checks.
        void Assert(bool cond, string name)
        {
            if (cond) pass++; else fail++;
            sb.AppendLine((cond ? "PASS " : "FAIL ") + name);
        }
        sb.AppendLine("selftest=island  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

        // The previous hook values are saved so the finally block can put back exactly what the
        // application had installed.
        var prevOffset = NoticeIslandHost.TestOffset;
        var prevFull = NoticeIslandHost.FullscreenProbe;
        QuietHost? anchor = null;
        try
        {
            NoticeIslandHost.TestOffset = new System.Drawing.Point(-20000, -20000);
            // The probe ignores its argument and always answers "not fullscreen", so results don't
            // depend on what is in the foreground on the test machine.
            NoticeIslandHost.FullscreenProbe = _ => false;
            GeniusNoticeToast.CloseAllNow();
            NoticeRecents.ClearForTest();

            // 叠放 + 同 key
            var first = GeniusNoticeToast.Show("check", "第一版", "", null, 0, null, "t_same");
            var count1 = GeniusNoticeToast.ActiveCount;
            var second = GeniusNoticeToast.Show("check", "第二版", "", null, 0, null, "t_same");
            // Passes only if the second Show with the same key returns the very same toast object,
            // no second island appears, and the title shows the new text.
            Assert(ReferenceEquals(first, second) && GeniusNoticeToast.ActiveCount == count1 && count1 == 1 && second.TitleNow == "第二版",
                "同 key 替换：只有 1 个岛、内容换成新的（原地，不叠加）");
            GeniusNoticeToast.CloseAllNow();

            var a1 = GeniusNoticeToast.Show("sparkle", "一", "", null, 0, null, "k1");
            var a2 = GeniusNoticeToast.Show("sparkle", "二", "", null, 0, null, "k2");
            var a3 = GeniusNoticeToast.Show("sparkle", "三", "", null, 0, null, "k3");
            var inChain = GeniusNoticeToast.ActiveCount == 3 && !a1.IsClosing;
            var a4 = GeniusNoticeToast.Show("sparkle", "四", "", null, 0, null, "k4");
            // The oldest island must already be closing while still counted, and the three newest
            // must stay. The active count therefore stays at 3 after the fourth Show.
            Assert(inChain && a1.IsClosing && !a2.IsClosing && !a3.IsClosing && !a4.IsClosing && GeniusNoticeToast.ActiveCount == 3,
                "叠 3 个：第 4 个来了最老的先开始消失，其余 3 个留下");
            GeniusNoticeToast.CloseAllNow();

            // 悬停暂停计时
            var hv = GeniusNoticeToast.Show("check", "悬停", "", null, 4000, null, "hov");
            // While hovered, advancing 10 s must leave the full 4000 ms. After leaving, 500 ms
            // must reduce it, and a further 10 s must start the close.
            hv.SimulateHover(true); hv.AdvanceLife(10_000);
            var stillOpen = hv.IsClosing == false && hv.LifeLeftMs == 4000;
            hv.SimulateHover(false); hv.AdvanceLife(500);
            var elapsedOnLeave = hv.IsClosing == false && hv.LifeLeftMs < 4000;
            hv.AdvanceLife(10_000);
            Assert(stillOpen && elapsedOnLeave && hv.IsClosing, "悬停暂停计时：悬停时 10 秒不减，离开后继续走，到点开始消失");
            GeniusNoticeToast.CloseAllNow();

            // 停留时长
            var t0 = GeniusNoticeToast.Show("check", "默认时长 0 按钮", "", null, 7000, null, "d0");
            var t2 = GeniusNoticeToast.Show("check", "默认时长 2 按钮", "", new[] {
                new GeniusNoticeToast.Action2("甲", () => { }, false, true),
                new GeniusNoticeToast.Action2("乙", () => { }, false, true)
            }, 7000, null, "d2");
            // Passing 7000 selects the default rule in NoticeKinds.EffectiveLife: 4000 + 1000 ×
            // buttons. With no buttons that gives 4000, and with two buttons 6000.
            Assert(t0.LifetimeMs == 4000 && t2.LifetimeMs == 6000,
                $"成功的默认 4 秒、每多一个按钮 +1 秒（0 按钮 {t0.LifetimeMs} ms，2 按钮 {t2.LifetimeMs} ms）");
            GeniusNoticeToast.CloseAllNow();

            // 出错的不消失
            var er = GeniusNoticeToast.Show("folder", "出错 A", "占用", null, 4000, System.Drawing.Color.FromArgb(255, 69, 58), "e1");
            var wr = GeniusNoticeToast.Show("close", "出错 B", "", null, 4000, null, "e2", kind: NoticeKind.Error);
            er.AdvanceLife(600_000); wr.AdvanceLife(600_000);
            // Both forms must resolve to Error and get lifetime 0. For the colour (255, 69, 58),
            // IsRed holds because R is at least 200 and G and B are at most 110. Ten simulated
            // minutes must not close either island.
            Assert(er.ResolvedKind == NoticeKind.Error && wr.ResolvedKind == NoticeKind.Error
                   && er.LifetimeMs == 0 && wr.LifetimeMs == 0 && !er.IsClosing && !wr.IsClosing,
                "出错的（红色 badge / NoticeKind.Error）不自动消失，10 分钟后还在");
            GeniusNoticeToast.CloseAllNow();

            // 前台全屏：屏幕级不显示，最近提示还在
            var recentsBefore = NoticeRecents.All.Count;
            NoticeIslandHost.FullscreenProbe = _ => true;
            // With the probe forced to report fullscreen, a screen-level island must be suppressed
            // and never become active. It must still be recorded first in recents and flagged as
            // suppressed.
            var s = GeniusNoticeToast.Show("check", "全屏时的提示", "不该弹出来", null, 7000, null, "fs");
            var screenPole = s.IsSuppressed && GeniusNoticeToast.ActiveCount == 0;
            var kept = NoticeRecents.All.Count == recentsBefore + 1 && NoticeRecents.All[0].Title == "全屏时的提示" && NoticeRecents.All[0].Suppressed;
            Assert(screenPole && kept, "前台全屏：屏幕级的不显示（0 个岛），但进了最近提示（标了“全屏时没显示”）");

            // 窗口内的照常显示
            anchor = new QuietHost { StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-6000, -6000), Size = new System.Drawing.Size(900, 600), ShowInTaskbar = false };
            anchor.Show();
            // Fullscreen is still reported here. An island owned by a window must still be shown,
            // which separates window-level islands from screen-level ones.
            var inWin = GeniusNoticeToast.Show("check", "窗口内的提示", "", null, 0, null, "inwin", owner: anchor);
            Assert(!inWin.IsSuppressed && GeniusNoticeToast.ActiveCount == 1 && inWin.Visible, "前台全屏时，窗口内的岛照常显示");
            // The probe is reset right after the window-level check so the hide and show checks
            // below run without fullscreen.
            NoticeIslandHost.FullscreenProbe = _ => false;

            // anchor 隐藏 / 再显示
            anchor.Hide();
            // Hiding the owner must hide the island and mark it as hidden by its host. Showing the
            // owner again must clear that mark.
            var followedHide = inWin.IsHiddenByHost && !inWin.Visible;
            anchor.Show();
            var followedShow = !inWin.IsHiddenByHost && inWin.Visible;
            Assert(followedHide && followedShow, "anchor 窗口隐藏 → 岛也隐藏（IsHiddenByHost），窗口再显示 → 岛回来");

            // owner = 那个窗口
            Assert(ReferenceEquals(inWin.Owner, anchor) && inWin.Handle != IntPtr.Zero,
                "窗口内的岛 owner = 那个窗口（不置顶、被别的窗口盖住时跟着被盖住）");

            // 窗口内也是最多叠 3 个
            GeniusNoticeToast.Show("sparkle", "窗内 1", "", null, 0, null, "w1", owner: anchor);
            GeniusNoticeToast.Show("sparkle", "窗内 2", "", null, 0, null, "w2", owner: anchor);
            GeniusNoticeToast.Show("sparkle", "窗内 3", "", null, 0, null, "w3", owner: anchor);
            // inWin plus three more makes four islands in the anchor. The limit of three applies
            // per window, so inWin, the oldest, must be closing.
            Assert(inWin.IsClosing && GeniusNoticeToast.ActiveCountIn(anchor) == 3,
                "窗口内同样最多叠 3 个（第 4 个来了最老的先消失）");
            GeniusNoticeToast.CloseAllNow();

            // 类型推断
            var red = Color.FromArgb(255, 69, 58);
            // The yellow colour has G = 191, above IsRed's limit of 110. A badge alone decides the
            // kind, so yellow must give Info even with a success icon.
            var yellow = Color.FromArgb(251, 191, 36);
            Assert(NoticeKinds.Resolve(NoticeKind.Auto, "check", null, 4000, 0) == NoticeKind.Success, "Auto：icon = check → Success");
            Assert(NoticeKinds.Resolve(NoticeKind.Auto, "folder", null, 4000, 1) == NoticeKind.Success, "Auto：icon = folder → Success");
            Assert(NoticeKinds.Resolve(NoticeKind.Auto, "copy", null, 4000, 0) == NoticeKind.Success, "Auto：icon = copy → Success");
            Assert(NoticeKinds.Resolve(NoticeKind.Auto, "restore", null, 4000, 0) == NoticeKind.Success, "Auto：icon = restore → Success");
            Assert(NoticeKinds.Resolve(NoticeKind.Auto, "sparkle", red, 4000, 0) == NoticeKind.Error, "Auto：红色 badge → Error");
            Assert(NoticeKinds.Resolve(NoticeKind.Auto, "folder", red, 4000, 0) == NoticeKind.Error, "Auto：红色 badge + folder 图标 → Error（色块优先）");
            Assert(NoticeKinds.Resolve(NoticeKind.Auto, "folder", yellow, 4000, 0) == NoticeKind.Info, "Auto：黄色 badge + folder 图标 → Info（不是绿色“成功”）");
            Assert(NoticeKinds.Resolve(NoticeKind.Auto, "sparkle", null, 0, 0) == NoticeKind.Info, "Auto：lifetime ≤ 0 且没有按钮 → Info");
            Assert(NoticeKinds.Resolve(NoticeKind.Auto, "clock", null, 8000, 2) == NoticeKind.Info, "Auto：其它 → Info");
            // Any kind other than Auto is returned unchanged, even when the icon would infer
            // Success.
            Assert(NoticeKinds.Resolve(NoticeKind.Progress, "check", null, 0, 0) == NoticeKind.Progress, "显式 kind 不被推断覆盖");

            // Progress → Complete：原地变结果
            var prog = GeniusNoticeToast.Show("", "正在移动 3 项到「道具」", "", null, 0, null, "prog", kind: NoticeKind.Progress);
            prog.SetProgress("正在移动 3 项到「道具」", 42);
            var progOk = prog.ResolvedKind == NoticeKind.Progress && prog.LifetimeMs == 0;
            var countBeforeComplete = GeniusNoticeToast.ActiveCount;
            prog.Complete("已移动 3 项到「道具」", "D:\\demo\\道具",
                new[] { new GeniusNoticeToast.Action2("撤销", () => { }, false, true) });
            // Completing must keep the same island, with no extra active toast. It must switch the
            // kind to Success, and the 5000 ms expected is 4 s plus 1 s for the single undo
            // button.
            Assert(progOk && GeniusNoticeToast.ActiveCount == countBeforeComplete
                   && prog.ResolvedKind == NoticeKind.Success && prog.TitleNow.StartsWith("已移动")
                   && prog.LifetimeMs == 5000,
                "进行中 → Complete：同一个岛原地变成成功结果（不新弹一条），时长 4+1 秒");
            GeniusNoticeToast.CloseAllNow();

            // 最近提示
            NoticeRecents.ClearForTest();
            NoticeIslandHost.FullscreenProbe = _ => true;
            // Fullscreen is forced on so the 35 notices go to recents without opening islands.
            // Only the newest 30, headed by number 34, must remain.
            for (var i = 0; i < 35; i++)
                GeniusNoticeToast.Show("check", $"第 {i} 条", "", null, 7000, null, $"rec{i}");
            NoticeIslandHost.FullscreenProbe = _ => false;
            Assert(NoticeRecents.All.Count == 30 && NoticeRecents.All[0].Title == "第 34 条",
                "最近提示只留最近 30 条，最新的在最前");

            // 尺寸常量
            var pill = NoticeIslandRenderer.Measure(new NoticeModel { Icon = "check", Title = "短", Kind = NoticeKind.Success });
            var wide = NoticeIslandRenderer.Measure(new NoticeModel { Icon = "check", Title = new string('长', 60), Sub = new string('说', 80), Kind = NoticeKind.Success });
            var card = NoticeIslandRenderer.Measure(new NoticeModel { Icon = "check", Title = "桌面整理好了", Sub = "23 个文件放进了 5 个盒子", Kind = NoticeKind.Success, Stats = new[] { ("图片", 12), ("文档", 5) } });
            // The pill must have height 44, radius half the height, and a minimum width of 233.
            // The long title and sub text must clamp the width at 610. Stats turn the model into a
            // card with width 440.
            Assert(pill.H == 44 && pill.Radius == 22 && pill.W == 233, $"胶囊：高 44 / 圆角 22 / 最小宽 233（实际 {pill.W}×{pill.H} r{pill.Radius}）");
            Assert(wide.W == 610, $"胶囊最大宽 610（实际 {wide.W}）");
            Assert(card.W == 440 && card.Radius == 21 && card.Card, $"卡片：宽 440 / 圆角 21（实际 {card.W} r{card.Radius}）");

            var pillDouble = NoticeIslandRenderer.Measure(new NoticeModel { Icon = "check", Title = "短", Kind = NoticeKind.Success }, 2d);
            // Scale 2 must double every dimension: 44 → 88, 22 → 44, 233 → 466.
            Assert(pillDouble.H == 88 && pillDouble.Radius == 44 && pillDouble.W == 466, $"2 倍：高 88 / 圆角 44 / 最小宽 466（实际 {pillDouble.W}×{pillDouble.H}）");
        }
        catch (Exception ex)
        {
            // An exception counts as one failure and skips the remaining checks. The finally block
            // still restores the hooks.
            fail++;
            sb.AppendLine("FAIL 异常：" + ex);
        }
        finally
        {
            // Each cleanup step has its own try, so a failure while closing toasts or the window
            // can't prevent the static hooks from being restored.
            try { GeniusNoticeToast.CloseAllNow(); } catch { }
            try { anchor?.Close(); anchor?.Dispose(); } catch { }
            NoticeIslandHost.FullscreenProbe = prevFull;
            NoticeIslandHost.TestOffset = prevOffset;
            NoticeRecents.ClearForTest();
        }

        sb.AppendLine($"合计 PASS={pass} FAIL={fail}");
        return sb.ToString();
    }

    /// <summary>不抢焦点的测试宿主窗口。</summary>
    private sealed class QuietHost : Form, INoticeIslandHost
    {
        /// <summary>
        /// Form.ShowWithoutActivation returning true lets the host appear without taking focus from
        /// the window the user is in.
        /// </summary>
        protected override bool ShowWithoutActivation => true;
        public Rectangle IslandArea => Bounds;
    }
}
