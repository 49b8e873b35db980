/*
 * Creates and reads directory links through platform calls. On Windows it opens the path with
 * reparse-point flags and builds or parses a junction's reparse buffer through DeviceIoControl;
 * elsewhere it calls libc symlink and readlink. IsLink checks only the entry itself, GetTarget
 * returns an absolute path, and Create removes the directory it made when the Windows step fails.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 目录入口（搬家后原位置留下的那个「门」）。Windows 上是 NTFS 目录联接（junction，不需要管理员），
/// 其它系统上是符号链接。删掉入口用 Directory.Delete(path, false)，只删入口不碰目标。
/// </summary>
internal static class NovaJunction
{
    private static bool OnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>路径本身是不是链接（联接 / 符号链接），不看它指向哪里、目标还在不在。</summary>
    public static bool IsLink(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // readlink succeeds only on a symbolic link, so a non-null result means a link.
        if (!OnWindows) return ReadLink(path) != null;
        try
        {
            // Existence is checked first because GetAttributes throws on a missing path; any error
            // reads as "not a link".
            return (File.Exists(path) || Directory.Exists(path))
                && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch { return false; }
    }

    /// <summary>链接指向的完整路径；不是链接或读不出来时返回 null。</summary>
    public static string? GetTarget(string path)
    {
        if (!OnWindows)
        {
            var t = ReadLink(path);
            // 相对链接按链接所在的目录来解析
            return t == null ? null : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? "/", t));
        }

        // FILE_FLAG_OPEN_REPARSE_POINT opens the link itself rather than what it points to, and
        // BACKUP_SEMANTICS allows opening a directory.
        using var h = CreateFile(path, 0x80000000 /* GENERIC_READ */, 7, IntPtr.Zero, 3 /* OPEN_EXISTING */,
            FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
        // The buffer holds the whole reparse data block returned by FSCTL_GET_REPARSE_POINT.
        var buf = new byte[16 * 1024];
        if (h.IsInvalid || !DeviceIoControl(h, FSCTL_GET_REPARSE_POINT, null, 0, buf, buf.Length, out _, IntPtr.Zero)) return null;

        uint tag = BitConverter.ToUInt32(buf, 0);
        // 联接的路径区从第 16 字节开始；符号链接多一个 4 字节的 Flags，从第 20 字节开始。
        int pathStart = tag == IO_REPARSE_TAG_MOUNT_POINT ? 16 : tag == IO_REPARSE_TAG_SYMLINK ? 20 : -1;
        if (pathStart < 0) return null;
        // The SubstituteName offset and length sit at bytes 8 and 10, and the PrintName offset and
        // length at bytes 12 and 14. All are byte counts measured from the start of the path area,
        // which is why pathStart is added.
        int subOff = BitConverter.ToUInt16(buf, 8), subLen = BitConverter.ToUInt16(buf, 10);
        int printOff = BitConverter.ToUInt16(buf, 12), printLen = BitConverter.ToUInt16(buf, 14);
        // PrintName is preferred; an empty one falls back to the substitute name.
        var target = printLen > 0
            ? Encoding.Unicode.GetString(buf, pathStart + printOff, printLen)
            : Encoding.Unicode.GetString(buf, pathStart + subOff, subLen);
        // Strips the NT prefix, so \??\D:\Data becomes D:\Data.
        if (target.StartsWith(@"\??\")) target = target.Substring(4);
        // 相对符号链接（Flags = 1）按链接所在的目录来解析
        if (tag == IO_REPARSE_TAG_SYMLINK && (BitConverter.ToUInt32(buf, 16) & 1) != 0)
            target = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? "", target));
        return target;
    }

    /// <summary>在 link 处建一个指向 target 目录的入口。link 必须还不存在。</summary>
    public static void Create(string link, string target)
    {
        // The target is made absolute, because the stored link text is exactly the string given
        // here.
        target = Path.GetFullPath(target);
        if (!OnWindows)
        {
            if (symlink(target, link) != 0) throw new IOException($"建立链接失败（errno {Marshal.GetLastWin32Error()}）：{link} → {target}");
            return;
        }

        // A junction is set on an existing empty directory, so the entry is created first and
        // removed again if setting the reparse point fails.
        Directory.CreateDirectory(link);
        // REPARSE_DATA_BUFFER（联接）：Tag、数据长度、保留、两组 (偏移, 长度)，再接两段以 \0 结尾的 UTF-16 路径。
        var sub = Encoding.Unicode.GetBytes(@"\??\" + target);
        var print = Encoding.Unicode.GetBytes(target);
        // Each name gets 2 extra bytes for its UTF-16 terminator. For target D:\X, sub is 16 bytes
        // and print is 8, so pathBytes is 28, the buffer is 44 bytes and the data length field is
        // 36.
        int pathBytes = sub.Length + 2 + print.Length + 2;
        var buf = new byte[16 + pathBytes];
        BitConverter.GetBytes(IO_REPARSE_TAG_MOUNT_POINT).CopyTo(buf, 0);
        BitConverter.GetBytes((ushort)(8 + pathBytes)).CopyTo(buf, 4);
        // The SubstituteName offset (bytes 8–9) and the reserved field stay zero. PrintName starts
        // right after the substitute name and its terminator.
        BitConverter.GetBytes((ushort)sub.Length).CopyTo(buf, 10);
        BitConverter.GetBytes((ushort)(sub.Length + 2)).CopyTo(buf, 12);
        BitConverter.GetBytes((ushort)print.Length).CopyTo(buf, 14);
        sub.CopyTo(buf, 16);
        print.CopyTo(buf, 16 + sub.Length + 2);

        using (var h = CreateFile(link, 0x40000000 /* GENERIC_WRITE */, 0, IntPtr.Zero, 3 /* OPEN_EXISTING */,
                   FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero))
        {
            if (!h.IsInvalid && DeviceIoControl(h, FSCTL_SET_REPARSE_POINT, buf, buf.Length, null, 0, out _, IntPtr.Zero)) return;
        }
        // The error is read right after the failed call, before Directory.Delete can overwrite it.
        var err = Marshal.GetLastWin32Error();
        Directory.Delete(link, false);
        throw new IOException($"建立目录联接失败：{link} → {target}（{new Win32Exception(err).Message}）");
    }

    /// <summary>readlink(2)：不是链接（或不存在）时返回 null。</summary>
    private static string? ReadLink(string path)
    {
        var buf = new byte[4096];
        int n = readlink(path, buf, buf.Length);
        // readlink adds no terminator, so only n bytes are decoded; a result of -1 or 0 gives
        // null.
        return n <= 0 ? null : Encoding.UTF8.GetString(buf, 0, n);
    }

    private const uint FSCTL_SET_REPARSE_POINT = 0x000900A4, FSCTL_GET_REPARSE_POINT = 0x000900A8;
    private const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003, IO_REPARSE_TAG_SYMLINK = 0xA000000C;
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000, FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sa, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[]? inBuf, int inSize, byte[]? outBuf, int outSize, out int returned, IntPtr overlapped);

    [DllImport("libc", SetLastError = true)]
    private static extern int symlink(string target, string linkPath);

    [DllImport("libc", SetLastError = true)]
    private static extern int readlink(string path, byte[] buf, int size);
}
