using System;
using System.Collections.Generic;
using System.Globalization;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI;

/// <summary>待办界面耗时记账：每个名字累计次数/总时长/最大值，单次超 50ms 记一条慢帧，每 200 次记一条汇总。</summary>
internal static class TodoPerf
{
    private const double SlowMs = 50;
    private const int SummaryEvery = 200;
    private static readonly Dictionary<string, (int N, double Total, double Max)> _acc = new();
    private static readonly object _lk = new();

    public static void Tick(string name, TimeSpan elapsed)
    {
        double ms = elapsed.TotalMilliseconds;
        string? line = null;
        lock (_lk)
        {
            _acc.TryGetValue(name, out var a);
            a = (a.N + 1, a.Total + ms, Math.Max(a.Max, ms));
            if (ms > SlowMs) line = $"perf slow {name} {ms.ToString("0.0", CultureInfo.InvariantCulture)}ms";
            if (a.N >= SummaryEvery)
            {
                line = (line == null ? "" : line + " | ") + $"perf {name} n={a.N} avg={(a.Total / a.N).ToString("0.00", CultureInfo.InvariantCulture)}ms max={a.Max.ToString("0.0", CultureInfo.InvariantCulture)}ms";
                a = default;
            }
            _acc[name] = a;
        }
        if (line != null) NoteStore.Log(line);
    }
}
