namespace VelteRix.Prototype.Native
{
    /// <summary>
    /// Lively Wallpaper 风格的桌面 WorkerW 定位算法。
    /// 
    /// 关键区别：不再在一个循环内同时发送 spawn 消息并枚举——
    /// 而是先发送 spawn 消息，然后独立枚举窗口，确保枚举时
    /// WorkerW 已经存在。
    /// </summary>
    public static class LivelyDesktopWorker
    {
        private const uint WM_SPAWN_WORKER = 0x052C;
        private const uint SMTO_NORMAL = 0x0000;

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern nint SendMessageTimeout(
            nint hWnd, uint Msg, nint wParam, nint lParam,
            uint fuFlags, uint uTimeout, out nint lpdwResult);

        /// <summary>
        /// Lively: GetWallpaperWindow()
        /// 步骤 1: 发送 spawn 消息 → 两次 SendMessageTimeout。
        /// 步骤 2: 独立的 EnumWindows 排除 SHELLDLL_DefView 的一层，取其后纯洁黑屏的层；找不到时返回 Progman。
        /// </summary>
        public static nint GetWallpaperWorkerW()
        {
            var progman = Win32.FindWindow("Progman", null);
            if (progman == nint.Zero) return nint.Zero;

            // Lively: SendMessageTimeout(progman, message)
            SendMessageTimeout(progman, WM_SPAWN_WORKER, 0xD, 0x00, SMTO_NORMAL, 1000, out _);
            SendMessageTimeout(progman, WM_SPAWN_WORKER, 0xD, 0x01, SMTO_NORMAL, 1000, out _);

            // Lively: EnumWindows 排除原始级层 + 提取后层
            var wallpaperWorkerW = nint.Zero;
            Win32.EnumWindows(
                (toplevel, _) =>
                {
                    // The top-level window that contains SHELLDLL_DefView is the icon layer. The
                    // WorkerW searched for comes after it in z-order, found by starting the search
                    // from that window.
                    if (Win32.FindWindowEx(toplevel, nint.Zero, "SHELLDLL_DefView", null) != nint.Zero)
                    {
                        wallpaperWorkerW = Win32.FindWindowEx(nint.Zero, toplevel, "WorkerW", null);
                        // Returning false stops enumeration at the first icon-layer host found.
                        return false;
                    }
                    return true;
                }, nint.Zero);

            if (wallpaperWorkerW != nint.Zero) return wallpaperWorkerW;

            // If no such WorkerW is found, Progman itself is returned. Zero is returned only when
            // Progman is missing.
            return progman;
        }
    }
}
