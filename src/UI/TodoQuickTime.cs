using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 新建行里的快捷时间词：「明天 9 点 打电话」→ 标题「打电话」+ 明天 09:00。
/// 认得相对时长（20 分钟后 / 半小时后 / 2 天后）、日子（今天 明天 后天 周五 下周一 3月8日 15号）、
/// 时段（上午 下午 晚上 …）和钟点（9 点 / 十点半 / 14:30）；只有日子时取当天 9 点，只有时段时取时段的默认钟点。
/// 没写日子的时刻已经过去就顺延到明天；没写时段的 1–11 点在上午已过、下午未到时当下午。
/// </summary>
internal static class TodoQuickTime
{
    const string Num = "[零一二两三四五六七八九十]{1,3}|\\d{1,2}";
    static readonly Regex Rel = new(@"(?<n>\d+(?:\.\d+)?|半|" + Num + @")\s*(?<u>分钟|分|个小时|小时|钟头|天)\s*后", RegexOptions.Compiled);
    static readonly Regex Day = new(@"大后天|后天|今天|今早|今晚|明天|明早|明晚|(?<next>下)?(?:周|星期|礼拜)(?<wd>[一二三四五六日天1-7])|(?:(?<mo>\d{1,2})月)?(?<d>\d{1,2})[日号]", RegexOptions.Compiled);
    static readonly Regex Per = new(@"早上|早晨|上午|中午|下午|傍晚|晚上|夜里|凌晨", RegexOptions.Compiled);
    static readonly Regex Clock = new(@"(?<h>" + Num + @")\s*(?:点钟|点|:|：)\s*(?<m>\d{1,2}|半|一刻|三刻)?\s*分?", RegexOptions.Compiled);

    /// <summary>从 text 里找时间词：找到则 stripped = 去掉时间词后的标题，when = 对应时刻。</summary>
    public static bool Parse(string text, DateTime now, out string stripped, out DateTime? when)
    {
        stripped = (text ?? "").Trim();
        when = null;
        if (stripped.Length == 0) return false;

        var rel = Rel.Match(stripped);
        if (rel.Success)
        {
            string nv = rel.Groups["n"].Value;
            double n = nv == "半" ? 0.5 : double.TryParse(nv, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : ToInt(nv);
            if (n <= 0) return false;
            string u = rel.Groups["u"].Value;
            when = u == "天" ? now.AddDays(Math.Max(1, Math.Round(n))) : u is "分钟" or "分" ? now.AddMinutes(n) : now.AddHours(n);
            stripped = Cut(stripped, new List<Match> { rel });
            return true;
        }

        var spans = new List<Match>();
        DateTime? date = null;
        string per = "";
        var dm = Day.Match(stripped);
        if (dm.Success)
        {
            spans.Add(dm);
            date = DayOf(dm, now.Date, ref per);
            if (date == null) return false;
        }
        var pm = Per.Match(stripped);
        if (pm.Success) { spans.Add(pm); per = pm.Value; }
        var cm = Clock.Match(stripped);
        int h = -1, m = 0;
        if (cm.Success)
        {
            spans.Add(cm);
            h = ToInt(cm.Groups["h"].Value);
            var mv = cm.Groups["m"].Value;
            m = mv switch { "" => 0, "半" => 30, "一刻" => 15, "三刻" => 45, _ => ToInt(mv) };
        }
        if (spans.Count == 0) return false;

        if (h < 0)
            h = per switch { "早上" or "早晨" => 8, "上午" => 9, "中午" => 12, "下午" => 15, "傍晚" => 18, "晚上" or "夜里" => 20, "凌晨" => 6, _ => 9 };
        else if (per is "下午" or "傍晚" or "晚上" or "夜里" && h < 12) h += 12;
        else if (per == "中午" && h < 11) h += 12;
        else if (per.Length == 0 && date == null && h >= 1 && h < 12 && now.Date.AddHours(h).AddMinutes(m) <= now && now.Date.AddHours(h + 12).AddMinutes(m) > now)
            h += 12;   // 上午已过、下午未到：「3 点」当下午 3 点
        if (h > 23 || m > 59) return false;

        var t = (date ?? now.Date).AddHours(h).AddMinutes(m);
        // 没写日子的时刻已经过去 → 明天同一时刻
        if (date == null && t <= now) t = t.AddDays(1);
        when = t;
        stripped = Cut(stripped, spans);
        return true;
    }

    /// <summary>固定样例的解析对照表（调试 timetable 用）。</summary>
    public static IEnumerable<string> Table(DateTime now)
    {
        string[] samples =
        {
            "明天 9 点 打电话", "下午3点开会", "今晚 交水电费", "20分钟后 喝水", "半小时后 出门", "3 点 取快递",
            "周五 10:30 周会", "下周一 早上 跑步", "3月8日 买花", "15号 还信用卡", "十点半 健身", "后天晚上8点 看电影", "买牛奶",
        };
        foreach (var s in samples)
            yield return Parse(s, now, out var title, out var when) && when.HasValue
                ? $"{s} → {when.Value.ToString("yyyy-MM-dd HH:mm ddd", CultureInfo.InvariantCulture)} · {title}"
                : $"{s} → (无时间)";
    }

    static DateTime? DayOf(Match dm, DateTime today, ref string per)
    {
        switch (dm.Value)
        {
            case "今天": return today;
            case "今早": per = "早上"; return today;
            case "今晚": per = "晚上"; return today;
            case "明天": return today.AddDays(1);
            case "明早": per = "早上"; return today.AddDays(1);
            case "明晚": per = "晚上"; return today.AddDays(1);
            case "后天": return today.AddDays(2);
            case "大后天": return today.AddDays(3);
        }
        if (dm.Groups["wd"].Success)
        {
            // 周一=1 … 周日=7
            string w = dm.Groups["wd"].Value;
            int target = w is "日" or "天" or "7" ? 7 : "一二三四五六".IndexOf(w[0]) is >= 0 and var i ? i + 1 : w[0] - '0';
            int cur = ((int)today.DayOfWeek + 6) % 7 + 1;
            if (dm.Groups["next"].Success) return today.AddDays(7 - cur + target);
            return today.AddDays((target - cur + 7) % 7);
        }
        int d = int.Parse(dm.Groups["d"].Value, CultureInfo.InvariantCulture);
        if (dm.Groups["mo"].Success)
        {
            int mo = int.Parse(dm.Groups["mo"].Value, CultureInfo.InvariantCulture);
            if (mo < 1 || mo > 12 || d < 1 || d > DateTime.DaysInMonth(today.Year, mo)) return null;
            var md = new DateTime(today.Year, mo, d);
            return md < today ? md.AddYears(1) : md;
        }
        if (d < 1 || d > 31) return null;
        // 只写「15号」：本月已过就算下个月
        var month = new DateTime(today.Year, today.Month, 1);
        if (d < today.Day) month = month.AddMonths(1);
        return d > DateTime.DaysInMonth(month.Year, month.Month) ? null : month.AddDays(d - 1);
    }

    static string Cut(string s, List<Match> spans)
    {
        foreach (var m in spans.OrderByDescending(x => x.Index))
            s = s.Remove(m.Index, m.Length).Insert(m.Index, " ");
        return Regex.Replace(s, @"\s+", " ").Trim();
    }

    /// <summary>阿拉伯数字或「十二」「两」这类中文数字。</summary>
    static int ToInt(string s)
    {
        if (int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var v)) return v;
        const string digits = "零一二三四五六七八九";
        s = s.Replace('两', '二');
        int ten = s.IndexOf('十');
        if (ten < 0) return s.Length == 1 ? digits.IndexOf(s[0]) : -1;
        int hi = ten == 0 ? 1 : digits.IndexOf(s[0]);
        int lo = ten == s.Length - 1 ? 0 : digits.IndexOf(s[ten + 1]);
        return hi < 0 || lo < 0 ? -1 : hi * 10 + lo;
    }
}
