using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VelteRix.Prototype.Services.Agents;

/// <summary>
/// Claude Code 的钩子：往它的设置文件（~/.claude/settings.json）的 "hooks" 里加几条事件通知，
/// 每条是一个 curl 命令，把钩子收到的 JSON 原样 POST 到本机 AgentHookServer。
/// 只认、只动自己加的那几条（命令里带 127.0.0.1:端口/agent/claude-code/），用户自己的钩子和其它设置原样保留。
/// 这里也负责把钩子的 JSON 解析成 HookEvent，并把命令里像密钥的值打码——不存、不显示原文。
/// </summary>
internal static class ClaudeCodeHooks
{
    /// <summary>AgentCore 处理的事件；服务器只收这几种（外加一个被忽略的 SubagentStop）。</summary>
    public static readonly string[] Events = ["UserPromptSubmit", "PreToolUse", "PostToolUse", "PermissionRequest", "Notification", "Stop", "SessionEnd"];

    /// <summary>要写 matcher 的工具类事件："*" = 所有工具。</summary>
    private static readonly string[] ToolEvents = ["PreToolUse", "PostToolUse", "PermissionRequest"];

    private const int MaxAsk = 160;

    private static readonly Regex OurUrl = new(@"http://127\.0\.0\.1:(?<port>\d+)/agent/claude-code/(?<evt>\w+)", RegexOptions.Compiled);

    /// <summary>等号/冒号后面的值，键名像密钥（token、password、secret、api key…）就打码，例如 --token=abc → --token=***。</summary>
    private static readonly Regex SecretKv = new(@"(?<k>[\w.-]*(?:token|secret|passw(?:or)?d|pwd|api[_-]?key|auth)[\w.-]*\s*[=:]\s*)(?<v>""[^""]*""|'[^']*'|[^\s""']+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex Bearer = new(@"(?<k>\bbearer\s+)[\w.~+/=-]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex SkKey = new(@"\bsk-[\w-]{12,}", RegexOptions.Compiled);
    private static readonly Regex Ws = new(@"\s+", RegexOptions.Compiled);

    private static string SettingsPath
    {
        get
        {
            // CLAUDE_CONFIG_DIR 改过配置目录时，Claude Code 读的就是那里的 settings.json
            var dir = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
            if (string.IsNullOrWhiteSpace(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");
            return Path.Combine(dir, "settings.json");
        }
    }

    // ---------------- 事件解析 ----------------

    /// <summary>钩子 POST 来的 JSON → HookEvent；不是 JSON 对象就返回 null。命令和消息里的密钥值先打码。</summary>
    public static HookEvent? ParseEvent(string evt, string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) return null;
            var detail = r.TryGetProperty("tool_input", out var ti) && ti.ValueKind == JsonValueKind.Object ? DetailOf(ti) : "";
            return new HookEvent(evt, Str(r, "session_id"), Str(r, "cwd"), Str(r, "tool_name"),
                Redact(detail), Redact(Str(r, "message")), Str(r, "notification_type"));
        }
        catch (JsonException) { return null; }
    }

    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>工具参数里最能说明"要干什么"的一项：命令、文件、网址或搜索词。</summary>
    private static string DetailOf(JsonElement input)
    {
        foreach (var k in new[] { "command", "file_path", "notebook_path", "url", "pattern", "query" })
        {
            var s = Str(input, k);
            if (s.Length > 0) return s;
        }
        return "";
    }

    internal static string Redact(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        s = Bearer.Replace(s, m => m.Groups["k"].Value + "***");
        s = SecretKv.Replace(s, m => m.Groups["k"].Value + "***");
        return SkKey.Replace(s, "sk-***");
    }

    private static string OneLine(string? s) => Ws.Replace(s ?? "", " ").Trim();

    /// <summary>"等你确认"时显示的一句：有工具就是「工具: 参数」（AgentWatch.TryParseAsk 再拆开），否则是通知文字。</summary>
    public static string? AskOf(HookEvent ev)
    {
        var tool = OneLine(ev.Tool);
        var detail = OneLine(ev.Detail);
        var s = tool.Length > 0 ? (detail.Length > 0 ? tool + ": " + detail : tool) : OneLine(ev.Message);
        if (s.Length == 0) return null;
        return s.Length <= MaxAsk ? s : s[..(MaxAsk - 1)] + "…";
    }

    /// <summary>cwd 的最后一段（项目文件夹名）；空则 null。两种斜杠都认，末尾的斜杠不算。</summary>
    public static string? LastSegment(string? path)
    {
        var p = (path ?? "").Trim().TrimEnd('\\', '/');
        if (p.Length == 0) return null;
        var i = p.LastIndexOfAny(['\\', '/']);
        return i >= 0 ? p[(i + 1)..] : p;
    }

    // ---------------- 接入 / 撤销 ----------------

    /// <summary>Windows 上 Claude Code 用 Git Bash 执行钩子命令；没有它，curl 命令不会被执行。</summary>
    public static bool HasGitBash()
    {
        var env = Environment.GetEnvironmentVariable("CLAUDE_CODE_GIT_BASH_PATH");
        if (!string.IsNullOrWhiteSpace(env)) return File.Exists(env);
        // 不是 Windows：命令交给系统自己的 bash
        if (Path.DirectorySeparatorChar == '/') return File.Exists("/bin/bash");
        foreach (var root in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
                 })
            if (root.Length > 0 && File.Exists(Path.Combine(root, "Git", "bin", "bash.exe"))) return true;
        // PATH 里有 git.exe（…\Git\cmd）就看它旁边的 …\Git\bin\bash.exe
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        {
            try
            {
                if (dir.Length == 0 || !File.Exists(Path.Combine(dir, "git.exe"))) continue;
                var up = Path.GetDirectoryName(dir.TrimEnd('\\'));
                if (up != null && File.Exists(Path.Combine(up, "bin", "bash.exe"))) return true;
            }
            catch (ArgumentException) { }
        }
        return false;
    }

    /// <summary>(装了几个事件, 指向的端口)；设置文件读不了按没装算。</summary>
    public static (int Count, int? Port) ReadStatus() => ReadStatus(SettingsPath);

    public static (bool ok, string Message) Install(int port) => Install(port, SettingsPath);

    public static (bool ok, string Message) Uninstall() => Uninstall(SettingsPath);

    private static (int Count, int? Port) ReadStatus(string path)
    {
        JsonObject root;
        try { root = Load(path); } catch { return (0, null); }
        if (root["hooks"] is not JsonObject hooks) return (0, null);
        int n = 0; int? port = null;
        foreach (var ev in Events)
        {
            var found = Commands(hooks[ev]).Select(c => OurUrl.Match(c)).FirstOrDefault(m => m.Success);
            if (found == null) continue;
            n++;
            port ??= int.Parse(found.Groups["port"].Value);
        }
        return (n, port);
    }

    private static (bool ok, string Message) Install(int port, string path)
    {
        JsonObject root;
        try { root = Load(path); }
        catch (Exception e) { return (false, "Claude Code 的设置文件读不懂（" + e.GetType().Name + "），没有改动：先修好 " + path); }
        if (root["hooks"] is { } h && h is not JsonObject) return (false, "Claude Code 设置里的 hooks 不是对象，没有改动");
        var hooks = root["hooks"] as JsonObject;
        if (hooks == null) root["hooks"] = hooks = new JsonObject();
        // 先拿掉自己以前加的（端口可能变了），再按现在的端口加一遍，不会重复
        Strip(hooks);
        foreach (var ev in Events)
        {
            var arr = hooks[ev] as JsonArray;
            if (arr == null) hooks[ev] = arr = new JsonArray();
            var group = new JsonObject();
            if (ToolEvents.Contains(ev)) group["matcher"] = "*";
            group["hooks"] = new JsonArray(new JsonObject
            {
                ["type"] = "command",
                ["command"] = CommandFor(port, ev),
                ["timeout"] = 5,
            });
            arr.Add(group);
        }
        try { Save(path, root); }
        catch (Exception e) { return (false, "写不进 Claude Code 的设置文件：" + e.Message); }
        AgentWatch.Log("hooks installed port=" + port);
        return (true, $"已接入：Claude Code 的 {Events.Length} 种事件会通知到本机 {port} 端口。已经打开的会话要重新打开才生效");
    }

    private static (bool ok, string Message) Uninstall(string path)
    {
        if (!File.Exists(path)) return (true, "本来就没有接入，没有改动");
        JsonObject root;
        try { root = Load(path); }
        catch (Exception e) { return (false, "Claude Code 的设置文件读不懂（" + e.GetType().Name + "），没有改动"); }
        if (root["hooks"] is not JsonObject hooks) return (true, "本来就没有接入，没有改动");
        var n = Strip(hooks);
        if (n == 0) return (true, "本来就没有接入，没有改动");
        if (hooks.Count == 0) root.Remove("hooks");
        try { Save(path, root); }
        catch (Exception e) { return (false, "写不进 Claude Code 的设置文件：" + e.Message); }
        AgentWatch.Log("hooks removed n=" + n);
        return (true, "已撤销接入：从 Claude Code 设置里拿掉了 " + n + " 条事件通知");
    }

    /// <summary>
    /// -s -o /dev/null：不往标准输出写任何东西（UserPromptSubmit 的输出会被当成上下文）；
    /// || true：本机没在听时也退出 0，不会挡住 Claude Code（退出码 2 会拦下工具调用）。
    /// </summary>
    private static string CommandFor(int port, string evt)
        => $"curl -s -m 3 -o /dev/null -X POST -H \"Content-Type: application/json\" --data-binary @- http://127.0.0.1:{port}/agent/claude-code/{evt} || true";

    private static IEnumerable<string> Commands(JsonNode? eventArr)
    {
        if (eventArr is not JsonArray groups) yield break;
        foreach (var g in groups)
            if (g is JsonObject go && go["hooks"] is JsonArray hs)
                foreach (var h in hs)
                    if (h is JsonObject ho && ho["command"] is JsonValue cv && cv.TryGetValue<string>(out var cmd))
                        yield return cmd;
    }

    /// <summary>从每个事件里拿掉自己的命令；空掉的分组、空掉的事件一起拿掉。返回拿掉了几条。</summary>
    private static int Strip(JsonObject hooks)
    {
        int n = 0;
        foreach (var ev in hooks.Select(kv => kv.Key).ToList())
        {
            if (hooks[ev] is not JsonArray groups) continue;
            foreach (var g in groups.ToList())
            {
                if (g is not JsonObject go || go["hooks"] is not JsonArray hs) continue;
                foreach (var h in hs.ToList())
                {
                    if (h is JsonObject ho && ho["command"] is JsonValue cv && cv.TryGetValue<string>(out var cmd) && OurUrl.IsMatch(cmd))
                    {
                        hs.Remove(h);
                        n++;
                    }
                }
                if (hs.Count == 0) groups.Remove(g);
            }
            if (groups.Count == 0) hooks.Remove(ev);
        }
        return n;
    }

    /// <summary>没有文件 = 空设置；有文件但读不懂就抛（调用方据此不去改它）。允许注释和尾逗号。</summary>
    private static JsonObject Load(string path)
    {
        if (!File.Exists(path)) return new JsonObject();
        var text = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
        var node = JsonNode.Parse(text, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        return node as JsonObject ?? throw new JsonException("settings root is not an object");
    }

    private static void Save(string path, JsonObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        File.Move(tmp, path, true);
    }

    // ---------------- 自检 ----------------

    /// <summary>解析、打码、Ask 文案、文件夹名，以及在临时目录里的接入 → 再接入 → 撤销全流程。</summary>
    public static void SelfTest(List<string> log, ref int bad)
    {
        int f = 0;
        void check(string name, bool ok, string extra = "")
        {
            log.Add((ok ? "PASS " : "FAIL ") + "hooks: " + name + (ok || extra.Length == 0 ? "" : "  <" + extra + ">"));
            if (!ok) f++;
        }

        var ev = ParseEvent("PermissionRequest",
            "{\"session_id\":\"s1\",\"cwd\":\"C:\\\\work\\\\ProjectZenith\",\"hook_event_name\":\"PermissionRequest\",\"tool_name\":\"Bash\",\"tool_input\":{\"command\":\"npm test -- --watch=false --token=abc123456\"}}");
        check("PermissionRequest 解析出会话、目录、工具", ev is { SessionId: "s1", Cwd: @"C:\work\ProjectZenith", Tool: "Bash" });
        check("命令里的 --token 值被打码", ev != null && !ev.Detail.Contains("abc123456") && ev.Detail.StartsWith("npm test -- --watch=false", StringComparison.Ordinal), ev?.Detail ?? "null");
        check("Ask = 工具: 命令", ev != null && AskOf(ev) is { } a && a.StartsWith("Bash: npm test", StringComparison.Ordinal) && AgentWatch.TryParseAsk(a, out var t, out _) && t == "Bash");
        var nt = ParseEvent("Notification", "{\"session_id\":\"s1\",\"message\":\"Claude needs your permission to use Bash\",\"notification_type\":\"permission_prompt\"}");
        check("Notification 带类型和文字", nt is { NotifType: "permission_prompt" } && AskOf(nt) == "Claude needs your permission to use Bash");
        check("Bearer 和 sk- 密钥打码", Redact("curl -H \"Authorization: Bearer eyJabc.def\" sk-abcdefghijklmnop") is var r1 && !r1.Contains("eyJabc") && !r1.Contains("abcdefghijklmnop"), Redact("curl -H \"Authorization: Bearer eyJabc.def\" sk-abcdefghijklmnop"));
        check("普通参数不打码", Redact("npm test -- --watch=false") == "npm test -- --watch=false");
        check("不是 JSON / 不是对象 → null", ParseEvent("Stop", "not json") == null && ParseEvent("Stop", "[1,2]") == null);
        check("没有工具也没有文字 → Ask 为 null", AskOf(new HookEvent("Notification", "s", "", "", "", "", "")) == null);
        check("Ask 超长截断", AskOf(new HookEvent("Notification", "s", "", "", "", new string('x', 500), ""))?.Length == MaxAsk);
        check("文件夹名：反斜杠、斜杠、末尾斜杠、空", LastSegment(@"E:\AI\ProjectZenith") == "ProjectZenith" && LastSegment("/home/u/repo/") == "repo" && LastSegment("") == null);
        check("事件表覆盖状态机用到的几种", Events.Contains("UserPromptSubmit") && Events.Contains("PermissionRequest") && Events.Contains("Stop") && Events.Contains("SessionEnd") && !Events.Contains("SubagentStop"));

        var dir = Path.Combine(Path.GetTempPath(), "zenith_hooks_selftest_" + Guid.NewGuid().ToString("N"));
        try
        {
            var p = Path.Combine(dir, "settings.json");
            Directory.CreateDirectory(dir);
            File.WriteAllText(p, "{\n  // 用户自己的设置\n  \"model\": \"opus\",\n  \"hooks\": { \"Stop\": [ { \"hooks\": [ { \"type\": \"command\", \"command\": \"echo mine\" } ] } ] },\n}");
            var i1 = Install(53691, p);
            var s1 = ReadStatus(p);
            check("接入：每种事件一条，端口对", i1.ok && s1.Count == Events.Length && s1.Port == 53691, i1.Message + " " + s1);
            var i2 = Install(53693, p);
            var s2 = ReadStatus(p);
            var stops = Commands(Load(p)["hooks"]!["Stop"]).ToList();
            check("换端口再接入：不重复，端口更新", i2.ok && s2.Count == Events.Length && s2.Port == 53693 && stops.Count == 2, string.Join(" | ", stops));
            check("用户自己的钩子和设置还在", stops.Contains("echo mine") && Load(p)["model"]?.GetValue<string>() == "opus");
            var u = Uninstall(p);
            var s3 = ReadStatus(p);
            var after = Load(p);
            check("撤销：自己的全拿掉，用户的留着", u.ok && s3.Count == 0 && Commands(after["hooks"]?["Stop"]).SequenceEqual(["echo mine"]) && after["hooks"]?["UserPromptSubmit"] == null);
            check("再撤销：没有改动", Uninstall(p) is { ok: true } u2 && u2.Message.Contains("没有改动"));
            File.WriteAllText(p, "{ broken");
            check("设置文件坏了：不接入、不改文件", !Install(53691, p).ok && File.ReadAllText(p) == "{ broken");
        }
        catch (Exception e) { check("接入流程", false, e.GetType().Name + " " + e.Message); }
        finally { try { Directory.Delete(dir, true); } catch { } }

        bad += f;
    }
}
