/*
 * Gives a window a blurred or acrylic backdrop through user32 SetWindowCompositionAttribute, and
 * optionally clips a blur-behind to a rounded region through dwmapi and gdi32. There are two
 * separate paths. Disable, EnableBlur and EnableAcrylic marshal an AccentPolicy into unmanaged
 * memory and pass its pointer inside WindowCompositionAttributeData. The SetRoundedBlurRegion
 * overloads, SetBlurRegion and ClearBlurRegion fill a DWM_BLURBEHIND, with or without a GDI
 * region, for DwmEnableBlurBehindWindow. EnableAcrylic falls back to EnableBlur when the call
 * returns 0 or throws, and both run RemoveWin11Border afterwards. No state is shared, each public
 * method returns early on a zero handle, and each swallows exceptions.
 */
using System.Runtime.InteropServices;

namespace VelteRix.Prototype.Native
{
    /// <summary>
    /// Windows DWM 毛玻璃效果辅助类。
    /// 使用 SetWindowCompositionAttribute API 实现 Acrylic/Blur 效果。
    /// </summary>
    public static class GlassEffectHelper
    {
        /// <summary>
        /// Only DISABLED, BLURBEHIND and ACRYLICBLURBEHIND are written into AccentPolicy here.
        /// </summary>
        private enum AccentState
        {
            ACCENT_DISABLED = 0,
            ACCENT_ENABLE_GRADIENT = 1,
            ACCENT_ENABLE_TRANSPARENTGRADIENT = 2,
            ACCENT_ENABLE_BLURBEHIND = 3,
            ACCENT_ENABLE_ACRYLICBLURBEHIND = 4,
            ACCENT_INVALID_STATE = 5
        }

        /// <summary>
        /// Four 4-byte fields in sequence, so Marshal.SizeOf returns 16 and the native side reads
        /// them in this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AccentPolicy
        {
            public AccentState AccentState;
            public int AccentFlags;
            public int GradientColor;
            public int AnimationId;
        }

        /// <summary>
        /// Data is pointer-sized, so this layout differs between 32-bit and 64-bit processes; field
        /// order must stay as declared.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WindowCompositionAttributeData
        {
            public int Attribute;
            public nint Data;
            public int SizeOfData;
        }

        /// <summary>
        /// Goes into WindowCompositionAttributeData.Attribute to say the Data pointer holds an
        /// AccentPolicy.
        /// </summary>
        private const int WCA_ACCENT_POLICY = 19;

        /// <summary>
        /// Callers here treat a result above 0 as success (Disable, EnableBlur) or exactly 0 as
        /// failure (EnableAcrylic).
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(
            nint hwnd,
            ref WindowCompositionAttributeData data);

        // DWM 属性常量
        private const int DWMWA_BORDER_COLOR = 34;
        /// <summary>
        /// unchecked keeps the 0xFFFFFFFE bit pattern as a negative int, so it fits the int passed
        /// by ref.
        /// </summary>
        private const int DWMWA_COLOR_NONE = unchecked((int)0xFFFFFFFE);

        // DWM BlurBehind 常量
        private const int DWM_BB_ENABLE = 0x00000001;
        /// <summary>
        /// ORed with DWM_BB_ENABLE into 3 so DWM reads both fEnable and hRgnBlur.
        /// </summary>
        private const int DWM_BB_BLURREGION = 0x00000002;

        /// <summary>
        /// pvAttribute is a ref int, so only 4-byte attributes fit and cbAttribute must be
        /// sizeof(int).
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            nint hwnd,
            int dwAttribute,
            ref int pvAttribute,
            int cbAttribute);

        /// <summary>
        /// Every caller in this class ignores the returned HRESULT.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmEnableBlurBehindWindow(
            nint hwnd,
            ref DWM_BLURBEHIND blurBehind);

        /// <summary>
        /// The returned region handle belongs to the caller and is freed with DeleteObject in a
        /// finally block.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(nint hObject);

        // 用于部分圆角区域：CreateRectRgn 和 CombineRgn
        [DllImport("gdi32.dll")]
        private static extern nint CreateRectRgn(int left, int top, int right, int bottom);

        /// <summary>
        /// dest may be the same handle as src1, and the combined result then overwrites it in
        /// place.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern int CombineRgn(nint dest, nint src1, nint src2, int mode);

        /// <summary>
        /// 去除 Win11 的系统窗口白边（圆角描边）。
        /// 安装 acrylic/blur 后必须调用，否则 DWM 会在窗口边缘绘制白色高亮边框。
        /// </summary>
        private static void RemoveWin11Border(nint hwnd)
        {
            // Cleanup is best-effort: any exception, such as a missing export, is swallowed.
            try
            {
                var build = Environment.OSVersion.Version.Build;
                // Builds below 22000 skip the attribute call entirely.
                if (build >= 22000)
                {
                    // DWMWA_BORDER_COLOR = DWMWA_COLOR_NONE → 去除 Win11 系统边框描绘
                    var noBorder = DWMWA_COLOR_NONE;
                    DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref noBorder, sizeof(int));
                }
            }
            catch { }
        }

        /// <summary>
        /// The BOOL members are declared as int to match the native 4-byte size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DWM_BLURBEHIND
        {
            public int dwFlags;
            public int fEnable;
            public nint hRgnBlur;
            public int fTransitionOnMaximized;
        }

        /// <summary>
        /// 使用 DwmEnableBlurBehindWindow + 自定义区域实现圆角毛玻璃效果。
        /// 这是 Win7/Win10 上真正让 acrylic 只出现在圆角区域内的方法。
        /// </summary>
        public static void SetRoundedBlurRegion(nint hwnd, int width, int height, int radius)
        {
            // A zero handle or a non-positive size leaves the window unchanged.
            if (hwnd == nint.Zero || width <= 0 || height <= 0) return;
            nint hRgn = nint.Zero;
            try
            {
                // radius is a corner radius and the GDI call takes an ellipse diameter, e.g.
                // radius 8 → 16; radius 0 or below still gives 2.
                var ellipseSize = Math.Max(2, radius * 2);
                // GDI region right and bottom edges are exclusive, so the +1 lets the region cover
                // the full width×height.
                hRgn = CreateRoundRectRgn(0, 0, width + 1, height + 1, ellipseSize, ellipseSize);

                var bb = new DWM_BLURBEHIND
                {
                    dwFlags = DWM_BB_ENABLE | DWM_BB_BLURREGION,  // 1|2=3
                    fEnable = 1,
                    hRgnBlur = hRgn,
                    fTransitionOnMaximized = 0
                };
                // The result is ignored, so failure is invisible to the caller.
                DwmEnableBlurBehindWindow(hwnd, ref bb);
            }
            catch { }
            finally
            {
                // hRgn stays zero if creation threw, so only a real handle is deleted.
                if (hRgn != nint.Zero) DeleteObject(hRgn);
            }
        }

        /// <summary>
        /// 使用 DwmEnableBlurBehindWindow 实现部分圆角（仅指定边圆角）。
        /// </summary>
        public static void SetRoundedBlurRegion(nint hwnd, int width, int height, int radius, string flatSide)
        {
            // A null or empty flatSide gives the fully rounded region of the other overload.
            if (string.IsNullOrEmpty(flatSide)) { SetRoundedBlurRegion(hwnd, width, height, radius); return; }
            if (hwnd == nint.Zero || width <= 0 || height <= 0) return;
            nint roundedRgn = nint.Zero, combinedRgn = nint.Zero;
            try
            {
                var ellipseSize = Math.Max(2, radius * 2);
                roundedRgn = CreateRoundRectRgn(0, 0, width + 1, height + 1, ellipseSize, ellipseSize);

                // "left" keeps x 0..width/2, "right" keeps width/2..width, and any other string
                // keeps the top half 0..height/2; e.g. width 301 with "left" keeps x 0..150.
                combinedRgn = flatSide switch
                {
                    "left"  => CreateRectRgn(0, 0, width / 2, height),      // 不使用 +1 避免尖角溢出
                    "right" => CreateRectRgn(width / 2, 0, width, height),
                    _       => CreateRectRgn(0, 0, width, height / 2),
                };

                // RGN_AND=2：交集，只保留圆角区域中与非圆角区域重叠的部分
                CombineRgn(roundedRgn, roundedRgn, combinedRgn, 2);

                // 直接使用 DwmEnableBlurBehindWindow 传递区域，模糊效果会严格裁剪到该区域
                SetBlurRegion(hwnd, roundedRgn);
            }
            catch { }
            finally
            {
                if (roundedRgn != nint.Zero) DeleteObject(roundedRgn);
                if (combinedRgn != nint.Zero) DeleteObject(combinedRgn);
            }
        }

        /// <summary>
        /// 使用区域句柄设置 BlurBehind（模糊效果限制在区域内）。
        /// 调用方负责创建和释放 hRgn。
        /// </summary>
        public static void SetBlurRegion(nint hwnd, nint hRgn)
        {
            // hRgn is passed through unchecked; a zero region is handed to DWM as-is.
            if (hwnd == nint.Zero) return;
            try
            {
                var bb = new DWM_BLURBEHIND
                {
                    dwFlags = DWM_BB_ENABLE | DWM_BB_BLURREGION,
                    fEnable = 1,
                    hRgnBlur = hRgn,
                    fTransitionOnMaximized = 0
                };
                DwmEnableBlurBehindWindow(hwnd, ref bb);
            }
            catch { }
        }

        /// <summary>
        /// 清除 BlurBehind（关闭 acrylic 效果）。
        /// </summary>
        public static void ClearBlurRegion(nint hwnd)
        {
            if (hwnd == nint.Zero) return;
            try
            {
                // Only the ENABLE flag is set, with fEnable 0; hRgnBlur stays zero.
                var bb = new DWM_BLURBEHIND
                {
                    dwFlags = DWM_BB_ENABLE,  // 仅保留 ENABLE 位，fEnable=0 等效于禁用
                    fEnable = 0
                };
                DwmEnableBlurBehindWindow(hwnd, ref bb);
            }
            catch { }
        }

        /// <summary>
        /// 关闭窗口的毛玻璃效果。
        /// </summary>
        public static bool Disable(nint hwnd)
        {
            if (hwnd == nint.Zero) return false;
            try
            {
                // The remaining fields default to zero.
                var accent = new AccentPolicy
                {
                    AccentState = AccentState.ACCENT_DISABLED,
                };

                int accentStructSize = Marshal.SizeOf(accent);
                // The native call takes a raw pointer, so the struct is copied to unmanaged
                // memory, which is freed in finally after the call.
                nint accentPtr = Marshal.AllocHGlobal(accentStructSize);
                try
                {
                    // fDeleteOld is false because the buffer is freshly allocated.
                    Marshal.StructureToPtr(accent, accentPtr, false);
                    var data = new WindowCompositionAttributeData
                    {
                        Attribute = WCA_ACCENT_POLICY,
                        Data = accentPtr,
                        SizeOfData = accentStructSize
                    };
                    return SetWindowCompositionAttribute(hwnd, ref data) > 0;
                }
                finally
                {
                    Marshal.FreeHGlobal(accentPtr);
                }
            }
            catch
            {
                // Any exception reports failure instead of propagating.
                return false;
            }
        }

        /// <summary>
        /// 启用 BlurBehind 毛玻璃效果。
        /// 兼容 Windows 10+。
        /// </summary>
        /// <param name="hwnd">窗口句柄</param>
        /// <param name="tintAlpha">色调叠加 Alpha (0-255), 0 表示无色调</param>
        /// <param name="tintColor">色调叠加颜色 (如果为 null 则用白色)</param>
        public static bool EnableBlur(nint hwnd, int tintAlpha = 0, Color? tintColor = null)
        {
            if (hwnd == nint.Zero) return false;
            try
            {
                // Out-of-range alpha is clamped, e.g. 300 → 255 and -5 → 0.
                int alpha = Math.Clamp(tintAlpha, 0, 255);
                int gradientColor;
                if (tintColor is { } color)
                {
                    // Packs as ABGR: alpha in the top byte, red in the lowest, e.g. alpha 128 with
                    // R 0x10, G 0x20, B 0x30 → 0x80302010 (negative as int).
                    gradientColor = (alpha << 24) | (color.B << 16) | (color.G << 8) | color.R;
                }
                else if (alpha > 0)
                {
                    // No color but a visible alpha gives a white tint, e.g. alpha 64 → 0x40FFFFFF.
                    gradientColor = (alpha << 24) | (0xFF << 16) | (0xFF << 8) | 0xFF;
                }
                else
                {
                    // No color and alpha 0 means no tint at all.
                    gradientColor = 0;
                }

                var accent = new AccentPolicy
                {
                    AccentState = AccentState.ACCENT_ENABLE_BLURBEHIND,
                    AccentFlags = 0,
                    GradientColor = gradientColor
                };

                int accentStructSize = Marshal.SizeOf(accent);
                nint accentPtr = Marshal.AllocHGlobal(accentStructSize);
                Marshal.StructureToPtr(accent, accentPtr, false);

                var data = new WindowCompositionAttributeData
                {
                    Attribute = WCA_ACCENT_POLICY,
                    Data = accentPtr,
                    SizeOfData = accentStructSize
                };

                // Only a result above 0 is reported as success.
                int hresult = SetWindowCompositionAttribute(hwnd, ref data);
                Marshal.FreeHGlobal(accentPtr);
                // Border removal runs whatever the accent call returned.
                RemoveWin11Border(hwnd);
                return hresult > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 启用 Acrylic 亚克力毛玻璃效果（Windows 10 1803+）。
        /// 如果 Acrylic 不可用，自动降级到 BlurBehind。
        /// </summary>
        /// <param name="hwnd">窗口句柄</param>
        /// <param name="tintAlpha">色调 Alpha (0-255)</param>
        /// <param name="tintColor">色调颜色 (如果为 null 则用白色)</param>
        public static bool EnableAcrylic(nint hwnd, int tintAlpha = 30, Color? tintColor = null)
        {
            if (hwnd == nint.Zero) return false;
            try
            {
                int clampedAlpha = Math.Clamp(tintAlpha, 0, 255);
                // A null tintColor defaults to white, so the default call tints with 0x1EFFFFFF
                // (alpha 30).
                var color = tintColor ?? Color.FromArgb(255, 255, 255);
                int gradientColor = (clampedAlpha << 24) | (color.B << 16) | (color.G << 8) | color.R;

                // Build 22000 and above gets the acrylic state, earlier builds the blur-behind
                // state; both use flag 0x02.
                var accent = new AccentPolicy
                {
                    AccentState = Environment.OSVersion.Version.Build >= 22000
                        ? AccentState.ACCENT_ENABLE_ACRYLICBLURBEHIND
                        : AccentState.ACCENT_ENABLE_BLURBEHIND,
                    AccentFlags = 0x02,  // Acrylic (色调混合) 模式
                    GradientColor = gradientColor
                };

                int accentStructSize = Marshal.SizeOf(accent);
                nint accentPtr = Marshal.AllocHGlobal(accentStructSize);
                Marshal.StructureToPtr(accent, accentPtr, false);

                var data = new WindowCompositionAttributeData
                {
                    Attribute = WCA_ACCENT_POLICY,
                    Data = accentPtr,
                    SizeOfData = accentStructSize
                };

                int hresult = SetWindowCompositionAttribute(hwnd, ref data);
                Marshal.FreeHGlobal(accentPtr);
                RemoveWin11Border(hwnd);

                // The fallback receives the caller's original alpha, and EnableBlur clamps it
                // itself; any nonzero result counts as success here.
                if (hresult == 0)
                {
                    return EnableBlur(hwnd, tintAlpha, tintColor);
                }
                return true;
            }
            catch
            {
                // On any exception, EnableBlur's own result is returned instead.
                return EnableBlur(hwnd, tintAlpha, tintColor);
            }
        }
    }
}
