/*
 * Exercises the program's agent watcher, mail-code finder, to-do sync and AI-quota refresh in two
 * ways. Some tests start the program as a separate resident process (ProgramRun) against local
 * servers from VelteRix.Prototype.Stubs, poll its log files, and then ask it to exit. Others call
 * its internal types in this process through reflection, looked up by name in the assembly that
 * also holds MailStandIn, so a renamed or moved class fails at run time with TypeLoadException
 * rather than at build time. In-process tests redirect the configuration folder and environment
 * variables, which are process-wide, and undo what they set in finally blocks.
 */
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using VelteRix.Prototype.Stubs;

namespace VelteRix.Prototype.Tests;

public class AgentsMailFeishuTests
{
    static readonly Assembly App = typeof(MailStandIn).Assembly;
    /// <summary>
    /// Any covers static and instance, public and non-public members, because the program's classes
    /// and most of their members are not public.
    /// </summary>
    const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    // The program's classes are internal: reach them by name, as the program joins them.
    static Type T(string name) => App.GetType("VelteRix.Prototype." + name, true)!;
    /// <summary>
    /// Call passes null as the target, so it works only on static methods. GetMethod with just a
    /// name and flags throws AmbiguousMatchException for an overloaded method, and Invoke wraps
    /// whatever the method throws in TargetInvocationException.
    /// </summary>
    static object? Call(string type, string method, params object?[] args) => T(type).GetMethod(method, Any)!.Invoke(null, args);
    /// <summary>
    /// Get looks the property up on the object's runtime type, so it also reaches members of
    /// internal result types the test cannot name.
    /// </summary>
    static object? Get(object o, string name) => o.GetType().GetProperty(name, Any)!.GetValue(o);
    /// <summary>
    /// This sets a static property of ConfigurationService; the tests pass null afterwards to undo
    /// it, because the override would otherwise reach every later test in the process.
    /// </summary>
    static void SetConfigDir(string? dir) => T("Storage.ConfigurationService").GetProperty("TestDirOverride", Any)!.SetValue(null, dir);

    /// <summary>
    /// WaitFor reads every 200 ms for at most ms / 200 rounds, stopping early once the text
    /// contains what. The default 30000 gives 150 rounds and 5000 gives 25. It returns a final read
    /// whether or not the text turned up, so the caller's Assert.Contains shows what the log
    /// actually held.
    /// </summary>
    static string WaitFor(Func<string> read, string what, int ms = 30000)
    {
        for (int i = 0; i < ms / 200 && !read().Contains(what); i++) Thread.Sleep(200);
        return read();
    }

    static string ReadShared(string path)
    {
        // The share flags let this open a log that the running program still holds open for
        // writing. A file that does not exist yet throws FileNotFoundException, an IOException,
        // and reads as "", so WaitFor just keeps polling.
        try { using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); return new StreamReader(s).ReadToEnd(); }
        catch (IOException) { return ""; }
    }

    // Secrets are DPAPI-wrapped for the current user: the program run gets this process's user key, as the same user on the same PC.
    static void WriteSecret(ProgramRun run, string target, string user, string secret)
    {
        // Pointing the configuration folder at the run's data folder makes CredentialStore,
        // running in this process, store the secret where the separate run will look. The finally
        // block clears the override even when the Assert fails.
        SetConfigDir(run.DataDir);
        try { Assert.True((bool)Call("Services.Mail.CredentialStore", "Write", target, user, secret)!); }
        finally { SetConfigDir(null); }
        // Mono keeps the user's key pairs under .mono/keypairs in ApplicationData. Copying them
        // into the run's home lets the program, running with that home, unwrap what this process
        // wrapped. Without such a folder there is nothing to copy.
        string keys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "keypairs");
        if (!Directory.Exists(keys)) return;
        string to = Path.Combine(run.Home, ".config", ".mono", "keypairs");
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(keys)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
    }

    static int FreePort()
    {
        // Port 0 makes the OS choose a free loopback port. The listener is stopped again at once,
        // so the server started next can bind that port.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static void Exit(ProgramRun run, System.Diagnostics.Process resident)
    {
        // Exit sends a second invocation with --action exit to the resident program, then waits up
        // to 30 s for that process to end.
        run.Run(30000, "--action", "exit");
        run.Wait(resident, 30000);
    }

    [Fact]
    public void HookServerStartsAtBootAndHookPostsMoveTheAgentThroughWorkingNeedsYouAndDone()
    {
        using var run = new ProgramRun();
        var resident = run.Start();
        string log() => ReadShared(Path.Combine(run.DataDir, "agent_watch.log"));
        // The port is taken from the log line the program writes once its hook server listens, not
        // assumed in advance.
        var m = System.Text.RegularExpressions.Regex.Match(WaitFor(log, "hook server listening"), @"listening on 127\.0\.0\.1:(\d+)");
        Assert.True(m.Success, log());
        int port = int.Parse(m.Groups[1].Value);
        Assert.InRange(port, 53691, 53695);
        using var http = new HttpClient();
        // Post sends an event to the local hook endpoint and returns the HTTP status as an int.
        // The optional origin sets the Origin header a browser would send.
        int Post(string evt, string json, string? origin = null)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/agent/claude-code/{evt}") { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            if (origin != null) req.Headers.TryAddWithoutValidation("Origin", origin);
            return (int)http.SendAsync(req).Result.StatusCode;
        }
        // Prompt, tool use and then a permission notification for session t1 must move it to
        // NeedsYou; each accepted post answers 204.
        Assert.Equal(204, Post("UserPromptSubmit", "{\"session_id\":\"t1\",\"cwd\":\"/tmp/p\"}"));
        Assert.Equal(204, Post("PreToolUse", "{\"session_id\":\"t1\",\"cwd\":\"/tmp/p\",\"tool_name\":\"Bash\",\"tool_input\":{\"command\":\"ls\"}}"));
        Assert.Equal(204, Post("Notification", "{\"session_id\":\"t1\",\"cwd\":\"/tmp/p\",\"message\":\"Claude needs your permission to use Bash\",\"notification_type\":\"permission_prompt\"}"));
        Assert.Contains("t1 -> NeedsYou", WaitFor(log, "t1 -> NeedsYou", 5000));
        Assert.Equal(204, Post("Stop", "{\"session_id\":\"t1\",\"cwd\":\"/tmp/p\"}"));
        // A request carrying a foreign Origin is refused with 403 even though Stop is a known
        // event. An unknown event name gets 404.
        Assert.Equal(403, Post("Stop", "{}", "http://evil.example"));
        Assert.Equal(404, Post("NoSuchEvent", "{}"));
        Assert.Contains("t1 -> Done", WaitFor(log, "t1 -> Done", 5000));
        // The log also records that session t1 was first seen through UserPromptSubmit.
        Assert.Contains("new claude-code:t1 via UserPromptSubmit", log());
        Exit(run, resident);
    }

    [Fact]
    public void AgentWatchSelfTestPassesWithHookInstallAndTheAgentStateMachine()
        => Assert.Contains("ALL PASS", (string)Call("Services.Agents.AgentWatch", "SelfTest")!);

    [Fact]
    public void HookEventParsingKeepsTheToolDetailRedactsSecretsAndRejectsNonObjects()
    {
        // The Bash command carries a bearer header and a --token= value. The detail must drop both
        // values but keep the URL.
        var e = Call("Services.Agents.ClaudeCodeHooks", "ParseEvent", "PreToolUse",
            "{\"session_id\":\"s\",\"cwd\":\"/w\",\"tool_name\":\"Bash\",\"tool_input\":{\"command\":\"curl -H 'Authorization: Bearer abc.def' --token=xyz https://x\"}}")!;
        Assert.Equal("s", Get(e, "SessionId"));
        Assert.Equal("Bash", Get(e, "Tool"));
        string detail = (string)Get(e, "Detail")!;
        Assert.DoesNotContain("abc.def", detail);
        Assert.DoesNotContain("xyz", detail);
        Assert.Contains("https://x", detail);
        // A file_path tool input becomes the detail as it is.
        var f = Call("Services.Agents.ClaudeCodeHooks", "ParseEvent", "PreToolUse", "{\"tool_input\":{\"file_path\":\"/a/b.cs\"}}")!;
        Assert.Equal("/a/b.cs", Get(f, "Detail"));
        // ParseEvent gives null both for a JSON body that is not an object and for text that is
        // not JSON.
        Assert.Null(Call("Services.Agents.ClaudeCodeHooks", "ParseEvent", "Stop", "[1,2]"));
        Assert.Null(Call("Services.Agents.ClaudeCodeHooks", "ParseEvent", "Stop", "not json"));
    }

    [Fact]
    public void MailWatcherFindsTheCodeOfANewMessageOverImapAndPassesOverMailWithoutOne()
    {
        using var run = new ProgramRun();
        string mail = Path.Combine(run.Home, "mail");
        Directory.CreateDirectory(mail);
        // MailStandIn serves the mail folder on a port and accepts this one address with this
        // password.
        int port = MailStandIn.Start(mail, "me@example.com", "right-pass");
        try
        {
            // Both accounts use the same server, but the second account's stored password does not
            // match. The notes must therefore show one connection and one auth failure.
            File.WriteAllText(Path.Combine(run.DataDir, "mail_accounts.json"),
                $"[{{\"Address\":\"me@example.com\",\"Host\":\"127.0.0.1\",\"Port\":{port},\"Ssl\":false}}," +
                $"{{\"Address\":\"other@example.com\",\"Host\":\"127.0.0.1\",\"Port\":{port},\"Ssl\":false}}]");
            WriteSecret(run, "me@example.com", "me@example.com", "right-pass");
            WriteSecret(run, "other@example.com", "other@example.com", "wrong-pass");
            File.WriteAllText(Path.Combine(run.DataDir, "zenith_state.json"), "{\"NestEdge\":\"top\",\"Tiles\":[{\"Id\":\"t1\",\"Title\":\"盒子\"}]}");
            var resident = run.Start();
            string notes() => ReadShared(Path.Combine(run.DataDir, "notes.log"));
            Assert.Contains("mail connected", WaitFor(notes, "mail connected"));
            Assert.Contains("mail auth failed", WaitFor(notes, "mail auth failed", 10000));
            string date = DateTime.Now.ToString("r");
            // The first message has only an order number and no code. The second, written 1.5 s
            // later, holds a code with a 15-minute expiry, which must appear as valid=15m with one
            // code queued.
            File.WriteAllText(Path.Combine(mail, "1.eml"), $"From: Shop <news@shop.example>\r\nTo: me@example.com\r\nSubject: Spring sale\r\nDate: {date}\r\n\r\nOrder 20230415 ships soon.\r\n");
            Thread.Sleep(1500);
            File.WriteAllText(Path.Combine(mail, "2.eml"), $"From: GitHub <noreply@github.com>\r\nTo: me@example.com\r\nSubject: [GitHub] Please verify your device\r\nDate: {date}\r\n\r\nVerification code: 482913\r\nThis code expires in 15 minutes.\r\n");
            string log = WaitFor(notes, "island code from");
            Assert.Contains("mail code from GitHub", log);
            Assert.Contains("island code from GitHub valid=15m queue=1", log);
            // The notes name the sender of the code but must never contain the code itself.
            Assert.DoesNotContain("482913", log);
            Exit(run, resident);
        }
        finally { MailStandIn.Stop(); }
    }

    [Fact]
    public void CodeExtractionAcrossMailBodies()
    {
        Assert.DoesNotContain("FAIL ", (string)Call("Services.Mail.MailCodeExtractor", "SelfTest")!);
        // Code calls Extract with the subject, the sender name, the sender address, the body and
        // the unsubscribe flag. It returns the result's Code, or null when Extract finds nothing.
        string? Code(string subj, string body, bool unsub = false)
            => Call("Services.Mail.MailCodeExtractor", "Extract", subj, "Acme", "no-reply@acme.com", body, unsub) is { } c ? (string)Get(c, "Code")! : null;
        // An HTML body with a Chinese label, and an alphanumeric code in English text, must both
        // yield their codes.
        Assert.Equal("735204", Code("您的验证码", "<html><body><p>验证码：<b>735204</b>，10分钟内有效。</p></body></html>"));
        Assert.Equal("A7K9Q2", Code("Sign in", "Your verification code is A7K9Q2"));
        // A mail flagged as unsubscribable that has only a phone number and an order number, and a
        // plain short note, must both yield no code.
        Assert.Null(Code("Weekly news", "Call us at 4008123456 or order 20230415.", unsub: true));
        Assert.Null(Code("Hello", "Lunch at 12?"));
    }

    [Fact]
    public void FeishuSyncPullsTasksIntoLocalTodosAtBoot()
    {
        using var run = new ProgramRun();
        int port = FreePort();
        FeishuStandIn.Start(port);
        try
        {
            // FeishuStandIn is given token tok-1 for ou_me and one remote task. The app secret and
            // refresh token are then stored for the run, and the app file names the same OpenId.
            FeishuStandIn.AcceptToken("tok-1", "ou_me");
            FeishuStandIn.Add(new JsonObject { ["summary"] = "Remote task from Feishu" });
            WriteSecret(run, "zenith-feishu-secret", "feishu", "sec");
            WriteSecret(run, "zenith-feishu-refresh", "feishu", "ref-0");
            File.WriteAllText(Path.Combine(run.DataDir, "ext_feishu_app.json"), "{\"AppId\":\"cli_a1b2c3d4e5f6a7b8\",\"OpenId\":\"ou_me\"}");
            // The server URL goes only into the run's environment, not this process's, so nothing
            // needs undoing here.
            run.Environment["ZENITH_FEISHU_URL"] = "http://127.0.0.1:" + port;
            var resident = run.Start();
            string notes() => ReadShared(Path.Combine(run.DataDir, "notes.log"));
            Assert.Contains("ext todo hub started state=Connected", WaitFor(notes, "ext todo hub started"));
            Assert.Contains("imported=1", WaitFor(notes, "ext sync feishu"));
            Exit(run, resident);
            // Reading the state file after exit checks that the imported task was saved, not only
            // logged.
            Assert.Contains("Remote task from Feishu", File.ReadAllText(Path.Combine(run.DataDir, "zenith_state.json")));
        }
        finally { FeishuStandIn.Stop(); }
    }

    [Fact]
    public void FeishuProviderFollowsRemoteCompletionAndAnExpiredLoginNeedsReauth()
    {
        string dir = Path.Combine(Path.GetTempPath(), "vrx-feishu-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        int port = FreePort();
        FeishuStandIn.Start(port);
        // The provider runs in this process, so the URL variable and the configuration folder are
        // set process-wide here and reset in finally.
        Environment.SetEnvironmentVariable("ZENITH_FEISHU_URL", "http://127.0.0.1:" + port);
        SetConfigDir(dir);
        try
        {
            FeishuStandIn.AcceptToken("tok-2", "ou_me");
            string guid = FeishuStandIn.Add(new JsonObject { ["summary"] = "Ship it" });
            Call("Services.Mail.CredentialStore", "Write", "zenith-feishu-secret", "feishu", "sec");
            Call("Services.Mail.CredentialStore", "Write", "zenith-feishu-refresh", "feishu", "ref-0");
            File.WriteAllText(Path.Combine(dir, "ext_feishu_app.json"), "{\"AppId\":\"cli_a1b2c3d4e5f6a7b8\",\"OpenId\":\"ou_me\"}");
            // The true argument lets Activator use a non-public constructor. State is already
            // Connected from the stored secrets, before any pull.
            var p = Activator.CreateInstance(T("Services.ExternalTodo.FeishuProvider"), true)!;
            Assert.Equal("Connected", Get(p, "State")!.ToString());
            // Pull invokes PullAsync, waits for it, and rethrows the inner exception of the
            // AggregateException so the test sees the provider's own error. The result is read by
            // reflection because its list type is internal.
            object Pull()
            {
                var t = (Task)p.GetType().GetMethod("PullAsync")!.Invoke(p, new object[] { CancellationToken.None })!;
                try { t.Wait(); } catch (AggregateException ae) { throw ae.InnerException!; }
                return t.GetType().GetProperty("Result")!.GetValue(t)!;
            }
            var open = (System.Collections.IList)Pull();
            Assert.Equal("Ship it", Get(open[0]!, "Title"));
            Assert.False((bool)Get(open[0]!, "Completed")!);
            // Setting completed_at (milliseconds as a string) on the remote task must show up as
            // Completed on the next pull of that same Id.
            FeishuStandIn.Edit(guid, new JsonObject { ["completed_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString() });
            var after = (System.Collections.IList)Pull();
            Assert.True((bool)Get(after.Cast<object>().Single(t => (string)Get(t, "Id")! == guid), "Completed")!);
            // After AcceptToken(null), the next pull must fail. ex.ToString also covers a
            // TargetInvocationException wrapper and includes the inner type's name. The provider
            // must then report NeedReauth.
            FeishuStandIn.AcceptToken(null);
            var ex = Assert.ThrowsAny<Exception>(() => Pull());
            Assert.Contains("FeishuAuthException", ex.ToString());
            Assert.Equal("NeedReauth", Get(p, "State")!.ToString());
        }
        finally
        {
            SetConfigDir(null);
            Environment.SetEnvironmentVariable("ZENITH_FEISHU_URL", null);
            FeishuStandIn.Stop();
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    [Fact]
    public void SyncConflictRulesAndFeishuApiPassTheirSelfTests()
    {
        Assert.DoesNotContain("FAIL ", (string)Call("Services.ExternalTodo.FeishuApi", "SelfTest")!);
        Assert.DoesNotContain("FAIL ", (string)Call("Services.ExternalTodo.ExternalTodoSync", "SelfTest")!);
    }

    [Fact]
    public void ExtMapPersistsPerProviderAndABrokenFileReadsAsEmpty()
    {
        string dir = Path.Combine(Path.GetTempPath(), "vrx-extmap-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        SetConfigDir(dir);
        try
        {
            // The store for provider "feishu" must write ext_todo_feishu.json in the configuration
            // folder. A load must return FirstSyncDone and the entry under local-1 with its ExtId
            // and RemoteUpdatedMs.
            var store = Activator.CreateInstance(T("Services.ExternalTodo.FileExtMapStore"), "feishu")!;
            var map = Activator.CreateInstance(T("Services.ExternalTodo.ExtMap"))!;
            var entry = Activator.CreateInstance(T("Services.ExternalTodo.ExtMapEntry"))!;
            entry.GetType().GetProperty("ExtId")!.SetValue(entry, "g-1");
            entry.GetType().GetProperty("RemoteUpdatedMs")!.SetValue(entry, 42L);
            map.GetType().GetProperty("FirstSyncDone")!.SetValue(map, true);
            ((System.Collections.IDictionary)Get(map, "Items")!)["local-1"] = entry;
            store.GetType().GetMethod("Save")!.Invoke(store, new[] { map });
            Assert.True(File.Exists(Path.Combine(dir, "ext_todo_feishu.json")));
            var back = store.GetType().GetMethod("Load")!.Invoke(store, null)!;
            Assert.True((bool)Get(back, "FirstSyncDone")!);
            var got = ((System.Collections.IDictionary)Get(back, "Items")!)["local-1"]!;
            Assert.Equal("g-1", Get(got, "ExtId"));
            Assert.Equal(42L, Get(got, "RemoteUpdatedMs"));
            // A store for another provider reads an empty map, so the files are kept per provider.
            var other = Activator.CreateInstance(T("Services.ExternalTodo.FileExtMapStore"), "other")!;
            Assert.Empty((System.Collections.IDictionary)Get(other.GetType().GetMethod("Load")!.Invoke(other, null)!, "Items")!);
            // A malformed file loads as a fresh map with FirstSyncDone false instead of throwing.
            File.WriteAllText(Path.Combine(dir, "ext_todo_feishu.json"), "{ broken");
            Assert.False((bool)Get(store.GetType().GetMethod("Load")!.Invoke(store, null)!, "FirstSyncDone")!);
        }
        finally { SetConfigDir(null); try { Directory.Delete(dir, true); } catch { } }
    }

    [Fact]
    public void AiQuotaRefreshReadsClaudeAndDeepSeekUsageAndMarksAMissingClaudeLogin()
    {
        string dir = Path.Combine(Path.GetTempPath(), "vrx-ai-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        string claude = Path.Combine(dir, "claude");
        Directory.CreateDirectory(claude);
        int port = FreePort();
        AiUsageStandIn.Start(port);
        // Usage requests go to the local server, the Claude config folder starts empty, and
        // CODEX_HOME points at a folder that does not exist.
        Environment.SetEnvironmentVariable("ZENITH_AI_USAGE_URL", "http://127.0.0.1:" + port);
        Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", claude);
        Environment.SetEnvironmentVariable("CODEX_HOME", Path.Combine(dir, "codex"));
        SetConfigDir(dir);
        try
        {
            var svc = T("Services.AiQuotaService");
            var items = svc.GetProperty("Items")!;
            var needsLogin = svc.GetProperty("ClaudeNeedsLogin")!;
            var changed = svc.GetEvent("Changed")!;
            // Refresh subscribes to the static Changed event before calling RefreshNow and waits
            // up to 20 s for it to fire. It unsubscribes in finally, before done is disposed, so a
            // later Changed cannot call Set on a disposed event. It returns a snapshot of Items.
            IList<object> Refresh()
            {
                using var done = new ManualResetEventSlim();
                Action h = () => done.Set();
                changed.AddEventHandler(null, h);
                try { svc.GetMethod("RefreshNow")!.Invoke(null, null); Assert.True(done.Wait(20000)); }
                finally { changed.RemoveEventHandler(null, h); }
                return ((System.Collections.IEnumerable)items.GetValue(null)!).Cast<object>().ToList();
            }

            // With no credentials file and no stored key, ClaudeNeedsLogin is set, the claude item
            // is present but not Ok, and no deepseek item is listed at all.
            var none = Refresh();
            Assert.True((bool)needsLogin.GetValue(null)!);
            Assert.False((bool)Get(none.Single(q => (string)Get(q, "Id")! == "claude"), "Ok")!);
            Assert.DoesNotContain(none, q => (string)Get(q, "Id")! == "deepseek");

            // Session usage 30 and week usage 55 must read back as 70 and 45 left, that is 100 −
            // 30 and 100 − 55. The credentials file carries the same access token the server
            // accepts, and the key is stored under the target the service reads.
            AiUsageStandIn.SetClaude("claude-tok", 30, DateTimeOffset.UtcNow.AddHours(2), 55, DateTimeOffset.UtcNow.AddDays(3));
            AiUsageStandIn.SetDeepSeek("ds-key", "CNY", "12.50");
            File.WriteAllText(Path.Combine(claude, ".credentials.json"), "{\"claudeAiOauth\":{\"accessToken\":\"claude-tok\"}}");
            Call("Services.Mail.CredentialStore", "Write", "PrireNor.AiQuota.DeepSeek", "deepseek", "ds-key");
            var got = Refresh();
            Assert.False((bool)needsLogin.GetValue(null)!);
            var c = got.Single(q => (string)Get(q, "Id")! == "claude");
            Assert.True((bool)Get(c, "Ok")!);
            Assert.Equal(70d, (double)Get(c, "SessionLeft")!, 3);
            Assert.Equal(45d, (double)Get(c, "WeekLeft")!, 3);
            var d = got.Single(q => (string)Get(q, "Id")! == "deepseek");
            Assert.True((bool)Get(d, "Ok")!);
            // The balance "12.50" is checked only for containing "12.5", so either formatting
            // passes.
            Assert.Contains("12.5", (string)Get(d, "Balance")!);
        }
        finally
        {
            SetConfigDir(null);
            foreach (var v in new[] { "ZENITH_AI_USAGE_URL", "CLAUDE_CONFIG_DIR", "CODEX_HOME" }) Environment.SetEnvironmentVariable(v, null);
            AiUsageStandIn.Stop();
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
