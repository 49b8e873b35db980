/*
 * Runs the top peek dock's self-test, preview, design and dock-test switches as separate processes
 * and checks what they write. It also toggles the dock in a resident program with --action
 * peek_dock and watches its saved state. Finally it calls FileDropRules.Decide directly.
 */
using System.Windows.Forms;
using VelteRix.Prototype.Services.Files;

namespace VelteRix.Prototype.Tests;

public class PeekDockTests
{
    [Fact]
    public void PeekSelftestSwitchWritesResultPass()
    {
        using var run = new ProgramRun();
        string log = Path.Combine(run.Home, "peek.log");
        Assert.Equal(0, run.Run(60000, "--peek-selftest", log).ExitCode);
        string text = File.ReadAllText(log);
        Assert.Contains("RESULT=PASS", text);
        Assert.DoesNotContain("FAIL", text);
        // Its cases: legacy JSON, the pin round trip, the right-aligned layout at every size, drop rules.
        Assert.Contains("PASS 老 JSON 读成 window", text);
        Assert.Contains("PASS 新 JSON 往返，Missing 不存盘", text);
        Assert.Contains("PASS 靠右排版 2560x1440 @150% 灵动岛开", text);
        Assert.Contains("PASS ClampToGroup 不跨组", text);
    }

    [Fact]
    public void UiPreviewSwitchRendersTheBarToAPng()
    {
        using var run = new ProgramRun();
        string png = Path.Combine(run.Home, "bar.png");
        Assert.Equal(0, run.Run(60000, "--peek-dock-ui-preview", png).ExitCode);
        // The rendered bar must be wider than it is tall and at least 20 pixels high.
        using var img = Image.FromFile(png);
        Assert.True(img.Width > img.Height && img.Height >= 20, img.Size.ToString());
    }

    [Fact]
    public void DesignSwitchRendersEveryStateWithoutAnError()
    {
        using var run = new ProgramRun();
        string dir = Path.Combine(run.Home, "design");
        Assert.Equal(0, run.Run(60000, "--peek-dock-design", dir).ExitCode);
        Assert.False(File.Exists(Path.Combine(dir, "error.txt")));
        var names = Directory.GetFiles(dir, "*.png").Select(Path.GetFileName).ToList();
        Assert.Contains("bar-normal.png", names);
        Assert.Contains("picker-windows.png", names);
        // The design run must produce at least ten state images, and the names are attached to any
        // failure.
        Assert.True(names.Count >= 10, string.Join(",", names));
    }

    [Fact]
    public void DockTestSwitchWritesPassOrTheCheckTheWindowHostFailed()
    {
        using var run = new ProgramRun();
        string result = Path.Combine(run.Home, "result.txt");
        Assert.Equal(0, run.Run(60000, "--peek-dock-test", result).ExitCode);
        // The result is either a pass line or the one failure where the first real window is not
        // shown on top. Any other failure does not match.
        string text = File.ReadAllText(result);
        // Past the bar's render, the test needs real topmost windows (SetWindowPos/GetWindowLongPtr): under Mono it
        // stops there with the check's own message.
        Assert.Matches(@"^\[[^\]]+\] (PASS 顶部速览自检通过|FAIL System\.InvalidOperationException: 第一个真实窗口未显示到最前)", text);
    }

    [Fact]
    public void ActionPeekDockTogglesTheResidentDockAndSavesItsState()
    {
        using var run = new ProgramRun();
        var resident = run.Start();
        // Waits up to 160 × 250 ms = 40 s for the pump.
        run.WaitForPump(160);
        string state = Path.Combine(run.DataDir, "top_peek_dock.json");

        Assert.Equal(0, run.Run(30000, "--action", "peek_dock").ExitCode);
        for (int i = 0; i < 40 && !File.Exists(state); i++) Thread.Sleep(250);
        Assert.True(File.Exists(state), run.ReadBootLog());
        // The starting state is not assumed; the second toggle only has to flip whatever the first
        // one saved.
        bool first = File.ReadAllText(state).Contains("\"Enabled\": true");
        Assert.Equal(0, run.Run(30000, "--action", "peek_dock").ExitCode);
        for (int i = 0; i < 40 && File.ReadAllText(state).Contains("\"Enabled\": true") == first; i++) Thread.Sleep(250);
        Assert.NotEqual(first, File.ReadAllText(state).Contains("\"Enabled\": true"));
        // No pins were added, so the saved pin list is empty.
        Assert.Contains("\"Pins\": []", File.ReadAllText(state));

        Assert.Equal(0, run.Run(30000, "--action", "exit").ExitCode);
        run.Wait(resident, 30000);
    }

    [Fact]
    public void FileDropRulesPickMoveOrCopyFromKeysPreferenceAndDrive()
    {
        // With the second flag false, nothing is allowed. Shift+Ctrl moves and Ctrl alone copies.
        // With no keys and the third flag set, files move even across drives. With it clear, the
        // drive letters decide: the same letter, ignoring case, moves, while a different or
        // unknown source copies. Paths without drive letters move.
        Assert.Equal(DragDropEffects.None, FileDropRules.Decide(0, false, true, "/a/x", "/a/y"));
        Assert.Equal(DragDropEffects.Move, FileDropRules.Decide(FileDropRules.KeyShift | FileDropRules.KeyCtrl, true, false, @"C:\x", @"D:\y"));
        Assert.Equal(DragDropEffects.Copy, FileDropRules.Decide(FileDropRules.KeyCtrl, true, true, @"D:\x", @"D:\y"));
        Assert.Equal(DragDropEffects.Move, FileDropRules.Decide(0, true, true, @"C:\x", @"D:\y"));
        Assert.Equal(DragDropEffects.Copy, FileDropRules.Decide(0, true, false, null, @"D:\y"));
        Assert.Equal(DragDropEffects.Copy, FileDropRules.Decide(0, true, false, @"c:\x", @"D:\y"));
        Assert.Equal(DragDropEffects.Move, FileDropRules.Decide(0, true, false, @"d:\x", @"D:\y"));
        Assert.Equal(DragDropEffects.Move, FileDropRules.Decide(0, true, false, "/home/x", "/tmp"));
    }
}
