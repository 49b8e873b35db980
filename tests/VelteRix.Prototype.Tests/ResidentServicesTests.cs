/*
 * Exercises the resident program's services: the phone transfer HTTP server with its naming and
 * subnet helpers, the janitor and category classifiers, alchemy recipes with undo, search
 * categories, and the resident process driven through ProgramRun. Tests that need the running
 * program start it with Boot, then reach it by running a second instance with --action arguments
 * or by dropping a request file. They poll the files it writes through ReadShared, because its
 * output arrives later. Tests that boot it end by sending --action exit and waiting for the
 * resident process. Pure helpers are called directly, and internal types are reached by
 * reflection.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Transfer;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Tests;

public class ResidentServicesTests
{
    /// <summary>
    /// Creates a fresh directory under the temp folder, named from the tag plus eight hex
    /// characters of a new GUID, so parallel tests never share one.
    /// </summary>
    static string TempDir(string tag)
    {
        string d = Path.Combine(Path.GetTempPath(), "vrx-" + tag + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Reads a file that the resident process may still hold open.
    /// </summary>
    static string ReadShared(string path)
    {
        // Sharing ReadWrite and Delete lets the read succeed while the writer keeps its handle.
        // Any IOException, including a missing file, yields an empty string, so polling loops
        // simply try again.
        try { using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); return new StreamReader(s).ReadToEnd(); }
        catch (IOException) { return ""; }
    }

    /// <summary>
    /// Starts the resident instance and blocks until it reports reaching its message pump. The
    /// later --action calls and request files depend on that loop running.
    /// </summary>
    static System.Diagnostics.Process Boot(ProgramRun run)
    {
        var resident = run.Start();
        run.WaitForPump();
        Assert.Contains("Entering message pump", run.ReadBootLog());
        return resident;
    }

    [Fact]
    public void PhoneTransferServesThePageTakesUploadsAndTextAndSharesFilesOnlyWithTheRightToken()
    {
        string dir = TempDir("transfer");
        using var server = new TransferServer();
        // The server's port is found by searching upward from a fixed start value, so a busy port
        // does not fail the test.
        int port = TransferNetwork.FindAvailablePort(53820);
        Assert.True(server.Start("127.0.0.1", null!, port, dir));
        string texts = "";
        // Texts posted from the phone arrive through this event and are appended, so the test can
        // tell when delivery has happened.
        server.OnTextReceived += t => texts += t;
        try
        {
            using var http = new HttpClient();
            // Every route lives under the server's per-run token; a different token is answered
            // with 404, as the last check shows.
            string url = $"http://127.0.0.1:{port}/t/{server.Token}/";
            var page = http.GetAsync(url).Result;
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains("<html", page.Content.ReadAsStringAsync().Result);

            // Sends the same five-byte body each time, but declares the given name and size in the
            // query string. It returns the status code and response body as one string.
            string Put(string name, long size) => http.PutAsync(url + "upload?name=" + Uri.EscapeDataString(name) + "&size=" + size, new ByteArrayContent(Encoding.UTF8.GetBytes("hello"))).Result is var r
                ? (int)r.StatusCode + " " + r.Content.ReadAsStringAsync().Result : "";
            Assert.StartsWith("200", Put("a.txt", 5));
            // A second upload of a.txt must not overwrite the first. It is stored as "a (1).txt",
            // and the response names it.
            Assert.Contains("a (1).txt", Put("a.txt", 5));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(dir, "a (1).txt")));
            // The body is still five bytes, yet the declared 5 GiB size is refused with 413 and no
            // file is left behind.
            Assert.StartsWith("413", Put("big.iso", 5L * 1024 * 1024 * 1024));
            Assert.False(File.Exists(Path.Combine(dir, "big.iso")));

            Assert.Equal(HttpStatusCode.OK, http.PostAsync(url + "text", new StringContent("来自手机", Encoding.UTF8, "text/plain")).Result.StatusCode);
            // The event may fire after the POST returns, so the test waits up to 20 × 100 ms for
            // it.
            for (int i = 0; i < 20 && texts.Length == 0; i++) Thread.Sleep(100);
            Assert.Equal("来自手机", texts);

            string shared = Path.Combine(TempDir("share"), "pc.txt");
            File.WriteAllText(shared, "from pc");
            server.AddSharedFile(shared);
            string list = http.GetStringAsync(url + "shared").Result;
            Assert.Contains("pc.txt", list);
            // The download route takes the numeric id the server assigned to the shared file, not
            // its name.
            int id = server.GetSharedFiles().Single().Id;
            Assert.Equal("from pc", http.GetStringAsync(url + "download/" + id).Result);

            Assert.Equal(HttpStatusCode.NotFound, http.GetAsync($"http://127.0.0.1:{port}/t/wrong-token/").Result.StatusCode);
        }
        finally { server.Stop(); try { Directory.Delete(dir, true); } catch { } }
    }

    [Fact]
    public void TransferNamingCleansPathsAndNumbersClashesAndTheSubnetCheckKeepsStrangersOut()
    {
        // Directory parts of either separator style are stripped, characters such as colon and
        // question mark are dropped, a name with nothing left becomes "未命名", and a reserved device
        // name gets a leading underscore.
        Assert.Equal("a.txt", TransferNaming.CleanFileName("../../a.txt"));
        Assert.Equal("a.txt", TransferNaming.CleanFileName(@"C:\x\a.txt"));
        Assert.Equal("ab.txt", TransferNaming.CleanFileName("a:b?.txt"));
        Assert.Equal("未命名", TransferNaming.CleanFileName(".."));
        Assert.Equal("_CON.txt", TransferNaming.CleanFileName("CON.txt"));
        Assert.Equal("a", TransferNaming.CleanFileName("a. "));

        string dir = TempDir("naming");
        File.WriteAllText(Path.Combine(dir, "p.jpg"), "");
        File.WriteAllText(Path.Combine(dir, "p (1).jpg.part"), "");
        // "p (1).jpg" itself does not exist, but its ".part" sibling counts as taken, so numbering
        // goes on to (2). A free name is returned unchanged.
        Assert.Equal(Path.Combine(dir, "p (2).jpg"), TransferNaming.GetUniqueFilePath(dir, "p.jpg"));
        Assert.Equal(Path.Combine(dir, "q.jpg"), TransferNaming.GetUniqueFilePath(dir, "q.jpg"));
        Directory.Delete(dir, true);

        var server = IPAddress.Parse("192.168.1.10");
        Assert.True(TransferNetwork.IsInSameSubnet(IPAddress.Parse("192.168.1.77"), server, null));
        Assert.False(TransferNetwork.IsInSameSubnet(IPAddress.Parse("192.168.2.77"), server, null));
        Assert.True(TransferNetwork.IsInSameSubnet(IPAddress.Parse("192.168.2.77"), server, IPAddress.Parse("255.255.0.0")));
        // Loopback is always let in, and an IPv4-mapped IPv6 address is judged as its IPv4 form; a
        // link-local IPv6 address is refused.
        Assert.True(TransferNetwork.IsInSameSubnet(IPAddress.Loopback, server, null));
        Assert.True(TransferNetwork.IsInSameSubnet(IPAddress.Parse("192.168.1.77").MapToIPv6(), server, null));
        Assert.False(TransferNetwork.IsInSameSubnet(IPAddress.Parse("fe80::1"), server, null));
    }

    [Fact]
    public void ActionTidyCollectsNewDesktopFilesIntoABoxAndRecordsASession()
    {
        using var run = new ProgramRun();
        var resident = Boot(run);
        // The three files and the folder are created after boot, so they count as new desktop
        // items for the tidy action.
        foreach (var n in new[] { "budget.xlsx", "cat.png", "tool.msi" }) File.WriteAllText(Path.Combine(run.Desktop, n), n);
        Directory.CreateDirectory(Path.Combine(run.Desktop, "project"));
        Assert.Equal(0, run.Run(30000, "--action", "tidy").ExitCode);
        string history = Path.Combine(run.DataDir, "tidy_history.json");
        // The resident writes the history after the action call returns, so the test polls for up
        // to 40 × 250 ms.
        for (int i = 0; i < 40 && !ReadShared(history).Contains("cat.png"); i++) Thread.Sleep(250);
        string h = ReadShared(history);
        foreach (var n in new[] { "budget.xlsx", "cat.png", "tool.msi", "project" }) Assert.Contains(n, h);
        // FileCount is 4 because the "project" folder is collected along with the three files.
        Assert.Contains("\"FileCount\": 4", h);
        Assert.Equal(0, run.Run(30000, "--action", "history").ExitCode);
        run.Run(30000, "--action", "exit");
        run.Wait(resident, 30000);
        // The state file is read only after the process exits, which checks that the box contents
        // are persisted on shutdown.
        Assert.Contains("cat.png", File.ReadAllText(Path.Combine(run.DataDir, "zenith_state.json")));
    }

    [Fact]
    public void JanitorRulesRecycleJunkAndLeftoverDownloadsSkipOfficeLockFilesAndCategoriesSortItems()
    {
        string dir = TempDir("janitor");
        foreach (var n in new[] { "app.lnk", "old.tmp", "crash.dmp", "report.docx", "photo.jpg", "setup.msi", "half.crdownload", "~$report.docx" })
            File.WriteAllText(Path.Combine(dir, n), "x");
        // Preview mode counts what would be recycled but moves nothing, so old.tmp is still on
        // disk afterwards.
        var r = AutoJanitorEngine.Execute(null, JanitorConfig.CreateDefault(), dir, isPreview: true);
        Assert.Equal(3, r.RecycledCount); // old.tmp, crash.dmp, half.crdownload; the shortcut is protected
        Assert.True(File.Exists(Path.Combine(dir, "old.tmp")));
        // Eight files were written but seven are scanned: the "~$" Office lock file is skipped
        // before the rules run.
        Assert.Equal(7, r.TotalScanned);
        Directory.Delete(dir, true);

        // Builds a desktop item from a path and directory flag. A trailing separator alone is
        // enough to classify an item as a folder, and a shell: path counts as a program.
        string Cat(string path, bool isDir = false) => DesktopItemCategoryClassifier.Classify(new TileCustomItem { FilePath = path, IsDirectory = isDir });
        Assert.Equal("文件夹", Cat("/d/x", true));
        Assert.Equal("文件夹", Cat("/d/x/"));
        Assert.Equal("程序", Cat("shell:::{20D04FE0-3AEA-1069-A2D8-08002B30309D}"));
        Assert.Equal("图片", Cat("/d/a.PNG"));
        Assert.Equal("文档", Cat("/d/a.pdf"));
        Assert.Equal("其他", Cat(""));
    }

    [Fact]
    public void AlchemySelfTestPasses()
    {
        // The self-test type is looked up by name in AlchemyEngine's assembly. Its static RunAsync
        // writes PASS or FAIL lines to the given log, and the returned Task is waited on before
        // the log is read.
        string log = Path.Combine(TempDir("alchemy"), "alchemy_selftest.log");
        ((Task)typeof(AlchemyEngine).Assembly.GetType("VelteRix.Prototype.Services.AlchemySelfTest", true)!.GetMethod("RunAsync")!.Invoke(null, new object[] { log })!).Wait();
        string text = File.ReadAllText(log);
        Assert.Contains("PASS ", text);
        Assert.DoesNotContain("FAIL ", text);
    }

    [Fact]
    public void AlchemyRecipesTakeOnlyWhatTheyAcceptAndUndoPutsThingsBack()
    {
        string dir = TempDir("recipes");
        string txt = Path.Combine(dir, "notes.txt"), png = Path.Combine(dir, "a.png"), sub = Path.Combine(dir, "docs");
        File.WriteAllText(txt, "hello");
        using (var bmp = new Bitmap(4, 4)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        Directory.CreateDirectory(sub);
        File.SetLastWriteTime(txt, new DateTime(2024, 5, 3));
        // Each recipe accepts only the inputs it supports. "zip" takes files and folders alike,
        // while an unknown recipe name accepts nothing rather than throwing.
        Assert.Equal(1, AlchemyEngine.CountAccepted("slim", new[] { txt, png, sub }));
        Assert.Equal(3, AlchemyEngine.CountAccepted("zip", new[] { txt, png, sub }));
        Assert.Equal(0, AlchemyEngine.CountAccepted("pdfimg", new[] { txt, png }));
        Assert.Equal(0, AlchemyEngine.CountAccepted("nope", new[] { txt }));

        // The result records what was created, and Undo uses that record to delete the archive
        // again.
        var zip = AlchemyEngine.RunAsync("zip", null, new[] { txt, sub }).Result;
        Assert.True(zip.Ok, zip.Error);
        string zipPath = zip.Created.Single().Path;
        Assert.True(File.Exists(zipPath));
        AlchemyEngine.Undo(zip);
        Assert.False(File.Exists(zipPath));

        // Rename puts the file's last-write date in front of its name as year-month-day and an
        // underscore. Undo moves the file back to its old name.
        var ren = AlchemyEngine.RunAsync("rename", null, new[] { txt }).Result;
        Assert.True(ren.Ok, ren.Error);
        Assert.True(File.Exists(Path.Combine(dir, "2024-05-03_notes.txt")));
        Assert.False(File.Exists(txt));
        AlchemyEngine.Undo(ren);
        Assert.True(File.Exists(txt));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void RunnerCategoriesSortResultsAndTheAllFilterTakesEverything()
    {
        // The directory flag wins over the extension, and extensions match regardless of case.
        Assert.Equal(SearchCategory.Folder, CategoryHelper.CategoryOf("/x/y.png", true));
        Assert.Equal(SearchCategory.Document, CategoryHelper.CategoryOf("/x/budget.XLSX", false));
        Assert.Equal(SearchCategory.Program, CategoryHelper.CategoryOf("/x/tool.msi", false));
        Assert.Equal(SearchCategory.Archive, CategoryHelper.CategoryOf("/x/a.7z", false));
        Assert.Equal(SearchCategory.Media, CategoryHelper.CategoryOf("/x/a.flac", false));
        Assert.Null(CategoryHelper.CategoryOf("/x/a.unknown", false));
        // An unknown extension has no SearchCategory, yet Classify still labels it "文件". The All
        // filter matches it anyway.
        Assert.Equal("文件", CategoryHelper.Classify("/x/a.unknown", false).category);
        Assert.True(CategoryHelper.MatchesCategory("/x/a.unknown", false, SearchCategory.All));
        Assert.False(CategoryHelper.MatchesCategory("/x/cat.png", false, SearchCategory.Document));
        Assert.True(CategoryHelper.MatchesCategory("/x/cat.png", false, SearchCategory.Image));
    }

    [Fact]
    public void MemReportAndSystemStatsRecordTheirFiguresOnRequest()
    {
        using var run = new ProgramRun();
        var resident = Boot(run);
        string dir = Path.GetDirectoryName(run.BootLog)!;
        // The resident watches for this request file next to its boot log, and the words in it
        // select which reports to write.
        File.WriteAllText(Path.Combine(dir, "snapshot.request"), "memreport sysinfo");
        string mem = Path.Combine(dir, "memreport.log"), sys = Path.Combine(dir, "sysinfo.log");
        // Both logs appear asynchronously, so the test polls for up to 60 × 250 ms.
        for (int i = 0; i < 60 && !(File.Exists(mem) && File.Exists(sys)); i++) Thread.Sleep(250);
        Assert.Matches(@"托管堆：在用 \d+ MB", ReadShared(mem));
        Assert.Contains("窗口：", ReadShared(mem));
        Assert.Contains("CPU:", ReadShared(sys));
        // The total-memory figure must start with 1–9, so a zero reading fails the match.
        Assert.Matches(@"内存: [\d.]+% \([\d.]+ GB / [1-9][\d.]* GB\)", ReadShared(sys));
        run.Run(30000, "--action", "exit");
        run.Wait(resident, 30000);
    }

    [Fact]
    public void DemoSwitchOpensTheDemoWindowAndStaysUp()
    {
        using var run = new ProgramRun();
        var demo = run.Start("--demo");
        // The demo is expected to keep running; exiting within six seconds counts as failure. It
        // is then killed, and its output must not show an exception.
        Assert.False(demo.WaitForExit(6000), "the demo ended by itself");
        demo.Kill();
        var (_, output) = run.Wait(demo, 10000);
        Assert.DoesNotContain("Exception", output);
    }
}
