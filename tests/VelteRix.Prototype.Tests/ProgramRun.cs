using System.Diagnostics;

namespace VelteRix.Prototype.Tests;

/// <summary>Starts the program as its users do (mono VelteRix.Prototype.exe &lt;switches&gt;) with a home, data and desktop
/// folder of the test's own, and waits for it to end.</summary>
sealed class ProgramRun : IDisposable
{
    public string Home { get; } = Path.Combine(Path.GetTempPath(), "vrx-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public string DataDir => Path.Combine(Home, "data");
    public string Desktop => Path.Combine(Home, "Desktop");
    public string BootLog => Path.Combine(Home, ".local", "share", "ZenithWorkspace", "zenith_boot.log");
    public readonly Dictionary<string, string> Environment = new();

    public ProgramRun()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(Desktop);
        Directory.CreateDirectory(Path.Combine(Home, "run"));
    }

    public (int ExitCode, string Output) Run(int timeoutMs, params string[] args) => Wait(Start(args), timeoutMs);

    public Process Start(params string[] args)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VelteRix.Prototype.exe");
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Home,
        };
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        psi.EnvironmentVariables["XDG_DESKTOP_DIR"] = Desktop;
        // The stand-in for Windows finds the program's other processes through this folder: one per test, like a session.
        psi.EnvironmentVariables["XDG_RUNTIME_DIR"] = Path.Combine(Home, "run");
        psi.EnvironmentVariables["ZENITH_DATA_DIR"] = DataDir;
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        foreach (var kv in Environment) psi.EnvironmentVariables[kv.Key] = kv.Value;
        var p = new Process { StartInfo = psi };
        var output = new System.Text.StringBuilder();
        p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        _outputs[p] = output;
        return p;
    }

    public (int ExitCode, string Output) Wait(Process p, int timeoutMs)
    {
        if (!p.WaitForExit(timeoutMs))
        {
            try { p.Kill(); } catch { }
            p.WaitForExit();
            throw new TimeoutException("the program did not end within " + timeoutMs + " ms:\n" + _outputs[p]);
        }
        p.WaitForExit();
        return (p.ExitCode, _outputs[p].ToString());
    }

    readonly Dictionary<Process, System.Text.StringBuilder> _outputs = new();

    public string ReadBootLog() => File.Exists(BootLog) ? File.ReadAllText(BootLog) : "";

    /// <summary>Waits up to tries × 250 ms until a started resident program's boot log reaches its message pump.</summary>
    public void WaitForPump(int tries = 120)
    {
        for (int i = 0; i < tries && !ReadBootLog().Contains("Entering message pump"); i++) Thread.Sleep(250);
    }

    public void Dispose()
    {
        try { Directory.Delete(Home, true); } catch { }
    }
}

/// <summary>The one STA thread that every in-process Windows Forms test runs on: Mono's Windows Forms hands posted work to
/// the first thread that used it, so a test on a thread of its own would wait on a thread that has ended. Between tests
/// it keeps pumping, so what the tests' forms still own (the clipboard, windows) answers the programs started later.</summary>
static class UiThread
{
    static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();

    static UiThread()
    {
        var t = new Thread(() =>
        {
            while (true)
            {
                if (Work.TryTake(out var work, 25)) work();
                else Application.DoEvents();
            }
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    /// <summary>Runs body there and waits for it; an exception of body is thrown here.</summary>
    public static void Run(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
        done.Wait();
        if (error != null) throw new Exception(error.Message, error);
    }
}
