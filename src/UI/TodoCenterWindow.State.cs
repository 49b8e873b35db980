/*
 * Holds the today-center window's state and the helpers that turn the today tile's items into
 * filtered, dated and sorted data for drawing. Reload loads the items, drops event items and
 * clears the open record editors, then calls Rebuild before Redraw. UpdateCompact switches layout
 * by DIP width and marks the panel dirty. SetWindowFor places the window around the panel
 * rectangle. The static helpers bucket items by day and category, and Matches and Sorted apply the
 * current search text and sort mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using SkiaSharp;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Promo;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Notes;
using Timer = System.Windows.Forms.Timer;

namespace VelteRix.Prototype.UI
{
    /// <summary>
    /// 今日中心广角视图(独立窗口):展示投给「今日待办」磁贴的条目,
    /// 支持按分类/搜索筛选与排序,窄屏时切换精简布局。
    /// </summary>
    internal sealed partial class TodoCenterWindow : Form
    {
        // 面板的 DIP 宽高
        double PW => _finalScreen.Width / _s;
        double PH => _finalScreen.Height / _s;

        // —— 日历 / 类别 / 搜索 / 排序 交互状态 ——
        // 当前显示月
        DateTime _calMonth;
        string _cardSel;           // 卡片单选
        int _cardCols;             // 上一帧卡片列数
        readonly List<(RectangleF R, string Act)> _cardHits; // 上一帧卡片命中
        readonly List<string> _cardOrder;                    // 列表 id 顺序
        readonly Dictionary<string, RectangleF> _cardRectById; // 上一帧卡片卡面
        readonly Timer _anim;
        readonly Timer _toastT;
        readonly Timer _clkT;
        readonly Timer _scrT;
        bool _lastUlwOk;
        readonly Timer _flashT;
        int _healPending;          // 被丢的面板屏位变化·安静后据此恢复一次
        int _healPref;             // _healPending 时记录其屏
        readonly Timer _shotT;     // 队列化截图的触发定时器
        string _shotSmart;         // 待截图的智能片短名(null=无待办)
        // 时钟正计时
        readonly Stopwatch _sw;

        // 数据:投给「今日待办」的磁贴条目
        List<TileCustomItem> _all; // 全部(不含日程事件)
        string _cat;               // null = 全部
        string _search;            // 标签搜索(空=不筛)
        string _searchText;
        string _newText;
        readonly HashSet<string> _extraCats; // 侧边下拉里、但还没放任何卡片的分类
        readonly Dictionary<string, int> _catColor; // 用过的分类配色
        readonly List<LayoutItem> _layout; // 多列瀑布流
        readonly List<LayoutItem> _flat;     // 全部叶子(扫光/点选共用)
        readonly List<(RectangleF R, string Act)> _sideHits;
        readonly List<(RectangleF R, string Act)> _listHits;
        readonly Dictionary<string, RectangleF> _rowRect;
        readonly Dictionary<string, (bool Edit, string Text)> _detail; // 每卡展开的记录编辑器
        readonly List<(string Cat, int Idx)> _cats; // 侧边分类(改名/删除用)
        readonly Timer _wheelT;
        PointF _mouseC, _mouseD; // 内容空间 / 卡面空间
        IntPtr _dc, _hbm;
        bool _panelDirty;        // 视觉面板需重绘
        byte _alpha;            // 背板整体淡入淡出

        readonly Dictionary<string, long> _doneAt;
        readonly Timer _doneT;

        DateTime _suppressUntil; // ShowWindow 抑制截止
        // 已保存的窗口大小
        Size SavedSize()
        {
            // The saved size is used only when both saved width and height are positive; if either
            // is zero, the design size is used instead.
            var s = GeniusWidgetManager.Instance?.Settings;
            // The saved DIP size is multiplied by _s and rounded, and each side is held at or
            // above MinW/MinH after the same conversion.
            if (s != null && s.TodoCenterW > 0 && s.TodoCenterH > 0)
                return new Size(Math.Max((int)Math.Round(MinW * _s), (int)Math.Round(s.TodoCenterW * _s)),
                                Math.Max((int)Math.Round(MinH * _s), (int)Math.Round(s.TodoCenterH * _s)));
            return new Size((int)Math.Round(DesignW * _s), (int)Math.Round(DesignH * _s));
        }
        // 同步窗口 DIP 物理宽度 → 精简/复杂 切换(切换即 dirty,下一帧按新布局画)
        void UpdateCompact()
        {
            // Compact layout applies when the DIP width is strictly below CompactBelowDip; at
            // exactly that width the full layout with a 200-wide sidebar is kept.
            _compact = PW < CompactBelowDip;
            _sideW = _compact ? SideCompactW : 200;
            _panelDirty = true;
        }
        // 面板矩形(内容坐标)→ 窗口屏幕矩形(外扩阴影边界,不动布局)
        Rectangle WinRect(Rectangle panel)
        {
            // Inflate grows every side by _mpx, so the window is 2*_mpx larger than the panel in
            // each dimension while the panel layout stays put.
            var w = Rectangle.Inflate(panel, _mpx, _mpx);
            if (_offscreen)
                w.Offset(_offDx, _offDy);
            return w;
        }
        // 按面板矩形设置窗口边界(仅在变化时)
        void SetWindowFor(Rectangle panel)
        {
            var w = WinRect(panel);
            // Bounds is assigned only when it differs, which avoids a redundant move or resize on
            // every call.
            if (Bounds != w)
                Bounds = w;
        }
        // 重新读取「今日待办」磁贴数据并重建
        public void Reload()
        {
            var h = NoteStore.HomeTile();
            // PromoDemo.Items takes priority over the home tile; with neither available the list
            // is empty. Event items are excluded in both branches.
            _all = PromoDemo.Items != null
                ? PromoDemo.Items.Where(i => !i.IsEvent()).ToList()
                : (h == null ? new List<TileCustomItem>() : h.Config.Items.Where(i => !i.IsEvent()).ToList());
            // Editors are keyed by item and are cleared so none carries over into the reloaded
            // item set.
            _detail.Clear();
            Rebuild(); Redraw();
        }
    }

    partial class TodoCenterWindow
    {
        /// <summary>
        /// ReminderTime wins over DueDate, and only the date part is kept; an item with neither has
        /// no day.
        /// </summary>
        static DateTime? DayOf(TileCustomItem i)
        { var t = i.ReminderTime ?? i.DueDate; return t.HasValue ? t.Value.Date : (DateTime?)null; }
        /// <summary>
        /// Needs a CompletedAt timestamp as well, converted to local time before comparing with
        /// today's date.
        /// </summary>
        static bool DoneToday(TileCustomItem i)
            => i.IsCompleted && i.CompletedAt.HasValue && i.CompletedAt.Value.ToLocalTime().Date == DateTime.Today;
        // 计划视图里某天只归一组（按顺序取第一个）；周日本周已到头，明天之后都归「以后」
        static string PlanGroup(DateTime day, DateTime today)
        {
            // (7 - dayOfWeek) % 7 counts the days to Sunday: on Wednesday (3) it gives 4, so
            // weekEnd is Sunday; on Sunday (0) it gives 0, so weekEnd is today.
            var weekEnd = today.AddDays((7 - (int)today.DayOfWeek) % 7);
            // The checks run in order, so tomorrow is always 明天 even when it falls inside the
            // week; on Sunday everything after tomorrow lands in 以后.
            return day < today ? "已过期" : day == today ? "今天" : day == today.AddDays(1) ? "明天" : day <= weekEnd ? "本周" : "以后";
        }
        // 星期几的单字
        static string Wd(DateTime d) => "日一二三四五六"[(int)d.DayOfWeek].ToString();
        // 分类固定顺序:今日要事→工作→日程提醒→灵感便签→其余
        static int CatOrder(string name) => name switch
        {
            "今日要事" => 0, "工作" => 1, "日程提醒" => 2, "灵感便签" => 3, _ => 4,
        };
        // 读档契约:老数据 Tag 可能为空 → 归入「今日要事」
        static string TagOf(TileCustomItem i) => string.IsNullOrEmpty(i.Tag) ? "今日要事" : i.Tag;
        bool Matches(TileCustomItem i)
        {
            // An empty search matches everything; _search has to be non-null here.
            if (_search.Length == 0) return true;
            if ((i.Title ?? "").Contains(_search, StringComparison.OrdinalIgnoreCase)) return true;
            // The markdown body is read only when the item has detail, so title hits skip that
            // read.
            return NoteStore.HasDetail(i) &&
                   NoteStore.ReadMarkdown(i).Contains(_search, StringComparison.OrdinalIgnoreCase);
        }
        // 排序:到期优先 / 手动次序 / 最早新增
        List<TileCustomItem> Sorted(List<TileCustomItem> list) => _sort switch
        {
            1 => list.OrderBy(i => i.SortOrder ?? int.MaxValue).ThenBy(i => i.CreatedAt).ToList(),
            2 => list.OrderBy(i => i.CreatedAt).ToList(),
            _ => list.OrderBy(i => i.ReminderTime ?? i.DueDate ?? DateTime.MaxValue).ThenBy(i => i.CreatedAt).ToList(),
        };
    }
}
