/*
 * Runs the app's hidden message window and its notification-area icon. InitMessageHost registers a
 * window class and creates a zero-sized window, and MessageHostWndProc on that window handles
 * clipboard updates, session end, WM_COPYDATA, display changes, hotkeys, tray-icon callbacks and
 * WM_COMMAND ids. InitSystemTray must run after InitMessageHost, because the icon reports its
 * clicks to _msgHwnd as message 0x0465. Tray menu choices, desktop double-clicks and action
 * strings all become numeric command ids handled by HandleTrayCommand. RequestExit restores the
 * desktop, removes the icon and posts WM_QUIT, while Cleanup tears down services, hotkeys and the
 * manager.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace VelteRix.Prototype;

public static partial class Program
{
    /// <summary>
    /// Appends one timestamped line to zenith_boot.log in two places: a ZenithWorkspace folder
    /// under local application data, and the application base directory. Each write has its own
    /// catch, so a failure in one place does not stop the other. The outer catch means logging
    /// never throws into callers such as the window procedure.
    /// </summary>
    static void LogBoot(string message)
    {
        try
        {
            // Uses local time to millisecond precision and ends the line with a bare \n rather
            // than Environment.NewLine.
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}\n";
            try
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace");
                // The folder is created first because AppendAllText does not create missing
                // directories.
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "zenith_boot.log"), line);
            }
            catch { }
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zenith_boot.log"), line);
            }
            catch { }
        }
        catch { }
    }

    static void InitMessageHost()
    {
        nint hInstance = Native.Win32.GetModuleHandle(null);
        // The delegate is kept in a field because the window class holds only a native function
        // pointer to it. Without a managed reference, the garbage collector could collect the
        // delegate while Windows still calls it.
        _msgWndProcDelegate = MessageHostWndProc;
        LogBoot($"InitMessageHost: hModule={hInstance}");

        Native.Win32.WNDCLASSEX wcx = new()
        {
            cbSize = (uint)Marshal.SizeOf<Native.Win32.WNDCLASSEX>(),
            style = 0,
            lpfnWndProc = _msgWndProcDelegate,
            hInstance = hInstance,
            lpszClassName = "ZenithMsgHostClass",
        };
        nint atom = Native.Win32.RegisterClassEx(ref wcx);
        // The error codes are read straight after each call so that no later call overwrites them.
        // The results are only logged, and window creation goes ahead whatever RegisterClassEx
        // returned.
        int errReg = Marshal.GetLastWin32Error();
        LogBoot($"InitMessageHost: RegisterClassEx atom={atom}, err={errReg}");

        // The class name must match the one registered above. The window has no parent, so it is a
        // hidden top-level window rather than a message-only one, and broadcast messages such as
        // WM_QUERYENDSESSION and WM_DISPLAYCHANGE still reach it.
        _msgHwnd = Native.Win32.CreateWindowEx(0, "ZenithMsgHostClass", "ZenithMsgHost", 0,
            0, 0, 0, 0, nint.Zero, nint.Zero, hInstance, nint.Zero);
        int errCreate = Marshal.GetLastWin32Error();
        LogBoot($"InitMessageHost: CreateWindowEx _msgHwnd={_msgHwnd}, err={errCreate}");

        // Windows UIPI：非提权进程向管理员目标窗口发送的窗口消息（含 WM_COPYDATA）被消息筛选掩码
        // 静默丢弃。须以窗口级消息筛选放行 WM_COPYDATA，管理员/普通权限均可投递。
        try
        {
            // 0x004A is WM_COPYDATA and action 1 is MSGFLT_ALLOW. The administrator check that
            // follows is only logged; the filter is applied either way.
            bool uipiAllowed = Native.Win32.ChangeWindowMessageFilterEx(_msgHwnd, 0x004A,
                1u, nint.Zero);
            bool isAdmin = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            LogBoot($"InitMessageHost: 管理员身份={isAdmin}, 放行 WM_COPYDATA={uipiAllowed}");
        }
        catch (Exception ex)
        {
            LogBoot($"InitMessageHost: 放行 WM_COPYDATA 失败 {ex.Message}");
        }
    }

    static void InitSystemTray()
    {
        var hIcon = (nint)0;
        // If the custom icon cannot be built, the stock application icon is used instead.
        try { hIcon = Assets.PrireNorIconBuilder.GetCatIcon().Handle; }
        catch { hIcon = System.Drawing.SystemIcons.Application.Handle; }

        // The struct is kept in _nid because RequestExit and Cleanup must pass the same hWnd and
        // uID pair (_msgHwnd, 1) with NIM_DELETE to remove this icon.
        _nid = new Native.Win32.NOTIFYICONDATA
        {
            cbSize = (uint)Marshal.SizeOf<Native.Win32.NOTIFYICONDATA>(),
            hWnd = _msgHwnd,
            uID = 1,
            uFlags = Native.Win32.NIF_ICON | Native.Win32.NIF_MESSAGE | Native.Win32.NIF_TIP,
            uCallbackMessage = 0x0465,
            szTip = "天才猫桌面 (PrireNor Desktop)",
            hIcon = hIcon,
        };
        Native.Win32.Shell_NotifyIcon(Native.Win32.NIM_ADD, ref _nid);
    }

    /// <summary>
    /// Handled messages return zero, except WM_QUERYENDSESSION, which returns 1, and WM_COPYDATA,
    /// which returns HandleCopyData's result. Every other message goes to DefWindowProc.
    /// </summary>
    static nint MessageHostWndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case 0x031D: // WM_CLIPBOARDUPDATE
                Services.ClipboardHistoryService.OnClipboardUpdate();
                return nint.Zero;
            // Boxed desktop icons are unhidden before the reply, so they are visible if the
            // session really ends. _sessionUnhidden records this so that a cancelled shutdown can
            // hide them again. If unhiding throws, the flag stays false but the reply is still 1.
            case 0x0011: // WM_QUERYENDSESSION：放出收纳盒图标后告诉系统放行
                try
                {
                    LogBoot($"Session query: 放出收纳盒里的桌面图标 {WorkspaceManager.UnhideBoxedDesktopItems(_manager?.Config.Tiles)} 个");
                    _sessionUnhidden = true;
                }
                catch { }
                return 1;
            case 0x0016: // WM_ENDSESSION
                // A zero wParam in WM_ENDSESSION means the session is not ending after all.
                if (wParam == nint.Zero && _sessionUnhidden)
                {
                    // 用户取消了关机：重新封存收纳盒图标
                    _sessionUnhidden = false;
                    try
                    {
                        _manager?.SyncAllBoxedItemsHiddenState();
                        LogBoot("Session end cancelled: 重新收好桌面图标");
                    }
                    catch { }
                }
                // This runs whatever the value of _sessionUnhidden, so icons are released even if
                // the query step threw or never ran.
                if (wParam != nint.Zero)
                {
                    // 关机/注销：放出收纳盒里的桌面图标
                    LogBoot($"Session ending: 放出收纳盒里的桌面图标 {WorkspaceManager.UnhideBoxedDesktopItems(_manager?.Config.Tiles)} 个");
                    // RequestExit ends by posting WM_QUIT, so the message loop exits after this
                    // message returns.
                    if ((lParam.ToInt64() & 1L) != 0) // ENDSESSION_CLOSEAPP：要求关闭应用时主动退出
                        RequestExit();
                }
                return nint.Zero;
            case Native.Win32.WM_COPYDATA:
                {
                    return HandleCopyData(lParam);
                }
            // Returning without calling DefWindowProc is what stops destruction, because
            // DefWindowProc would destroy the window and trigger WM_DESTROY's PostQuitMessage.
            case 0x0010: // WM_CLOSE：外部误发不得退出控制器（否则托盘消失、退出时无法还原图标）
                LogBoot("Message host: 忽略 WM_CLOSE");
                return nint.Zero;
            case Native.Win32.WM_DISPLAYCHANGE:
                _manager?.OnDisplayChanged();
                return nint.Zero;
            case Native.Win32.WM_HOTKEY:
            {
                // wParam carries the id that was given to RegisterHotKey.
                int id = wParam.ToInt32();
                // With ASFW_ANY (-1), any process may set the foreground window, so windows opened
                // by the hotkey actions can come to the front.
                Native.Win32.AllowSetForegroundWindow(-1);
                // The fixed ids are checked first, and any other id is passed to
                // PrireNorHotKeyManager.
                if (id == HOTKEY_SCREENSHOT_ID) Screenshot.ScreenshotManager.StartCapture(false);
                else if (id == HOTKEY_TRANSLATE_ID) Screenshot.ScreenshotManager.StartCaptureWithTranslate();
                else if (id == HOTKEY_CLIPBOARD_ID) UI.ClipboardHistoryWindow.Toggle();
                else if (id == HOTKEY_NEST_ID) UI.Nest.NestWindow.ToggleFromHotkey();
                else if (id == HOTKEY_RUNNER_ID)
                {
                    _manager?.ToggleQuickRunner();
                }
                else Services.PrireNorHotKeyManager.HandleHotKey(id);
                return nint.Zero;
            }

            case 0x0465: // 托盘图标回调消息
            {
                // Only the low 16 bits hold the mouse message. For example, 0x0202 is a
                // left-button release and 0x0205 is a right-button release.
                uint lp = (uint)(lParam.ToInt64() & 0xFFFF);
                if (lp == 0x0202) // WM_LBUTTONUP
                {
                    // 防抖：600ms 内的重复点击只触发一次。
                    long now = Environment.TickCount64;
                    // Example: a click at tick 10000 runs. A click at 10400 is 400 ms later, which
                    // is not over 600, so it is dropped. A dropped click does not move the stored
                    // tick, so a click at 10700 is measured from 10000, gives 700, and runs.
                    if (now - _lastTrayClickTick > 600)
                    {
                        _lastTrayClickTick = now;
                        RunTrayClickAction();
                    }
                }
                else if (lp == Native.Win32.WM_RBUTTONUP)
                {
                    ShowTrayMenu();
                }
                return nint.Zero;
            }

            case Native.Win32.WM_COMMAND:
                // The whole wParam is used as the command id. The ids posted from this file, such
                // as 2028 from the double-click service, have nothing above the low word.
                HandleTrayCommand((uint)wParam);
                return nint.Zero;

            case Native.Win32.WM_DESTROY:
                // Reached only if the window is actually destroyed, since WM_CLOSE is swallowed
                // above; it ends the message loop.
                Native.Win32.PostQuitMessage(0);
                return nint.Zero;
        }

        return Native.Win32.DefWindowProc(hWnd, msg, wParam, lParam);
    }

    internal static void SetDesktopDoubleClickToggle(bool enabled)
    {
        if (enabled)
        {
            // Enabling twice keeps the existing service.
            if (_dblClickService != null) return;
            try
            {
                _dblClickService = new Hooks.DesktopDoubleClickService();
                // The double-click is posted, not sent, as WM_COMMAND 2028. ToggleCleanDesktop
                // therefore runs later through HandleTrayCommand on the window's own thread, not
                // inside the service's event callback.
                _dblClickService.OnDesktopDoubleClicked += () =>
                    Native.Win32.PostMessage(_msgHwnd, Native.Win32.WM_COMMAND, (nint)2028, nint.Zero);
            }
            catch (Exception) { _dblClickService = null; }
        }
        else
        {
            // Disabling is fine when no service exists. If construction fails, the field is reset
            // to null so that a later call to enable can try again.
            _dblClickService?.Dispose();
            _dblClickService = null;
        }
    }

    /// <summary>点击通知区天才猫图标的动作。</summary>
    static void RunTrayClickAction()
    {
        // Reads the field once so that it cannot turn null between the check and the calls. An
        // unrecognised TrayClickAction falls to the default and toggles all tiles.
        var mgr = _manager;
        if (mgr == null) return;
        switch (mgr.Config.TrayClickAction)
        {
            case "home":
                UI.GeniusPetManager.ShowHomePanel("home");
                break;
            case "settings":
                mgr.OpenSettingsCenter(0);
                break;
            case "search":
                mgr.ToggleQuickRunner();
                break;
            default:
                mgr.ToggleAllTiles();
                break;
        }
    }

    // 退出一律走 RequestExit —— 那是退出前还原桌面图标的入口。
    internal static void RequestExitFromMenu() => RequestExit();
    internal static void ToggleTopPeekDockFromMenu() => _topPeekDock?.ToggleEnabled();
    internal static bool IsTopPeekDockEnabled
    {
        get => _topPeekDock?.Enabled == true;
        // The dock only offers a toggle, so the setter toggles only when the requested state
        // differs from the current one. With no dock, the getter returns false and setting true
        // calls a toggle that does nothing.
        set { if (value != IsTopPeekDockEnabled) ToggleTopPeekDockFromMenu(); }
    }

    static void ShowTrayMenu()
    {
        // The custom desktop menu is tried first. The menu strip below is built only if that call
        // throws.
        if (_manager == null) return;

        try
        {
            Native.Win32.GetCursorPos(out var pt);
            // The owner window is brought to the foreground before a popup opens from the tray, so
            // that the menu can close when the user clicks elsewhere.
            Native.Win32.SetForegroundWindow(_msgHwnd);
            UI.GeniusMenus.ShowDesktopMenu(pt.x, pt.y, true);
            return;
        }
        catch (Exception)
        {
        }

        // Each lambda reads _manager when it is invoked, not when the menu is built.
        Action openQuickRunner = () => _manager.ToggleQuickRunner();

        Action toggleDisplay = () => _manager.ToggleAllTiles();
        Action createNewTile = () => _manager.CreateNewTile();
        Action<VelteRix.Prototype.Storage.TileType, string> createNewTool = (type, title) => _manager.CreateNewTile(type, title);
        Action<string> switchProfile = (p) => _manager.SwitchProfile(p);
        Action openArchiveFolder = () => Services.AutoJanitorEngine.OpenArchiveFolder();
        Action toggleNativeIcons = () => Services.DesktopIconManager.ToggleNativeDesktopIcons();
        Action toggleStartup = () => Services.StartupManager.SetStartup(!Services.StartupManager.IsStartupEnabled());
        Action toggleMasterLock = () => _manager.ToggleLockAll();
        // The lock flag and the dock's Enabled state are read once, so the menu shows their values
        // at the moment it opened.
        bool isAllLocked = _manager.IsAllLocked;
        Action arrangeAllTiles = () => _manager.ArrangeAllTiles();
        Action resetToDefault = () => _manager.ResetToDefault();
        Action requestExit = (Action)RequestExit;
        Action tidyDesktop = () => _manager.ExecuteJanitorQuickTidy(true);
        Action openSettings = () => _manager.OpenSettingsCenter(1);
        Action showPeekDock = () => _topPeekDock?.ToggleEnabled();

        var menuStrip = UI.ZenithMenuFactory.CreateTrayMenu(
            openQuickRunner, toggleDisplay, createNewTile, createNewTool, switchProfile,
            openArchiveFolder, toggleNativeIcons, toggleStartup, toggleMasterLock,
            isAllLocked, arrangeAllTiles, resetToDefault, requestExit,
            tidyDesktop, openSettings, showPeekDock, _topPeekDock?.Enabled == true);

        Native.Win32.GetCursorPos(out var pt2);
        Native.Win32.SetForegroundWindow(_msgHwnd);
        menuStrip.Show(pt2.x, pt2.y);
    }

    /// <summary>菜单动作 → 托盘命令 ID 的映射。</summary>
    static uint ResolveActionCommand(string action) => action switch
    {
        "tidy" => 2020,
        "new_todo" => 2021,
        "new_box" => 2003,
        "new_portal" => 2022,
        "toggle_icons" => 2004,
        "toggle_boxes" => 2002,
        "search" => 2001,
        "quick" => 2024,
        "settings" => 2023,
        "history" => 2025,
        "peek_dock" => 2026,
        "exit" => 2006,
        "desktop_menu" => 2027,
        _ => 0u,
    };

    /// <summary>
    /// 托盘菜单命令点击处理（WndProc WM_COMMAND）。
    /// </summary>
    static void HandleTrayCommand(uint cmdId)
    {
        // Ids that match no case do nothing, including the 0 that ResolveActionCommand returns for
        // an unknown action. Most cases skip a null _manager through ?.. Case 2020 checks for null
        // itself because ExecuteQuickTidy takes the manager as an argument.
        switch (cmdId)
        {
            case 2001: _manager?.ToggleQuickRunner(); break;
            case 2002: _manager?.ToggleAllTiles(); break;
            case 2003: _manager?.CreateNewTile(); break;

            case 2011: _manager?.SwitchProfile("general"); break;
            case 2012: _manager?.SwitchProfile("dev"); break;
            case 2013: _manager?.SwitchProfile("finance"); break;

            case 2014: Services.AutoJanitorEngine.OpenArchiveFolder(); break;
            case 2015: _manager?.ResetToDefault(); break;

            case 2004: Services.DesktopIconManager.ToggleNativeDesktopIcons(); break;
            // Flips the startup registration relative to its current state.
            case 2005: Services.StartupManager.SetStartup(!Services.StartupManager.IsStartupEnabled()); break;
            case 2006: RequestExit(); break;
            case 2020:
                // The true argument matches the one passed by the menu's tidy action.
                if (_manager != null) Services.AutoJanitorEngine.ExecuteQuickTidy(_manager, true);
                break;
            case 2021: _manager?.OpenOrCreateTodoBox(); break;
            case 2022: _manager?.CreateNewTile(VelteRix.Prototype.Storage.TileType.FolderPortal, "新建映射文件夹"); break;
            case 2023: _manager?.OpenSettingsCenter(1); break;
            case 2024: _manager?.OpenQuickActionsCenter(); break;
            case 2025: _manager?.OpenTidyHistoryWindow(); break;
            case 2026: _topPeekDock?.ToggleEnabled(); break;
            case 2028u: _manager?.ToggleCleanDesktop(); break;
            case 2027:
                {
                    Native.Win32.GetCursorPos(out var pt);
                    // The third argument is false here, whereas the tray right-click path passes
                    // true.
                    UI.GeniusMenus.ShowDesktopMenu(pt.x, pt.y, false);
                }
                break;
        }
    }
    /// <summary>
    /// Each step is guarded on its own, so one failure does not block the rest. Files go back to
    /// the desktop before tiles are hidden, and PostQuitMessage comes last. The dock is set to null
    /// so that Cleanup's later Dispose call skips it.
    /// </summary>
    static void RequestExit()
    {
        try { _manager?.RestoreAllFilesToDesktopOnExit(); } catch (Exception) { }
        try
        {
            Native.Win32.Shell_NotifyIcon(Native.Win32.NIM_DELETE, ref _nid);
        }
        catch (Exception)
        {
        }

        try { _manager?.HideAll(); } catch (Exception) { }
        try { Services.DesktopMascotManager.Shutdown(); } catch (Exception) { }
        try { _topPeekDock?.Dispose(); _topPeekDock = null; } catch (Exception) { }

        Native.Win32.PostQuitMessage(0);
    }

    /// <summary>
    /// 控制退出的完整拆除顺序。
    /// </summary>
    static void Cleanup()
    {
        // Only some of these calls are wrapped in try.
        try { UI.Files.FileManager.CloseForExit(); } catch { }
        _topPeekDock?.Dispose();
        Services.DesktopMascotManager.Shutdown();
        Services.PrireNorScheduler.Stop();
        try { Services.ClipboardHistoryService.Stop(); } catch { }
        try { Services.RestReminderService.Stop(); } catch { }
        try { Services.HoverItemPublisher.Dispose(); } catch { }
        try { Services.LiveWallpaperService.Shutdown(); } catch { }

        // Hotkeys are unregistered against _msgHwnd, so this must run while the message window
        // still exists.
        Native.Win32.UnregisterHotKey(_msgHwnd, HOTKEY_CLIPBOARD_ID);
        // The hotkey configuration is saved before the manager unregisters all its hotkeys.
        Services.PrireNorHotKeyManager.SaveConfig();
        Services.PrireNorHotKeyManager.UnregisterAllHotKeys();
        Services.ExternalDragMonitor.Stop();
        Native.Win32.UnregisterHotKey(_msgHwnd, HOTKEY_RUNNER_ID);
        // The screenshot and translate hotkeys are unregistered only if their flags say
        // registration succeeded, and the flags are then cleared.
        if (_screenshotHotKeyRegistered)
        {
            Native.Win32.UnregisterHotKey(_msgHwnd, HOTKEY_SCREENSHOT_ID);
            _screenshotHotKeyRegistered = false;
        }
        if (_translateHotKeyRegistered)
        {
            Native.Win32.UnregisterHotKey(_msgHwnd, HOTKEY_TRANSLATE_ID);
            _translateHotKeyRegistered = false;
        }
        Native.Win32.Shell_NotifyIcon(Native.Win32.NIM_DELETE, ref _nid);
        _dblClickService?.Dispose();
        _manager?.Dispose();
        // Disposing the mutex last keeps it held until the rest of the teardown has finished.
        _singleInstanceMutex?.Dispose();
    }

    /// <summary>GeniusMenuItem 列表按显示文本定位分组。</summary>
    internal static int FindMenuItemIndex(List<UI.GeniusMenuItem> items, string text) => items.FindIndex(i => i.Text == text);
}
