/*
 * Holds static state for Program and a set of helpers around it. Constants fix the single-instance
 * mutex name, the host window's hotkey IDs and two window message values; fields keep the manager,
 * message window handle, tray icon data, timers and flags. Commands are forwarded to a running
 * instance through SendCopyData, and HandleCopyData parses them on the receiving side. The
 * remaining methods log UI-thread exceptions with throttling, make a one-time archive-restore
 * offer, capture a window's pixels and drive open forms by clicking buttons for debug runs.
 */
using System.Runtime.InteropServices;
using System.Text;
using VelteRix.Prototype.Native;

namespace VelteRix.Prototype;

public static partial class Program
{
    // 单实例互斥体：持有者即主实例，第二次启动只把参数转交给它。
    const string MUTEX_NAME = "Local\\ZenithWorkspace.SingleInstance";

    // 消息宿主窗口上的全局热键 ID（8100 起由 PrireNorHotKeyManager 使用）。
    const int HOTKEY_RUNNER_ID = 9000;
    const int HOTKEY_SCREENSHOT_ID = 9001;
    const int HOTKEY_TRANSLATE_ID = 9002;
    const int HOTKEY_CLIPBOARD_ID = 9003;
    const int HOTKEY_NEST_ID = 9004;

    /// <summary>
    /// These are the standard Win32 values of WM_COMMAND and WM_COPYDATA.
    /// </summary>
    const uint WM_COMMAND = 0x0111;
    const uint WM_COPYDATA = 0x004A;

    internal static WorkspaceManager? _manager;
    internal static nint _msgHwnd;
    static Win32.WndProc? _msgWndProcDelegate;
    static Win32.NOTIFYICONDATA _nid;
    static UI.TopPeekDock? _topPeekDock;
    static Hooks.DesktopDoubleClickService? _dblClickService;
    static System.Threading.Mutex? _singleInstanceMutex;
    static System.Windows.Forms.Timer? _archiveOfferTimer;
    static bool _screenshotHotKeyRegistered;
    static bool _translateHotKeyRegistered;
    static bool _sessionUnhidden;
    static long _lastTrayClickTick;
    /// <summary>
    /// The last logged UI exception text and its time, which OnUiThreadException compares against
    /// to drop repeats.
    /// </summary>
    static string lastUiError = "";
    static DateTime lastUiErrorAt;

    /// <summary>桌宠设置（与 GeniusPetManager.Settings 同一对象）。</summary>
    static Storage.GeniusPetSettings Settings => UI.GeniusPetManager.Settings;

    /// <summary>桌面萌宠当前是否在显示。</summary>
    internal static bool IsPrireNorEnabled => UI.GeniusPetManager.IsPetShown;

    /// <summary>
    /// Sequential layout mirrors the Win32 COPYDATASTRUCT so it can be marshalled into the
    /// WM_COPYDATA lParam; cbData is a byte count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct COPYDATASTRUCT
    {
        public nint dwData;
        public int cbData;
        public nint lpData;
    }

    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int dwProcessId);

    [DllImport("user32.dll")]
    static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);

    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    static extern bool DiagIsWindow(nint hWnd);

    /// <summary>
    /// The Diag names are EntryPoint aliases bound to the Unicode variants, which fill a
    /// StringBuilder up to the given character count.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    static extern int DiagGetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    static extern int DiagGetWindowText(nint hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll", EntryPoint = "GetAncestor")]
    static extern nint DiagGetAncestor(nint hWnd, uint gaFlags);

    static void Log(string message) => LogBoot(message);

    /// <summary>UI 线程未处理异常：记入崩溃日志后继续运行；同一错误 10 秒内只记一次。</summary>
    static void OnUiThreadException(Exception ex)
    {
        string text = ex.GetType().Name + ": " + ex.Message;
        // Repeats are matched on type name plus message, so a second "IOException: x" within 10
        // seconds of the first is dropped, while one after 12 seconds is logged and restarts the
        // window.
        if (text == lastUiError && (DateTime.Now - lastUiErrorAt).TotalSeconds < 10) return;
        lastUiError = text;
        lastUiErrorAt = DateTime.Now;
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "zenith_fatal.log"), $"[{DateTime.Now}] UI ThreadException: {ex}\n");
        }
        catch { }
        LogBoot("UI thread exception: " + text);
    }

    /// <summary>每 2 秒：snapshot.request 被改写时执行一次调试快照。</summary>
    static void OnSnapshotTimerTick(object? sender, EventArgs e) => TrySnapshot();

    /// <summary>启动 8 秒后：只看一次归档里有没有能放回的文件。</summary>
    static void OnArchiveOfferTimerTick(object? sender, EventArgs e)
    {
        // Stopping, disposing and clearing the timer first makes the offer run at most once even
        // if another tick was already queued.
        _archiveOfferTimer?.Stop();
        _archiveOfferTimer?.Dispose();
        _archiveOfferTimer = null;
        if (_manager != null) Services.ArchiveRestoreService.OfferIfNeeded(_manager);
    }

    /// <summary>把一行命令以 WM_COPYDATA 交给正在运行的主实例。</summary>
    static bool SendCopyData(nint hwnd, string text)
    {
        nint data = Marshal.StringToHGlobalUni(text + "\0");
        nint cds = Marshal.AllocHGlobal(Marshal.SizeOf<COPYDATASTRUCT>());
        try
        {
            // cbData counts UTF-16 bytes including the terminator, e.g. "open|a" is 6 characters
            // and sends 14 bytes.
            Marshal.StructureToPtr(new COPYDATASTRUCT { dwData = 0, cbData = (text.Length + 1) * 2, lpData = data }, cds, false);
            // SendMessage waits for the receiver to return, so it has finished reading before the
            // buffers are freed; a nonzero reply, which HandleCopyData gives for known commands,
            // means success.
            return Win32.SendMessage(hwnd, WM_COPYDATA, 0, cds) != 0;
        }
        finally
        {
            Marshal.FreeHGlobal(cds);
            Marshal.FreeHGlobal(data);
        }
    }

    /// <summary>主实例收到的转交命令：open|路径、nest|x|y、files|路径。</summary>
    static nint HandleCopyData(nint lParam)
    {
        var cds = Marshal.PtrToStructure<COPYDATASTRUCT>(lParam);
        // Reads cbData/2 UTF-16 characters and strips trailing NULs; a null data pointer yields an
        // empty command that falls through to the default return.
        string text = cds.lpData == 0 ? "" : (Marshal.PtrToStringUni(cds.lpData, cds.cbData / 2) ?? "").TrimEnd('\0');
        LogBoot("CopyData: " + text);
        string[] parts = text.Split('|');
        switch (parts[0])
        {
            case "open":
                // An open command without a path is still acknowledged with 1.
                if (parts.Length > 1 && parts[1].Length > 0) UI.Files.FileManager.Open(parts[1]);
                return 1;
            case "nest":
                // Missing or unparsable coordinates become 0; plain "nest" or "nest|0|0" toggles
                // as from the hotkey, while "nest|120|1040" opens at that taskbar point.
                int x = parts.Length > 1 && int.TryParse(parts[1], out int px) ? px : 0;
                int y = parts.Length > 2 && int.TryParse(parts[2], out int py) ? py : 0;
                if (x == 0 && y == 0) UI.Nest.NestWindow.ToggleFromHotkey();
                else UI.Nest.NestWindow.ToggleFromTaskbar(x, y);
                return 1;
            case "files":
                OpenFilesFromCommand(parts.Length > 1 ? parts[1] : "");
                return 1;
        }
        // Unknown commands return 0, which SendCopyData reports as false.
        return 0;
    }

    /// <summary>--files：打开文件管家；不带路径时打开设置里的默认位置。</summary>
    static void OpenFilesFromCommand(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) UI.Files.FileManager.OpenConfiguredLocation();
        else UI.Files.FileManager.Open(path);
    }

    /// <summary>
    /// 截窗口在屏幕上真实的样子（PrintWindow 全内容渲染）；PrintWindow 不成功时从屏幕拷贝窗口所在区域。
    /// </summary>
    internal static Bitmap CaptureWindowReal(Control window, Action<string>? log = null)
    {
        // The bitmap is at least 1x1 and belongs to the caller.
        var bmp = new Bitmap(Math.Max(1, window.Width), Math.Max(1, window.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        nint hdc = g.GetHdc();
        bool ok = PrintWindow(window.Handle, hdc, 2 /* PW_RENDERFULLCONTENT */);
        // The HDC has to be released before the Graphics is used again, which CopyFromScreen below
        // needs.
        g.ReleaseHdc(hdc);
        log?.Invoke($"CaptureWindowReal {window.GetType().Name} {bmp.Width}x{bmp.Height} PrintWindow={ok}");
        if (!ok)
        {
            // A child control's Bounds are parent-relative and get converted to screen
            // coordinates; a top-level window's Bounds already are.
            Rectangle screen = window.Parent == null ? window.Bounds : window.Parent.RectangleToScreen(window.Bounds);
            g.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
        }
        return bmp;
    }

    /// <summary>菜单快照的展开页：指定文字（空 = 第一个）带子菜单的项的下标，没有时为 -1。</summary>
    static int PageOf(List<UI.GeniusMenuItem> items, string text)
        => items.FindIndex(i => i.HasChildren && (text.Length == 0 || i.Text == text));

    /// <summary>diskshot：诺瓦磁盘窗口各视图的调试截图。</summary>
    internal static void DebugDiskShots(string dir) => RunDebugNovaDiskSnapshotAsync(dir);

    // fmlinktest：驱动文件管家当前弹出的新建向导。
    static void InvokeFmNew(string name) => UI.Files.FileManager.Window?.OpenNewTab(name);
    static void InvokeFmNext() => ClickOpenFormButton("下一步");
    static void InvokeFmOk() => ClickOpenFormButton("确定");

    static void ClickOpenFormButton(string text)
    {
        // OpenForms is in opening order, so reversing it searches the most recently opened forms
        // first.
        foreach (Form f in Application.OpenForms.Cast<Form>().Reverse())
        {
            // A depth-first walk over every nested control; the first visible, enabled button
            // whose text matches exactly is clicked and the search stops, and nothing happens if
            // none matches.
            var stack = new Stack<Control>(f.Controls.Cast<Control>());
            while (stack.Count > 0)
            {
                Control c = stack.Pop();
                if (c is Button b && b.Text == text && b.Visible && b.Enabled) { b.PerformClick(); return; }
                foreach (Control child in c.Controls) stack.Push(child);
            }
        }
    }
}
