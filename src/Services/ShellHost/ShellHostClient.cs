/*
 * Runs shell context-menu requests in a child process of the same executable, so a menu extension
 * that hangs or crashes cannot take the calling process down with it. EnsureStarted launches the
 * child with a newly named pipe and keeps the process, pipe, reader and writer in static fields
 * guarded by Gate. TryShow sends each request through Send, which writes one JSON line and then
 * waits for a matching reply while pumping UI messages. If the outcome is not Done, TryShow kills
 * the child, shows a notice and starts a replacement in the background. SelfTest runs start, ping,
 * crash and restart end to end.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services.ShellHost;

internal static class ShellHostClient
{
    /// <summary>
    /// Send waits this long for the child's R acknowledgement. Once R has arrived, no timeout
    /// applies to the final D reply.
    /// </summary>
    private const int ReadyTimeoutMs = 8000;

    static readonly object Gate = new();
    static Process? _proc;
    static NamedPipeServerStream? _pipe;
    static StreamReader? _reader;
    static StreamWriter? _writer;
    static int _nextId;
    static bool _busy;
    /// <summary>
    /// Counts consecutive failed starts. It is reset to zero on success, and once it reaches 3,
    /// EnsureStarted stops trying.
    /// </summary>
    static int _startFailures;

    /// <summary>
    /// Counts requests that ended Hung or Crashed. Only TryShow increments it.
    /// </summary>
    public static int Blocked { get; private set; }

    /// <summary>启动时后台预拉起小进程，让第一次右键就是热路径。</summary>
    public static void Prewarm()
    {
        if (ShellHostProcess.IsHost) return;
        // Exceptions are swallowed so that prewarming cannot fault the caller. A failed start is
        // still counted in _startFailures.
        Task.Run(() => { try { EnsureStarted(); } catch { } });
    }

    static bool Alive()
    {
        // Reading HasExited can throw, for example on a disposed process, so any exception is
        // treated as a dead session.
        try { return _proc is { HasExited: false } && _pipe != null && _pipe.IsConnected; }
        catch { return false; }
    }

    /// <summary>
    /// Callers take Gate around this. Nulling the fields makes both Alive and Send see that no
    /// session exists.
    /// </summary>
    static void Cleanup(bool kill)
    {
        try { if (kill && _proc is { HasExited: false }) _proc.Kill(); } catch { }
        try { _reader?.Dispose(); } catch { }
        try { _writer?.Dispose(); } catch { }
        try { _pipe?.Dispose(); } catch { }
        try { _proc?.Dispose(); } catch { }
        _reader = null; _writer = null; _pipe = null; _proc = null;
    }

    static bool EnsureStarted()
    {
        lock (Gate)
        {
            if (Alive()) return true;
            // A half-dead session, such as an exited child or a broken pipe, is torn down before a
            // new start.
            Cleanup(kill: true);
            if (_startFailures >= 3) return false; // 反复起不来就别再试了，主流程兜底

            try
            {
                // 启动命令只认自己的路径。
                var exe = Environment.ProcessPath ?? "";
                if (exe.Length == 0 || !File.Exists(exe)) { _startFailures++; return false; }

                // The process id plus a random GUID gives every start a fresh pipe name, and the
                // server accepts only one connection.
                var name = $"zenith-shellhost-{Environment.ProcessId}-{Guid.NewGuid():N}";
                var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                var p = Process.Start(new ProcessStartInfo(exe)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    ArgumentList = { "--shellhost", name, Environment.ProcessId.ToString() },
                });
                if (p == null) { pipe.Dispose(); _startFailures++; return false; }

                // If the child has not connected within 6 s, it is killed and the start counts as
                // a failure.
                if (!pipe.WaitForConnectionAsync().Wait(6000))
                {
                    try { p.Kill(); } catch { }
                    pipe.Dispose(); p.Dispose();
                    _startFailures++;
                    ShellHostLog.Write("start failed: host did not connect in 6s");
                    return false;
                }
                _proc = p; _pipe = pipe;
                // Both reader and writer are created with leaveOpen true, so disposing them does
                // not close the pipe; Cleanup disposes the pipe separately. UTF8Encoding(false)
                // emits no BOM ahead of the first JSON line.
                _reader = new StreamReader(pipe, new System.Text.UTF8Encoding(false), false, 4096, true);
                // AutoFlush pushes each request line to the child as soon as it is written.
                _writer = new StreamWriter(pipe, new System.Text.UTF8Encoding(false), 4096, true) { AutoFlush = true };
                _startFailures = 0;
                ShellHostLog.Write($"host started pid={p.Id}");
                return true;
            }
            catch (Exception ex)
            {
                _startFailures++;
                ShellHostLog.Write("start failed: " + ex.GetType().Name + " " + ex.Message);
                Cleanup(kill: true);
                return false;
            }
        }
    }

    /// <summary>
    /// 走小进程弹菜单。返回 true = 已处理（弹了或已取消），调用方不要再弹浏览器自带菜单；
    /// 返回 false = 小进程没能接这一单，调用方应当静默退回系统自带菜单（绝不弹任何说明气泡）。
    /// </summary>
    public static bool TryShow(string op, IReadOnlyList<string> paths, Point screenPoint)
    {
        if (ShellHostProcess.IsHost) return false;
        // Returning true also stops the caller from showing the system menu for this click.
        if (_busy) return true;          // 上一单还没回来，这次点击忽略
        if (!EnsureStarted()) return false;

        _busy = true;
        try
        {
            var r = Send(op, paths, screenPoint, out var cmd);
            if (r == Outcome.Done) return true;

            Blocked++;
            ShellHostLog.Write($"blocked: {r} op={op} items={paths.Count} total={Blocked}");
            // The child is killed even if it is only hung, so the next request always starts from
            // a fresh process.
            lock (Gate) Cleanup(kill: true);

            try
            {
                GeniusNoticeToast.Show("shield",
                    r == Outcome.Hung ? "右键菜单里有个扩展卡住了，已经拦下" : "右键菜单里有个扩展出错了，已经拦下",
                    "天才猫没受影响，再点一次右键就行",
                    null, 5000, null, "shellhost");
            }
            catch { }

            // A replacement starts in the background, so the next right-click does not pay for a
            // cold start.
            Prewarm();
            return true;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Replies are space-separated lines: "R id" means ready, and "D id cmd" means done with the
    /// chosen command. Lines with another id, or that are malformed, are skipped, so stale replies
    /// are ignored. The result is Crashed when there is no session, the write fails, or the pipe
    /// ends before D.
    /// </summary>
    static Outcome Send(string op, IReadOnlyList<string> paths, Point pt, out int cmd)
    {
        cmd = 0;
        int id;
        StreamReader reader;
        StreamWriter writer;
        Process proc;
        lock (Gate)
        {
            // The fields are copied under Gate so the rest of Send works on stable references.
            // Because ids only increase, each request is matched to its own replies.
            if (_reader == null || _writer == null || _proc == null) return Outcome.Crashed;
            reader = _reader; writer = _writer; proc = _proc;
            id = ++_nextId;
        }

        // 退出菜单后前台激活必须回到用户当前窗口（否则被吞掉右键的窗口会误判为当前窗口）。
        var fg = Win32.GetForegroundWindow();

        // Shift 常驻语义：宿主 Holding 状态的那一拍不经过服务层，这里直接读键，
        // 否则按住 Shift 点 Zenith 项菜单会塌成普通菜单。
        var holdShift = (Control.ModifierKeys & Keys.Shift) != 0;

        // 小进程自己没法 AllowSetForegroundWindow。
        // 这里当前一定是用户在操作（有菜单要弹），授权精确到小进程本身。
        try { Win32.AllowSetForegroundWindow(proc.Id); } catch { }

        var req = new ShellHostRequest(id, op, paths.ToArray(), pt.X, pt.Y, holdShift);
        try { writer.WriteLine(JsonSerializer.Serialize(req)); }
        catch { return Outcome.Crashed; }

        // A ping starts out ready, so it is never timed out as Hung.
        var ready = op == "ping"; // ping 不弹菜单，没有 R
        var resultCmd = 0;
        // Reading runs on a pool thread so the caller can keep pumping messages and checking the
        // timeout. After a Hung return, this task stays blocked until Cleanup disposes the stream;
        // the read then fails or ends, and the task returns false.
        var reading = Task.Run(() =>
        {
            try
            {
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    var parts = line.Split(' ');
                    if (parts.Length < 2 || !int.TryParse(parts[1], out var rid) || rid != id) continue;
                    if (parts[0] == "R") { Volatile.Write(ref ready, true); continue; }
                    if (parts[0] == "D")
                    {
                        // For id 7, "D 7 1024" gives cmd 1024. "D 7" or an unparsable value leaves
                        // 0, which means the menu was dismissed.
                        if (parts.Length >= 3) int.TryParse(parts[2], out resultCmd);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        });

        var sw = Stopwatch.StartNew();
        var driveUi = Application.MessageLoop; // 托盘常驻（泵不冲走气泡）；控制台自检进程没有消息循环，不能泵
        while (!reading.IsCompleted)
        {
            // If nothing arrives for 8001 ms, the result is Hung. If R arrived at 200 ms, the loop
            // instead waits as long as the menu stays open.
            if (!Volatile.Read(ref ready) && sw.ElapsedMilliseconds > ReadyTimeoutMs) return Outcome.Hung;
            if (driveUi) { try { Application.DoEvents(); } catch { } }
            // Polls every 8 ms, so waiting does not spin the CPU.
            Thread.Sleep(8);
        }
        if (!reading.Result) return Outcome.Crashed;

        cmd = resultCmd;
        if (cmd == 0 && fg != IntPtr.Zero)
        {
            // 用户自己消掉菜单：把前台显式交还给之前那个窗口（菜单退出时 Windows 通常已经做了，这里兜底）。
            try { Win32.SetForegroundWindow(fg); } catch { }
        }
        return Outcome.Done;
    }

    enum Outcome { Done, Crashed, Hung }

    // ---- 端到端自检（--self-test-shellhost）----

    public static string SelfTest()
    {
        // Returns a PASS/FAIL report ending in a RESULT line with the failure count. The report is
        // also written to selftest_shellhost.txt under LocalApplicationData.
        var sb = new System.Text.StringBuilder();
        var fail = 0;
        void Chk(string name, bool ok, string detail = "")
        {
            if (!ok) fail++;
            sb.AppendLine((ok ? "PASS  " : "FAIL  ") + name + (detail.Length > 0 ? " -> " + detail : ""));
        }

        try
        {
            var sw = Stopwatch.StartNew();
            lock (Gate) Cleanup(kill: true);
            // Resetting the counter stops failures from an earlier run from blocking this start.
            _startFailures = 0;

            // 1) 冷启动：第一条命令就能连上
            var started = EnsureStarted();
            Chk("小进程能启动并连上", started, started ? $"{sw.ElapsedMilliseconds} ms" : "");
            var pid0 = 0;
            try { pid0 = _proc?.Id ?? 0; } catch { }
            Chk("小进程不是主进程", pid0 != 0 && pid0 != Environment.ProcessId, "pid=" + pid0);

            // 2) 健康命令
            sw.Restart();
            var r = Send("ping", Array.Empty<string>(), Point.Empty, out _);
            Chk("ping 有回应", r == Outcome.Done, r + " " + sw.ElapsedMilliseconds + " ms");

            // 3) 崩溃路径：小进程崩溃后主进程据此降级。
            var crashed = Send("crash", Array.Empty<string>(), Point.Empty, out _);
            // The crash request is expected to end as Crashed, because the pipe closes before any
            // D reply arrives.
            Chk("小进程崩溃被识别（主进程还活着）", crashed == Outcome.Crashed, crashed.ToString());

            // 4) 崩溃后能重新拉起（连接状态不是坏的）
            lock (Gate) Cleanup(kill: true);
            var again = EnsureStarted();
            var pid1 = 0;
            try { pid1 = _proc?.Id ?? 0; } catch { }
            // The new pid must differ from the first one, which proves a fresh child was started.
            Chk("崩溃后能重新拉起", again && pid1 != 0 && pid1 != pid0, "pid=" + pid1);

            var r2 = Send("ping", Array.Empty<string>(), Point.Empty, out _);
            Chk("重新拉起后 ping 有回应", r2 == Outcome.Done, r2.ToString());
        }
        catch (Exception ex) { fail++; sb.AppendLine("FAIL  异常 -> " + ex); }

        sb.AppendLine(fail == 0 ? "RESULT=PASS" : $"RESULT=FAIL ({fail})");
        var textToWrite = sb.ToString();
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace");
            File.WriteAllText(Path.Combine(dir, "selftest_shellhost.txt"), textToWrite);
        }
        catch { }
        return textToWrite;
    }
}
