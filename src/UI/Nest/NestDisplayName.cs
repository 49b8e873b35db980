namespace VelteRix.Prototype.UI.Nest;

/// <summary>
/// 猫窝里显示的名字：有自己起的名字（且不只是文件名本身）就用它；否则取路径末段，
/// 快捷方式去掉 .lnk / .url，程序去掉 .exe / .bat / .cmd —— 文档、图片、文件夹名原样保留。
/// 例：kk-seint.exe.lnk → kk-seint，setup.exe → setup，readme.md → readme.md。
/// </summary>
internal static class NestDisplayName
{
    private static readonly string[] LinkExt = { ".lnk", ".url" };
    private static readonly string[] ProgramExt = { ".exe", ".bat", ".cmd", ".com", ".appref-ms" };

    public static string For(string path, string? label)
    {
        string p = (path ?? "").TrimEnd('\\', '/');
        // Both separators count, so Windows paths split the same way on any host.
        string name = p.Substring(p.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        // A drive root ("C:\") keeps its whole path as the name.
        if (name.Length == 0 || name.EndsWith(":", StringComparison.Ordinal)) name = path ?? "";
        if (!string.IsNullOrWhiteSpace(label) && !string.Equals(label!.Trim(), name, StringComparison.OrdinalIgnoreCase))
            return label.Trim();
        name = Strip(name, LinkExt);
        return Strip(name, ProgramExt);
    }

    private static string Strip(string name, string[] exts)
    {
        foreach (var e in exts)
            if (name.Length > e.Length && name.EndsWith(e, StringComparison.OrdinalIgnoreCase))
                return name.Substring(0, name.Length - e.Length);
        return name;
    }
}
