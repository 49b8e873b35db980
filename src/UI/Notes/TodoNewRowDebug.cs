namespace VelteRix.Prototype.UI.Notes;

/// <summary>
/// 小组件「新建行」的调试夹具（newrowtest=命令[;命令…]）：open 静默打开 · text:文字 · key:enter|esc|tab ·
/// close · state · parse:文字 · shot:名字。结果写进 dir\newrow_debug.log。只提交带 [测试] 的文字。
/// </summary>
internal static class TodoNewRowDebug
{
    public static void Run(string cmds, string dir)
    {
        var logPath = Path.Combine(dir, "newrow_debug.log");
        void Log(string s)
        {
            // File write errors are swallowed so one failed log write doesn't stop the script.
            try { File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + "\r\n"); } catch { }
            NoteStore.Log("newrow " + s);
        }
        foreach (var raw in cmds.Split(';'))
        {
            var cmd = raw.Trim();
            if (cmd.Length == 0) continue;
            try
            {
                var mgr = GeniusWidgetManager.Instance;
                var w = mgr?.TodoWidgetForDebug;
                int c = cmd.IndexOf(':');
                string k = c < 0 ? cmd : cmd[..c], a = c < 0 ? "" : cmd[(c + 1)..];
                if (k == "parse")
                {
                    bool ok = TodoQuickTime.Parse(a, DateTime.Now, out var title, out var when);
                    Log($"parse '{a}' ok={ok} title='{title}' when={when?.ToString("yyyy-MM-dd HH:mm") ?? "-"}");
                    continue;
                }
                if (mgr == null || w == null) { Log("refused " + cmd + ": no todo widget"); continue; }
                switch (k)
                {
                    case "open":
                        mgr.TodoBeginNewRow(w, quiet: true);
                        break;
                    case "text":
                        mgr.NewRowDebugSetText(a);
                        break;
                    case "key":
                        // 提交只放行测试项，免得往用户的待办里写东西
                        if (a == "enter" || a == "tab")
                        {
                            var t = GeniusWidgetManager.NewRowTextNow.Trim();
                            // Empty text is still let through; only non-empty text without the
                            // "[测试]" tag is refused.
                            if (t.Length > 0 && !t.Contains("[测试]")) { Log("key refused: text is not a [测试] item"); continue; }
                        }
                        if (!mgr.NewRowDebugActive) { Log("key refused: no debug row open"); continue; }
                        mgr.NewRowDebugKey(a);
                        break;
                    case "close":
                        if (mgr.NewRowDebugActive) mgr.NewRowDebugClose();
                        break;
                    case "shot":
                        TodoV2Debug.Run("shot:newrow_" + (a.Length > 0 ? a : "x"), dir);
                        break;
                    case "state":
                        break;
                    default:
                        Log("unknown " + cmd);
                        continue;
                }
                var home = NoteStore.HomeTile();
                Log($"{cmd} open={mgr.NewRowIsOpen} debug={mgr.NewRowDebugActive} text='{GeniusWidgetManager.NewRowTextNow}' items={home?.Config.Items.Count ?? -1}");
            }
            catch (Exception ex) { Log($"ERROR {cmd} {ex.GetType().Name}: {ex.Message}"); }
        }
    }
}
