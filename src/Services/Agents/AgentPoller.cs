/*
 * Runs one background MTA thread that samples the apps listed in AgentSettings.UiaApps through UI
 * Automation and raises OnSample with one UiaSample per due app. Ensure starts the thread when the
 * list is non-empty and sets the stop flag when it is empty. The loop also exits by itself once
 * the list empties. Every 250 ms the loop finds the apps whose next-due tick has passed,
 * enumerates top windows once, queries each window of each due app, then reschedules that app.
 * _interval and _next are read and written only by the worker thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace VelteRix.Prototype.Services.Agents;

/// <summary>是否采样由 AgentSettings.UiaApps 决定；没有要采的 app 时 Ensure 收掉线程。</summary>
internal static class AgentPoller
{
    static readonly object _lk = new();
    static System.Threading.Thread? _th;
    static volatile bool _stop;
    static readonly Dictionary<string, int> _interval = new();// exe → 自适应采样间隔 ms
    static readonly Dictionary<string, long> _next = new();

    // UIA 每次 Query 的穿透结果。worker 线程触发；订阅方各自 BeginInvoke 进 UI。
    public static event Action<UiaSample>? OnSample;

    public static void Ensure()
    {
        // The lock makes the alive check and the thread start atomic, so two callers cannot start
        // two loops.
        lock (_lk)
        {
            var need = AgentSettings.UiaApps.Length > 0;
            if (need)
            {
                // A thread that has seen _stop but has not yet exited is not alive-checked away;
                // clearing _stop keeps it sampling instead of starting a second one.
                if (_th == null || !_th.IsAlive) { _stop = false; _th = new System.Threading.Thread(Loop) { IsBackground = true, Name = "AgentPoller" }; _th.SetApartmentState(System.Threading.ApartmentState.MTA); _th.Start(); }
                else _stop = false;// 还活着的线程收回停止位，继续采
            }
            else if (_th != null)
                // 没有要采的 app 却还活着 = 该让路了；只发停止位，自己退出。
                _stop = true;
        }
    }

    static void Loop()
    {
        AgentWatch.Log("poller start");
        AgentUia.PollSession? ses = null;// 整段一个 MTA，建在线程体内而非字段初始化
        try
        {
            ses = new AgentUia.PollSession(AgentSettings.StopNames);
            while (!_stop)
            {
                var apps = AgentSettings.UiaApps;
                if (apps.Length == 0) break;// 该让路了；不用 _stop，免得抢掉别人发的"停"
                var now = System.Environment.TickCount64;
                // An app with no _next entry is due at once, so newly listed apps are sampled on
                // the next 250 ms tick.
                var due = apps.Where(a => !_next.TryGetValue(a, out var t) || now >= t).ToList();// 没穿透过的 exe（含枚到一半没的）立刻采
                if (due.Count > 0)
                {
                    ses!.SetNames(AgentSettings.StopNames);// 这一拍的会话用这一拍的词库
                    var tops = AgentUia.EnumTargets();
                    foreach (var app in due)
                    {
                        var ws = tops.Where(t => t.App == app).ToList();
                        UiaSample s;
                        // No matching window yields found false, ended true, working false, with
                        // no handle, path or title.
                        if (ws.Count == 0) s = new UiaSample(app, false, true, false, IntPtr.Zero, null, null, 0);
                        else
                        {
                            bool ended = false, working = false;
                            IntPtr pick = ws[0].Hwnd; string path = ws[0].Path; int sumMs = 0;
                            foreach (var w in ws)
                            {
                                var (e, wk, ms) = ses!.Query(w.Hwnd); sumMs += ms;
                                ended |= e;
                                // ended is OR-ed over every window queried up to the break;
                                // otherwise the first window's handle and path are reported.
                                if (e && wk) { working = true; pick = w.Hwnd; path = w.Path; break; }// 有在干活的窗 = 真在干
                            }
                            s = new UiaSample(app, true, ended, working, pick, path.Length > 0 ? path : null, AgentUia.TitleOf(pick), sumMs);
                            // Query times are summed across the app's windows, e.g. 200 ms plus
                            // 150 ms is 350 ms, over 300, so the interval becomes 5000 ms; nothing
                            // here lowers it again.
                            if (sumMs > 300 && (!_interval.TryGetValue(app, out var cur) || cur < 5000)) { _interval[app] = 5000; AgentWatch.Log($"uia slow app={app} ms={sumMs} -> interval 5s"); }
                        }
                        // The next due time counts from after the queries finish, using the
                        // default 1500 ms unless a slow interval was set.
                        _next[app] = System.Environment.TickCount64 + (_interval.TryGetValue(app, out var iv) ? iv : 1500);
                        // Subscriber exceptions are swallowed, so a failing handler does not end
                        // the loop or skip the remaining apps.
                        try { OnSample?.Invoke(s); } catch { }
                    }
                }
                System.Threading.Thread.Sleep(250);
            }
        }
        catch (System.Exception ex) { AgentWatch.Log("poller crashed " + ex.GetType().Name + " 0x" + ex.HResult.ToString("X")); }// 线程体无 catch 不能崩
        finally { try { ses?.Dispose(); } catch { } AgentWatch.Log("poller stop"); }
    }
}
