/*
 * Builds the card controls that the settings window shows for quick-launch targets: numbered Alt
 * slots, user-defined key items, an "add" placeholder, and compact direct-slot rows. The three
 * 73×114 tile builders draw their own rounded, glowing surface in a Paint handler. Locals captured
 * by the handler closures hold each card's hover, drag and mouse-down state; handlers change that
 * state and call Invalidate so the next paint reflects it. Slot tiles write through
 * PrireNorHotKeyManager, while custom tiles mutate their QuickKeyItem and pass it to
 * QuickKeyManager.UpdateItemAsync. Edits are followed by the caller's onRefresh callback, and
 * dragging one slot tile onto another swaps the two through a "SlotDrag:<position>" string
 * payload.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

public partial class SettingsCenterWindow : Form
{
    /// <summary>
    /// Builds the tile for a numbered slot whose hotkey is Alt+position. hasBinding chooses between
    /// two layouts. A bound slot gets an icon, name label, tooltip, click-to-run, drag source and
    /// context menu. An empty slot gets only a tooltip and a click that inserts a template. Both
    /// layouts accept drops that bind or swap the slot.
    /// </summary>
    private System.Windows.Forms.Panel CreateQuickKeySlotCard(int position, VelteRix.Prototype.Services.QuickKeyItem item, System.Action onRefresh)
    {
        // The fixed 73×114 size feeds the paint geometry, the label width and the icon centring,
        // so changing these two numbers reshapes the whole tile.
        int cardW = 73, cardH = 114;
        var card = new System.Windows.Forms.Panel { Size = new System.Drawing.Size(cardW, cardH), BackColor = System.Drawing.Color.Transparent, Cursor = System.Windows.Forms.Cursors.Hand, AllowDrop = true };

        // A slot counts as bound only when the item exists and TargetPath has non-whitespace text;
        // a non-null item with a blank path is drawn and handled as an empty slot.
        bool hasBinding = item != null && !string.IsNullOrWhiteSpace(item.TargetPath);
        // Exactly three statuses count as failure: Conflicted, RegisterFailed and TargetMissing.
        // They turn the accent and glow red and switch the tooltip to the warning text; any other
        // status is shown as normal. An unbound slot is never failed.
        bool isFailed = hasBinding && (item.Status == VelteRix.Prototype.Services.QuickKeyStatus.Conflicted || item.Status == VelteRix.Prototype.Services.QuickKeyStatus.RegisterFailed || item.Status == VelteRix.Prototype.Services.QuickKeyStatus.TargetMissing);

        // These locals are captured by the closures below, so each card keeps its own copy;
        // handlers flip them and call Invalidate, and Paint reads the current values on the next
        // repaint.
        bool isHovered = false;
        bool isDragTarget = false;
        bool hoverEdit = false;
        // Point.Empty, which is (0,0), doubles as "no press pending"; the move handler starts a
        // drag only while this is non-empty. A press exactly at the control's top-left pixel
        // therefore never starts a drag.
        System.Drawing.Point mouseDownPt = System.Drawing.Point.Empty;

        card.Paint += (s, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The rectangle is one pixel smaller than the card so that the border stroke on the
            // right and bottom edges still lands inside the control's 73×114 client area.
            var rect = new System.Drawing.Rectangle(0, 0, cardW - 1, cardH - 1);

            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            // Four quarter arcs of radius 16 (bounding box d = 32) run clockwise from the top-left
            // (180°) through top-right (270°), bottom-right (0°) and bottom-left (90°);
            // CloseFigure adds the straight edges. With w = 72 the right-hand arcs start at x = 72
            // - 32 = 40.
            int r = 16; int w = rect.Width; int h = rect.Height;
            int x = rect.X; int y = rect.Y;
            int d = r * 2;
            path.AddArc(x, y, d, d, 180, 90);
            path.AddArc(x + w - d, y, d, d, 270, 90);
            path.AddArc(x + w - d, y + h - d, d, d, 0, 90);
            path.AddArc(x, y + h - d, d, d, 90, 90);
            path.CloseFigure();

            // The solid fill is drawn first so the border, glow and gradient layers painted
            // afterwards sit on top of it.
            var baseCol = System.Drawing.Color.FromArgb(24, 31, 43);
            using (var bgBrush = new System.Drawing.SolidBrush(baseCol))
            { e.Graphics.FillPath(bgBrush, path); }

            var topBlue = System.Drawing.Color.FromArgb(95, 180, 245);
            // The accent only tints the top highlight gradient: red when failed, otherwise the
            // same blue used as topBlue.
            var accentCol = isFailed ? System.Drawing.Color.FromArgb(225, 55, 75) : topBlue;
            // Rim colour and width follow the same priority: drag target (1.8) beats hover (1.5),
            // which beats idle (1.0).
            var rimC = isDragTarget ? System.Drawing.Color.FromArgb(220, 240, 255) : (isHovered ? System.Drawing.Color.FromArgb(170, 215, 245) : System.Drawing.Color.FromArgb(105, 125, 150));
            using (var borderPen = new System.Drawing.Pen(rimC, isDragTarget ? 1.8f : (isHovered ? 1.5f : 1.0f)))
            { e.Graphics.DrawPath(borderPen, path); }

            // Glow appears only when failed, hovered or a drag target. Red wins over blue; a drag
            // target that is not hovered uses the stronger 90-alpha blue, while hover uses 65.
            if (isFailed || isHovered || isDragTarget)
            {
                var glowC = isFailed ? System.Drawing.Color.FromArgb(105, 225, 55, 75) : (isHovered ? System.Drawing.Color.FromArgb(65, 120, 190, 255) : System.Drawing.Color.FromArgb(90, 120, 190, 255));
                // Three passes go from wide and faint to narrow and strong. g = 3 gives alpha A/3
                // at width 6.0, g = 2 gives A/2 at 4.5, and g = 1 gives the full A at 3.0. For the
                // red glow (A = 105) that is 35, 52 and 105; Clamp keeps each value within 0..255.
                for (int g = 3; g > 0; g--)
                {
                    using var glowPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(Math.Clamp(glowC.A / g, 0, 255), glowC), 1.5f + g * 1.5f);
                    e.Graphics.DrawPath(glowPen, path);
                }
            }

            // Clipping to a copy of the rounded path keeps the rectangular gradient fills out of
            // the corners. ResetClip at the end restores the full area for anything drawn later.
            using (var clipPath = (System.Drawing.Drawing2D.GraphicsPath)path.Clone())
            {
                e.Graphics.SetClip(clipPath, System.Drawing.Drawing2D.CombineMode.Intersect);
                // The accent fades from alpha 20 (40 while hovered) to transparent over the whole
                // rectangle, but only the top 66% is filled: (int)(114 × 0.66) = 75 px.
                using var topHl = new System.Drawing.Drawing2D.LinearGradientBrush(rect, System.Drawing.Color.FromArgb(isHovered ? 40 : 20, accentCol), System.Drawing.Color.Transparent, System.Drawing.Drawing2D.LinearGradientMode.Vertical);
                e.Graphics.FillRectangle(topHl, 0, 0, cardW, (int)(cardH * 0.66f));
                // The shade brush spans the full height, so filling only the band from y = 85 with
                // height 28 shows just the dark end of the gradient, darkest at the bottom edge.
                using var innerShd = new System.Drawing.Drawing2D.LinearGradientBrush(rect, System.Drawing.Color.Transparent, System.Drawing.Color.FromArgb(45, 0, 12, 24), System.Drawing.Drawing2D.LinearGradientMode.Vertical);
                e.Graphics.FillRectangle(innerShd, 0, (int)(cardH * 0.75f), cardW, (int)(cardH * 0.25f));
                // A faint white diagonal sheen covers the top 48% of the card, which is (int)(114
                // × 0.48) = 54 px.
                using var sweepBrush = new System.Drawing.Drawing2D.LinearGradientBrush(rect, System.Drawing.Color.Transparent, System.Drawing.Color.FromArgb(40, 255, 255, 255), System.Drawing.Drawing2D.LinearGradientMode.ForwardDiagonal);
                e.Graphics.FillRectangle(sweepBrush, 0, 0, cardW, (int)(cardH * 0.48f));
                e.Graphics.ResetClip();
            }
        };

        card.MouseMove += (s, e) =>
        {
            bool oldHov = hoverEdit;
            hoverEdit = e.X >= cardW - 28 && e.Y <= 28;
            if (oldHov != hoverEdit) card.Invalidate();
        };

        // Everything in this branch reads item, which hasBinding guarantees is non-null.
        if (hasBinding)
        {
            // The 48 px icon is centred horizontally, (73 - 48) / 2 = 12, and sits 7 px from the
            // top, above the name label at y = 58.
            var pic = new System.Windows.Forms.PictureBox { Size = new System.Drawing.Size(48, 48), Location = new System.Drawing.Point((cardW - 48) / 2, 7), SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom, BackColor = System.Drawing.Color.Transparent };
            // Icon lookup goes in order: a shell icon from SystemIconExtractor (folder mode for
            // Folder targets), then a drawn globe for Url and BrowserWebsite, then the file's
            // associated icon. Any exception is swallowed and leaves the picture blank instead of
            // breaking the card.
            try
            {
                System.Drawing.Bitmap? iconBmp = null;
                if (item.TargetType == VelteRix.Prototype.Services.QuickKeyTargetType.Folder)
                {
                    iconBmp = VelteRix.Prototype.Services.SystemIconExtractor.GetLargeIcon(item.TargetPath, true);
                }
                else if (!string.IsNullOrWhiteSpace(item.TargetPath))
                {
                    iconBmp = VelteRix.Prototype.Services.SystemIconExtractor.GetLargeIcon(item.TargetPath, false);
                }

                if (iconBmp != null) pic.Image = iconBmp;
                else
                {
                    if (item.TargetType == VelteRix.Prototype.Services.QuickKeyTargetType.Url || item.TargetType == VelteRix.Prototype.Services.QuickKeyTargetType.BrowserWebsite)
                    {
                        // The globe is drawn into a fresh transparent 48×48 bitmap: an outer
                        // circle, a narrow ellipse as the meridian and a horizontal line as the
                        // equator.
                        var webBmp = new System.Drawing.Bitmap(48, 48);
                        using var g2 = System.Drawing.Graphics.FromImage(webBmp);
                        g2.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g2.Clear(System.Drawing.Color.Transparent);
                        using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(80, 160, 240), 2); g2.DrawEllipse(pen, 8, 8, 32, 32); g2.DrawArc(pen, 16, 8, 16, 32, 0, 360); g2.DrawLine(pen, 8, 24, 40, 24);
                        pic.Image = webBmp;
                    }
                    else
                    {
                        // ExtractAssociatedIcon is called only after File.Exists, so a missing
                        // target simply gets no image.
                        var fileIco = System.IO.File.Exists(item.TargetPath) ? System.Drawing.Icon.ExtractAssociatedIcon(item.TargetPath) : null;
                        if (fileIco != null) pic.Image = fileIco.ToBitmap();
                    }
                }
            }
            catch (Exception)
            {
            }
            // The picture box is added even when it has no image, so clicking, dragging and the
            // tooltip still work over the icon area.
            card.Controls.Add(pic);

            // The label is 69 px wide (cardW - 4) with AutoEllipsis, so long names are cut with an
            // ellipsis rather than wrapping.
            var lblName = new System.Windows.Forms.Label { Text = item.DisplayName, Font = VelteRix.Prototype.Services.ZenithFontManager.Create(8f, System.Drawing.FontStyle.Regular), ForeColor = System.Drawing.Color.FromArgb(220, 230, 245), Size = new System.Drawing.Size(cardW - 4, 18), Location = new System.Drawing.Point(2, 58), TextAlign = System.Drawing.ContentAlignment.TopCenter, AutoEllipsis = true, BackColor = System.Drawing.Color.Transparent };
            card.Controls.Add(lblName);

            // The stored KeyLabel is shown when present; otherwise the text falls back to
            // Alt+position, the same name that clicking triggers.
            string kLabel = !string.IsNullOrWhiteSpace(item.KeyLabel) ? item.KeyLabel : $"Alt+{position}";
            // The normal tooltip adds usage hints, while the failed one shows StatusMessage or a
            // default warning line. The tip is set on the card, the picture and the label because
            // each child control has its own tooltip region.
            string tip = !isFailed ? $"【{item.DisplayName}】\n快捷键: {kLabel}（正常）\n目标: {item.TargetPath}\n\n点图标运行，点下方按键可更换程序" : $"【{item.DisplayName}】\n⚠ {item.StatusMessage ?? "快捷键异常或失效"}\n快捷键: {kLabel}\n目标: {item.TargetPath}";
            _statusToolTip.SetToolTip(card, tip); _statusToolTip.SetToolTip(pic, tip); _statusToolTip.SetToolTip(lblName, tip);

            // The same press and move handlers go on the card, the picture and the label, so a
            // drag can begin anywhere on the tile. Each e.Location is relative to the control that
            // raised the event.
            System.Windows.Forms.MouseEventHandler cardDown = (s, e) => { mouseDownPt = e.Location; };
            card.MouseDown += cardDown; pic.MouseDown += cardDown; lblName.MouseDown += cardDown;
            System.Windows.Forms.MouseEventHandler cardMove = (s, e) =>
            {
                // A drag starts once the pointer moves more than 4 px on either axis from the
                // press point. A press at (20,30) followed by a move to (25,30) starts a drag (dx
                // = 5); a move to (24,33) does not. Clearing mouseDownPt first stops further moves
                // from starting a second drag.
                if (mouseDownPt != System.Drawing.Point.Empty && (Math.Abs(e.X - mouseDownPt.X) > 4 || Math.Abs(e.Y - mouseDownPt.Y) > 4))
                {
                    mouseDownPt = System.Drawing.Point.Empty;
                    // The payload is a plain string; the drop handler recognises the "SlotDrag:"
                    // prefix and parses the number after it.
                    card.DoDragDrop(new System.Windows.Forms.DataObject(System.Windows.Forms.DataFormats.StringFormat, $"SlotDrag:{position}"), System.Windows.Forms.DragDropEffects.Move);
                }
            };
            card.MouseMove += cardMove; pic.MouseMove += cardMove; lblName.MouseMove += cardMove;
            // Releasing the button over the card clears the pending press, so a later move without
            // a press cannot start a drag.
            card.MouseUp += (s, e) => { mouseDownPt = System.Drawing.Point.Empty; };
            System.EventHandler cardClick = (s, e) =>
            {
                // Click supplies a plain EventArgs, so the pattern match limits running to
                // left-button clicks; the right button is left to the context menu. The task is
                // discarded, and the slot is triggered by the name Alt+position rather than by
                // KeyLabel.
                if (e is System.Windows.Forms.MouseEventArgs me && me.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    mouseDownPt = System.Drawing.Point.Empty;
                    _ = VelteRix.Prototype.Services.QuickKeyManager.Instance.TriggerSlotAsync($"Alt+{position}");
                }
            };
            // Click is attached only to the picture and the label; a click on the bare card area
            // of a bound slot does not run anything.
            pic.Click += cardClick; lblName.Click += cardClick;

            // All three controls share these handlers and the single isHovered flag, so the
            // highlight stays on while the pointer is over the icon or the name.
            System.EventHandler hoverEnter = (s, e) => { isHovered = true; Cursor = System.Windows.Forms.Cursors.Hand; card.Invalidate(); };
            System.EventHandler hoverLeave = (s, e) => { isHovered = false; Cursor = System.Windows.Forms.Cursors.Default; card.Invalidate(); };
            card.MouseEnter += hoverEnter; card.MouseLeave += hoverLeave; pic.MouseEnter += hoverEnter; pic.MouseLeave += hoverLeave; lblName.MouseEnter += hoverEnter; lblName.MouseLeave += hoverLeave;

            // A new menu is built for each card; its actions close over this card's position and
            // item.
            var ctxMenu = new ZenithContextMenuStrip(true);
            ctxMenu.AddHeaderItem(item.DisplayName);
            ctxMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            // Same call as a left click, so the menu entry and clicking the tile behave the same
            // way.
            ctxMenu.AddCustomItem("立即运行", () => _ = VelteRix.Prototype.Services.QuickKeyManager.Instance.TriggerSlotAsync($"Alt+{position}"), ZenithMenuIcons.Play, null, false, "Enter");
            ctxMenu.AddCustomItem("更换应用程序…", () =>
            {
                // The dialog filter offers .exe and .lnk first, with an all-files option as well;
                // the chosen path is stored as-is.
                using var dlg = new System.Windows.Forms.OpenFileDialog { Title = "请选择新的应用程序或快捷方式", Filter = "可执行程序|*.exe;*.lnk|所有文件|*.*" };
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Slot positions go to PrireNorHotKeyManager negated, so position 3 is passed
                    // as -3. Every SetQuickSlot, RemoveQuickSlot and SwapQuickSlots call in this
                    // file uses the same sign convention.
                    VelteRix.Prototype.Services.PrireNorHotKeyManager.SetQuickSlot(-position, dlg.FileName);
                    onRefresh();
                }
            }, ZenithMenuIcons.App);
            ctxMenu.AddCustomItem("更换为系统文件夹…", () =>
            {
                using var fbd = new System.Windows.Forms.FolderBrowserDialog { Description = "请选择要直达的工作目录" };
                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    VelteRix.Prototype.Services.PrireNorHotKeyManager.SetQuickSlot(-position, $"folder://{fbd.SelectedPath}");
                    onRefresh();
                }
            }, ZenithMenuIcons.Folder);
            ctxMenu.AddCustomItem("配置网站与 CDP 启动…", () =>
            {
                // Type and args from the picker are saved too, so this calls SetSlotTarget with
                // the plain position (SetQuickSlot has no type or args).
                using var picker = new QuickKeyPickerWindow(-position, (target, name, type, args) =>
                {
                    VelteRix.Prototype.Services.PrireNorHotKeyManager.SetSlotTarget(position, target, name, type, args);
                    onRefresh();
                }, item);
                // ShowDialog blocks until the picker closes, and the using declaration disposes
                // the picker afterwards.
                picker.ShowDialog(GetQuickActionsDialogOwner());
            }, ZenithMenuIcons.Search);
            ctxMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            ctxMenu.AddCustomItem("解除绑定", () =>
            {
                // Removing the binding is immediately followed by onRefresh, so this card is
                // rebuilt as an empty slot.
                VelteRix.Prototype.Services.PrireNorHotKeyManager.RemoveQuickSlot(-position);
                onRefresh();
            }, ZenithMenuIcons.Remove, null, false, null, "danger");

            // Only bound slots get a context menu; empty slots have no right-click actions.
            card.ContextMenuStrip = ctxMenu;
        }
        else
        {
            // The empty tile offers only click-to-insert-template and the shared drop handlers
            // below; it has no run or context-menu actions.
            string tipEmpty = $"Alt+{position} (空槽位)\n点击或拖入快捷方式/程序以绑定极速直达";
            _statusToolTip.SetToolTip(card, tipEmpty);
            card.Click += (s, e) => InsertQuickActionTemplate(onRefresh);
            card.MouseDown += (s, e) => mouseDownPt = e.Location;
            card.MouseEnter += (s, e) => { isHovered = true; card.Invalidate(); };
            card.MouseLeave += (s, e) => { isHovered = false; card.Invalidate(); };
        }

        // Drops of file lists or any string data are accepted. A "SlotDrag:" string gets the Move
        // effect to signal a swap, anything else gets Copy, and isDragTarget lights the bright
        // rim.
        card.DragEnter += (s, e) =>
        {
            if (e.Data != null)
            {
                if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop) || e.Data.GetDataPresent(typeof(string)))
                {
                    if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.StringFormat))
                    {
                        // GetData can return null, so the result is coalesced to an empty string
                        // before the prefix check.
                        string drop = e.Data.GetData(System.Windows.Forms.DataFormats.StringFormat)?.ToString() ?? "";
                        if (drop.StartsWith("SlotDrag:")) { e.Effect = System.Windows.Forms.DragDropEffects.Move; isDragTarget = true; card.Invalidate(); return; }
                    }
                    e.Effect = System.Windows.Forms.DragDropEffects.Copy; isDragTarget = true; card.Invalidate();
                }
            }
        };
        // DragOver keeps Move for slot drags, matching DragEnter, and shows Copy for any other
        // accepted payload.
        card.DragOver += (s, e) => { if (e.Data != null) { if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop) || e.Data.GetDataPresent(typeof(string))) { string over = e.Data.GetDataPresent(System.Windows.Forms.DataFormats.StringFormat) ? (e.Data.GetData(System.Windows.Forms.DataFormats.StringFormat)?.ToString() ?? "") : ""; e.Effect = over.StartsWith("SlotDrag:") ? System.Windows.Forms.DragDropEffects.Move : System.Windows.Forms.DragDropEffects.Copy; } } };
        // Leaving clears the highlight. The drop handler clears it too, because DragLeave is not
        // raised when the drop completes.
        card.DragLeave += (s, e) => { isDragTarget = false; card.Invalidate(); };
        card.DragDrop += (s, e) =>
        {
            isDragTarget = false; card.Invalidate();
            if (e.Data == null) return;
            if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.StringFormat))
            {
                string drStr = e.Data.GetData(System.Windows.Forms.DataFormats.StringFormat)?.ToString() ?? "";
                if (drStr.StartsWith("SlotDrag:"))
                {
                    // Substring(9) removes the 9-character "SlotDrag:" prefix, so "SlotDrag:3"
                    // gives 3. A drop on its own card (srcPos == position) or an unparsable number
                    // falls through to the path logic, which ignores slot-drag strings, so nothing
                    // changes.
                    if (int.TryParse(drStr.Substring(9), out int srcPos) && srcPos != position)
                    {
                        // Both positions are negated as for the other slot calls; after the swap
                        // the handler refreshes and returns, skipping the path binding below.
                        VelteRix.Prototype.Services.PrireNorHotKeyManager.SwapQuickSlots(-srcPos, -position);
                        onRefresh(); return;
                    }
                }
            }
            // File lists take priority, and only the first file of a multi-file drop is used.
            string path = "";
            if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop)!;
                if (files != null && files.Length > 0) path = files[0];
            }
            // Plain text is used only when no file path was found, and a slot-drag string is never
            // treated as a path.
            if (string.IsNullOrWhiteSpace(path) && e.Data.GetDataPresent(System.Windows.Forms.DataFormats.StringFormat))
            {
                string dres = e.Data.GetData(System.Windows.Forms.DataFormats.StringFormat)?.ToString() ?? "";
                if (!dres.StartsWith("SlotDrag:")) path = dres;
            }
            if (!string.IsNullOrWhiteSpace(path))
            {
                // Whitespace and surrounding double quotes are removed, so a pasted
                // "C:\Tools\app.exe" with quotes and a trailing space becomes C:\Tools\app.exe.
                path = path.Trim().Trim('\"');
                if (path.StartsWith("folder://", StringComparison.OrdinalIgnoreCase)) VelteRix.Prototype.Services.PrireNorHotKeyManager.SetQuickSlot(-position, path);
                else if (System.IO.Directory.Exists(path)) VelteRix.Prototype.Services.PrireNorHotKeyManager.SetQuickSlot(-position, $"folder://{path}");
                else
                {
                    string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                    if (ext == ".exe" || ext == ".lnk" || ext == ".cmd" || ext == ".bat" || ext == ".ps1" || ext == ".js")
                        VelteRix.Prototype.Services.PrireNorHotKeyManager.SetQuickSlot(-position, path);
                    else ZenithUiDialogs.ShowFailure("拖拽对象不支持", "请拖入可执行程序（.exe, .lnk）或本地文件夹。");
                }
                // onRefresh runs for any non-empty path, including one that was rejected after the
                // failure dialog.
                onRefresh();
            }
        };
        return card;
    }

    /// <summary>
    /// Builds the tile for a user-defined key item. It mutates the item in place and saves it
    /// through QuickKeyManager.UpdateItemAsync instead of the slot API. There is no empty layout:
    /// item is dereferenced throughout, so the caller must pass a non-null item.
    /// </summary>
    private System.Windows.Forms.Panel CreateCustomKeyCard(VelteRix.Prototype.Services.QuickKeyItem item, System.Action onRefresh)
    {
        int cardW = 73, cardH = 114;
        var card = new System.Windows.Forms.Panel { Size = new System.Drawing.Size(cardW, cardH), BackColor = System.Drawing.Color.Transparent, Cursor = System.Windows.Forms.Cursors.Hand, AllowDrop = true };
        // Per-card state captured by the closures below, with the same roles as in the slot tile.
        bool isHovered = false; bool isDragTarget = false; bool hoverEdit = false; System.Drawing.Point mouseDownPt = System.Drawing.Point.Empty;

        card.Paint += (s, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var rect = new System.Drawing.Rectangle(0, 0, cardW - 1, cardH - 1);
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            int r = 16; int w = rect.Width; int h = rect.Height; int x = rect.X; int y = rect.Y; int d = r * 2;
            path.AddArc(x, y, d, d, 180, 90); path.AddArc(x + w - d, y, d, d, 270, 90); path.AddArc(x + w - d, y + h - d, d, d, 0, 90); path.AddArc(x, y + h - d, d, d, 90, 90); path.CloseFigure();

            using (var bgBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(24, 31, 43)))
            { e.Graphics.FillPath(bgBrush, path); }

            // isOk is recomputed on every paint and needs both a non-empty KeyLabel and a
            // non-failure status. An item with no key yet is therefore drawn red even when its
            // status is normal.
            bool isOk = !string.IsNullOrWhiteSpace(item.KeyLabel) && item.Status != VelteRix.Prototype.Services.QuickKeyStatus.Conflicted && item.Status != VelteRix.Prototype.Services.QuickKeyStatus.RegisterFailed && item.Status != VelteRix.Prototype.Services.QuickKeyStatus.TargetMissing;
            var topBlue = isOk ? System.Drawing.Color.FromArgb(95, 180, 245) : System.Drawing.Color.FromArgb(225, 55, 75);
            var rimC = isDragTarget ? System.Drawing.Color.FromArgb(220, 240, 255) : (isHovered ? System.Drawing.Color.FromArgb(170, 215, 245) : System.Drawing.Color.FromArgb(105, 125, 150));
            using (var borderPen = new System.Drawing.Pen(rimC, isDragTarget ? 1.8f : (isHovered ? 1.5f : 1.0f)))
            { e.Graphics.DrawPath(borderPen, path); }

            if (!isOk || isHovered || isDragTarget)
            {
                // Only two glow colours exist here: blue with alpha 85 when the item is fine and
                // hovered or a drag target, and red with alpha 100 when it is not fine.
                var glowC = isOk ? System.Drawing.Color.FromArgb(85, 120, 180, 255) : System.Drawing.Color.FromArgb(100, 225, 55, 75);
                for (int g = 3; g > 0; g--)
                {
                    using var glowPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(Math.Clamp(glowC.A / g, 0, 255), glowC), 1.5f + g * 1.5f);
                    e.Graphics.DrawPath(glowPen, path);
                }
            }

            using (var clip = (System.Drawing.Drawing2D.GraphicsPath)path.Clone())
            {
                e.Graphics.SetClip(clip, System.Drawing.Drawing2D.CombineMode.Intersect);
                using var topHl = new System.Drawing.Drawing2D.LinearGradientBrush(rect, System.Drawing.Color.FromArgb(isHovered ? 40 : 20, topBlue), System.Drawing.Color.Transparent, System.Drawing.Drawing2D.LinearGradientMode.Vertical);
                // The proportions differ slightly from the slot tile: highlight over 74 px (65%),
                // shade from y = 84 with height 29, and the sheen over the top 57 px with alpha
                // 45.
                e.Graphics.FillRectangle(topHl, 0, 0, cardW, (int)(cardH * 0.65));
                using var innerShd = new System.Drawing.Drawing2D.LinearGradientBrush(rect, System.Drawing.Color.Transparent, System.Drawing.Color.FromArgb(45, 0, 12, 24), System.Drawing.Drawing2D.LinearGradientMode.Vertical);
                e.Graphics.FillRectangle(innerShd, 0, (int)(cardH * 0.74), cardW, (int)(cardH * 0.26));
                using var sweepBrush = new System.Drawing.Drawing2D.LinearGradientBrush(rect, System.Drawing.Color.Transparent, System.Drawing.Color.FromArgb(45, 255, 255, 255), System.Drawing.Drawing2D.LinearGradientMode.ForwardDiagonal);
                e.Graphics.FillRectangle(sweepBrush, 0, 0, cardW, (int)(cardH * 0.5));
                e.Graphics.ResetClip();
            }
        };

        // The icon lookup is the same chain as in the slot tile: shell icon, globe for web types,
        // then the associated file icon, with exceptions swallowed.
        var pic = new System.Windows.Forms.PictureBox { Size = new System.Drawing.Size(48, 48), Location = new System.Drawing.Point((cardW - 48) / 2, 7), SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom, BackColor = System.Drawing.Color.Transparent };
        try
        {
            System.Drawing.Bitmap? iconBmp = null;
            if (item.TargetType == VelteRix.Prototype.Services.QuickKeyTargetType.Folder)
            {
                iconBmp = VelteRix.Prototype.Services.SystemIconExtractor.GetLargeIcon(item.TargetPath, true);
            }
            else if (!string.IsNullOrWhiteSpace(item.TargetPath))
            {
                iconBmp = VelteRix.Prototype.Services.SystemIconExtractor.GetLargeIcon(item.TargetPath, false);
            }

            if (iconBmp != null) pic.Image = iconBmp;
            else
            {
                if (item.TargetType == VelteRix.Prototype.Services.QuickKeyTargetType.Url || item.TargetType == VelteRix.Prototype.Services.QuickKeyTargetType.BrowserWebsite)
                {
                    var webBmp = new System.Drawing.Bitmap(48, 48);
                    using var g2 = System.Drawing.Graphics.FromImage(webBmp);
                    g2.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g2.Clear(System.Drawing.Color.Transparent);
                    using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(80, 160, 240), 2); g2.DrawEllipse(pen, 8, 8, 32, 32); g2.DrawArc(pen, 16, 8, 16, 32, 0, 360); g2.DrawLine(pen, 8, 24, 40, 24);
                    pic.Image = webBmp;
                }
                else
                {
                    var fileIco = System.IO.File.Exists(item.TargetPath) ? System.Drawing.Icon.ExtractAssociatedIcon(item.TargetPath) : null;
                    if (fileIco != null) pic.Image = fileIco.ToBitmap();
                }
            }
        }
        catch (Exception)
        {
        }
        card.Controls.Add(pic);

        // The name label sits at the same spot as on slot tiles but uses a slightly brighter text
        // colour.
        var lblName = new System.Windows.Forms.Label { Text = item.DisplayName, Font = VelteRix.Prototype.Services.ZenithFontManager.Create(8f, System.Drawing.FontStyle.Regular), ForeColor = System.Drawing.Color.FromArgb(235, 245, 255), Size = new System.Drawing.Size(cardW - 4, 18), Location = new System.Drawing.Point(2, 58), TextAlign = System.Drawing.ContentAlignment.TopCenter, AutoEllipsis = true, BackColor = System.Drawing.Color.Transparent };
        card.Controls.Add(lblName);

        // Three cases. A warning appears when a key is set and the status is Conflicted or
        // RegisterFailed, or whenever the status is TargetMissing, even with no key. Otherwise a
        // set key shows the ready text, and a missing key shows a prompt to record one. So a
        // Conflicted item without a key gets the prompt, not the warning.
        string tip = ((!string.IsNullOrWhiteSpace(item.KeyLabel) && (item.Status == VelteRix.Prototype.Services.QuickKeyStatus.Conflicted || item.Status == VelteRix.Prototype.Services.QuickKeyStatus.RegisterFailed)) || item.Status == VelteRix.Prototype.Services.QuickKeyStatus.TargetMissing) ? $"【{item.DisplayName}】\n⚠ {item.StatusMessage ?? "快捷键异常或失效"}\n快捷键: {(string.IsNullOrWhiteSpace(item.KeyLabel) ? "未设键" : item.KeyLabel)}\n目标: {item.TargetPath}" : (!string.IsNullOrWhiteSpace(item.KeyLabel) ? $"【{item.DisplayName}】\n快捷键: {item.KeyLabel} (正常就绪)\n目标: {item.TargetPath}" : "【" + item.DisplayName + "】\n快捷键: 未设置 (点击底部胶囊录入快捷键)\n目标: " + item.TargetPath);
        _statusToolTip.SetToolTip(card, tip); _statusToolTip.SetToolTip(pic, tip); _statusToolTip.SetToolTip(lblName, tip);

        System.Windows.Forms.MouseEventHandler cardDown = (s, e) => { mouseDownPt = e.Location; };
        card.MouseDown += cardDown; pic.MouseDown += cardDown; lblName.MouseDown += cardDown;
        // The drag payload is the raw item.Id with no prefix, offered as Move.
        System.Windows.Forms.MouseEventHandler cardMove = (s, e) => { if (mouseDownPt != System.Drawing.Point.Empty && (Math.Abs(e.X - mouseDownPt.X) > 4 || Math.Abs(e.Y - mouseDownPt.Y) > 4)) { mouseDownPt = System.Drawing.Point.Empty; card.DoDragDrop(new System.Windows.Forms.DataObject(System.Windows.Forms.DataFormats.StringFormat, item.Id), System.Windows.Forms.DragDropEffects.Move); } };
        card.MouseMove += cardMove; pic.MouseMove += cardMove; lblName.MouseMove += cardMove;
        card.MouseUp += (s, e) => { mouseDownPt = System.Drawing.Point.Empty; };
        // A left click runs the item object directly with ExecuteAsync instead of going through a
        // hotkey name; the task is discarded.
        System.EventHandler cardClick = (s, e) => { if (e is System.Windows.Forms.MouseEventArgs me && me.Button == System.Windows.Forms.MouseButtons.Left) { mouseDownPt = System.Drawing.Point.Empty; _ = VelteRix.Prototype.Services.QuickKeyManager.Instance.ExecuteAsync(item); } };
        pic.Click += cardClick; lblName.Click += cardClick;

        card.MouseMove += (s, e) => { bool old = hoverEdit; hoverEdit = e.X >= cardW - 28 && e.Y <= 28; if (old != hoverEdit) card.Invalidate(); };
        System.EventHandler hoverEnter = (s, e) => { isHovered = true; Cursor = System.Windows.Forms.Cursors.Hand; card.Invalidate(); };
        System.EventHandler hoverLeave = (s, e) => { isHovered = false; Cursor = System.Windows.Forms.Cursors.Default; card.Invalidate(); };
        card.MouseEnter += hoverEnter; card.MouseLeave += hoverLeave; pic.MouseEnter += hoverEnter; pic.MouseLeave += hoverLeave; lblName.MouseEnter += hoverEnter; lblName.MouseLeave += hoverLeave;

        // Unlike the slot menu, every edit here changes fields on item and saves it with
        // UpdateItemAsync; onRefresh runs without waiting for the returned task.
        var ctxMenu = new ZenithContextMenuStrip(true);
        ctxMenu.AddHeaderItem(item.DisplayName);
        ctxMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        ctxMenu.AddCustomItem("立即运行", () => _ = VelteRix.Prototype.Services.QuickKeyManager.Instance.ExecuteAsync(item), ZenithMenuIcons.Play, null, false, "Enter");
        // The picker changes the target only; KeyLabel keeps the card's key combination.
        ctxMenu.AddCustomItem("更换/录入快捷键…", () => { using var picker = new QuickKeyPickerWindow(item.Id, (t, n, k, a) => { item.TargetPath = t; item.DisplayName = n; item.TargetType = k; item.TargetArguments = a; _ = VelteRix.Prototype.Services.QuickKeyManager.Instance.UpdateItemAsync(item); onRefresh(); }, item); picker.ShowDialog(GetQuickActionsDialogOwner()); }, ZenithMenuIcons.Lightning);
        // Only TargetPath changes; DisplayName, TargetType and TargetArguments keep their old
        // values. The filter also lists .cmd, .bat, .ps1 and .js.
        ctxMenu.AddCustomItem("更换应用程序…", () => { using var dlg = new System.Windows.Forms.OpenFileDialog { Title = "选择新应用程序", Filter = "程序文件|*.exe;*.lnk;*.cmd;*.bat;*.ps1;*.js|所有文件|*.*" }; if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) { item.TargetPath = dlg.FileName; _ = VelteRix.Prototype.Services.QuickKeyManager.Instance.UpdateItemAsync(item); onRefresh(); } }, ZenithMenuIcons.App);
        ctxMenu.AddCustomItem("更换为系统文件夹…", () => { using var fbd = new System.Windows.Forms.FolderBrowserDialog { Description = "选择直达目录" }; if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK) { item.TargetPath = $"folder://{fbd.SelectedPath}"; _ = VelteRix.Prototype.Services.QuickKeyManager.Instance.UpdateItemAsync(item); onRefresh(); } }, ZenithMenuIcons.Folder);
        // This entry uses the same callback as the key entry above, copying target, name, type and
        // arguments from the picker into item before saving.
        ctxMenu.AddCustomItem("配置网站与 CDP 启动…", () => { using var picker = new QuickKeyPickerWindow(item.Id, (t, n, k, a) => { item.TargetPath = t; item.DisplayName = n; item.TargetType = k; item.TargetArguments = a; _ = VelteRix.Prototype.Services.QuickKeyManager.Instance.UpdateItemAsync(item); onRefresh(); }, item); picker.ShowDialog(GetQuickActionsDialogOwner()); }, ZenithMenuIcons.Search);
        ctxMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        // The removal task is discarded and onRefresh is called right after, without waiting for
        // it.
        ctxMenu.AddCustomItem("删除快捷操作", () => { _ = VelteRix.Prototype.Services.QuickKeyManager.Instance.UnregisterAsync(item.Id); onRefresh(); }, ZenithMenuIcons.Trash, null, false, null, "danger");
        card.ContextMenuStrip = ctxMenu;

        // Custom cards accept file lists and any string data, always with the Copy effect; no
        // slot-drag swap applies to them.
        card.DragEnter += (s, e) => { if (e.Data != null) { if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop) || e.Data.GetDataPresent(typeof(string))) { e.Effect = System.Windows.Forms.DragDropEffects.Copy; isDragTarget = true; card.Invalidate(); } } };
        card.DragOver += (s, e) => { if (e.Data != null) { if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop) || e.Data.GetDataPresent(typeof(string))) { e.Effect = System.Windows.Forms.DragDropEffects.Copy; } } };
        card.DragLeave += (s, e) => { isDragTarget = false; card.Invalidate(); };
        card.DragDrop += (s, e) => { isDragTarget = false; card.Invalidate(); if (e.Data == null) return; string path = ""; if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop)) { var files = (string[])e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop)!; if (files != null && files.Length > 0) path = files[0]; } if (string.IsNullOrWhiteSpace(path) && e.Data.GetDataPresent(System.Windows.Forms.DataFormats.StringFormat)) path = e.Data.GetData(System.Windows.Forms.DataFormats.StringFormat)?.ToString() ?? ""; if (!string.IsNullOrWhiteSpace(path)) { path = path.Trim().Trim('\"'); if (path.StartsWith("folder://", StringComparison.OrdinalIgnoreCase)) item.TargetPath = path; else if (System.IO.Directory.Exists(path)) item.TargetPath = $"folder://{path}"; else { string ext = System.IO.Path.GetExtension(path).ToLowerInvariant(); if (ext == ".exe" || ext == ".lnk" || ext == ".cmd" || ext == ".bat" || ext == ".ps1" || ext == ".js") item.TargetPath = path; else { ZenithUiDialogs.ShowFailure("拖拽对象不支持", "请拖入可执行程序或本地文件夹。"); return; } } if (string.IsNullOrWhiteSpace(item.DisplayName) || item.DisplayName == "自定义网址" || item.DisplayName == "新建操作") item.DisplayName = System.IO.Path.GetFileNameWithoutExtension(path.Trim().Trim('\"')); _ = VelteRix.Prototype.Services.QuickKeyManager.Instance.UpdateItemAsync(item); onRefresh(); } };
        return card;
    }

    /// <summary>
    /// Builds the dashed "+" placeholder tile. Clicking it inserts a template through
    /// InsertQuickActionTemplate, and dropping a file or folder binds it straight to the given slot
    /// position through SetQuickSlot.
    /// </summary>
    private System.Windows.Forms.Panel CreateAddNewSlotCard(int position, System.Action onRefresh)
    {
        int cardW = 73, cardH = 114;
        var card = new System.Windows.Forms.Panel { Size = new System.Drawing.Size(cardW, cardH), BackColor = System.Drawing.Color.Transparent, Cursor = System.Windows.Forms.Cursors.Hand, AllowDrop = true };
        // Only hover and drag flags are tracked; this tile is never a drag source.
        bool isHovered = false, isDragTarget = false;

        card.Paint += (s, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var rect = new System.Drawing.Rectangle(0, 0, cardW - 1, cardH - 1);
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            int r = 16; int w = rect.Width; int h = rect.Height; int x = rect.X; int y = rect.Y; int d = r * 2;
            path.AddArc(x, y, d, d, 180, 90); path.AddArc(x + w - d, y, d, d, 270, 90); path.AddArc(x + w - d, y + h - d, d, d, 0, 90); path.AddArc(x, y + h - d, d, d, 90, 90); path.CloseFigure();
            // A darker fill than the other tiles (22,28,39) plus a dashed 1.2 px rim set the
            // placeholder apart; the rim colour still follows drag target over hover over idle.
            using (var bgBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(22, 28, 39))) { e.Graphics.FillPath(bgBrush, path); }
            var rimC = isDragTarget ? System.Drawing.Color.FromArgb(220, 240, 255) : (isHovered ? System.Drawing.Color.FromArgb(165, 215, 245) : System.Drawing.Color.FromArgb(105, 125, 150));
            using (var borderPen = new System.Drawing.Pen(rimC, 1.2f))
            {
                borderPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                e.Graphics.DrawPath(borderPen, path);
            }
            // The "+" is centred in the full card rectangle by the centre alignment on both axes
            // of the StringFormat.
            using var plusFont = VelteRix.Prototype.Services.ZenithFontManager.Create(22f, System.Drawing.FontStyle.Regular);
            using var plusBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(115, 155, 185));
            e.Graphics.DrawString("+", plusFont, plusBrush, new System.Drawing.Rectangle(0, 0, cardW, cardH), new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center });
        };

        card.Click += (s, e) => InsertQuickActionTemplate(onRefresh);
        card.MouseDown += (s, e) => { };
        card.MouseEnter += (s, e) => { isHovered = true; Cursor = System.Windows.Forms.Cursors.Hand; card.Invalidate(); };
        card.MouseLeave += (s, e) => { isHovered = false; Cursor = System.Windows.Forms.Cursors.Default; card.Invalidate(); };

        _statusToolTip.SetToolTip(card, "＋ 添加新的快捷启动与直达\n支持绑定应用程序、系统文件夹、自定义命令行或极速网页直达");

        // As on custom cards, drops show Copy; isDragTarget brightens the dashed rim until the
        // drop or leave.
        card.DragEnter += (s, e) => { if (e.Data != null) { if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop) || e.Data.GetDataPresent(typeof(string))) { e.Effect = System.Windows.Forms.DragDropEffects.Copy; isDragTarget = true; card.Invalidate(); } } };
        card.DragOver += (s, e) => { if (e.Data != null) { if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop) || e.Data.GetDataPresent(typeof(string))) { e.Effect = System.Windows.Forms.DragDropEffects.Copy; } } };
        card.DragLeave += (s, e) => { isDragTarget = false; card.Invalidate(); };
        card.DragDrop += (s, e) =>
        {
            isDragTarget = false; card.Invalidate();
            if (e.Data == null) return;
            string path = "";
            if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop)!;
                if (files != null && files.Length > 0) path = files[0];
            }
            if (string.IsNullOrWhiteSpace(path) && e.Data.GetDataPresent(System.Windows.Forms.DataFormats.StringFormat))
                path = e.Data.GetData(System.Windows.Forms.DataFormats.StringFormat)?.ToString() ?? "";
            if (!string.IsNullOrWhiteSpace(path))
            {
                // The same trimming and classification as the slot tile, but the whitelist also
                // allows .vbs, and an unsupported type returns before onRefresh.
                path = path.Trim().Trim('\"');
                if (path.StartsWith("folder://", StringComparison.OrdinalIgnoreCase)) VelteRix.Prototype.Services.PrireNorHotKeyManager.SetQuickSlot(-position, path);
                else if (System.IO.Directory.Exists(path)) VelteRix.Prototype.Services.PrireNorHotKeyManager.SetQuickSlot(-position, $"folder://{path}");
                else
                {
                    string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                    if (ext == ".exe" || ext == ".lnk" || ext == ".cmd" || ext == ".bat" || ext == ".ps1" || ext == ".js" || ext == ".vbs")
                        VelteRix.Prototype.Services.PrireNorHotKeyManager.SetQuickSlot(-position, path);
                    else { ZenithUiDialogs.ShowFailure("拖拽对象不支持", "请拖入应用、.ps1、.js 或文件夹。"); return; }
                }
                onRefresh();
            }
        };
        return card;
    }

    /// <summary>
    /// Builds a row-style card of caller-chosen size for direct slot slotIndex. A bound slot shows
    /// a clear button, a 24 px icon, its name, a type label and a change button; an empty slot
    /// shows one button to set a target. Writes go to ClearQuickDirectSlot and SetQuickDirectTarget
    /// with the plain slotIndex. The picker receives -100 - slotIndex, so slot 2 gives -102.
    /// </summary>
    private System.Windows.Forms.Panel CreateDirectSlotConfigCard(int slotIndex, VelteRix.Prototype.Services.QuickKeyItem? item, int width, int height, System.Action onRefresh)
    {
        var card = new System.Windows.Forms.Panel { Size = new System.Drawing.Size(width, height), BackColor = ZenithUiPalette.Surface };
        bool hasBinding = item != null && !string.IsNullOrWhiteSpace(item.TargetPath);

        // Only the border is painted, as a radius-6 rounded path from ZenithGlassRenderer; the
        // background comes from BackColor.
        card.Paint += (s, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var borderPen = new System.Drawing.Pen(ZenithUiPalette.Border, 1.0f);
            using var roundedPath = ZenithGlassRenderer.CreateRoundedPath(new System.Drawing.Rectangle(0, 0, width - 1, height - 1), 6);
            e.Graphics.DrawPath(borderPen, roundedPath);
        };

        // The slot header sits at the top-left; the clear button, when present, takes the
        // top-right corner.
        var lblSlotInfo = new System.Windows.Forms.Label { Text = $"直达槽位 {slotIndex}", Font = VelteRix.Prototype.Services.ZenithFontManager.Create(7.5f, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(145, 185, 215), AutoSize = true, Location = new System.Drawing.Point(8, 6) };
        card.Controls.Add(lblSlotInfo);

        if (hasBinding)
        {
            // A small ✕ label acts as the clear button, placed 24 px from the right edge and
            // turning red while hovered.
            var btnClear = new System.Windows.Forms.Label { Text = "✕", Font = VelteRix.Prototype.Services.ZenithFontManager.Create(8.5f, System.Drawing.FontStyle.Regular), ForeColor = ZenithUiPalette.TextMuted, Size = new System.Drawing.Size(18, 18), Location = new System.Drawing.Point(width - 24, 5), TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Cursor = System.Windows.Forms.Cursors.Hand };
            btnClear.MouseEnter += (_, _) => btnClear.ForeColor = System.Drawing.Color.FromArgb(230, 80, 70);
            btnClear.MouseLeave += (_, _) => btnClear.ForeColor = ZenithUiPalette.TextMuted;
            // Clearing is followed by onRefresh, which rebuilds this card in its empty layout.
            btnClear.Click += (_, _) => { VelteRix.Prototype.Services.PrireNorHotKeyManager.ClearQuickDirectSlot(slotIndex); onRefresh(); };
            card.Controls.Add(btnClear);

            var pic = new System.Windows.Forms.PictureBox { Size = new System.Drawing.Size(24, 24), Location = new System.Drawing.Point(10, 30), SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom, BackColor = System.Drawing.Color.Transparent };
            try
            {
                System.Drawing.Bitmap? iconBmp = null;
                if (item.TargetType == VelteRix.Prototype.Services.QuickKeyTargetType.Folder)
                {
                    iconBmp = VelteRix.Prototype.Services.SystemIconExtractor.GetLargeIcon(item.TargetPath, true);
                }
                else if (!string.IsNullOrWhiteSpace(item.TargetPath))
                {
                    iconBmp = VelteRix.Prototype.Services.SystemIconExtractor.GetLargeIcon(item.TargetPath, false);
                }

                // This fallback differs from the large tiles: any target without a shell icon gets
                // a plain drawn circle, with no associated-file lookup and no type check.
                if (iconBmp != null) pic.Image = iconBmp;
                else
                {
                    var webBmp = new System.Drawing.Bitmap(24, 24);
                    using var g2 = System.Drawing.Graphics.FromImage(webBmp);
                    g2.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(100, 170, 230), 1.5f);
                    g2.DrawEllipse(pen, 3, 3, 18, 18);
                    pic.Image = webBmp;
                }
            }
            catch (Exception) { }
            card.Controls.Add(pic);

            // The name and type labels start at x = 38 and are width - 92 wide, which leaves room
            // for the change button at width - 50. For width 300 the labels span 38..246 and the
            // button spans 250..292.
            var lblName = new System.Windows.Forms.Label { Text = item.DisplayName, Font = VelteRix.Prototype.Services.ZenithFontManager.Create(8.5f, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.White, AutoEllipsis = true, Location = new System.Drawing.Point(38, 26), Size = new System.Drawing.Size(width - 92, 18) };
            card.Controls.Add(lblName);

            // BrowserWebsite, Url, Folder and Command get their own labels, and every other target
            // type falls through to the local-app label.
            string typeStr = item.TargetType == VelteRix.Prototype.Services.QuickKeyTargetType.BrowserWebsite ? "网站直达" : (item.TargetType == VelteRix.Prototype.Services.QuickKeyTargetType.Url ? "网页链接" : (item.TargetType == VelteRix.Prototype.Services.QuickKeyTargetType.Folder ? "文件夹" : (item.TargetType == VelteRix.Prototype.Services.QuickKeyTargetType.Command ? "命令" : "本地应用")));
            var lblType = new System.Windows.Forms.Label { Text = typeStr, Font = VelteRix.Prototype.Services.ZenithFontManager.Create(7.5f, System.Drawing.FontStyle.Regular), ForeColor = ZenithUiPalette.TextMuted, Location = new System.Drawing.Point(38, 44), Size = new System.Drawing.Size(width - 92, 16) };
            card.Controls.Add(lblType);

            var btnChange = CreateStyledButton("更换", System.Drawing.Color.FromArgb(40, 52, 70), System.Drawing.Color.FromArgb(190, 215, 235), new System.Drawing.Point(width - 50, 30), 42, 26);
            btnChange.Font = VelteRix.Prototype.Services.ZenithFontManager.Create(7.5f, System.Drawing.FontStyle.Regular);
            btnChange.Click += (_, _) =>
            {
                // The change picker is prefilled with the current item; its callback saves through
                // SetQuickDirectTarget and then refreshes.
                using var picker = new QuickKeyPickerWindow(-100 - slotIndex, (target, name, type, args) => { VelteRix.Prototype.Services.PrireNorHotKeyManager.SetQuickDirectTarget(slotIndex, target, name, type, args); onRefresh(); }, item);
                picker.ShowDialog(GetQuickActionsDialogOwner());
            };
            card.Controls.Add(btnChange);
        }
        else
        {
            // In the empty layout a full-width button (width - 20) replaces the icon and labels.
            var btnConfig = CreateStyledButton("设置直达目标", System.Drawing.Color.FromArgb(46, 53, 70), System.Drawing.Color.FromArgb(150, 185, 210), new System.Drawing.Point(10, 26), width - 20, 32, "plus");
            btnConfig.Font = VelteRix.Prototype.Services.ZenithFontManager.Create(8f, System.Drawing.FontStyle.Regular);
            btnConfig.Click += (_, _) =>
            {
                // This picker gets no item, so it opens without prefilled values, but it saves
                // through the same SetQuickDirectTarget callback as the change button.
                using var picker = new QuickKeyPickerWindow(-100 - slotIndex, (target, name, type, args) => { VelteRix.Prototype.Services.PrireNorHotKeyManager.SetQuickDirectTarget(slotIndex, target, name, type, args); onRefresh(); });
                picker.ShowDialog(GetQuickActionsDialogOwner());
            };
            card.Controls.Add(btnConfig);
        }
        return card;
    }
}
