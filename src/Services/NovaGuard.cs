/*
 * Decides whether a path may be relocated, deleted, bulk-cleaned or moved as a single file,
 * returning a readable refusal reason, or null when allowed. The checks share a lazily built list
 * of protected roots taken from special folders and environment variables. Each root guards either
 * itself and its ancestors, or its whole subtree. Fixed name tables cover drive roots, Program
 * Files, ProgramData and cache folders. Every comparison goes through Norm and ignores case.
 * WhyNotDelete runs WhyNotRelocate first and then adds the user library folders.
 */
using System.Security.Principal;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 整理助手的「安全护栏」：判断哪些路径不能搬、不能删、不能一键清空、不能单独挪。
///
/// 1. <see cref="WhyNotRelocate"/>：这些地方不让搬（系统数据、程序本体、用户主目录等）；
/// 2. <see cref="WhyNotDelete"/>：这些地方不让删（比搬严，比如你的文档文件夹本身）；
/// 3. <see cref="WhyNotClean"/>：只有已知缓存目录才允许一键清空；
/// 4. <see cref="WhyNotMoveFile"/>：单独挪一个文件时的检查。
/// </summary>
internal static class NovaGuard
{
    /// <summary>
    /// GetFolderPath failures become "". Callers treat an empty path as an absent folder and skip
    /// it; IsInside and SamePath also return false for it.
    /// </summary>
    private static string F(Environment.SpecialFolder f)
    {
        try
        {
            return Environment.GetFolderPath(f);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// These three properties look the folder up again on every access.
    /// </summary>
    public static string UserProfile
    {
        get
        {
            return F(Environment.SpecialFolder.UserProfile);
        }
    }

    public static string LocalAppData
    {
        get
        {
            return F(Environment.SpecialFolder.LocalApplicationData);
        }
    }

    public static string RoamingAppData
    {
        get
        {
            return F(Environment.SpecialFolder.ApplicationData);
        }
    }

    public static bool IsElevated
    {
        get
        {
            try
            {
                // Any failure reading the current token is reported as not elevated.
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// 受保护的目录：(规范化路径, 原因, 是否整棵目录树都护)。
    /// </summary>
    private static readonly Lazy<List<(string, string, bool)>> _roots = new(BuildRoots);

    /// <summary>
    /// The Lazy builds the list once on first use, so special folders and environment variables are
    /// read a single time per process.
    /// </summary>
    private static List<(string path, string reason, bool deep)> Roots() => _roots.Value;

    private static List<(string, string, bool)> BuildRoots()
    {
        var list = new List<(string, string, bool)>();
        var up = UserProfile;
        // users is the parent of the profile folder, e.g. C:\Users for C:\Users\xx. It stays empty
        // when the profile is unknown.
        var users = string.IsNullOrEmpty(up) ? "" : Path.GetDirectoryName(up) ?? "";
        var local = LocalAppData;
        var roam = RoamingAppData;
        // deep = true 时整个目录树都护，否则只护目录本身和包含它的上层目录。
        void R(string p, string reason, bool deep = false)
        {
            // Blank paths are dropped here, so a missing special folder or an unset OneDrive
            // variable adds no entry.
            if (string.IsNullOrWhiteSpace(p))
            {
                return;
            }

            list.Add((Norm(p), reason, deep));
        }

        // —— 系统数据和总目录 ——
        R(F(Environment.SpecialFolder.Windows), "这是 Windows 系统目录", true);
        // Program Files is not deep, so a program folder inside it passes the roots loop. It is
        // then judged by the Program Files name checks in WhyNotRelocate.
        R(F(Environment.SpecialFolder.ProgramFiles), "这是所有软件的安装总目录");
        R(F(Environment.SpecialFolder.ProgramFilesX86), "这是所有软件的安装总目录");
        R(F(Environment.SpecialFolder.CommonApplicationData), "这是所有软件共用的数据目录（ProgramData）");
        R(users, "这是所有用户的总目录");
        R(up, "这是你的用户主目录");
        if (!string.IsNullOrEmpty(up))
        {
            R(Path.Combine(up, "AppData"), "这是所有软件数据的总目录");
            R(Path.Combine(up, "AppData", "LocalLow"), "这是软件数据总目录（LocalLow）");
        }

        R(roam, "这是软件数据总目录（Roaming）");
        R(local, "这是软件数据总目录（Local）");
        R(F(Environment.SpecialFolder.DesktopDirectory), "这是桌面，天才猫正在管理它");

        // 整棵目录树都护的数据目录
        if (!string.IsNullOrEmpty(local))
        {
            R(Path.Combine(local, "Packages"), "这是 Windows 商店应用的数据，搬走后这些应用会打不开", true);
            R(Path.Combine(local, "Microsoft"), "这是 Windows 和微软组件的数据（登录凭据、开始菜单、OneDrive 等）", true);
            R(Path.Combine(local, "MelviDex"), "这是天才猫自己的数据", true);
            // Both temp roots have reasons containing 临时. WhyNotMoveFile relies on that wording to
            // exempt them.
            R(Path.Combine(local, "Temp"), "这是临时文件夹：可以清理，不需要搬", true);
        }

        if (!string.IsNullOrEmpty(roam))
        {
            R(Path.Combine(roam, "Microsoft"), "这是 Windows 和微软组件的数据", true);
        }

        try
        {
            R(Path.GetTempPath(), "这是临时文件夹：可以清理，不需要搬", true);
        }
        catch
        {
        }

        // 本软件自己
        R(AppContext.BaseDirectory, "这是天才猫自己的程序目录", true);
        try
        {
            // The executable's folder is added as well as AppContext.BaseDirectory, since the two
            // can differ. A duplicate entry only repeats the same reason.
            R(Path.GetDirectoryName(Environment.ProcessPath ?? ""), "这是天才猫自己的程序目录", true);
        }
        catch
        {
        }

        // OneDrive 云盘同步目录
        foreach (var envName in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            R(Environment.GetEnvironmentVariable(envName), "这是 OneDrive 同步目录，请在 OneDrive 设置里改位置", true);
        }

        // 所有用户总目录下的特殊目录：
        // 「Default」是新用户模板、「Public」是系统公用目录、「All Users」是指向 ProgramData 的旧式链接
        if (!string.IsNullOrEmpty(users))
        {
            R(Path.Combine(users, "Default"), "这是新用户模板", true);
            R(Path.Combine(users, "Public"), "这是公用用户目录");
            R(Path.Combine(users, "All Users"), "这是系统链接目录", true);
        }

        // 程序安装目录里的系统子目录
        var pf = F(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrEmpty(pf))
        {
            R(Path.Combine(pf, "WindowsApps"), "这是 Windows 商店应用的安装目录", true);
            R(Path.Combine(pf, "Common Files"), "这是很多软件共用的组件", true);
        }

        var pf86 = F(Environment.SpecialFolder.ProgramFilesX86);
        if (!string.IsNullOrEmpty(pf86))
        {
            R(Path.Combine(pf86, "Common Files"), "这是很多软件共用的组件", true);
        }

        var pd = F(Environment.SpecialFolder.CommonApplicationData);
        if (!string.IsNullOrEmpty(pd))
        {
            R(Path.Combine(pd, "Microsoft"), "这是 Windows 组件的数据（Defender、密钥等）", true);
        }

        // Order matters: every check returns the reason of the first entry that matches.
        return list;
    }

    /// <summary>
    /// 规范化路径，用来比较——去掉尾部斜杠、补全相对路径、识别盘符。
    /// （盘根目录保留尾部斜杠，不能变成 ""）
    /// </summary>
    internal static string Norm(string path)
    {
        // Spaces and surrounding quotes are removed first, so a pasted quoted path compares equal
        // to the bare one.
        var p = (path ?? "").Trim().Trim('"');
        // 「C:」这种写法不是「归一化路径」，必须在 GetFullPath 之前就变成盘根 C:\。
        if (p.Length == 2 && p[1] == ':' && char.IsLetter(p[0]))
        {
            var upper = char.ToUpperInvariant(p[0]);
            return upper + @":\";
        }

        try
        {
            var full = Path.GetFullPath(p);
            return full.Length > 3 ? full.TrimEnd(Path.DirectorySeparatorChar) : full;
        }
        catch
        {
            // If GetFullPath rejects the input, the trimmed text is used as is, so only literally
            // equal strings still match.
            return p.Length > 3 ? p.TrimEnd(Path.DirectorySeparatorChar) : p;
        }
    }

    /// <summary>两条路径是不是同一个地方</summary>
    public static bool SamePath(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
        {
            return false;
        }

        return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>路径在某个目录里面（不含目录本身）：<c>C:\Users\xx</c> 在 <c>C:\Users</c> 里面。</summary>
    public static bool IsInside(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        var p = Norm(path);
        var r = Norm(root);
        // The separator is appended so a sibling with a shared prefix does not count: C:\UsersOld
        // does not start with C:\Users\. A drive root like C:\ already ends with one.
        if (!r.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            r += Path.DirectorySeparatorChar;
        }

        // The length test excludes the root itself; IsSameOrInside adds it back through SamePath.
        return p.Length > r.Length && p.StartsWith(r, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSameOrInside(string path, string root) => SamePath(path, root) || IsInside(path, root);

    /// <summary>返回不能搬的原因；可以搬就返回 null</summary>
    public static string WhyNotRelocate(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "路径是空的";
        }

        var p = Norm(path);
        var rootPath = Path.GetPathRoot(p) ?? "";
        // Any normalized path of three characters or fewer, such as C:\, counts as a whole disk.
        if (SamePath(p, rootPath) || p.Length <= 3)
        {
            return "这是整个磁盘";
        }

        var name = Path.GetFileName(p);
        // 盘根下的系统保留目录 / 文件
        if (SamePath(Path.GetDirectoryName(p), rootPath))
        {
            // This name test applies only to entries directly under a drive root. It refuses
            // ReservedNames and any name starting with $.
            if (name.StartsWith("$") || ReservedNames.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                return "这是系统保留的目录";
            }
        }

        var loc = LocalAppData;
        // For each root in list order: the root itself is refused with its own reason. A folder
        // containing it is refused, naming the root's last component. For deep roots, anything
        // below the root is refused too.
        foreach (var (rootPathNorm, reason, deep) in Roots())
        {
            if (SamePath(p, rootPathNorm))
            {
                return reason;
            }

            if (IsInside(rootPathNorm, p))
            {
                return $"里面包含重要目录（{ShortName(rootPathNorm)}：{reason.Replace("这是", "")}）";
            }

            // deep 的整棵目录树都护（Edge 的数据除外）
            if (deep && IsInside(p, rootPathNorm))
            {
                // LocalAppData\Microsoft is deep, so without this exemption Edge's data under it
                // could never be relocated. When LocalAppData is unknown, there is no exemption.
                if (string.IsNullOrEmpty(loc) || !IsSameOrInside(p, Path.Combine(loc, "Microsoft", "Edge")))
                {
                    return reason;
                }
            }
        }

        var pf = F(Environment.SpecialFolder.ProgramFiles);
        var pf86 = F(Environment.SpecialFolder.ProgramFilesX86);
        foreach (var pf2 in new[] { pf, pf86 })
        {
            // Only immediate children of Program Files and Program Files (x86) are name-checked.
            // Names starting with Windows, or listed in SystemComponentNames, are refused; deeper
            // folders pass.
            if (string.IsNullOrEmpty(pf2) || !SamePath(Path.GetDirectoryName(p), pf2))
            {
                continue;
            }

            if (name.StartsWith("Windows", StringComparison.OrdinalIgnoreCase))
            {
                return "这是系统组件 / 驱动 / 运行库，搬走后系统更新可能失败、软件可能打不开";
            }

            if (SystemComponentNames.Contains(name))
            {
                return "这是系统组件 / 驱动 / 运行库，搬走后系统更新可能失败、软件可能打不开";
            }
        }

        var pd = F(Environment.SpecialFolder.CommonApplicationData);
        // ProgramData's immediate children get the same kind of check against
        // ProgramDataSystemNames.
        if (!string.IsNullOrEmpty(pd) && SamePath(Path.GetDirectoryName(p), pd) && ProgramDataSystemNames.Contains(name))
        {
            return "这是系统或驱动的公共数据";
        }

        try
        {
            // A folder holding the app's own executable is refused wherever it is installed. If
            // the path cannot be probed, this check is skipped.
            if (File.Exists(Path.Combine(p, "VelteRix.Prototype.exe")))
            {
                return "这是天才猫桌面的安装目录";
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>比搬迁严——搬走好歹还是你的东西，删了就恢复不了</summary>
    public static string WhyNotDelete(string path)
    {
        // Anything that may not be relocated may not be deleted either, and the relocation reason
        // is returned unchanged.
        var guard = WhyNotRelocate(path);
        if (guard != null)
        {
            return guard;
        }

        var p = Norm(path);
        // 文档、下载……这些目录本身不能整个删掉
        foreach (var (libPath, libName) in UserLibraries())
        {
            // Only a library folder itself matches here. Files and subfolders inside Documents or
            // Downloads pass this check.
            if (SamePath(p, libPath))
            {
                return $"这是你的「{libName}」文件夹本身，不能整个删掉";
            }
        }

        return null;
    }

    /// <summary>
    /// 一键清空缓存比单独搬文件更严——
    /// 这里是一次性把一个整目录的东西都清掉；只有明确是临时目录或已知缓存目录名的才允许，
    /// 其它一律拒绝。
    /// </summary>
    public static string WhyNotClean(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "路径是空的";
        }

        var p = Norm(path);
        var rootPath = Path.GetPathRoot(p) ?? "";
        if (SamePath(p, rootPath) || p.Length <= 3)
        {
            return "这是整个磁盘";
        }

        // Refused up front because folders inside the global npm folder may be named cache, and
        // would otherwise pass the suffix allowlist at the end.
        if (IsSameOrInside(p, Path.Combine(RoamingAppData, "npm")))
        {
            return "这里装的是全局安装的 npm 命令行工具，不是缓存（缓存在 AppData\\Local\\npm-cache）";
        }

        // 临时目录是能清的，要放在后面拒绝判断的前面
        var temp = "";
        try
        {
            // If the temp path cannot be read, temp stays empty and IsSameOrInside returns false
            // for it. Only LocalAppData\Temp then remains allowed.
            temp = Norm(Path.GetTempPath());
        }
        catch
        {
        }

        // This allowance must come before the roots loop, because both temp folders are protected
        // roots themselves and would be refused there.
        if (IsSameOrInside(p, temp) || IsSameOrInside(p, Path.Combine(LocalAppData, "Temp")))
        {
            return null;
        }

        // 绝对不能清空的：受保护目录本身和包含它们的上层目录
        foreach (var (rootPathNorm, reason, deep) in Roots())
        {
            // Unlike WhyNotRelocate, being below a deep root is not refused here. A cache folder
            // under LocalAppData\Microsoft can still reach the allowlist.
            if (SamePath(p, rootPathNorm) || IsInside(rootPathNorm, p))
            {
                return reason;
            }
        }

        // 用户数据目录（文档、下载、视频等）里面的东西
        foreach (var (libDir, libName) in UserLibraries())
        {
            // Everything inside a user library is refused, even folders named like caches.
            if (IsSameOrInside(p, libDir))
            {
                return $"这是你的「{libName}」里的东西，不能一键清空";
            }
        }

        // Windows 目录——真正的 Temp / 下载缓存除外
        var low = p.ToLowerInvariant().Replace(Path.DirectorySeparatorChar, '\\');
        var win = F(Environment.SpecialFolder.Windows);
        if (IsSameOrInside(p, win))
        {
            // Inside the Windows folder, only Temp and SoftwareDistribution\Download can be
            // cleaned. Everything else there is refused before the allowlist runs.
            if (IsSameOrInside(p, Path.Combine(win, "Temp")) || IsSameOrInside(p, Path.Combine(win, @"SoftwareDistribution\Download")))
            {
                return null;
            }

            return "这是 Windows 系统目录";
        }

        // 只有明确是已知缓存目录名的才允许
        foreach (var suffix in CacheSuffixes)
        {
            // Every suffix starts with a backslash, so it matches whole folder names only.
            // ...\Foo\Cache and ...\Foo\Cache\Data pass, but ...\Foo\CacheData does not.
            if (low.EndsWith(suffix, StringComparison.Ordinal) || low.Contains(suffix + "\\", StringComparison.Ordinal))
            {
                return null;
            }
        }

        // Any path that reaches this point is refused.
        return "不在已知的缓存目录名单里，为了安全不一键清空";
    }

    /// <summary>
    /// 单独挪一个文件时的检查：系统保留文件、Windows 目录里的文件、
    /// 软件数据目录里的虚拟硬盘、整棵受护目录树里的文件都不挪（临时目录除外）。
    /// </summary>
    public static string WhyNotMoveFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "路径是空的";
        }

        var p = Norm(path);
        var name = Path.GetFileName(p);
        // Unlike in WhyNotRelocate, reserved names match wherever the file sits, so a pagefile.sys
        // in any folder is refused.
        if (ReservedNames.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            return "这是系统文件";
        }

        if (IsInside(p, F(Environment.SpecialFolder.Windows)))
        {
            return "这是 Windows 系统文件";
        }

        // 虚拟硬盘：WSL / Hyper-V / Docker 这类要用另一条路
        var ext = Path.GetExtension(p).ToLowerInvariant();
        // Virtual disks are refused only inside LocalAppData, Roaming or ProgramData. The same
        // file elsewhere may be moved.
        if (ext is ".vhdx" or ".vhd" or ".avhdx" or ".vmdk" or ".vdi")
        {
            if (IsInside(p, LocalAppData) || IsInside(p, RoamingAppData) || IsInside(p, F(Environment.SpecialFolder.CommonApplicationData)))
            {
                return "这是虚拟机 / WSL / Docker 的虚拟硬盘，直接挪走软件会打不开。请在对应软件里改存放位置（比如 Docker 设置、wsl --export / --import）";
            }
        }

        // 整棵受护目录树里的条目不单独挪
        foreach (var (rootPathNorm, reason, deep) in Roots().Where(r => r.deep))
        {
            if (!IsInside(p, rootPathNorm))
            {
                continue;
            }

            // 临时目录算清理区
            if (reason.Contains("临时"))
            {
                continue;
            }

            return reason;
        }

        return null;
    }

    /// <summary>用户主目录里哪些该护着，返回 (目录, 名称)</summary>
    private static IEnumerable<(string path, string name)> UserLibraries()
    {
        // The list is rebuilt on each call. The Downloads and OneDrive paths are built from the
        // profile path without checking that they exist.
        var list = new List<(string, string)>();
        void L(Environment.SpecialFolder f, string name)
        {
            var p = F(f);
            if (!string.IsNullOrEmpty(p))
            {
                list.Add((p, name));
            }
        }

        L(Environment.SpecialFolder.MyDocuments, "文档");
        L(Environment.SpecialFolder.MyPictures, "图片");
        L(Environment.SpecialFolder.MyMusic, "音乐");
        L(Environment.SpecialFolder.MyVideos, "视频");
        L(Environment.SpecialFolder.Favorites, "收藏夹");
        L(Environment.SpecialFolder.DesktopDirectory, "桌面");
        var up = UserProfile;
        if (!string.IsNullOrEmpty(up))
        {
            list.Add((Path.Combine(up, "Downloads"), "下载"));
            list.Add((Path.Combine(up, "OneDrive"), "OneDrive"));
        }

        return list;
    }

    /// <summary>最后一个部件（比完整路径短）；没有就返回整条路径</summary>
    private static string ShortName(string path)
    {
        // For a drive root such as C:\, GetFileName returns an empty string, so the whole path is
        // shown instead.
        var name = Path.GetFileName(path);
        return string.IsNullOrEmpty(name) ? path : name;
    }

    /// <summary>盘根下的系统保留目录 / 文件名</summary>
    private static readonly string[] ReservedNames =
    [
        // 系统保留目录
        "System Volume Information", "Recovery", "Boot", "Config.Msi", "Documents and Settings", "MSOCache", "XboxGames",
        // 硬件厂商目录
        "Intel", "AMD", "NVIDIA", "Drivers",
        // 休眠 / 分页 / 启动文件
        "hiberfil.sys", "pagefile.sys", "swapfile.sys", "DumpStack.log", "DumpStack.log.tmp", "bootmgr", "BOOTNXT"
    ];

    /// <summary>Program Files 下的系统组件 / 驱动 / 运行库目录名</summary>
    private static readonly HashSet<string> SystemComponentNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Microsoft Office", "Microsoft Visual Studio", "Microsoft SDKs", "Microsoft SQL Server",
        "Microsoft.NET", "Microsoft Update Health Tools", "Microsoft Analysis Services", "Microsoft OneDrive",
        "dotnet", "PowerShell", "WindowsPowerShell", "Windows Kits", "Reference Assemblies", "MSBuild",
        "Internet Explorer", "NVIDIA Corporation", "Intel", "AMD", "Realtek", "Common Files", "WindowsApps",
        "ModifiableWindowsApps", "Uninstall Information", "IIS", "IIS Express", "Hyper-V", "VMware", "Oracle"
    };

    /// <summary>ProgramData 下属于系统 / 硬件组件的目录名</summary>
    private static readonly HashSet<string> ProgramDataSystemNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Packages", "NVIDIA", "NVIDIA Corporation", "Intel", "AMD", "Realtek",
        "USOShared", "USOPrivate", "ssh", "regid.1991-06.com.microsoft", "WindowsHolographicDevices",
        "SoftwareDistribution", "Windows App Certification Kit", "chocolatey", "scoop"
    };

    /// <summary>
    /// 单个目录名是不是"已知缓存目录"——不看路径。
    /// </summary>
    public static bool IsKnownCacheFolderName(string name)
    {
        // Compares a single lowercased folder name against a fixed set, regardless of where the
        // folder lives. The set is separate from CacheSuffixes.
        return name.ToLowerInvariant() is "crashdumps" or "pnpm-cache" or "yarn-cache" or "d3dscache"
            or "npm-cache" or "pip-cache" or "go-build" or "node-gyp";
    }

    /// <summary>
    /// 一键清空允许的缓存目录名：路径以它结尾，或者在它里面。
    /// </summary>
    private static readonly string[] CacheSuffixes =
    [
        "\\cache", "\\caches", "\\code cache", "\\gpucache", "\\cachestorage", "\\scriptcache", "\\shadercache", "\\grshadercache",
        "\\graphitedawncache", "\\dxcache", "\\glcache", "\\dxccache", "\\vkcache", "\\d3dscache", "\\crashdumps",
        "\\npm-cache", "\\node-gyp", "\\pip-cache", "\\pnpm-cache", "\\yarn-cache", "\\go-build", "\\inetcache",
        "\\wer\\reportarchive", "\\wer\\reportqueue", "\\wer\\temp", "\\code\\cacheddata", "\\code\\cachedextensionvsixs",
        "\\code\\logs", "\\idm\\dwnldata", "\\ms-playwright", "\\kimi-desktop-updater", "\\.m2\\repository", "\\.nuget\\packages",
        "\\.nuget", "\\.yarn\\cache", "\\pip\\cache", "\\yarn\\cache", "\\.gradle\\caches"
    ];
}
