using System;
using System.Threading;
using VelteRix.Prototype.UI;
using VelteRix.Prototype.UI.Nest;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.Services.ExternalTodo;

/// <summary>
/// 外部待办的总线：
///   本地变更 → 防抖 2 秒 → SyncOnce（超时 120 秒）
/// 另外启动 10 秒后做第一次同步，之后每 2 分钟同步一次。
/// </summary>
internal static class ExternalTodoHub
{
    /// <summary>
    /// A single shared provider instance: its Key names the map file, its Connected flag gates
    /// every sync entry point, and its StateChanged event is marshalled to the UI thread.
    /// </summary>
    public static readonly FeishuProvider Feishu = new();

    // 用户主动同步的节流时间戳：20 秒内只跑一次。
    private static long _lastUserSyncTick = -1000000;

    private static ExternalTodoSync? _sync;
    /// <summary>
    /// A hidden control whose thread receives the BeginInvoke calls made in OnUi.
    /// </summary>
    private static System.Windows.Forms.Control? _ui;
    private static System.Windows.Forms.Timer? _scan, _periodic, _startup, _debounce;
    /// <summary>
    /// Set once a reauthorization alert has been shown. It is reset on Connected, in AfterConnect
    /// and in AfterDisconnect.
    /// </summary>
    private static bool _alerted;
    private static bool _inited;
    /// <summary>
    /// When set, State and LastSyncAt come from here and LastError reads as null.
    /// </summary>
    private static (FeishuState State, DateTime? LastSyncAt)? _debug;

    /// <summary>供上层订阅"状态或进度有变化"。</summary>
    public static event Action? Changed;

    // ---- 调试/测试用途：覆盖 State 和 LastSyncAt ----
    internal static void DebugSet(FeishuState? s, DateTime? last)
        => _debug = s is null ? null : (s.Value, last);

    public static FeishuState State
        => _debug is { } d ? d.State : Feishu.State;

    public static DateTime? LastSyncAt
        => _debug is { } d ? d.LastSyncAt : _sync?.LastSyncAt;

    public static string? LastError => _debug is not null ? null : _sync?.LastError;

    public static void Init()
    {
        if (_inited) return;
        // This is set before the try, so a failed Init is not run again.
        _inited = true;

        try
        {
            _ui = new System.Windows.Forms.Control();
            // Reading Handle creates the window handle. Without it, IsHandleCreated stays false
            // and OnUi drops every action.
            _ = _ui.Handle;

            _sync = new ExternalTodoSync(Feishu,
                                         new LiveLocalTodoStore(),
                                         new FileExtMapStore(Feishu.Key),
                                         null);

            // 待办模块自己的提示气泡
            LiveLocalTodoStore.Toast = text =>
            {
                try { NestTopHandle.ExtToast(text); } catch { }
            };

            Feishu.StateChanged += () => OnUi(OnStateChanged);

            _scan = new System.Windows.Forms.Timer { Interval = 5000 };
            _scan.Tick += (_, _) => ScanTick();
            _scan.Start();

            _debounce = new System.Windows.Forms.Timer { Interval = 2000 };
            // The debounce stops itself, so it fires only once. ScanTick does not restart it while
            // it is running, so a sync runs 2 seconds after the first detected change, not after
            // the last one.
            _debounce.Tick += (_, _) => { _debounce.Stop(); RunAsync("local change"); };

            _periodic = new System.Windows.Forms.Timer { Interval = 120000 };
            _periodic.Tick += (_, _) => RunAsync("periodic");

            // 第一次全量同步不抢启动时间
            _startup = new System.Windows.Forms.Timer { Interval = 10000 };
            // The periodic timer starts only here, so its first tick comes about 130 seconds after
            // Init.
            _startup.Tick += (_, _) => { _startup.Stop(); RunAsync("startup"); _periodic.Start(); };
            _startup.Start();

            NoteStore.Log("ext todo hub started state=" + Feishu.State);
        }
        catch (Exception ex)
        {
            NoteStore.Log("ext todo hub init failed " + ex.GetType().Name);
        }
    }

    private static void OnUi(Action a)
    {
        try
        {
            // Actions are dropped silently if the handle is missing or the control has been
            // disposed.
            if (_ui is null || !_ui.IsHandleCreated || _ui.IsDisposed) return;
            if (_ui.InvokeRequired) _ui.BeginInvoke(a);
            else a();
        }
        catch { }
    }

    private static void OnStateChanged()
    {
        // 回到 Connected 时允许下一轮授权失效再提示一次。
        if (Feishu.State == FeishuState.Connected) _alerted = false;
        RaiseChanged();
    }

    private static void RaiseChanged()
    {
        try { Changed?.Invoke(); } catch { }
    }

    private static void ScanTick()
    {
        try
        {
            if (_sync is null || !Feishu.Connected) return;
            // The debounce is started only when ScanLocal reports a change and the debounce is
            // idle.
            if (_sync.ScanLocal() && _debounce is { Enabled: false }) _debounce.Start();
        }
        catch (Exception ex) { NoteStore.Log("ext scan failed " + ex.GetType().Name); }
    }

    /// <summary>用户主动触发的同步——不走防抖。</summary>
    public static void SyncSoon(string reason)
    {
        try
        {
            if (_sync is null || !Feishu.Connected) return;
            long stamp = Environment.TickCount64;
            // Example: a stamp of 30000 against a last value of 15000 gives 15000, which is under
            // 20000, so the request is ignored.
            if (stamp - _lastUserSyncTick < 20000) return;
            _lastUserSyncTick = stamp;
            RunAsync(reason);
        }
        catch { }
    }

    public static void AfterConnect()
    {
        _alerted = false;
        // Moves the throttle stamp forward so that a SyncSoon within 20 seconds of connecting is
        // skipped while this connect sync runs.
        _lastUserSyncTick = Environment.TickCount64;
        // The returned task is not awaited, and RunAsync catches its own failures.
        RunAsync("connected");
        RaiseChanged();
    }

    public static void AfterDisconnect()
    {
        _alerted = false;
        RaiseChanged();
    }

    private static async System.Threading.Tasks.Task RunAsync(string reason)
    {
        if (_sync is null || !Feishu.Connected) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            // The token cancels after 120 seconds, which ends up in the OperationCanceledException
            // branch.
            var result = await _sync.SyncOnceAsync(cts.Token);

            // 面板当前可见时能立刻看到变化
            if (result != null && result.Imported + result.AppliedRemote + result.RemoteDeleted > 0) RefreshUi();
            RaiseChanged();
        }
        catch (FeishuAuthException)
        {
            // Each failed round shows the alert only once, however many runs hit the auth error.
            if (!_alerted)
            {
                _alerted = true;
                try { NestTopHandle.ExtAlert("飞书 需要重新授权"); } catch { }
            }
            RaiseChanged();
        }
        catch (OperationCanceledException)
        {
            NoteStore.Log("ext sync timeout");
            RaiseChanged();
        }
        catch (Exception ex)
        {
            NoteStore.Log("ext hub sync failed (" + reason + ") " + ex.GetType().Name);
            RaiseChanged();
        }
    }

    // 同步跑完要让面板当前的这一屏跟上
    private static void RefreshUi()
    {
        try { TodoCenterWindow.Current?.Reload(); } catch { }
        try { NestWindow.Instance.ReloadTodoPage(); } catch { }
    }

    public static string StatusLine()
    {
        // NeedReauth comes before Connected, and every other state falls back to the not-connected
        // text.
        return State switch
        {
            FeishuState.NeedReauth => "授权失效了，需要重新授权",
            FeishuState.Connected => (LastSyncAt is { } at
                ? "最后同步 " + Ago(at)
                : "已连接，等待第一次同步") + (LastError is null ? "" : " · 上次同步没成功"),
            _ => "还没有连接。飞书里“我负责的”任务会和待办双向同步",
        };
    }

    internal static string Ago(DateTime t)
    {
        // A t in the future gives a negative span, which shows as just now.
        var d = DateTime.Now - t;
        if (d.TotalSeconds < 45) return "刚刚";
        // Example: 50 seconds is 0.83 minutes, which rounds to 1. 90 minutes is not handled here;
        // it falls to the next line and truncates to 1 hour.
        if (d.TotalMinutes < 60) return $"{Math.Max(1, (int)Math.Round(d.TotalMinutes))} 分钟前";
        if (d.TotalHours < 24) return $"{(int)d.TotalHours} 小时前";
        return t.ToString("M 月 d 日 HH:mm");
    }
}
