using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using VelteRix.Prototype.Services.ShellHost;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.UI.Notes;

/// <summary>调试命令分发（需 notes_debug.on 开关文件）</summary>
internal static class NoteDebug
{
    /// <summary>
    /// Title that FindTest looks for. Cleanup deletes every item whose title starts with the same
    /// bracketed prefix, so items with this title and with TestTitleB are both removed.
    /// </summary>
    private const string TestTitle = "[测试] 详情";
    /// <summary>
    /// Second test title, used only by the "switch" command so that two different items can be
    /// opened one after the other.
    /// </summary>
    private const string TestTitleB = "[测试] 详情B";
    /// <summary>
    /// Event editor opened by "evt". It is kept here so "shot:evt" can capture it and "close" and
    /// Cleanup can close it. Null or disposed means no such window is open.
    /// </summary>
    private static PrireNorEventEditorWindow? _evt;
    /// <summary>
    /// Raised only while the "preview" notetest command runs and lowered in a finally block, so it
    /// is false again even if the script call throws.
    /// </summary>
    public static bool PreviewDryRun;

    /// <summary>
    /// Splits text on '\n' and handles each line on its own. The first matching prefix wins, and a
    /// line that matches no prefix, including an empty one, is ignored without any log entry. dir
    /// is both where the marker file is looked up and where output files are written.
    /// </summary>
    public static void Handle(string text, string dir)
    {
        // Only the marker file's existence is checked, not its content. Without it the method
        // returns before any line is parsed.
        var on = Path.Combine(dir, "notes_debug.on");
        if (!File.Exists(on)) return;
        foreach (var raw in text.Split('\n'))
        {
            // Trim also strips the '\r' left behind by CRLF input. Each slice offset below equals
            // its prefix length, e.g. "newrowtest=" has 11 characters, so cmd[11..] is the value
            // after '='.
            var cmd = raw.Trim();
            if (cmd.StartsWith("newrowtest=", StringComparison.Ordinal))
                TodoNewRowDebug.Run(cmd[11..], dir);
            else if (cmd.StartsWith("islandcat=", StringComparison.Ordinal))
                Nest.IslandCat.DebugStart(cmd[10..], dir);
            else if (cmd.StartsWith("menushot=", StringComparison.Ordinal)
                     && int.TryParse(cmd[9..], out var mn))
                GeniusMenuWindow.SaveDebugSnapshot(
                    Path.Combine(dir, $"snapshot_menu_tray_{mn}.png"),
                    null, GeniusMenus.BuildTrayMenu(), mn,
                    new System.Drawing.Point(300, 300));
            else if (cmd.StartsWith("nestpage=", StringComparison.Ordinal) && int.TryParse(cmd[9..], out var np))
                Nest.NestWindow.DebugPageShot(np, dir);
            else if (cmd.StartsWith("exttodo=", StringComparison.Ordinal))
            {
                // "row" goes to the row painter. Any value starting with "connect", except exactly
                // "connected", goes to the connect window, e.g. "connect_err". Everything else,
                // "connected" included, goes to the settings center.
                var value = cmd[8..].Trim();
                if (value == "row")
                    TodoRowPainter.DebugRowShot(dir);
                else if (value.StartsWith("connect", StringComparison.Ordinal) && value != "connected")
                    FeishuConnectWindow.DebugShot(value, dir);
                else
                    SettingsCenterWindow.DebugShotExtTodo(value, dir);
            }
            else if (cmd.StartsWith("selftest=", StringComparison.Ordinal))
            {
                // The argument is used unchanged in the output file name, so "selftest=columns"
                // writes selftest_columns.txt.
                var arg = cmd[9..];
                if (arg == "preview")
                {
                    // 2.46p-A1：UIA 验证需要 runner 子进程真出来
                    _ = System.Threading.Tasks.Task.Run(() =>
                    {
                        // Runs on a thread-pool thread, so Handle moves on without waiting. Only
                        // an exception is recorded here, as a FAIL line in selftest_preview.txt,
                        // and a failure to write that file is swallowed.
                        try { Services.Files.PreviewContent.SelfTest(); }
                        catch (Exception ex)
                        {
                            try { File.WriteAllText(Path.Combine(dir, "selftest_preview.txt"),
                                "FAIL 异常：" + ex); } catch { }
                        }
                    });
                }
                else if (arg == "shellhost")
                {
                    // 2.46s：tray 监护宿主——拉起真 shellhost -> 确认听得到（防 SaveFileDialog 卡死）
                    _ = System.Threading.Tasks.Task.Run(() =>
                    {
                        // Like the preview branch, this is fire-and-forget on the thread pool, and
                        // only a thrown exception is written here, to selftest_shellhost.txt.
                        try { Services.ShellHost.ShellHostClient.SelfTest(); }
                        catch (Exception ex)
                        {
                            try { File.WriteAllText(Path.Combine(dir, "selftest_shellhost.txt"),
                                "FAIL 异常：" + ex); } catch { }
                        }
                    });
                }
                else if (arg == "tabstate")
                {
                    // 2.46y：标签 StateProvider（断电续命的地基）往返
                    _ = VelteRix.Prototype.UI.Files.FileTabStateSelfTest.RunAsync(dir);
                }
                else if (arg == "island")
                {
                    // 2.45 P0：Nest 之上秒知桌面层（独立自检）
                    try
                    {
                        // Unlike preview and shellhost, this self-test runs synchronously on the
                        // calling thread, and its returned text is written directly.
                        File.WriteAllText(Path.Combine(dir, "selftest_island.txt"),
                            VelteRix.Prototype.UI.NoticeIsland.NoticeIslandSelfTest.Run());
                    }
                    catch (Exception ex)
                    {
                        try { File.WriteAllText(Path.Combine(dir, "selftest_island.txt"),
                            "FAIL 异常：" + ex); } catch { }
                    }
                }
                else if (arg == "boardsel")
                {
                    // BoardView.RunSelfTest 自写文件
                    VelteRix.Prototype.UI.Files.BoardView.RunSelfTest(dir);
                }
                else if (arg == "rename")
                {
                    // 2.41：文件管理器重命名路由自检（纯函数，无弹窗）
                    VelteRix.Prototype.UI.Files.FileListView.RunRenameSelfTest();
                }
                else
                {
                    // Each entry returns a result string. An unmatched argument yields "unknown",
                    // which is still written to a file, so "selftest=foo" creates selftest_foo.txt
                    // containing unknown.
                    var result = arg switch
                    {
                        "mail" => VelteRix.Prototype.Services.Mail.MailCodeExtractor.SelfTest(),
                        "extsync" => VelteRix.Prototype.Services.ExternalTodo.ExternalTodoSync.SelfTest(),
                        "feishu" => VelteRix.Prototype.Services.ExternalTodo.FeishuApi.SelfTest(),
                        "repeat" => VelteRix.Prototype.Services.TodoRepeat.SelfTest(),
                        "msoauth" => VelteRix.Prototype.Services.Mail.MsOAuth.SelfTest(),
                        "agents" => VelteRix.Prototype.Services.Agents.AgentWatch.SelfTest(),
                        "ctxmenu" => VelteRix.Prototype.UI.Files.FilesContextMenuTest.Run(),
                        "columns" => VelteRix.Prototype.UI.Files.ColumnLogic.SelfTest(),
                        "sidebar" => VelteRix.Prototype.UI.Files.SideBar.SelfTest(),
                        "knownfolders" => VelteRix.Prototype.Services.Files.SystemFolderIcons.SelfTest(),
                        // 2.47j：原地打字选中逻辑台跑（不弹窗不偷焦点）
                        "typeahead" => VelteRix.Prototype.UI.Files.TypeAheadState.SelfTest(),
                        "tabs" => VelteRix.Prototype.UI.Files.FileTabLogic.SelfTest(),
                        "peek" => TopPeekDock.SelfTestPeek(),
                        _ => "unknown",
                    };
                    // A write failure is ignored, so one bad self-test cannot stop the remaining
                    // lines from being handled.
                    try
                    {
                        File.WriteAllText(Path.Combine(dir, $"selftest_{arg}.txt"), result);
                    }
                    catch
                    {
                        // 静默：调试命令结果写入失败时忽略
                    }
                }
            }
            else if (cmd.StartsWith("timepicker=", StringComparison.Ordinal))
                TodoTimePicker.DebugShot(cmd[11..], dir);
            else if (cmd.StartsWith("mailtest=", StringComparison.Ordinal))
                Services.Mail.MailCodeWatcher.DebugRun(cmd[9..]);
            else if (cmd.StartsWith("islandtest=", StringComparison.Ordinal))
                Nest.TopPill.DebugShot(cmd[11..], dir);
            else if (cmd.StartsWith("imarrive=", StringComparison.Ordinal))
                Services.ImNotify.DebugArrive(cmd[9..]);
            else if (cmd.StartsWith("agentprobe", StringComparison.Ordinal))
                Services.Agents.AgentUia.ProbeAsync(cmd.Length > 11 ? cmd[11..] : "");
            else if (cmd.StartsWith("agenttest=", StringComparison.Ordinal))
                Services.Agents.AgentWatch.DebugTest(cmd[10..]);
            else if (cmd.StartsWith("agentshot=", StringComparison.Ordinal))
                SettingsCenterWindow.DebugShotAgents(cmd[10..].Trim(), dir);
            else if (cmd.StartsWith("peekfolder=", StringComparison.Ordinal))
                UI.Peek.FolderPeekWindow.DebugShow(cmd[11..].Trim());
            else if (cmd.StartsWith("peekfile=", StringComparison.Ordinal))
                UI.Peek.FilePeekWindow.DebugShow(cmd[9..].Trim());
            else if (cmd.StartsWith("islandreal=", StringComparison.Ordinal))
                VelteRix.Prototype.UI.Files.FileManagerWindow.RunIslandReal(dir);
            else if (cmd.StartsWith("promoshot=", StringComparison.Ordinal))
                Services.Promo.PromoDemo.Run(cmd[10..].Trim(), dir);
            else if (cmd.StartsWith("todotest=", StringComparison.Ordinal))
                TodoV2Debug.Run(cmd[9..], dir);
            else if (cmd.StartsWith("todocenter=", StringComparison.Ordinal))
                TodoCenterDebug.Run(cmd[11..], dir);
            else if (cmd.StartsWith("notetest=", StringComparison.Ordinal))
            {
                // The value is the rest of the already trimmed line. It is logged, then RunAsync
                // starts without being awaited, so several notetest lines can overlap at their
                // awaits.
                var arg = cmd["notetest=".Length..];
                NoteStore.Log($"debug {arg}");
                // Discarding the task is possible because RunAsync catches its own exceptions.
                _ = RunAsync(arg, dir);
            }
        }
    }

    /// <summary>笔记查看/编辑窗或待办中心开着时拒跑调试命令，免得抢焦点卸掉其操作；
    /// new / cleanup / widget / menu / place / cfgtest / shotmenu 放行</summary>
    private static bool OwnerWindowBlocks(string cmd)
    {
        if (cmd == "new" || cmd == "cleanup" || cmd == "widget" || cmd == "menu"
            || cmd.StartsWith("place:", StringComparison.Ordinal)
            || cmd.StartsWith("cfgtest", StringComparison.Ordinal)
            || cmd.StartsWith("shotmenu:", StringComparison.Ordinal)) return false;
        var viewer = NoteWindows.ViewerNow;
        var editor = NoteWindows.EditorNow;
        var center = TodoCenterWindow.Current;
        return (viewer is not null && !viewer.IsDisposed && !viewer.IsDebugQuiet)
             || (editor is not null && !editor.IsDisposed && !editor.IsDebugQuiet)
             || (center != null && !center.DebugMade);
    }

    /// <summary>
    /// Handles exactly one command. Branches are checked in order and each one returns, so only the
    /// first match runs, and a command that matches nothing ends at the "debug unknown" log.
    /// Because Handle does not await it, the code up to the first await runs on Handle's thread.
    /// </summary>
    private static async Task RunAsync(string cmd, string dir)
    {
        // A refusal is only logged. Nothing throws and no window is touched.
        if (OwnerWindowBlocks(cmd))
        {
            NoteStore.Log($"debug refused (owner window open): {cmd}");
            return;
        }
        // Every exception from the branches below, including int.Parse failures in "check:" and
        // "failnav:" and a missing sample file in CreateTest, ends up in the catch at the bottom.
        try
        {
            // Runs Cleanup first through CreateTest's default clean=true, so at most one fresh
            // test item exists afterwards.
            if (cmd == "new")
            {
                CreateTest();
                return;
            }

            if (cmd == "view")
            {
                // When no test item exists, the command silently does nothing.
                var item = FindTest();
                if (item is not null)
                    NoteWindows.OpenView(item, NoteStore.TileOf(item), null, persistRect: true);
                return;
            }

            if (cmd == "edit")
            {
                var item = FindTest();
                if (item is not null)
                    NoteWindows.OpenEditor(item, NoteStore.TileOf(item), false,
                        null, persistRect: true, null, true);
                return;
            }

            if (cmd.StartsWith("shot:", StringComparison.Ordinal))
            {
                // "shot:evt" draws the off-screen event editor to a bitmap. Any other suffix
                // captures the note WebView, e.g. "shot:view" writes snapshot_note_view.png.
                var which = cmd[5..];
                if (which == "evt")
                {
                    ShotEvent(Path.Combine(dir, "snapshot_note_evt.png"));
                    return;
                }
                // When both windows are open, the viewer is preferred over the editor.
                var wv = NoteWindows.ViewerNow?.WebView ?? NoteWindows.EditorNow?.WebView;
                if (wv is null)
                {
                    NoteStore.Log("debug shot: no note window");
                    return;
                }
                await wv.CaptureAsync(Path.Combine(dir, $"snapshot_note_{which}.png"));
                return;
            }

            if (cmd.StartsWith("check:", StringComparison.Ordinal))
            {
                // The suffix must be an integer. The script clicks the element with that index
                // among those with class ck, if it exists, and returns how many there are. For
                // example, "check:2" clicks the third one and logs the total.
                var index = int.Parse(cmd[6..]);
                var viewer = NoteWindows.ViewerNow?.WebView;
                if (viewer is null)
                {
                    NoteStore.Log("debug check: no viewer");
                    return;
                }
                var count = await viewer.RunScriptAsync(
                    "(function(){var c=document.querySelectorAll('.ck');if(c[" + index
                    + "])c[" + index + "].click();return c.length;})()");
                NoteStore.Log($"debug check {index} -> count {count}");
                return;
            }

            if (cmd == "save")
            {
                var editor = NoteWindows.EditorNow?.WebView;
                if (editor is null)
                {
                    NoteStore.Log("debug save: no editor");
                    return;
                }
                // The page returns whether a saveBtn element exists, but that result is not used
                // here.
                await editor.RunScriptAsync(
                    "(function(){var b=document.getElementById('saveBtn');if(b)b.click();return !!b;})()");
                return;
            }

            if (cmd == "close")
            {
                // Closes the viewer, the editor and the event editor, but leaves the test items in
                // place, unlike Cleanup.
                NoteWindows.CloseView();
                NoteWindows.CloseEditor();
                if (_evt is not null && !_evt.IsDisposed) _evt.Close();
                return;
            }

            if (cmd == "evt")
            {
                var item = FindTest();
                if (item is null) return;
                // The previous event window is closed first, so _evt refers to a single window.
                // The callback persists the item whenever the editor invokes it.
                if (_evt is not null && !_evt.IsDisposed) _evt.Close();
                _evt = new PrireNorEventEditorWindow(item, _ => NoteStore.Persist(item),
                    null, null);
                // Manual start position is needed for Location to apply. At -4000,-4000 the window
                // is shown and laid out without appearing on screen.
                _evt.StartPosition = FormStartPosition.Manual;
                _evt.Location = new System.Drawing.Point(-4000, -4000);
                _evt.Show();
                return;
            }

            if (cmd.StartsWith("shotmenu:", StringComparison.Ordinal))
            {
                // Menu items come from the real PostponeItems function rather than a copy built
                // here, as the comment below explains.
                var item = FindTest();
                if (item is null)
                {
                    NoteStore.Log("debug shotmenu: no test item");
                    return;
                }
                // 2.36 常驻菜单 per-item 改造 PR-A2：必须快照真正下发到 winform 的那份 items
                // （GeniusWidgetManager.PostponeItems 真函数），否则两页各自推导的候选能见度分化
                // 会被这里的"推迟子菜单分页数对齐"运行时漏掉（3.4 对抗复核 B2 教训）
                var items = GeniusWidgetManager.PostponeItems(item);
                // The file name takes the text after "shotmenu:", e.g. "shotmenu:a" writes
                // snapshot_menu_a.png, and the snapshot is taken at page 2.
                GeniusMenuWindow.SaveDebugSnapshot(
                    Path.Combine(dir, $"snapshot_menu_{cmd[9..]}.png"),
                    "推迟", items, 2, new System.Drawing.Point(200, 200));
                NoteStore.Log($"debug shotmenu {cmd[9..]}");
                return;
            }

            if (cmd == "widget")
            {
                // When there is no widget manager instance, the null-conditional call makes this a
                // no-op.
                GeniusWidgetManager.Instance?.RenderAll();
                return;
            }

            if (cmd == "cleanup")
            {
                Cleanup();
                return;
            }

            if (cmd.StartsWith("drop:", StringComparison.Ordinal))
            {
                var editor = NoteWindows.EditorNow;
                if (editor is null)
                {
                    NoteStore.Log("debug drop: no editor");
                    return;
                }
                // The text after "drop:" is a path, optionally prefixed by "image:".
                // "drop:image:C:\a.png" gives kind "image" and path C:\a.png, while
                // "drop:C:\a.txt" gives kind "file".
                var p = cmd[5..];
                var kind = "file";
                if (p.StartsWith("image:", StringComparison.Ordinal))
                {
                    kind = "image";
                    p = p[6..];
                }
                editor.Bridge.DropForTest(new[] { p }, kind);
                return;
            }

            if (cmd == "capsink")
            {
                var editor = NoteWindows.EditorNow;
                if (editor is null)
                {
                    NoteStore.Log("debug capsink: no editor");
                    return;
                }
                // A 320×200 bitmap filled with one solid colour serves as the synthetic captured
                // image passed to the bridge.
                var bmp = new System.Drawing.Bitmap(320, 200);
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                    g.Clear(System.Drawing.Color.FromArgb(60, 140, 220));
                editor.Bridge.CaptureForTest(bmp);
                return;
            }

            if (cmd == "paste")
            {
                var editor = NoteWindows.EditorNow?.WebView;
                if (editor is null)
                {
                    NoteStore.Log("debug paste: no editor");
                    return;
                }
                // Draws a 160×90 canvas with a filled rectangle inside a differently coloured
                // background, then posts it as a PNG data URL in a pasteImage message to the host.
                const string script =
                    "(function(){var c=document.createElement('canvas');c.width=160;c.height=90;" +
                    "var g=c.getContext('2d');g.fillStyle='#e0484c';g.fillRect(0,0,160,90);" +
                    "g.fillStyle='#ffffff';g.fillRect(20,20,120,50);" +
                    "window.chrome.webview.postMessage({type:'pasteImage',dataUrl:c.toDataURL('image/png')});return 'sent';})()";
                var result = await editor.RunScriptAsync(script);
                NoteStore.Log($"debug paste sent {result}");
                return;
            }

            if (cmd == "preview")
            {
                var item = FindTest();
                var view = NoteWindows.ViewerNow?.WebView ?? NoteWindows.EditorNow?.WebView;
                if (item is null || view is null)
                {
                    NoteStore.Log("debug preview: no note window");
                    return;
                }
                // 2.43：/preview/ 命令走 Note.Preview；调试期间压掉启动 shell，避免白屏误判
                NoteDebug.PreviewDryRun = true;
                try
                {
                    // The preview path is built from the item's base URL plus files/scene.png,
                    // which CreateTest copies in from the samples folder.
                    await view.RunScriptAsync(
                        "(function(){window.chrome.webview.postMessage({type:'preview',path:'"
                        + NoteStore.BaseUrl(item) + "files/scene.png'});return 'sent';})()");
                    await Task.Delay(2000);
                }
                finally { NoteDebug.PreviewDryRun = false; }
                return;
            }

            if (cmd == "vidprep")
            {
                // file:// 直链必须大到相对检查不放行（>2MB，2.34 放宽后）
                var item2 = FindTest();
                if (item2 is null)
                {
                    NoteStore.Log("debug vidprep: no item");
                    return;
                }
                var md2 = NoteStore.ReadMarkdown(item2).TrimEnd()
                    + "\n\n![video:missing big video](file:///C:/missing_dir/big_test.mp4)\n"
                    + "\n![video:missing video](files/v_missing.mp4)\n";
                NoteStore.WriteMarkdown(item2, md2);
                NoteStore.Log($"debug vidprep {item2.Id}");
                return;
            }

            if (cmd == "relink")
            {
                // 自动候选按钮的确定性造影（弹窗随后就死锁，必须最后跑一次 view）
                var viewer2 = NoteWindows.ViewerNow;
                if (viewer2 is null)
                {
                    NoteStore.Log("debug relink: no viewer");
                    return;
                }
                // Relinks from the same missing absolute URL that "vidprep" writes to
                // files/demo.mp4.
                viewer2.Bridge.RelinkForTest(
                    "file:///C:/missing_dir/big_test.mp4", "files/demo.mp4");
                return;
            }

            if (cmd == "tileshot")
            {
                var tile = NoteStore.HomeTile();
                if (tile is null)
                {
                    NoteStore.Log("debug tileshot: no todo tile");
                    return;
                }
                // 真实渲染（含卡片按钮），别重画——重画看不到图标取色分支
                tile.Render();
                await Task.Delay(400);
                using var bmp = tile.DebugCaptureSelf();
                bmp.Save(Path.Combine(dir, "snapshot_tile_list.png"),
                    System.Drawing.Imaging.ImageFormat.Png);
                NoteStore.Log("debug tileshot saved");
                return;
            }

            if (cmd == "tileopen")
            {
                // 详情窗 + ▶/🍅 的 PNG 自证按钮（虚线框画时覆盖不到的实锤）
                var item = FindTest();
                // The tile is looked up only when an item exists, so both nulls lead to the same
                // log and return.
                var tile = item is null ? null : NoteStore.TileOf(item);
                if (item is null || tile is null)
                {
                    NoteStore.Log("debug tileopen: no item");
                    return;
                }
                tile.DebugOpenTodoDetail(item);
                return;
            }

            if (cmd == "probe")
            {
                var view = NoteWindows.ViewerNow?.WebView
                    ?? NoteWindows.EditorNow?.WebView;
                // probe.js is read from the debug directory as UTF-8, and its result string is
                // written to probe_result.txt. Only the result's length is logged.
                var script = Path.Combine(dir, "probe.js");
                if (view is null || !File.Exists(script))
                {
                    NoteStore.Log("debug probe: no window or no probe.js");
                    return;
                }
                var result = await view.RunScriptAsync(File.ReadAllText(script, Encoding.UTF8));
                File.WriteAllText(Path.Combine(dir, "probe_result.txt"), result, Encoding.UTF8);
                NoteStore.Log($"debug probe done {result.Length} chars");
                return;
            }

            if (cmd == "sweep")
            {
                // 2.37 D2.5：引用账本垃圾收集——暂存轨道复刻一遍（配置保存轨道的换代提示另有测试期落盘可证，免弹窗）
                var tilesNow = WorkspaceManager.Current?.Config.Tiles;
                // When no workspace is loaded, an empty tile list is passed.
                NoteStore.SweepOrphans(tilesNow ?? Enumerable.Empty<TileConfig>(), ConfigurationService.LastLoadFromFile);
                return;
            }

            if (cmd.StartsWith("cfgtest:", StringComparison.Ordinal))
            {
                // --cfg-test 仅测试态（调试裁定点 5）：绝不读写用户数据
                var cfgDir = cmd["cfgtest:".Length..].Trim();
                // Only a directory whose path contains this fragment is accepted. Any other path
                // is refused before anything is created or written.
                if (!cfgDir.Contains(@"\_to_delete\2.50b\cfgtest\"))
                {
                    NoteStore.Log($"debug cfgtest: refused {cfgDir}");
                    return;
                }
                Directory.CreateDirectory(cfgDir);
                File.WriteAllText(Path.Combine(cfgDir, "result.txt"),
                    ConfigurationService.SelfTest(cfgDir), Encoding.UTF8);
                NoteStore.Log("debug cfgtest done");
                return;
            }

            if (cmd.StartsWith("failnav:", StringComparison.Ordinal))
            {
                // 2.37 验收钩：导航失败-正常URL路径自动复现（nav:none 之外的自然触发点）
                NoteWindows.DebugFailNav = int.Parse(cmd[8..], CultureInfo.InvariantCulture);
                NoteStore.Log($"debug failnav={NoteWindows.DebugFailNav}");
                return;
            }

            if (cmd == "switch")
            {
                // 同 Handle 连开两篇：证明 Handle 复用、无隐藏残留（第 6 大项）
                var tile = NoteStore.HomeTile();
                if (tile is null)
                {
                    NoteStore.Log("debug switch: no todo tile");
                    return;
                }
                // The order matters. CreateTest() with clean=true deletes every test item,
                // TestTitleB included, so B is checked and created only after that, with
                // clean:false, so A is not deleted again.
                if (FindTest() is null) CreateTest();
                if (FindByTitle(TestTitleB) is null) CreateTest(TestTitleB, clean: false);
                var a = FindTest();
                var b = FindByTitle(TestTitleB);
                if (a is null || b is null)
                {
                    NoteStore.Log("debug switch: no items");
                    return;
                }
                // The panel and row rectangles are offsets from the primary screen's working area.
                // The two rows differ only in their Y value, 160 versus 220.
                var wa = System.Windows.Forms.Screen.PrimaryScreen!.WorkingArea;
                var panelSw = new System.Drawing.Rectangle(
                    wa.Left + 100, wa.Top + 100, 300, 400);
                NoteWindows.OpenView(a, tile,
                    new System.Drawing.Rectangle(wa.Left + 110, wa.Top + 160, 280, 40),
                    persistRect: true,
                    panelOverride: panelSw);
                // Both handles are read right after each OpenView. IntPtr.Zero means no viewer, so
                // the logged same_handle shows whether the second open reused the first window.
                var h1 = NoteWindows.ViewerNow?.Handle ?? IntPtr.Zero;
                NoteWindows.OpenView(b, tile,
                    new System.Drawing.Rectangle(wa.Left + 110, wa.Top + 220, 280, 40),
                    persistRect: true,
                    panelOverride: panelSw);
                var h2 = NoteWindows.ViewerNow?.Handle ?? IntPtr.Zero;
                NoteStore.Log($"debug switch same_handle={h1 == h2} h1={h1} h2={h2} viewerOpen="
                    + $"{NoteWindows.ViewerNow is not null}");
                return;
            }

            if (cmd.StartsWith("findkey:", StringComparison.Ordinal))
            {
                var viewer = NoteWindows.ViewerNow?.WebView;
                if (viewer is null)
                {
                    NoteStore.Log("debug findkey: no viewer");
                    return;
                }
                var shift = cmd.Contains("shift");
                // The word "shift" anywhere in the command sets shiftKey. The doubled closing
                // brace in the interpolated part emits a single } into the script. The script
                // returns the findCount element's text.
                var combined = await viewer.RunScriptAsync(
                    "(function(){var i=document.getElementById('findIn');"
                    + "i.dispatchEvent(new KeyboardEvent('keydown',{key:'Enter',"
                    + $"shiftKey:{(shift ? "true" : "false")},bubbles:true}}));"
                    + "return document.getElementById('findCount').textContent;})()");
                NoteStore.Log($"debug {cmd} -> count {combined}");
                return;
            }

            if (cmd.StartsWith("key:", StringComparison.Ordinal))
            {
                var view = NoteWindows.ViewerNow?.WebView
                    ?? NoteWindows.EditorNow?.WebView;
                if (view is null)
                {
                    NoteStore.Log("debug key: no window");
                    return;
                }
                // Quotes are removed because spec is placed inside a single-quoted JS string. A
                // "ctrl+" prefix becomes ctrlKey, so "key:ctrl+f" sends key 'f' with ctrlKey true,
                // and "key:Escape" sends 'Escape' with ctrlKey false.
                var spec = cmd[4..].Replace("'", "");          // ctrl+f / Escape / F3 / ctrl+h / ctrl+s
                var ctrl = spec.StartsWith("ctrl+", StringComparison.Ordinal);
                if (ctrl) spec = spec[5..];
                var r = await view.RunScriptAsync(
                    "(function(){document.dispatchEvent(new KeyboardEvent('keydown',{key:'"
                    + spec + "',ctrlKey:" + (ctrl ? "true" : "false") + ",bubbles:true}));"
                    + "return 'ok';})()");
                NoteStore.Log($"debug key {spec} -> {r}");
                return;
            }

            if (cmd.StartsWith("place:", StringComparison.Ordinal))
            {
                // "pure" returns before any tile, item or window is involved.
                var mode = cmd["place:".Length..];
                if (mode == "pure") { PlacePure(); return; }
                var tile = NoteStore.HomeTile();
                if (FindTest() is null) CreateTest();
                var item = FindTest();
                if (tile is null || item is null)
                {
                    NoteStore.Log("debug place: no item");
                    return;
                }
                var wa = System.Windows.Forms.Screen.PrimaryScreen!.WorkingArea;
                System.Drawing.Rectangle panel;
                System.Drawing.Rectangle row;
                // In "right" the panel is at the working area's left edge, and in "left" it is 350
                // pixels from its right edge. "below" uses a 60-pixel-high strip near the top.
                // With a 1920×1040 working area at the origin, "below" gives panel
                // (400,40,1120,60) and row (410,50,1100,30).
                switch (mode)
                {
                    case "right":
                        panel = new System.Drawing.Rectangle(
                            wa.Left + 100, wa.Top + 100, 300, 400);
                        row = new System.Drawing.Rectangle(
                            wa.Left + 110, wa.Top + 160, 280, 40);
                        break;
                    case "left":
                        panel = new System.Drawing.Rectangle(
                            wa.Right - 350, wa.Top + 100, 300, 400);
                        row = new System.Drawing.Rectangle(
                            wa.Right - 340, wa.Top + 160, 280, 40);
                        break;
                    case "below":
                        panel = new System.Drawing.Rectangle(
                            wa.Left + 400, wa.Top + 40,
                            wa.Width - 800, 60);
                        row = new System.Drawing.Rectangle(
                            wa.Left + 410, wa.Top + 50,
                            wa.Width - 820, 30);
                        break;
                    default:    // "overlap"：列表铺满工作区，收件箱矮条必被压在下方
                        panel = new System.Drawing.Rectangle(
                            wa.Left + 400, wa.Top, wa.Width - 800, wa.Height);
                        row = new System.Drawing.Rectangle(
                            wa.Left + 410, wa.Top + 200, wa.Width - 820, 40);
                        // Renaming the mode makes the log show "overlap" for any unrecognised
                        // mode.
                        mode = "overlap";
                        break;
                }
                NoteStore.Log($"debug place {mode} panel={panel} row={row}");
                NoteWindows.OpenView(item, tile, row,
                    persistRect: true, panelOverride: panel);
                return;
            }

            if (cmd.StartsWith("click:", StringComparison.Ordinal))
            {
                var view = NoteWindows.ViewerNow?.WebView
                    ?? NoteWindows.EditorNow?.WebView;
                if (view is null)
                {
                    NoteStore.Log("debug click: no window");
                    return;
                }
                // The selector has its quotes removed because it sits inside a single-quoted JS
                // string. The page returns 'none' when nothing matches.
                var sel = cmd[6..].Replace("'", "");
                var r = await view.RunScriptAsync(
                    "(function(){var e=document.querySelector('" + sel + "'); if(!e) return 'none'; e.click(); return 'ok';})()");
                NoteStore.Log($"debug click {sel} -> {r}");
                return;
            }

            if (cmd.StartsWith("type:", StringComparison.Ordinal))
            {
                var view = NoteWindows.ViewerNow?.WebView
                    ?? NoteWindows.EditorNow?.WebView;
                if (view is null)
                {
                    NoteStore.Log("debug type: no window");
                    return;
                }
                // Sets the findIn box's value and fires an input event so listeners react as they
                // would to typing. The resulting value is returned and logged.
                var text = cmd[5..].Replace("'", "");
                var r = await view.RunScriptAsync(
                    "(function(){var i=document.getElementById('findIn'); if(!i) return 'none'; i.value='" + text + "'; i.dispatchEvent(new Event('input')); return i.value;})()");
                NoteStore.Log($"debug type -> {r}");
                return;
            }

            if (cmd.StartsWith("draft:", StringComparison.Ordinal))
            {
                // 写草稿 → 下次 view 触发恢复提示
                var itemDraft = FindTest();
                if (itemDraft is null) { NoteStore.Log("debug draft: no item"); return; }
                // The draft text is everything after "draft:", unchanged.
                NoteStore.WriteDraft(itemDraft, cmd[6..]);
                NoteStore.Log($"debug draft written {itemDraft.Id}");
                return;
            }

            if (cmd == "follow")
            {
                // 改图块真实 X，看附属窗口是否跟随，随后恢复原 X
                var tile = NoteStore.HomeTile();
                if (tile is null) { NoteStore.Log("debug follow: no tile"); return; }
                // Moves the tile 40 pixels right, waits 400 ms, restores the original X and waits
                // another 300 ms before logging. For example, X 500 becomes 540 and then 500
                // again.
                var origX = tile.Config.X;
                NoteStore.Log($"debug follow: before tile.X={origX}");
                tile.Config.X = origX + 40;
                await Task.Delay(400);
                tile.Config.X = origX;
                await Task.Delay(300);
                NoteStore.Log($"debug follow: restored tile.X={tile.Config.X}");
                return;
            }

            if (cmd == "undo")
            {
                NoteWindows.UndoLast();
                NoteStore.Log("debug undo done");
                return;
            }

            if (cmd == "motion")
            {
                NoteStore.Log($"debug reduced_motion={NoteMotion.ReducedMotion()}");
                return;
            }

            if (cmd == "menu")
            {
                var item = FindTest();
                var tile = item is null ? null : NoteStore.TileOf(item);
                if (item is null || tile is null)
                {
                    NoteStore.Log("debug menu: no item");
                    return;
                }
                // 经真实菜单工厂把事项菜单全展开一遍：工厂层硬异常（如链式调用里的 null）这里必爆
                var menu = ZenithMenuFactory.CreateTodoItemMenu(item, tile, () => { });
                var flat = menu.Items.OfType<ToolStripItem>().Select(x => x.Text)
                    .Where(s => !string.IsNullOrEmpty(s));
                NoteStore.Log("debug menu items: " + string.Join(" | ", flat));
                return;
            }

            // This is reached only when none of the branches above matched.
            NoteStore.Log($"debug unknown {cmd}");
        }
        catch (Exception ex)
        {
            // The log gets only the message. The full exception, with local time and command, is
            // appended to note_debug_error.txt, and a failure to write that file is ignored.
            NoteStore.Log($"debug failed {cmd}: {ex.Message}");
            try
            {
                File.AppendAllText(Path.Combine(dir, "note_debug_error.txt"),
                    DateTime.Now + " " + cmd + " " + ex + "\r\n", Encoding.UTF8);
            }
            catch
            {
                // 静默：调试期错误写入失败时忽略
            }
        }
    }

    /// <summary>
    /// Each case carries its own working area, 1920×1040 or 800×600, so the results do not depend
    /// on the real screen. Each case passes the same size and constants to Place.
    /// </summary>
    private static void PlacePure()
    {
        // 纯定位计算：不建窗、不造文件，只跑 Place
        foreach (var (mode, panel, row, wa) in new[]
        {
            ("right", new System.Drawing.Rectangle(100, 100, 300, 400),
             new System.Drawing.Rectangle(110, 160, 280, 40),
             new System.Drawing.Rectangle(0, 0, 1920, 1040)),
            ("left", new System.Drawing.Rectangle(1500, 100, 300, 400),
             new System.Drawing.Rectangle(1510, 160, 280, 40),
             new System.Drawing.Rectangle(0, 0, 1920, 1040)),
            ("below", new System.Drawing.Rectangle(460, 60, 1000, 400),
             new System.Drawing.Rectangle(470, 120, 980, 40),
             new System.Drawing.Rectangle(0, 0, 1920, 1040)),
            ("small", new System.Drawing.Rectangle(100, 50, 600, 500),
             new System.Drawing.Rectangle(110, 80, 580, 40),
             new System.Drawing.Rectangle(0, 0, 800, 600)),
        })
        {
            // Place returns a rectangle together with a mode value, and both are logged for each
            // case.
            var (r, m) = NotePlacement.Place(panel, row,
                new System.Drawing.Size(560, 300), wa, 13, 8);
            NoteStore.Log($"debug placepure {mode} -> {m} rect={r}");
        }
    }

    private static TileCustomItem? FindTest()
        => NoteStore.TodoTiles().SelectMany(t => t.Config.Items)
            .LastOrDefault(i => i.Title == TestTitle);

    private static TileCustomItem? FindByTitle(string title)
        => NoteStore.TodoTiles().SelectMany(t => t.Config.Items)
            .FirstOrDefault(i => i.Title == title);

    /// <summary>
    /// By default, every existing test item is removed first. "switch" passes clean:false for its
    /// second item so the first one survives.
    /// </summary>
    private static void CreateTest(string title = TestTitle, bool clean = true)
    {
        // clean=true 时清掉旧测试项（同 id 的缓存/引用仍指 v1，会让 edit 打开过期内容）
        if (clean) Cleanup();
        // When there is no home tile, the method returns after Cleanup has already run, so old
        // test items are gone and no new one exists.
        var tile = NoteStore.HomeTile();
        if (tile is null)
        {
            NoteStore.Log("debug new: no todo tile");
            return;
        }
        // The Id is a new GUID in "N" format: 32 hex digits without hyphens.
        var item = new TileCustomItem
        {
            Id = Guid.NewGuid().ToString("N"),
            Title = title,
            CreatedAt = DateTime.UtcNow,
            Tag = "今日要事",
            PriorityColor = "#00DCA0",
        };
        // 正文 = sample2.md + 打标注检查：files/scene.png 与 files/demo.mp4 齐备，图片/视频卡片验收同样打开即可见（2.28 §3.3）
        var srcDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Notes", "samples");
        // The sample comes from Assets/Notes/samples under the application base directory. A
        // missing file throws and is caught by RunAsync.
        var sample = File.ReadAllText(Path.Combine(srcDir, "sample2.md"), Encoding.UTF8);
        NoteStore.WriteMarkdown(item, sample);
        Directory.CreateDirectory(NoteStore.FilesDir(item));
        // Every file in samples/files is copied into the item's files folder. overwrite: true lets
        // the same files be copied again.
        foreach (var file in Directory.GetFiles(Path.Combine(srcDir, "files")))
        {
            File.Copy(file, Path.Combine(NoteStore.FilesDir(item), Path.GetFileName(file)), overwrite: true);
        }
        // The item is added to the home tile before Persist is called.
        tile.Config.Items.Add(item);
        NoteStore.Log($"debug test item {item.Id}");
        NoteStore.Persist(item);
    }

    /// <summary>关闭窗口并把所有测试项从本机磁盘真删除</summary>
    private static void Cleanup()
    {
        // Windows are closed before items are deleted, and _evt is cleared so later commands see
        // no event window.
        NoteWindows.CloseView();
        NoteWindows.CloseEditor();
        if (_evt is not null && !_evt.IsDisposed) _evt.Close();
        _evt = null;
        // Both loops enumerate copies made with ToList, because DeleteTodoItemById changes the
        // tile's items while the loop runs. A null title is treated as empty, so such items are
        // never matched.
        foreach (var tile in NoteStore.TodoTiles().ToList())
        {
            foreach (var item in tile.Config.Items.Where(i => (i.Title ?? "").StartsWith("[测试]", StringComparison.Ordinal)).ToList())
            {
                // 经图块走：同步删 config + 删笔记目录 + 持久化（否则 config.json 残留旧条目）
                tile.DeleteTodoItemById(item.Id);
            }
        }
    }

    /// <summary>
    /// DrawToBitmap renders the form at its current size even though it sits off-screen at
    /// -4000,-4000. The bitmap is disposed after saving.
    /// </summary>
    private static void ShotEvent(string path)
    {
        var win = _evt;
        if (win is null || win.IsDisposed)
        {
            NoteStore.Log("debug shot evt: no window");
            return;
        }
        using var bmp = new System.Drawing.Bitmap(win.Width, win.Height);
        win.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, win.Width, win.Height));
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }
}
