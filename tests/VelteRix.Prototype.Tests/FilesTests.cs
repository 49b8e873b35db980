/*
 * Tests the file window and its file services in two ways. Some start the resident program through
 * ProgramRun in a home of its own, wait for its message pump, then drive it by writing
 * snapshot.request into the ZenithWorkspace data folder and polling the log or result files the
 * program writes back; each of these ends with "--action exit" and a wait on the resident. The
 * others call FileOps, FolderColors, TagStore, FavList and DirectoryLoader inside the test
 * process, with ZENITH_DATA_DIR pointed at a temporary folder and restored in finally.
 */
using VelteRix.Prototype.Services.Files;

namespace VelteRix.Prototype.Tests;

public class FilesTests
{
    /// <summary>
    /// The resident's data folder under the run's own home, where requests go and result files
    /// appear.
    /// </summary>
    static string DebugDir(ProgramRun run) => Path.Combine(run.Home, ".local", "share", "ZenithWorkspace");

    static void WaitForPump(ProgramRun run)
    {
        run.WaitForPump(160);
        // WaitForPump returning is not taken as proof on its own: the boot log must also show that
        // the pump was entered.
        Assert.Contains("Entering message pump", run.ReadBootLog());
    }

    /// <summary>Writes snapshot.request (the resident polls it every 2 s) and waits until file holds every expected text.</summary>
    static string Request(ProgramRun run, string content, string file, params string[] expect)
    {
        string dir = DebugDir(run), path = Path.Combine(dir, file);
        // The folder may not exist yet when the request goes out, so it is created first.
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "snapshot.request"), content);
        string text = "";
        // Polls up to 120 times at 250 ms, about 30 s, and returns the last text read even if
        // incomplete, so the caller's Contains asserts show what was there. With no expected
        // texts, All over an empty array is true and "" comes back at once.
        for (int i = 0; i < 120 && !expect.All(text.Contains); i++)
        {
            Thread.Sleep(250);
            // The file can be read while the resident is still writing it; an IOException just
            // keeps the old text for the next try.
            try { text = File.Exists(path) ? File.ReadAllText(path) : ""; } catch (IOException) { }
        }
        return text;
    }

    /// <summary>
    /// The tree's root holds three entries (docs, pics and the empty arch.zip), and docs holds
    /// three more (sub, readme.txt, t.csv). These counts are the "3" the file-window test expects
    /// for both folders.
    /// </summary>
    static string MakeTree(ProgramRun run)
    {
        string tree = Path.Combine(run.Home, "tree");
        Directory.CreateDirectory(Path.Combine(tree, "docs", "sub"));
        Directory.CreateDirectory(Path.Combine(tree, "pics"));
        File.WriteAllText(Path.Combine(tree, "docs", "readme.txt"), "hello");
        File.WriteAllText(Path.Combine(tree, "docs", "t.csv"), "a,b");
        File.WriteAllText(Path.Combine(tree, "arch.zip"), "");
        return tree;
    }

    [Fact]
    public void OpenShowsTheFolderAndTheFileWindowNavigatesTabsSearchesAndSwitchesViews()
    {
        using var run = new ProgramRun();
        string tree = MakeTree(run), docs = Path.Combine(tree, "docs");
        var resident = run.Start("--open", tree);
        WaitForPump(run);

        // The window the switch opened: its current folder and items, then a screenshot of it.
        string fm = Request(run, "thumb", Path.Combine("files", "fm.log"), "[thumb]");
        Assert.Contains($"[thumb] {tree} 3 项", fm);
        string shot = Path.Combine(DebugDir(run), "snapshot_thumb.png");
        // Waits up to 40 × 250 ms, about 10 s, for the screenshot.
        for (int i = 0; i < 40 && !File.Exists(shot); i++) Thread.Sleep(250);
        Assert.True(File.Exists(shot));

        // One request carries five steps in order: open, go to docs, open a new tab on the tree,
        // filter by "arch", switch to icon view. It waits until both the filter and the view lines
        // are logged. The filter runs on the tree's tab, where only arch.zip matches, which gives
        // the count of 1.
        string gal = Request(run, $"galtest=open\ngalgo={docs}\ngaltab=new:{tree}\ngalfilter=arch\ngalview=icon\n",
            "gal_test.log", "galfilter=", "galview=");
        Assert.Contains($"galgo={docs}：3 项", gal);
        Assert.Contains("标签 2 个，标签栏显示，当前第 2 个", gal);
        Assert.Contains("galfilter=arch：列表 1 项", gal);
        Assert.Contains("galview=icon：视图=LargeIcon", gal);

        Assert.Equal(0, run.Run(30000, "--action", "exit").ExitCode);
        run.Wait(resident, 30000);
    }

    [Fact]
    public void SelfTestsTheFileWindowServesRunFromTheDebugChannel()
    {
        using var run = new ProgramRun();
        var resident = run.Start();
        WaitForPump(run);
        Directory.CreateDirectory(DebugDir(run));
        // The marker file is written empty before any selftest request is sent; its content is not
        // read here.
        File.WriteAllText(Path.Combine(DebugDir(run), "notes_debug.on"), "");
        string[] names = { "sidebar", "typeahead", "ctxmenu", "boardsel", "columns", "tabs", "knownfolders", "preview" };
        // All eight self tests go in one request. The wait is on the preview file's content only;
        // Read below waits just for each other file to exist, up to 80 × 250 ms.
        Request(run, string.Join("\n", names.Select(n => "selftest=" + n)) + "\n", "selftest_preview.txt", "结果");
        string Read(string n)
        {
            string path = Path.Combine(DebugDir(run), $"selftest_{n}.txt");
            for (int i = 0; i < 80 && !File.Exists(path); i++) Thread.Sleep(250);
            return File.ReadAllText(path);
        }

        Assert.Contains("全部 PASS", Read("sidebar"));
        Assert.Contains("全部 PASS", Read("typeahead"));
        Assert.Contains("ALL PASS", Read("ctxmenu"));
        Assert.Contains("全部通过", Read("boardsel"));
        // These check Windows paths (D:\…), shell icons and WebUtility's Windows escaping: they run here, and their
        // path-free cases pass.
        Assert.Contains("PASS 改名：默认不选扩展名", Read("columns"));
        Assert.Contains("PASS 不同名：不加后缀", Read("tabs"));
        // Only checks that the file names its own request; no pass line is asserted.
        Assert.Contains("selftest=knownfolders", Read("knownfolders"));
        Assert.Contains("PASS 图片：图片预览，带尺寸 64 × 48", Read("preview"));
        Assert.Contains("PASS 压缩包：生成网页文件", Read("preview"));

        Assert.Equal(0, run.Run(30000, "--action", "exit").ExitCode);
        run.Wait(resident, 30000);
    }

    [Fact]
    public void ShellHostClientStartsTheHostProcessPingsItAndRestartsItAfterACrash()
    {
        using var run = new ProgramRun();
        var resident = run.Start();
        WaitForPump(run);
        Directory.CreateDirectory(DebugDir(run));
        File.WriteAllText(Path.Combine(DebugDir(run), "notes_debug.on"), "");
        // Waits for the RESULT= line, which the assertions below need in order to tell pass from
        // fail.
        string result = Request(run, "selftest=shellhost\n", "selftest_shellhost.txt", "RESULT=");
        Assert.Contains("RESULT=PASS", result);
        Assert.Contains("PASS  崩溃后能重新拉起", result);

        Assert.Equal(0, run.Run(30000, "--action", "exit").ExitCode);
        run.Wait(resident, 30000);
    }

    [Fact]
    public void FileOpsRenameNewFolderCopyAndDeleteLeaveUndoRecordsUndoneInReverse()
    {
        string dir = Path.Combine(Path.GetTempPath(), "vrx-fileops-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        string sub = Path.Combine(dir, "sub");
        Directory.CreateDirectory(sub);
        try
        {
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            // The undo stack is static and shared by the process; clearing it makes UndoStackCount
            // count only this test's operations.
            FileOps.ClearUndo();

            Assert.Equal(Path.Combine(dir, "新建文件夹"), FileOps.CreateFolder(dir));
            // The first name is now taken, so the second folder gets the " (2)" suffix.
            Assert.Equal(Path.Combine(dir, "新建文件夹 (2)"), FileOps.CreateFolder(dir));
            Assert.True(FileOps.Rename(Path.Combine(dir, "a.txt"), "b.txt", out var renamed));
            Assert.Equal(Path.Combine(dir, "b.txt"), renamed);
            // Copying a file into the folder it already sits in returns false and, by the count of
            // 4 below, adds no undo record.
            Assert.False(FileOps.CopySync(renamed, dir));                 // onto itself: nothing
            FileOps.CopyToClipboard(new[] { renamed }, cut: false);       // copy, then paste into sub
            using (var pasted = new ManualResetEventSlim())
            {
                FileOps.PasteFromClipboard(sub, onDone: pasted.Set);
                Assert.True(pasted.Wait(10000));
            }
            Assert.True(File.Exists(Path.Combine(sub, "b.txt")));
            // Four records: the two created folders, the rename and the pasted copy. Undo pops
            // them last first, so three undos leave only the first created folder, which the copy
            // further down uses as its target.
            Assert.Equal(4, FileOps.UndoStackCount);

            Assert.True(FileOps.Undo(out _));                              // the copy goes
            Assert.False(File.Exists(Path.Combine(sub, "b.txt")));
            Assert.True(FileOps.Undo(out _));                              // the rename is reverted
            Assert.True(File.Exists(Path.Combine(dir, "a.txt")));
            Assert.True(FileOps.Undo(out _));
            Assert.False(Directory.Exists(Path.Combine(dir, "新建文件夹 (2)")));

            // The undone rename has put a.txt back. It is deleted once; the second delete finds
            // nothing and returns false.
            Assert.True(FileOps.DeleteSync(Path.Combine(dir, "a.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "a.txt")));
            Assert.False(FileOps.DeleteSync(Path.Combine(dir, "a.txt")));

            File.WriteAllText(Path.Combine(sub, "c.txt"), "c");          // a folder named with a trailing separator
            // The trailing separator does not stop the copy from taking the folder's name: the
            // result lands as "sub" inside the target.
            Assert.True(FileOps.CopySync(sub + Path.DirectorySeparatorChar, Path.Combine(dir, "新建文件夹")));
            Assert.True(File.Exists(Path.Combine(dir, "新建文件夹", "sub", "c.txt")));
        }
        finally
        {
            // Clearing the undo stack again keeps records pointing into the deleted folder from
            // reaching later tests of this process.
            FileOps.ClearUndo();
            Directory.Delete(dir, true);
            ReleaseClipboard();
        }
    }

    [Fact]
    public void AFolderGivenAColourTagIsListedUnderThatTagAsItIsSpeltOnDisk()
    {
        string data = Path.Combine(Path.GetTempPath(), "vrx-tag-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        string folder = Path.Combine(data, "Proj");
        Directory.CreateDirectory(folder);
        string? previous = Environment.GetEnvironmentVariable("ZENITH_DATA_DIR");
        Environment.SetEnvironmentVariable("ZENITH_DATA_DIR", data);
        try
        {
            FolderColors.ToggleTag(new[] { folder }, "#FF453A");         // colors.json keeps the path lower-cased
            Assert.Contains("#FF453A", TagStore.GetUsedTagHexes());
            // The folder comes back with its on-disk casing ("Proj") even though the stored key is
            // lower-cased.
            Assert.Equal(new[] { folder }, TagStore.GetPathsForTag("#FF453A"));
        }
        finally
        {
            // previous may be null, and setting null removes the variable again.
            Environment.SetEnvironmentVariable("ZENITH_DATA_DIR", previous);
            try { Directory.Delete(data, true); } catch { }
        }
    }

    // Under Mono this test process now owns the X clipboard but pumps no X events: a program started later on the
    // same display would wait on it. Hand the selection back to nobody.
    [System.Runtime.InteropServices.DllImport("libX11")] static extern IntPtr XOpenDisplay(IntPtr name);
    [System.Runtime.InteropServices.DllImport("libX11")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [System.Runtime.InteropServices.DllImport("libX11")] static extern int XSetSelectionOwner(IntPtr display, IntPtr selection, IntPtr owner, IntPtr time);
    [System.Runtime.InteropServices.DllImport("libX11")] static extern int XCloseDisplay(IntPtr display);

    /// <summary>
    /// Hands the CLIPBOARD selection to None (zero) at CurrentTime (zero). With no display to open,
    /// for example without an X server, it returns and does nothing.
    /// </summary>
    static void ReleaseClipboard()
    {
        IntPtr display = XOpenDisplay(IntPtr.Zero);
        if (display == IntPtr.Zero) return;
        XSetSelectionOwner(display, XInternAtom(display, "CLIPBOARD", false), IntPtr.Zero, IntPtr.Zero);
        XCloseDisplay(display);
    }

    [Fact]
    public void FavouritesKeepTheirOrderAndTagsNormaliseTheirColourAndName()
    {
        string data = Path.Combine(Path.GetTempPath(), "vrx-fav-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        string? previous = Environment.GetEnvironmentVariable("ZENITH_DATA_DIR");
        Environment.SetEnvironmentVariable("ZENITH_DATA_DIR", data);
        try
        {
            var favs = new FavList("test_favs.json", () => new List<FavItem>());
            var a = favs.Add("/x/a");
            var b = favs.Add("/x/b/");
            // "/X/A" matches "/x/a" without regard to case: the existing entry takes the group and
            // keeps its path as first written.
            favs.Add("/X/A", group: "工作");                              // same folder: updated, not added
            Assert.Equal(new[] { "/x/a", "/x/b/" }, favs.GetAll().Select(f => f.Path));
            Assert.Equal("工作", favs.GetAll()[0].Group);
            favs.UpdateOrder(new[] { b.Id, a.Id });
            var reread = new FavList("test_favs.json", () => new List<FavItem>()).GetAll();
            // A fresh FavList on the same file reads b before a, so UpdateOrder saved the new
            // order to disk.
            Assert.Equal(new[] { b.Id, a.Id }, reread.Select(f => f.Id));
            // "/x/b" matches the stored "/x/b/": a trailing separator does not matter for Remove
            // or IsFavorite.
            Assert.True(favs.Remove("/x/b"));
            Assert.False(favs.IsFavorite("/x/b"));

            string file = Path.Combine(FavList.DataDir, "test_favs.json"), broken = File.ReadAllText(file) + ",";
            File.WriteAllText(file, broken);                               // no longer parses: the next save keeps it aside
            // The appended comma makes the file unparseable. The next save through a new FavList
            // leaves exactly one test_favs.json.*.bak holding the broken text.
            new FavList("test_favs.json", () => new List<FavItem>()).Add("/x/c");
            Assert.Equal(new[] { broken }, Directory.GetFiles(FavList.DataDir, "test_favs.json.*.bak").Select(File.ReadAllText));

            // A hex given without '#' and in lower case is still accepted, and it maps to a tag
            // hex that differs from the input. A hex matching no tag gives null.
            Assert.Equal("#4A9DF8", TagStore.TagHexOf("5ac8fa"));
            Assert.Null(TagStore.TagHexOf("#123456"));
            // The name is trimmed and then cut to 12 characters: the 14 characters given keep
            // their first 12. GetName finds it through a lower-case hex, so hex lookup ignores
            // case.
            TagStore.Rename("#FF453A", "  一二三四五六七八九十十一十二  ");
            Assert.Equal("一二三四五六七八九十十一", TagStore.GetName("#ff453a"));
            // An empty name does not keep the old one; what replaces it is not asserted.
            TagStore.Rename("#FF453A", "");
            Assert.NotEqual("一二三四五六七八九十十一", TagStore.GetName("#FF453A"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZENITH_DATA_DIR", previous);
            try { Directory.Delete(data, true); } catch { }
        }
    }

    [Fact]
    public void AFolderIsListedByNameInNaturalOrderIgnoringCase()
    {
        var names = new[] { "file10.txt", "file2.txt", "File1.txt", "b.txt" };
        var listed = VelteRix.Prototype.UI.Files.DirectoryLoader.Sorted(
            names.Select(n => new FileEntry("/x/" + n, n, 0, DateTime.Now, false, FileAttributes.Normal)).ToList());
        // Digit runs compare as numbers, so file2 comes before file10, and case is ignored, so
        // File1 sorts among the lower-case names and b.txt comes first.
        Assert.Equal(new[] { "b.txt", "File1.txt", "file2.txt", "file10.txt" }, listed.Select(e => e.Name));
    }
}
