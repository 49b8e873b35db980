/*
 * Shows the native shell context menu for a set of files or for a folder's background, and can
 * also read that menu's entries without showing it. Each public show method first offers the
 * request to ShellHostClient.TryShow and builds the menu in this process only when that returns
 * false. The in-process path turns a folder path into a PIDL, binds it to IShellFolder, gets an
 * IContextMenu for child items or for the folder view, fills a popup menu, tracks it and invokes
 * the chosen command. The COM objects, PIDLs and menu handle it acquires are released in nested
 * finally blocks in reverse order, and exceptions end silently.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services.ShellHost;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.Services.Files;

public static class ShellContextMenu
{
    /// <summary>
    /// Interface IDs matching the Guid attributes of the interfaces declared below; the methods
    /// here request IID_IShellFolder and IID_IContextMenu.
    /// </summary>
    public static readonly Guid IID_IShellFolder = new("000214E6-0000-0000-C000-000000000046");
    public static readonly Guid IID_IContextMenu = new("000214E4-0000-0000-C000-000000000046");
    public static readonly Guid IID_IContextMenu2 = new("000214F4-0000-0000-C000-000000000046");
    public static readonly Guid IID_IContextMenu3 = new("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719");

    /// <summary>
    /// CMF_EXPLORE is passed to every QueryContextMenu call here; CMF_EXTENDEDVERBS is added only
    /// when Shift counts as pressed.
    /// </summary>
    private const uint CMF_EXPLORE = 0x4;
    private const uint CMF_EXTENDEDVERBS = 0x100;
    /// <summary>
    /// TPM_RETURNCMD makes TrackPopupMenuEx return the chosen item ID instead of posting
    /// WM_COMMAND, and 0 when the menu is dismissed.
    /// </summary>
    private const uint TPM_RIGHTBUTTON = 0x2;
    private const uint TPM_RETURNCMD = 0x100;
    /// <summary>
    /// CMIC_MASK_UNICODE tells the handler to read the wide fields such as lpVerbW, and
    /// CMIC_MASK_PTINVOKE tells it to use ptInvoke.
    /// </summary>
    private const uint CMIC_MASK_UNICODE = 0x4000;
    private const uint CMIC_MASK_PTINVOKE = 0x20000000;
    private const int SW_SHOWNORMAL = 1;
    /// <summary>
    /// Used by InspectContextMenu to read items by position and to tell separators apart.
    /// </summary>
    private const uint MF_BYPOSITION = 0x400;
    private const uint MF_SEPARATOR = 0x800;

    /// <summary>
    /// Field order and sequential layout must match the native extended invoke structure; cbSize is
    /// filled from Marshal.SizeOf so the handler sees the extended form. lpVerb and lpVerbW carry a
    /// command offset cast to a pointer, not a string pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CMINVOKECOMMANDINFOEX
    {
        public uint cbSize;
        public uint fMask;
        public nint hwnd;
        public nint lpVerb;
        public nint lpParameters;
        public nint lpDirectory;
        public int nShow;
        public uint dwHotKey;
        public nint hIcon;
        public nint lpTitle;
        public nint lpVerbW;
        public nint lpParametersW;
        public nint lpDirectoryW;
        public nint lpTitleW;
        public Win32.POINT ptInvoke;
    }

    /// <summary>
    /// PreserveSig returns each HRESULT as an int instead of throwing; declaration order must
    /// follow the native vtable after IUnknown, because COM interop calls methods by slot.
    /// </summary>
    [ComImport]
    [Guid("000214E4-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IContextMenu
    {
        [PreserveSig]
        int QueryContextMenu(nint hMenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);

        [PreserveSig]
        int InvokeCommand(ref CMINVOKECOMMANDINFOEX pici);

        [PreserveSig]
        int GetCommandString(nuint idCmd, uint uType, nint pReserved, [MarshalAs(UnmanagedType.LPArray)] byte[] pszName, uint cchMax);
    }

    /// <summary>
    /// Restates the IContextMenu methods before its own, because an imported COM interface doesn't
    /// inherit vtable slots from another .NET interface.
    /// </summary>
    [ComImport]
    [Guid("000214F4-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IContextMenu2
    {
        [PreserveSig]
        int QueryContextMenu(nint hMenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);

        [PreserveSig]
        int InvokeCommand(ref CMINVOKECOMMANDINFOEX pici);

        [PreserveSig]
        int GetCommandString(nuint idCmd, uint uType, nint pReserved, [MarshalAs(UnmanagedType.LPArray)] byte[] pszName, uint cchMax);

        [PreserveSig]
        int HandleMenuMsg(uint uMsg, nint wParam, nint lParam);
    }

    /// <summary>
    /// Same rule: every earlier method is restated in vtable order before HandleMenuMsg2.
    /// </summary>
    [ComImport]
    [Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IContextMenu3
    {
        [PreserveSig]
        int QueryContextMenu(nint hMenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);

        [PreserveSig]
        int InvokeCommand(ref CMINVOKECOMMANDINFOEX pici);

        [PreserveSig]
        int GetCommandString(nuint idCmd, uint uType, nint pReserved, [MarshalAs(UnmanagedType.LPArray)] byte[] pszName, uint cchMax);

        [PreserveSig]
        int HandleMenuMsg(uint uMsg, nint wParam, nint lParam);

        [PreserveSig]
        int HandleMenuMsg2(uint uMsg, nint wParam, nint lParam, out nint plResult);
    }

    /// <summary>
    /// All ten methods are declared in vtable order even though only ParseDisplayName,
    /// CreateViewObject and GetUIObjectOf are called here; dropping or reordering any would shift
    /// the slots of the rest.
    /// </summary>
    [ComImport]
    [Guid("000214E6-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellFolder
    {
        [PreserveSig]
        int ParseDisplayName(nint hwnd, nint pbc, [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName, out uint pchEaten, out nint ppidl, ref uint pdwAttributes);

        [PreserveSig]
        int EnumObjects(nint hwnd, uint grfFlags, out nint ppenumIDList);

        [PreserveSig]
        int BindToObject(nint pidl, nint pbc, [In] ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object ppv);

        [PreserveSig]
        int BindToStorage(nint pidl, nint pbc, [In] ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object ppv);

        [PreserveSig]
        int CompareIDs(nint lParam, nint pidl1, nint pidl2);

        [PreserveSig]
        int CreateViewObject(nint hwndOwner, [In] ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object ppv);

        [PreserveSig]
        int GetAttributesOf(uint cidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] nint[] apidl, ref uint rgfInOut);

        [PreserveSig]
        int GetUIObjectOf(nint hwndOwner, uint cidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] nint[] apidl, [In] ref Guid riid, nint rgfReserved, [MarshalAs(UnmanagedType.Interface)] out object ppv);

        [PreserveSig]
        int GetDisplayNameOf(nint pidl, uint uFlags, nint lpName);

        [PreserveSig]
        int SetNameOf(nint hwnd, nint pidl, [MarshalAs(UnmanagedType.LPWStr)] string pszName, uint uFlags, out nint ppidlOut);
    }

    /// <summary>
    /// When non-null, replaces the live Shift key check in both in-process show methods, forcing
    /// extended verbs on or off.
    /// </summary>
    internal static bool? ShiftOverride;
    /// <summary>
    /// Called just before the menu is tracked; any exception it throws is swallowed so it can't
    /// stop the menu from showing.
    /// </summary>
    internal static Action? BeforeTrack;
    /// <summary>
    /// Reset to 0 at the start of each in-process show and set only when an item was picked, so 0
    /// means dismissed or failed.
    /// </summary>
    internal static int LastCmd;

    /// <summary>
    /// Null or empty input does nothing; otherwise the request goes to ShellHostClient.TryShow as
    /// the "menu" kind, and the in-process menu is built only if that returns false.
    /// </summary>
    public static void Show(IntPtr hwnd, IReadOnlyList<string> paths, Point screenPoint)
    {
        if (paths == null || paths.Count == 0)
        {
            return;
        }

        if (global::VelteRix.Prototype.Services.ShellHost.ShellHostClient.TryShow("menu", paths, screenPoint))
        {
            return;
        }

        ShowInProc(hwnd, paths, screenPoint);
    }

    internal static void ShowInProc(IntPtr hwnd, IReadOnlyList<string> paths, Point screenPoint)
    {
        // Cleared before the input check so that an early return still leaves 0.
        LastCmd = 0;
        if (paths == null || paths.Count == 0)
        {
            return;
        }

        try
        {
            // All items are resolved against the parent folder of the first path. For a root such
            // as C:\ GetDirectoryName returns null, so the root itself becomes the folder.
            var firstPath = paths[0];
            var dir = Path.GetDirectoryName(firstPath) ?? "";
            if (string.IsNullOrEmpty(dir))
            {
                dir = firstPath;
            }

            // The folder PIDL comes from the COM allocator, which is why the outermost finally
            // frees it with FreeCoTaskMem.
            var hr = Win32.SHParseDisplayName(dir, IntPtr.Zero, out var pidlFolder, 0, out _);
            if (hr != 0 || pidlFolder == IntPtr.Zero)
            {
                return;
            }

            try
            {
                Guid shellFolderIid = IID_IShellFolder;
                // A failed bind, or an object that isn't IShellFolder, ends the call quietly; the
                // finally below still frees the folder PIDL.
                hr = Win32.SHBindToObject(null, pidlFolder, IntPtr.Zero, ref shellFolderIid, out object shellFolderObj);
                if (hr != 0 || shellFolderObj is not IShellFolder shellFolder)
                {
                    return;
                }

                try
                {
                    var pidlList = new List<IntPtr>();
                    foreach (var path in paths)
                    {
                        // Only the file name is parsed, relative to the bound folder; for a root
                        // path the name is empty, so the full path is parsed instead. Items that
                        // fail to parse are skipped rather than aborting the menu.
                        var fileName = Path.GetFileName(path);
                        if (string.IsNullOrEmpty(fileName))
                        {
                            fileName = path;
                        }

                        uint atts = 0;
                        hr = shellFolder.ParseDisplayName(hwnd, IntPtr.Zero, fileName, out _, out IntPtr pidl, ref atts);
                        if (hr == 0 && pidl != IntPtr.Zero)
                        {
                            pidlList.Add(pidl);
                        }
                    }

                    try
                    {
                        Guid contextMenuIid = IID_IContextMenu;
                        object ctxObj;
                        // If no item parsed, the folder's own view menu is requested instead, so
                        // the user still gets a menu.
                        if (pidlList.Count == 0)
                        {
                            hr = shellFolder.CreateViewObject(hwnd, ref contextMenuIid, out ctxObj);
                            if (hr != 0)
                            {
                                return;
                            }
                        }
                        else
                        {
                            var pidls = pidlList.ToArray();
                            // One IContextMenu covers every parsed item, giving a combined
                            // multi-selection menu.
                            hr = shellFolder.GetUIObjectOf(hwnd, (uint)pidls.Length, pidls, ref contextMenuIid, IntPtr.Zero, out ctxObj);
                            if (hr != 0)
                            {
                                return;
                            }
                        }

                        // If the returned object doesn't implement IContextMenu, nothing is shown.
                        if (ctxObj is IContextMenu contextMenu)
                        {
                            try
                            {
                                var hPopup = Win32.CreatePopupMenu();
                                try
                                {
                                    bool shiftPressed = ShiftOverride ?? ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0);
                                    uint queryFlags = CMF_EXPLORE | (shiftPressed ? CMF_EXTENDEDVERBS : 0);
                                    // IDs 1 through 0x7fff are offered to the handler; starting at
                                    // 1 keeps 0 free to mean no selection from TrackPopupMenuEx.
                                    contextMenu.QueryContextMenu(hPopup, 0, 1, 0x7fff, queryFlags);

                                    // The menu is published on FileManagerWindow only while the
                                    // popup is tracked, and the finally clears it even if tracking
                                    // throws.
                                    FileManagerWindow.ActiveShellContextMenu = contextMenu;
                                    int cmd;
                                    try
                                    {
                                        try
                                        {
                                            BeforeTrack?.Invoke();
                                        }
                                        catch
                                        {
                                        }
                                        // Blocks until the user picks an item or dismisses the
                                        // menu; the result is the item ID or 0.
                                        cmd = Win32.TrackPopupMenuEx(hPopup, TPM_RETURNCMD | TPM_RIGHTBUTTON, screenPoint.X, screenPoint.Y, hwnd, IntPtr.Zero);
                                    }
                                    finally
                                    {
                                        FileManagerWindow.ActiveShellContextMenu = null;
                                    }

                                    if (cmd > 0)
                                    {
                                        LastCmd = cmd;
                                    }
                                    if (cmd > 0)
                                    {
                                        // The verb is the offset from idCmdFirst, not the raw ID:
                                        // choosing ID 5 with idCmdFirst 1 sends offset 4, passed
                                        // in pointer form as a numeric verb.
                                        var invoke = new CMINVOKECOMMANDINFOEX
                                        {
                                            cbSize = (uint)Marshal.SizeOf<CMINVOKECOMMANDINFOEX>(),
                                            fMask = CMIC_MASK_PTINVOKE | CMIC_MASK_UNICODE,
                                            hwnd = hwnd,
                                            lpVerb = (IntPtr)(cmd - 1),
                                            lpVerbW = (IntPtr)(cmd - 1),
                                            nShow = SW_SHOWNORMAL,
                                            ptInvoke = new Win32.POINT(screenPoint.X, screenPoint.Y)
                                        };
                                        contextMenu.InvokeCommand(ref invoke);
                                    }
                                }
                                finally
                                {
                                    // Runs after InvokeCommand, whether or not a command was
                                    // chosen.
                                    Win32.DestroyMenu(hPopup);
                                }
                            }
                            finally
                            {
                                Marshal.ReleaseComObject(contextMenu);
                            }
                        }
                    }
                    finally
                    {
                        // Each child PIDL from ParseDisplayName is freed here, after the context
                        // menu built from them has already been released.
                        foreach (var pidl in pidlList)
                        {
                            Marshal.FreeCoTaskMem(pidl);
                        }
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(shellFolder);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(pidlFolder);
            }
        }
        catch (Exception)
        {
            // Safe fallback
        }
    }

    /// <summary>
    /// Same hand-off as Show, using the "bg" kind and a one-element path list.
    /// </summary>
    public static void ShowFolderBackground(IntPtr hwnd, string folderPath, Point screenPoint)
    {
        if (string.IsNullOrEmpty(folderPath))
        {
            return;
        }

        if (global::VelteRix.Prototype.Services.ShellHost.ShellHostClient.TryShow("bg", new[] { folderPath }, screenPoint))
        {
            return;
        }

        ShowFolderBackgroundInProc(hwnd, folderPath, screenPoint);
    }

    /// <summary>
    /// Unlike ShowInProc, the folder must exist and is parsed directly, and the menu comes only
    /// from CreateViewObject, giving the folder background menu rather than an item menu.
    /// </summary>
    internal static void ShowFolderBackgroundInProc(IntPtr hwnd, string folderPath, Point screenPoint)
    {
        LastCmd = 0;
        if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
        {
            return;
        }

        try
        {
            var hr = Win32.SHParseDisplayName(folderPath, IntPtr.Zero, out var pidlFolder, 0, out _);
            if (hr != 0 || pidlFolder == IntPtr.Zero)
            {
                return;
            }

            try
            {
                Guid shellFolderIid = IID_IShellFolder;
                hr = Win32.SHBindToObject(null, pidlFolder, IntPtr.Zero, ref shellFolderIid, out object shellFolderObj);
                if (hr != 0 || shellFolderObj is not IShellFolder shellFolder)
                {
                    return;
                }

                try
                {
                    Guid contextMenuIid = IID_IContextMenu;
                    // No child PIDLs are parsed here, so there is no item list to free later.
                    hr = shellFolder.CreateViewObject(hwnd, ref contextMenuIid, out object ctxObj);
                    if (hr != 0)
                    {
                        return;
                    }

                    if (ctxObj is IContextMenu contextMenu)
                    {
                        try
                        {
                            var hPopup = Win32.CreatePopupMenu();
                            try
                            {
                                bool shiftPressed = ShiftOverride ?? ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0);
                                uint queryFlags = CMF_EXPLORE | (shiftPressed ? CMF_EXTENDEDVERBS : 0);
                                contextMenu.QueryContextMenu(hPopup, 0, 1, 0x7fff, queryFlags);

                                FileManagerWindow.ActiveShellContextMenu = contextMenu;
                                int cmd;
                                try
                                {
                                    try
                                    {
                                        BeforeTrack?.Invoke();
                                    }
                                    catch
                                    {
                                    }
                                    cmd = Win32.TrackPopupMenuEx(hPopup, TPM_RETURNCMD | TPM_RIGHTBUTTON, screenPoint.X, screenPoint.Y, hwnd, IntPtr.Zero);
                                }
                                finally
                                {
                                    FileManagerWindow.ActiveShellContextMenu = null;
                                }

                                if (cmd > 0)
                                {
                                    LastCmd = cmd;
                                }
                                if (cmd > 0)
                                {
                                    // Same offset rule as ShowInProc: the chosen ID minus
                                    // idCmdFirst.
                                    var invoke = new CMINVOKECOMMANDINFOEX
                                    {
                                        cbSize = (uint)Marshal.SizeOf<CMINVOKECOMMANDINFOEX>(),
                                        fMask = CMIC_MASK_PTINVOKE | CMIC_MASK_UNICODE,
                                        hwnd = hwnd,
                                        lpVerb = (IntPtr)(cmd - 1),
                                        lpVerbW = (IntPtr)(cmd - 1),
                                        nShow = SW_SHOWNORMAL,
                                        ptInvoke = new Win32.POINT(screenPoint.X, screenPoint.Y)
                                    };
                                    contextMenu.InvokeCommand(ref invoke);
                                }
                            }
                            finally
                            {
                                Win32.DestroyMenu(hPopup);
                            }
                        }
                        finally
                        {
                            Marshal.ReleaseComObject(contextMenu);
                        }
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(shellFolder);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(pidlFolder);
            }
        }
        catch (Exception)
        {
            // Safe fallback
        }
    }

    /// <summary>
    /// Builds the same item menu as ShowInProc but never tracks or invokes it, returning the item
    /// count and labels for at most the first ten positions. Early failures give a zero count and
    /// an empty list; an exception after the count is read keeps the count and any labels collected
    /// so far.
    /// </summary>
    public static (int TotalCount, List<string> TopItems) InspectContextMenu(IReadOnlyList<string> paths)
    {
        var topItems = new List<string>();
        int totalCount = 0;
        if (paths == null || paths.Count == 0)
        {
            return (0, topItems);
        }

        try
        {
            var firstPath = paths[0];
            var dir = Path.GetDirectoryName(firstPath) ?? "";
            if (string.IsNullOrEmpty(dir))
            {
                dir = firstPath;
            }

            var hr = Win32.SHParseDisplayName(dir, IntPtr.Zero, out var pidlFolder, 0, out _);
            if (hr != 0 || pidlFolder == IntPtr.Zero)
            {
                return (0, topItems);
            }

            try
            {
                Guid shellFolderIid = IID_IShellFolder;
                hr = Win32.SHBindToObject(null, pidlFolder, IntPtr.Zero, ref shellFolderIid, out object shellFolderObj);
                if (hr != 0 || shellFolderObj is not IShellFolder shellFolder)
                {
                    return (0, topItems);
                }

                try
                {
                    var pidlList = new List<IntPtr>();
                    foreach (var path in paths)
                    {
                        var fileName = Path.GetFileName(path);
                        if (string.IsNullOrEmpty(fileName))
                        {
                            fileName = path;
                        }

                        uint atts = 0;
                        // No owner window is passed, as nothing is shown to the user.
                        hr = shellFolder.ParseDisplayName(IntPtr.Zero, IntPtr.Zero, fileName, out _, out IntPtr pidl, ref atts);
                        if (hr == 0 && pidl != IntPtr.Zero)
                        {
                            pidlList.Add(pidl);
                        }
                    }

                    try
                    {
                        Guid contextMenuIid = IID_IContextMenu;
                        object ctxObj;
                        if (pidlList.Count == 0)
                        {
                            hr = shellFolder.CreateViewObject(IntPtr.Zero, ref contextMenuIid, out ctxObj);
                            if (hr != 0)
                            {
                                return (0, topItems);
                            }
                        }
                        else
                        {
                            var pidls = pidlList.ToArray();
                            hr = shellFolder.GetUIObjectOf(IntPtr.Zero, (uint)pidls.Length, pidls, ref contextMenuIid, IntPtr.Zero, out ctxObj);
                            if (hr != 0)
                            {
                                return (0, topItems);
                            }
                        }

                        if (ctxObj is IContextMenu contextMenu)
                        {
                            try
                            {
                                var hPopup = Win32.CreatePopupMenu();
                                try
                                {
                                    // Extended verbs are never requested here, so the result
                                    // reflects a right-click without Shift.
                                    contextMenu.QueryContextMenu(hPopup, 0, 1, 0x7fff, CMF_EXPLORE);
                                    // Counts top-level positions only, separators included.
                                    totalCount = Win32.GetMenuItemCount(hPopup);

                                    var sb = new System.Text.StringBuilder(256);
                                    // Example: a 14-item menu reads positions 0 to 9.
                                    int count = Math.Min(totalCount, 10);
                                    for (uint i = 0; i < count; i++)
                                    {
                                        sb.Clear();
                                        // Ampersands marking mnemonic keys are stripped, so
                                        // "&Open" becomes "Open".
                                        if (Win32.GetMenuString(hPopup, i, sb, sb.Capacity, MF_BYPOSITION) > 0)
                                        {
                                            topItems.Add(sb.ToString().Replace("&", ""));
                                        }
                                        else
                                        {
                                            // No text comes back for separators or for items
                                            // without plain text; the state flags tell separators
                                            // apart, and each kind gets its own fixed placeholder
                                            // label.
                                            var state = Win32.GetMenuState(hPopup, i, MF_BYPOSITION);
                                            if ((state & MF_SEPARATOR) != 0)
                                            {
                                                topItems.Add("[--- 分隔线 ---]");
                                            }
                                            else
                                            {
                                                topItems.Add("[子菜单/自绘项]");
                                            }
                                        }
                                    }
                                }
                                finally
                                {
                                    Win32.DestroyMenu(hPopup);
                                }
                            }
                            finally
                            {
                                Marshal.ReleaseComObject(contextMenu);
                            }
                        }
                    }
                    finally
                    {
                        foreach (var pidl in pidlList)
                        {
                            Marshal.FreeCoTaskMem(pidl);
                        }
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(shellFolder);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(pidlFolder);
            }
        }
        catch (Exception)
        {
            // Safe fallback
        }

        // Reached after success or a caught exception, returning whatever was gathered before any
        // failure.
        return (totalCount, topItems);
    }
}
