/*
 * Holds one weather reading and turns it into a short hint with a mood tag, without any network
 * call. The reading covers city, temperature, a condition code, a day flag, an optional AQI and
 * the fetch time, plus hourly rain-chance slots and daily max/min rows. ConditionText and AqiText
 * hand their wording to GeniusWeatherService. GetHint tries its cases in a fixed order: wet now,
 * then wet within six hours, then a swing in tomorrow's high, then today's range. The first case
 * that applies wins.
 */
namespace VelteRix.Prototype.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 天气快照：当前天况、空气质量，以及逐时/逐日预报。
    /// </summary>
    public sealed class GeniusWeatherSnapshot
    {
        public string City { get; init; } = "";
        public double TemperatureC { get; init; }
        public int WeatherCode { get; init; }
        public bool IsDay { get; init; } = true;
        public int? Aqi { get; init; }
        /// <summary>
        /// Unless a value is given at construction, this is the local time when the object is
        /// created.
        /// </summary>
        public DateTime FetchedAt { get; init; } = DateTime.Now;

        public string ConditionText => GeniusWeatherService.DescribeCode(WeatherCode);
        /// <summary>
        /// Empty when no AQI was supplied, so callers can show the text without a null check.
        /// </summary>
        public string AqiText => Aqi is null ? "" : $"空气{GeniusWeatherService.DescribeAqi(Aqi.Value)} {Aqi.Value}";

        // ── 气话生成（不走 AI，零延迟）──────────────────
        private static bool IsWet(int code) => (code >= 51 && code <= 67) || (code >= 80 && code <= 82) || code >= 95 || (code >= 71 && code <= 77) || code == 85 || code == 86;
        /// <summary>
        /// Every snow range is also inside IsWet, so a snow code counts as wet and this only picks
        /// 雪 over 雨.
        /// </summary>
        private static bool IsSnow(int code) => (code >= 71 && code <= 77) || code == 85 || code == 86;

        /// <summary>(气话, 标题特征)。特征：rain/snow/cold/hot/info</summary>
        public (string Line, string Mood) GetHint(DateTime now)
        {
            try
            {
                // Slots that started up to 30 minutes ago are kept, so at 14:20 the 14:00 slot
                // still counts. Sorting makes each FirstOrDefault below pick the earliest slot.
                var hours = Hourly.Where(h => h.Time > now.AddMinutes(-30)).OrderBy(h => h.Time).ToList();
                // 在下雨 → 什么时候停
                if (IsWet(WeatherCode))
                {
                    var wetType = IsSnow(WeatherCode) ? "雪" : "雨";
                    // The stop hour is the first slot in the next 10 hours with a dry code and a
                    // rain chance under 40. If none is found, the default tuple's Time equals
                    // default(DateTime), and that is how the next line detects "not found".
                    var stop = hours.Where(h => h.Time > now && h.Time <= now.AddHours(10)).FirstOrDefault(h => !IsWet(h.Code) && h.Rain < 40);
                    if (stop.Time != default) return ($"{wetType}大约 {stop.Time:H:00} 停", IsSnow(WeatherCode) ? "snow" : "rain");
                    return (wetType + "一时停不了，出门记得带伞", IsSnow(WeatherCode) ? "snow" : "rain");
                }
                // 未来会下雨 → 提前预报
                var first = hours.Where(h => h.Time > now.AddMinutes(-30) && h.Time <= now.AddHours(6)).FirstOrDefault(h => h.Rain >= 50 || IsWet(h.Code));
                if (first.Time != default)
                {
                    var wetType = IsSnow(first.Code) ? "雪" : "雨";
                    // With now at 13:10, a first slot at 14:00 is 0.83 h away and reads "1 小时内",
                    // while a slot at 15:00 reads "15:00 左右".
                    var when = (first.Time - now).TotalHours <= 1 ? "1 小时内" : $"{first.Time:H:00} 左右";
                    // A zero chance means the slot matched on its code alone, so no percentage is
                    // shown.
                    var pct = first.Rain > 0 ? $"（{first.Rain}%）" : "";
                    return ($"{when}可能有{wetType}{pct}，记得带伞", IsSnow(first.Code) ? "snow" : "rain");
                }
                // 温差（今天 vs 明天最高）
                if (Daily.Count >= 2)
                {
                    var t = Daily[0]; var tm = Daily[1];
                    // If today's high is 28 and tomorrow's is 21, delta is -7 and the cold line
                    // reads "降温 7°".
                    var delta = tm.Max - t.Max;
                    if (delta <= -5) return ($"明天降温 {Math.Round(-delta):0}°，最高 {Math.Round(tm.Max):0}°，注意添衣", "cold");
                    if (delta >= 5) return ($"明天升温 {Math.Round(delta):0}°，最高 {Math.Round(tm.Max):0}°", "hot");
                    // 默认：摘要
                    return ($"今天 {Math.Round(t.Min):0}°~{Math.Round(t.Max):0}°  ·  明天{GeniusWeatherService.DescribeCode(tm.Code)} {Math.Round(tm.Min):0}°~{Math.Round(tm.Max):0}°", "info");
                }
                if (Daily.Count == 1) return ($"今天 {Math.Round(Daily[0].Min):0}°~{Math.Round(Daily[0].Max):0}°", "info");
            }
            catch { }
            // Also reached when Daily is empty and nothing is wet, or when any lookup above
            // throws.
            return ("", "info");
        }
        /// <summary>
        /// Rain is shown with a % sign in the hint. Code uses the same scheme as WeatherCode.
        /// </summary>
        public List<(DateTime Time, int Rain, int Code)> Hourly { get; init; } = new();
        public List<(DateTime Date, double Max, double Min, int Code)> Daily { get; init; } = new();
    }
}
