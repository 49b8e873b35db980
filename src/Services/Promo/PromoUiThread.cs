namespace VelteRix.Prototype.Services.Promo;

/// <summary>
/// 演示截图专用的 UI 线程（STA + 消息循环）：文件管理器、设置中心这类整窗在这里建、等待、渲染、释放，
/// 不打扰主线程上用户正开着的窗口。这条线程上的一切都算演示期（PromoDemo.InScope）。
/// </summary>
internal static class PromoUiThread
{
    private static readonly object _lk = new();
    private static Thread? _thread;
    private static SynchronizationContext? _ctx;

    public static bool IsCurrent => _thread != null && Thread.CurrentThread == _thread;

    /// <summary>在演示 UI 线程上跑 work（其中的 await 也回到这条线程），结果或异常交回调用方。</summary>
    public static Task<T> Run<T>(Func<Task<T>> work)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Context().Post(async _ =>
        {
            try { tcs.SetResult(await work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        }, null);
        return tcs.Task;
    }

    /// <summary>第一次用时起线程；线程是后台线程，随进程退出。</summary>
    private static SynchronizationContext Context()
    {
        lock (_lk)
        {
            if (_ctx != null) return _ctx;
            using var ready = new ManualResetEventSlim();
            var t = new Thread(() =>
            {
                var ctx = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(ctx);
                _ctx = ctx;
                ready.Set();
                Application.Run();
            }) { IsBackground = true, Name = "PromoUi" };
            t.SetApartmentState(ApartmentState.STA);
            _thread = t;
            t.Start();
            ready.Wait();
            return _ctx!;
        }
    }
}
