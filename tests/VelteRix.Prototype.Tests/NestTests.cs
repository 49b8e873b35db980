using System.Diagnostics;
using System.Text.RegularExpressions;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Nest;

namespace VelteRix.Prototype.Tests;

/// <summary>The slide-in nest (猫窝) and the top island: the jobs run in the resident program, driven as its own
/// self-checks are (a second start's --nest, lines in snapshot.request), and the rules they rest on.</summary>
public class NestTests
{
    /// <summary>
    /// The folder where the resident keeps its logs and shots and where it reads snapshot.request.
    /// It sits under the run's own home, matching the XDG_DATA_HOME that ProgramRun sets.
    /// </summary>
    static string ZenithDir(ProgramRun run) => Path.Combine(run.Home, ".local", "share", "ZenithWorkspace");

    /// <summary>
    /// A missing file reads as empty. A polling loop can therefore begin before the resident has
    /// created the file, and Contains just keeps failing until the file appears.
    /// </summary>
    static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    static Process StartResident(ProgramRun run)
    {
        // Earlier starts in the same home leave their own pump lines, as in the top-edge island
        // test. Waiting for the count to grow, rather than for the text to appear, singles out
        // this start's pump.
        int before = Count(run.ReadBootLog(), "Entering message pump");
        var p = run.Start();
        // Allows up to 120 × 250 ms = 30 s for the new start to reach its message pump.
        for (int i = 0; i < 120 && Count(run.ReadBootLog(), "Entering message pump") == before; i++) Thread.Sleep(250);
        // Fails here if the pump was not reached in time, so no request is written for a program
        // that is not yet pumping.
        Assert.Equal(before + 1, Count(run.ReadBootLog(), "Entering message pump"));
        return p;
    }

    /// <summary>Writes snapshot.request (the resident polls its mtime every 2 s) and waits until file (in its folder, or a
    /// full path) holds text.</summary>
    static string Request(ProgramRun run, string request, string file, string text, int timeoutMs = 15000)
    {
        string req = Path.Combine(ZenithDir(run), "snapshot.request");
        File.WriteAllText(req, request);
        // Moves the mtime a second ahead of now, so the resident's mtime poll sees this request as
        // newer than the one it last handled.
        File.SetLastWriteTimeUtc(req, DateTime.UtcNow.AddSeconds(1));
        // The file may be a full path, because Path.Combine returns a rooted second argument
        // unchanged. The top-edge island test relies on this to pass notes.log from DataDir.
        string path = Path.Combine(ZenithDir(run), file);
        // When text is "", Contains is true on the first check. Callers that pass "" therefore
        // only send the request and return at once, then poll for a shot themselves.
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs && !Read(path).Contains(text)) Thread.Sleep(200);
        // Returns the content whether or not text arrived. Callers assert on it, so a timeout
        // shows up as a failed Contains or Matches.
        return Read(path);
    }

    static void Exit(ProgramRun run, Process resident)
    {
        // Asks the resident to quit through a second start with --action exit, then waits for the
        // resident itself; both must end with 0.
        Assert.Equal(0, run.Run(30000, "--action", "exit").ExitCode);
        Assert.Equal(0, run.Wait(resident, 30000).ExitCode);
    }

    /// <summary>
    /// Escape makes part literal, so brackets and dots count as plain text; the result is the
    /// number of non-overlapping matches.
    /// </summary>
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void SecondStartsNestSwitchShowsAndHidesTheNestInTheResidentProgram()
    {
        using var run = new ProgramRun();
        var resident = StartResident(run);
        string feel = Path.Combine(ZenithDir(run), "nest_feel.log");
        // A second start while the resident runs forwards --nest to it and then exits 0 itself.
        // The boot log records both the forward and the copied message.
        Assert.Equal(0, run.Run(30000, "--nest").ExitCode);
        Assert.Contains("Forward --nest: host=", run.ReadBootLog());
        Assert.Contains("CopyData: nest|0|0", run.ReadBootLog());
        // Polls up to 40 × 100 ms for the first-frame line in nest_feel.log.
        for (int i = 0; i < 40 && !Read(feel).Contains("首帧 快捷键"); i++) Thread.Sleep(100);
        Assert.Equal(1, Count(Read(feel), "首帧 快捷键"));
        // Open: the same command hides it; a third shows it again (one more first frame).
        run.Run(30000, "--nest");
        // Hiding writes no line to wait for, so the test pauses for a fixed time; the count must
        // still be 1 afterwards.
        Thread.Sleep(800);
        Assert.Equal(1, Count(Read(feel), "首帧 快捷键"));
        run.Run(30000, "--nest");
        // The third --nest shows the nest again, so the count must reach 2.
        for (int i = 0; i < 40 && Count(Read(feel), "首帧 快捷键") < 2; i++) Thread.Sleep(100);
        Assert.Equal(2, Count(Read(feel), "首帧 快捷键"));
        Exit(run, resident);
    }

    [Fact]
    public void NestPagesOpenBoxesTodoRecentProgramsAndFiles()
    {
        using var run = new ProgramRun();
        var resident = StartResident(run);
        File.WriteAllText(Path.Combine(ZenithDir(run), "notes_debug.on"), "");
        // Boxes page, shot once it has settled.
        Request(run, "nestboxes", "zenith_boot.log", "");
        for (int i = 0; i < 60 && !File.Exists(Path.Combine(ZenithDir(run), "snapshot_nest_boxes.png")); i++) Thread.Sleep(200);
        Assert.True(File.Exists(Path.Combine(ZenithDir(run), "snapshot_nest_boxes.png")));
        // Todo page (page 2), by number.
        Assert.Contains("[page2] visible=True mode=Popover", Request(run, "nestpage=2", "nest_frame.log", "[page2] visible=True"));
        // Recent programs: the report of what the page lists.
        Assert.Contains("去重合并后的程序", Request(run, "nestprograms", "nestprograms.log", "去重合并后的程序"));
        // Recent files: the files tab, then the recent page (3) lists file rows.
        Request(run, "nestfiles", "zenith_boot.log", "");
        for (int i = 0; i < 60 && !File.Exists(Path.Combine(ZenithDir(run), "snapshot_nest_files.png")); i++) Thread.Sleep(200);
        // The page 3 frame report must hold at least one row of kind File, read after the files
        // tab shot has been written.
        Assert.Matches(@"行 \d+ File ", Request(run, "nestpage=3", "nest_frame.log", "[page3] visible=True"));
        Exit(run, resident);
    }

    [Fact]
    public void NestBoxOpensInsideTheNest()
    {
        using var run = new ProgramRun();
        var resident = StartResident(run);
        string shot = Path.Combine(ZenithDir(run), "snapshot_nest_box_page.png");
        // Writes the request, then polls for the box page shot for up to 60 × 200 ms.
        Request(run, "nestbox1", "zenith_boot.log", "");
        for (int i = 0; i < 60 && !File.Exists(shot); i++) Thread.Sleep(200);
        Assert.True(File.Exists(shot));
        Exit(run, resident);
    }

    [Fact]
    public void NestSearchFindsARecentFile()
    {
        using var run = new ProgramRun();
        // The desktop file exists before the resident starts. The search frame must list it as a
        // File row and also name SearchAll.
        File.WriteAllText(Path.Combine(run.Desktop, "paint-notes.txt"), "x");
        var resident = StartResident(run);
        string frames = Request(run, "nestsearchshot=srch", "nest_frame.log", "[srch] visible=True");
        Assert.Contains("[srch] visible=True", frames);
        Assert.Matches(@"行 \d+ File paint-notes\.txt", frames);
        Assert.Contains("SearchAll", frames);
        Exit(run, resident);
    }

    [Fact]
    public void NestIsPinnedAndUnpinnedInPlace()
    {
        using var run = new ProgramRun();
        var resident = StartResident(run);
        // Allows 20 s instead of the default 15 s while waiting for the line that reports the
        // rectangles before and after unpinning.
        string feel = Request(run, "feel249", "nest_feel.log", "[验收1] 取消固定前后矩形", 20000);
        // After pinning, the report shows a whole-number rectangle with mode Pinned; after
        // unpinning, the rectangle matches and the mode is back to Popover.
        Assert.Matches(@"固定后 矩形=\{X=\d+,Y=\d+,Width=\d+,Height=\d+\} 模式=Pinned", feel);
        Assert.Contains("完全一致=True 模式=Popover", feel);
        Exit(run, resident);
    }

    [Fact]
    public void IslandSelfTestPassesAndItsModesRenderFromTheResidentProgram()
    {
        using var run = new ProgramRun();
        var resident = StartResident(run);
        File.WriteAllText(Path.Combine(ZenithDir(run), "notes_debug.on"), "");
        // One request carries several lines, each one a job. Only the self-test summary is waited
        // for here, and it must report FAIL=0.
        string result = Request(run, "selftest=island\nislandtest=compact\nislandtest=glance\nislandtest=card", "selftest_island.txt", "合计");
        Assert.Contains("FAIL=0", result);
        // The shots follow the self-test in the same request, one after another; the last one is written once it has bytes.
        var card = new FileInfo(Path.Combine(ZenithDir(run), "snapshot_island_card.png"));
        // FileInfo caches its state, so Refresh is needed on each pass. The loop waits up to 50 ×
        // 200 ms for card, the last shot, to have bytes.
        for (int i = 0; i < 50 && !(card.Exists && card.Length > 0); i++) { Thread.Sleep(200); card.Refresh(); }
        foreach (var mode in new[] { "compact", "glance", "card" })
            Assert.True(new FileInfo(Path.Combine(ZenithDir(run), "snapshot_island_" + mode + ".png")).Length > 0, mode);
        Exit(run, resident);
    }

    [Fact]
    public void IslandComesOnWithTheTopEdgeInTheConfigAndAnImMessageShowsItsMoment()
    {
        using var run = new ProgramRun();
        // A first start and exit writes zenith_state.json into the empty data folder, and the test
        // edits that file before the second start.
        Exit(run, StartResident(run));
        string state = Path.Combine(run.DataDir, "zenith_state.json");
        // Sets any lowercase NestEdge value, with any spaces after the colon, to top. If nothing
        // matches, the file stays as it was and the wait below fails.
        File.WriteAllText(state, Regex.Replace(File.ReadAllText(state), "\"NestEdge\": *\"[a-z]*\"", "\"NestEdge\": \"top\""));
        var resident = StartResident(run);
        string notes = Path.Combine(run.DataDir, "notes.log");
        // Waits up to 40 × 200 ms for the top handle to report that it is on.
        for (int i = 0; i < 40 && !Read(notes).Contains("nest top handle on"); i++) Thread.Sleep(200);
        Assert.Contains("nest top handle on", Read(notes));
        File.WriteAllText(Path.Combine(ZenithDir(run), "notes_debug.on"), "");
        // Passes notes, a full path, as Request's file. The line that comes back must name the
        // message's source.
        Assert.Contains("nest im arrived 微信", Request(run, "imarrive=微信", notes, "im arrived"));
        Exit(run, resident);
    }

    [Fact]
    public void IslandFillHotkeyTextNeedsAModifierAndOneLetterOrDigit()
    {
        // Ctrl+Alt yields the mask 0x0003 and Win+Shift yields 0x000C, and the key code is the
        // character itself. The second case shows that names ignore case and surrounding spaces.
        Assert.True(NestTopHandle.ParseHotkey("Ctrl+Alt+V", out uint mods, out uint vk));
        Assert.Equal((0x0003u, (uint)'V'), (mods, vk));
        Assert.True(NestTopHandle.ParseHotkey(" win + shift + 7 ", out mods, out vk));
        Assert.Equal((0x000Cu, (uint)'7'), (mods, vk));
        // Rejected inputs: no modifier, no key, a function key instead of one letter or digit, and
        // null.
        Assert.False(NestTopHandle.ParseHotkey("V", out _, out _));
        Assert.False(NestTopHandle.ParseHotkey("Ctrl+Alt", out _, out _));
        Assert.False(NestTopHandle.ParseHotkey("Ctrl+F5", out _, out _));
        Assert.False(NestTopHandle.ParseHotkey(null!, out _, out _));
    }

    [Fact]
    public void NestDisplayNameKeepsOwnLabelsAndDropsLinkAndProgramExtensions()
    {
        // Both .lnk and .exe are dropped in turn, and an empty label counts as no label.
        Assert.Equal("kk-seint", NestDisplayName.For(@"C:\Users\a\Desktop\kk-seint.exe.lnk", null));
        Assert.Equal("setup", NestDisplayName.For(@"D:\setup.exe", ""));
        Assert.Equal("readme.md", NestDisplayName.For("/home/a/readme.md", null));
        // A path that ends in a separator still gives the last folder's name.
        Assert.Equal("Desktop", NestDisplayName.For("/home/a/Desktop/", null));
        // A label is trimmed and takes the place of the path's name.
        Assert.Equal("工作资料", NestDisplayName.For(@"D:\work", " 工作资料 "));
        // A label that is only the file name itself is not a name of its own.
        Assert.Equal("Setup", NestDisplayName.For(@"D:\Setup.exe", "setup.EXE"));
        // A drive root keeps its whole text, and a name that is only an extension is kept as it is
        // rather than emptied.
        Assert.Equal(@"C:\", NestDisplayName.For(@"C:\", null));
        Assert.Equal(".exe", NestDisplayName.For(@"D:\.exe", null));
    }

    [Fact]
    public void IslandMarkdownStepMatchersReadHeadingsChecksListsAndLinks()
    {
        // Trailing hashes are dropped from a heading, and a heading needs a space after its
        // hashes.
        Assert.Equal("准备材料", TopPill.MdHead.Match("## 准备材料 ##").Groups[1].Value);
        Assert.DoesNotMatch(TopPill.MdHead, "#没有空格");
        // Group 1 is the check mark, x or a space, and group 2 is the text. Items numbered with
        // ")" can carry a check box too.
        var c = TopPill.MdCheck.Match("- [x] 发邮件");
        Assert.Equal(("x", "发邮件"), (c.Groups[1].Value, c.Groups[2].Value));
        Assert.Equal(" ", TopPill.MdCheck.Match("2) [ ] 回电话").Groups[1].Value);
        // A numbered item with "." gives its text in group 1, and a dash followed directly by text
        // is not a list item.
        Assert.Equal("买票", TopPill.MdList.Match("12. 买票").Groups[1].Value);
        Assert.DoesNotMatch(TopPill.MdList, "-紧贴");
        // Replacing with $1 keeps each link's text and drops its target, for plain links and
        // images alike.
        Assert.Equal("看 官网 和 图", TopPill.MdLink.Replace("看 [官网](https://a.b) 和 ![图](x.png)", "$1"));
        // GenericStep accepts a bare step word or a step number followed by punctuation. A step
        // word followed by more content does not match.
        Assert.Matches(TopPill.GenericStep, "第 3 步：");
        Assert.Matches(TopPill.GenericStep, "步骤");
        Assert.Matches(TopPill.GenericStep, "Step 2.");
        Assert.DoesNotMatch(TopPill.GenericStep, "步骤一：打开设置");
    }

    [Fact]
    public void IslandTodoCountsTodayPendingAndShortensCountdowns()
    {
        var today = new DateTime(2026, 5, 20, 9, 0, 0);
        // An item with no due date counts as pending today, an overdue item does too, and an item
        // due tomorrow does not.
        Assert.True(IslandTodo.IsTodayPending(new TileCustomItem(), today));
        Assert.True(IslandTodo.IsTodayPending(new TileCustomItem { DueDate = today.AddDays(-3) }, today));
        Assert.False(IslandTodo.IsTodayPending(new TileCustomItem { DueDate = today.AddDays(1) }, today));
        // The reminder time comes before the due date.
        Assert.True(IslandTodo.IsTodayPending(new TileCustomItem { DueDate = today.AddDays(2), ReminderTime = today.AddHours(5) }, today));
        // Completed, pinned and anniversary items are excluded even when they have no date.
        Assert.False(IslandTodo.IsTodayPending(new TileCustomItem { IsCompleted = true }, today));
        Assert.False(IslandTodo.IsTodayPending(new TileCustomItem { IsPinned = true }, today));
        Assert.False(IslandTodo.IsTodayPending(new TileCustomItem { ItemType = TodoItemType.Anniversary }, today));

        // A positive span under a second shows as 1秒. Spans under an hour show minutes and
        // seconds, and 26 hours stay as 26时 rather than turning into days. Past spans under a
        // minute read 刚刚, and older past spans give whole minutes, so 3.5 minutes shows as 3.
        Assert.Equal("1秒", IslandTodo.Short(TimeSpan.FromSeconds(0.4)));
        Assert.Equal("12分05秒", IslandTodo.Short(new TimeSpan(0, 12, 5)));
        Assert.Equal("26时05分00秒", IslandTodo.Short(new TimeSpan(26, 5, 0)));
        Assert.Equal("刚刚", IslandTodo.Short(TimeSpan.FromSeconds(-20)));
        Assert.Equal("3 分前", IslandTodo.Short(TimeSpan.FromMinutes(-3.5)));
    }
}
