using System.Reflection;
using VelteRix.Prototype.Pawste;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.Tests;

public class ClipboardTests : IDisposable
{
    // ClipStore keeps its folder under LocalApplicationData: point this process's at a folder of the test's own.
    static void UseDataHome(string dataHome)
    {
        ClipStore.Close();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
    }

    // After each test the process gets its own data home back: the test's folder is gone, and later tests of this
    // process (the recycle bin of the alchemy undo) live under it.
    static readonly string? DataHomeBefore = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public void Dispose() => UseDataHome(DataHomeBefore!);

    static void WaitForPump(ProgramRun run)
    {
        run.WaitForPump();
        Assert.Contains("Entering message pump", run.ReadBootLog());
    }

    [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
    [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern int XSetSelectionOwner(IntPtr display, IntPtr selection, IntPtr owner, IntPtr time);
    [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

    // Owns the X clipboard with each text in turn (Mono serves it while this thread pumps) until taken says it was
    // stored, then keeps serving it until done, and gives the clipboard up: no later reader waits on this process.
    static void CopyEach(Func<string, bool> taken, Func<bool> done, params string[] texts)
    {
        void Pump(Func<bool> until) { for (int i = 0; i < 600 && !until(); i++) { Application.DoEvents(); Thread.Sleep(25); } }
        UiThread.Run(() =>
        {
            foreach (var text in texts)
            {
                Clipboard.SetText(text);
                Pump(() => taken(text));
            }
            Pump(done);
            IntPtr d = XOpenDisplay(IntPtr.Zero);
            XSetSelectionOwner(d, XInternAtom(d, "CLIPBOARD", false), IntPtr.Zero, IntPtr.Zero);
            XCloseDisplay(d);
        });
    }

    [Fact]
    public void ResidentProgramStoresEachClipboardChangeWithItsKind()
    {
        using var run = new ProgramRun();
        var resident = run.Start();
        WaitForPump(run);
        Thread.Sleep(1500);   // the stand-in's clipboard watcher takes its first look (its baseline) within 500 ms of the pump
        string dataHome = Path.Combine(run.Home, ".local", "share");
        List<ClipItem> Stored() { UseDataHome(dataHome); return ClipStore.Items.ToList(); }
        System.Diagnostics.Process? exit = null;
        CopyEach(text => Stored().Any(x => x.Text == text), () => (exit ??= run.Start("--action", "exit")).HasExited && resident.HasExited,
            "hello clipboard", "#FF8800", "https://example.com/x?q=1");
        Assert.Equal(0, run.Wait(resident, 30000).ExitCode);

        var items = Stored();
        ClipStore.Close();
        Assert.Equal(new[] { "https://example.com/x?q=1", "#FF8800", "hello clipboard" }, items.Select(x => x.Text));
        Assert.Equal(new[] { ClipKind.Text, ClipKind.Color, ClipKind.Text }, items.Select(x => x.Kind).ToArray());
        Assert.True(File.Exists(Path.Combine(dataHome, "ZenithWorkspace", "clipboard", "pawste.db")));
    }

    [Fact]
    public void HistoryPanelOpensInTheResidentProgramAndListsTheClips()
    {
        using var run = new ProgramRun();
        var resident = run.Start();
        WaitForPump(run);
        string ws = Path.Combine(run.Home, ".local", "share", "ZenithWorkspace");
        File.WriteAllText(Path.Combine(ws, "snapshot.request"), "clipshot");
        string shot = Path.Combine(ws, "snapshot_clip.png");
        for (int i = 0; i < 60 && !File.Exists(shot); i++) Thread.Sleep(250);
        Thread.Sleep(500);
        run.Run(30000, "--action", "exit");
        run.Wait(resident, 30000);
        Assert.True(new FileInfo(shot).Length > 1000, run.ReadBootLog());
    }

    [Fact]
    public void PawsteSelfTestPassesBarTheWindowsOnlyTransforms()
    {
        UseDataHome(Path.Combine(Path.GetTempPath(), "vrx-pawste-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
        PawsteSelfTest.RunAll(out var lines);
        Assert.True(lines.Count > 20);
        // The script and width conversions call Windows' LCMapStringEx, which the stand-in for Windows does not convert:
        // those four lines fail off Windows; every other check must pass.
        var windowsOnly = new[] { "SimplifiedToTraditional", "TraditionalToSimplified", "FullwidthToHalfwidth", "HalfwidthToFullwidth" };
        Assert.Empty(lines.Where(l => l.StartsWith("FAIL") && !windowsOnly.Any(w => l.StartsWith("FAIL " + w + " "))));
    }

    [Fact]
    public void ClipStoreMigratesOldHistoryKeepsPinsAcrossRestartsAndPrunes()
    {
        string home = Path.Combine(Path.GetTempPath(), "vrx-clipstore-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        string folder = Path.Combine(home, "ZenithWorkspace", "clipboard");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "history.json"),
            "[{\"Kind\":0,\"Text\":\"old clip\",\"Hash\":\"h-old\",\"Time\":\"2026-01-02T03:04:05\"},{\"Kind\":0,\"Text\":\"no hash\",\"Hash\":\"\"}]");
        try
        {
            UseDataHome(home);
            Assert.Equal(new[] { "old clip" }, ClipStore.Items.Select(x => x.Text));
            Assert.False(File.Exists(Path.Combine(folder, "history.json")));

            ClipItem Clip(string text) { var c = new ClipItem { Text = text, Hash = "h-" + text }; ClipStore.Add(c); return c; }
            var a = Clip("a");
            Clip("b");
            var c = Clip("c");
            ClipStore.TogglePin(a);
            Clip("a");   // the same content again: moved to the front, not a second row
            Assert.Equal(new[] { "a", "c", "b", "old clip" }, ClipStore.Items.Select(x => x.Text));

            UseDataHome(home);
            Assert.True(ClipStore.Items.Single(x => x.Text == "a").Pinned);
            Assert.Equal(1, ClipStore.Items.Single(x => x.Text == "a").UseCount);

            // Retention: the old clip is past 30 days; of the rest only MaxItems regular clips stay, pinned ones always.
            ClipStore.CleanUp(new ClipSettings { RetentionDays = 30, MaxItems = 1 });
            Assert.Equal(new[] { "a", "c" }, ClipStore.Items.Select(x => x.Text));
            // An expired clip goes even when pinned.
            ClipStore.Items.Single(x => x.Text == "a").ExpiresAt = DateTime.Now.AddMinutes(-1);
            ClipStore.CleanUp(new ClipSettings());
            UseDataHome(home);
            Assert.Equal(new[] { "c" }, ClipStore.Items.Select(x => x.Text));
            ClipStore.ClearUnpinned();
            Assert.Empty(ClipStore.Items);
        }
        finally
        {
            ClipStore.Close();
            try { Directory.Delete(home, true); } catch { }
        }
    }

    [Fact]
    public void SniffersTellColoursLinksCodeAndSensitiveNumbers()
    {
        Assert.True(ClipCapture.LooksLikeColor("  #abc "));
        Assert.True(ClipCapture.LooksLikeColor("hsl(120, 50%, 40%)"));
        Assert.False(ClipCapture.LooksLikeColor("#abcde"));
        Assert.False(ClipCapture.LooksLikeColor("rgb(1,2)"));

        Assert.True(ClipCapture.LooksLikeLink("ftp://files.example.org/a"));
        Assert.False(ClipCapture.LooksLikeLink("https://example.com/a b"));
        Assert.False(ClipCapture.LooksLikeLink("mailto:a@b.c"));

        Assert.True(ClipCapture.LooksLikeCode("import os\ndef main():\n    print(os.name)", out var lang));
        Assert.Equal("Python", lang);
        Assert.False(ClipCapture.LooksLikeCode("select the best one", out _));
        Assert.False(ClipCapture.LooksLikeCode("Dear team,\nthe meeting moves to Friday.", out _));

        Assert.False(ClipCapture.CheckLuhn("4992 7398 716"));
        Assert.False(ClipCapture.CheckLuhn(""));
        Assert.True(ClipCapture.CheckChineseIdCard("11010519491231002x"));
        Assert.False(ClipCapture.CheckChineseIdCard("110105194902300020"));   // 30 February
        Assert.False(ClipCapture.CheckChineseIdCard("11010519491231002"));

        var sensitive = typeof(ClipCapture).GetMethod("IsSensitive", BindingFlags.NonPublic | BindingFlags.Static)!;
        bool IsSensitive(string s) => (bool)sensitive.Invoke(null, new object[] { s })!;
        Assert.True(IsSensitive("4111 1111 1111 1111"));
        Assert.True(IsSensitive("11010519491231002X"));
        Assert.True(IsSensitive(" 123456 "));
        Assert.False(IsSensitive("4111 1111 1111 1112"));
        Assert.False(IsSensitive("123"));
    }
}
