using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services.Promo;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI
{
    internal sealed partial class TodoCenterWindow : Form
    {
        // ---- 卡片尺寸 ----
        private const double CardW = 200, CardH = 128, CardGap = 12, CardRadius = 16;

        /// <summary>默认卡片颜色。</summary>
        private const string DefaultCardColor = "#0A84FF";

        /// <summary>
        /// While non-null, the slot whose Id equals the edited item's Id is drawn as the
        /// double-width editor. When the item is null, the "+" slot is the one edited.
        /// </summary>
        private CardEdit _editing;
        /// <summary>
        /// The calendar is drawn only when this is true and a card is also being edited.
        /// </summary>
        private bool _calOpen;
        /// <summary>
        /// The selection outline appears only when this is true and _cardSel matches the slot Id.
        /// </summary>
        private bool _cardSelVisible;
        private int _cntEvents;
        /// <summary>
        /// Total grid height in DIPs written by LayoutCards, without the gap after the last row.
        /// </summary>
        private double _cardsH;
        /// <summary>
        /// Written during DrawEditCard in card content coordinates, which are relative to the list
        /// origin before the scroll offset is applied.
        /// </summary>
        private RectangleF _cardNameRect, _cardDateRect;
        /// <summary>量文字宽的共享画布（不能每个标题 new 一只画布）。</summary>
        private static Bitmap _measureBmp;
        private static Graphics _measureG;

        private const double DesignW = 760, DesignH = 620;
        private const double SideW = 200, SideCompactW = 64, RowH = 48, InsetDip = 13;
        private const double ListTopDip = 136, NewBarH = 48, NewBarBottom = 68;
        private const double MinW = 560, MinH = 440, GripDip = 22, CompactBelowDip = 600;
        private const double MarginDip = 30, CornerDip = 21;
        private const int OffscreenX = -6000, OffscreenY = -6000;
        /// <summary>
        /// Value of the Win32 WS_EX_LAYERED extended window style.
        /// </summary>
        private const int WsExLayered = 0x00080000;

        private static TodoCenterWindow _instance;
        internal static bool? NextDark;

        /// <summary>
        /// Factor that turns DIPs into pixels, as applied in ContentRectToScreen.
        /// </summary>
        private readonly double _s;
        private readonly bool _animate;
        private readonly bool _offscreen;
        private readonly bool _dark;
        /// <summary>
        /// Pixel margin added to Left and Top before content coordinates are mapped to the screen.
        /// </summary>
        private readonly int _mpx;
        private readonly int _offDx, _offDy;
        private double _sideW;
        private bool _compact;
        private readonly Rectangle _startRect;
        private Rectangle _finalScreen;
        private bool _closing;
        private bool _animating;
        private bool _ready;
        private bool _clkPrevDown;
        private bool _clkInMain;
        private Bitmap _scrPreScreen, _scrPreWork;
        private Rectangle _scrRect;
        // ---- 拖动 ----
        private bool _dragging;
        /// <summary>拖动起点的屏幕光标坐标。</summary>
        private Point _dragCur0;
        private Point _dragWin0;
        private Rectangle _dragFinal0;
        private int _healTries;
        private const int HealMethods = 6;
        private int _shotSeq;
        private bool _resizing;
        private Point _rzStart;
        private Size _rzSize;
        private Smart _smart;
        private int _sort;
        private bool _selVisible;
        private (string, List<(string Id, string Cat)>, int? sort, bool smart)? _catUndo;
        private (TileCustomItem Item, int Index, string FromCat)? _undo;
        private int _cntToday, _cntPlan, _cntAll, _cntPin, _cntDone;
        /// <summary>
        /// _scroll is subtracted from content Y both when painting cards and when mapping them to
        /// the screen.
        /// </summary>
        private double _contentH, _scroll, _scrollTarget;
        private string _sel;
        private string _hoverId;
        private TodoRowHost _host, _partial;
        private TodoInk _ink;
        private bool _debugNoAutoClose;
        private bool _debugMade;
        private Bitmap _work, _base, _panelBase, _shadow, _staticFrame;
        private TodoNewRowBox _ov;
        private bool _ovIsSearch;
        internal static bool ClickTrace;
        private static bool? _clkDebugCache;
        /// <summary>
        /// Returning MA_NOACTIVATE in answer to WM_MOUSEACTIVATE lets a click reach the window
        /// without activating it.
        /// </summary>
        private const int WM_MOUSEACTIVATE = 0x0021;
        private const int MA_NOACTIVATE = 3;
        private const double DoneAnimMs = 280, DoneHoldMs = 1200;

        /// <summary>
        /// Native GDI, DWM and user32 imports used for layered-window drawing, screen capture and
        /// window placement.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, ref CcBmi pbmi, uint usage,
            out IntPtr ppvBits, IntPtr hSection, uint offset);
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref VelteRix.Prototype.Native.Win32.POINT pptDst,
            ref VelteRix.Prototype.Native.Win32.SIZE psize, IntPtr hdcSrc, ref VelteRix.Prototype.Native.Win32.POINT pptSrc, uint crKey,
            ref VelteRix.Prototype.Native.Win32.BLENDFUNCTION pblend, uint dwFlags);
        [DllImport("user32.dll")]
        private static extern int GetWindowLongW(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(ClkEnumProc cb, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out ClkRect r);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("gdi32.dll")]
        private static extern bool GdiFlush();
        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowLongPtrW(IntPtr hWnd, int idx, IntPtr v);
        [DllImport("gdi32.dll", EntryPoint = "GetPixel")]
        private static extern uint GdiGetPixel(IntPtr hdc, int x, int y);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")]
        private static extern int SetWindowLongW(IntPtr hWnd, int idx, int v);
        /// <summary>
        /// Second binding of UpdateLayeredWindow with pointer parameters, so that null can be
        /// passed for the destination point and size and the window keeps its current position and
        /// size.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", SetLastError = true)]
        private static extern bool UpdateLayeredWindowNull(IntPtr hwnd, IntPtr hdcDst, IntPtr pptDst,
            IntPtr psize, IntPtr hdcSrc, ref VelteRix.Prototype.Native.Win32.POINT pptSrc, uint crKey,
            ref VelteRix.Prototype.Native.Win32.BLENDFUNCTION pblend, uint dwFlags);
        [DllImport("gdi32.dll")]
        private static extern bool BitBlt(IntPtr hdc, int x, int y, int cx, int cy, IntPtr hdcSrc,
            int x1, int y1, uint rop);
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int value, int size);
        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);

        /// <summary>
        /// A non-null demo list wins even when it is empty. Otherwise the home tile's items are
        /// used, and an empty list is returned when there is no home tile. Only items whose IsEvent
        /// returns true are kept.
        /// </summary>
        private static System.Collections.Generic.List<TileCustomItem> AllEvents()
        {
            if (PromoDemo.Items != null)
                return PromoDemo.Items.Where(i => i.IsEvent()).ToList();
            var h = NoteStore.HomeTile();
            return h != null ? h.Config.Items.Where(i => i.IsEvent()).ToList() : new System.Collections.Generic.List<TileCustomItem>();
        }

        /// <summary>
        /// An item repeats yearly if its type is Anniversary or its yearly-repeat flag is set, so a
        /// flagged countdown also counts.
        /// </summary>
        private static bool IsYearlyItem(TileCustomItem i)
        {
            return i.ItemType == TodoItemType.Anniversary || i.IsAnniversaryRepeatYearly;
        }

        /// <summary>
        /// An empty hex string, or one that ColorTranslator cannot parse, falls back to
        /// DefaultCardColor instead of throwing.
        /// </summary>
        private static Color ColorOfHex(string hex)
        {
            try { if (!string.IsNullOrEmpty(hex)) return ColorTranslator.FromHtml(hex); }
            catch { }
            return ColorTranslator.FromHtml(DefaultCardColor);
        }

        /// <summary>
        /// A null title is treated as empty, and an empty result becomes the "未命名" placeholder.
        /// With max 12, a 15-character title comes back as its first 12 characters plus "…", 13
        /// characters in all.
        /// </summary>
        private static string CleanName(string s, int max)
        {
            var t = ZenithGlassRenderer.SanitizeGdiString((s ?? "").Trim());
            if (t.Length == 0) t = "未命名";
            return t.Length <= max ? t : t.Substring(0, max) + "…";
        }

        /// <summary>
        /// Channel-wise linear blend in which t is the weight of a. Alpha is forced to 255. For
        /// example, a.R 10, b.R 255 and t 0.14 give 1.4 + 219.3 = 220.7, which rounds to 221.
        /// </summary>
        private static Color Mix(Color a, Color b, double t)
        {
            return Color.FromArgb(255,
                (int)Math.Round(a.R * t + b.R * (1 - t)),
                (int)Math.Round(a.G * t + b.G * (1 - t)),
                (int)Math.Round(a.B * t + b.B * (1 - t)));
        }

        /// <summary>
        /// Converts the font's point size to DIPs at 96 per 72, so a 24pt font gives 32 DIPs.
        /// </summary>
        private static double EmDip(Font f)
        {
            return f.Size * 96d / 72d;
        }

        /// <summary>
        /// Scales the family's cell ascent, given in design units, by em size over em height. The
        /// two methods below do the same for descent and line spacing.
        /// </summary>
        private static double AscentDip(Font f)
        {
            return f.FontFamily.GetCellAscent(f.Style) * EmDip(f) / f.FontFamily.GetEmHeight(f.Style);
        }

        private static double DescentDip(Font f)
        {
            return f.FontFamily.GetCellDescent(f.Style) * EmDip(f) / f.FontFamily.GetEmHeight(f.Style);
        }

        private static double LineSpacingDip(Font f)
        {
            return f.FontFamily.GetLineSpacing(f.Style) * EmDip(f) / f.FontFamily.GetEmHeight(f.Style);
        }

        /// <summary>
        /// Creates the 4x4 measuring bitmap on first use and reuses it afterwards.
        /// GenericTypographic leaves out GDI+ padding, so widths match text drawn by
        /// DrawOnBaseline.
        /// </summary>
        private static double TextWidthDip(string s, Font f)
        {
            if (_measureG == null)
            {
                _measureBmp = new Bitmap(4, 4);
                _measureG = Graphics.FromImage(_measureBmp);
            }
            return _measureG.MeasureString(s, f, PointF.Empty, StringFormat.GenericTypographic).Width;
        }

        /// <summary>
        /// DrawString places the top of the text cell at y, so subtracting the ascent puts the
        /// glyph baseline on the requested line.
        /// </summary>
        private static void DrawOnBaseline(Graphics g, string s, Font f, Color c, double x, double baseline)
        {
            using (var brush = new SolidBrush(c))
                g.DrawString(s, f, brush, (float)x, (float)(baseline - AscentDip(f)), StringFormat.GenericTypographic);
        }

        /// <summary>
        /// Sort groups are 0 for upcoming one-off dates, 1 for yearly items, 2 for one-off dates
        /// already passed and 3 for items with no date.
        /// </summary>
        private List<CardInfo> BuildCards()
        {
            var today = DateTime.Today;
            var cards = new List<CardInfo>();
            foreach (var item in AllEvents())
            {
                var info = new CardInfo { Item = item };
                if (!item.TargetDate.HasValue)
                {
                    info.Group = 3;
                    info.Big = "—";
                    info.Unit = "";
                    info.Bottom = "还没有设置日期";
                }
                else if (IsYearlyItem(item))
                {
                    var cd = item.GetCountdownInfo(today);
                    int days = cd.Item1;
                    bool isToday = cd.Item3;
                    // Year of the next occurrence, found as today plus days, minus the original
                    // year. A target four years before that occurrence gives "第 4 年", and 0 falls
                    // through to the plain "每年" text.
                    int years = today.AddDays(days).Year - item.TargetDate.Value.Year;
                    info.Group = 1;
                    info.Days = days;
                    info.IsToday = isToday;
                    info.Big = days.ToString(CultureInfo.InvariantCulture);
                    info.Bottom = isToday ? "就是今天"
                        : years > 0 ? $"第 {years} 年 · 还有 {days} 天"
                        : $"每年 · 还有 {days} 天";
                }
                else
                {
                    var cd = item.GetCountdownInfo(today);
                    int days = cd.Item1;
                    bool isToday = cd.Item3;
                    // A passed item still takes Days from the first tuple element and is only
                    // moved into group 2 with a "since" caption.
                    bool passed = cd.Item4;
                    var target = item.TargetDate.Value;
                    info.Days = days;
                    info.IsToday = isToday;
                    info.Big = days.ToString(CultureInfo.InvariantCulture);
                    if (passed)
                    {
                        info.Group = 2;
                        info.Bottom = $"已经 · {target.Year} 年 {target.Month} 月 {target.Day} 日起";
                    }
                    else
                    {
                        info.Group = 0;
                        info.Bottom = isToday ? "★ 就是今天" : $"还有 · {target.Month} 月 {target.Day} 日 周{Wd(target)}";
                    }
                }
                cards.Add(info);
            }
            // Orders by group, then by day count, then by creation time, so ties between equal day
            // counts keep a stable order.
            return cards.OrderBy(c => c.Group).ThenBy(c => c.Days).ThenBy(c => c.Item.CreatedAt).ToList();
        }

        /// <summary>
        /// Because group 0 sorts first, any upcoming one-off card is named ahead of every yearly
        /// card, even one due sooner. The two fallback texts tell an empty list apart from a list
        /// with nothing upcoming.
        /// </summary>
        private static string CardSubtitle(List<CardInfo> cards)
        {
            var next = cards.FirstOrDefault(c => c.Group <= 1);
            if (next == null)
                return cards.Count != 0 ? "之后没有即将到来的日子" : "还没有倒计时或纪念日，点 ＋ 新建";
            string name = CleanName(next.Item.Title, 12);
            return next.IsToday ? "今天：" + name : $"最近：{name} · 还有 {next.Days} 天";
        }

        /// <summary>
        /// Columns are floor((mainW + gap) / (W + gap)) clamped to 2..4. For mainW 500 that is
        /// floor(512 / 212) = 2, and colW = max(200, (500 - 12) / 2) = 244. Rebuilds _cardOrder and
        /// _cardRectById on every call.
        /// </summary>
        private List<CardSlot> LayoutCards(List<CardInfo> cards)
        {
            double mainW = MainW;
            int cols = Math.Clamp((int)Math.Floor((mainW + CardGap) / (CardW + CardGap)), 2, 4);
            double colW = Math.Max(CardW, (mainW - CardGap * (cols - 1)) / cols);
            _cardCols = cols;

            var slots = new List<CardSlot>();
            foreach (var c in cards)
                slots.Add(new CardSlot { Id = c.Item.Id, Info = c });
            slots.Add(new CardSlot { Id = "+" });

            _cardOrder.Clear();
            _cardRectById.Clear();
            int col = 0, row = 0;
            foreach (var slot in slots)
            {
                // The edited slot spans two columns. A new card being edited matches the "+" slot
                // because its Item is null.
                int span = _editing != null && slot.Id == (_editing.Item?.Id ?? "+") ? 2 : 1;
                // Wraps before placing when a two-column slot would not fit in what is left of the
                // row.
                if (col + span > cols)
                {
                    row++;
                    col = 0;
                }
                double w = span == 2 ? 2 * colW + CardGap : colW;
                slot.R = new RectangleF((float)(col * (colW + CardGap)), (float)(row * (CardH + CardGap)), (float)w, (float)CardH);
                _cardOrder.Add(slot.Id);
                _cardRectById[slot.Id] = slot.R;
                col += span;
                // Wraps after a slot fills the row exactly, so the next slot starts at column 0.
                if (col >= cols)
                {
                    row++;
                    col = 0;
                }
            }
            // A partly filled last row still counts. Two rows give 2 * 140 - 12 = 268 DIPs.
            int rows = col > 0 ? row + 1 : row;
            _cardsH = Math.Max(0, rows * (CardH + CardGap) - CardGap);
            return slots;
        }

        /// <summary>
        /// Adds the list origin, subtracts the scroll offset, scales by _s and offsets by the
        /// window position plus _mpx. With _s 1.5, a card at Y 0 and _scroll 20 lands (ListTop -
        /// 20) * 1.5 pixels below Top + _mpx.
        /// </summary>
        private Rectangle ContentRectToScreen(RectangleF r)
        {
            return new Rectangle(
                Left + _mpx + (int)Math.Round((ListX + r.X) * _s),
                Top + _mpx + (int)Math.Round((ListTop + r.Y - _scroll) * _s),
                (int)Math.Round(r.Width * _s),
                (int)Math.Round(r.Height * _s));
        }

        /// <summary>
        /// Cards are rebuilt on every paint, so the page always reflects the current items and
        /// today's date.
        /// </summary>
        private void PaintCardPage(Graphics g, TodoInk ink)
        {
            double x = ListX;
            double mainW = MainW;
            double pw = PW;
            double top = ListTop;
            double bottom = ListBottom;
            var cards = BuildCards();

            GeniusDesktopWidget.TodoText(g, "倒计时与纪念日", GeniusDesktopWidget.TodoFont(24f, FontStyle.Bold, false),
                ink.Text, x, 16, mainW - 120, 36, StringAlignment.Near);
            GeniusDesktopWidget.TodoText(g, CardSubtitle(cards), GeniusDesktopWidget.TodoFont(12f, FontStyle.Regular, false),
                ink.Sec, x, 54, mainW, 18, StringAlignment.Near);
            DrawCircleBtn(g, ink, pw - CornerDip - 14, 34, "collapse");

            // Hits are cleared before layout and refilled in draw order, so they always match the
            // cards just painted.
            _cardHits.Clear();
            var slots = LayoutCards(cards);
            var state = g.Save();
            // The clip keeps scrolled cards inside the list band. The translation lets card
            // rectangles stay in content coordinates.
            g.SetClip(new RectangleF((float)x, (float)top, (float)mainW, (float)(bottom - top)));
            g.TranslateTransform((float)x, (float)(top - _scroll));
            foreach (var slot in slots)
            {
                if (_editing != null && slot.Id == (_editing.Item?.Id ?? "+"))
                {
                    DrawEditCard(g, ink, slot.R, _editing.Item == null);
                }
                else if (slot.Info == null)
                {
                    DrawNewCard(g, ink, slot.R, _cardSelVisible && _cardSel == "+");
                    _cardHits.Add((slot.R, "card:+"));
                }
                else
                {
                    DrawCardFace(g, ink, slot.R, slot.Info, _cardSelVisible && _cardSel == slot.Id);
                    _cardHits.Add((slot.R, "card:" + slot.Id));
                }
            }
            // The calendar is drawn after all cards so it overlays the cards beneath the date box.
            if (_calOpen && _editing != null)
                DrawCalendar(g, ink, _cardDateRect);
            // Restored before the toast so the toast is neither clipped nor scrolled.
            g.Restore(state);

            PaintUndoToast(g, ink, x, mainW, PH - NewBarBottom);
        }

        /// <summary>
        /// The card fill is the item's tint blended into the surface colour, 14% in light mode and
        /// 22% in dark mode.
        /// </summary>
        private void DrawCardFace(Graphics g, TodoInk ink, RectangleF r, CardInfo c, bool sel)
        {
            var accent = GeniusSkins.AccentColor;
            var tint = ColorOfHex(c.Item.PriorityColor);
            var surface = _dark ? Color.FromArgb(44, 44, 46) : Color.White;

            using (var path = RR(r, 16f))
            using (var fill = new SolidBrush(Mix(tint, surface, _dark ? 0.22 : 0.14)))
                g.FillPath(fill, path);

            // The accent ring for today takes precedence over the selection ring, so a selected
            // card that falls on today shows only the accent.
            if (c.IsToday)
            {
                using (var path = RR(RectangleF.Inflate(r, -1f, -1f), 16f))
                using (var pen = new Pen(accent, 2f))
                    g.DrawPath(pen, path);
            }
            else if (sel)
            {
                using (var path = RR(RectangleF.Inflate(r, -1f, -1f), 16f))
                using (var pen = new Pen(Color.FromArgb(_dark ? 140 : 110, ink.Text), 1.5f))
                    g.DrawPath(pen, path);
            }

            using (var dot = new SolidBrush(tint))
                g.FillEllipse(dot, r.X + 14f, r.Y + 14f, 8f, 8f);

            GeniusDesktopWidget.TodoText(g, CleanName(c.Item.Title, 14), GeniusDesktopWidget.TodoFont(14f, FontStyle.Regular, false),
                ink.Text, r.X + 14f, r.Y + 30f, r.Width - 28f, 20, StringAlignment.Near);

            var bigFont = GeniusDesktopWidget.TodoFont(34f, FontStyle.Bold, true);
            var unitFont = GeniusDesktopWidget.TodoFont(13f, FontStyle.Regular, false);
            // Centres the big font's line spacing in a 44-DIP band that starts 52 DIPs down the
            // card, converts that to a baseline by adding the ascent, then lifts it 6 DIPs.
            double baseline = r.Y + 52f + (44 - LineSpacingDip(bigFont)) / 2 + AscentDip(bigFont) - 6;
            DrawOnBaseline(g, c.Big, bigFont, ink.Text, r.X + 14f, baseline);
            // The unit is placed 4 DIPs after the measured width of the big number and shares its
            // baseline.
            if (c.Unit.Length > 0)
                DrawOnBaseline(g, c.Unit, unitFont, ink.Sec, r.X + 14f + TextWidthDip(c.Big, bigFont) + 4, baseline);

            var bottomFont = GeniusDesktopWidget.TodoFont(11.5f, FontStyle.Regular, false);
            // The bottom caption's descent sits 14 DIPs above the card edge.
            DrawOnBaseline(g, c.Bottom, bottomFont, c.IsToday ? accent : ink.Ter, r.X + 14f, r.Bottom - 14f - DescentDip(bottomFont));
        }

        /// <summary>
        /// Dashed placeholder card with a plus sign drawn 8 DIPs above centre and "新建" beneath it.
        /// Selection turns the dash to the main text colour.
        /// </summary>
        private void DrawNewCard(Graphics g, TodoInk ink, RectangleF r, bool sel)
        {
            using (var path = RR(RectangleF.Inflate(r, -0.5f, -0.5f), 16f))
            using (var dash = new Pen(sel ? ink.Text : Color.FromArgb(_dark ? 90 : 80, ink.Sec), 1.2f) { DashStyle = DashStyle.Dash })
            {
                g.DrawPath(dash, path);
                float cx = r.X + r.Width / 2f;
                float cy = r.Y + r.Height / 2f - 8f;
                using (var plus = new Pen(ink.Sec, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawLine(plus, cx, cy - 9f, cx, cy + 9f);
                    g.DrawLine(plus, cx - 9f, cy, cx + 9f, cy);
                    GeniusDesktopWidget.TodoText(g, "新建", GeniusDesktopWidget.TodoFont(13f, FontStyle.Regular, false),
                        ink.Sec, r.X, cy + 16f, r.Width, 18, StringAlignment.Center);
                }
            }
        }

        /// <summary>
        /// Inline editor drawn at double width. It records hit areas for the name box, both type
        /// pills, the date box, each swatch and, for existing items only, delete.
        /// </summary>
        private void DrawEditCard(Graphics g, TodoInk ink, RectangleF r, bool isNew)
        {
            var ed = _editing;
            var tint = ColorOfHex(ed.Color);
            var surface = _dark ? Color.FromArgb(44, 44, 46) : Color.White;

            using (var path = RR(r, 16f))
            using (var fill = new SolidBrush(Mix(tint, surface, _dark ? 0.22 : 0.14)))
                g.FillPath(fill, path);

            using (var path = RR(RectangleF.Inflate(r, -1f, -1f), 16f))
            using (var pen = new Pen(Color.FromArgb(_dark ? 90 : 60, ink.Text), 1f))
                g.DrawPath(pen, path);

            // The name box stops 178 DIPs short of the inner right edge, which leaves room for the
            // two 70-DIP type pills.
            var nameBox = new RectangleF(r.X + 14f, r.Y + 12f, r.Width - 28f - 178f, 28f);
            using (var path = RR(nameBox, 8f))
            using (var fill = new SolidBrush(ink.Fill))
                g.FillPath(fill, path);
            // Only the placeholder is drawn here. The inset area for the typed name is kept in
            // _cardNameRect.
            if (ed.Name.Length == 0)
                GeniusDesktopWidget.TodoText(g, "给这一天起个名字", GeniusDesktopWidget.TodoFont(15f, FontStyle.Bold, false),
                    ink.Ter, nameBox.X + 8f, nameBox.Y, nameBox.Width - 16f, nameBox.Height, StringAlignment.Near);
            _cardNameRect = new RectangleF(nameBox.X + 8f, nameBox.Y + 2f, nameBox.Width - 16f, nameBox.Height - 4f);
            _cardHits.Add((nameBox, "ed:name"));

            var countdownPill = new RectangleF(r.Right - 14f - 70f - 6f - 70f, r.Y + 12f, 70f, 28f);
            var anniversaryPill = new RectangleF(r.Right - 14f - 70f, r.Y + 12f, 70f, 28f);
            DrawPill(g, ink, countdownPill, "倒计时", ed.Type == TodoItemType.Countdown);
            DrawPill(g, ink, anniversaryPill, "纪念日", ed.Type == TodoItemType.Anniversary);
            _cardHits.Add((countdownPill, "ed:type:1"));
            _cardHits.Add((anniversaryPill, "ed:type:2"));

            var dateBox = new RectangleF(r.X + 14f, r.Y + 52f, 176f, 28f);
            using (var path = RR(dateBox, 14f))
            using (var fill = new SolidBrush(ink.Fill))
                g.FillPath(fill, path);
            string dateText = $"{ed.Date.Year}年 {ed.Date.Month}月 {ed.Date.Day}日  周{Wd(ed.Date)}";
            GeniusDesktopWidget.TodoText(g, dateText, GeniusDesktopWidget.TodoFont(13f, FontStyle.Regular, false),
                ink.Text, dateBox.X + 12f, dateBox.Y, dateBox.Width - 24f, dateBox.Height, StringAlignment.Near);
            _cardDateRect = dateBox;
            _cardHits.Add((dateBox, "ed:date"));

            GeniusDesktopWidget.TodoText(g, "Enter 保存 · Esc 放弃", GeniusDesktopWidget.TodoFont(11.5f, FontStyle.Regular, false),
                ink.Ter, r.X + 204f, r.Y + 52f, r.Width - 232f, 28, StringAlignment.Near);

            for (int i = 0; i < CardPalette.Length; i++)
            {
                string hex = CardPalette[i];
                // Swatches sit 28 DIPs apart. Each 18-DIP circle gets a 26-DIP square hit target
                // that also bounds the selection ring.
                float cx = r.X + 23f + i * 28;
                float cy = r.Y + 104f;
                using (var swatch = new SolidBrush(ColorOfHex(hex)))
                    g.FillEllipse(swatch, cx - 9f, cy - 9f, 18f, 18f);
                if (string.Equals(ed.Color, hex, StringComparison.OrdinalIgnoreCase))
                {
                    using (var ring = new Pen(ink.Text, 1.8f))
                        g.DrawEllipse(ring, cx - 13f, cy - 13f, 26f, 26f);
                }
                _cardHits.Add((new RectangleF(cx - 13f, cy - 13f, 26f, 26f), "ed:color:" + hex));
            }

            // Delete is offered only when editing an existing item, not a new one.
            if (!isNew)
            {
                var del = new RectangleF(r.Right - 14f - 58f, r.Y + 96f, 58f, 22f);
                GeniusDesktopWidget.TodoText(g, "删除", GeniusDesktopWidget.TodoFont(13f, FontStyle.Regular, false),
                    ink.Overdue, del.X, del.Y, del.Width, del.Height, StringAlignment.Far);
                _cardHits.Add((del, "ed:del"));
            }
        }

        /// <summary>
        /// An active pill is filled with SmartYellow and shows bold InkDark text. An inactive one
        /// uses the ink fill and secondary text.
        /// </summary>
        private void DrawPill(Graphics g, TodoInk ink, RectangleF r, string text, bool on)
        {
            using (var path = RR(r, r.Height / 2f))
            using (var fill = new SolidBrush(on ? SmartYellow : ink.Fill))
                g.FillPath(fill, path);
            GeniusDesktopWidget.TodoText(g, text, GeniusDesktopWidget.TodoFont(12.5f, on ? FontStyle.Bold : FontStyle.Regular, false),
                on ? InkDark : ink.Sec, r.X, r.Y, r.Width, r.Height, StringAlignment.Center);
        }
    }
}
