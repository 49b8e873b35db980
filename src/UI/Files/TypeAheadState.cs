using System;
using System.Text;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 原地打字选中（列表、画廊、分栏、看板共用）：连续敲的字拼成前缀，停顿超过 1 秒重新开始；
/// 同一个字母连按就在以它开头的项之间轮流跳（规则在 <see cref="ColumnLogic.TypeAhead"/>）。
/// 打字期间空格算字的一部分，不触发预览。
/// </summary>
internal sealed class TypeAheadState
{
    /// <summary>两次按键间隔超过这个毫秒数，前缀重新开始。</summary>
    internal const int ResetMs = 1000;

    private readonly Func<long> _clock;
    private readonly StringBuilder _typed = new();
    private long _last = long.MinValue / 2;

    public TypeAheadState() : this(() => Environment.TickCount64) { }

    /// <summary>自检用：注入时钟。</summary>
    internal TypeAheadState(Func<long> clock) => _clock = clock;

    /// <summary>正在打字（前缀没过期）。这时空格交给打字，不当预览键。</summary>
    public bool Typing => _typed.Length > 0 && _clock() - _last < ResetMs;

    /// <summary>这个字符要不要进打字定位：控制字符不要；空格只在打字中途要。</summary>
    public bool Accepts(char c) => !char.IsControl(c) && (c != ' ' || Typing);

    /// <summary>追加一个字符并找下一项；count 项，nameAt 取名字，current 是当前焦点（-1 = 没有）。找不到返回 -1。</summary>
    public int Next(int count, Func<int, string> nameAt, int current, char c)
    {
        long now = _clock();
        if (now - _last >= ResetMs) _typed.Clear();
        _last = now;
        _typed.Append(c);
        return ColumnLogic.TypeAhead(count, nameAt, current, _typed.ToString());
    }

    /// <summary>逻辑自检：用假时钟走一遍打字、连按、停顿重来、空格。</summary>
    public static string SelfTest()
    {
        var sb = new StringBuilder();
        int pass = 0, fail = 0;
        void T(string name, bool ok, string detail = "")
        {
            if (ok) { pass++; sb.AppendLine("PASS " + name); }
            else { fail++; sb.AppendLine("FAIL " + name + (detail.Length > 0 ? "：" + detail : "")); }
        }
        sb.AppendLine("selftest=typeahead  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        try
        {
            var names = new[] { "alpha", "Apple", "beta", "Banana", "my docs", "my music", "设计稿" };
            long t = 0;
            var ta = new TypeAheadState(() => t);
            string N(int i) => names[i];

            T("开始前不在打字中", !ta.Typing);
            T("开始前空格不算打字", !ta.Accepts(' '));
            T("控制字符不算打字", !ta.Accepts('\b') && !ta.Accepts('\r'));
            int i = ta.Next(names.Length, N, -1, 'a');
            T("a → alpha", i == 0, i.ToString());
            T("按下后在打字中", ta.Typing);
            t += 200; i = ta.Next(names.Length, N, i, 'a');
            T("再按 a → Apple（同字母轮流）", i == 1, i.ToString());
            t += 200; i = ta.Next(names.Length, N, i, 'a');
            T("第三下 a → 回到 alpha", i == 0, i.ToString());
            t += 1500;
            T("停顿 1.5 秒后不在打字中", !ta.Typing);
            i = ta.Next(names.Length, N, i, 'b');
            T("停顿后重新开始：b → beta", i == 2, i.ToString());
            t += 100; i = ta.Next(names.Length, N, i, 'a');
            T("ba → Banana", i == 3, i.ToString());
            t += 1200; i = ta.Next(names.Length, N, 3, 'm');
            t += 100;
            T("打字中空格算字", ta.Accepts(' '));
            i = ta.Next(names.Length, N, i, 'y'); t += 100;
            i = ta.Next(names.Length, N, i, ' '); t += 100;
            i = ta.Next(names.Length, N, i, 'm');
            T("\"my m\" → my music", i == 5, i.ToString());
            t += 2000; i = ta.Next(names.Length, N, -1, '设');
            T("中文：设 → 设计稿", i == 6, i.ToString());
            t += 2000; i = ta.Next(names.Length, N, 0, 'z');
            T("找不到返回 -1", i == -1, i.ToString());
            T("空列表返回 -1", new TypeAheadState(() => 0).Next(0, N, -1, 'a') == -1);
        }
        catch (Exception ex) { fail++; sb.AppendLine("FAIL 异常：" + ex); }
        sb.AppendLine($"结果：{pass} 项通过，{fail} 项失败 → {(fail == 0 ? "全部 PASS" : "有 FAIL")}");
        return sb.ToString();
    }
}
