using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI;

/// <summary>待办行的画法（列表窗行 / 中心窗行）+ 标签配色解析，两处共用这一份。</summary>
internal static class TodoRowPainter
{
    /// <summary>item_color 的可选键；<see cref="ColorOfKey"/> 把它映射成勾选圆的颜色，深色皮肤下红/黄/绿/紫取更亮的值。</summary>
    public static readonly string[] ItemColorKeys = { "red", "orange", "yellow", "green", "blue", "purple" };
    /// <summary>
    /// Returns null both for a null or empty key and for any key outside ItemColorKeys, so callers
    /// can fall back to ink.Accent or ink.Ring with ??.
    /// </summary>
    public static System.Drawing.Color? ColorOfKey(string? k)
    {
        if (string.IsNullOrEmpty(k)) return null;
        // The skin is read on every call, so a skin switch shows up at the next paint without any
        // cache to reset.
        bool dark = NoteStore.Skin() == "dark";
        return k switch
        {
            "red"    => dark ? System.Drawing.Color.FromArgb(255, 69, 58) : System.Drawing.Color.FromArgb(255, 59, 48),
            "orange" => System.Drawing.Color.FromArgb(255, 159, 10),
            "yellow" => dark ? System.Drawing.Color.FromArgb(255, 214, 10) : System.Drawing.Color.FromArgb(255, 204, 0),
            "green"  => dark ? System.Drawing.Color.FromArgb(48, 209, 88) : System.Drawing.Color.FromArgb(52, 199, 89),
            "blue"   => System.Drawing.Color.FromArgb(10, 132, 255),
            "purple" => dark ? System.Drawing.Color.FromArgb(191, 90, 242) : System.Drawing.Color.FromArgb(175, 82, 222),
            _ => null,
        };
    }

    // ---------- 标签解析 ----------

    /// <summary>项目标签名：取 Tag，缺省「今日要事」。</summary>
    public static string CatName(TileCustomItem it)
    {
        // A null Tag and an empty Tag both fall back to the default name.
        if (!string.IsNullOrEmpty(it.Tag)) return it.Tag;
        return "今日要事";
    }

    /// <summary>标签默认色下标：「今日要事」0、「灵感便签」1，其余名称 = 2 + 字符码元和 mod 4。</summary>
    public static int DefaultCatIndex(string name)
    {
        if (name == "今日要事") return 0;
        if (name == "灵感便签") return 1;
        // Any other name maps to 2–5; for example "ab" gives 97 + 98 = 195, 195 % 4 = 3, so index
        // 5.
        int sum = 0;
        foreach (char c in name) sum += c; // char→int 即 UTF-16 码元
        return 2 + sum % 4;
    }

    // 标签配色缓存：设置里的 TodoCatColors 按行存「名称\t下标」，字符串没变就复用解析结果。
    private static string _catRaw = "\x01"; // 初值不等于任何真值 → 第一次必解
    /// <summary>
    /// Shared by every row painted on either surface; it is only rebuilt inside CatIndexOf when the
    /// raw settings string differs from _catRaw.
    /// </summary>
    private static readonly Dictionary<string, int> _catMap = new Dictionary<string, int>();

    /// <summary>某标签名的色下标：用户在「标签配色」里设过就用它，没设过退默认色。</summary>
    public static int CatIndexOf(string name)
    {
        string raw = "";
        // A missing manager, missing settings, null value or any exception all yield "", which
        // leaves the map empty so every name gets its default index.
        try { raw = GeniusWidgetManager.Instance?.Settings?.TodoCatColors ?? ""; } catch { /* ignore */ }
        // Reparsing only on change keeps each paint to one string comparison while the user has
        // not edited the tag colours.
        if (raw != _catRaw)
        {
            _catRaw = raw;
            _catMap.Clear();
            foreach (string chunk in raw.Split('\n'))
            {
                string[] kv = chunk.Split('\t');
                // Lines without exactly one tab, or with a non-integer index, are skipped; for a
                // duplicate name the later line wins, e.g. "A\t3\nA\t1" maps A to 1.
                if (kv.Length == 2 && int.TryParse(kv[1], out int i)) _catMap[kv[0]] = i;
            }
        }
        if (!_catMap.TryGetValue(name, out int idx)) return DefaultCatIndex(name);
        return idx;
    }

    public static Color CatColor(TileCustomItem it)
    {
        Color[] p = TodoCenterWindow.CatPalette;
        // The double modulo keeps even negative or oversized stored indices inside the palette;
        // with a 6-colour palette, -1 gives 5 and 8 gives 2.
        return p[((CatIndexOf(CatName(it)) % p.Length) + p.Length) % p.Length];
    }

    // ---------- 共用行绘制 ----------

    /// <summary>列表行：hover 底板按渐变 alpha 淡入，勾选圆带完成动效；标题下依次是来源胶囊、时间、详情胶囊，
    /// hover 时右侧出推迟/编辑按钮，否则有详情时画右箭头。</summary>
    public static void DrawRow(Graphics g, TodoInk ink, TodoRowHost host, DateTime now, TileCustomItem it, double x, double y, double w, double h)
    {
        // hoverRow is the live pointer test, while fade is the per-item animated alpha, which can
        // still be above zero after the pointer leaves, so the plate fades out instead of
        // vanishing.
        bool hoverRow = host.Hover(x, y, w, h);
        double fade = host.HoverAlpha(it.Id);
        if (fade > 0) // hover 底板按渐变 alpha 淡入
        {
            using (var pH = GeniusDesktopWidget.RoundRect(x, y, w, h, 10))
            using (var bH = new SolidBrush(GeniusDesktopWidget.TodoFadeColor(ink.FillHov, fade)))
                g.FillPath(bH, pH);
        }
        // The whole row is registered as the edit target before the smaller toggle and button
        // regions are added on top of it.
        host.Hit(x, y, w, h, "todo_edit:" + it.Id);
        host.RowRect(it.Id, x, y, w, h);
        var box = new RectangleF((float)x + 8, (float)y + 12, 20, 20);
        // 完成动效：ease-out 缩放 + 填充渐入，勾稍后出现
        double ka = host.DoneAnim(it.Id);
        if (it.IsCompleted && ka >= 0 && ka < 1)
        {
            // Ease-out cubic drives the scale from 0.88 to 1; at ka = 0.5, e = 1 − 0.5³ = 0.875
            // and k = 0.985.
            double e = 1 - System.Math.Pow(1 - ka, 3), k = 0.88 + 0.12 * e;
            var bx = new RectangleF(box.X + box.Width * (float)(1 - k) / 2, box.Y + box.Height * (float)(1 - k) / 2, box.Width * (float)k, box.Height * (float)k);
            Color tc = ColorOfKey(it.ItemColor) ?? ink.Accent;
            // The fill reaches full opacity once ka ≥ 1/1.8 ≈ 0.56; at ka = 0.5, fa = round(255 ×
            // 0.9) = 230.
            int fa = (int)System.Math.Clamp(System.Math.Round(255 * System.Math.Min(1.0, ka * 1.8)), 0, 255);
            using (var pen = new Pen(tc, 1.5f)) g.DrawEllipse(pen, bx);
            using (var fill = new SolidBrush(Color.FromArgb(fa, tc))) g.FillEllipse(fill, bx);
            // The tick stays invisible until ka passes 0.35, then ramps up; at ka = 0.5, ca =
            // round(255 × 0.15 / 0.65) = 59.
            int ca = (int)System.Math.Clamp(System.Math.Round(255 * (ka - 0.35) / 0.65), 0, 255);
            if (ca > 0) GeniusIcons.Draw(g, "check", new RectangleF((float)x + 13, (float)y + 17, 10, 9), Color.FromArgb(ca, ink.OnAccent), 1.8f);
        }
        else if (it.IsCompleted)
        {
            // A completed item outside the animation gets a solid disc in its item colour (or the
            // accent) with a full-opacity tick.
            using (var fill = new SolidBrush(ColorOfKey(it.ItemColor) ?? ink.Accent)) g.FillEllipse(fill, box);
            GeniusIcons.Draw(g, "check", new RectangleF((float)x + 13, (float)y + 17, 10, 9), ink.OnAccent, 1.8f);
        }
        else using (var pen = new Pen(ColorOfKey(it.ItemColor) ?? ink.Ring, 1.5f)) g.DrawEllipse(pen, box);
        // 勾选命中区比视觉圆大
        host.Hit(x + 4, y + 8, 28, 28, "todo_toggle:" + it.Id);

        var when = GeniusDesktopWidget.TodoWhen(it);
        var detail = host.Detail(it);
        bool hasDetail = detail.Has;
        bool overdue = false;
        string timeBig;
        if (when.HasValue)
        {
            // An incomplete item whose time has passed shows whole minutes since then, never fewer
            // than 1; for example, 30 seconds late still reads "已过 1 分钟".
            if (!it.IsCompleted && when.Value < now) { overdue = true; timeBig = $"已过 {(int)System.Math.Max(1, (now - when.Value).TotalMinutes)} 分钟"; }
            else timeBig = when.Value.ToString("HH:mm");
        }
        else timeBig = it.IsCompleted || it.DueDate == null || it.DueDate.Value.Date >= now.Date ? "今天" : (overdue = true, "已逾期").Item2;
        string chip = hasDetail ? detail.Chip : "";
        bool isToday = timeBig == "今天" && !overdue;
        string? timeSource = ExtSource(it);
        // When nothing will be drawn under the title, it is moved down to y+12 so it sits centred
        // in the row.
        bool singleLine = isToday && chip.Length == 0 && timeSource == null;
        // 62 is reserved while the buttons are visible or fading; otherwise 18 for the chevron
        // when there is detail.
        double guyW = hoverRow || fade > 0 ? 62 : (hasDetail ? 18 : 0); // 右侧按钮/箭头让出的宽
        // For w = 340, with detail and not hovered, this gives 340 − 8 − 39 − 18 = 275; it is
        // floored at 20 for very narrow rows.
        double headW = System.Math.Max(20, w - 8 - 39 - guyW);
        var titleFont = it.IsCompleted ? GeniusDesktopWidget.TodoFont(14, FontStyle.Strikeout, false) : GeniusDesktopWidget.TodoFont(14, FontStyle.Regular, false);
        var titleColor = it.IsCompleted ? ink.Ter : ink.Text;
        GeniusDesktopWidget.TodoText(g, ZenithGlassRenderer.SanitizeGdiString(it.Title), titleFont, titleColor, x + 39, y + (singleLine ? 12 : 6), headW, 20);
        var tiny = GeniusDesktopWidget.TodoFont(11, FontStyle.Regular, false);
        double colSlot = x + 39;
        // The source pill returns its width, so the time label and the chip start 8 px after it.
        if (timeSource != null) { colSlot += DrawSourcePill(g, ink, timeSource, colSlot, y + 23, tiny) + 8; }
        // "今天" that is not overdue is left out of the list row; it is the implied default.
        if (!isToday)
        {
            Color timeColor = overdue ? ink.Overdue : (when.HasValue ? ink.Accent : ink.Sec);
            float timeW = g.MeasureString(timeBig, tiny).Width;
            GeniusDesktopWidget.TodoText(g, timeBig, tiny, timeColor, colSlot, y + 25, timeW + 4, 14);
            colSlot += timeW + 10;
        }
        // The chip is the last element on the line, so colSlot is not advanced after it.
        if (chip.Length > 0)
        {
            float chipW = g.MeasureString(chip, tiny).Width + 16;
            using (var cp = GeniusDesktopWidget.RoundRect(colSlot, y + 23, chipW, 18, 9))
            using (var csf = new SolidBrush(ink.Fill)) g.FillPath(csf, cp);
            GeniusDesktopWidget.TodoText(g, chip, tiny, ink.Sec, colSlot, y + 23, chipW, 18, StringAlignment.Center);
        }
        // For x = 372 and w = 340, editX = 678 and clockX = 646, leaving 8 px on the right and 6
        // px between the buttons.
        double editX = x + w - 8 - 26, clockX = editX - 6 - 26;
        // While the plate fades, the buttons are drawn with faded ink.
        if (fade > 0)
        {
            TodoInk fadeInk = GeniusDesktopWidget.TodoFadeInk(ink, fade);
            GeniusDesktopWidget.DrawRoundButton2(g, fadeInk, clockX, y + 9, "clock");
            GeniusDesktopWidget.DrawRoundButton2(g, fadeInk, editX, y + 9, "edit");
        }
        // Their hit regions exist only while the pointer is really over the row.
        if (hoverRow)
        {
            host.Hit(clockX, y + 9, 26, 26, "todo_postpone:" + it.Id);
            host.Hit(editX, y + 9, 26, 26, "todo_pencil:" + it.Id);
            // The early return keeps the chevron from drawing under the buttons.
            return;
        }
        // The chevron waits until fade reaches exactly 0, so it never overlaps the fading buttons.
        if (hasDetail && fade <= 0)
            GeniusIcons.Draw(g, "chevron-right", new RectangleF((float)(x + w - 13), (float)y + 17, 6, 10), ink.Sec, 1.6f);
    }

    /// <summary>中心窗行：hover 实心底板，勾选圆在动画期间（含取消完成）按进度缩放渐入；
    /// 标题下依次是来源胶囊、详情胶囊、时间（「今天」不显示）。</summary>
    public static void DrawCenterRow(Graphics g, TodoInk ink, TodoRowHost host, DateTime now, TileCustomItem it, double x, double y, double w, double h)
    {
        bool hoverRow = host.Hover(x, y, w, h);
        // Unlike DrawRow, the hover plate here appears at once at full colour, with no per-item
        // fade.
        if (hoverRow)
        {
            using var c = GeniusDesktopWidget.RoundRect(x, y, w, h, 10);
            using (var b = new SolidBrush(ink.FillHov)) g.FillPath(b, c);
        }
        host.Hit(x, y, w, h, "todo_edit:" + it.Id);
        host.RowRect(it.Id, x, y, w, h);
        var box = new RectangleF((float)x + 8, (float)y + 14, 20, 20);
        double ka = host.DoneAnim(it.Id);
        // A running animation (ka ≥ 0) counts as done before the item itself is marked completed,
        // so the strikeout and dimmed title show at once.
        bool done = it.IsCompleted || ka >= 0;
        // The animated branch runs for an item not yet completed while progress is below 1; p
        // clamps the progress, so the maths matches DrawRow's curve.
        if (done && !it.IsCompleted && ka < 1)
        {
            double p = System.Math.Clamp(ka, 0, 1), e = 1 - System.Math.Pow(1 - p, 3);
            float k = (float)(0.88 + 0.12 * e);
            var bx = new RectangleF(box.X + box.Width * (1 - k) / 2, box.Y + box.Height * (1 - k) / 2, box.Width * k, box.Height * k);
            Color tc = ColorOfKey(it.ItemColor) ?? ink.Accent;
            int fa = (int)System.Math.Clamp(System.Math.Round(255 * System.Math.Min(1.0, p * 1.8)), 0, 255);
            using (var pen = new Pen(tc, 1.8f)) g.DrawEllipse(pen, bx);
            using (var fill = new SolidBrush(Color.FromArgb(fa, tc))) g.FillEllipse(fill, bx);
            int ca = (int)System.Math.Clamp(System.Math.Round(255 * (p - 0.35) / 0.65), 0, 255);
            if (ca > 0) GeniusIcons.Draw(g, "check", new RectangleF((float)x + 13, (float)y + 19, 10, 9), Color.FromArgb(ca, ink.OnAccent), 1.8f);
        }
        else if (done)
        {
            using (var fill = new SolidBrush(ColorOfKey(it.ItemColor) ?? ink.Accent)) g.FillEllipse(fill, box);
            GeniusIcons.Draw(g, "check", new RectangleF((float)x + 13, (float)y + 19, 10, 9), ink.OnAccent, 1.8f);
        }
        else using (var pen = new Pen(ColorOfKey(it.ItemColor) ?? ink.Ring, 1.8f)) g.DrawEllipse(pen, box);
        // 勾选命中区比视觉圆大
        host.Hit(x + 4, y + 10, 28, 28, "todo_toggle:" + it.Id);

        var when = GeniusDesktopWidget.TodoWhen(it);
        var detail = host.Detail(it);
        bool hasDetail = detail.Has;
        bool overdue = false;
        string timeText;
        if (when.HasValue)
        {
            // Past 60 minutes the overdue label switches to whole hours; for example, 135 minutes
            // late reads "已过 2 小时".
            if (!it.IsCompleted && when.Value < now) { overdue = true; var d = now - when.Value; timeText = d.TotalMinutes >= 60 ? $"已过 {(int)d.TotalHours} 小时" : $"已过 {(int)System.Math.Max(1, d.TotalMinutes)} 分钟"; }
            else timeText = when.Value.ToString("HH:mm");
        }
        else timeText = it.IsCompleted || it.DueDate == null || it.DueDate.Value.Date >= now.Date ? "今天" : (overdue = true, "已逾期").Item2;

        double guyW = hoverRow ? 62 : (hasDetail ? 18 : 0); // 右侧按钮/箭头让出的宽
        double veilX = x + 38;
        // Unlike DrawRow, this width has no minimum.
        double headW = x + w - 8 - guyW - veilX;
        var titleFont = done ? GeniusDesktopWidget.TodoFont(14, FontStyle.Strikeout, false) : GeniusDesktopWidget.TodoFont(14, FontStyle.Regular, false);
        var titleColor = done ? ink.Ter : ink.Text;
        // 标题下没有任何信息时标题单行纵向居中（y+14）
        string? timeSource = ExtSource(it); bool singleLine = (!hasDetail || detail.Chip.Length <= 0) && timeText == "今天" && timeSource == null;
        GeniusDesktopWidget.TodoText(g, ZenithGlassRenderer.SanitizeGdiString(it.Title), titleFont, titleColor, veilX, y + (singleLine ? 14 : 7), headW, 20);
        var tiny = GeniusDesktopWidget.TodoFont(11, FontStyle.Regular, false);
        double drawY = y + 27, colSlot = veilX;
        if (timeSource != null) { colSlot += DrawSourcePill(g, ink, timeSource, colSlot, drawY - 1, tiny) + 8; }
        // Here the chip comes before the time and advances colSlot, so the time label follows it 8
        // px later.
        if (hasDetail && detail.Chip.Length > 0)
        {
            double chipW = MeasureW(g, detail.Chip, tiny) + 16;
            using (var cp = GeniusDesktopWidget.RoundRect(colSlot, drawY - 1, chipW, 18, 9))
            using (var csf = new SolidBrush(ink.Fill)) g.FillPath(csf, cp);
            GeniusDesktopWidget.TodoText(g, detail.Chip, tiny, ink.Sec, colSlot, drawY - 1, chipW, 18, StringAlignment.Center);
            colSlot += chipW + 8;
        }
        // Overdue text uses the overdue colour; a scheduled open item uses the accent; everything
        // else uses the tertiary colour. The width is floored at 10.
        if (timeText != "今天")
        {
            // 「今天」不显示
            GeniusDesktopWidget.TodoText(g, timeText, GeniusDesktopWidget.TodoFont(11.5f, FontStyle.Regular, false),
                overdue ? ink.Overdue : (when.HasValue && !it.IsCompleted ? ink.Accent : ink.Ter),
                colSlot, drawY, System.Math.Max(10, x + w - 8 - guyW - colSlot), 16);
        }
        double editX = x + w - 8 - 26, clockX = editX - 6 - 26;
        // The buttons and their hit regions appear together on hover, and the return suppresses
        // the chevron.
        if (hoverRow)
        {
            GeniusDesktopWidget.DrawRoundButton2(g, ink, clockX, y + 11, "clock");
            GeniusDesktopWidget.DrawRoundButton2(g, ink, editX, y + 11, "edit");
            host.Hit(clockX, y + 11, 26, 26, "todo_postpone:" + it.Id);
            host.Hit(editX, y + 11, 26, 26, "todo_pencil:" + it.Id);
            return;
        }
        if (hasDetail)
            GeniusIcons.Draw(g, "chevron-right", new RectangleF((float)(x + w - 13), (float)y + 19, 6, 10), ink.Ter, 1.6f);
    }

    /// <summary>
    /// Returns the pill width (text width + 16) so callers can place the next element after it.
    /// </summary>
    private static double DrawSourcePill(Graphics g, TodoInk ink, string text, double x, double y, Font f)
    {
        double w = MeasureW(g, text, f) + 16;
        using (var p = GeniusDesktopWidget.RoundRect(x, y, w, 18, 9)) using (var b = new SolidBrush(ink.Fill)) g.FillPath(b, p);
        GeniusDesktopWidget.TodoText(g, text, f, ink.Sec, x, y, w, 18, StringAlignment.Center);
        return w;
    }

    /// <summary>
    /// Only one specific tag value produces a source label, and the label is that tag's own text.
    /// </summary>
    internal static string? ExtSource(TileCustomItem it) => it.Tag == "飞书" ? "飞书" : null;

    /// <summary>
    /// Uses typographic format inside a wide 2000×40 layout box, which avoids the extra padding of
    /// the default measurement.
    /// </summary>
    private static double MeasureW(Graphics g, string text, Font f) => g.MeasureString(text, f, new SizeF(2000, 40), StringFormat.GenericTypographic).Width;

    /// <summary>
    /// Renders three sample items for each skin: centre rows at x = 16 and list rows at x = 372,
    /// each 340×48. This is why the bitmap is 16 + 340 + 16 + 340 + 16 = 728 wide and 48 × 3 + 32 =
    /// 176 tall.
    /// </summary>
    internal static void DebugRowShot(string dir)
    {
        try
        {
            foreach (bool dark in new[] { false, true })
            {
                TodoInk ink = TodoCenterWindow.InkFor(dark);
                // A fresh host per skin means no hover or animation state, so only the resting
                // appearance is drawn.
                TodoRowHost host = new TodoRowHost();
                DateTime now = DateTime.Now;
                TileCustomItem[] items = { new TileCustomItem { Id = "d1", Title = "交周报（飞书，只有标题）", Tag = "飞书" },
                    new TileCustomItem { Id = "d2", Title = "买牛奶和面包（飞书，有时间）", Tag = "飞书", ReminderTime = now.AddHours(3), ReminderEnabled = true },
                    new TileCustomItem { Id = "d3", Title = "普通事项（今日要事）", Tag = "今日要事" } };
                using (var bmp = new Bitmap(728, 48 * items.Length + 32))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        // The card colour is forced fully opaque so the PNG background has no
                        // transparency.
                        g.Clear(Color.FromArgb(255, ink.Card.R, ink.Card.G, ink.Card.B));
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                        for (int i = 0; i < items.Length; i++)
                        {
                            DrawCenterRow(g, ink, host, now, items[i], 16, 16 + i * 48, 340, 48);
                            DrawRow(g, ink, host, now, items[i], 372, 16 + i * 48, 340, 48);
                        }
                    }
                    // Any exception skips the remaining images, and only its type name is logged.
                    bmp.Save(System.IO.Path.Combine(dir, "snapshot_exttodo_rows_" + (dark ? "dark" : "light") + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }
        catch (Exception e) { NoteStore.Log("exttodo rows shot fail " + e.GetType().Name); }
    }
}

/// <summary>「推迟」的时间输入解析：纯数字 = N 分钟后，时长、HH:mm，其余交给 TodoQuickTime；
/// 没写日期的过去时刻顺延一天，不晚于现在 30 秒的结果一律拒绝。</summary>
internal static class TodoTimeInput
{
    /// <summary>
    /// One to four digits only; TryParse then narrows the value to 1–1440 minutes.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Num = new System.Text.RegularExpressions.Regex(@"^\d{1,4}$");
    /// <summary>
    /// Both the hour part (decimals allowed) and the minute part are optional, so callers must also
    /// check that a group matched; "1.5h20m" gives 90 + 20 = 110 minutes.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Dur = new System.Text.RegularExpressions.Regex(@"^(?:(?<h>\d+(?:\.\d+)?)\s*(?:h|hr|小时|个小时|钟头))?\s*(?:(?<m>\d+)\s*(?:m|min|分钟|分))?\s*后?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    static readonly System.Text.RegularExpressions.Regex Half = new System.Text.RegularExpressions.Regex(@"^半(?:个)?小时后?$");
    /// <summary>
    /// Only a colon is accepted; full-width colons were already converted by Normalize.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex HhMm = new System.Text.RegularExpressions.Regex(@"^(?<h>\d{1,2})[:](?<m>\d{2})$");

    /// <summary>单独的数字默认 = N 分钟后（1–1440）。</summary>
    internal static bool TryParse(string text, DateTime now, out DateTime when, out string preview)
    {
        when = default;
        preview = "";
        string t = Normalize(text);
        // Blank or whitespace-only input is rejected before any pattern is tried.
        if (t.Length == 0) return false;
        DateTime? dt = null;
        if (Num.IsMatch(t))
        {
            // "90" means 90 minutes from now; "0" and "2000" are rejected.
            int mins = int.Parse(t, System.Globalization.CultureInfo.InvariantCulture);
            if (mins < 1 || mins > 1440) return false;
            dt = now.AddMinutes(mins);
        }
        else if (Half.IsMatch(t))
            dt = now.AddMinutes(30);
        else
        {
            var dur = Dur.Match(t);
            if (dur.Success && (dur.Groups["h"].Success || dur.Groups["m"].Success))
            {
                double total = 0;
                if (dur.Groups["h"].Success) total += double.Parse(dur.Groups["h"].Value, System.Globalization.CultureInfo.InvariantCulture) * 60;
                if (dur.Groups["m"].Success) total += int.Parse(dur.Groups["m"].Value, System.Globalization.CultureInfo.InvariantCulture);
                // The total is capped at 43200 minutes, which is 30 days.
                if (total < 1 || total > 43200) return false;
                dt = now.AddMinutes(total);
            }
            else
            {
                var ab = HhMm.Match(t);
                if (ab.Success)
                {
                    int h = int.Parse(ab.Groups["h"].Value), m = int.Parse(ab.Groups["m"].Value);
                    if (h > 23 || m > 59) return false;
                    DateTime cand = now.Date.AddHours(h).AddMinutes(m);
                    // A time of day that is not more than 30 s ahead moves to tomorrow; at 21:00,
                    // "08:30" becomes tomorrow 08:30.
                    if (cand <= now.AddSeconds(30)) cand = cand.AddDays(1);
                    dt = cand;
                }
                else if (TodoQuickTime.Parse(t, now, out _, out DateTime? clock) && clock.HasValue)
                    dt = clock; // 绝对时刻
                else if (TodoQuickTime.Parse(t + "后", now, out _, out DateTime? rel) && rel.HasValue)
                    dt = rel; // 相对时长（半小时/1小时）
                if (dt.HasValue)
                {
                    DateTime d = dt.Value;
                    bool hasDate = HasDayWord(t);
                    // Roll-forward applies only when no day word is present, so an explicitly
                    // dated past time stays in the past and is rejected below.
                    if (d <= now.AddSeconds(30) && !hasDate)
                        dt = d.AddDays(1); // 没写日期的过去时刻 → 顺延一天
                }
            }
        }

        // Every path ends at this check, so any result not more than 30 s after now fails.
        if (dt == null || dt.Value <= now.AddSeconds(30)) return false;
        when = dt.Value;
        preview = Preview(dt.Value, now);
        return true;
    }

    /// <summary>「今天 20:30 · 12 分钟后」—— 消解全局时间格式的歧义。</summary>
    internal static string Preview(DateTime when, DateTime now)
    {
        int dd = (when.Date - now.Date).Days;
        // Beyond the day after tomorrow, or before today, the label is month/day plus a weekday;
        // DayOfWeek Sunday = 0 indexes "日".
        string day = dd switch { 0 => "今天", 1 => "明天", 2 => "后天", _ => when.ToString("M月d日") + " 周" + "日一二三四五六"[(int)when.DayOfWeek] };
        var span = when - now;
        string rel;
        if (span.TotalMinutes < 60)
            rel = $"{System.Math.Max(1, (int)System.Math.Ceiling(span.TotalMinutes - 0.001))} 分钟后";
        else if (span.TotalHours < 24)
        {
            // 150.4 minutes rounds to 150, giving "2 小时 30 分钟后".
            int total = (int)System.Math.Round(span.TotalMinutes), hh = total / 60, mm = total % 60;
            rel = mm == 0 ? $"{hh} 小时后" : $"{hh} 小时 {mm} 分钟后";
        }
        else rel = dd <= 2 ? "" : $"{dd} 天后"; // 明天/后天本身就是相对词
        // Example: "今天 20:30 · 12 分钟后", or just "明天 09:00" when rel is empty.
        return rel.Length > 0 ? $"{day} {when:HH:mm} · {rel}" : $"{day} {when:HH:mm}";
    }

    /// <summary>
    /// Any of these words counts as a stated date and turns off the one-day roll-forward in
    /// TryParse.
    /// </summary>
    static bool HasDayWord(string t) => System.Text.RegularExpressions.Regex.IsMatch(t, "今|明|后天|天后|周|星期|礼拜|\\d+月|\\d+日|号");

    static string Normalize(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var b = new System.Text.StringBuilder(s.Length);
        foreach (char ch in s.Trim())
        {
            // Full-width digits, the full-width colon and full stops are mapped to ASCII, so
            // "１２：３０" becomes "12:30".
            if (ch >= '０' && ch <= '９') b.Append((char)('0' + (ch - '０')));
            else if (ch == '：') b.Append(':');
            else if (ch == '．' || ch == '。') b.Append('.');
            else b.Append(ch);
        }
        // Only ASCII spaces inside the text are removed; leading and trailing whitespace were
        // already trimmed.
        return b.ToString().Replace(" ", "");
    }
}
