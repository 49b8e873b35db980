// Stands in for the outside services GeniusWeatherService calls (Open-Meteo's forecast, air-quality and geocoding APIs, and the
// IP-location APIs ip-api.com / ipapi.co), which can't be reached here: an HTTP server over System.Net.HttpListener on 127.0.0.1
// that answers those calls in the services' JSON shape (the fields the service reads) from the files of one folder:
//   <folder>/<place>.json  one place, found by geocoding under its file name: latitude, longitude, utc_offset_seconds,
//                          current {temperature_2m, weather_code, is_day}, hourly {time, precipitation_probability, weather_code},
//                          daily {time, temperature_2m_max, temperature_2m_min, weather_code} and us_aqi (air quality);
//                          a forecast is answered from the place nearest to the coordinates asked for.
//   <folder>/ip.json       where the IP lookup puts this machine: city, lat, lon, timezone.
// GeniusWeatherService calls it when ZENITH_WEATHER_URL is set (e.g. http://127.0.0.1:8765): the real host is then the first
// path segment (/api.open-meteo.com/v1/forecast?…). The program starts it itself when ZENITH_WEATHER_URL is a loopback address
// and ZENITH_WEATHER_DATA names the folder; tests call Start(folder, port) and Stop().
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace VelteRix.Prototype.Stubs;

public static class WeatherStandIn
{
    static HttpListener? _listener;
    static string _folder = "";

    [ModuleInitializer]
    internal static void Init()
    {
        var folder = Environment.GetEnvironmentVariable("ZENITH_WEATHER_DATA");
        if (!string.IsNullOrEmpty(folder)
            && Uri.TryCreate(Environment.GetEnvironmentVariable("ZENITH_WEATHER_URL"), UriKind.Absolute, out var url) && url.IsLoopback)
        {
            // A second start of the program (e.g. --action exit) finds the port held by the first one, which answers for both.
            try { Start(folder!, url.Port); } catch (System.ComponentModel.Win32Exception) { }
        }
    }

    public static void Start(string folder, int port)
    {
        _folder = folder;
        _listener = LoopbackJsonServer.Start(port, Answer);
    }

    public static void Stop()
    {
        _listener?.Close();
        _listener = null;
    }

    static void Answer(HttpListenerContext ctx)
    {
        var raw = ctx.Request.RawUrl;
        int qi = raw.IndexOf('?');
        var path = qi < 0 ? raw : raw.Substring(0, qi);
        var query = qi < 0 ? [] : raw.Substring(qi + 1).Split('&');
        string Q(string key) => query.Select(p => p.Split(['='], 2)).Where(p => p.Length == 2 && p[0] == key)
                                     .Select(p => Uri.UnescapeDataString(p[1].Replace('+', ' '))).FirstOrDefault() ?? "";
        double D(string key) => double.Parse(Q(key), System.Globalization.CultureInfo.InvariantCulture);

        var body = new MemoryStream();
        using (var w = new Utf8JsonWriter(body))
        {
            w.WriteStartObject();
            try
            {
                switch (path)
                {
                    case "/api.open-meteo.com/v1/forecast":
                        var place = Nearest(D("latitude"), D("longitude")).Data;
                        foreach (var name in new[] { "latitude", "longitude", "utc_offset_seconds", "current", "hourly", "daily" })
                            if (place.TryGetProperty(name, out var v)) { w.WritePropertyName(name); v.WriteTo(w); }
                        break;
                    case "/air-quality-api.open-meteo.com/v1/air-quality":
                        bool hasAqi = Nearest(D("latitude"), D("longitude")).Data.TryGetProperty("us_aqi", out var aqi);
                        w.WriteStartObject("current");
                        if (hasAqi) { w.WritePropertyName("us_aqi"); aqi.WriteTo(w); }
                        w.WriteEndObject();
                        break;
                    case "/geocoding-api.open-meteo.com/v1/search":
                        // No match: no "results" key at all, as Open-Meteo answers.
                        var found = Places().Where(p => string.Equals(p.Name, Q("name").Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                        if (found.Count == 0) break;
                        var (lat, lon) = (found[0].Data.GetProperty("latitude"), found[0].Data.GetProperty("longitude"));
                        w.WriteStartArray("results");
                        w.WriteStartObject();
                        w.WriteString("name", found[0].Name);
                        w.WritePropertyName("latitude"); lat.WriteTo(w);
                        w.WritePropertyName("longitude"); lon.WriteTo(w);
                        w.WriteEndObject();
                        w.WriteEndArray();
                        break;
                    case "/ip-api.com/json/":
                    case "/ipapi.co/json/":
                        bool ipApi = path.StartsWith("/ip-api.com");
                        var ipFile = Path.Combine(_folder, "ip.json");
                        if (!File.Exists(ipFile))
                        {
                            // Each service's own failure shape.
                            if (ipApi) w.WriteString("status", "fail");
                            else w.WriteBoolean("error", true);
                            break;
                        }
                        var ip = Read(ipFile);
                        var fields = new[] { ("city", "city"), ("lat", ipApi ? "lat" : "latitude"), ("lon", ipApi ? "lon" : "longitude"), ("timezone", "timezone") }
                                     .Select(f => (Value: ip.GetProperty(f.Item1), Name: f.Item2)).ToList();
                        if (ipApi) w.WriteString("status", "success");
                        foreach (var f in fields) { w.WritePropertyName(f.Name); f.Value.WriteTo(w); }
                        break;
                    default:
                        ctx.Response.StatusCode = 404;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Open-Meteo's error shape, e.g. a forecast asked for while the folder holds no place.
                ctx.Response.StatusCode = 400;
                w.WriteBoolean("error", true);
                w.WriteString("reason", ex.Message);
            }
            w.WriteEndObject();
        }
        LoopbackJsonServer.Reply(ctx, ctx.Response.StatusCode, body.ToArray());
    }

    static JsonElement Read(string file) => JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(file, Encoding.UTF8));

    static IEnumerable<(string Name, JsonElement Data)> Places() =>
        Directory.GetFiles(_folder, "*.json")
                 .Where(f => !string.Equals(Path.GetFileName(f), "ip.json", StringComparison.OrdinalIgnoreCase))
                 .Select(f => (Path.GetFileNameWithoutExtension(f), Read(f)));

    static (string Name, JsonElement Data) Nearest(double lat, double lon) =>
        Places().OrderBy(p => Math.Pow(p.Data.GetProperty("latitude").GetDouble() - lat, 2)
                            + Math.Pow(p.Data.GetProperty("longitude").GetDouble() - lon, 2)).First();
}
