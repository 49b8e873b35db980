/*
 * Runs a hidden helper process that shows shell context menus on request from a parent process and
 * reports the outcome back over a named pipe. `Run` ties the process's lifetime to the parent
 * process. It creates an invisible owner window on the UI thread and starts a background thread
 * that reads one JSON request per line from the pipe. Menu requests are posted to the UI thread
 * through the owner window. Replies go back on the same pipe as `R <id>` just before a menu is
 * tracked and `D <id> <cmd>` when a request finishes. `ShellHostLog` appends diagnostics to a
 * size-capped log file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.Services.ShellHost;

internal static class ShellHostProcess
{
    /// <summary>
    /// Set to true only by `Run`, so code elsewhere in the process can tell it is running as the
    /// host.
    /// </summary>
    public static bool IsHost { get; private set; }

    public static void Run(string[] args)
    {
        IsHost = true;
        // `args[1]` is the pipe name and `args[2]` is the parent process id; if the id does not
        // parse, the host exits without doing anything.
        var pipeName = args[1];
        if (!int.TryParse(args[2], out var parentPid)) return;
        try
        {
            // If the parent has already gone, `GetProcessById` throws and we return. If it exits
            // later, the `Exited` handler ends this process too.
            var parent = Process.GetProcessById(parentPid);
            parent.EnableRaisingEvents = true;
            parent.Exited += (_, _) => Environment.Exit(0);
            if (parent.HasExited) return;
        }
        catch { return; } // 父进程已经不在了

        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => { ShellHostLog.Write("host ui exception: " + e.Exception.GetType().Name + " " + e.Exception.Message); };

        var owner = new OwnerWindow();
        // Reading `Handle` forces the window handle to exist now, so that `BeginInvoke` from the
        // pipe thread works before anything has been shown.
        _ = owner.Handle;

        var pipeThread = new Thread(() => PipeLoop(pipeName, owner)) { IsBackground = true, Name = "shellhost-pipe" };
        pipeThread.Start();

        // A message loop with no main form. It runs until `Environment.Exit` is called from the
        // pipe thread or the parent-exit handler.
        Application.Run();
    }

    private static void PipeLoop(string pipeName, OwnerWindow owner)
    {
        StreamWriter? writer = null;
        object? writeGate = null;
        var noBom = new UTF8Encoding(false);
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Waits at most 5 seconds for the parent's pipe server. A timeout throws into the
            // outer catch, which logs it and exits.
            pipe.Connect(5000);
            using var reader = new StreamReader(pipe, noBom, false, 4096, true);
            writer = new StreamWriter(pipe, noBom, 4096, true) { AutoFlush = true };
            // `writeGate` stays null until the pipe is connected, so `WriteLine` silently drops
            // output before then.
            writeGate = new object();
            string? line;
            // `ReadLine` returns null when the parent closes its end, which ends the loop and the
            // process.
            while ((line = reader.ReadLine()) != null)
            {
                ShellHostRequest? req = null;
                try
                {
                    // Malformed lines are skipped. With default options, JSON property names must
                    // match the record's parameter names exactly.
                    req = JsonSerializer.Deserialize<ShellHostRequest>(line);
                }
                catch { continue; }
                if (req == null) continue;

                // ping 不进依赖 BeginInvoke 的执行队列，直接应答。
                if (req.Op == "ping") { WriteLine($"D {req.Id} 0"); continue; }
                // crash：直接 fail fast
                if (req.Op == "crash") Environment.FailFast("shellhost selftest crash");
                // Menus must be shown on the UI thread that owns the window. Requests are queued
                // there in arrival order, so each one is handled only after the previous menu has
                // closed.
                owner.BeginInvoke(() => HandleRequest(req));
            }
        }
        catch (Exception ex)
        {
            ShellHostLog.Write("host pipe ended: " + ex.GetType().Name + " " + ex.Message);
        }
        Environment.Exit(0);

        void WriteLine(string line)
        {
            if (writeGate == null) return;
            // Called from both the pipe thread (ping replies) and the UI thread (menu replies), so
            // writes are serialized. Write failures are ignored.
            lock (writeGate) try { writer!.WriteLine(line); } catch { }
        }

        void HandleRequest(ShellHostRequest r)
        {
            // Stays 0 if the menu throws or nothing is chosen, and a `D` reply is still sent from
            // `finally`.
            int cmd = 0;
            try
            {
                owner.Prepare(new Point(r.X, r.Y));
                ShellContextMenu.ShiftOverride = r.Shift;
                // Sends `R <id>` just before menu tracking begins; it is cleared in `finally` so
                // that a later request cannot fire it with a stale id.
                ShellContextMenu.BeforeTrack = () => WriteLine($"R {r.Id}");
                var pt = new Point(r.X, r.Y);
                // For `bg`, only the first path is used, or an empty string if there is none.
                // Every other op shows the menu for all the given paths.
                if (r.Op == "bg")
                    ShellContextMenu.ShowFolderBackgroundInProc(owner.Handle, r.Paths.FirstOrDefault() ?? "", pt);
                else
                    ShellContextMenu.ShowInProc(owner.Handle, r.Paths, pt);
                cmd = ShellContextMenu.LastCmd;
            }
            catch (Exception ex)
            {
                ShellHostLog.Write("host menu exception: " + ex.GetType().Name + " " + ex.Message);
            }
            finally
            {
                ShellContextMenu.BeforeTrack = null;
                try { owner.Hide(); } catch { }
                WriteLine($"D {r.Id} {cmd}");
            }
        }
    }

    /// <summary>
    /// A 1x1, fully transparent, borderless window that owns the popup menus and forwards menu
    /// messages to the active shell menu.
    /// </summary>
    private sealed class OwnerWindow : Form
    {
        public OwnerWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            Size = new Size(1, 1);
            Opacity = 0;
            Text = "";
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // The tool-window extended style keeps the window out of the taskbar and the
                // Alt+Tab list.
                cp.ExStyle |= 0x80; // WS_EX_TOOLWINDOW
                return cp;
            }
        }

        public void Prepare(Point pt)
        {
            Location = pt;
            if (!Visible) Show();
            // Brings the window to the foreground so it has focus while the menu it owns is
            // tracked.
            VelteRix.Prototype.Native.Win32.SetForegroundWindow(Handle);
        }

        protected override void WndProc(ref Message m)
        {
            var cm = FileManagerWindow.ActiveShellContextMenu;
            // Only these four menu-related messages are forwarded, and only while a shell menu is
            // active. Everything else goes to the default handling.
            if (cm != null && (m.Msg == 0x117 || m.Msg == 0x2B || m.Msg == 0x2C || m.Msg == 0x120))
            {
                try
                {
                    // The newer interface is tried first because it also returns a result value. A
                    // return code of 0 means the menu handled the message and default processing
                    // is skipped.
                    if (cm is ShellContextMenu.IContextMenu3 iCm3)
                    {
                        int hr = iCm3.HandleMenuMsg2((uint)m.Msg, m.WParam, m.LParam, out var res);
                        if (hr == 0) { m.Result = res; return; }
                    }
                    else if (cm is ShellContextMenu.IContextMenu2 iCm2)
                    {
                        int hr = iCm2.HandleMenuMsg((uint)m.Msg, m.WParam, m.LParam);
                        if (hr == 0) { m.Result = IntPtr.Zero; return; }
                    }
                }
                catch { }
            }
            base.WndProc(ref m);
        }
    }
}

/// <summary>
/// Wire format of one request line; `Op` values `ping`, `crash` and `bg` are treated specially.
/// </summary>
internal sealed record ShellHostRequest(int Id, string Op, string[] Paths, int X, int Y, bool Shift);

internal static class ShellHostLog
{
    private static readonly object Gate = new();

    /// <summary>
    /// Never throws: any failure, including creating the folder, is swallowed. Once the log grows
    /// past 512 KiB it is moved to `.old`, overwriting the previous one, and a new file is started.
    /// </summary>
    public static void Write(string line)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "shellhost.log");
            lock (Gate)
            {
                try { if (File.Exists(path) && new FileInfo(path).Length > 512 * 1024) File.Move(path, path + ".old", true); } catch { }
                File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {line}\n");
            }
        }
        catch { }
    }
}
