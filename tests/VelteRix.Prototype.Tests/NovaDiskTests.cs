/*
 * Checks the disk tool in three ways. Switch tests start the program through ProgramRun and check
 * exit codes, output and written files. One test queries the server switch over local HTTP. Unit
 * tests reach the internal NovaRelocator, NovaSizer and NovaCleaner by reflection through Call and
 * Prop. NewRun points TMPDIR into the run's own home. The cleaner test works in the system temp
 * folder and calls CleanContents in-process.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace VelteRix.Prototype.Tests;

public class NovaDiskTests
{
    // The engine classes are internal to the program: they are reached by name, as the program calls them.
    static object? Call(string type, string method, params object?[] args) =>
        typeof(Program).Assembly.GetType("VelteRix.Prototype.Services." + type, true)!
            .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(null, args);

    /// <summary>
    /// Reads a property of a returned object by name, and throws if the property does not exist.
    /// </summary>
    static object? Prop(object o, string name) => o.GetType().GetProperty(name)!.GetValue(o);

    // A home outside the temp folder: NovaGuard refuses to move or scan anything inside the temp folder.
    static ProgramRun NewRun()
    {
        var run = new ProgramRun();
        // Environment entries are applied after ProgramRun's defaults on each start, so this
        // TMPDIR takes effect in every process of the run.
        run.Environment["TMPDIR"] = Path.Combine(run.Home, "tmp");
        Directory.CreateDirectory(run.Environment["TMPDIR"]);
        return run;
    }

    static void Sparse(string file, long bytes)
    {
        // Creates the folder, then only sets the length without writing. The tools still see the
        // full size, and where the filesystem supports sparse files little real space is used.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var fs = File.Create(file);
        fs.SetLength(bytes);
    }

    [Fact]
    public void NovaDiskTestSwitchPrintsItsPassLine()
    {
        using var run = NewRun();
        var (code, output) = run.Run(90000, "--novadisk-test");
        Assert.Equal(0, code);
        Assert.Contains("NovaDisk tests passed: deep scan, collision protection, verified file move", output);
    }

    [Fact]
    public void NovaDiskServerAnswersStatusDrivesAndScanOnTheGivenPort()
    {
        using var run = NewRun();
        // 80L << 20 is 80 MiB, which the scan must report as "80 MB".
        Sparse(Path.Combine(run.Home, ".local", "share", "BigApp", "model.bin"), 80L << 20);
        // Binding port 0 lets the system choose a free port, which is then released for the server
        // to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = run.Start("--novadisk-server", port.ToString());
        try
        {
            using var web = new WebClient { Encoding = System.Text.Encoding.UTF8 };
            string Get(string api)
            {
                // Retries every 250 ms while the server starts. Once i reaches 60 the when filter
                // no longer applies, so the 61st failure is thrown.
                for (int i = 0; ; i++)
                {
                    try { return web.DownloadString($"http://127.0.0.1:{port}/api/{api}"); }
                    catch (WebException) when (i < 60) { Thread.Sleep(250); }
                }
            }
            Assert.Contains("\"cDrive\"", Get("status"));
            Assert.Contains("\"totalGB\"", Get("drives"));
            string scan = Get("scan");
            Assert.Contains("\"ok\": true", scan);
            Assert.Contains("BigApp", scan);
            Assert.Contains("\"size\": \"80 MB\"", scan);
        }
        finally
        {
            // The server is killed whatever the assertions did, because nothing else ends it.
            server.Kill();
            server.WaitForExit();
        }
    }

    [Fact]
    public void NovaJobCleansAndReportsRefusalsAndCrashesByExitCode()
    {
        using var run = NewRun();
        string cache = Path.Combine(run.Home, "AppCache", "Cache");
        // The file sits in a subfolder, so the clean has to reach nested content.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(cache, "sub")).FullName, "a.tmp"), "cached");
        string result = Path.Combine(run.Home, "job.json");

        // Arguments are the job kind, the folder, the hours to keep and the result file. With 0
        // hours, everything inside goes and the cache folder stays, empty.
        Assert.Equal(0, run.Run(60000, "--nova-job", "clean", cache, "0", result).ExitCode);
        Assert.Contains("\"Ok\":true", File.ReadAllText(result));
        Assert.True(Directory.Exists(cache) && !Directory.EnumerateFileSystemEntries(cache).Any());

        // Moving a folder into itself is refused with the code's message, and the folder stays.
        string src = Path.Combine(run.Home, "Projects");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(src).FullName, "p.txt"), "x");
        // The target lies inside the source, so the job exits 1 and writes its refusal to the
        // result JSON.
        Assert.Equal(1, run.Run(60000, "--nova-job", "relocate", src, Path.Combine(src, "inner", "Projects"), result).ExitCode);
        Assert.Contains("不能搬到它自己里面", System.Text.RegularExpressions.Regex.Unescape(File.ReadAllText(result)));
        Assert.True(File.Exists(Path.Combine(src, "p.txt")));

        // A job that throws (hours that are no number) exits 3 and leaves its trace in the fatal log.
        Assert.Equal(3, run.Run(60000, "--nova-job", "clean", cache, "soon", result).ExitCode);
        // The non-numeric hours make the job throw, which gives exit 3 and a fatal log entry under
        // the run's home.
        Assert.Contains("nova-job failed", File.ReadAllText(Path.Combine(run.Home, ".local", "share", "ZenithWorkspace", "zenith_fatal.log")));
        // Missing arguments give exit 2, distinct from a refusal (1) and a crash (3).
        Assert.Equal(2, run.Run(60000, "--nova-job", "relocate").ExitCode);
    }

    [Fact]
    public void NovaDiskPreviewWritesItsViews()
    {
        using var run = NewRun();
        string dir = Directory.CreateDirectory(Path.Combine(run.Home, "shots")).FullName;
        var (code, output) = run.Run(120000, "--novadisk-preview", dir);
        Assert.Equal(0, code);
        // Each view must be larger than 1000 bytes, and the program's output is attached to any
        // failure.
        foreach (var name in new[] { "novadisk_v2_dashboard.png", "novadisk_v2_treemap_view.png", "novadisk_v2_whale_hunter.png" })
            Assert.True(new FileInfo(Path.Combine(dir, name)).Length > 1000, name + "\n" + output);
    }

    [Fact]
    public void NovaDiskUiPreviewWritesTheBeforeAndAfterMoveImages()
    {
        using var run = NewRun();
        string png = Path.Combine(run.Home, "ui.png");
        var (code, output) = run.Run(90000, "--novadisk-ui-preview", png);
        Assert.Equal(0, code);
        // The after-move image is written next to the given path as ui-moved.png.
        Assert.True(File.Exists(png) && File.Exists(Path.Combine(run.Home, "ui-moved.png")), output);
    }

    [Fact]
    public void ProcessLockPreviewWritesTheDialogImage()
    {
        using var run = NewRun();
        string dir = Directory.CreateDirectory(Path.Combine(run.Home, "lock")).FullName;
        var (code, output) = run.Run(90000, "--process-lock-preview", dir);
        Assert.Equal(0, code);
        Assert.True(File.Exists(Path.Combine(dir, "process_lock_dialog_preview.png")), output);
    }

    [Fact]
    public void NovaDiskWindowRunsAsItsOwnProgram()
    {
        using var run = NewRun();
        // Nothing ends this window, so staying alive for six seconds counts as success. It is then
        // killed and its output checked for an unhandled exception.
        var p = run.Start("--novadisk");
        Thread.Sleep(6000);
        bool alive = !p.HasExited;
        if (alive) p.Kill();
        var (_, output) = run.Wait(p, 10000);
        Assert.True(alive, output);
        Assert.DoesNotContain("Unhandled Exception", output);
    }

    [Fact]
    public void SpaceManagerOpensInTheResidentProgramAndShowsTheDiskReport()
    {
        using var run = NewRun();
        // 600L << 20 is 600 MiB, giving the disk report a large entry to show.
        Sparse(Path.Combine(run.Home, ".local", "share", "BigApp", "model.bin"), 600L << 20);
        var resident = run.Start();
        string ws = Path.Combine(run.Home, ".local", "share", "ZenithWorkspace");
        run.WaitForPump();
        // Unlike Request in NestTests, this leaves the mtime as the write set it.
        File.WriteAllText(Path.Combine(ws, "snapshot.request"), "space");
        string shot = Path.Combine(ws, "snapshot_space.png");
        // Waits up to 120 × 250 ms for the shot to appear, then pauses another half second before
        // the resident is told to exit.
        for (int i = 0; i < 120 && !File.Exists(shot); i++) Thread.Sleep(250);
        Thread.Sleep(500);
        run.Run(30000, "--action", "exit");
        run.Wait(resident, 30000);
        // The shot must be larger than 1000 bytes, and the boot log is attached to any failure.
        Assert.True(new FileInfo(shot).Length > 1000, run.ReadBootLog());
    }

    [Fact]
    public void FinalTargetKeepsTheFolderNameAndADriveRootGetsTheRelocatedFolder()
    {
        string src = Path.Combine("/home", "u", ".local", "share", "Claude-3p");
        // A parent target gets the source folder's name appended, and a target already ending in
        // that name is used as it is. A root gets PrireNor_Relocated inserted before the name.
        Assert.Equal("/data/bf/Claude-3p", Call("NovaRelocator", "ResolveFinalTarget", src, "/data/bf"));
        Assert.Equal("/data/bf/Claude-3p", Call("NovaRelocator", "ResolveFinalTarget", src, "/data/bf/Claude-3p"));
        Assert.Equal("/PrireNor_Relocated/Claude-3p", Call("NovaRelocator", "ResolveFinalTarget", src, "/"));
    }

    [Fact]
    public void SizesAreFormattedInTheLargestWholeUnit()
    {
        // Negative sizes clamp to 0 B, and anything below 1024 stays in B. KB and MB show whole
        // numbers (692060160 / 1048576 = 660), while GB and TB show one decimal (3 << 29 = 1.5 ×
        // 2^30).
        Assert.Equal("0 B", Call("NovaSizer", "Format", -5L));
        Assert.Equal("1023 B", Call("NovaSizer", "Format", 1023L));
        Assert.Equal("2 KB", Call("NovaSizer", "Format", 2048L));
        Assert.Equal("660 MB", Call("NovaSizer", "Format", 692060160L));
        Assert.Equal("1.5 GB", Call("NovaSizer", "Format", 3L << 29));
        Assert.Equal("2.0 TB", Call("NovaSizer", "Format", 2L << 40));
    }

    [Fact]
    public void CleanerKeepsRecentFilesAndLinksAndRemovesEmptiedFolders()
    {
        string dir = Path.Combine(Path.GetTempPath(), "vrx-clean-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        string outside = dir + "-outside";
        try
        {
            string old = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "old")).FullName, "o.tmp");
            File.WriteAllText(old, "old");
            // Three hours old, outside the one-hour keep window, while fresh.tmp has only just
            // been written and falls inside it.
            File.SetLastWriteTime(old, DateTime.Now.AddHours(-3));
            File.WriteAllText(Path.Combine(dir, "fresh.tmp"), "new");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(outside).FullName, "keep.txt"), "keep");
            // Creates a symbolic link inside dir that points to a folder outside it; the cleaner
            // must leave that target alone.
            System.Diagnostics.Process.Start("ln", $"-s \"{outside}\" \"{Path.Combine(dir, "link")}\"")!.WaitForExit();

            var r = Call("NovaCleaner", "CleanContents", dir, TimeSpan.FromHours(1), CancellationToken.None)!;
            // One old file is deleted and one recent file kept. The emptied old folder is removed
            // too, and keep.txt behind the link survives.
            Assert.Equal(1, Prop(r, "Deleted"));
            Assert.Equal(1, Prop(r, "Recent"));
            Assert.False(Directory.Exists(Path.Combine(dir, "old")));
            Assert.True(File.Exists(Path.Combine(dir, "fresh.tmp")) && File.Exists(Path.Combine(outside, "keep.txt")));
            // Describe reports 3 B freed, which is the length of the text "old".
            Assert.Equal("删了 1 个文件，腾出 3 B；1 个刚改过，先留着", r.GetType().GetMethod("Describe")!.Invoke(r, null));

            // Without a keep window everything goes, the folder itself stays; a folder that is a link is not cleaned.
            Call("NovaCleaner", "CleanContents", dir, TimeSpan.Zero, CancellationToken.None);
            Assert.False(File.Exists(Path.Combine(dir, "fresh.tmp")));
            Assert.True(Directory.Exists(dir) && File.Exists(Path.Combine(outside, "keep.txt")));
            // Cleaning through the link's own path deletes nothing.
            Assert.Equal(0, Prop(Call("NovaCleaner", "CleanContents", Path.Combine(dir, "link"), TimeSpan.Zero, CancellationToken.None)!, "Deleted"));
        }
        finally
        {
            // The link is deleted first, so the recursive delete of dir cannot reach into outside.
            try { File.Delete(Path.Combine(dir, "link")); Directory.Delete(dir, true); } catch { }
            try { Directory.Delete(outside, true); } catch { }
        }
    }
}
