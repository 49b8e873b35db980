namespace VelteRix.Prototype.Services.Files;

/// <summary>
/// 拖拽投放语义 —— 三方对齐（本平台 WinForms、Files、Windows 资源管理器）。
///  · Shift = 强制移动　· Ctrl = 强制复制　· 无修饰键 = 默认。
/// 来源/目标在不同盘 → 复制；同盘 → 移动。
/// 投放源给的首选 Copy 不采用 —— Windows 常把同盘拖拽也标成 Copy，故以同盘为准。
/// </summary>
public static class FileDropRules
{
    public const int KeyShift = 0x4;
    public const int KeyCtrl  = 0x8;

    /// <summary>用 WinForms 键状态位 (MK_SHIFT=4, MK_CONTROL=8) 决定是复制还是移动。</summary>
    public static DragDropEffects Decide(int keyState, bool hasFileDrop,
        bool preferredMove, string? firstSource, string? targetDir)
    {
        if (!hasFileDrop) return DragDropEffects.None;
        // Shift is checked before Ctrl, so holding both gives Move.
        if ((keyState & KeyShift) == KeyShift) return DragDropEffects.Move;
        if ((keyState & KeyCtrl)  == KeyCtrl)  return DragDropEffects.Copy;
        // 显式首选 Move（如本应用右键「剪切」写下的）→ 尊重
        if (preferredMove) return DragDropEffects.Move;

        // With no source path to compare, Copy is the non-destructive choice.
        if (string.IsNullOrEmpty(firstSource))    return DragDropEffects.Copy;
        // Roots are compared as text: a UNC share and a mapped drive letter for the same place
        // count as different drives.
        if (!SameDrive(firstSource, targetDir))   return DragDropEffects.Copy;
        return DragDropEffects.Move;
    }

    public static bool SameDrive(string? a, string? b) =>
        string.Equals(Root(a), Root(b), StringComparison.OrdinalIgnoreCase);

    private static string Root(string? p)
    {
        // An invalid path gives an empty root, and two invalid or relative paths compare as the
        // same drive.
        // 不在 Windows 上时 GetPathRoot 不认盘符（"C:\a" 得空串），盘符自己就是根。
        try { var root = Path.GetPathRoot(p) ?? ""; return root.Length == 0 && p is { Length: >= 2 } && p[1] == ':' ? p.Substring(0, 2) : root; } catch { return ""; }
    }

    /// <summary>从拖拽载荷取文件列表（null = 不是实体文件拖拽，如邮件附件）。</summary>
    public static string[]? GetFiles(IDataObject? data)
    {
        try
        {
            if (data == null || !data.GetDataPresent(DataFormats.FileDrop)) return null;
            // Yields null when the payload is not a string array.
            return data.GetData(DataFormats.FileDrop) as string[];
        }
        catch { return null; }
    }

    /// <summary>
    /// 投放源是否把「Preferred DropEffect」标为 2（Move），
    /// 如本应用右键「剪切」经系统剪贴板时写入的值。
    /// </summary>
    public static bool PreferredIsMove(IDataObject? data)
    {
        try
        {
            if (data == null || !data.GetDataPresent("Preferred DropEffect")) return false;
            var ms = data.GetData("Preferred DropEffect") as System.IO.MemoryStream;
            if (ms != null)
            {
                if (ms.CanSeek) ms.Position = 0;
                // Only the first byte is read; the stream is rewound first because it may have
                // been read before.
                return ms.ReadByte() == 2;
            }
        }
        catch { }
        return false;
    }

    /// <summary>用一次 DragEventArgs 的键状态 + 数据，算出投放语义。</summary>
    public static DragDropEffects Decide(DragEventArgs e, string? targetDir)
    {
        var files = GetFiles(e.Data);
        // Only the first file decides the drive check; a mixed-drive selection follows its first
        // item.
        var hasFiles = files is { Length: > 0 };
        return Decide(e.KeyState, hasFiles, PreferredIsMove(e.Data),
                      hasFiles ? files![0] : null, targetDir);
    }
}
