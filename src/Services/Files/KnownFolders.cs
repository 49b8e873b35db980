using System.Runtime.InteropServices;

namespace VelteRix.Prototype.Services.Files;

/// <summary>
/// 已知文件夹 —— 用 Win32 SHGetKnownFolderPath 取真实路径。
/// 比 <c>Environment.SpecialFolder</c>/<c>UserProfile\XXX</c> 可靠：用户若把「下载」移到了别的盘或改了路径，
/// 这里返回的是当前真实值；失败时才回落到约定路径（保证有值可用）。
/// </summary>
public static class KnownFolders
{
    /// <summary>
    /// Returns the shell's path when the call returns zero with a non-null pointer. Any other
    /// result, or any exception such as the DLL being missing, yields the fallback.
    /// </summary>
    private static string Get(Guid id, string fallback)
    {
        try
        {
            if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out var ptr) == 0 && ptr != IntPtr.Zero)
            {
                try
                {
                    var path = Marshal.PtrToStringUni(ptr);
                    if (!string.IsNullOrEmpty(path)) return path;
                }
                finally { Marshal.FreeCoTaskMem(ptr); }
            }
        }
        catch { }
        return fallback;
    }

    // {374DE290-123F-4565-9164-39C4925E467B} 下载
    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");
    private static readonly Guid DesktopId   = new("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
    private static readonly Guid DocumentsId = new("FDD39AD0-238F-46AF-ADB4-6C85480369C7");
    private static readonly Guid PicturesId  = new("33E28130-4E1E-4676-835A-98395C3BC3BB");
    private static readonly Guid MusicId     = new("4BD8D571-6D19-48D3-BE97-422220080E43");
    private static readonly Guid VideosId    = new("18989B1D-99B5-455B-841C-AB7C74E4DDFC");

    /// <summary>
    /// Read on each use; nothing in this class is cached, so every property queries the shell
    /// again.
    /// </summary>
    private static string Profile => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static string Downloads => Get(DownloadsId, Path.Combine(Profile, "Downloads"));
    public static string Desktop   => Get(DesktopId,   Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
    public static string Documents => Get(DocumentsId, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
    public static string Pictures  => Get(PicturesId,  Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
    public static string Music     => Get(MusicId,     Path.Combine(Profile, "Music"));
    public static string Videos    => Get(VideosId,    Path.Combine(Profile, "Videos"));

    /// <summary>
    /// Flags 0 and a zero token ask for the current user's folder with default behaviour.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
                                                   uint dwFlags, IntPtr hToken, out IntPtr ppszPath);
}
