/*
 * Checks the to-do features. Self-test and preview command-line switches are run through
 * ProgramRun and judged by exit code, output and written files. The quick time parser, plan
 * grouping, repeat rules and countdown figures are reached by reflection on types in the program's
 * assembly. QuickTime wraps the parser's out parameters in a nullable tuple, so each case is one
 * assertion.
 */
using System.Reflection;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Tests;

public class TodoTests
{
    [Fact]
    public void EventEditorTestSwitchCreatesCountdownAndAnniversaryAndExitsZero()
    {
        using var run = new ProgramRun();
        var (code, output) = run.Run(60000, "--event-editor-test");
        Assert.True(code == 0, output);
        Assert.Contains("PASS countdown saved", output);
        Assert.Contains("PASS anniversary saved", output);
        Assert.Contains("event editor self-test: all passed", output);
    }

    [Fact]
    public void ScreenGlowPreviewWritesItsPng()
    {
        using var run = new ProgramRun();
        string dir = Path.Combine(run.Home, "out");
        var (code, output) = run.Run(60000, "--screen-glow-preview", dir);
        Assert.True(code == 0, output);
        // More than 1000 bytes is required, so an empty or stub PNG fails.
        Assert.True(new FileInfo(Path.Combine(dir, "screen_glow_preview.png")).Length > 1000, output);
    }

    [Fact]
    public void TestScreenGlowShowsTheGlowAndStaysUp()
    {
        using var run = new ProgramRun();
        var p = run.Start("--test-screen-glow", "喝水时间到", "Amber");
        // 光效一直亮到用户点完成：几秒后进程仍在，没有因异常退出
        bool ended = p.WaitForExit(5000);
        if (!ended) p.Kill();
        Assert.False(ended, "the glow ended by itself: " + run.Wait(p, 10000).Output);
    }

    [Fact]
    public void QuickTimeWordsAreParsedAndStrippedFromTheTitle()
    {
        // Every case below is resolved relative to this fixed "now", so results do not depend on
        // the clock.
        var now = new DateTime(2026, 11, 4, 10, 0, 0); // 周三 10:00
        Assert.Equal(("打电话", new DateTime(2026, 11, 5, 9, 0, 0)), QuickTime("明天 9 点 打电话", now));
        Assert.Equal(("开会", new DateTime(2026, 11, 4, 15, 0, 0)), QuickTime("下午3点开会", now));
        Assert.Equal(("喝水", new DateTime(2026, 11, 4, 10, 20, 0)), QuickTime("20分钟后 喝水", now));
        // 上午已过、下午未到的「3 点」当下午；过去的钟点顺延到明天
        Assert.Equal(("取快递", new DateTime(2026, 11, 4, 15, 0, 0)), QuickTime("3 点 取快递", now));
        // A bare "8:30" after 10:00 has missed the morning slot, so it becomes 20:30 the same day.
        Assert.Equal(("call bank", new DateTime(2026, 11, 4, 20, 30, 0)), QuickTime("call bank 8:30", now));
        // At 22:00 both slots have passed, so it rolls to 8:30 the next morning.
        Assert.Equal(("call bank", new DateTime(2026, 11, 5, 8, 30, 0)), QuickTime("call bank 8:30", now.AddHours(12)));
        // At 20:11 the evening slot is still ahead, so it stays 20:30.
        Assert.Equal(("call bank", new DateTime(2026, 11, 4, 20, 30, 0)), QuickTime("call bank 8:30", new DateTime(2026, 11, 4, 20, 11, 0)));
        Assert.Equal(("周会", new DateTime(2026, 11, 6, 10, 30, 0)), QuickTime("周五 10:30 周会", now));
        Assert.Equal(("健身", new DateTime(2026, 11, 4, 10, 30, 0)), QuickTime("十点半 健身", now));
        // 没有时间词、钟点越界、日子不存在：不给时间
        Assert.Null(QuickTime("买牛奶", now));
        // An hour of 25 and a day that does not exist make Parse return false, and the helper
        // returns null.
        Assert.Null(QuickTime("25:00 加班", now));
        Assert.Null(QuickTime("2月30日 聚会", now));
    }

    [Fact]
    public void PlanViewPutsEachDayInOneGroup()
    {
        // PlanGroup is a non-public static method taking the item's date and then today. It
        // returns the group label.
        var group = typeof(TileCustomItem).Assembly.GetType("VelteRix.Prototype.UI.TodoCenterWindow", true)!.GetMethod("PlanGroup", BindingFlags.Static | BindingFlags.NonPublic)!;
        // Maps each day offset from today to its group label. For example, -1 gives "已过期".
        string[] Groups(DateTime today, params int[] days) => days.Select(d => (string)group.Invoke(null, new object[] { today.AddDays(d), today })!).ToArray();
        // 周日：明天是下周一，之后都归「以后」；周三：周五到周日归「本周」
        Assert.Equal(new[] { "已过期", "今天", "明天", "以后", "以后" }, Groups(new DateTime(2026, 11, 8), -1, 0, 1, 2, 7));
        Assert.Equal(new[] { "明天", "本周", "本周", "以后" }, Groups(new DateTime(2026, 11, 4), 1, 2, 4, 5));
    }

    [Fact]
    public void RepeatAndCountdownRules()
    {
        var repeat = typeof(TileCustomItem).Assembly.GetType("VelteRix.Prototype.Services.TodoRepeat", true)!;
        string self = (string)repeat.GetMethod("SelfTest", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null)!;
        Assert.Contains("fail=0", self);
        DateTime? Next(string prev, string rule, string now) => (DateTime?)repeat.GetMethod("Next", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, new object?[] { DateTime.Parse(prev), rule, DateTime.Parse(now) });
        // Daily repeat returns the first occurrence after "now", not the previous date plus one
        // day, so several missed days are skipped.
        Assert.Equal(DateTime.Parse("2026-11-06 09:00"), Next("2026-11-01 09:00", "daily", "2026-11-05 10:00"));
        Assert.Equal(DateTime.Parse("2026-11-09 09:00"), Next("2026-11-06 09:00", "weekdays", "2026-11-06 10:00")); // 周五 → 周一
        // A monthly rule starting on the 31st is clamped to the last day of a shorter month. An
        // empty rule gives no next date.
        Assert.Equal(DateTime.Parse("2026-02-28 09:00"), Next("2026-01-31 09:00", "monthly", "2026-02-01 00:00"));
        Assert.Null(Next("2026-11-05 09:00", "", "2026-11-05 10:00"));

        var today = new DateTime(2026, 12, 13);
        // The days figure is a magnitude: a target three days past gives 3 with the past flag set,
        // not -3.
        Assert.Equal((20, "还有 20 天", false, false), new TileCustomItem { ItemType = TodoItemType.Countdown, TargetDate = today.AddDays(20) }.GetCountdownInfo(today));
        Assert.Equal((3, "已过 3 天", false, true), new TileCustomItem { ItemType = TodoItemType.Countdown, TargetDate = today.AddDays(-3) }.GetCountdownInfo(today));
        Assert.True(new TileCustomItem { ItemType = TodoItemType.Countdown, TargetDate = today }.GetCountdownInfo(today).isToday);
        // 纪念日按年循环：去年的日子数到今年/明年的下一次；2/29 在平年落到 2/28
        Assert.Equal(5, new TileCustomItem { ItemType = TodoItemType.Anniversary, TargetDate = new DateTime(2023, 12, 18) }.GetCountdownInfo(today).days);
        Assert.Equal(360, new TileCustomItem { ItemType = TodoItemType.Anniversary, TargetDate = new DateTime(2020, 12, 8) }.GetCountdownInfo(today).days);
        // A Feb 29 anniversary falls on Feb 28 in the next non-leap year.
        Assert.Equal((new DateTime(2027, 2, 28) - today).Days, new TileCustomItem { ItemType = TodoItemType.Anniversary, TargetDate = new DateTime(2024, 2, 29) }.GetCountdownInfo(today).days);
    }

    static (string title, DateTime when)? QuickTime(string text, DateTime now)
    {
        var parse = typeof(TileCustomItem).Assembly.GetType("VelteRix.Prototype.UI.TodoQuickTime", true)!.GetMethod("Parse", BindingFlags.Static | BindingFlags.Public)!;
        var args = new object?[] { text, now, null, null };
        // Returns null when Parse reports failure or when it leaves the time slot unset.
        return (bool)parse.Invoke(null, args)! && args[3] is DateTime when ? ((string)args[2]!, when) : null;
    }
}
