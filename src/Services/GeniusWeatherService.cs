/*
 * Fetches current weather, a two-day hourly and daily forecast, and air quality for one location,
 * then caches the result as a single snapshot in Current. The location comes from coordinates
 * already cached in the settings, from geocoding the city name the user typed, or from an IP
 * lookup that is used only when its time zone is within an hour of this machine's. A refresh runs
 * on the thread pool, and the _busy flag allows one at a time. Any coordinates it resolves are
 * written back into the settings, followed by the caller's callback, so later refreshes reuse
 * them. Every run ends by raising Updated, including runs that fail.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 模型气象服务：Open-Meteo（免费、免 Key）+ IP 定位兜底。
/// 笔记本没有温度传感器，只能联网取真实天气喂给模型。
/// 刷新在后台线程做，不阻塞界面；结果缓存在 Current 里。
/// </summary>
public static class GeniusWeatherService
{
    /// <summary>
    /// One shared client serves every request. Each call goes through Api, which rewrites the URL
    /// when the ZENITH_WEATHER_URL environment variable is set.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// 0 means idle and 1 means a refresh is running. It is only changed with Interlocked, so two
    /// threads calling at once cannot both start a refresh.
    /// </summary>
    private static int _busy;

    /// <summary>最近一次天气快照；null 表示还没取到。</summary>
    public static GeniusWeatherSnapshot? Current { get; private set; }

    /// <summary>最近一次失败原因（调试/冒泡用）。</summary>
    public static string LastError { get; private set; } = "";

    /// <summary>最近一次 IP 定位出来但疑似不准的城市（只给界面提示，绝不直接当天气用）。</summary>
    public static string IpGuessCity { get; private set; } = "";

    /// <summary>IP 定位的时区与本机时区不符 → 定位不可信，要用户手选城市。</summary>
    public static bool LocationUntrusted { get; private set; }

    /// <summary>快照更新后触发（后台线程调用，UI 侧自行 Marshal）。</summary>
    public static event Action? Updated;

    private static HttpClient CreateClient()
    {
        // The 12-second timeout applies to each request separately. A single refresh can issue up
        // to five requests: geocoding, two IP sources, the forecast and air quality.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("PrireNorDesktop/2.0");
        return client;
    }

    /// <summary>
    /// 所有接口地址都经这里：默认原样访问真实主机；设了环境变量 ZENITH_WEATHER_URL（如 http://127.0.0.1:8765）
    /// 就改投到那里的本地替身（stubs/WeatherStandIn），真实主机名成为路径首段：…/api.open-meteo.com/v1/forecast?…
    /// </summary>
    private static string Api(string url) =>
        Environment.GetEnvironmentVariable("ZENITH_WEATHER_URL") is { Length: > 0 } local
            ? local.TrimEnd('/') + url.Substring(url.IndexOf("://", StringComparison.Ordinal) + 2) : url;

    /// <summary>
    /// 触发后台刷新（节流：已有刷新在跑就直接返回）。
    /// WeatherCity 留空时自动定位；城市有缓存坐标就一次请求拿回全量。
    /// </summary>
    public static void RefreshInBackground(GeniusWidgetSettings settings,
        Action? markDirty = null)
    {
        // 节流：已经有一次在跑就丢弃本次请求
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;

        // The task is discarded on purpose. Callers learn of the outcome only through Current,
        // LastError and the Updated event.
        _ = Task.Run(async () =>
        {
            try
            {
                await RefreshAsync(settings, markDirty).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An exception that escapes RefreshAsync leaves the previous Current in place.
                // Only the message is recorded.
                LastError = ex.Message;
            }
            finally
            {
                // The flag is reset before Updated fires, so a handler may call
                // RefreshInBackground again and start a new run. A failed run never leaves the
                // flag stuck at 1.
                Interlocked.Exchange(ref _busy, 0);
                // Exceptions thrown by subscribers are swallowed, so a faulty handler cannot break
                // the background task.
                try { Updated?.Invoke(); } catch { }
            }
        });
    }

    private static async Task RefreshAsync(GeniusWidgetSettings settings, Action? onSettingsChanged)
    {
        // These start from the cached values. The steps below may replace them, in this order:
        // geocoding for a typed city, then IP lookup when no city was typed.
        double? lat = settings.WeatherLatitude;
        double? lon = settings.WeatherLongitude;
        string city = settings.WeatherResolvedCity ?? "";

        // 用户手填了城市且还没缓存坐标 → 地理编码（只做一次，结果回写设置）
        if (!string.IsNullOrWhiteSpace(settings.WeatherCity) && (lat == null || lon == null))
        {
            // Runs only while coordinates are missing. Once they are written back, later refreshes
            // skip geocoding until the cached coordinates are cleared.
            var geo = await GeocodeCityAsync(settings.WeatherCity.Trim()).ConfigureAwait(false);
            if (geo != null)
            {
                lat = geo.Value.Latitude;
                lon = geo.Value.Longitude;
                city = geo.Value.Name;
                settings.WeatherLatitude = lat;
                settings.WeatherLongitude = lon;
                settings.WeatherResolvedCity = city;
                onSettingsChanged?.Invoke();
            }
        }
        // 没填城市 → IP 定位。只有「定下来的时区 ≈ 本机时区」才采信；否则不采用，改报"要用户手选城市"。
        if (string.IsNullOrWhiteSpace(settings.WeatherCity)
            && (lat == null || lon == null || Current == null))
        {
            // IP lookup runs when no city is typed and either the coordinates are missing or there
            // is no snapshot yet. With cached coordinates and an existing snapshot, the cached
            // coordinates are reused.
            var ip = await LocateByIpAsync().ConfigureAwait(false);
            // A null result means both sources failed. That case is not marked untrusted, and the
            // code falls through to whatever coordinates are cached.
            if (ip != null && !IsPlausibleForThisComputer(ip.Value.Timezone))
            {
                LocationUntrusted = true;
                IpGuessCity = ip.Value.City;
                // 之前存过的缓存坐标要废掉
                settings.WeatherLatitude = null;
                settings.WeatherLongitude = null;
                settings.WeatherResolvedCity = "";
                onSettingsChanged?.Invoke();
                // Clearing Current makes the UI show the choose-a-city prompt instead of weather
                // for a location that may be wrong.
                Current = null;          // 清陈旧数据，界面回到「要用户手选城市」提示
                LastError = "定位不准，请选择城市";
                return;
            }
            LocationUntrusted = false;
            if (ip != null)
            {
                lat = ip.Value.Latitude;
                lon = ip.Value.Longitude;
                city = ip.Value.City;
                settings.WeatherLatitude = lat;
                settings.WeatherLongitude = lon;
                settings.WeatherResolvedCity = city;
                onSettingsChanged?.Invoke();
            }
        }
        else
        {
            // 有正常城市（手选/缓存坐标）→ 定位不再不可信，清掉横幅
            LocationUntrusted = false;
        }

        // This is reached when geocoding returned nothing and no IP result was available.
        if (lat == null || lon == null)
        {
            LastError = "无法获取位置";
            return;
        }

        // Formats up to four decimals with a dot in every culture. For example, 31.230416 becomes
        // "31.2304" and 120.5 stays "120.5".
        var latText = lat.Value.ToString("0.####", CultureInfo.InvariantCulture);
        var lonText = lon.Value.ToString("0.####", CultureInfo.InvariantCulture);

        // 一次请求拿全：当前温度 + 逐小时 + 每日最高最低
        var url = $"https://api.open-meteo.com/v1/forecast?latitude={latText}&longitude={lonText}"
                  + "&current=temperature_2m,weather_code,is_day"
                  + "&hourly=precipitation_probability,weather_code"
                  + "&daily=temperature_2m_max,temperature_2m_min,weather_code"
                  + "&forecast_days=2&timezone=auto";

        // The request throws on a non-success status or a timeout. Because it sits outside any try
        // block, such a failure leaves this method, and the caller records it in LastError.
        var json = await Http.GetStringAsync(Api(url)).ConfigureAwait(false);
        using var weatherDoc = JsonDocument.Parse(json);
        var root = weatherDoc.RootElement;

        var current = root.GetProperty("current");
        double temp = current.GetProperty("temperature_2m").GetDouble();
        int code = current.GetProperty("weather_code").GetInt32();
        // When is_day is missing or not a number, it counts as daytime.
        bool isDay = !current.TryGetProperty("is_day", out var isDayEl)
                     || isDayEl.ValueKind != JsonValueKind.Number
                     || isDayEl.GetInt32() == 1;

        // 逐小时：返回的是「地点本地时间、无时区标记」，按 timezone 偏移换成本机时间再入快照
        var hourly = new List<(DateTime Time, int Precip, int Code)>();
        var daily = new List<(DateTime Date, double Max, double Min, int Code)>();
        // This try covers only the hourly and daily parsing. If parsing stops partway, entries
        // already added stay in the lists, and the snapshot is still built.
        try
        {
            // utc_offset_seconds = 地点相对 UTC 的秒数，用来把地点本地时间换成本机时间
            int offsetSeconds = root.TryGetProperty("utc_offset_seconds", out var os)
                                && os.ValueKind == JsonValueKind.Number
                ? os.GetInt32() : 0;

            // timezone=auto makes the service return times in the location's local time, with
            // utc_offset_seconds giving that zone's offset.
            if (root.TryGetProperty("hourly", out var hourlyEl))
            {
                var times = hourlyEl.GetProperty("time");
                // A missing array leaves the element at its default, whose ValueKind is Undefined.
                // The checks below then yield 0.
                var precip = hourlyEl.TryGetProperty("precipitation_probability", out var pp) ? pp : default;
                var hc = hourlyEl.TryGetProperty("weather_code", out var hcEl) ? hcEl : default;
                for (int i = 0; i < times.GetArrayLength(); i++)
                {
                    // Entries that cannot be parsed are skipped, so the hourly list can be shorter
                    // than the time array.
                    if (!DateTime.TryParse(times[i].GetString(), CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out var t)) continue;
                    // 先按「UTC」钉住这一时刻再换到本机时区（Unspecified 在不同系统时区下解释不一致）
                    var localTime = DateTime.SpecifyKind(t.AddSeconds(-offsetSeconds), DateTimeKind.Utc)
                                            .ToLocalTime();
                    // Example: with an offset of 28800 (UTC+8), "10:00" becomes 02:00 UTC, which
                    // on a UTC+9 machine becomes 11:00. The probability is rounded to a whole
                    // percent.
                    int p = precip.ValueKind == JsonValueKind.Array && precip[i].ValueKind == JsonValueKind.Number
                        ? (int)Math.Round(precip[i].GetDouble()) : 0;
                    int wc = hc.ValueKind == JsonValueKind.Array && hc[i].ValueKind == JsonValueKind.Number
                        ? hc[i].GetInt32() : 0;
                    hourly.Add((localTime, p, wc));
                }
            }

            if (root.TryGetProperty("daily", out var dailyEl))
            {
                var days = dailyEl.GetProperty("time");
                for (int i = 0; i < days.GetArrayLength(); i++)
                {
                    DateTime.TryParse(days[i].GetString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var d);
                    // A required max or min value that is missing throws here, and the catch below
                    // absorbs it.
                    double max = dailyEl.GetProperty("temperature_2m_max")[i].GetDouble();
                    double min = dailyEl.GetProperty("temperature_2m_min")[i].GetDouble();
                    int wc = dailyEl.TryGetProperty("weather_code", out var dc) && dc[i].ValueKind == JsonValueKind.Number
                        ? dc[i].GetInt32() : 0;
                    daily.Add((d, max, min, wc));
                }
            }
        }
        catch (Exception)
        {
            // 逐小时/每日字段缺失或格式不对 → 退回只有当前温度的快照，不影响主功能
        }

        // 空气质量（失败则跳过，不影响天气快照）
        int? aqi = null;
        // Air quality is optional. Any failure leaves aqi null, and the snapshot is still
        // produced.
        try
        {
            var aqiUrl = $"https://air-quality-api.open-meteo.com/v1/air-quality?latitude={latText}&longitude={lonText}&current=us_aqi";
            var aqiJson = await Http.GetStringAsync(Api(aqiUrl)).ConfigureAwait(false);
            using var aqiDoc = JsonDocument.Parse(aqiJson);
            if (aqiDoc.RootElement.TryGetProperty("current", out var ac)
                && ac.TryGetProperty("us_aqi", out var ai) && ai.ValueKind == JsonValueKind.Number)
                aqi = (int)Math.Round(ai.GetDouble());
        }
        catch (Exception) { }

        // A new snapshot replaces Current as a whole. Readers on other threads therefore see
        // either the old snapshot or the new one. An empty city name is shown as "本地".
        Current = new GeniusWeatherSnapshot
        {
            City = string.IsNullOrWhiteSpace(city) ? "本地" : city,
            TemperatureC = temp,
            WeatherCode = code,
            IsDay = isDay,
            FetchedAt = DateTime.Now,
            Hourly = hourly,
            Daily = daily,
            Aqi = aqi
        };
        // This clears the error left by an earlier failed run.
        LastError = "";
    }

    /// <summary>Open-Meteo 地理编码：城市名 → 经纬度。</summary>
    private static async Task<(double Latitude, double Longitude, string Name)?> GeocodeCityAsync(string city)
    {
        try
        {
            // count=1 requests only the best match. The city name is escaped so that spaces and
            // non-ASCII characters survive in the query.
            var url = "https://geocoding-api.open-meteo.com/v1/search?name="
                      + Uri.EscapeDataString(city) + "&count=1&language=zh&format=json";
            var json = await Http.GetStringAsync(Api(url)).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("results", out var results)
                && results.ValueKind == JsonValueKind.Array && results.GetArrayLength() > 0)
            {
                var first = results[0];
                double lat = first.GetProperty("latitude").GetDouble();
                double lon = first.GetProperty("longitude").GetDouble();
                // When the response has no name, the user's input is kept as the display name.
                string name = first.TryGetProperty("name", out var n) ? n.GetString() ?? city : city;
                return (lat, lon, name);
            }
        }
        catch (Exception)
        {
        }
        // This is returned for no match, network errors and parse errors alike, so the caller
        // cannot tell them apart.
        return null;
    }

    /// <summary>IP 定位兜底：走公网查归属地（ip-api.com 主 / ipapi.co 备）。</summary>
    private static async Task<(double Latitude, double Longitude, string City, string? Timezone)?> LocateByIpAsync()
    {
        // 主源 ip-api.com：明文 HTTP（免费版不支持 https）
        // fields 加 timezone：用来判断定到的位置是否可信
        try
        {
            // The primary source reports status "success" only for a resolved address. Any other
            // status falls through to the secondary source.
            var json = await Http.GetStringAsync(Api("http://ip-api.com/json/?lang=zh-CN&fields=status,city,lat,lon,timezone"))
                                 .ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("status", out var st) && st.GetString() == "success")
            {
                string city = root.TryGetProperty("city", out var c) ? c.GetString() ?? "" : "";
                string? tz = root.TryGetProperty("timezone", out var tzEl) ? tzEl.GetString() : null;
                return (root.GetProperty("lat").GetDouble(), root.GetProperty("lon").GetDouble(),
                        ShortCity(city), tz);
            }
        }
        catch (Exception) { }

        // 备源 ipapi.co：字段含 timezone，同样能做可信判定
        try
        {
            var json = await Http.GetStringAsync(Api("https://ipapi.co/json/")).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The secondary source has no status field, so numeric latitude and longitude count as
            // success.
            if (root.TryGetProperty("latitude", out var lt) && lt.ValueKind == JsonValueKind.Number
                && root.TryGetProperty("longitude", out var ln) && ln.ValueKind == JsonValueKind.Number)
            {
                string city = root.TryGetProperty("city", out var c) ? c.GetString() ?? "" : "";
                string? tz = root.TryGetProperty("timezone", out var tzEl) ? tzEl.GetString() : null;
                return (lt.GetDouble(), ln.GetDouble(), ShortCity(city), tz);
            }
        }
        catch (Exception) { }

        // Both sources failed or returned nothing usable.
        return null;
    }

    /// <summary>
    /// 定位可信判定：要求「IP 定位出来的时区」与「本机系统时区」的偏移相差不超过 1 小时。
    /// 没有时区、或本地认不出这个时区（不认识的 IANA 名）→ 信任。
    /// </summary>
    private static bool IsPlausibleForThisComputer(string? ianaZone)
    {
        // Without a time zone the location cannot be checked, so it is accepted.
        if (string.IsNullOrWhiteSpace(ianaZone)) return true;
        try
        {
            TimeZoneInfo? local = null;
            // Looking up an IANA name can throw on systems that know only Windows zone IDs. The
            // catch then converts the name to a Windows ID and tries again.
            try { local = TimeZoneInfo.FindSystemTimeZoneById(ianaZone); }
            catch
            {
                if (TimeZoneInfo.TryConvertIanaIdToWindowsId(ianaZone, out var win) && win != null)
                    local = TimeZoneInfo.FindSystemTimeZoneById(win);
            }
            // If the name cannot be resolved in either form, `local` stays null, and this line
            // accepts the location.
            if (local == null) return true;         // 系统认不出这个时区 → 拿不准，放行
            var now = DateTime.UtcNow;
            // Offsets are compared at the current instant, so daylight saving time counts. For
            // example, +8 against +9 differs by 1 and passes, while +8 against +0 differs by 8 and
            // fails.
            return Math.Abs((local.GetUtcOffset(now) - TimeZoneInfo.Local.GetUtcOffset(now)).TotalHours) <= 1;
        }
        catch { return true; }
    }

    private static string ShortCity(string name)
    {
        name = (name ?? "").Trim();
        // The trailing "市" is removed only when at least two characters remain, so a two-character
        // name ending in "市" is kept whole.
        if (name.EndsWith("市") && name.Length > 2) name = name[..^1];
        return name;
    }

    /// <summary>WMO weather code → 中文天气描述。</summary>
    public static string DescribeCode(int code) => code switch
    {
        0 => "晴",
        1 => "晴间多云",
        2 => "多云",
        3 => "阴",
        45 or 48 => "雾",
        51 or 53 or 55 => "毛毛雨",
        56 or 57 => "冻毛毛雨",
        61 => "小雨",
        63 => "中雨",
        65 => "大雨",
        66 or 67 => "冻雨",
        71 => "小雪",
        73 => "中雪",
        75 => "大雪",
        77 => "雪粒",
        80 or 81 => "阵雨",
        82 => "强阵雨",
        85 or 86 => "阵雪",
        95 => "雷阵雨",
        96 or 99 => "雷阵雨伴冰雹",
        _ => "—",
    };

    /// <summary>WMO weather code → 天气图标种类（模型舞台小叶子用）。</summary>
    public static string IconKind(int code) => code switch
    {
        0 => "sun",
        1 or 2 => "partly",
        3 => "cloud",
        45 or 48 => "fog",
        >= 51 and <= 67 => "rain",
        >= 71 and <= 77 => "snow",
        >= 80 and <= 82 => "rain",
        >= 85 and <= 86 => "snow",
        >= 95 => "thunder",
        _ => "cloud",
    };

    /// <summary>空气质量指数 → 中文等级。</summary>
    public static string DescribeAqi(int aqi) => aqi <= 50 ? "优" : aqi <= 100 ? "良" : aqi <= 150 ? "轻度" : aqi <= 200 ? "中度" : aqi <= 300 ? "重度" : "严重";
}
