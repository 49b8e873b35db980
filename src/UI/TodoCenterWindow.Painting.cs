using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.UI.Notes;
namespace VelteRix.Prototype.UI;

internal sealed partial class TodoCenterWindow : Form
{
    // Selection state that the current _base snapshot was rendered with.
    private object? _baseSel;
    /// <summary>
    /// RepaintRows compares these against _sel and _selVisible; a mismatch means the highlight
    /// baked into _base is stale, so only a full redraw is correct.
    /// </summary>
    private bool _baseSelVisible;

    /// <summary>
    /// ox/oy are the pixel origin and kx/ky the extra scale. The "flat" case is identity scale with
    /// the origin at the _mpx margin, which is exactly how RenderBase calls it, e.g. DrawScene(g,
    /// 10, 10, 1, 1) with _mpx = 10.
    /// </summary>
    private void DrawScene(Graphics g, double ox, double oy, double kx, double ky)
    {
        int sw = _finalScreen.Width;
        int sh = _finalScreen.Height;
        float r = (float)(CornerDip * _s);
        bool flat = kx == 1.0 && ky == 1.0 && _mpx == ox && _mpx == oy;
        // Fastest path: the pre-rendered frame is blitted at device pixel 0,0, and the transform
        // is reset around it so whatever Prep set up cannot shift or scale it.
        if (flat && _staticFrame != null)
        {
            GraphicsState transform = g.Save();
            g.ResetTransform();
            g.DrawImageUnscaled(_staticFrame, 0, 0);
            g.Restore(transform);
        }
        else if (flat)
        {
            GraphicsState transform = g.Save();
            g.ResetTransform();
            DrawShadowAt(g, 0f, 0f);
            // The panel starts at _mpx so the shadow drawn at 0,0 has a margin of that width on
            // each side.
            GraphicsPath path = RR(new RectangleF(_mpx, _mpx, sw, sh), r);
            // The texture is used only when it matches the panel size exactly; otherwise the panel
            // gets the solid SolidBase color.
            if (_panelBase != null && _panelBase.Size == new Size(sw, sh))
            {
                using TextureBrush brush = new TextureBrush(_panelBase);
                // Moves the texture origin to the panel's top-left corner so texture pixel 0,0
                // lands on the panel corner rather than on the bitmap corner.
                brush.TranslateTransform(_mpx, _mpx);
                g.FillPath(brush, path);
            }
            else
            {
                using SolidBrush brush = new SolidBrush(SolidBase);
                g.FillPath(brush, path);
            }
            DrawHairline(g, _mpx, _mpx, sw, sh, r);
            path.Dispose();
            g.Restore(transform);
        }
        else
        {
            // Animated case: the whole panel is drawn at 0,0 under the caller's offset and scale,
            // and the shadow at -_mpx keeps the same relative position it has in the flat case.
            GraphicsState transform = g.Save();
            g.TranslateTransform((float)ox, (float)oy);
            g.ScaleTransform((float)kx, (float)ky);
            DrawShadowAt(g, -_mpx, -_mpx);
            using (GraphicsPath path = RR(new RectangleF(0f, 0f, sw, sh), r))
            {
                // Clipping to the rounded path gives the stretched panel image rounded corners; if
                // _panelBase is null, only the shadow and hairline appear.
                g.SetClip(path);
                if (_panelBase != null)
                {
                    g.DrawImage(_panelBase, 0, 0, sw, sh);
                }
                g.ResetClip();
            }
            DrawHairline(g, 0.0, 0.0, sw, sh, r);
            g.Restore(transform);
        }
        // Content transform order is translate, then kx/ky, then _s, so a logical x maps to ox +
        // kx*_s*x. Example: ox = 10, kx = 1, _s = 1.5 puts logical x 20 at pixel 40.
        GraphicsState contentState = g.Save();
        g.TranslateTransform((float)ox, (float)oy);
        g.ScaleTransform((float)kx, (float)ky);
        g.ScaleTransform((float)_s, (float)_s);
        PaintContent(g, Ink);
        g.Restore(contentState);
    }

    /// <summary>
    /// The inner stroke is inset half a pixel with size W-1 by H-1, so a 1-pixel pen centered on
    /// the path stays inside the W by H panel. Its radius shrinks by 0.5, floored at 0, to stay
    /// concentric.
    /// </summary>
    private void DrawHairline(Graphics g, double x, double y, int W, int H, float r)
    {
        using (Pen pen = new Pen(HairInner, 1f))
        {
            g.DrawPath(pen, RR(new RectangleF((float)x + 0.5f, (float)y + 0.5f, W - 1, H - 1), Math.Max(0f, r - 0.5f)));
        }
        // The outer line is drawn in the light theme only; it is outset by half a pixel with
        // radius r+0.5, so it hugs the outside edge.
        if (!_dark)
        {
            using Pen pen = new Pen(HairOuter, 1f);
            g.DrawPath(pen, RR(new RectangleF((float)x - 0.5f, (float)y - 0.5f, W + 1, H + 1), r + 0.5f));
        }
    }

    private void RenderBase()
    {
        // If _work is still null after EnsureDib, the method returns without touching _base or the
        // hit lists.
        EnsureDib();
        if (_work == null)
        {
            return;
        }
        long ts = Stopwatch.GetTimestamp();
        EnsureAssets();
        _sideHits.Clear();
        _listHits.Clear();
        _rowRect.Clear();
        using (Graphics g = Graphics.FromImage(_work))
        {
            Prep(g);
            // Clears to transparent so the shadow margin and the area outside the rounded corners
            // stay see-through.
            g.Clear(Color.Transparent);
            DrawScene(g, _mpx, _mpx, 1.0, 1.0);
        }
        _base?.Dispose();
        // Replaces the previous snapshot with a premultiplied copy of the whole frame; RepaintRows
        // copies row rectangles back from it.
        _base = _work.Clone(new Rectangle(0, 0, _work.Width, _work.Height), PixelFormat.Format32bppPArgb);
        // Records the selection that was painted into _base so a later partial repaint can check
        // that the baked-in highlight is still right.
        _baseSel = _sel;
        _baseSelVisible = _selVisible;
        TodoPerf.Tick("center render", Stopwatch.GetElapsedTime(ts));
    }

    private void Redraw()
    {
        // Only logs the skip; the following check does the actual early return for animating, not
        // ready, or disposed.
        if (_animating && _ready && !base.IsDisposed)
        {
            Clk("redraw skipped (animating)");
        }
        if (!_ready || base.IsDisposed || _animating)
        {
            return;
        }
        // Any exception during render or push is logged and swallowed, so a paint failure does not
        // leave this method.
        try
        {
            if (ClkDebugOn)
            {
                ScrPre();
            }
            RenderBase();
            Push();
            if (ClkDebugOn)
            {
                ScrPost();
            }
            OnePixelCheck("redraw");
            // While an inline editor is open, it is repositioned after every full redraw to follow
            // the newly painted layout.
            if (_editing != null)
            {
                PlaceOverlay();
            }
        }
        catch (Exception ex)
        {
            NoteStore.Log("todo center redraw error " + ex.Message);
        }
    }

    /// <summary>
    /// The list viewport in device pixels: logical ListX/ListTop and sizes multiplied by _s,
    /// rounded, then offset by the _mpx margin.
    /// </summary>
    private Rectangle ListClipPx() => new Rectangle(_mpx + (int)Math.Round(ListX * _s), _mpx + (int)Math.Round(ListTop * _s), (int)Math.Round(MainW * _s), (int)Math.Round((ListBottom - ListTop) * _s));

    /// <summary>
    /// Device rectangle of a 48-unit row at layout offset liY, shifted up by _scroll. Example:
    /// ListTop 140, liY 96, _scroll 48, _s 1.25, _mpx 10 gives y = 10 + round(188*1.25) = 245.
    /// </summary>
    private Rectangle RowPx(double liY) => new Rectangle(_mpx + (int)Math.Round(ListX * _s), _mpx + (int)Math.Round((ListTop + liY - _scroll) * _s), (int)Math.Round(MainW * _s), (int)Math.Round(48.0 * _s));

    /// <summary>
    /// Repaints at most two rows (for example, old and new selection) in place. Without a base
    /// snapshot, when the selection differs from the snapshot's, or while animating or not ready,
    /// it falls back to a full Redraw.
    /// </summary>
    private void RepaintRows(string? a, string? b)
    {
        if (_base == null || _work == null || _animating || !_ready || !Equals(_baseSel, _sel) || _baseSelVisible != _selVisible)
        {
            Redraw();
            return;
        }
        long ts = Stopwatch.GetTimestamp();
        try
        {
            TodoInk ink = Ink;
            DateTime now = DateTime.Now;
            Rectangle clip = ListClipPx();
            using Graphics g = Graphics.FromImage(_work);
            Prep(g);
            // Null ids are skipped; if a equals b, the same row is simply painted twice.
            string?[] ids = new string?[2] { a, b };
            foreach (string? id in ids)
            {
                if (id == null)
                {
                    continue;
                }
                // Ids not present in the current _flat layout (filtered out or removed) are
                // skipped, and no rows move.
                LayoutItem? layoutItem = _flat.FirstOrDefault((LayoutItem l) => l.Item.Id == id);
                if (layoutItem == null)
                {
                    continue;
                }
                // Intersecting with the list viewport keeps a half-scrolled row from painting over
                // the search bar or the new-item bar.
                Rectangle rectangle = Rectangle.Intersect(RowPx(layoutItem.Y), clip);
                if (!rectangle.IsEmpty)
                {
                    g.SetClip(rectangle);
                    // The row area is first restored from _base so the row is drawn on a clean
                    // background instead of over its previous antialiased pixels.
                    g.DrawImage(_base, rectangle, rectangle, GraphicsUnit.Pixel);
                    GraphicsState transform = g.Save();
                    // Rebuilds PaintMain's transform chain (margin, _s, list origin minus scroll)
                    // so layoutItem.Y can be used in the same layout coordinates.
                    g.TranslateTransform(_mpx, _mpx);
                    g.ScaleTransform((float)_s, (float)_s);
                    g.TranslateTransform((float)ListX, (float)(ListTop - _scroll));
                    // No highlight is drawn here; the guard has ensured that the selection fill
                    // already in _base matches the current selection.
                    TodoRowPainter.DrawCenterRow(g, ink, PartialHost, now, layoutItem.Item, 0.0, layoutItem.Y, MainW, 48.0);
                    g.Restore(transform);
                    g.ResetClip();
                }
            }
            // A single push after both rows are patched.
            Push();
        }
        catch (Exception ex)
        {
            NoteStore.Log("todo center rows error " + ex.Message);
        }
        // Timing is recorded whether or not painting threw.
        TodoPerf.Tick("center frame", Stopwatch.GetElapsedTime(ts));
    }

    /// <summary>
    /// Paints in logical units: the sidebar first, then the main area, then the resize grip. The
    /// grip is three diagonal strokes of length 4, 8 and 12 that end 9 units from the bottom-right
    /// corner; e.g. the second runs from (PW-9, PH-17) to (PW-17, PH-9).
    /// </summary>
    private void PaintContent(Graphics g, TodoInk ink)
    {
        _sideHits.Clear();
        _listHits.Clear();
        _rowRect.Clear();
        PaintSidebar(g, ink);
        PaintMain(g, ink);
        using Pen pen = new Pen(Color.FromArgb(_dark ? 90 : 120, ink.Sec));
        double pW = PW;
        double pH = PH;
        for (int num = 1; num <= 3; num++)
        {
            var len = 4 * num;
            g.DrawLine(pen, (float)(pW - 9.0), (float)(pH - 9.0 - len), (float)(pW - 9.0 - len), (float)(pH - 9.0));
        }
    }

    /// <summary>
    /// The double modulo wraps negative indices too. With 6 colors, i = -1 gives ((-1 % 6) + 6) % 6
    /// = 5.
    /// </summary>
    private static Color CatDot(int i) => CatPalette[((i % CatPalette.Length) + CatPalette.Length) % CatPalette.Length];

    private int CatIdx(string name, int order) => TodoRowPainter.CatIndexOf(name);

    /// <summary>
    /// Draws a small glyph centered on cx,cy with a 1.5 round-capped pen. PaintSidebar passes the
    /// tile index, so tiles 0 to 2 get the explicit cases and tile 3 the default.
    /// </summary>
    internal static void DrawTileGlyph(Graphics g, int kind, double cx, double cy, Color c)
    {
        using Pen pen = new Pen(c, 1.5f);
        pen.StartCap = LineCap.Round;
        pen.EndCap = LineCap.Round;
        switch (kind)
        {
            // A filled disc of radius 3.6 with eight rays every 45 degrees, running from radius 6
            // to 8.4.
            case 0:
                {
                    using (SolidBrush brush = new SolidBrush(c))
                    {
                        g.FillEllipse(brush, (float)(cx - 3.6), (float)(cy - 3.6), 7.2f, 7.2f);
                    }
                    for (int i = 0; i < 8; i++)
                    {
                        var rad = (double)i * Math.PI / 4.0;
                        g.DrawLine(pen, (float)(cx + 6.0 * Math.Cos(rad)), (float)(cy + 6.0 * Math.Sin(rad)), (float)(cx + 8.4 * Math.Cos(rad)), (float)(cy + 8.4 * Math.Sin(rad)));
                    }
                    break;
                }
            case 1:
                {
                    using (GraphicsPath path = RR(new RectangleF((float)(cx - 6.5), (float)(cy - 5.5), 13f, 12f), 2.5f))
                    {
                        g.DrawPath(pen, path);
                    }
                    g.DrawLine(pen, (float)(cx - 6.5), (float)(cy - 1.5), (float)(cx + 6.5), (float)(cy - 1.5));
                    g.DrawLine(pen, (float)(cx - 3.0), (float)(cy - 8.0), (float)(cx - 3.0), (float)(cy - 5.0));
                    g.DrawLine(pen, (float)(cx + 3.0), (float)(cy - 8.0), (float)(cx + 3.0), (float)(cy - 5.0));
                    break;
                }
            // Three horizontal strokes 12 units wide, spaced 4.2 apart around cy.
            case 2:
                {
                    for (int j = -1; j <= 1; j++)
                    {
                        float y = (float)(cy + (double)j * 4.2);
                        g.DrawLine(pen, (float)(cx - 6.0), y, (float)(cx + 6.0), y);
                    }
                    break;
                }
            // A filled disc above center, with a vertical stem and a crossbar below it.
            default:
                {
                    using (SolidBrush brush = new SolidBrush(c))
                    {
                        g.FillEllipse(brush, (float)(cx - 3.2), (float)(cy - 7.5), 6.4f, 6.4f);
                    }
                    g.DrawLine(pen, (float)cx, (float)(cy - 1.2), (float)cx, (float)(cy + 7.0));
                    g.DrawLine(pen, (float)(cx - 3.5), (float)(cy - 1.2), (float)(cx + 3.5), (float)(cy - 1.2));
                    break;
                }
        }
    }

    /// <summary>
    /// A 9-unit circle whose top-left is x,y, with a handle running from its lower-right at +8 to
    /// +11.5.
    /// </summary>
    private static void DrawMagnifier(Graphics g, double x, double y, Color c)
    {
        using Pen pen = new Pen(c, 1.5f);
        pen.StartCap = LineCap.Round;
        pen.EndCap = LineCap.Round;
        g.DrawEllipse(pen, (float)x, (float)y, 9f, 9f);
        g.DrawLine(pen, (float)(x + 8.0), (float)(y + 8.0), (float)(x + 11.5), (float)(y + 11.5));
    }

    private void PaintSidebar(Graphics g, TodoInk ink)
    {
        double pH = PH;
        double sideW = _sideW;
        // One-unit divider centered on the sidebar's right edge, from the top to the panel height.
        using (var brush = new SolidBrush(ink.Line)) g.FillRectangle(brush, (float)(sideW - 0.5), 0f, 1f, (float)pH);
        if (!_compact) GeniusDesktopWidget.TodoText(g, "待办", GeniusDesktopWidget.TodoFont(17f, FontStyle.Bold), ink.Text, 21.0, 18.0, sideW - 42.0, 26.0);
        string[] sN = ["今天", "计划", "全部", "常驻"];
        int[] sC = { _cntToday, _cntPlan, _cntAll, _cntPin };
        for (int i = 0; i < 4; i++)
        {
            double sx, sty, sw, sh;
            // Compact mode stacks one column of 44-high tiles 50 apart. Otherwise tiles form a 2x2
            // grid; e.g. sideW 240 gives sw = (240-36)/2 = 102, and tile 3 sits at sx = 124, sty =
            // 138.
            if (_compact) { sw = SideCompactW - 16; sh = 44.0; sx = 8.0; sty = 62.0 + i * (sh + 6.0); }
            else { sw = (sideW - 28 - 8.0) / 2.0; sh = 68.0; sx = 14.0 + (i % 2) * (sw + 8.0); sty = 62.0 + (i / 2) * (sh + 8.0); }
            // A tile is active when the integer value of _smart equals its index, so the first
            // four Smart values line up with the sN label order.
            bool on = (int)_smart == i;
            Color tile = on ? SmartYellow : ink.Fill;
            Color glyc = on ? InkDark : ink.Text;
            using (GraphicsPath card = RR(new RectangleF((float)sx, (float)sty, (float)sw, (float)sh), 14f))
            { using (SolidBrush brush = new SolidBrush(tile)) g.FillPath(brush, card); }
            string cnt = sC[i].ToString();
            if (_compact)
            {
                // Compact tiles show only the centered count, with no badge, glyph or label.
                GeniusDesktopWidget.TodoText(g, cnt, GeniusDesktopWidget.TodoFont(15f, FontStyle.Bold), glyc, sx, sty, sw, sh, StringAlignment.Center);
            }
            else
            {
                using (var badge = new SolidBrush(on ? Color.FromArgb(29, 29, 31) : TileBadge[i])) g.FillEllipse(badge, (float)sx + 12f, (float)sty + 12f, 26f, 26f);
                // Glyphs are white on the badge except on the inactive first tile, where they use
                // the dark color.
                Color bfg = on || i != 0 ? Color.White : Color.FromArgb(29, 29, 31);
                DrawTileGlyph(g, i, sx + 25.0, sty + 25.0, bfg);
                GeniusDesktopWidget.TodoText(g, cnt, GeniusDesktopWidget.TodoFont(22f, FontStyle.Bold, true), glyc, sx + 30.0, sty + 10, sw - 40, 30.0, StringAlignment.Far);
                GeniusDesktopWidget.TodoText(g, sN[i], GeniusDesktopWidget.TodoFont(12.5f), glyc, sx + 12.0, sty + sh - 12.0 - 18, sw - 24, 18.0);
            }
            // Hit ids are "smart:0" to "smart:3", matching the tile index.
            _sideHits.Add((new RectangleF((float)sx, (float)sty, (float)sw, (float)sh), "smart:" + i));
        }
        // Compact mode ends here, so the done, events and category rows and their hit rectangles
        // do not exist in that mode.
        if (_compact) return;

        // Fixed rows start at 228, below the grid, whose second row ends at 62 + 76 + 68 = 206.
        double fy = 228.0;
        if (_smart == Smart.Done)
        {
            using (GraphicsPath hi = RR(new RectangleF(14f, (float)fy, (float)(sideW - 28.0), 34f), 10f))
            { using (SolidBrush brush = new SolidBrush(ink.Fill)) g.FillPath(brush, hi); }
        }
        using (var brushd = new SolidBrush(ink.Done)) g.FillEllipse(brushd, 22f, (float)fy + 12f, 10f, 10f);
        GeniusDesktopWidget.TodoText(g, "已完成", GeniusDesktopWidget.TodoFont(13.5f), ink.Text, 40.0, fy, 110.0, 34.0);
        GeniusDesktopWidget.TodoText(g, _cntDone.ToString(), GeniusDesktopWidget.TodoFont(12f), ink.Sec, sideW - 21.0 - 60.0, fy, 60.0, 34.0, StringAlignment.Far);
        _sideHits.Add((new RectangleF(14f, (float)fy, (float)(sideW - 28.0), 34f), "done"));

        // Rows are 34 units tall and stacked directly; the events row sits right below the done
        // row.
        double dy = fy + 34.0;
        if (_smart == Smart.Events)
        {
            using (GraphicsPath card = RR(new RectangleF(14f, (float)dy, (float)(sideW - 28.0), 34f), 10f))
            { using (SolidBrush brush = new SolidBrush(ink.Fill)) g.FillPath(brush, card); }
        }
        DrawHourglass(g, 27.0, dy + 17.0, ink.Sec);
        GeniusDesktopWidget.TodoText(g, "倒计时与纪念日", GeniusDesktopWidget.TodoFont(13.5f), ink.Text, 40.0, dy, sideW - 40.0 - 40.0, 34.0);
        GeniusDesktopWidget.TodoText(g, _cntEvents.ToString(CultureInfo.InvariantCulture), GeniusDesktopWidget.TodoFont(12f), ink.Sec, sideW - 21.0 - 30.0, dy, 30.0, 34.0, StringAlignment.Far);
        _sideHits.Add((new RectangleF(14f, (float)dy, (float)(sideW - 28.0), 34f), "events"));

        // 18 units of gap before the section heading and 22 after it, before the first category
        // row.
        double py = dy + 34.0 + 18.0;
        GeniusDesktopWidget.TodoText(g, "分类", GeniusDesktopWidget.TodoFont(12f, FontStyle.Bold), ink.Ter, 21.0, py, sideW - 42.0, 16.0);
        py += 22.0;
        for (int ci = 0; ci < _cats.Count; ci++)
        {
            (string cn, int cc) = _cats[ci];
            // A category row is highlighted only in category mode and only when its name equals
            // _cat.
            if (_smart == Smart.Category && _cat == cn)
            {
                using GraphicsPath hi = RR(new RectangleF(14f, (float)py, (float)(sideW - 28.0), 34f), 10f);
                using SolidBrush brush = new SolidBrush(ink.Fill);
                g.FillPath(brush, hi);
            }
            using (var brushd = new SolidBrush(CatDot(CatIdx(cn, ci)))) g.FillEllipse(brushd, 22f, (float)py + 12f, 10f, 10f);
            GeniusDesktopWidget.TodoText(g, cn, GeniusDesktopWidget.TodoFont(13.5f), ink.Text, 40.0, py, sideW - 100.0, 34.0);
            GeniusDesktopWidget.TodoText(g, cc.ToString(), GeniusDesktopWidget.TodoFont(12f), ink.Sec, sideW - 21.0 - 40.0, py, 40.0, 34.0, StringAlignment.Far);
            _sideHits.Add((new RectangleF(14f, (float)py, (float)(sideW - 28.0), 34f), "cat:" + cn));
            py += 34.0;
        }
        // The add-category row follows the last category, or the heading if _cats is empty.
        GeniusDesktopWidget.TodoText(g, "＋ 新分类", GeniusDesktopWidget.TodoFont(13.5f), ink.Sec, 22.0, py, sideW - 40.0, 34.0);
        _sideHits.Add((new RectangleF(14f, (float)py, (float)(sideW - 28.0), 34f), "cat_new"));
    }

    private void PaintMain(Graphics g, TodoInk ink)
    {
        double lx = ListX;
        double mw = MainW;
        double pH = PH;
        double pw = PW;
        // In events mode the card page owns the whole main area, so none of the list, search or
        // new-item hit rectangles are added.
        if (_smart == Smart.Events)
        {
            PaintCardPage(g, ink);
            return;
        }
        // While an overlay _ov exists, the text of the bar it belongs to (search when _ovIsSearch,
        // otherwise the new-item bar) is not painted; the bar backgrounds still are.
        bool showSearchBar = _ov != null && _ovIsSearch;
        bool showCatBar = _ov != null && !_ovIsSearch;
        // Any other Smart value, including category mode, uses the category name as the title.
        string text = _smart switch
        {
            Smart.Today => "今天",
            Smart.Plan => "计划",
            Smart.All => "全部",
            Smart.Pinned => "常驻",
            Smart.Done => "已完成",
            _ => _cat,
        };
        GeniusDesktopWidget.TodoText(g, text, GeniusDesktopWidget.TodoFont(22f, FontStyle.Bold), ink.Text, lx, 16.0, mw - 120.0, 36.0);
        DateTime today = DateTime.Today;
        int pending = _flat.Count((LayoutItem l) => !l.Item.IsCompleted);
        // The subtitle is the date plus a count: the done total in Done mode, otherwise the
        // incomplete items in _flat.
        string hm = $"{today.Month} 月 {today.Day} 日 星期{Wd(today)}  ·  " + ((_smart == Smart.Done) ? $"{_cntDone} 项" : $"还有 {pending} 项");
        GeniusDesktopWidget.TodoText(g, hm, GeniusDesktopWidget.TodoFont(12f), ink.Sec, lx, 54.0, mw, 18.0);
        // Two circle buttons right-aligned 36 units apart, inset by the corner radius.
        DrawCircleBtn(g, ink, pw - CornerDip - 14.0, 34.0, "collapse");
        DrawCircleBtn(g, ink, pw - CornerDip - 14.0 - 36.0, 34.0, "sort");

        using (var bar = RR(new RectangleF((float)lx, 88f, (float)mw, 34f), 10f)) using (var fill = new SolidBrush(ink.Fill)) g.FillPath(fill, bar);
        DrawMagnifier(g, lx + 12.0, 99.0, ink.Ter);
        if (!showSearchBar)
        {
            if (_searchText.Length == 0)
            {
                GeniusDesktopWidget.TodoText(g, "搜索标题、详情里的内容", GeniusDesktopWidget.TodoFont(14f), ink.Ter, lx + 32.0, 88.0, mw - 44.0, 34.0);
            }
            else
            {
                GeniusDesktopWidget.TodoText(g, _searchText, GeniusDesktopWidget.TodoFont(14f), ink.Text, lx + 32.0, 88.0, mw - 44.0, 34.0);
            }
        }
        // The search field's hit rectangle goes into _sideHits, like the other chrome, not into
        // the list hits.
        _sideHits.Add((new RectangleF((float)lx, 88f, (float)mw, 34f), "search"));
        double top = ListTop;
        double bottom = ListBottom;
        if (_layout.Count == 0)
        {
            // Chooses a hint in priority order: an active search first, then Today, then category
            // mode, then a generic one.
            string hint = ((_search.Length > 0) ? "没有匹配的待办" : ((_smart == Smart.Today) ? "今天还没有安排" : ((_smart == Smart.Category) ? "这里还没有待办 · 点底部“新建…”写第一条" : "这里还没有待办")));
            GeniusDesktopWidget.TodoText(g, hint, GeniusDesktopWidget.TodoFont(14f), ink.Sec, lx, top + 60.0, mw, 24.0, StringAlignment.Center);
        }
        else
        {
            GraphicsState transform = g.Save();
            // Clips to the list viewport and shifts by -_scroll so items are drawn at their layout
            // Y values.
            g.SetClip(new RectangleF((float)lx, (float)top, (float)mw, (float)(bottom - top)));
            g.TranslateTransform((float)lx, (float)(top - _scroll));
            double viewTop = _scroll;
            double viewBottom = _scroll + (bottom - top);
            DateTime now = DateTime.Now;
            foreach (LayoutItem lm in _layout)
            {
                // Items lying entirely above or below the visible window are skipped.
                if (lm.Y + lm.H < viewTop || lm.Y > viewBottom)
                {
                    continue;
                }
                // Headers draw a label and a right-aligned count and add no hit area.
                if (lm.Header)
                {
                    GeniusDesktopWidget.TodoText(g, lm.Text, GeniusDesktopWidget.TodoFont(12f, FontStyle.Bold), ink.Ter, 8.0, lm.Y, mw - 16.0, 16.0);
                    GeniusDesktopWidget.TodoText(g, lm.Count, GeniusDesktopWidget.TodoFont(12f), ink.Ter, 0.0, lm.Y, mw - 8.0, 16.0, StringAlignment.Far);
                    continue;
                }
                TileCustomItem item = lm.Item;
                // The selection fill appears only while _selVisible is set, which RepaintRows
                // relies on via _baseSelVisible.
                if (item.Id == _sel && _selVisible)
                {
                    using GraphicsPath hi = RR(new RectangleF(0f, (float)lm.Y, (float)mw, 48f), 10f);
                    using SolidBrush brush = new SolidBrush(ink.Fill);
                    g.FillPath(brush, hi);
                }
                TodoRowPainter.DrawCenterRow(g, ink, Host, now, item, 0.0, lm.Y, mw, 48.0);
            }
            g.Restore(transform);
        }
        // The new-item bar is 48 tall and sits 68 above the bottom, leaving a 20-unit margin.
        double barY = pH - 68.0;

        using (var nb = RR(new RectangleF((float)lx, (float)barY, (float)mw, 48f), 14f)) using (var nbf = new SolidBrush(ink.Fill)) g.FillPath(nbf, nb);
        using (var swatch = new SolidBrush(SmartYellow)) g.FillEllipse(swatch, (float)lx + 12f, (float)barY + 13f, 22f, 22f);
        using (var plus = new Pen(Color.FromArgb(29, 29, 31), 1.8f))
        {
            // The plus is centered at (lx+23, barY+24), the center of the 22-unit swatch at lx+12,
            // barY+13.
            float pcx = (float)lx + 23f;
            float pcy = (float)barY + 24f;
            g.DrawLine(plus, pcx, pcy - 5f, pcx, pcy + 5f);
            g.DrawLine(plus, pcx - 5f, pcy, pcx + 5f, pcy);
        }
        if (!showCatBar)
        {
            if (_newText.Length == 0)
            {
                GeniusDesktopWidget.TodoText(g, "新建…", GeniusDesktopWidget.TodoFont(15f), ink.Ter, lx + 46.0, barY, 50.0, 48.0);
                GeniusDesktopWidget.TodoText(g, "可以直接写“明天 9 点 打电话 !”  #分类", GeniusDesktopWidget.TodoFont(14f), ink.Ter, lx + 98.0, barY, mw - 110.0, 48.0);
            }
            else
            {
                GeniusDesktopWidget.TodoText(g, _newText, GeniusDesktopWidget.TodoFont(15f), ink.Text, lx + 46.0, barY, mw - 60.0, 48.0);
            }
        }
        _sideHits.Add((new RectangleF((float)lx, (float)barY, (float)mw, 48f), "newbar"));
        // The toast is painted last so it sits over the list and just above the new-item bar.
        PaintUndoToast(g, ink, lx, mw, barY);
    }

    private void PaintUndoToast(Graphics g, TodoInk ink, double x0, double mw, double barY)
    {
        // A category undo is shown only when there is no item undo, so the item undo takes
        // priority.
        if (!_undo.HasValue && _catUndo is var (title, rows, index, wasEmpty))
        {
            PaintCatUndo(g, ink, x0, mw, barY, (title, rows, index, wasEmpty)); return;
        }
        if (_undo is (var item, _, _))
        {
            // Width is capped at 380 and the toast is centered horizontally, 12 units above the
            // bar; e.g. mw 500 gives tw 380 at tx = x0 + 60.
            double tw = Math.Min(mw - 40.0, 380.0);
            double th = 36.0;
            double tx = x0 + (mw - tw) / 2.0;
            double ty = barY - 12.0 - th;
            using (GraphicsPath bar = RR(new RectangleF((float)tx, (float)ty, (float)tw, (float)th), 18f)) using (SolidBrush brush = new SolidBrush(ink.Toast)) g.FillPath(brush, bar);
            string act = ZenithGlassRenderer.SanitizeGdiString(item.Title ?? "");
            // Titles longer than 14 characters are cut to 14 and given an ellipsis so the message
            // fits the toast.
            if (act.Length > 14) act = act.Substring(0, 14) + "…";
            GeniusDesktopWidget.TodoText(g, "已删除「" + act + "」", GeniusDesktopWidget.TodoFont(13f), ink.Text, tx + 16.0, ty, tw - 110.0, th);
            GeniusDesktopWidget.TodoText(g, "撤销", GeniusDesktopWidget.TodoFont(13f, FontStyle.Bold), ink.AccentText, tx + tw - 80.0, ty, 64.0, th, StringAlignment.Far);
            // Only the rightmost 96 units of the toast, around the action label, respond as
            // "undo".
            _sideHits.Add((new RectangleF((float)(tx + tw - 96.0), (float)ty, 96f, (float)th), "undo"));
        }
    }
}
