/*
 * Builds the list of programs the user recently launched. It reads last-run times from the current
 * user's UserAssist registry values, merges in the caller's favourites with their own last-run
 * times, and keeps the latest time for each full path. Load then drops system, installer, temp and
 * own-app paths, anything registered to start automatically, and entries the user hid before their
 * last run. It returns the newest entries first, at most MaxShown of them, and rewrites LastReport
 * with per-bucket counts. Hide saves a path and the current time to a JSON file that LoadHidden
 * reads back; GetIcon and RequestIcon share an icon cache that is filled on background tasks.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace VelteRix.Prototype.UI.Nest {
    // 「最近打开的程序」里那块（应用栏底部），显示最近真正开过的程序。
    // 数据只从 UserAssist 读（只认 GUI 启动、带时间），收藏夹并进来补——不再拿收藏夹当主干；
    // 显示前过滤掉两样东西：系统组件（explorer.exe 这类）和开机自动跑起来的程序
    // （网盘/输入法/杀毒/驱动……），因为「最近打开的」要的是「今天干了什么」，不是「谁陪你开了机」。
    internal static class NestRecentPrograms {
        /// <summary>
        /// A case-insensitive ordinal comparer shared by every path set and dictionary here, so
        /// paths that differ only in letter case count as one program.
        /// </summary>
        private static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;

        // 最多显示这么多个
        private const int MaxShown = 30;

        // 开机后多少分钟内算「开机时段」：诊断报告里单独统计落在这段时间里的开机自启程序
        private const int BootWindowMinutes = 3;

        /// <summary>
        /// The icon cache keyed by path. RequestIcon's background tasks write it and GetIcon reads
        /// it, so it must be a concurrent dictionary.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Bitmap> Icons =
            new(Ci);

        // 异步取图的在飞集合：这个文件还在后台转图就不再开第二个 Task
        private static readonly ConcurrentDictionary<string, byte> IconsLoading = new(Ci);

        /// <summary>
        /// Bare file names that IsSystemOrMisc excludes wherever the file lives, matched
        /// case-insensitively.
        /// </summary>
        private static readonly HashSet<string> SystemNames = new(Ci) {
            "explorer.exe", "cmd.exe", "powershell.exe", "pwsh.exe", "conhost.exe",
        };

        /// <summary>
        /// UserAssist subkeys whose Count values ReadUserAssist enumerates. A subkey that is absent
        /// or unreadable is skipped without affecting the other.
        /// </summary>
        private static readonly string[] UserAssistGuids = {
            "{CEBFF5CD-ACE2-4F4F-9178-9926F41749EA}",
            "{F4E57C4B-2036-45F0-A9AB-443BCFE33D9F}",
        };

        // 诊断报告：每次 Load 更新，按钮「为什么没有？」看这里。
        // 报的是原始记录，不是显示条数：原始记录多少、被排除了多少、
        // 各自因为什么被排除，都靠这个回答
        internal static string LastReport = "";

        /// <summary>
        /// Favourites without a last-run time are ignored. The result is ordered newest first. Any
        /// exception that escapes the per-source guards yields an empty list plus an error line in
        /// LastReport, so callers never see a throw.
        /// </summary>
        internal static List<RecentProgramItem> Load(IReadOnlyList<(string Path, DateTime? LastRun)> favs) {
            // Counters for this one run. ReadUserAssist increments them directly and BuildReport
            // turns them into text.
            Stats st = new();
            List<RecentProgramItem> result = new();
            int rawMapCount = 0;
            try {
                // Keyed case-insensitively by full path, so C:\App\a.exe from UserAssist and
                // c:\app\A.EXE from favourites merge into one entry that carries the later time.
                Dictionary<string, DateTime> map = new(Ci);
                st.RawFav = favs.Count;

                // 只认 GUI 启动、有时间的条目：UserAssist 里命令行/脚本托盘启动的东西一个都没有，
                // 排除了「打开的终归是窗口程序」
                foreach ((string path, DateTime t) in ReadUserAssist(st)) {
                    // The same exe can come back under both UserAssist GUIDs; only the later of
                    // the two times is kept.
                    if (!map.TryGetValue(path, out var cur) || t > cur) {
                        map[path] = t;
                    }
                }

                // 收藏夹并进来，就近过滤：只收 .exe，且文件真的还在
                foreach ((string path, DateTime? lr) in favs) {
                    // A favourite with no time cannot be ordered, so it is skipped without being
                    // counted. NotExe counts only UserAssist rejections, not these.
                    if (!lr.HasValue || string.IsNullOrWhiteSpace(path) ||
                        !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    string full;
                    try {
                        // Normalising makes the key match the full-path form used by UserAssist
                        // and by the autostart sets. A malformed path throws here and is skipped.
                        full = Path.GetFullPath(path);
                    }
                    catch {
                        continue;
                    }

                    // Missing is shared with ReadUserAssist, so the report's figure covers both
                    // sources.
                    if (!File.Exists(full)) {
                        st.Missing++;
                        continue;
                    }

                    DateTime t = lr.Value;
                    if (!map.TryGetValue(full, out var cur) || t > cur) {
                        map[full] = t;
                    }
                }

                // 开机自启清单，显示前过滤用
                HashSet<string> runKeys = ReadRunKeys();
                HashSet<string> startup = ReadStartupFolders();
                HashSet<string> logonTasks = ReadLogonTasks();
                // These set sizes feed only the report. Each reader swallows its own errors and
                // returns a possibly empty set, so a failing source simply filters nothing.
                st.RunCount = runKeys.Count;
                st.StartupCount = startup.Count;
                st.TaskCount = logonTasks.Count;

                // Maps each path to the moment the user hid it. An empty dictionary hides nothing.
                Dictionary<string, DateTime> hidden = LoadHidden();

                // 本次开机时刻 = 现在 − 开机以来经过的毫秒数
                DateTime boot = DateTime.Now.AddMilliseconds(-Environment.TickCount64);
                // The boot moment is now minus the milliseconds since boot. For example, a boot at
                // 08:00:00 gives a window up to 08:03:00 inclusive; the window only splits the
                // autostart count in the report.
                DateTime bootEnd = boot.AddMinutes(BootWindowMinutes);

                // The merged count is captured before filtering and passed to BuildReport.
                rawMapCount = map.Count;

                List<(string Path, DateTime Time)> keep = new();
                foreach ((string path, DateTime time) in
                    map.OrderByDescending(x => x.Value)) {
                    // The checks run in order: system first, then autostart, then hidden. Each
                    // entry lands in exactly one exclusion bucket, the first one it matches.
                    if (IsSystemOrMisc(path)) {
                        st.ExSystem++;
                        continue;
                    }

                    // This is an exact full-path match. A program in any autostart list is
                    // excluded even if the user also opened it by hand later, because only the
                    // path is compared.
                    if (runKeys.Contains(path) || startup.Contains(path) || logonTasks.Contains(path)) {
                        st.ExAutostart++;
                        // This only counts entries for the report; the entry is excluded either
                        // way.
                        if (time >= boot && time <= bootEnd) {
                            st.ExAutostartBoot++;
                        }
                        // The name list is capped at 60 lines to keep the report short, while
                        // ExAutostart still counts every entry.
                        if (st.AutostartNames.Count < 60) {
                            // When a path sits in several lists, the label prefers Run, then the
                            // startup folder, then scheduled tasks.
                            string why = runKeys.Contains(path) ? "Run"
                                : startup.Contains(path) ? "启动文件夹"
                                : "登录类计划任务";
                            st.AutostartNames.Add($"{Path.GetFileName(path)}  [{why}]  {time:MM-dd HH:mm}");
                        }
                        continue;
                    }

                    // An entry is hidden only if its latest run is at or before the hide time. For
                    // example, hidden at 10:00 with a last run at 09:50 means excluded; after a
                    // new run at 10:30 it shows again.
                    if (hidden.TryGetValue(path, out var cut) && time <= cut) {
                        st.ExHidden++;
                        continue;
                    }

                    keep.Add((path, time));
                }

                // Kept counts every survivor before the cut to MaxShown.
                st.Kept = keep.Count;

                // 只显示最靠前的若干个，剩下的不出现
                foreach ((string path, DateTime time) in keep.Take(MaxShown)) {
                    // NameOf may read a version resource from disk, so it runs only for the items
                    // actually displayed.
                    result.Add(new RecentProgramItem {
                        Path = path,
                        Name = NameOf(path),
                        LastRun = time,
                    });
                }

                LastReport = BuildReport(st, rawMapCount, boot, result);
            }
            catch (Exception ex) {
                // Partial results are dropped so the caller gets either the full list or an empty
                // one.
                result.Clear();
                LastReport = "读取失败，按空列表处理：" + ex.Message;
            }

            return result;
        }

        // 诊断报告拼装（为什么没有？）：每个桶报条数，开机自启的名字单独列，最终显示的同样列出来
        private static string BuildReport(Stats st, int mapCount, DateTime boot, List<RecentProgramItem> shown) {
            // Unknown, NotExe and NoData describe UserAssist values only, while Missing spans both
            // sources.
            StringBuilder sb = new();
            sb.AppendLine($"读取时间 {DateTime.Now:yyyy-MM-dd HH:mm:ss}   本次开机时刻 {boot:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"原始记录：UserAssist {st.RawUserAssist} 条，收藏 {st.RawFav} 条");
            sb.AppendLine($"  其中：路径无法识别 {st.Unknown}，不是 .exe {st.NotExe}，文件已不存在 {st.Missing}，无有效数据 {st.NoData}");
            sb.AppendLine($"去重合并后的程序：{mapCount} 个");
            sb.AppendLine($"自启清单：Run/RunOnce {st.RunCount} 个，启动文件夹 {st.StartupCount} 个，登录或启动类计划任务 {st.TaskCount} 个");
            sb.AppendLine($"排除：系统与杂项 {st.ExSystem}；开机自启 {st.ExAutostart}（其中开机后 {BootWindowMinutes} 分钟内 {st.ExAutostartBoot}）；用户已从列表移除 {st.ExHidden}");
            sb.AppendLine($"保留 {st.Kept} 个，显示 {shown.Count} 个（上限 {MaxShown}）");
            sb.AppendLine();
            sb.AppendLine("被排除的开机自启程序（名称 [来源] 最近运行）：");
            foreach (string n in st.AutostartNames) {
                sb.AppendLine("  " + n);
            }
            sb.AppendLine();
            sb.AppendLine("最终显示的前 10 个：");
            // Only the first 10 displayed items are listed, even though up to MaxShown are shown.
            for (int i = 0; i < shown.Count && i < 10; i++) {
                sb.AppendLine($"  {i + 1}. {shown[i].Name}    {shown[i].Path}    {shown[i].LastRun:MM-dd HH:mm}");
            }
            return sb.ToString();
        }

        // ---------------------------------------------------------------
        // 过滤：系统组件 / 安装包与卸载程序 / 自身 / 环境组件 / 临时文件
        // ---------------------------------------------------------------

        private static bool IsSystemOrMisc(string path) {
            // Returns true at the first rule that matches.
            string name = Path.GetFileName(path);

            // The trailing backslash forces a folder-boundary match. With C:\Windows,
            // C:\Windows\notepad.exe matches but C:\WindowsApps\x.exe does not.
            string winRoot = (Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows")
                .TrimEnd('\\') + "\\";
            if (path.StartsWith(winRoot, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            // This also catches System32 and SysWOW64 folders that lie outside the system root.
            if (path.Contains(@"\System32\", StringComparison.OrdinalIgnoreCase) ||
                path.Contains(@"\SysWOW64\", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            // These are substring matches on the file name, so AutoUpdater.exe and MySetupTool.exe
            // are both excluded.
            if (name.Contains("unins", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("setup", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("install", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("update", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            // 自己（调试启动、开发重编）、应用目录下的程序、WebView2
            // 这类环境组件和临时安装器：都不是「自己打开的」
            if (string.Equals(name, "VelteRix.Prototype.exe", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            try {
                // Programs under this app's own folder are excluded. If the path cannot be
                // resolved, only this rule is skipped.
                string appDir = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\') + "\\";
                if (path.StartsWith(appDir, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            catch {
            }

            if (SystemNames.Contains(name)) {
                return true;
            }
            if (name.StartsWith("msedgewebview2", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("msedge_proxy", StringComparison.OrdinalIgnoreCase) ||
                path.Contains(@"EdgeWebView", StringComparison.OrdinalIgnoreCase) ||
                path.Contains(@"\EdgeCore\", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
            if (path.Contains(@"\Temp\", StringComparison.OrdinalIgnoreCase) ||
                path.Contains(".tmp", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            return false;
        }

        // ---------------------------------------------------------------
        // UserAssist
        // ---------------------------------------------------------------

        private static List<(string Path, DateTime Time)> ReadUserAssist(Stats st) {
            // Each value name goes through these steps: ROT13 decode, resolve to an absolute path,
            // require .exe, require an existing file, require binary data, then require a positive
            // time. Each rejection bumps one counter and moves on.
            List<(string, DateTime)> list = new();

            foreach (string guid in UserAssistGuids) {
                try {
                    using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist\" + guid + @"\Count",
                        false
                    );

                    if (key == null) {
                        continue;
                    }

                    foreach (string name in key.GetValueNames()) {
                        // This counts before any check, so RawUserAssist minus this method's
                        // rejection counts equals the entries returned.
                        st.RawUserAssist++;
                        try {
                            // The value names are stored ROT13-encoded; Rot13 restores the
                            // readable path before it is resolved.
                            string? p = ResolveUaPath(Rot13(name));

                            if (p == null) {
                                st.Unknown++;
                                continue;
                            }

                            if (!p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
                                st.NotExe++;
                                continue;
                            }

                            p = Path.GetFullPath(p);
                            if (!File.Exists(p)) {
                                st.Missing++;
                                continue;
                            }

                            // At least 68 bytes are required so the 8-byte read at offset 60
                            // (bytes 60 to 67) stays inside the array.
                            if (key.GetValue(name) is not byte[] data || data.Length < 68) {
                                st.NoData++;
                                continue;
                            }

                            // The value is read as a FILETIME (100-ns ticks since 1601 UTC) and
                            // converted to local time below. Zero or negative means no recorded
                            // time.
                            long ticks = BitConverter.ToInt64(data, 60);
                            if (ticks <= 0) {
                                st.NoData++;
                                continue;
                            }

                            list.Add((p, DateTime.FromFileTimeUtc(ticks).ToLocalTime()));
                        }
                        catch {
                            // 单条解析不了就跳过这一条，别让一条坏记录废掉整批读取
                            st.Unknown++;
                        }
                    }
                }
                catch {
                    // 这个 GUID 子键读不了就跳过它，不影响另一个
                }
            }

            return list;
        }

        /// <summary>
        /// Rotates each ASCII letter 13 places within its case and leaves every other character
        /// alone, so applying it twice restores the input. For example, "Cebtenz" becomes
        /// "Program".
        /// </summary>
        private static string Rot13(string s) {
            char[] a = s.ToCharArray();

            for (int i = 0; i < a.Length; i++) {
                char c = a[i];

                if (c >= 'a' && c <= 'z') {
                    // Worked example: 'x' is 23, and (23+13)%26 = 10, which gives 'k'.
                    a[i] = (char)('a' + ((c - 'a' + 13) % 26));
                }
                else if (c >= 'A' && c <= 'Z') {
                    a[i] = (char)('A' + ((c - 'A' + 13) % 26));
                }
            }

            return new string(a);
        }

        // 已知文件夹字典懒加载，第一次用到才建
        private static Dictionary<string, string>? _knownFolders;

        /// <summary>
        /// The dictionary is built on first use and reused after that; the environment variables
        /// are read at that moment.
        /// </summary>
        private static Dictionary<string, string> KnownFolders =>
            _knownFolders ??= BuildKnownFolders();

        /// <summary>
        /// Maps the braced prefixes found in decoded UserAssist names to local folders. A missing
        /// environment variable leaves an empty string, which ResolveUaPath treats as unknown.
        /// </summary>
        private static Dictionary<string, string> BuildKnownFolders() {
            static string Env(string n) => Environment.GetEnvironmentVariable(n) ?? "";
            string systemRoot = Env("SystemRoot");
            string programFiles = Env("ProgramFiles");

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                ["{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}"] = Environment.GetFolderPath(Environment.SpecialFolder.System),
                ["{D65231B0-B2F1-4857-A4CE-A8E7C6EA7D27}"] = (systemRoot.Length > 0 ? Path.Combine(systemRoot, "SysWOW64") : ""),
                ["{7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E}"] = Env("ProgramFiles(x86)"),
                ["{6D809377-6AF0-444B-8957-A3773F02200E}"] = programFiles,
                ["{905E63B6-C1BF-494E-B29C-65B732D3D21A}"] = programFiles,
                ["{F38BF404-1D43-42F2-9305-67DE0B28FC23}"] = systemRoot,
                ["{0139D44E-6AFE-49F2-8690-3DAFCAE6FFB8}"] = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                ["{A77F5D77-2E2B-44C3-A6A2-ABA601054A51}"] = Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                ["{F1B32785-6FBA-4FCF-9D55-7B8E7F157091}"] = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ["{3EB685DB-65F9-4CF6-A03A-E3EF65729F3D}"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                ["{5E6C858F-0E22-4760-9AFE-EA3317B67173}"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ["{62AB5D82-FDC1-4DC3-A9DD-070D1D495D97}"] = Env("ProgramData"),
                ["{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}"] = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            };
        }

        /// <summary>
        /// Two shapes are accepted: a braced id followed by a remainder, or a drive-letter absolute
        /// path. Anything else returns null and is counted as Unknown. For example, an id mapped to
        /// C:\Program Files plus \App\a.exe gives C:\Program Files\App\a.exe.
        /// </summary>
        private static string? ResolveUaPath(string decoded) {
            if (decoded.Length == 0) {
                return null;
            }

            if (decoded[0] == '{') {
                int bang = decoded.IndexOf('}');
                if (bang < 0) {
                    return null;
                }

                // The id keeps both braces so it matches the dictionary keys.
                string id = decoded[0..(bang + 1)].ToUpperInvariant();
                // Leading backslashes are stripped so Path.Combine does not treat the remainder as
                // rooted and throw away baseDir.
                string rest = decoded[(bang + 1)..].TrimStart('\\');

                if (!KnownFolders.TryGetValue(id, out var baseDir) ||
                    string.IsNullOrEmpty(baseDir)) {
                    return null;
                }

                // An id with nothing after it names a folder, not a program.
                return rest.Length == 0 ? null : Path.Combine(baseDir, rest);
            }

            // "C:\Tools\a.exe" and "D:/x.exe" pass through unchanged; UNC and relative names are
            // rejected.
            if (decoded.Length > 2 && char.IsLetter(decoded[0]) && decoded[1] == ':' &&
                (decoded[2] == '\\' || decoded[2] == '/')) {
                return decoded;
            }

            return null;
        }

        // ---------------------------------------------------------------
        // 开机自启（用来把这些程序排到「最近打开的」外面）
        // ---------------------------------------------------------------

        private static HashSet<string> ReadRunKeys() {
            // Covers both hives times four subkeys. Each value's command line is reduced to an exe
            // path, and unreadable keys or values are skipped silently.
            HashSet<string> set = new(Ci);

            string[] subs = {
                @"Software\Microsoft\Windows\CurrentVersion\Run",
                @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
                @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
                @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce",
            };

            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine }) {
                foreach (string sub in subs) {
                    try {
                        using RegistryKey? key = hive.OpenSubKey(sub, false);
                        if (key == null) {
                            continue;
                        }
                        foreach (string name in key.GetValueNames()) {
                            try {
                                // A non-string value becomes null through the as cast, and
                                // ExtractExePath returns null for it.
                                string? p = ExtractExePath(key.GetValue(name) as string);
                                if (p != null) {
                                    set.Add(p);
                                }
                            }
                            catch {
                            }
                        }
                    }
                    catch {
                    }
                }
            }

            return set;
        }

        /// <summary>
        /// Scans only the top level of the per-user and all-users startup folders. Shortcuts are
        /// resolved to their targets, .exe files are taken as they are, and all other files are
        /// ignored.
        /// </summary>
        private static HashSet<string> ReadStartupFolders() {
            HashSet<string> set = new(Ci);

            string[] folders = {
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            };

            foreach (string folder in folders) {
                try {
                    if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) {
                        continue;
                    }
                    foreach (string f in Directory.EnumerateFiles(folder)) {
                        try {
                            string? target = null;
                            if (f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) {
                                target = ReadLnkTarget(f);
                            }
                            else if (f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
                                target = f;
                            }
                            if (string.IsNullOrWhiteSpace(target)) {
                                continue;
                            }
                            // The target may contain environment variables, so it is expanded and
                            // normalised to match the other sets. Only exe targets are kept, so a
                            // shortcut to a .bat file is dropped.
                            string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(target));
                            if (full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
                                set.Add(full);
                            }
                        }
                        catch {
                        }
                    }
                }
                catch {
                }
            }

            return set;
        }

        /// <summary>
        /// Uses late-bound COM through the WScript.Shell ProgID: CreateShortcut, then the
        /// TargetPath property. Any failure returns null, and finally releases both COM objects
        /// even on early returns.
        /// </summary>
        private static string? ReadLnkTarget(string lnkPath) {
            object? shell = null;
            object? sc = null;
            try {
                Type? t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) {
                    return null;
                }
                shell = Activator.CreateInstance(t);
                if (shell == null) {
                    return null;
                }
                sc = t.InvokeMember(
                    "CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    shell,
                    new object[] { lnkPath }
                );
                if (sc == null) {
                    return null;
                }
                return sc.GetType().InvokeMember(
                    "TargetPath",
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    sc,
                    null
                ) as string;
            }
            catch {
                return null;
            }
            finally {
                if (sc != null) {
                    try {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(sc);
                    }
                    catch {
                    }
                }
                if (shell != null) {
                    try {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
                    }
                    catch {
                    }
                }
            }
        }

        // 登录 / 启动时触发的计划任务动作路径
        private static HashSet<string> ReadLogonTasks() {
            // Runs schtasks for verbose CSV without a header, keeps rows whose Schedule Type
            // mentions logon or startup, and extracts the exe from Task To Run. The outer catch
            // returns whatever was collected so far.
            HashSet<string> set = new(Ci);
            try {
                // schtasks 按本机 OEM 代页出输出，按 UTF-8 读会乱码，认不出「登录」这类计划类型。
                // 注册 CodePagesEncodingProvider 后取 OEM 代页解码
                try {
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                }
                catch {
                }
                Encoding enc;
                try {
                    enc = Encoding.GetEncoding(
                        System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                }
                catch {
                    // If the OEM code page is unavailable, the default encoding is used and the
                    // Chinese schedule words may not match.
                    enc = Encoding.Default;
                }
                ProcessStartInfo psi = new("schtasks.exe", "/query /fo CSV /v /nh");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.StandardOutputEncoding = enc;

                using Process? proc = Process.Start(psi);
                if (proc == null) {
                    return set;
                }
                // Reading starts before the wait so the child cannot block on a full output pipe
                // while this code waits for it to exit.
                Task<string> read = proc.StandardOutput.ReadToEndAsync();
                // After an 8-second limit the process is killed and an empty set is returned.
                if (!proc.WaitForExit(8000)) {
                    try {
                        proc.Kill();
                    }
                    catch {
                    }
                    return set;
                }
                // 读取超时就不等了
                if (!read.Wait(3000)) {
                    return set;
                }

                // SplitCsv drops the \r left behind by splitting on \n, and a blank line fails the
                // column-count check.
                foreach (string line in read.Result.Split('\n')) {
                    List<string> cols = SplitCsv(line);
                    // 计划任务 CSV：Task To Run=[8]，Schedule Type=[18]
                    if (cols.Count < 19) {
                        continue;
                    }
                    // The match is deliberately loose: "At logon" matches "log" and "At system
                    // start up" matches "start".
                    string sched = cols[18];
                    // 登录时 / 启动时 类触发都算开机自启（中英文）
                    if (!(sched.Contains("log", StringComparison.OrdinalIgnoreCase) ||
                          sched.Contains("start", StringComparison.OrdinalIgnoreCase) ||
                          sched.Contains("登录") ||
                          sched.Contains("启动"))) {
                        continue;
                    }
                    string? p = ExtractExePath(cols[8]);
                    if (p != null) {
                        set.Add(p);
                    }
                }
            }
            catch {
            }

            return set;
        }

        /// <summary>
        /// A quote toggles quoted mode and is itself dropped, so a doubled quote vanishes. Example:
        /// a,"b,c",d gives three fields: a, b,c and d.
        /// </summary>
        private static List<string> SplitCsv(string line) {
            List<string> list = new();
            StringBuilder cur = new();
            bool q = false;

            // 双引号里的逗号属于字段内容；引号外的逗号才分格
            foreach (char c in line) {
                if (c == '"') {
                    q = !q;
                }
                else if (c == ',' && !q) {
                    list.Add(cur.ToString());
                    cur.Clear();
                }
                else if (c != '\r' && c != '\n') {
                    cur.Append(c);
                }
            }

            list.Add(cur.ToString());
            return list;
        }

        // 命令行里抠出 exe 路径（带引号的优先，否则截到 .exe）
        private static string? ExtractExePath(string? cmd) {
            // Example: "C:\Program Files\App\app.exe" --min gives C:\Program Files\App\app.exe,
            // and unquoted C:\Tools\app.exe -s is cut right after .exe. Variables such as
            // %ProgramFiles% are expanded.
            if (string.IsNullOrWhiteSpace(cmd)) {
                return null;
            }

            string s = cmd.Trim();
            string? path = null;

            if (s.StartsWith('"')) {
                int end = s.IndexOf('"', 1);
                // end > 1 rejects an empty pair of quotes and also a missing closing quote, where
                // IndexOf returns -1.
                if (end > 1) {
                    path = s[1..end];
                }
            }
            else {
                // The cut is at the first ".exe" found, case-insensitively.
                int i = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (i >= 0) {
                    path = s[0..(i + 4)];
                }
            }

            if (string.IsNullOrWhiteSpace(path)) {
                return null;
            }

            path = Environment.ExpandEnvironmentVariables(path.Trim());
            // A quoted target that is not an exe, such as "C:\x\run.bat", yields null.
            if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
                return null;
            }

            try {
                // A relative result is resolved against this process's current directory.
                return Path.GetFullPath(path);
            }
            catch {
                return null;
            }
        }

        // ---------------------------------------------------------------
        // 显示用
        // ---------------------------------------------------------------

        private static string NameOf(string path) {
            // Prefers the trimmed file description from the version resource and falls back to the
            // file name without extension when that is empty or unreadable.
            try {
                string d = FileVersionInfo.GetVersionInfo(path).FileDescription?.Trim() ?? "";
                if (d.Length > 0) {
                    return d;
                }
            }
            catch {
            }

            return Path.GetFileNameWithoutExtension(path);
        }

        // ---------------------------------------------------------------
        // 「不再显示」名单：用户点叉 = 这个程序从「最近打开的」里藏掉。
        // 不碰注册表，只记一份自己的名单。
        // 记的是那时刻的时间：之后它再跑一次、运行时间更新了，就还会冒出来——
        // 那就是「最近真的又开了」。记成纯路径的话，藏一次永久消失，那不是「最近打开」
        // ---------------------------------------------------------------

        private static string HiddenFile() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelviDex", "recent_programs_hidden.json");

        /// <summary>
        /// A missing, unreadable or malformed file yields an empty dictionary. The deserialized
        /// result is copied into a case-insensitive dictionary so lookups match Load's keys.
        /// </summary>
        private static Dictionary<string, DateTime> LoadHidden() {
            try {
                string p = HiddenFile();
                if (!File.Exists(p)) {
                    return new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                }

                Dictionary<string, DateTime>? d = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(
                    File.ReadAllText(p));
                return d != null
                    ? new Dictionary<string, DateTime>(d, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            }
            catch {
                return new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Rewrites the whole file. The path is normalised to match Load's keys, and the current
        /// time is stored, so the program reappears only after it runs again. Errors are swallowed.
        /// </summary>
        internal static void Hide(string path) {
            try {
                Dictionary<string, DateTime> d = LoadHidden();
                d[Path.GetFullPath(path)] = DateTime.Now;

                string p = HiddenFile();
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                File.WriteAllText(p, JsonSerializer.Serialize(d));
            }
            catch {
            }
        }

        // 取已缓存的图标，没有就返回 null
        internal static Bitmap? GetIcon(string path) {
            // Returns null both while the icon is not loaded yet and after a failed load.
            return Icons.TryGetValue(path, out var b) ? b : null;
        }

        // 后台取指定路径的图标：完成后调 onReady，由调用方失效布局和重绘。
        internal static void RequestIcon(string path, Action onReady) {
            // TryAdd acts as the gate: only the caller that inserts the path starts a task, and
            // concurrent requests for the same path return immediately.
            if (Icons.ContainsKey(path) || !IconsLoading.TryAdd(path, 0)) {
                return; // 已有图标或正在转
            }

            // The work and onReady run on a thread-pool thread, not on the caller's thread.
            Task.Run(() => {
                Bitmap? b = null;
                try {
                    using Icon? ico = Icon.ExtractAssociatedIcon(path);
                    if (ico != null) {
                        b = ico.ToBitmap();
                    }
                }
                catch {
                    // 拿不到就按无图标处理；Icons 里填一个 null，这条路径不再重复去转
                }

                // The icon is stored before the in-flight mark is removed; otherwise a request
                // arriving in between could pass both checks and start a second load.
                Icons[path] = b!;
                IconsLoading.TryRemove(path, out _);

                try {
                    // Exceptions thrown by the callback are swallowed inside the task.
                    onReady();
                }
                catch {
                }
            });
        }

        /// <summary>
        /// Holds mutable counters for a single Load run. The Raw, Unknown, NotExe, Missing and
        /// NoData fields describe the input, the Ex fields count exclusions, and Run, Startup and
        /// TaskCount hold the sizes of the autostart sets.
        /// </summary>
        private sealed class Stats {
            public int RawUserAssist;
            public int RawFav;
            public int Unknown;
            public int NotExe;
            public int Missing;
            public int NoData;
            public int ExSystem;
            public int ExAutostart;
            public int ExAutostartBoot;
            public int ExHidden;
            public int Kept;
            public int RunCount;
            public int StartupCount;
            public int TaskCount;
            /// <summary>
            /// Holds formatted lines for excluded autostart entries, filled by Load up to 60 lines.
            /// </summary>
            public readonly List<string> AutostartNames = new();
        }
    }
}
