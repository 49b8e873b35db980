/*
 * Opens one borderless, black, topmost form covering the primary screen, closed by Esc or a
 * double-click. Each enter and exit appends a timestamped line to moviemode.log under Root.
 * _screen holds the open form, and IsActive stops a second one from being created.
 */
namespace VelteRix.Prototype.UI;

/// <summary>
/// 电影模式：在主屏铺一个全屏的黑色播放窗（像全屏放电影），桌面上的猫窝、小组件按全屏规则自己收起。
/// 开启与退出记到 Root 下的 moviemode.log；按 Esc 或双击退出。
/// </summary>
internal static class MovieMode
{
    private static Form? _screen;

    /// <summary>日志放在哪（默认程序数据目录）。</summary>
    public static string Root { get; set; } = Storage.ConfigurationService.ConfigDir;

    /// <summary>
    /// This is true only while a form is held and not yet disposed. FormClosed clears it, so
    /// Activate can run again.
    /// </summary>
    public static bool IsActive => _screen is { IsDisposed: false };

    public static void Activate()
    {
        if (IsActive) return;
        // If no primary screen is reported, the form falls back to 1920×1080 at the origin.
        var bounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1920, 1080);
        var f = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Bounds = bounds,
            BackColor = Color.Black,
            ShowInTaskbar = false,
            TopMost = true,
            KeyPreview = true,
            Text = "电影模式",
        };
        f.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) f.Close(); };
        f.DoubleClick += (_, _) => f.Close();
        f.FormClosed += (_, _) => { _screen = null; Log("退出电影模式"); };
        _screen = f;
        f.Show();
        Log($"进入电影模式，全屏 {bounds.Width}×{bounds.Height}");
    }

    /// <summary>
    /// Root is recreated on every call, so changing Root takes effect on the next line. Any IO
    /// failure is swallowed, so logging never blocks the mode.
    /// </summary>
    private static void Log(string text)
    {
        try
        {
            Directory.CreateDirectory(Root);
            File.AppendAllText(Path.Combine(Root, "moviemode.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}{Environment.NewLine}");
        }
        catch { }
    }
}
