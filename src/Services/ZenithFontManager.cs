/*
 * Chooses and creates the fonts for the UI. Initialize runs its search once under a lock: it looks
 * for a preferred family among installed fonts, then as font files in several folders near the app
 * and in local app data. Files it finds are registered privately with GDI and loaded into a
 * PrivateFontCollection, and the chosen name is stored for FamilyName and GetFamily. The Create
 * methods do not use that state; they try a fixed series of system family names and fall back to a
 * generic sans-serif font. Each Font they return is a new instance for the caller to dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace VelteRix.Prototype.Services
{
    public static class ZenithFontManager
    {
        /// <summary>
        /// Stays null when the preferred family is found installed or no font file is found; it is
        /// set only when files are loaded from disk.
        /// </summary>
        private static PrivateFontCollection? _pfc;
        /// <summary>
        /// Fallback name reported until Initialize finds the preferred family.
        /// </summary>
        private static string _familyName = "Microsoft YaHei UI";
        private static bool _initialized;
        private static bool _isHarmonyLoaded;
        /// <summary>
        /// Guards Initialize so concurrent callers run the search only once.
        /// </summary>
        private static readonly object _lock = new();

        [DllImport("gdi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int AddFontResourceExW(string lpszFilename, uint fl, IntPtr pdv);
        /// <summary>
        /// Registers a font for this process only, not for other programs.
        /// </summary>
        private const uint FR_PRIVATE = 0x10;

        /// <summary>
        /// 返回当前系统 UI 可用的字体族名（HarmonyOS Sans SC 或 Microsoft YaHei UI 回退）
        /// </summary>
        public static string FamilyName => _familyName;

        /// <summary>字体是否已成功加载</summary>
        public static bool IsHarmonyLoaded => _isHarmonyLoaded;

        /// <summary>已加载的 PrivateFontCollection（外部可复用）</summary>
        public static PrivateFontCollection? FontCollection => _pfc;

        /// <summary>
        /// 程序启动时调用一次，加载 HarmonyOS Sans SC 字体
        /// </summary>
        public static void Initialize()
        {
            // _initialized is set before any work, so a failed or partial load is never retried.
            lock (_lock)
            {
                if (_initialized) return;
                _initialized = true;

                try
                {
                    // 1. 首先尝试系统已安装的 HarmonyOS Sans SC（静态安装在 C:\Windows\Fonts）
                    using (InstalledFontCollection ifc = new InstalledFontCollection())
                    {
                        // An installed match wins outright: its exact name is stored, no files are
                        // loaded and FontCollection stays null.
                        foreach (FontFamily ff in ifc.Families)
                        {
                            if (ff.Name.Equals("HarmonyOS Sans SC", StringComparison.OrdinalIgnoreCase) ||
                                ff.Name.Equals("HarmonyOS Sans", StringComparison.OrdinalIgnoreCase))
                            {
                                _familyName = ff.Name;
                                _isHarmonyLoaded = true;
                                return;
                            }
                        }
                    }

                    // 2. 搜索 Assets/Fonts（打包后运行目录）
                    string[] searchPaths = new[]
                    {
                        Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts"),
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Fonts"),
                        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "Assets", "Fonts")),
                        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "VelteRix.Prototype", "Assets", "Fonts")),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace", "Fonts")
                    };

                    string? foundRegular = null;
                    string? foundBold = null;

                    // The first folder that holds the regular file is used; the bold file is taken
                    // only from that same folder.
                    foreach (string dir in searchPaths)
                    {
                        try
                        {
                            string regular = Path.Combine(dir, "HarmonyOS_Sans_SC_Regular.ttf");
                            if (File.Exists(regular))
                            {
                                foundRegular = regular;
                                string bold = Path.Combine(dir, "HarmonyOS_Sans_SC_Bold.ttf");
                                if (File.Exists(bold))
                                    foundBold = bold;
                                break;
                            }
                        }
                        catch { }
                    }

                    if (foundRegular == null || !File.Exists(foundRegular))
                    {
                        // 未找到字体文件，保持默认字体
                        return;
                    }

                    // 3. 将字体临时加载到 GDI（FR_PRIVATE：程序退出自动卸载，不污染系统字体列表）
                    try
                    {
                        // Return values are not checked, and the PrivateFontCollection below is
                        // loaded either way; the GDI registration makes the family available by
                        // name to GDI drawing in this process.
                        AddFontResourceExW(foundRegular, FR_PRIVATE, IntPtr.Zero);
                        if (foundBold != null && File.Exists(foundBold))
                            AddFontResourceExW(foundBold, FR_PRIVATE, IntPtr.Zero);
                    }
                    catch { }

                    // 4. 加载到 PrivateFontCollection
                    _pfc = new PrivateFontCollection();
                    // The regular file has to load, or the outer catch discards the collection;
                    // the bold file is optional and a failure to add it is ignored.
                    _pfc.AddFontFile(foundRegular);
                    if (foundBold != null && File.Exists(foundBold))
                    {
                        try { _pfc.AddFontFile(foundBold); } catch { }
                    }

                    if (_pfc.Families.Length > 0)
                    {
                        _familyName = _pfc.Families[0].Name;
                        _isHarmonyLoaded = true;
                    }
                    else
                    {
                        // If the collection exposes no family, a fixed family name is stored and
                        // still reported as loaded.
                        _familyName = "HarmonyOS Sans SC";
                        _isHarmonyLoaded = true;
                    }
                }
                catch (Exception ex)
                {
                    // 字体加载失败，保持默认字体名
                    System.Diagnostics.Debug.WriteLine("[ZenithFontManager] 字体加载失败: " + ex.Message);
                    // On any error the partly built collection is disposed and cleared, and the
                    // family name keeps its fallback.
                    _pfc?.Dispose();
                    _pfc = null;
                }
            }
        }

        /// <summary>
        /// 创建指定大小和样式的界面字体实例（优先 Segoe UI Variable，回退微软雅黑）
        /// </summary>
        public static Font Create(float size, FontStyle style = FontStyle.Regular)
        {
            // 1. 优先使用系统已安装的 Segoe UI Variable
            try
            {
                // Sizes are in pixels, not points. GDI+ substitutes another family when the
                // requested one is missing, so the resulting Name is checked and a substitute is
                // disposed instead of returned.
                var segoe = new Font("Segoe UI Variable Text", size, style, GraphicsUnit.Pixel);
                if (segoe.Name.Contains("Segoe UI Variable", StringComparison.OrdinalIgnoreCase))
                    return segoe;
                segoe.Dispose();
            }
            catch { }

            // 2. 其次回退到微软雅黑 (Windows 原生)
            try
            {
                // Each later step runs only if building the previous font throws; there is no name
                // check here, so a substituted family can be returned.
                return new Font("Microsoft YaHei UI", size, style, GraphicsUnit.Pixel);
            }
            catch
            {
                try
                {
                    return new Font("Microsoft YaHei", size, style, GraphicsUnit.Pixel);
                }
                catch
                {
                    return new Font(FontFamily.GenericSansSerif, size, style, GraphicsUnit.Pixel);
                }
            }
        }

        /// <summary>创建用于数字/百分比的字体实例（优先 Segoe UI Variable Display，其次 Segoe UI）</summary>
        public static Font CreateNumeric(float size, FontStyle style = FontStyle.Regular)
        {
            try
            {
                // Any family whose name contains the shared prefix is accepted, and after two
                // misses the call falls through to Create.
                var f = new Font("Segoe UI Variable Display", size, style, GraphicsUnit.Pixel);
                if (f.Name.Contains("Segoe", StringComparison.OrdinalIgnoreCase))
                    return f;
                f.Dispose();
            }
            catch { }

            try
            {
                var f2 = new Font("Segoe UI", size, style, GraphicsUnit.Pixel);
                if (f2.Name.Contains("Segoe", StringComparison.OrdinalIgnoreCase))
                    return f2;
                f2.Dispose();
            }
            catch { }

            return Create(size, style);
        }

        /// <summary>常规字重</summary>
        public static Font Regular(float size) => Create(size, FontStyle.Regular);

        /// <summary>粗体</summary>
        public static Font Bold(float size) => Create(size, FontStyle.Bold);

        /// <summary>斜体</summary>
        public static Font Italic(float size) => Create(size, FontStyle.Italic);

        /// <summary>创建 FontFamily（供外部需要直接使用 FontFamily 的场景）</summary>
        public static FontFamily GetFamily()
        {
            // When files were loaded, the collection's own FontFamily is returned; otherwise a new
            // one is built from the stored name, which is the installed match or the fallback.
            if (_pfc != null && _pfc.Families.Length > 0)
                return _pfc.Families[0];

            return new FontFamily(_familyName);
        }
    }
}
