/*
 * Paints three workspace panels with GDI+: a sidebar menu, a dock bar and a vertical info rail.
 * Each is built from translucent rounded shapes made by ZenithGlassRenderer.CreateRoundedPath,
 * with images from GetModernAppIconImage and fonts from ZenithFontManager. The methods keep no
 * state of their own. Each one takes the target Graphics, its layout area and a caller-owned list,
 * and appends a (Rect, Action) pair for every clickable region it draws. Action strings repeat
 * across panels, as "tidy" and "new_box" do, so a reader of that list gets the same action from
 * more than one place.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

public partial class TileWindow : IDisposable
{
    /// <summary>
    /// Draws the sidebar card inside rect and records one hit row per menu entry. The hover
    /// highlight depends only on hoverPoint, so the caller must repaint whenever the pointer moves.
    /// </summary>
    private void DrawModernWorkspaceSidebarMenu(Graphics g, Rectangle rect, Font smallFont, StringFormat left, StringFormat center, Color textDark, Color textSecondary, Color textMuted, Color accent, Point hoverPoint, List<(Rectangle Rect, string Action)> actionRects)
    {
        // One radius-16 path serves both the fill and the outline, so the border follows the
        // background exactly.
        using var path = ZenithGlassRenderer.CreateRoundedPath(rect, 16);
        using (var bg = new SolidBrush(Color.FromArgb(215, 24, 30, 42))) g.FillPath(bg, path);
        using (var pen = new Pen(Color.FromArgb(75, 255, 255, 255), 1f)) g.DrawPath(pen, path);

        using var title = ZenithFontManager.Create(10.5f, FontStyle.Bold);
        g.DrawString("桌面整理", title, Brushes.White, new Rectangle(rect.X + 14, rect.Y + 8, rect.Width - 40, 20), left);
        // The close glyph sits in a 16 px square 8 px in from the top and right edges, inside the
        // 40 px that the title rectangle leaves free.
        var close = new Rectangle(rect.Right - 24, rect.Y + 8, 16, 16);
        g.DrawString("✕", smallFont, new SolidBrush(Color.FromArgb(180, 255, 255, 255)), close, center);

        // Action is the string recorded for the row. Chevron only adds a trailing "›" and does not
        // change the hit area.
        var items = new (string Icon, string Label, string Action, bool Chevron)[] {
            ("sidebar_organize.png", "按类型整理", "tidy_type", true),
            ("sidebar_ai.png", "智能收纳", "tidy", false),
            ("sidebar_create_box.png", "创建收纳盒", "new_box", false),
            ("sidebar_folder_map.png", "映射文件夹", "mapped", true),
            ("sidebar_icon_classify.png", "图标分类", "categories", true),
            ("sidebar_settings.png", "桌面设置", "settings", true)
        };
        // Rows start 30 px below the panel top, under the title and close glyph, and
        // step by rowH; six rows of 20 need 120 px below that offset or the last ones spill past
        // the rounded background.
        int startY = rect.Y + 30;
        int rowH = 20;
        for (int i = 0; i < items.Length; i++)
        {
            // Rows are inset 6 px on each side. Row i spans startY + 20·i, so row 0 is at rect.Y +
            // 30 and row 5 is at rect.Y + 130.
            var row = new Rectangle(rect.X + 6, startY + i * rowH, rect.Width - 12, rowH);
            // The highlight is filled before the icon and label so it sits beneath them. Only the
            // row containing hoverPoint gets it.
            if (row.Contains(hoverPoint))
            {
                using var hover = ZenithGlassRenderer.CreateRoundedPath(row, 6);
                using var hb = new SolidBrush(Color.FromArgb(50, 255, 255, 255));
                g.FillPath(hb, hover);
            }
            var icon = GetModernAppIconImage(items[i].Icon);
            // This centres the 14 px icon vertically in the 20 px row: (20 − 14) / 2 = 3 px from
            // the row top.
            if (icon != null) g.DrawImage(icon, row.X + 6, row.Y + (rowH - 14) / 2, 14, 14);
            
            // The label starts 24 px in, clear of the icon, and ends 18 px before the row's right
            // edge, leaving room for the chevron drawn at row.Right − 14.
            g.DrawString(items[i].Label, smallFont, Brushes.White, new Rectangle(row.X + 24, row.Y + 1, row.Width - 42, 18), left);
            if (items[i].Chevron) g.DrawString("›", smallFont, new SolidBrush(Color.FromArgb(160, 255, 255, 255)), new Rectangle(row.Right - 14, row.Y, 12, 18), center);
            // The whole row is the hit target. It is recorded even when the icon image is missing.
            actionRects.Add((row, items[i].Action));
        }
    }

    /// <summary>
    /// Draws the dock: a rounded bar, a clipped thumbnail at the left and five equal slots that
    /// each record a hit rectangle.
    /// </summary>
    private void DrawModernWorkspaceDockBar(Graphics g, Rectangle rect, Font smallFont, StringFormat center, Color textDark, Color textSecondary, Color textMuted, Color accent, Point hoverPoint, List<(Rectangle Rect, string Action)> actionRects)
    {
        using var f2 = ZenithGlassRenderer.CreateRoundedPath(rect, 20); // V3: dock bar radius 20
        using (var bg = new SolidBrush(Color.FromArgb(170, 32, 40, 54))) g.FillPath(bg, f2);
        using (var pen = new Pen(Color.FromArgb(80, 255, 255, 255), 1f)) g.DrawPath(pen, f2);

        // 1. Left thumbnail
        var thumbRect = new Rectangle(rect.X + 8, rect.Y + 6, 38, 38);
        var thumb = GetModernAppIconImage("dock_thumb.png");
        if (thumb != null)
        {
            using var tp = ZenithGlassRenderer.CreateRoundedPath(thumbRect, 8);
            // Saving the graphics state before SetClip and restoring it afterwards keeps the
            // rounded clip from cutting off anything drawn later in this frame.
            var gs = g.Save();
            g.SetClip(tp);
            g.DrawImage(thumb, thumbRect);
            g.Restore(gs);
            using var p = new Pen(Color.FromArgb(120, 255, 255, 255), 1f);
            // The border is drawn after Restore so it is not clipped and stays fully visible on
            // the rounded edge.
            g.DrawPath(p, tp);
        }

        // 2. Icons
        var items = new (string Label, string Action, string Icon)[] {
            ("桌面", "space:desk", "dock_desktop.png"),
            ("工作", "space:work", "dock_work.png"),
            ("娱乐", "space:media", "dock_entertainment.png"),
            ("学习", "space:study", "dock_study.png"),
            ("添加空间", "new_box", "dock_add.png")
        };
        using var small = ZenithFontManager.Create(8f, FontStyle.Regular);
        int startX = thumbRect.Right + 8;
        // The slots share the width left after the thumbnail, with integer division. For example,
        // rect.X = 0 and Width = 300 give startX = 54 and itemW = (300 − 54 − 6) / 5 = 48; any
        // remainder pixels stay unused at the right.
        int itemW = (rect.Right - startX - 6) / items.Length;
        for (int i = 0; i < items.Length; i++)
        {
            var r = new Rectangle(startX + i * itemW, rect.Y + 2, itemW, rect.Height - 4);
            var icon = GetModernAppIconImage(items[i].Icon);
            if (icon != null)
            {
                // The 28 px icon is centred horizontally in its slot. With itemW = 48 it starts
                // (48 − 28) / 2 = 10 px into the slot.
                var iconRect = new Rectangle(r.X + (r.Width - 28) / 2, r.Y + 3, 28, 28); // V3: icon 28x28
                g.DrawImage(icon, iconRect);
            }
            
            // The label rectangle extends 3 px past each side of the slot so longer labels have
            // more room. Labels are drawn without wrapping.
            var textRect = new Rectangle(r.X - 3, r.Y + 32, r.Width + 6, 14); // V3: label y = 32, height 14
            // A fresh StringFormat is created and disposed on each pass. It is not shared across
            // slots.
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
            g.DrawString(items[i].Label, small, Brushes.White, textRect, sf);
            // The hit rectangle is the slot itself, not the widened label area, so neighbouring
            // slots never overlap.
            actionRects.Add((r, items[i].Action));
        }
    }

    /// <summary>
    /// Lays out the rail top-down as a column starting at railX: a date strip, then three cards
    /// each separated by boxGap2. Every card's top depends on the bottom of the card above, so
    /// changing one height moves all the cards below it.
    /// </summary>
    private void DrawModernWorkspaceInfoRail(Graphics g, int railX, int railW, float scaleY, DateTime now, Font timeFont, Font titleFont, Font itemFont, Font smallFont, Font badgeFont, StringFormat left, StringFormat center, StringFormat right, Color textDark, Color textSecondary, Color textMuted, Color textSubtle, Color accent, Point hoverPoint, List<(Rectangle Rect, string Action)> actionRects)
    {
        int sy1 = V3TimeBox; // V3: 44px
        int boxH = 154; // V3: 154
        int boxGap2 = 10; // V3: 10px
        var timeBox = new Rectangle(railX, 0, railW, sy1);
        // The path starts 12 px above the strip's top and is 12 px taller. Its upper rounded
        // corners therefore sit above the strip, and only the lower corners show as rounded.
        using (var gp = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(timeBox.X, timeBox.Y - 12, timeBox.Width, timeBox.Height + 12), 20))
        using (var wb = new SolidBrush(Color.FromArgb(70, 255, 255, 255))) 
        using (var pen = new Pen(Color.FromArgb(120, 255, 255, 255), 1f))
        {
            g.FillPath(wb, gp); g.DrawPath(pen, gp);
        }
        using var tf = ZenithFontManager.Create(11.5f, FontStyle.Bold); // V3: Date block (44px)
        // The date uses a month/day custom format followed by GetChineseWeekday(now), inside a 150
        // px box at the left.
        g.DrawString($"{now:M月d日}  {GetChineseWeekday(now)}", tf, Brushes.White, new Rectangle(timeBox.X + 14, timeBox.Y + 11, 150, 24), left);
        // Both weather lines are right-aligned in 70 px columns that end 10 px before the strip's
        // right edge, stacked 16 px apart.
        g.DrawString("全网少云", smallFont, Brushes.White, new Rectangle(timeBox.Right - 80, timeBox.Y + 6, 70, 16), right);
        g.DrawString("空气优 32", smallFont, Brushes.White, new Rectangle(timeBox.Right - 80, timeBox.Y + 22, 70, 16), right);

        // V3: Todo Box
        var railY1 = 54; // V3: 54
        // The first card's top is a fixed 54, not derived from sy1. Changing V3TimeBox therefore
        // does not move it.
        var box1Rect = new Rectangle(railX, railY1, railW, boxH); 
        using (var gp = ZenithGlassRenderer.CreateRoundedPath(box1Rect, 22))
        using (var wb = new SolidBrush(Color.FromArgb(70, 255, 255, 255)))
        using (var pen = new Pen(Color.FromArgb(120, 255, 255, 255), 1f))
        {
            g.FillPath(wb, gp); g.DrawPath(pen, gp);
        }
        using (var lineP = new Pen(Color.FromArgb(180, 255, 255, 255), 1.2f))
        {
            // This highlight line is inset by 22 px, the card's corner radius, so it stays on the
            // straight part of the top edge.
            g.DrawLine(lineP, box1Rect.X + 22, box1Rect.Y + 1, box1Rect.Right - 22, box1Rect.Y + 1);
        }
        var box1Icon = new Rectangle(box1Rect.X + 14, box1Rect.Y + 10, 22, 22); // V3: Todo icon 22x22
        var box1IconImg = GetModernAppIconImage("badge_calendar.png");
        // When the badge image is missing, a coloured rounded square with an emoji is drawn in the
        // same 22 px box instead.
        if (box1IconImg != null) g.DrawImage(box1IconImg, box1Icon);
        else using (var gp = ZenithGlassRenderer.CreateRoundedPath(box1Icon, 5))
        using (var wb = new SolidBrush(Color.FromArgb(240, 249, 115, 22))) { g.FillPath(wb, gp); g.DrawString("📅", badgeFont, Brushes.White, box1Icon, center); }
        g.DrawString("今日待办", titleFont, Brushes.White, new Rectangle(box1Icon.Right + 8, box1Rect.Y + 10, 100, 22), left);
        var addBtn = new Rectangle(box1Rect.Right - 32, box1Rect.Y + 10, 20, 20);
        using (var gp = ZenithGlassRenderer.CreateRoundedPath(addBtn, 6)) using (var wb = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) g.FillPath(wb, gp);
        g.DrawString("+", smallFont, Brushes.White, addBtn, center);
        // The "+" button records its own action. Its square also overlaps no reminder row, because
        // the rows start 38 px down.
        actionRects.Add((addBtn, "work_add_reminder"));
        
        var reminders = new (string Text, bool Done, string Time)[] {
            ("完成产品设计稿", true, "09:00"),
            ("项目需求评审", false, "14:00"),
            ("健身房锻炼", false, "19:00"),
            ("阅读 30 分钟", false, "21:00")
        };
        // Rows start 38 px below the card top, 25 px apart and 22 px tall. The fourth row ends at
        // Y + 38 + 75 + 22 = Y + 135, which clears the "more" link at Bottom − 18 = Y + 136 in a
        // 154 px card.
        int remY = box1Rect.Y + 38;
        int remGap = 25; // V3: 25
        for (int i = 0; i < reminders.Length; i++)
        {
            var r = new Rectangle(box1Rect.X + 14, remY + i * remGap, box1Rect.Width - 28, 22);
            // A done item gets a filled circle with a check mark. An open item gets only an
            // outlined circle.
            var circle = new Rectangle(r.X, r.Y + 2, 16, 16);
            if (reminders[i].Done)
            {
                using var cb = new SolidBrush(Color.FromArgb(240, 26, 115, 232));
                g.FillEllipse(cb, circle);
                g.DrawString("✓", badgeFont, Brushes.White, circle, center);
            }
            else using (var cp = new Pen(Color.FromArgb(170, 255, 255, 255), 1.4f))
            {
                g.DrawEllipse(cp, circle);
            }
            g.DrawString(reminders[i].Text, itemFont, Brushes.White, new Rectangle(r.X + 22, r.Y, r.Width - 68, 20), left);
            // The time is right-aligned in a column V3TimeBox wide at the row's right edge. The
            // text column stops 68 px short of that edge to make room for it.
            g.DrawString(reminders[i].Time, smallFont, new SolidBrush(Color.FromArgb(190, 215, 245)), new Rectangle(r.Right - V3TimeBox, r.Y, V3TimeBox, 20), right);
            // The action carries the row index, so its meaning follows the order of the reminders
            // array.
            actionRects.Add((r, $"work_reminder_check:{i}"));
        }
        g.DrawString("查看更多 ›", smallFont, new SolidBrush(Color.FromArgb(190, 215, 245)), new Rectangle(box1Rect.Right - 76, box1Rect.Bottom - 18, 66, 16), right);
        // The hit area is slightly larger than the 66×16 text box: it starts 4 px further left and
        // is 4 px taller, which makes a bigger click target.
        actionRects.Add((new Rectangle(box1Rect.Right - 80, box1Rect.Bottom - 20, 74, 20), "todos"));

        // With the constants here, railY2 = 54 + 154 + 10.
        var railY2 = box1Rect.Bottom + boxGap2; // V3: 218
        var box2Rect = new Rectangle(railX, railY2, railW, 148); 
        using (var gp = ZenithGlassRenderer.CreateRoundedPath(box2Rect, 22))
        using (var wb = new SolidBrush(Color.FromArgb(70, 255, 255, 255)))
        using (var pen = new Pen(Color.FromArgb(120, 255, 255, 255), 1f))
        {
            g.FillPath(wb, gp); g.DrawPath(pen, gp);
        }
        using (var lineP = new Pen(Color.FromArgb(180, 255, 255, 255), 1.2f))
        {
            g.DrawLine(lineP, box2Rect.X + 22, box2Rect.Y + 1, box2Rect.Right - 22, box2Rect.Y + 1);
        }
        var box2Icon = new Rectangle(box2Rect.X + 14, box2Rect.Y + 10, 22, 22);
        var box2IconImg = GetModernAppIconImage("badge_clock.png");
        if (box2IconImg != null) g.DrawImage(box2IconImg, box2Icon);
        else using (var gp = ZenithGlassRenderer.CreateRoundedPath(box2Icon, 5))
        using (var wb = new SolidBrush(Color.FromArgb(240, 100, 116, 139))) { g.FillPath(wb, gp); g.DrawString("🕒", badgeFont, Brushes.White, box2Icon, center); }
        g.DrawString("最近使用", titleFont, Brushes.White, new Rectangle(box2Icon.Right + 8, box2Rect.Y + 10, 100, 22), left);
        g.DrawString("查看更多 ›", smallFont, new SolidBrush(Color.FromArgb(190, 215, 245)), new Rectangle(box2Rect.Right - 76, box2Rect.Y + 12, 66, 18), right);
        
        var recents = new (string Name, string Ext, Color Bg, string Time)[] {
            ("项目设计稿.psd", "Ps", Color.FromArgb(240, 0, 30, 56), "2分钟前"),
            ("会议记录.docx", "W", Color.FromArgb(240, 24, 115, 204), "12分钟前"),
            ("产品需求文档.pdf", "PDF", Color.FromArgb(240, 234, 67, 53), "1小时前"),
            ("截图 2026-10-04.png", "IMG", Color.FromArgb(240, 16, 185, 129), "2小时前")
        };
        int recY = box2Rect.Y + 38; // V3: 38
        int recGap = 25;
        for (int i = 0; i < recents.Length; i++)
        {
            // The recent rows reuse the 38 px offset and 25 px step. Four 22 px rows end 135 px
            // down, inside the 148 px card.
            var r = new Rectangle(box2Rect.X + 14, recY + i * recGap, box2Rect.Width - 28, 22);
            var mini = new Rectangle(r.X, r.Y + 2, 18, 18);
            using (var gp = ZenithGlassRenderer.CreateRoundedPath(mini, 4)) using (var wb = new SolidBrush(recents[i].Bg)) g.FillPath(wb, gp);
            g.DrawString(recents[i].Ext, badgeFont, Brushes.White, mini, center);
            g.DrawString(recents[i].Name, itemFont, Brushes.White, new Rectangle(r.X + 24, r.Y, r.Width - 84, 22), left);
            g.DrawString(recents[i].Time, smallFont, new SolidBrush(Color.FromArgb(190, 215, 245)), new Rectangle(r.Right - 58, r.Y, 56, 20), right);
            // The action embeds the row index, in the same way as the reminder rows.
            actionRects.Add((r, $"open:recent_{i}"));
        }

        // 4. Geny Box
        var geny = new Rectangle(railX, box2Rect.Bottom + boxGap2, railW, 146); // V3: 146
        // The third card starts at 218 + 148 + 10 = 376 with these constants and is 146 px tall.
        using (var gp = ZenithGlassRenderer.CreateRoundedPath(geny, 22))
        using (var wb = new SolidBrush(Color.FromArgb(70, 255, 255, 255)))
        using (var pen = new Pen(Color.FromArgb(120, 255, 255, 255), 1f))
        {
            g.FillPath(wb, gp); g.DrawPath(pen, gp);
        }
        using (var lineP = new Pen(Color.FromArgb(180, 255, 255, 255), 1.2f))
        {
            g.DrawLine(lineP, geny.X + 22, geny.Y + 1, geny.Right - 22, geny.Y + 1);
        }
        
        // V3: Float avatar above top boundary
        var avRect = new Rectangle(geny.X + 12, geny.Y - 18, 46, 46); 
        // The 46 px avatar starts 18 px above the card top. It is drawn after the card's fill,
        // border and highlight line, so it overlaps the top edge.
        var avImg = GetModernAppIconImage("cat_avatar.png");
        if (avImg != null) {
            // A radius of 23, half of 46, makes the clip path a circle. Save and Restore keep that
            // clip from affecting what follows.
            using (var gp = ZenithGlassRenderer.CreateRoundedPath(avRect, 23))
            {
                var gs = g.Save();
                g.SetClip(gp);
                g.DrawImage(avImg, avRect);
                g.Restore(gs);
                using (var pen = new Pen(Color.FromArgb(180, 255, 255, 255), 1.5f)) g.DrawPath(pen, gp);
            }
        }
        else { using (var gp = ZenithGlassRenderer.CreateRoundedPath(avRect, 23)) using (var wb = new SolidBrush(Color.FromArgb(240, 238, 242, 255))) { g.FillPath(wb, gp); } }
        g.DrawString("天才喵助手", titleFont, Brushes.White, new Rectangle(avRect.Right + 8, geny.Y + 10, 100, 22), left);
        
        // The AI tag is positioned from the avatar's right edge, near the end of the title's 100
        // px box.
        var aiIcon = new Rectangle(avRect.Right + 104, geny.Y + 12, 24, 16);
        using (var gp = ZenithGlassRenderer.CreateRoundedPath(aiIcon, 4)) using (var wb = new SolidBrush(Color.FromArgb(235, 147, 51, 234))) g.FillPath(wb, gp);
        g.DrawString("AI", badgeFont, Brushes.White, aiIcon, center);
        
        var more = new Rectangle(geny.Right - 32, geny.Y + 10, 20, 20);
        g.DrawString("•••", smallFont, new SolidBrush(Color.FromArgb(180, 255, 255, 255)), more, center);
        
        g.DrawString("发现桌面有 12 个散落文件，建议整理一下~", smallFont, Brushes.White, new Rectangle(geny.X + 14, geny.Y + 44, geny.Width - 28, 20), left);

        // V3: Primary action button
        var btnPrimary = new Rectangle(geny.X + 14, geny.Bottom - 38, 88, 28);
        // The 28 px button sits 38 px above the card bottom, leaving a 10 px margin below it.
        using (var gp = ZenithGlassRenderer.CreateRoundedPath(btnPrimary, 10)) using (var wb = new SolidBrush(Color.FromArgb(235, 218, 233, 255))) g.FillPath(wb, gp);
        using (var blueFont = ZenithFontManager.Create(9.5f, FontStyle.Bold))
        {
            g.DrawString("一键整理", blueFont, new SolidBrush(Color.FromArgb(235, 37, 99, 235)), btnPrimary, center);
            // This records the same "tidy" action as the sidebar's smart-tidy row.
            actionRects.Add((btnPrimary, "tidy"));

            // The secondary button sits 14 px to the right of the primary one at the same height.
            // It has no fill, only its centred label.
            var laterBtn = new Rectangle(btnPrimary.Right + 14, geny.Bottom - 38, 48, 28);
            g.DrawString("稍后", smallFont, new SolidBrush(Color.FromArgb(220, 255, 255, 255)), laterBtn, center);
            actionRects.Add((laterBtn, "later"));
        }
    }
}
