/*
 * Drives an off-screen test copy of the file manager window from a block of keyword text, so its
 * gallery can be checked and screenshotted without touching the main window. Run reads each gal
 * keyword and applies them in a fixed order: width, justify, names, view, size, navigation, tabs,
 * sidebar, filter, pick, input events, state, screenshot. It pauses after each step so layout can
 * settle, then appends a result line to gal_test.log in the given directory. OpenTest and
 * CloseTest manage the one static test window that every other keyword depends on. Val returns the
 * first value for a key, Vals returns every value, and each value ends at a line break or a
 * semicolon.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 媒体库测试：把真实的 FileManagerWindow 开成一个屏幕外的测试实例，按关键字
/// 切换几种状态截图，核格子大小、排满效果和命中区。
///
/// 关键字：galtest=open|close galwidth=逻辑宽 galjust=0|1 galnames=auto|always|hover galview=list|icon galsize=档 galshot=标签
/// </summary>
internal static class GalleryTest
{
    private static string _log = "";
    /// <summary>
    /// Lives across Run calls, so later keyword blocks keep acting on the same window until
    /// galtest=close clears it.
    /// </summary>
    private static FileManagerWindow? _test;

    internal static void Log(string s)
    {
        // Each line gets a millisecond timestamp, and any write failure is swallowed so logging
        // can never abort a test step.
        try { File.AppendAllText(_log, $"[{DateTime.Now:HH:mm:ss.fff}] {s}{Environment.NewLine}", Encoding.UTF8); } catch { }
    }

    /// <summary>
    /// Being async void, callers cannot await this or see its exceptions, which is why the whole
    /// body sits in one try/catch that logs instead. Steps run in code order, not in the order
    /// keywords appear in the text.
    /// </summary>
    public static async void Run(string text, string dir)
    {
        _log = Path.Combine(dir, "gal_test.log");

        try
        {
            // Close takes priority: if the text contains galtest=close, nothing else runs, even
            // when galtest=open is also present.
            if (text.Contains("galtest=close")) { CloseTest(); return; }
            if (text.Contains("galtest=open")) OpenTest();
            // Covers both a window that was never opened and one that has since been disposed.
            if (_test == null || _test.IsDisposed)
            {
                Log("未开测试窗口：先写 galtest=open；本次其它 gal 关键字忽略"); return;
            }
            var lv = _test.ListView;

            // galwidth=逻辑宽：把测试窗口改宽（只这个实例，不碰主界面的 Width）
            var gw = Val(text, "galwidth=");
            // A width that does not parse as an integer is ignored without a log line.
            if (gw != null && int.TryParse(gw, out var gwVal))
            {
                _test.Width = gwVal;
                // The delays only give the message loop time to redo layout before ThumbDip and
                // similar values are read back.
                await Task.Delay(300);
                Log($"galwidth={gwVal}：窗口宽 {_test.Width}，格子 {lv.ThumbDip}");
            }

            // galjust=0|1：整行排满开关
            var gj = Val(text, "galjust=");
            // Only exactly "0" or "1" (after trimming) is accepted; any other value is skipped
            // silently, as are unknown galnames and galview values below.
            if (gj is "0" or "1")
            {
                lv.SetJustified(gj == "1");
                await Task.Delay(300);
                Log($"galjust={gj}：整行排满 {(lv.JustifiedOn ? "开" : "关")}（测试实例覆盖，不写配置）");
            }

            // galnames=auto|always|hover：档名显示模式（测试实例内直接改，不写配置）
            var gn = Val(text, "galnames=");
            if (gn is "auto" or "always" or "hover")
            {
                lv.SetThumbNames(gn);
                await Task.Delay(200);
                Log($"galnames={gn}：（测试实例不写配置）");
            }

            // galview=list|icon：视图切换（list=报表，icon=大图标）
            var gv = Val(text, "galview=");
            if (gv is "list" or "icon")
            {
                lv.SetViewMode(gv == "icon" ? View.LargeIcon : View.Details);
                await Task.Delay(400);
                Log($"galview={gv}：视图={lv.View}，整行排满可见={_test!.Gallery.Visible}");
            }

            // galsize=档：设一个大小档位
            var gs = Val(text, "galsize=");
            if (gs != null && int.TryParse(gs, out var sz))
            {
                lv.SetThumbSize(sz);
                await Task.Delay(300);
                Log($"galsize={sz}：{_test!.Gallery.Visible} 整行排满可见，{lv.ThumbDip} 档");
            }

            // galgo=路径：导航到目录（等列表完成或最多 15 秒）
            var go = Val(text, "galgo=");
            if (!string.IsNullOrEmpty(go))
            {
                var tw = _test;
                var done = new TaskCompletionSource<bool>();
                // The handler unsubscribes itself, so repeated galgo runs do not pile up handlers;
                // TrySetResult also tolerates a late second call.
                void onListed(long ms) { tw.ListingCompleted -= onListed; done.TrySetResult(true); }
                tw.ListingCompleted += onListed;
                tw.TestNavigate(go);
                // If listing never reports completion, the step still continues after 15 seconds
                // and logs whatever item count exists by then.
                await Task.WhenAny(done.Task, Task.Delay(15000));
                await Task.Delay(400);
                Log($"galgo={go}：{lv.VirtualListSize} 项；{_test.Gallery.DebugState()}");
            }

            // galtab=new:路径：开一个新标签（走 OpenNewTab）
            var gt = Val(text, "galtab=");
            // The path is everything after the four-character prefix, e.g. galtab=new:D:\Pics
            // opens D:\Pics in a new tab.
            if (gt != null && gt.StartsWith("new:", StringComparison.Ordinal))
            {
                _test!.OpenNewTab(gt.Substring(4));
                await Task.Delay(400);
                Log($"galtab={gt}：标签 {_test.TabBar.Tabs.Count} 个，标签栏{(_test.TabBar.Visible ? "显示" : "隐藏")}，当前第 {_test.TabBar.SelectedIndex + 1} 个");
            }

            // galside=磁盘/路径[,new]：激活侧栏的一行（new 当新标签）
            var gsd = Val(text, "galside=");
            if (!string.IsNullOrEmpty(gsd))
            {
                // For "D:\Pics, new" the parts are ["D:\Pics", "new"], so the row opens as a new
                // tab; the flag must be exactly "new" after trimming, and the comparison is
                // case-sensitive.
                var parts = gsd.Split(',').Select(p => p.Trim()).ToArray();
                bool activated = _test!.SideBarForTest.DebugActivate(parts[0], parts.Length > 1 && parts[1] == "new");
                await Task.Delay(500);
                Log($"galside={gsd}：{(activated ? "已激活" : "侧栏里没有这一行")}；标签 {_test.TabBar.Tabs.Count} 个，标签栏{(_test.TabBar.Visible ? "显示" : "隐藏")}，当前标签 {_test.TabBar.SelectedTab?.Title}");
            }

            // galfilter=关键字：走搜索过滤（空串=清掉过滤）
            var gf = Val(text, "galfilter=");
            // The null check, not an emptiness check, lets "galfilter=" with nothing after it pass
            // an empty string, which clears the filter.
            if (gf != null)
            {
                _test!.TestSetSearch(gf);
                await Task.Delay(700);
                Log($"galfilter={gf}：列表 {lv.VirtualListSize} 项；{_test.Gallery.DebugState()}");
            }

            // galpick=文件名：按当前目录下的路径选中列表里的一项
            var gp = Val(text, "galpick=");
            if (!string.IsNullOrEmpty(gp))
            {
                // The file name is joined to the list's current folder; when there is no folder,
                // the name is used as given.
                var dirNow = lv.CurrentDirectory ?? "";
                var path = Path.Combine(dirNow, gp);
                lv.SelectItemByPath(path);
                await Task.Delay(250);
                Log($"galpick={gp}：列表选回 {path}；{_test.Gallery.DebugState()}");
            }

            // galclick=x,y[,ctrl|shift|right|double]：测试实例内点一下
            //   （right=右键，double=双击）
            foreach (var click in Vals(text, "galclick="))
            {
                // Modifiers are read from position 2 onward, and right wins over double, e.g.
                // "100,200,ctrl,double" gives op double with additive "ctrl".
                var p = click.Split(',').Select(s => s.Trim()).ToArray();
                if (p.Length >= 2 && int.TryParse(p[0], out var cx) && int.TryParse(p[1], out var cy))
                {
                    var op = p.Skip(2).Contains("right") ? "right" : p.Skip(2).Contains("double") ? "double" : "click";
                    var additive = string.Join(",", p.Skip(2).Where(x => x == "ctrl" || x == "shift"));
                    Log($"galclick={click}：" + _test!.Gallery.DebugClick(new Point(cx, cy), op, additive));
                    await Task.Delay(250);
                }
                else Log($"galclick={click}：参数不对（x,y[,ctrl|shift|right|double]）");
            }

            // galdrag=x1,y1,x2,y2：测试实例内橡皮筋框选
            var gdr = Val(text, "galdrag=");
            if (gdr != null)
            {
                var p = gdr.Split(',').Select(s => s.Trim()).ToArray();
                // All four coordinates must parse before any point is built; otherwise the usage
                // hint is logged.
                if (p.Length == 4 && p.All(s => int.TryParse(s, out _)))
                {
                    Log($"galdrag={gdr}：" +
                        _test!.Gallery.DebugDrag(new Point(int.Parse(p[0]), int.Parse(p[1])),
                                                 new Point(int.Parse(p[2]), int.Parse(p[3]))));
                    await Task.Delay(250);
                }
                else Log($"galdrag={gdr}：参数不对（x1,y1,x2,y2）");
            }

            // galkey=按键[,ctrl][,shift]：测试实例内模拟按一次键（走 DebugKey）
            foreach (var keyStr in Vals(text, "galkey="))
            {
                // Lowercasing lets "PgDn" or "ESC" match; only the keys listed map to a value, and
                // anything else becomes null and is logged as unknown.
                var p = keyStr.Split(',').Select(s => s.Trim().ToLowerInvariant()).ToArray();
                Keys? key = p[0] switch
                {
                    "left" => Keys.Left,
                    "right" => Keys.Right,
                    "up" => Keys.Up,
                    "down" => Keys.Down,
                    "home" => Keys.Home,
                    "end" => Keys.End,
                    "pgup" => Keys.PageUp,
                    "pgdn" => Keys.PageDown,
                    "space" => Keys.Space,
                    "enter" => Keys.Enter,
                    "f2" => Keys.F2,
                    "esc" => Keys.Escape,
                    "a" => Keys.A,
                    _ => (Keys?)null
                };
                if (key is { } k)
                {
                    // For "a,ctrl", Keys.A is sent with additive "ctrl"; modifiers other than ctrl
                    // and shift are dropped.
                    var additive = string.Join(",", p.Skip(1).Where(x => x == "ctrl" || x == "shift"));
                    Log($"galkey={keyStr}：" + _test!.Gallery.DebugKey(k, additive));
                    await Task.Delay(250);
                }
                else Log($"galkey={keyStr}：未知按键");
            }

            // galtype=字母或路径前缀：打字搜索
            var gT = Val(text, "galtype=");
            // As with galfilter, an empty value is still passed on.
            if (gT != null)
            {
                Log($"galtype={gT}：" + _test!.Gallery.DebugType(gT));
                await Task.Delay(200);
            }

            // galwheel=滚轮格数[,ctrl]：在测试窗口中央滚动
            foreach (var wheel in Vals(text, "galwheel="))
            {
                var p = wheel.Split(',').Select(s => s.Trim()).ToArray();
                // A bad count skips only this entry; ctrl is the only modifier recognised, and the
                // wheel is aimed at the centre of the client area.
                if (!int.TryParse(p[0], out var delta)) { Log($"galwheel={wheel}：参数不对"); continue; }
                var mods = p.Skip(1).Contains("ctrl") ? "ctrl" : "";
                var pt = new Point(_test!.ClientSize.Width / 2, _test.ClientSize.Height / 2);
                Log($"galwheel={wheel}：" + _test.Gallery.DebugWheel(delta, mods, pt));
                await Task.Delay(400);
            }

            // Matched as a bare substring, so galstate needs no value.
            if (text.Contains("galstate"))
                Log($"galstate：{_test!.Gallery.DebugState()}" +
                    $"；VLS={lv.VirtualListSize} 视图={lv.View} 大小={lv.ThumbDip} 文件夹={lv.CurrentDirectory} 列表可见={lv.Visible} 窗口={_test.Width}x{_test.Height}");

            // galshot=标签：截图（带标签）
            var gshot = Val(text, "galshot=");
            if (!string.IsNullOrEmpty(gshot))
            {
                // The extra wait lets pending repaints land before capture; the file is named
                // snapshot_gal_<label>.png, so the same label maps to the same path.
                await Task.Delay(400);
                using var bmp = Program.CaptureWindowReal(_test!);
                var p = Path.Combine(dir, "snapshot_gal_" + gshot + ".png");
                bmp.Save(p, ImageFormat.Png);
                Log($"galshot={gshot}：{p}");
            }
        }
        catch (Exception ex) { Log("!! gal 异常: " + ex); }
    }

    private static void OpenTest()
    {
        // Opening twice is harmless; the existing instance is kept.
        if (_test != null && !_test.IsDisposed)
        {
            Log("galtest=open：测试实例已经开着");
            return;
        }
        _test = new FileManagerWindow(test: true);
        // 放到所有屏幕的右边外面，截完图 galtest=close
        int right = Screen.AllScreens.Max(s => s.Bounds.Right);
        _test.ShowTestNoActivate(new Point(right + 200, 0), new Size(1100, 680));
        Log($"galtest=open：测试实例已建，屏幕外 x={right + 200}，不激活、不进任务栏，不写配置，不替换 FileManager 的单例窗口");
    }

    private static void CloseTest()
    {
        if (_test == null) { Log("galtest=close：没有测试实例"); return; }
        // Even if hiding or disposing fails, the reference is still cleared below, so the next
        // galtest=open builds a fresh instance.
        try { _test.Hide(); _test.Dispose(); }
        catch (Exception ex) { Log("galtest=close 异常: " + ex.Message); }
        _test = null;
        Log("galtest=close：测试实例已关闭");
    }

    private static string? Val(string text, string key)
    {
        // Only the first occurrence counts, matched ordinally and case-sensitively; e.g.
        // "galsize=3;galshot=a" yields "3".
        int p = text.IndexOf(key, StringComparison.Ordinal);
        if (p < 0) return null;
        int s = p + key.Length, e = s;
        while (e < text.Length && text[e] != '\r' && text[e] != '\n' && text[e] != ';') e++;
        return text[s..e].Trim();
    }

    private static System.Collections.Generic.List<string> Vals(string text, string key)
    {
        var list = new System.Collections.Generic.List<string>();
        int from = 0;
        while (from < text.Length)
        {
            int p = text.IndexOf(key, from, StringComparison.Ordinal);
            if (p < 0) break;
            int s = p + key.Length, e = s;
            while (e < text.Length && text[e] != '\r' && text[e] != '\n' && text[e] != ';') e++;
            list.Add(text[s..e].Trim());
            // The search resumes after the value; for an empty value e equals s, which already
            // lies past the key, so the loop always moves forward.
            from = Math.Max(e, s);
        }
        return list;
    }
}
