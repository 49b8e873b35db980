/*
 * Checks the resident program's widgets, pet, focus clock and clock styles through its snapshot
 * channel, and calls the weather and system-stats services directly in the test process.
 * ResidentSnapshot starts a resident, writes a request file beside the boot log, polls for the
 * expected PNGs and always sends exit. WeatherFolder writes forecast JSON, which a resident run
 * receives through ZENITH_WEATHER_DATA and which Stubs.WeatherStandIn serves on a port from
 * FreePort. GeniusWeatherService is read through its static Updated event, Current and LastError,
 * so a refresh must be waited for before they are read.
 */
using System.Net;
using System.Net.Sockets;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Tests;

public class WidgetsTests
{
    // One place for the weather stand-in: raining now, dry in two hours, tomorrow 7° colder.
    static string WeatherFolder(bool withIp = true)
    {
        // A separate temp folder per call, named from the first 8 hex digits of a GUID, so tests
        // don't share forecast files.
        string dir = Path.Combine(Path.GetTempPath(), "vrx-wx-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        var now = DateTime.UtcNow;
        // Times are UTC with minutes zeroed, matching utc_offset_seconds 0; at 13:47 UTC, H(2)
        // gives "…T15:00".
        string H(int h) => now.AddHours(h).ToString("yyyy-MM-ddTHH:00");
        string D(int d) => now.AddDays(d).ToString("yyyy-MM-dd");
        // The file is named for the city: current 17.5° with code 61, a rain chance of 80% now and
        // 10% two hours on, daily highs of 19 then 12, and us_aqi 42.
        File.WriteAllText(Path.Combine(dir, "Hangzhou.json"),
            "{\"latitude\":30.25,\"longitude\":120.17,\"utc_offset_seconds\":0,\"current\":{\"temperature_2m\":17.5,\"weather_code\":61,\"is_day\":1}," +
            $"\"hourly\":{{\"time\":[\"{H(0)}\",\"{H(2)}\"],\"precipitation_probability\":[80,10],\"weather_code\":[61,1]}}," +
            $"\"daily\":{{\"time\":[\"{D(0)}\",\"{D(1)}\"],\"temperature_2m_max\":[19.0,12.0],\"temperature_2m_min\":[11.0,6.0],\"weather_code\":[61,3]}},\"us_aqi\":42}}");
        // Without ip.json the place has to come from the city setting.
        if (withIp) File.WriteAllText(Path.Combine(dir, "ip.json"), "{\"city\":\"Hangzhou\",\"lat\":30.25,\"lon\":120.17,\"timezone\":\"UTC\"}");
        return dir;
    }

    static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port; the listener is stopped so the number
        // can be handed on.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Starts the resident program, asks its snapshot channel for `request` and waits for `files` in its ZenithWorkspace folder.
    static string[] ResidentSnapshot(ProgramRun run, string request, params string[] files)
    {
        var resident = run.Start();
        run.WaitForPump();
        string dir = Path.GetDirectoryName(run.BootLog)!;
        File.WriteAllText(Path.Combine(dir, "snapshot.request"), request + "\n");
        // Up to 80 checks 250 ms apart, about 20 s, stopping once every file exists.
        for (int i = 0; i < 80 && !files.All(f => File.Exists(Path.Combine(dir, f))); i++) Thread.Sleep(250);
        // Only files that exist are returned, in the requested order, so callers compare against
        // the full list; exit is sent even when some are missing.
        string[] found = files.Where(f => File.Exists(Path.Combine(dir, f))).ToArray();
        run.Run(30000, "--action", "exit");
        run.Wait(resident, 30000);
        return found;
    }

    [Fact]
    public void DesktopWidgetsOpenAtBootDrawTheirFramesAndTheWeatherPlaceIsLocated()
    {
        using var run = new ProgramRun();
        string wx = WeatherFolder();
        run.Environment["ZENITH_WEATHER_URL"] = "http://127.0.0.1:" + FreePort();
        run.Environment["ZENITH_WEATHER_DATA"] = wx;
        var kinds = new[] { "ClockWeather", "Todo", "Anniversary", "SystemInfo" };
        var found = ResidentSnapshot(run, "sysinfo", kinds.Select(k => $"snapshot_widget_{k}.png").ToArray());
        Assert.Equal(kinds.Select(k => $"snapshot_widget_{k}.png"), found);
        // found[0] is the ClockWeather frame, which must be 340×172.
        using (var clock = new Bitmap(Path.Combine(Path.GetDirectoryName(run.BootLog)!, found[0])))
            Assert.Equal(new Size(340, 172), clock.Size);
        // The saved state must record Hangzhou as the resolved weather city, in exactly this
        // formatting with a space after the colon.
        Assert.Contains("\"WeatherResolvedCity\": \"Hangzhou\"", File.ReadAllText(Path.Combine(run.DataDir, "zenith_state.json")));
        Assert.DoesNotContain("Fatal crash", run.ReadBootLog());
        Directory.Delete(wx, true);
    }

    [Fact]
    public void PetPlaysItsActionsWithABubble()
    {
        using var run = new ProgramRun();
        var found = ResidentSnapshot(run, "petdemo", "snapshot_petdemo_sweep.png", "snapshot_petdemo_box.png");
        Assert.Equal(2, found.Length);
        Assert.DoesNotContain("Fatal crash", run.ReadBootLog());
    }

    [Fact]
    public void TheTodayWidgetsRowTitleEndsShortOfTheRowsRightEdge()
    {
        using var run = new ProgramRun();
        // One todo whose title is wider than its row; the widget draws its rows at x 21, 298 wide.
        File.WriteAllText(Path.Combine(run.DataDir, "zenith_state.json"),
            "{\"Tiles\":[{\"Id\":\"t1\",\"Title\":\"待办\",\"Type\":1,\"HasDesktopAssistantHome\":true," +
            "\"Items\":[{\"Id\":\"i1\",\"Title\":\"给房东打电话说热水器又坏了需要周末之前上门修理\"}]}]}");
        var found = ResidentSnapshot(run, "sysinfo", "snapshot_widget_Todo.png");
        // The title stops 8 px short of the row's right edge (x 319): right of it, beside the first row, only the
        // widget's background shows.
        using var frame = new Bitmap(Path.Combine(Path.GetDirectoryName(run.BootLog)!, found.Single()));
        var colors = new HashSet<int>();
        // Rows span x 21 to 319, so the title must end by 311. The 24×40 block from x 312 to 335
        // and y 64 to 103 starts just past that point and runs beyond the row, so a single colour
        // across its 960 pixels means no title pixel reached it.
        for (int x = 312; x < 336; x++)
            for (int y = 64; y < 104; y++)
                colors.Add(frame.GetPixel(x, y).ToArgb());
        Assert.Single(colors);
    }

    [Fact]
    public void TheTodayWidgetsQuickAddKeepsABareTimeAsTheTitle()
    {
        using var run = new ProgramRun();
        var resident = run.Start();
        run.WaitForPump();
        string dir = Path.GetDirectoryName(run.BootLog)!, notes = Path.Combine(run.DataDir, "notes.log");
        // An empty notes_debug.on beside the boot log; the commit is then looked for as a "newrow
        // commit" line in notes.log under DataDir.
        File.WriteAllText(Path.Combine(dir, "notes_debug.on"), "");
        // The debug row commits only text that holds [测试]; the widget takes the first line, so the mark is on a second.
        File.WriteAllText(Path.Combine(dir, "snapshot.request"), "newrowtest=open;text:8:30\r[测试];key:enter\n");
        string log() => File.Exists(notes) ? File.ReadAllText(notes) : "";
        // Waits up to 80 × 250 ms, then sends exit whether or not the line appeared.
        for (int i = 0; i < 80 && !log().Contains("newrow commit"); i++) Thread.Sleep(250);
        run.Run(30000, "--action", "exit");
        run.Wait(resident, 30000);
        // Between 8:30 and 20:30 a bare "8:30" is read as 20:30 (TodoQuickTime: the morning is gone, the evening not yet).
        var now = DateTime.Now.TimeOfDay;
        // A time of 14:00 expects 20, while 22:00 or 07:00 expects 08; exactly 8:30 or 20:30 also
        // expects 08, since both bounds are exclusive.
        string hour = now > new TimeSpan(8, 30, 0) && now < new TimeSpan(20, 30, 0) ? "20" : "08";
        Assert.Matches(@"newrow commit title=8:30 when=\d{4}-\d\d-\d\d " + hour + ":30", log());
    }

    [Fact]
    public void FocusClockOpensCountsAndCloses()
    {
        using var run = new ProgramRun();
        var found = ResidentSnapshot(run, "focusclock", "snapshot_focusclock.png");
        Assert.Single(found);
        Assert.DoesNotContain("Fatal crash", run.ReadBootLog());
    }

    [Fact]
    public void ClockStylesShotsTakeEachStyleInTurnWithTheDesktopClockOff()
    {
        using var run = new ProgramRun();
        // Five shot names, snapshot_clock_0 to snapshot_clock_4, must all appear in order.
        var files = Enumerable.Range(0, 5).Select(i => $"snapshot_clock_{i}.png").ToArray();
        Assert.Equal(files, ResidentSnapshot(run, "clockstyles", files));
        // The fifth shot is the cinema style, whose digits are gold.
        using var cinema = new Bitmap(Path.Combine(Path.GetDirectoryName(run.BootLog)!, files[4]));
        bool gold = false;
        // The scan stops at the first pixel exactly equal to opaque RGB 250,204,21.
        for (int x = 0; x < cinema.Width && !gold; x++)
            for (int y = 0; y < cinema.Height && !gold; y++)
                gold = cinema.GetPixel(x, y).ToArgb() == Color.FromArgb(250, 204, 21).ToArgb();
        Assert.True(gold);
    }

    [Fact]
    public void WeatherForACityComesFromTheForecastAndAnUnknownCityShowsTheFailureText()
    {
        string wx = WeatherFolder(withIp: false);
        int port = FreePort();
        Stubs.WeatherStandIn.Start(wx, port);
        // Set in this process, since GeniusWeatherService runs inside the test; the finally clears
        // it, stops Stubs.WeatherStandIn and removes the folder.
        Environment.SetEnvironmentVariable("ZENITH_WEATHER_URL", "http://127.0.0.1:" + port);
        try
        {
            GeniusWeatherSnapshot? Refresh(string city, out string error)
            {
                // Subscribing before RefreshInBackground means a quick update is not missed; the
                // 20 s wait fails the test if none comes, and the handler is removed so the next
                // call starts clean.
                using var done = new ManualResetEventSlim();
                Action onUpdated = () => done.Set();
                GeniusWeatherService.Updated += onUpdated;
                var settings = new GeniusWidgetSettings { WeatherCity = city };
                GeniusWeatherService.RefreshInBackground(settings);
                Assert.True(done.Wait(20000));
                GeniusWeatherService.Updated -= onUpdated;
                error = GeniusWeatherService.LastError;
                return GeniusWeatherService.Current;
            }
            var snap = Refresh("Hangzhou", out _);
            Assert.Equal("Hangzhou", snap!.City);
            Assert.Equal(17.5, snap.TemperatureC);
            // Code 61 reads as 小雨 and us_aqi 42 as 空气优 42; both daily entries are kept.
            Assert.Equal("小雨", snap.ConditionText);
            Assert.Equal("空气优 42", snap.AqiText);
            Assert.Equal(2, snap.Daily.Count);

            // No Atlantis.json exists and no ip.json was written, so the refresh ends with the
            // location error.
            Refresh("Atlantis", out string error);
            Assert.Equal("无法获取位置", error);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZENITH_WEATHER_URL", null);
            Stubs.WeatherStandIn.Stop();
            Directory.Delete(wx, true);
        }
    }

    [Fact]
    public void WeatherCodesMapToTextAndIcons()
    {
        Assert.Equal(("晴", "sun"), (GeniusWeatherService.DescribeCode(0), GeniusWeatherService.IconKind(0)));
        Assert.Equal(("多云", "partly"), (GeniusWeatherService.DescribeCode(2), GeniusWeatherService.IconKind(2)));
        Assert.Equal(("雾", "fog"), (GeniusWeatherService.DescribeCode(48), GeniusWeatherService.IconKind(48)));
        Assert.Equal(("冻雨", "rain"), (GeniusWeatherService.DescribeCode(67), GeniusWeatherService.IconKind(67)));
        Assert.Equal(("阵雪", "snow"), (GeniusWeatherService.DescribeCode(86), GeniusWeatherService.IconKind(86)));
        Assert.Equal(("雷阵雨伴冰雹", "thunder"), (GeniusWeatherService.DescribeCode(99), GeniusWeatherService.IconKind(99)));
        // An unlisted code such as 42 falls back to "—" and the cloud icon; 50 and 51 show that
        // the change from 优 to 良 falls between them.
        Assert.Equal(("—", "cloud"), (GeniusWeatherService.DescribeCode(42), GeniusWeatherService.IconKind(42)));
        Assert.Equal(new[] { "优", "良", "轻度", "严重" }, new[] { 50, 51, 150, 301 }.Select(GeniusWeatherService.DescribeAqi));
    }

    [Fact]
    public void SnapshotHintsUseOnlyHoursNotYetExpired()
    {
        var now = new DateTime(2026, 5, 1, 12, 0, 0);
        // Raining: the first dry hour ahead is when it stops; an hour more than 30 minutes old counts no more.
        var raining = new GeniusWeatherSnapshot
        {
            WeatherCode = 61,
            Hourly = { (now.AddMinutes(-45), 0, 1), (now.AddHours(1), 90, 63), (now.AddHours(3), 10, 2) },
        };
        // At 12:00 the entry from 45 minutes ago is dropped, the hour at 13:00 is rain (90%), and
        // 15:00 at 10% is the first dry hour, hence 15:00.
        Assert.Equal(("雨大约 15:00 停", "rain"), raining.GetHint(now));
        // Dry now: rain in the hour 20 minutes ago is still "within the hour"; the same hour 40 minutes ago has expired.
        var soon = new GeniusWeatherSnapshot { WeatherCode = 1, Hourly = { (now.AddMinutes(-20), 70, 61) } };
        Assert.Equal(("1 小时内可能有雨（70%），记得带伞", "rain"), soon.GetHint(now));
        var expired = new GeniusWeatherSnapshot
        {
            WeatherCode = 1,
            Hourly = { (now.AddMinutes(-40), 70, 61) },
            Daily = { (now.Date, 20, 12, 1), (now.Date.AddDays(1), 14, 8, 3) },
        };
        // The rain from 40 minutes ago no longer counts, so the hint falls back to the daily
        // highs: 20 today and 14 tomorrow, a drop of 6°.
        Assert.Equal(("明天降温 6°，最高 14°，注意添衣", "cold"), expired.GetHint(now));
    }

    [Fact]
    public void SystemStatsSampleRealFiguresAndFormatThem()
    {
        // Two samples 200 ms apart; afterwards the history must hold at least two CPU values and
        // every figure must stay in range.
        SystemStatsService.Sample();
        Thread.Sleep(200);
        SystemStatsService.Sample();
        Assert.True(SystemStatsService.MemTotal > 0 && SystemStatsService.MemUsed <= SystemStatsService.MemTotal);
        Assert.InRange(SystemStatsService.MemPercent, 1f, 100f);
        Assert.InRange(SystemStatsService.Cpu, 0f, 100f);
        Assert.True(SystemStatsService.CpuHistory.Count >= 2);
        // 1023 B/s shows as 0 KB/s and 1536 B/s as 1 KB/s, so KB/s drops its fraction; 1572864 is
        // 1.5 × 1048576 and keeps one decimal as MB/s.
        Assert.Equal(new[] { "0 KB/s", "1 KB/s", "1.5 MB/s" }, new[] { 1023.0, 1536, 1572864 }.Select(SystemStatsService.FormatNetSpeed));
        // Sizes are given in units of 1073741824 bytes: 99.5 keeps its decimal, while 248.2 shows
        // as 248.
        Assert.Equal(new[] { "99.5 GB", "248 GB" }, new[] { 99.5, 248.2 }.Select(g => SystemStatsService.FormatBytesGb((long)(g * 1073741824))));
        // Uptime shows days and hours once a day has passed, dropping the 20 minutes, and whole
        // minutes when under an hour: 7.5 minutes gives 7.
        Assert.Equal("已开机 1 天 3 小时", SystemStatsService.FormatUptime(new TimeSpan(1, 3, 20, 0)));
        Assert.Equal("已开机 7 分钟", SystemStatsService.FormatUptime(TimeSpan.FromMinutes(7.5)));
    }
}
