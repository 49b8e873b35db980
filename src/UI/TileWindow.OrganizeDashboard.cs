using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI;

/// <summary>单个 Tile：一独立分组 = 一独立透明磨砂窗口。</summary>
public partial class TileWindow : IDisposable
{
    // ==================== 3. 工作台模式（待办摘要 + 方块分组资料夹） ====================
    private void RenderFigure5OrganizeDashboard(Graphics g, int curH)
    {
        // The canvas is never shorter than the configured height: with curH 300 and Config.Height
        // 480, cy is 480, so everything anchored to the bottom uses 480.
        int cx = Config.Width;
        int cy = Math.Max(curH, Config.Height);
        // Both hit lists are rebuilt from scratch on every paint; without clearing them, stale
        // rectangles from an earlier layout would keep matching clicks.
        _workspaceBoxCardRects.Clear();
        _todoHomeActionRects.Clear();

        // NoWrap keeps single-line labels from breaking into a second line when a title is wider
        // than its rectangle.
        using var centerFmt = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
        using var boldFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

        // 1. 标题栏工具按鈕
        using var titleFont = ZenithFontManager.Create(11f, FontStyle.Bold);
        // The logo box is fixed at 16,14 and 20 px square; when the header icon cannot be loaded,
        // a white rounded square is filled in its place.
        Rectangle logoRect = new Rectangle(16, 14, 20, 20);
        Image? panelHeaderIcon = GetModernAppIconImage("panel_header_icon.png");
        if (panelHeaderIcon != null) g.DrawImage(panelHeaderIcon, logoRect);
        else using (var logoPath = ZenithGlassRenderer.CreateRoundedPath(logoRect, 5)) using (var ib = new SolidBrush(Color.White)) g.FillPath(ib, logoPath);

        using var titleBoldFont = ZenithFontManager.Create(13.5f, FontStyle.Bold);
        g.DrawString("桌面整理", titleBoldFont, Brushes.White, new Rectangle(logoRect.Right + 8, 12, 100, 24), centerFmt);

        // The three header buttons are placed from the right edge, at cx-132, cx-70 and cx-36, so
        // they follow the window width; with cx 340 the add button spans 208 to 264.
        Rectangle addBtn = new Rectangle(cx - 132, 13, 56, 22);
        bool addHover = addBtn.Contains(_lastHoverPoint);
        using (var ap = ZenithGlassRenderer.CreateRoundedPath(addBtn, 6))
        using (var ab = new SolidBrush(addHover ? Color.FromArgb(75, 255, 255, 255) : Color.FromArgb(35, 255, 255, 255)))
        using (var ap2 = new Pen(Color.FromArgb(60, 255, 255, 255), 1f)) { g.FillPath(ab, ap); g.DrawPath(ap2, ap); }
        using var boldSmallFont = ZenithFontManager.Create(9.5f, FontStyle.Regular);
        g.DrawString("+ 提醒", boldSmallFont, Brushes.White, addBtn, boldFmt);
        // Each header button registers its rectangle under a fixed action id right after it is
        // drawn.
        _todoHomeActionRects.Add((addBtn, "add_reminder"));

        // The settings button uses the same translucent fill, which gets brighter while the
        // pointer is over it, and a glyph fallback when its icon image is missing.
        Rectangle setBtn = new Rectangle(cx - 70, 13, 28, 22);
        bool setHover = setBtn.Contains(_lastHoverPoint);
        using (var sp = ZenithGlassRenderer.CreateRoundedPath(setBtn, 6))
        using (var sb = new SolidBrush(setHover ? Color.FromArgb(75, 255, 255, 255) : Color.FromArgb(35, 255, 255, 255)))
        using (var sp2 = new Pen(Color.FromArgb(60, 255, 255, 255), 1f)) { g.FillPath(sb, sp); g.DrawPath(sp2, sp); }
        Image? setIc = GetModernAppIconImage("sidebar_settings.png");
        if (setIc != null) g.DrawImage(setIc, new Rectangle(setBtn.X + 6, setBtn.Y + 3, 16, 16));
        else { using var setFnt = ZenithFontManager.Create(10f, FontStyle.Regular); g.DrawString("⚙", setFnt, Brushes.White, setBtn, boldFmt); }
        _todoHomeActionRects.Add((setBtn, "workspace_settings"));

        // The rightmost button opens the organize menu and shares the same hover and fallback
        // scheme.
        Rectangle sliderBtn = new Rectangle(cx - 36, 13, 26, 22);
        bool sliderHover = sliderBtn.Contains(_lastHoverPoint);
        using (var sp = ZenithGlassRenderer.CreateRoundedPath(sliderBtn, 6))
        using (var sb = new SolidBrush(sliderHover ? Color.FromArgb(75, 255, 255, 255) : Color.FromArgb(35, 255, 255, 255)))
        using (var sp2 = new Pen(Color.FromArgb(60, 255, 255, 255), 1f)) { g.FillPath(sb, sp); g.DrawPath(sp2, sp); }
        Image? panelSliderIcon = GetModernAppIconImage("panel_slider_icon.png");
        if (panelSliderIcon != null) g.DrawImage(panelSliderIcon, new Rectangle(sliderBtn.X + 4, sliderBtn.Y + 2, 18, 18));
        else { using var sliderFnt = ZenithFontManager.Create(11f, FontStyle.Bold); g.DrawString("🎛", sliderFnt, Brushes.White, sliderBtn, boldFmt); }
        _todoHomeActionRects.Add((sliderBtn, "open_organize_menu"));

        // 2. 今日待办与提醒
        int cardPad = 14;
        int cardW = cx - cardPad * 2;
        int cardTop = 44;
        int cardH = 88;
        Rectangle todoCardRect = new Rectangle(cardPad, cardTop, cardW, cardH);
        _workspaceBoxCardRects.Add((todoCardRect, "todo_card"));
        bool tHover = todoCardRect.Contains(_lastHoverPoint);

        using (var tp = ZenithGlassRenderer.CreateRoundedPath(todoCardRect, 16))
        using (var tb = new SolidBrush(tHover ? Color.FromArgb(85, 46, 56, 80) : Color.FromArgb(65, 36, 44, 66)))
        using (var tp2 = new Pen(Color.FromArgb(60, 255, 255, 255), 1f)) { g.FillPath(tb, tp); g.DrawPath(tp2, tp); }

        Rectangle tIconRect = new Rectangle(todoCardRect.X + 12, todoCardRect.Y + 8, 16, 16);
        Image? bClock = GetModernAppIconImage("badge_clock.png");
        if (bClock != null)
        {
            g.DrawImage(bClock, tIconRect);
        }
        else
        {
            using var clockIconFont = ZenithFontManager.Create(10f, FontStyle.Regular);
            g.DrawString("⏱", clockIconFont, Brushes.White, tIconRect, boldFmt);
        }

        using var todoSecTitleFont = ZenithFontManager.Create(10.5f, FontStyle.Bold);
        g.DrawString("今日待办与提醒", todoSecTitleFont, Brushes.White, new Rectangle(tIconRect.Right + 6, todoCardRect.Y + 6, 120, 20), centerFmt);

        List<TileCustomItem> openTodos = Config.Items.Where(it => it.ItemType == TodoItemType.Normal && !it.IsCompleted).ToList();
        List<TileCustomItem> doneTodos = Config.Items.Where(it => it.ItemType == TodoItemType.Normal && it.IsCompleted).ToList();
        int totalTodos = openTodos.Count + doneTodos.Count;

        Rectangle todoProgressRect = new Rectangle(todoCardRect.Right - 110, todoCardRect.Y + 6, 102, 20);
        using var todoStatFont = ZenithFontManager.Create(9f, FontStyle.Regular);
        using var todoStatBrush = new SolidBrush(openTodos.Count > 0 ? Color.FromArgb(200, 147, 197, 253) : Color.FromArgb(160, 167, 243, 208)); // 淡蓝待办，淡绿完成
        using var todoStatFmt = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
        string statText = totalTodos == 0 ? "暂无待办" : (openTodos.Count > 0 ? $"{openTodos.Count} 项待办" : "全部完成 ✓");
        g.DrawString(statText, todoStatFont, todoStatBrush, todoProgressRect, todoStatFmt);

        List<TileCustomItem> topTodos = openTodos.Take(2).ToList();
        if (topTodos.Count < 2) topTodos.AddRange(doneTodos.Take(2 - topTodos.Count));

        int listRegionTop = todoCardRect.Y + 30;
        using var tListFont = ZenithFontManager.Create(9.5f, FontStyle.Regular);
        using var tTimeFont = ZenithFontManager.Create(8.5f, FontStyle.Regular);
        using var tTimeBrush = new SolidBrush(Color.FromArgb(180, 200, 215, 230));
        
        if (topTodos.Count == 0)
        {
            Rectangle emptyR = new Rectangle(todoCardRect.X + 14, listRegionTop + 10, todoCardRect.Width - 28, 24);
            using var emptyBr = new SolidBrush(Color.FromArgb(160, 255, 255, 255));
            g.DrawString("暂无待办，点击右上角「+ 提醒」添加事项", tListFont, emptyBr, emptyR, centerFmt);
        }
        else
        {
            for (int ti = 0; ti < topTodos.Count; ti++)
            {
                TileCustomItem todo = topTodos[ti];
                // Rows are 24 px tall on a 26 px pitch from 30 px below the card top, so the
                // second row ends 80 px into the 88 px card.
                Rectangle rowRect = new Rectangle(todoCardRect.X + 12, listRegionTop + ti * 26, todoCardRect.Width - 24, 24);
                bool rowHover = rowRect.Contains(_lastHoverPoint);

                // 待办/完成独立改造為完美居中實心圓圈打勾
                int ckSize = 16;
                // The 16 px check circle sits 4 px below the row top, which centres it in the 24
                // px row.
                Rectangle checkR = new Rectangle(rowRect.X, rowRect.Y + 4, ckSize, ckSize);
                bool ckHover = checkR.Contains(_lastHoverPoint);
                using (GraphicsPath ckPath = new GraphicsPath())
                {
                    ckPath.AddEllipse(checkR);
                    if (todo.IsCompleted)
                    {
                        using (SolidBrush doneBrush = new SolidBrush(Color.FromArgb(220, 59, 130, 246)))
                        {
                            g.FillPath(doneBrush, ckPath);
                            using (Pen cPen = new Pen(Color.White, 1.4f))
                            {
                                // The two strokes form a tick inside the filled circle, drawn only
                                // for completed items.
                                g.DrawLine(cPen, checkR.X + 4, checkR.Y + 8, checkR.X + 7, checkR.Y + 12);
                                g.DrawLine(cPen, checkR.X + 7, checkR.Y + 12, checkR.X + 12, checkR.Y + 5);
                            }
                        }
                    }
                    else
                    {
                        using (Pen cPen = new Pen(ckHover ? Color.White : Color.FromArgb(160, 255, 255, 255), 1.3f))
                        {
                            g.DrawPath(cPen, ckPath);
                        }
                    }
                }
                // The whole row, not only the circle, is registered as the toggle target, keyed by
                // the item id.
                _todoHomeActionRects.Add((rowRect, "todo_toggle:" + todo.Id));

                // The title area leaves about 70 px on the right for the circle offset and the
                // time label.
                Rectangle titleR = new Rectangle(checkR.Right + 8, rowRect.Y, rowRect.Width - 70, 24);
                using var tBrush = new SolidBrush(todo.IsCompleted ? Color.FromArgb(130, 255, 255, 255) : Color.White);
                string tt = todo.Title ?? "待办事项";
                // Titles longer than 16 characters are cut to 15 plus an ellipsis, so a
                // 20-character title displays as 16 characters.
                if (tt.Length > 16) tt = tt.Substring(0, 15) + "…";
                g.DrawString(tt, tListFont, tBrush, titleR, centerFmt);

                if (todo.IsCompleted)
                {
                    int sy = rowRect.Y + 12;
                    // The strike line is as long as the measured text, capped at the title
                    // rectangle width so it cannot run into the time column.
                    SizeF ts = g.MeasureString(tt, tListFont);
                    using (Pen sPen = new Pen(Color.FromArgb(130, 255, 255, 255), 1f))
                    {
                        g.DrawLine(sPen, titleR.X, sy, titleR.X + Math.Min(ts.Width, titleR.Width), sy); // 完成时划线
                    }
                }

                // TargetDate takes precedence over ReminderTime; with neither set the time label
                // is skipped.
                string dStr = todo.TargetDate.HasValue 
                    ? todo.TargetDate.Value.ToString("HH:mm") 
                    : (todo.ReminderTime.HasValue ? todo.ReminderTime.Value.ToString("HH:mm") : "");
                if (!string.IsNullOrEmpty(dStr))
                {
                    Rectangle tr = new Rectangle(rowRect.Right - 50, rowRect.Y, 46, 24);
                    g.DrawString(dStr, tTimeFont, tTimeBrush, tr, new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center });
                }
            }
        }

        int groupsY = cardTop + cardH + 10;

        // 3. 分组资料夹（方正画面，高度自适应铺满底部）
        List<TileWindow> allManualGroups = WorkspaceManager.Current?.Tiles
            .Where(t => t.Config.Type == TileType.Custom && t.Config.Id != Config.Id)
            .ToList() ?? new List<TileWindow>();

        (string title, int defaultCountVisual, string folderIconName, string[] noXIconNames)[] fixedFolders = new[]
        {
            ("工作", 5, "folder_blue.png", new string[] { "item_doc.png", "item_pdf.png", "item_xls.png" }),
            ("设计", 8, "folder_purple.png", new string[] { "app_photoshop.png", "app_illustrator.png", "app_figma.png" }),
            ("学习", 12, "folder_yellow.png", new string[] { "item_pdf.png", "item_doc.png", "item_vid.png" }),
            ("生活", 6, "folder_green.png", new string[] { "item_pic.png", "item_pic.png", "item_mus.png" })
        };

        // Worked example: with cy 500 the folders get 500 - 142 - 38 = 320 px.
        int availGroupsH = cy - groupsY - 38; // 38是底部 +新建分组与边距
        int folderCount = 4;
        // The gap is a fifth of the height beyond 272 px, held between 5 and 10: with 320 px it is
        // (320-272)/5 = 9.
        int folderGap = Math.Clamp((availGroupsH - 272) / 5, 5, 10);
        // Four folders share the remaining height, never below 64 px each: (320 - 3*9)/4 = 73 px.
        int folderH = Math.Max(64, (availGroupsH - (folderCount - 1) * folderGap) / folderCount);

        using var docTitleFont = ZenithFontManager.Create(11f, FontStyle.Bold);
        for (int fi = 0; fi < folderCount; fi++)
        {
            var fd = fixedFolders[fi];
            Rectangle folderRect = new Rectangle(cardPad, groupsY + fi * (folderH + folderGap), cardW, folderH);
            // A folder whose bottom would pass cy-26 stops the loop, but the first folder is
            // always drawn, even on a very short canvas.
            if (folderRect.Bottom > cy - 26 && fi > 0) break;

            // A custom tile other than this one is chosen when its title contains the folder's
            // category word, with extra keywords accepted for the first and fourth categories;
            // otherwise the tile at the same index is used, or none.
            TileWindow? realGroup = allManualGroups.FirstOrDefault(t =>
                !string.IsNullOrEmpty(t.Config.Title) &&
                (t.Config.Title.Contains(fd.title) ||
                 (fd.title == "工作" && (t.Config.Title.Contains("常用") || t.Config.Title.Contains("桌面") || t.Config.Title.StartsWith("自定义"))) ||
                 (fd.title == "生活" && t.Config.Title.Contains("娱乐"))))
                ?? (fi < allManualGroups.Count ? allManualGroups[fi] : null);

            // The category name is shown instead of the group title when there is no match or the
            // matched title starts with the default custom prefix.
            string displayTitle = realGroup != null && !realGroup.Config.Title.StartsWith("自定义") ? realGroup.Config.Title : fd.title;
            // An empty or missing group shows the category's placeholder count instead of zero.
            int visualCount = realGroup != null && realGroup.Config.Items.Count > 0 ? realGroup.Config.Items.Count : fd.defaultCountVisual;
            // Actions for a folder use the real group id when one matched, otherwise a "cat_" id
            // built from the category name, so menu, item and expand ids share one key.
            string folderActionId = realGroup?.Config.Id ?? ("cat_" + fd.title);
            _workspaceBoxCardRects.Add((folderRect, folderActionId));
            bool hf = folderRect.Contains(_lastHoverPoint);

            using (var fp = ZenithGlassRenderer.CreateRoundedPath(folderRect, 16))
            using (var fb = new SolidBrush(hf ? Color.FromArgb(95, 52, 64, 88) : Color.FromArgb(70, 42, 52, 74)))
            using (var fp2 = new Pen(Color.FromArgb(60, 255, 255, 255), 1f)) { g.FillPath(fb, fp); g.DrawPath(fp2, fp); }

            Rectangle fIcon = new Rectangle(folderRect.X + 12, folderRect.Y + 8, 22, 19);
            Image? icon = GetModernAppIconImage(fd.folderIconName);
            if (icon != null) g.DrawImage(icon, fIcon);
            else VectorIconRenderer.DrawFolderIcon(g, fIcon.X, fIcon.Y, 20);

            Rectangle fTitleR = new Rectangle(fIcon.Right + 8, folderRect.Y + 6, folderRect.Width - 70, 22);
            g.DrawString($"{displayTitle} ({visualCount})", docTitleFont, Brushes.White, fTitleR, centerFmt);

            Rectangle fOptRect = new Rectangle(folderRect.Right - 26, folderRect.Y + 6, 20, 20);
            using (var optBr = new SolidBrush(fOptRect.Contains(_lastHoverPoint) ? Color.White : Color.FromArgb(180, 255, 255, 255)))
            {
                g.DrawString(":", titleFont, optBr, fOptRect, boldFmt);
            }
            _todoHomeActionRects.Add((fOptRect, "group_menu:" + folderActionId));

            // 文檔方块缩图（1:1 同一套方块乾净排列：先使用实仮文件图标，若是预留尾格使用对应的缩图图标，确保画面一致零交错不飞出边框）
            int thumbBoxSize = 34; 
            // Four 34 px boxes spread across the card width minus 28 px of padding; with a 312 px
            // card the spacing is (312-28-136)/3 = 49 px.
            int thumbW = (folderRect.Width - 28 - thumbBoxSize * 4) / 3;
            // The thumbnail row is vertically centred in the space below the top 32 px.
            int thumbY = folderRect.Y + 32 + (folderH - 32 - thumbBoxSize) / 2;

            // A folder without a matched group uses an empty list, so every thumbnail falls back
            // to the category icons.
            List<TileCustomItem> realManualItems = realGroup?.Config.Items ?? new List<TileCustomItem>();

            for (int pi = 0; pi < 3; pi++)
            {
                // Box pi starts at 14 + pi*(34+spacing) from the card's left edge; the fourth
                // position is reserved for the expand box.
                Rectangle thumbRect = new Rectangle(folderRect.X + 14 + pi * (thumbBoxSize + thumbW), thumbY, thumbBoxSize, thumbBoxSize);
                bool thumbHover = thumbRect.Contains(_lastHoverPoint);
                
                // Only the first three items of the group can show here; any further items appear
                // only in the count.
                TileCustomItem? targetItem = pi < realManualItems.Count ? realManualItems[pi] : null;
                Image? thumbIcon = null;

                if (targetItem != null)
                {
                    // Item titles are trimmed and lower-cased before lookup, so the table matches
                    // regardless of case or surrounding spaces.
                    string nameKey = (targetItem.Title ?? "").Trim().ToLowerInvariant();
                    string? appIconName = nameKey switch
                    {
                        "steam" => "app_steam.png",
                        "bilibili" or "b站" => "app_bilibili.png",
                        "spotify" => "app_spotify.png",
                        "网易云音乐" or "cloudmusic" => "app_cloudmusic.png",
                        "chrome" => "app_chrome.png",
                        "微信" or "wechat" => "app_wechat.png",
                        "vs code" or "vscode" => "app_vscode.png",
                        "figma" => "app_figma.png",
                        "ps" or "photoshop" => "app_photoshop.png",
                        "ai" or "illustrator" => "app_illustrator.png",
                        "wps" => "app_wps.png",
                        "飞书" => "app_feishu.png",
                        "钉钉" => "app_dingtalk.png",
                        _ => null
                    };

                    if (appIconName != null) thumbIcon = GetModernAppIconImage(appIconName);

                    // When the title has no bundled icon, the shell icon for the file path is
                    // used, except for paths with the "app:" prefix.
                    if (thumbIcon == null && !string.IsNullOrEmpty(targetItem.FilePath) && !targetItem.FilePath.StartsWith("app:"))
                    {
                        thumbIcon = SystemIconExtractor.GetDesktopIcon(targetItem.FilePath, targetItem.IsDirectory);
                    }
                }

                // Any slot still without an image takes the category's icon for that position, so
                // empty groups show a consistent set.
                if (thumbIcon == null)
                {
                    thumbIcon = GetModernAppIconImage(fd.noXIconNames[pi]);
                }

                // A faint empty box is drawn only if even the category icon fails to load, and
                // such boxes get no click target.
                if (thumbIcon != null)
                {
                    if (thumbHover) { using (GraphicsPath tp = ZenithGlassRenderer.CreateRoundedPath(thumbRect, 8)) using (SolidBrush tb = new SolidBrush(Color.FromArgb(45, 255, 255, 255))) g.FillPath(tb, tp); }
                    g.DrawImage(thumbIcon, new Rectangle(thumbRect.X + 2, thumbRect.Y + 2, thumbBoxSize - 4, thumbBoxSize - 4));
                    // Thumbnail ids carry the folder key and the slot index 0 to 2, not the item
                    // id.
                    _todoHomeActionRects.Add((thumbRect, "group_item:" + folderActionId + ":" + pi));
                }
                else
                {
                    // 空白 No X 占位减位
                    using (GraphicsPath tp = ZenithGlassRenderer.CreateRoundedPath(thumbRect, 8))
                    using (SolidBrush emptyTb = new SolidBrush(Color.FromArgb(25, 255, 255, 255)))
                    {
                        g.FillPath(emptyTb, tp);
                    }
                }
            }
            // The expand box takes the fourth slot position, at index 3 in the same spacing
            // formula.
            Rectangle expRect = new Rectangle(folderRect.X + 14 + 3 * (thumbBoxSize + thumbW), thumbY, thumbBoxSize, thumbBoxSize);
            bool expHover = expRect.Contains(_lastHoverPoint);
            using (var exp = ZenithGlassRenderer.CreateRoundedPath(expRect, 8))
            using (var exb = new SolidBrush(expHover ? Color.FromArgb(70, 255, 255, 255) : Color.FromArgb(35, 255, 255, 255)))
            using (var exp2 = new Pen(Color.FromArgb(50, 255, 255, 255), 1f)) { g.FillPath(exb, exp); g.DrawPath(exp2, exp); }
            g.DrawString("···", titleFont, Brushes.White, expRect, boldFmt);
            _todoHomeActionRects.Add((expRect, "group_expand:" + folderActionId));
        }

        // 底部 "+ 新建分组" 按钮
        Rectangle newGroupBtn = new Rectangle(18, cy - 34, 120, 24);
        // The new-group button is fixed 34 px above the bottom of the canvas, below the space left
        // free by the 38 px reserve, and is registered last.
        bool ngHover = newGroupBtn.Contains(_lastHoverPoint);
        using var ngFont = ZenithFontManager.Create(10.5f, FontStyle.Regular);
        using var ngBrush = new SolidBrush(ngHover ? Color.FromArgb(147, 197, 253) : Color.White);
        g.DrawString("+ 新建分组", ngFont, ngBrush, newGroupBtn, centerFmt);
        _todoHomeActionRects.Add((newGroupBtn, "create_new_group"));
    }
}
