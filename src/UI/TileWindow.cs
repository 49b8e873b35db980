using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using VelteRix.Prototype.FileSystem;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI
{
    public partial class TileWindow : IDisposable
    {
        /// <summary>
        /// Capsule height. The pill is drawn inset by 1 px, so it fills the 42 px window height
        /// with 1 px to spare on each side.
        /// </summary>
        private const int CompactPillHeight = 40;
        private const int CompactWindowHeight = 42;
        /// <summary>
        /// Upper bound on the computed pill width. The layout clamps to it but does not shorten the
        /// text.
        /// </summary>
        private const int CompactMaxWidth = 360;
        private const int CompactDragThresholdSq = 16;
        private bool _compactPressActive;
        private Point _compactPressScreen;
        private long _expandedFromPillAt;
        private int _compactTargetWidth;
        /// <summary>
        /// Records on every paint whether the hover tint was applied, based on the last hover
        /// point.
        /// </summary>
        private bool _compactHoverDrawn;
        /// <summary>
        /// Saturated wallpaper bitmap owned by this window. It is disposed and replaced whenever
        /// the cache key changes.
        /// </summary>
        private Bitmap? _compactBg;
        private System.Windows.Forms.Timer? _compactAnimTimer;
        private const int CompactRollMs = 280;
        private const int CompactWidthMs = 260;
        private const int CompactBreathCycleMs = 900;
        /// <summary>
        /// The reminder breathing ring runs for cycles × cycle length, which is 2 × 900 = 1800 ms
        /// after _breathStart.
        /// </summary>
        private const int CompactBreathCycles = 2;
        private bool _rollActive;
        private long _rollStart;
        private bool _widthAnimActive;
        private long _widthAnimStart;
        private double _widthAnimCenter;
        private int _widthAnimFrom;
        private int _widthAnimTo;
        private bool _breathActive;
        private long _breathStart;
        private bool _compactWarm;
        private bool IsCompactHomePill =>
            Config.Type == TileType.TodoBox && Config.HasDesktopAssistantHome && Config.IsCollapsed;
        private const int HeaderHeight = 42;
        private const int CategoryBarHeight = 34;

        // 全局文件拖放消息
        private const uint WM_PROCESS_FILE_DROP = 0x8029;

        // 窗体交互状态
        private bool _isDragging = false;
        private bool _isResizing = false;
        private ResizeDirection _resizeDir = ResizeDirection.None;
        private Point _dragStartCursor;
        private Point _dragStartPos;
        private Size _dragStartSize;
        private bool _isTrackingMouseLeave = false;

        // ✅ 精华集橡皮筋框选状态机
        private bool _isRubberBandSelecting = false;
        private Point _rubberBandStart;
        private Point _rubberBandCurrent;
        private CategoryDragGhostWindow? _dragGhostWindow;

        // 长按拖拽高亮目标磁吸区状态机
        private TileDropTarget? _dropTarget = null;
        private System.Windows.Forms.Timer? _liveCountdownTimer;

        // ✅ 积木工作台仪表盘数据缓存（拖动防闪屏）
        private WorkspaceDashboardData? _cachedDashboardData;

        // 核心加速：系统毛玻璃高斯模糊底板位图缓存池 (拖动防频繁模糊计算)
        private Bitmap? _cachedGlassCard;
        private int _cachedGlassW = 0;
        private int _cachedGlassH = 0;
        private int _cachedGlassAlpha = 0;

        // ✅ 判断是否处于后台拖拽倾倒精华集合/大盲盒进行合并的悬停高亮状态
        private bool _isDraggingCategory = false;
        private Point _dragCategoryStartScreenPt;

        // 积木内部项目拖拽重新排序/分组状态
        private bool _isDraggingItem = false;
        private System.Collections.Generic.List<string>? _dragPathsCache;
        private Point _dragItemStartScreenPt;
        private bool _geniusHidden;
        private const int IconGridRowHeight = 96;
        private static float _forcedUi = 0f;
        private static bool _forcedUiLoaded;
        private bool _isDockPreviewActive = false;
        private string? _dockPreviewHint;

        private long _lastClickTime;
        private const int PortalToolbarHeight = 32;
        private int _normalScrollOffset;
        private int _portalScrollOffset;
        private long _portalLastClickTime;
        private Rectangle _btnPortalBackRect;
        private Rectangle _btnPortalUpRect;
        private Rectangle _btnPortalRefreshRect;
        private Rectangle _btnPortalExplorerRect;
        private int _todoScrollOffset;
        private Rectangle _todoHomeAddTaskRect;
        private Rectangle _todoHomeFocusRect;
        private Rectangle _todoHomePetRect;
        private Rectangle _todoHomeCountBadgeRect;
        private Rectangle _homeSplitterRect;
        private bool _isHomeSplitterDragging;
        private int _homeSplitterMinY;
        private int _homeSplitterMaxY;
        private int _customBoxPageIndex;
        private Rectangle _customBoxCardRect;
        private int _workCardPage;
        private Rectangle _workCardRect;
        private Rectangle _funcCardRect;
        private Rectangle _bottomCollectionRect;
        private int _bottomCollectionPage;
        private Rectangle _homeBoxCarouselRect;
        private int _homeBoxPage;
        private Rectangle _boxCard0Rect;
        private Rectangle _boxCard1Rect;
        private Rectangle _homeCollectionRect;
        private int _homeCollectionPage;
        private bool _isHomeCollectionSwipeTracking;
        private bool _isHomeCollectionSwiping;
        private Point _homeCollectionSwipeStart;
        private Rectangle _todoQuickAddRect;
        private Rectangle _todoAdvancedPlanRect;
        private Rectangle _todoAddCountdownBtnRect;
        private TileCustomItem? _lastClickedTodoItem;
        private long _lastClickedTodoTime;

        // ✅【灵动岛 / 粘边悬浮 桥接句柄】
        private const int EdgeHandleWidth = 30;
        private const int EdgeHandleHeight = 124;
        private const int EdgeHandleGap = 10;
        private const int EdgeSnapDistance = 8;
        private bool _edgeHandleHover = false;
        private long _edgeShownTick = 0;
        private bool _edgeAnimating = false;
        private System.Windows.Forms.Timer? _edgeAnimTimer;
        private EdgeBridgeWindow? _edgeBridge; // 外部边缘薄桥！

        // ✅【Windows Snapshot 全局缓存 & 铁律免闪烁底图帧】
        private Point? _underlayOrigin; // 底图相对于窗体的整体偏移原点（用于绝不偏位！）
        private long _lastSnapshotCheck = 0; // 高频帧判定周期戳（防截图撕裂性能拖慢）

        // ✅ 模块三：精华集全局横向胶囊页签命中矩阵注册池
        private List<Rectangle> _inlineTabRects = new();

        private const int GeniusNavTop = 50;
        private const int GeniusNavHeight = 28;
        private int _geniusGroupPage;
        private bool _geniusHomeNormalized;
        private const int GeniusHeaderButtonCount = 4;
        private const int GeniusHeaderBottom = 47;
        internal const int GeniusHomeWidth = 340;
        internal const int GeniusHomeHeight = 314;
        private const int GPad = 13;
        private long _lockHintAt;
        internal const int BreatheHomeHeight = 305;
        private const int V3Pad = 21;
        private const int V3HeaderTop = 21;
        private const int V3HeaderSize = 28;
        private const int V3ClockTop = 62;
        private const int V3TimeBox = 44;
        private const int V3Content = 298;
        private const int V3Radius = 21;
        private static Image? _breatheCat;
        private static bool _breatheCatTried;
        private const int NestFlyoutSlideDip = 40;
        private const int NestSinkDip = 60;
        private bool _flyoutActive;
        private int _flyoutSavedX;
        private int _flyoutSavedY;
        private int _flyoutSavedW;
        private int _flyoutSavedH;
        private bool _flyoutSavedCollapsed;
        internal static string? DebugStowFrameDir;
        private bool _iconsPending;
        private static System.Windows.Forms.Timer? _iconRefreshTimer;
        private Bitmap? _moveLayer;
        private (int, byte)[]? _edgeMask;
        private DibSurface? _moveSurface;
        private const uint WM_PORTAL_CHANGED = 0x802A;
        private const uint WM_PORTAL_ROOT_PICKED = 0x802B;
        private int _portalRefreshPosted;
        private string? _pendingPortalRoot;
        private Rectangle _btnPortalSortRect;
        private Rectangle _portalStateActionRect;
        private Rectangle _portalStateAction2Rect;
        private uint _lastDropKeyState;
        private uint _lastDropAllowed;
        /// <summary>
        /// ThreadStatic gives each thread its own copy of this flag, and each copy starts at false.
        /// </summary>
        [ThreadStatic]
        internal static bool PromoCtor;
        private bool _promoUi;
        internal Action<Bitmap>? PromoCapture;

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateDIBSection(
            IntPtr hdc, ref BitmapInfoHeader bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        private readonly FolderPortal _portal;
        private readonly Func<IEnumerable<Rectangle>> _getSiblingBounds;
        private readonly Action _onStateChanged;
        private readonly Action _onNewTileRequested;
        private readonly Action<TileWindow> _onDeleteRequested;
        private readonly Win32.WndProc _wndProcDelegate;

        /// <summary>
        /// Only values marked Utc are converted. Local and Unspecified times pass through unchanged
        /// and are treated as already local.
        /// </summary>
        private static DateTime CompactToLocal(DateTime t)
            => t.Kind == DateTimeKind.Utc ? t.ToLocalTime() : t;

        /// <summary>
        /// A lowercase 'h' in the culture's short time pattern means 12-hour time. For example,
        /// "h:mm tt" gives true and "HH:mm" gives false.
        /// </summary>
        private static bool CompactUses12Hour()
            => System.Globalization.CultureInfo.CurrentCulture
                   .DateTimeFormat.ShortTimePattern.Contains('h');

        // ── 整合胶囊 V1：时钟块（纯函数 · 只依赖 DateTime + 任务快照 · 同一时刻两次构建完全一致）──
        private CompactClockModel BuildCompactClockModel(DateTime now)
        {
            // Layout and painting both call this, so every field here must come only from `now`
            // and Config for them to agree.
            var m = new CompactClockModel();
            bool h12 = CompactUses12Hour();
            m.Hm = now.ToString(h12 ? "h:mm" : "HH:mm", System.Globalization.CultureInfo.CurrentCulture);
            if (h12)
            {
                var fmt = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
                m.Ampm = now.Hour < 12 ? fmt.AMDesignator : fmt.PMDesignator;
            }
            // With seconds off this stays an empty string. Both measure and draw test Length > 0,
            // so the seconds slot then takes no width.
            m.Seconds = Config.CompactClockSeconds
                ? ":" + now.ToString("ss", System.Globalization.CultureInfo.InvariantCulture)
                : "";
            // Indexed by DayOfWeek, where Sunday is 0 and Saturday is 6.
            m.Weekday = CompactWeekdays[(int)now.DayOfWeek];
            // Month and day are not zero-padded, so 7 March gives "3月7日".
            m.Date = $"{now.Month}月{now.Day}日";

            // 同一遍枚举：今日完成 + 待办 + 最近未完成
            DateTime startOfDay = now.Date;
            DateTime windowFrom = now.AddMinutes(-10);   // 已到点≤10 分钟的仍滚动显示
            DateTime windowTo = now.AddMinutes(60);      // 1 小时窗口
            TileCustomItem? pick = null;
            DateTime pickTime = DateTime.MaxValue;
            // Only Normal items count. Every incomplete one adds to Pending whether or not it has
            // a reminder. The pick is the earliest reminder inside [now−10 min, now+60 min].
            // Because the test is a strict <, a tie keeps the item that comes first in the list.
            // Example: at 14:00, reminders at 13:55, 14:30 and 15:10 pick 13:55, and 15:10 falls
            // outside the window.
            foreach (var it in Config.Items)
            {
                if (it.ItemType != TodoItemType.Normal) continue;
                if (!it.IsCompleted)
                {
                    m.Pending++;
                    if (it.ReminderTime is DateTime rt)
                    {
                        var lc = CompactToLocal(rt);
                        if (lc >= windowFrom && lc <= windowTo && lc < pickTime)
                        {
                            pick = it;
                            pickTime = lc;
                        }
                    }
                }
                else if (it.CompletedAt is DateTime cat && CompactToLocal(cat).Date == startOfDay)
                {
                    m.DoneToday++;
                }
            }
            m.Total = m.Pending + m.DoneToday;   // 全天体量：既完成的 + 还剩的

            // No reminder in the window leaves NextId, LiveTitle and LiveSub at their defaults.
            if (pick != null)
            {
                string title = pick.Title ?? "";
                // Titles longer than 8 characters keep their first 8 and get an ellipsis. "Prepare
                // weekly report" becomes "Prepare …".
                if (title.Length > 8) title = title.Substring(0, 8) + "…";
                m.NextId = pick.Id;
                m.LiveTitle = title;
                // 「N 分钟后」按截去秒数后的本地分钟差计算
                var ptLocal = new DateTime(pickTime.Year, pickTime.Month, pickTime.Day,
                                           pickTime.Hour, pickTime.Minute, 0);
                var nowLocal = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
                m.MinutesToNext = (int)Math.Round((ptLocal - nowLocal).TotalMinutes);
                // Warm includes overdue reminders, whose difference is zero or negative. It also
                // covers anything due within 15 minutes, and it turns the dot orange.
                m.NextWarm = m.MinutesToNext <= 15;
                // A reminder up to 10 minutes late shows "现在" instead of a negative count.
                string rel = m.MinutesToNext <= 0 ? "现在" : $"{m.MinutesToNext} 分钟后";
                // The reminder time always uses invariant 24-hour HH:mm, even when the main clock
                // shows 12-hour time.
                m.LiveSub = pickTime.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " · " + rel;
            }
            return m;
        }

        private static float MeasureCompactText(Graphics g, string text, Font font)
        {
            // Null or empty returns 0, so callers can add the result without checking.
            if (string.IsNullOrEmpty(text)) return 0f;
            // GenericTypographic：与 DrawString 绘制一致
            return g.MeasureString(text, font, new SizeF(4000, 400), StringFormat.GenericTypographic).Width;
        }

        /// <summary>
        /// 排版（纯几何 · 与 HTML 版同套数：时间起点 18 · 分段间距 · 内容区 [18, end] · +18 右 padding
        /// → 宽 = 文（ceil）+ 36，≤360）。必须与 DrawCompactClockPill 共用（命中/绘制不分裂）。
        /// </summary>
        private CompactClockLayout MeasureCompactClock(Graphics g, CompactClockModel m)
        {
            // Each segment width is summed in the same order that DrawCompactClockPill advances x.
            var L = new CompactClockLayout();
            L.HmW = MeasureCompactText(g, m.Hm, CompactFont(26, true, true));
            // The 1 px and 4 px lead gaps are stored inside SecW and AmPmW. The draw code adds
            // them before the text and subtracts them after, so its total advance equals these
            // widths.
            if (m.Seconds.Length > 0) L.SecW = 1f + MeasureCompactText(g, m.Seconds, CompactFont(15, true, true));
            if (!string.IsNullOrEmpty(m.Ampm)) L.AmPmW = 4f + MeasureCompactText(g, m.Ampm, CompactFont(11, false, false));
            if (m.HasNext)
            {
                float tW = MeasureCompactText(g, m.LiveTitle, CompactFont(13, true, false));
                float sW = MeasureCompactText(g, m.LiveSub, CompactFont(12, false, false));
                L.BlockGap = 12f;
                // The 13 px covers the 6 px dot plus its gap, matching the tx = x + 13 offset used
                // when drawing the title.
                L.BlockW = 13f + Math.Max(tW, sW);
            }
            else
            {
                float wW = MeasureCompactText(g, m.Weekday, CompactFont(12, true, false));
                float dW = MeasureCompactText(g, m.Date, CompactFont(12, false, false));
                L.BlockGap = 12f;
                // The date block is as wide as the wider of its two stacked lines.
                L.BlockW = Math.Max(wW, dW);
            }
            // The ring appears only when today has any pending or completed task.
            L.RingOn = m.Total > 0;
            // Worked example: HmW 60, no seconds or AM/PM, gap 12, block 50 and the ring on give
            // end = 18 + 60 + 12 + 50 + 36 = 176. The width is then ceil(176 + 18) = 194, which is
            // under the 360 cap.
            float end = 18f + L.HmW + L.SecW + L.AmPmW + L.BlockGap + L.BlockW;
            // The 36 px reserve is the 14 px gap plus the 22 px ring diameter used by
            // DrawCompactRing.
            if (L.RingOn) end += 36f;
            L.ContentEnd = end;
            L.Width = Math.Min((int)Math.Ceiling(end + 18f), CompactMaxWidth);
            return L;
        }

        private int MeasureCompactClockWidth(CompactClockModel m)
        {
            // A throwaway 1×1 bitmap supplies a Graphics for measuring when no paint surface is
            // available.
            using (var probe = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(probe))
                return MeasureCompactClock(g, m).Width;
        }

        /// <summary>
        /// Builds a fresh model, so the result can change as the minute, the seconds or the pending
        /// reminder change.
        /// </summary>
        private int MeasureCompactClockWidthNow()
            => MeasureCompactClockWidth(BuildCompactClockModel(DateTime.Now));

        private static Font CompactFont(int px, bool bold, bool numeric)
        {
            // The cache is static, so every window shares the same Font objects for a given (px,
            // bold, numeric) key. Nothing here disposes them.
            var key = (px, bold, numeric);
            if (CompactFontCache.TryGetValue(key, out Font cached)) return cached;
            Font f = numeric ? CreateCompactNumericFont(px)
                             : new Font("Microsoft YaHei UI", px, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            CompactFontCache[key] = f;
            return f;
        }

        /// <summary>数字专用：依次尝试 Segoe UI Variable Display Semibold / Segoe UI Semibold，均缺失时回退 Segoe UI 粗体。</summary>
        private static Font CreateCompactNumericFont(int px)
        {
            // GDI+ substitutes another family for a name that is not installed. Comparing f.Name
            // with the requested name catches that. Mismatches are disposed, and exceptions are
            // swallowed, so the loop moves on to the next candidate.
            foreach (string fam in new[] { "Segoe UI Variable Display Semib", "Segoe UI Variable Display Semibold", "Segoe UI Semibold" })
            {
                try
                {
                    var f = new Font(fam, px, FontStyle.Regular, GraphicsUnit.Pixel);
                    if (string.Equals(f.Name, fam, StringComparison.OrdinalIgnoreCase)) return f;
                    f.Dispose();
                }
                catch { }
            }
            // Used only when no candidate resolved to its own family.
            return new Font("Segoe UI", px, FontStyle.Bold, GraphicsUnit.Pixel);
        }

        // ── 壁纸玻璃：本窗屏幕正下方桌面位图 · HTML 版 CSS filter: blur(22px) saturate(180%) ──
        private Bitmap? GetCompactWallpaper(int width)
        {
            // A width of 44 or less returns null, and the caller then fills the capsule with a
            // solid colour.
            if (width <= CompactPillHeight + 4) return null;
            // ⚠ 缓存键含布局+Genius面皮版本（皮肤切后主界面 v 必变 → 缓存一定失效，不串皮）
            string key = $"{Config.X},{Config.Y},{width},{GeniusSkins.Version},{_ui},{Environment.TickCount64 / 300000L}";
            // A hit returns the cached instance itself, so callers must not dispose it.
            if (key == _compactBgKey) return _compactBg;
            // The key is stored before rendering. If the capture throws, the same key keeps
            // returning null until position, width, skin, _ui or the time bucket changes.
            _compactBgKey = key;
            _compactBg?.Dispose();
            _compactBg = null;
            Bitmap? wall = null;
            // The capture rectangle starts P(1) in from the window origin and spans P(width − 2)
            // by P(CompactPillHeight), matching the capsule drawn at (1, 1).
            try { wall = WallpaperGlass.Render(new Rectangle(Config.X + P(1), Config.Y + P(1), P(width - 2),
                P(CompactPillHeight)), fast: false); } catch { }
            if (wall != null)
            {
                // Brightness is judged on the raw capture, before saturation boosts it.
                UpdateCompactLuma(wall);
                _compactBg = SaturateCompactWallpaper(wall, 1.8f);   // saturate(180%)（整合胶囊独立参数）
                wall.Dispose();
            }
            return _compactBg;
        }

        /// <summary>按壁纸平均亮度（带滞回阈值）切换明暗墨色。</summary>
        private void UpdateCompactLuma(Bitmap wall)
        {
            // Samples every 4th pixel in both directions and weights each with Rec. 709 luma
            // coefficients, scaled to 0–1.
            double sum = 0; int n = 0;
            for (int y = 0; y < wall.Height; y += 4)
                for (int x = 0; x < wall.Width; x += 4)
                {
                    var c = wall.GetPixel(x, y);
                    sum += (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;
                    n++;
                }
            // An empty bitmap leaves the current light/dark choice untouched.
            if (n == 0) return;
            double lum = sum / n;
            // Hysteresis: the average must rise above 0.66 to switch to dark ink on light, or fall
            // below 0.58 to switch to light ink on dark. A value such as 0.62 keeps whatever was
            // chosen last.
            if (lum > 0.66) _compactIsDark = false;
            else if (lum < 0.58) _compactIsDark = true;
        }

        /// <summary>与 CSS filter: saturate(s) 同式的饱和度矩阵。</summary>
        private static Bitmap SaturateCompactWallpaper(Bitmap src, float s)
        {
            // GDI+ applies the matrix to row vectors, so each row holds one input channel's
            // contributions. Every column sums to (1 − s)(rw + gw + bw) + s = 1, which leaves
            // greys unchanged. With s = 1.8, the red diagonal is 1.8 − 0.8 × 0.2126 ≈ 1.63.
            const float rw = 0.2126f, gw = 0.7152f, bw = 0.0722f;
            float sr = (1 - s) * rw, sg = (1 - s) * gw, sb = (1 - s) * bw;
            var cm = new ColorMatrix(new[] {
                new[]{ sr + s, sr, sr, 0f, 0f },
                new[]{ sg, sg + s, sg, 0f, 0f },
                new[]{ sb, sb, sb + s, 0f, 0f },
                new[]{ 0f, 0f, 0f, 1f, 0f },
                new[]{ 0f, 0f, 0f, 0f, 1f } });
            // Returns a new bitmap that the caller owns. The source is left as it was.
            var dst = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
            using (var dg = Graphics.FromImage(dst))
                using (var ia = new ImageAttributes())
                {
                    ia.SetColorMatrix(cm);
                    dg.DrawImage(src, new Rectangle(0, 0, dst.Width, dst.Height),
                                 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
                }
            return dst;
        }

        /// <summary>顶光内描边：自上而下渐变（明 80%→50%→35% · 暗 22%→6%→3%）。</summary>
        private static LinearGradientBrush CompactInnerStrokeBrush(int w, bool dark)
        {
            // The 90° angle runs the gradient top to bottom across the 40 px capsule, starting at
            // y = 1. Flip-tiling avoids a hard seam where the stroke goes outside that band.
            var b = new LinearGradientBrush(new RectangleF(0, 1, w, 40), Color.White, Color.White, 90f);
            b.InterpolationColors = dark
                ? new ColorBlend { Positions = new[] { 0f, 0.5f, 1f },
                                   Colors = new[] { Color.FromArgb(56, 255, 255, 255),
                                                    Color.FromArgb(15, 255, 255, 255),
                                                    Color.FromArgb(8, 255, 255, 255) } }
                : new ColorBlend { Positions = new[] { 0f, 0.5f, 1f },
                                   Colors = new[] { Color.FromArgb(204, 255, 255, 255),
                                                    Color.FromArgb(128, 255, 255, 255),
                                                    Color.FromArgb(89, 255, 255, 255) } };
            b.WrapMode = WrapMode.TileFlipXY;
            return b;
        }

        /// <summary>
        /// The left arc sweeps from the bottom through the left to the top, and the right arc does
        /// the mirror. CloseFigure adds the straight top and bottom edges. Both end caps are
        /// semicircles as wide as the rectangle is high.
        /// </summary>
        private static GraphicsPath CompactCapsulePath(RectangleF r)
        {
            var p = new GraphicsPath();
            float d = r.Height;
            p.AddArc(r.X, r.Y, d, d, 90f, 180f);
            p.AddArc(r.Right - d, r.Y, d, d, 270f, 180f);
            p.CloseFigure();
            return p;
        }

        /// <summary>字体上缘高度（按字号单位）。</summary>
        private static float CompactAscent(Font font)
        {
            FontFamily fam = font.FontFamily;
            FontStyle st = font.Style;
            // Converts design-unit ascent to the font's size units. For example, a cell ascent of
            // 2210 over an em height of 2048 at size 26 gives about 28.1.
            return fam.GetCellAscent(st) * font.Size / fam.GetEmHeight(st);
        }

        private static void DrawCompactText(Graphics g, string text, Font font, Brush brush,
            float x, float centerY)
        {
            if (string.IsNullOrEmpty(text)) return;
            // 按字体高度垂直居中于 centerY
            float y = centerY - font.GetHeight(g) / 2f;
            g.DrawString(text, font, brush, x, y, StringFormat.GenericTypographic);
        }

        /// <summary>按给定顶边绘制文字。</summary>
        private static void DrawCompactTextAt(Graphics g, string text, Font font, Brush brush,
            float x, float top)
        {
            if (string.IsNullOrEmpty(text)) return;
            g.DrawString(text, font, brush, x, top, StringFormat.GenericTypographic);
        }

        /// <summary>绘制整合胶囊：壁纸玻璃底 + 时间 + 下一项提醒/日期 + 今日进度环；isInteractive 时按悬停点叠加高亮。</summary>
        private void DrawCompactClockPill(Graphics g, int width, bool isInteractive)
        {
            // Clamped to at least 1 so the brushes and paths below never get a zero or negative
            // width.
            int w = Math.Max(1, width);
            g.TextRenderingHint = TextRenderingHint.AntiAlias;

            // Layout is measured with the paint Graphics, so the positions below use the same
            // metrics as the drawn text.
            var m = BuildCompactClockModel(DateTime.Now);
            var L = MeasureCompactClock(g, m);

            bool dark = _compactIsDark;
            Color primary = dark ? Color.White : Color.FromArgb(255, 29, 29, 31);
            // The hover test uses the whole 42 px window height rather than the capsule path.
            bool hover = isInteractive && new Rectangle(0, 0, w, CompactWindowHeight).Contains(_lastHoverPoint);
            _compactHoverDrawn = hover;
            using GraphicsPath cap = CompactCapsulePath(new RectangleF(1, 1, w - 2, CompactPillHeight));
            Bitmap? wall = GetCompactWallpaper(w);
            if (wall != null)
            {
                using (var tb = new TextureBrush(wall, WrapMode.Clamp))
                {
                    // Scales the capture by 1/_ui and translates it by P(1)/_ui, bringing the
                    // captured pixels back into the pill's drawing coordinates.
                    tb.Transform = new Matrix(1f / _ui, 0, 0, 1f / _ui, P(1) / _ui, P(1) / _ui);
                    g.FillPath(tb, cap);
                }
            }
            else
            {
                using (var solid = new SolidBrush(dark ? Color.FromArgb(255, 20, 20, 22) : Color.FromArgb(255, 236, 238, 242)))
                    g.FillPath(solid, cap);
            }
            // 玻璃着色层
            using (var tint = new SolidBrush(dark ? Color.FromArgb(212, 18, 18, 20) : Color.FromArgb(196, 248, 248, 250)))
                g.FillPath(tint, cap);
            if (hover)
            {
                using (var hover2 = new SolidBrush(dark ? Color.FromArgb(20, 255, 255, 255) : Color.FromArgb(10, 0, 0, 0)))
                    g.FillPath(hover2, cap);
            }
            // 边：外环 1px + 内环 1px 顶光渐变
            using (GraphicsPath ring = CompactCapsulePath(new RectangleF(0.5f, 0.5f, w - 1f, CompactPillHeight + 1f)))
            using (var stroke = new Pen(dark ? Color.FromArgb(89, 0, 0, 0) : Color.FromArgb(26, 0, 0, 0), 1f)) g.DrawPath(stroke, ring);
            using (GraphicsPath inner = CompactCapsulePath(new RectangleF(1.5f, 1.5f, w - 3f, CompactPillHeight - 1f)))
            using (var ig = CompactInnerStrokeBrush(w, dark))
            using (var ip = new Pen(ig, 1f)) g.DrawPath(ip, inner);

            using (var primaryBrush = new SolidBrush(primary))
            using (var mutedBrush = new SolidBrush(Color.FromArgb(140, primary)))   // 次级 HTML rgba(..,0.55)
            {
                // 时间：left 18 · 垂直中线 21
                Font hmF = CompactFont(26, true, true);
                float x = 18f;
                float midY = 21f;
                float timeTop = midY - hmF.GetHeight(g) / 2f;
                DrawCompactTime(g, m, hmF, primary, x, timeTop, w);
                x += L.HmW;
                if (m.Seconds.Length > 0)
                {
                    // 秒用次级色，上缘与时分字体上缘对齐
                    Font sFont = CompactFont(15, true, true);
                    using (var secBrush = new SolidBrush(Color.FromArgb(128, primary)))
                    {
                        // Aligns the tops of the two ascents rather than the line boxes. If the 26
                        // px face's ascent is 28 and the 15 px face's is 16, the seconds start 12
                        // px below timeTop.
                        float m15Top = timeTop + CompactAscent(hmF) - CompactAscent(sFont);
                        x += 1f;
                        DrawCompactTextAt(g, m.Seconds, sFont, secBrush, x, m15Top);
                        x += L.SecW - 1f;
                    }
                }
                if (!string.IsNullOrEmpty(m.Ampm))
                {
                    x += 4f;
                    DrawCompactText(g, m.Ampm, CompactFont(11, false, false), mutedBrush, x, 21f);
                    x += L.AmPmW - 4f;
                }

                // The same gap is added in MeasureCompactClock before the block width.
                x += L.BlockGap;
                if (m.HasNext)
                {
                    Color dotColor = m.NextWarm ? Color.FromArgb(255, 159, 10) : Color.FromArgb(100, 210, 255);   // 墨色 #64d2ff · 警示 #ff9f0a
                    // ⚠ 呼吸圈只在开始后的 1.8s 内画
                    if (_breathActive)
                    {
                        // Each 900 ms cycle moves ph from 0 to 1, which grows the radius to 6 px
                        // and fades the alpha from 89 to 0. At be = 1350, ph = 0.5, rr = 3 and the
                        // alpha is 44.
                        long be = Environment.TickCount64 - _breathStart;
                        if (be >= 0 && be < CompactBreathCycleMs * CompactBreathCycles)
                        {
                            float ph = ((be % CompactBreathCycleMs) / (float)CompactBreathCycleMs);
                            float rr = 6f * ph;
                            using (var ring = new SolidBrush(Color.FromArgb((int)(89f * (1 - ph)), dotColor)))   // α .35→0
                                g.FillEllipse(ring, x + 3f - rr, midY - rr, 2 * rr, 2 * rr);
                        }
                    }
                    using (var dot = new SolidBrush(dotColor))
                        g.FillEllipse(dot, x, 18f, 6f, 6f);
                    // The text starts at the same 13 px offset that MeasureCompactClock adds to
                    // BlockW.
                    float tx = x + 13f;
                    DrawCompactText(g, m.LiveTitle, CompactFont(13, true, false), primaryBrush, tx, 14f);
                    DrawCompactText(g, m.LiveSub, CompactFont(12, false, false), mutedBrush, tx, 28f);
                }
                else
                {
                    using (var muted = new SolidBrush(Color.FromArgb(235, primary)))   // 周几次级 HTML rgba(..,.92)
                        DrawCompactText(g, m.Weekday, CompactFont(12, true, false), muted, x, 14f);
                    DrawCompactText(g, m.Date, CompactFont(12, false, false), mutedBrush, x, 28f);
                }
                // Advances by the measured block width whichever branch drew, keeping the ring
                // position identical to the layout.
                x += L.BlockW;

                if (L.RingOn)
                {
                    // The 14 px gap plus the 22 px ring makes up the 36 px that
                    // MeasureCompactClock reserves.
                    x += 14;
                    DrawCompactRing(g, x, 21f, m, dark, primary);
                }
            }
        }


        /// <summary>今日进度环（r=11 · 2.5px 线宽）：轨底 + 进度弧（#30d158 暗 / #34c759 明）·
        /// pending&gt;0 中心显示数字 · pending=0&amp;done&gt;0 显示对勾。</summary>
        private static void DrawCompactRing(Graphics g, float x, float cy, CompactClockModel m,
                                            bool dark, Color primary)
        {
            const float r = 11f;
            // The ring occupies a 22 × 22 square starting at x and vertically centred on cy.
            var rect = new RectangleF(x, cy - r, 22, 22);
            Color arcColor = dark ? Color.FromArgb(48, 209, 88) : Color.FromArgb(52, 199, 89);
            // With nothing pending and at least one task done today, a filled green disc with a
            // white check replaces the track and the number.
            if (m.Pending == 0 && m.DoneToday > 0)
            {
                using (var ab = new SolidBrush(arcColor)) g.FillEllipse(ab, rect);
                using (var ck = new Pen(Color.White, 2f){ StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(ck, new[] { new PointF(x + 6.6f, cy + 0.55f),
                                            new PointF(x + 9.9f, cy + 3.85f),
                                            new PointF(x + 15.4f, cy - 3.3f) });
                return;
            }
            // 轨底
            RectangleF inner = RectangleF.Inflate(rect, -1.25f, -1.25f);   // 2.5px 线的中心环
            using (var track = new Pen(dark ? Color.FromArgb(41, 255, 255, 255) : Color.FromArgb(31, 0, 0, 0), 2.5f))
                g.DrawEllipse(track, inner);
            // Swept angle is the share of today's tasks that are done: 3 done out of 4 gives 270°.
            // Callers draw the ring only when Total > 0. The 0.5° floor skips the arc entirely
            // when nothing is done.
            float pct = 360f * m.DoneToday / m.Total;
            if (pct > 0.5f)
            {
                using (var arc = new Pen(arcColor, 2.5f){ StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(arc, inner, -90, pct);   // -90° 起点 · 顺时针
            }
            // 数字（pending>99 → "99+"）
            string num = m.Pending > 99 ? "99+" : m.Pending.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The three-character "99+" uses an 8 px face so it fits inside the ring.
            Font f = CompactFont(m.Pending > 99 ? 8 : 11, false, true);
            using (var nb = new SolidBrush(primary))
            {
                // Centres the number horizontally on x + 11 and vertically on cy, the ring's
                // centre.
                float cx = x + 11f;
                float nw = MeasureCompactText(g, num, f);
                float nh = f.GetHeight(g);
                DrawCompactTextAt(g, num, f, nb, cx - nw / 2f, cy - nh / 2f);
            }
        }

    }
}
