/*
 * Builds the two kinds of 126×120 tiles in the quick-key grid: an "add" tile for a slot position
 * with no item, and a tile for a bound QuickKeyItem. Each factory returns a double-buffered panel
 * whose painting, hover, click and drag-and-drop behaviour live in closures over local flags such
 * as isHovered and isDragTarget, so each tile keeps its own state without any fields. Both tiles
 * paint the shared background through PaintQuickTileBase and then a 20px capsule at y=85. Every
 * change goes through PrireNorHotKeyManager (set, swap or clear a slot), followed by the caller's
 * onRefresh callback. Bound tiles can be dragged onto each other to swap slots, using a string
 * payload that carries the source position.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using PromoText = VelteRix.Prototype.Services.Promo.PromoText;

namespace VelteRix.Prototype.UI
{
    public partial class SettingsCenterWindow : Form
    {
        /// <summary>
        /// Creates the tile for an empty slot at position; left click, right press and file drops
        /// all target that position, and any change ends by calling onRefresh.
        /// </summary>
        private Panel CreateQuickKeyAddCard(int position, Action onRefresh)
        {
            // These sizes are also used inside the Paint closure for the outline, dashed box and
            // capsule, so changing them here moves all drawn parts together.
            int cardW = 126, cardH = 120;
            // AllowDrop must be true or the DragEnter and DragDrop handlers below are never
            // raised.
            var card = new DoubleBufferedPanel
            {
                Size = new Size(cardW, cardH),
                BackColor = Color.Transparent,
                Margin = new Padding(16, 12, 16, 12),
                Cursor = Cursors.Hand,
                Tag = position,
                AllowDrop = true
            };

            // These locals are captured by the Paint closure and the event handlers, so each tile
            // has its own hover and drop-highlight state for as long as the panel lives.
            bool isHovered = false;
            bool isDragTarget = false;

            // Paint is stateless apart from the two captured flags, so each handler that changes a
            // flag calls Invalidate to get a repaint.
            card.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The rectangle is one pixel smaller than the panel so the right and bottom edges
                // of the rounded outline stay inside the client area.
                using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, cardW - 1, cardH - 1), 12);

                // The background is painted first, so the dashed box, icon and capsule drawn next
                // sit on top of it.
                PaintQuickTileBase(g, path, isHovered, isDragTarget);

                // The dashed border switches to the accent colour only while hovered, which is the
                // tile's only hover cue apart from the brighter icon and capsule border.
                using var pen = new Pen(isHovered ? Color.FromArgb(210, GeniusSkins.AccentColor) : Color.FromArgb(70, 255, 255, 255), 1.25f)
                {
                    DashStyle = DashStyle.Dash
                };
                // The dashed box spans x=6..119 and y=6..74, leaving room under it for the capsule
                // at y=85.
                using var pathDash = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(6, 6, cardW - 13, 68), 6);
                g.DrawPath(pen, pathDash);

                // "+" 图标 - 位于虚线框的垂直中心（y=31 到 y=49 居中）
                var centerRectIcon = new RectangleF(cardW / 2f - 9f, 31f, 18f, 18f);
                GeniusIcons.Draw(g, "plus", centerRectIcon, isHovered ? Color.White : Color.FromArgb(170, 255, 255, 255), 2f);

                // 显示"添加"文字 - 放在玻璃胶囊内部
                string textAdd = "+ 添加";
                using var addFont = ZenithFontManager.Create(7.5f, FontStyle.Bold);
                // Capsule width is the measured text width plus 16px of padding, clamped to
                // 52..122; for example a measured width of 40 gives 56, and labelAddX = (126-56)/2
                // = 35 centres it.
                int tagAddW = Math.Clamp(PromoText.MeasureText(textAdd, addFont).Width + 16, 52, cardW - 4);
                int labelAddX = (cardW - tagAddW) / 2;
                // The capsule sits at the same y=85, height 20 as the key capsule on bound tiles,
                // so both kinds of tile line up in the grid.
                var rectAdd = new Rectangle(labelAddX, 85, tagAddW, 20);
                using var pillPathAdd = ZenithGlassRenderer.CreateCapsulePath(rectAdd);

                using var b = new SolidBrush(Color.FromArgb(28, 255, 255, 255));
                using var p = new Pen(Color.FromArgb(isHovered ? 200 : 60, 255, 255, 255), 1f);
                g.FillPath(b, pillPathAdd);
                g.DrawPath(p, pillPathAdd);
                PromoText.DrawText(g, textAdd, addFont, rectAdd, Color.FromArgb(225, 255, 255, 255), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoClipping);
            };

            // Local helper so the left-click path and the right-press path open the same slot menu
            // at the pointer location.
            void card_Click(Point pt)
            {
                ShowAddSlotMenu(card, pt, position, onRefresh);
            }

            // The cast to MouseEventArgs gives the click location and button; only the left button
            // is handled here because the right button is handled on MouseDown.
            card.Click += (s, e) =>
            {
                var me = (MouseEventArgs)e;
                if (me.Button == MouseButtons.Left)
                    card_Click(me.Location);
            };
            // The right button opens the menu on press rather than on click, using the press
            // location as the menu anchor.
            card.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    ShowAddSlotMenu(card, e.Location, position, onRefresh);
                }
            };

            // Invalidates only when the value actually changes, so repeated enter or leave events
            // do not cause extra repaints.
            void SetHovered(bool hovered)
            {
                if (isHovered != hovered)
                {
                    isHovered = hovered;
                    card.Invalidate();
                }
            }

            card.MouseEnter += (s, e) => SetHovered(true);
            card.MouseLeave += (s, e) => SetHovered(false);

            // Both file drops and string payloads are accepted for the highlight, but DragDrop
            // below acts only on files, so a dragged slot string dropped here changes nothing.
            card.DragEnter += (s, e) =>
            {
                if (e.Data != null && (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(typeof(string))))
                {
                    e.Effect = DragDropEffects.Copy;
                    isDragTarget = true;
                    card.Invalidate();
                }
            };
            // Clearing the flag on leave removes the drop highlight when the drag moves off
            // without dropping.
            card.DragLeave += (s, e) => { isDragTarget = false; card.Invalidate(); };
            // The highlight is cleared before the payload is checked, so it is removed even when
            // the drop carries nothing usable.
            card.DragDrop += (s, e) =>
            {
                isDragTarget = false;
                card.Invalidate();
                if (e.Data == null) return;

                // Only the first dropped file is used; any further files in the same drop are
                // ignored.
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    string[]? files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
                    if (files != null && files.Length > 0)
                    {
                        string file = files[0];
                        string path = file;
                        // A .lnk file is replaced by its resolved target, while the display name
                        // below still comes from the shortcut's own file name.
                        if (file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                        {
                            path = PrireNorHotKeyManager.ResolveShortcutTarget(file);
                        }

                        // Example: dropping "Editor.lnk" uses "Editor" as the raw name and passes
                        // the resolved path so CleanAppDisplayName can adjust it.
                        string name = QuickKeyPickerWindow.CleanAppDisplayName(Path.GetFileNameWithoutExtension(file), path);
                        // A path that exists as a directory is bound as a Folder; anything else,
                        // including a path that no longer exists, is bound as an Application.
                        var targetType = Directory.Exists(path) ? QuickKeyTargetType.Folder : QuickKeyTargetType.Application;
                        // The slot is written first and onRefresh is called afterwards, so the
                        // caller refreshes from the updated state.
                        PrireNorHotKeyManager.SetSlotTarget(position, path, name, targetType);
                        onRefresh.Invoke();
                    }
                }
            };

            return card;
        }

        /// <summary>
        /// Creates the tile for a bound item: clicking the upper area runs the item, clicking the
        /// capsule area (y ≥ 80) opens the key capture dialog, dragging more than 6px starts a
        /// slot-swap drag, and the context menu rebinds or clears the slot.
        /// </summary>
        private Panel CreateQuickKeyCard(QuickKeyItem item, Action onRefresh)
        {
            int cardW = 126, cardH = 120;
            var card = new DoubleBufferedPanel
            {
                Size = new Size(cardW, cardH),
                BackColor = Color.Transparent,
                Margin = new Padding(16, 12, 16, 12),
                Cursor = Cursors.Hand,
                Tag = item.Position,
                AllowDrop = true
            };

            // Shared by the Paint closure and the mouse handlers of the card and its two child
            // controls; hoverEdit is true while the pointer is over the capsule band.
            bool isHovered = false;
            bool isDragTarget = false;
            bool hoverEdit = false;
            // Point.Empty means that no left press is pending; a press stores its location, and a
            // drag start or a mouse-up resets it.
            Point mouseDownPt = Point.Empty;

            // The icon key is chosen from TargetType: Folder, BrowserWebsite, or any other type,
            // which includes Application and Empty.
            var pic = new PictureBox
            {
                Image = GeniusShell.GetSettingsTabIcon(
                    item.TargetType == QuickKeyTargetType.Folder ? "folderLocal"
                    : item.TargetType == QuickKeyTargetType.BrowserWebsite ? "onlineDoc"
                    : "batchRun"),
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point((cardW - 36) / 2, 14),
                Size = new Size(36, 36),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            // The label covers y=56..78, above the 80px line used to separate launch clicks from
            // capsule clicks.
            var lblName = new Label
            {
                Text = item.DisplayName,
                Font = ZenithFontManager.Create(8.5F, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(6, 56),
                Size = new Size(cardW - 12, 22),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            card.Controls.Add(pic);
            card.Controls.Add(lblName);

            // Paints the background, then an optional status dot in the top-right corner, then a
            // capsule whose style follows the problem, has-key and no-key cases in that order of
            // priority.
            card.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, cardW - 1, cardH - 1), 12);

                PaintQuickTileBase(g, path, isHovered, isDragTarget);

                // 右上角状态指示点（红=按键或目标异常 / 青绿=CDP 启用）
                bool hasKey = !string.IsNullOrWhiteSpace(item.KeyLabel);
                // TargetMissing counts as a problem even without a key, but Conflicted and
                // RegisterFailed count only when a key label is set.
                bool isProblem = (hasKey && (item.Status == QuickKeyStatus.Conflicted || item.Status == QuickKeyStatus.RegisterFailed)) || item.Status == QuickKeyStatus.TargetMissing;
                // A problem tile gets a red outline over the whole tile plus a red dot; the CDP
                // dot is drawn only when there is no problem.
                if (isProblem)
                {
                    // 问题态：红色预警圆点（内外双环增强视觉）
                    using var warningPen = new Pen(Color.FromArgb(160, 235, 55, 65), 1.2f);
                    g.DrawPath(warningPen, path);
                    using var redHaloBrush = new SolidBrush(Color.FromArgb(90, 235, 55, 65));
                    g.FillEllipse(redHaloBrush, cardW - 16, 5, 10, 10);
                    using var redDotBrush = new SolidBrush(Color.FromArgb(235, 55, 65));
                    g.FillEllipse(redDotBrush, cardW - 14, 7, 6, 6);
                }
                else if (item.EnableCdp)
                {
                    // 正常态：6px 青绿圆点（淡青绿，不刺眼）
                    using var cdpHaloBrush = new SolidBrush(Color.FromArgb(60, 0, 220, 160));
                    // The 10px halo at (cardW-16, 5) and the 6px dot at (cardW-14, 7) share a
                    // centre, since each is offset by half its size difference.
                    g.FillEllipse(cdpHaloBrush, cardW - 16, 5, 10, 10);
                    using var cdpDotBrush = new SolidBrush(Color.FromArgb(0, 220, 160));
                    g.FillEllipse(cdpDotBrush, cardW - 14, 7, 6, 6);
                }

                // Text drawn at fixed y=85..105, positioned inside image area
                string baseText = string.IsNullOrWhiteSpace(item.KeyLabel) ? "未设键" : item.KeyLabel;
                // The warning sign is appended only in the problem case, and the hover-edit text
                // below replaces the whole label, including the sign.
                string text = isProblem ? baseText + " ⚠" : baseText;
                // While the pointer is over the capsule band, the label shows the set-key or
                // change-key prompt, which matches the dialog opened by clicking there.
                if (hoverEdit)
                {
                    text = hasKey ? "修改按键" : "设置按键";
                }

                // A set key uses a smaller bold font and the placeholder uses a regular font, and
                // the capsule width below is measured with whichever font was chosen.
                using var capsuleFont = hasKey
                    ? ZenithFontManager.Create(7.5f, FontStyle.Bold)
                    : ZenithFontManager.Create(8f, FontStyle.Regular);
                // The width is the measured text plus 16, clamped to 54..122; a 30px text gives
                // 46, which is clamped up to 54, and tagX = (126-54)/2 = 36.
                int tagW = Math.Clamp(PromoText.MeasureText(text, capsuleFont).Width + 16, 54, cardW - 4);
                int tagX = (cardW - tagW) / 2;
                var rect = new Rectangle(tagX, 85, tagW, 20);
                using var pillPath = ZenithGlassRenderer.CreateCapsulePath(rect);

                // The three branches differ only in fill, border and text colour; the rectangle,
                // font and text flags are the same in each.
                if (isProblem)
                {
                    using var b = new LinearGradientBrush(rect, Color.FromArgb(235, 55, 65), Color.FromArgb(195, 30, 40), 90f);
                    g.FillPath(b, pillPath);
                    using var p = new Pen(Color.FromArgb(255, 120, 120), 1f);
                    g.DrawPath(p, pillPath);
                    PromoText.DrawText(g, text, capsuleFont, rect, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoClipping);
                }
                else if (hasKey)
                {
                    // The accent gradient runs from the accent colour mixed 12% toward white at
                    // the top to 15% toward black at the bottom.
                    using var b = new LinearGradientBrush(rect, GeniusDraw.Mix(GeniusSkins.AccentColor, Color.White, .12f), GeniusDraw.Mix(GeniusSkins.AccentColor, Color.Black, .15f), 90f);
                    g.FillPath(b, pillPath);
                    using var p = new Pen(Color.FromArgb(isHovered ? 230 : 90, 255, 255, 255), isHovered ? 1.4f : 1f);
                    g.DrawPath(p, pillPath);
                    PromoText.DrawText(g, text, capsuleFont, rect, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoClipping);
                }
                else
                {
                    // With no key, the capsule is the same faint glass pill as on the add tile.
                    using var b = new SolidBrush(Color.FromArgb(28, 255, 255, 255));
                    using var p = new Pen(Color.FromArgb(isHovered ? 200 : 60, 255, 255, 255), 1f);
                    g.FillPath(b, pillPath);
                    g.DrawPath(p, pillPath);
                    PromoText.DrawText(g, text, capsuleFont, rect, Color.FromArgb(225, 255, 255, 255), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoClipping);
                }
            };

            // Every launch path on this tile (mouse-up above the capsule, icon and label clicks,
            // and the open menu item) goes through this helper.
            void SnapOpenCdpWebsite()
            {
                PrireNorHotKeyManager.ExecuteQuickKey(item);
            }

            // 左键：拖拽（移动卡片）或单击（启动）
            card.MouseDown += (s, e) =>
            {
                // Only the left button records a press point, so right-clicks that open the
                // context menu never start a drag or a launch.
                if (e.Button == MouseButtons.Left)
                {
                    mouseDownPt = e.Location;
                }
            };
            // The child controls report their own coordinates, so the cursor is converted into
            // each control's client space to match the moves that control will report.
            pic.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    mouseDownPt = pic.PointToClient(Cursor.Position);
                }
            };
            lblName.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    mouseDownPt = lblName.PointToClient(Cursor.Position);
                }
            };

            // Starts the drag once the pointer has moved more than 6px on either axis from the
            // press point, compared in the same control's coordinates.
            void HandleMouseMove(Point curPt)
            {
                if (mouseDownPt != Point.Empty)
                {
                    if (Math.Abs(curPt.X - mouseDownPt.X) > 6 || Math.Abs(curPt.Y - mouseDownPt.Y) > 6)
                    {
                        mouseDownPt = Point.Empty; // 消耗掉
                        // Clearing mouseDownPt before DoDragDrop makes the following mouse-up do
                        // nothing, so a drag never also launches the item or opens the dialog.
                        card.DoDragDrop($"ZENITH_HOTKEY_SLOT:{item.Position}", DragDropEffects.Move);
                    }
                }
            }

            // Moves are handled only while the left button is held, so hovering without a press
            // never starts a drag.
            card.MouseMove += (s, e) => { if (e.Button == MouseButtons.Left) HandleMouseMove(e.Location); };
            pic.MouseMove += (s, e) => { if (e.Button == MouseButtons.Left) HandleMouseMove(pic.PointToClient(Cursor.Position)); };
            lblName.MouseMove += (s, e) => { if (e.Button == MouseButtons.Left) HandleMouseMove(lblName.PointToClient(Cursor.Position)); };

            // A mouse-up on the card acts only when a press is still pending, which means no drag
            // has started since the press.
            card.MouseUp += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && mouseDownPt != Point.Empty)
                {
                    mouseDownPt = Point.Empty;
                    // A release at y ≥ 80 lands in the capsule band and opens key capture; a
                    // release higher up runs the item.
                    if (e.Y >= 80)
                    {
                        // The dialog is given the current key state of the item so it can start
                        // from the existing binding.
                        using var dialog = new QuickKeyCaptureDialog(
                            item.Position,
                            item.DisplayName,
                            item.KeyLabel,
                            item.Modifiers,
                            item.VirtualKey);

                        // onRefresh runs only when the dialog returns OK; a cancel leaves the grid
                        // unchanged.
                        if (dialog.ShowDialog(GetQuickActionsDialogOwner()) == DialogResult.OK)
                            onRefresh.Invoke();
                    }
                    else
                    {
                        SnapOpenCdpWebsite();
                    }
                }
            };

            // Clicks on the icon and label run the item directly, because those controls receive
            // the events instead of the card's mouse-up.
            pic.Click += (s, e) =>
            {
                if (((MouseEventArgs)e).Button == MouseButtons.Left) SnapOpenCdpWebsite();
            };
            lblName.Click += (s, e) =>
            {
                if (((MouseEventArgs)e).Button == MouseButtons.Left) SnapOpenCdpWebsite();
            };

            // Leaving clears hoverEdit even when isHovered itself does not change, so the capsule
            // never keeps the edit prompt after the pointer leaves.
            void SetHovered(bool hovered)
            {
                if (!hovered)
                    hoverEdit = false;
                if (isHovered != hovered)
                {
                    isHovered = hovered;
                    card.Invalidate();
                }
            }

            card.MouseMove += (s, e) =>
            {
                // The same 80px boundary as the mouse-up test, so the edit prompt shows exactly
                // where a click opens the dialog.
                bool nowHoverEdit = e.Y >= 80;
                if (nowHoverEdit != hoverEdit)
                {
                    hoverEdit = nowHoverEdit;
                    card.Invalidate();
                }
            };
            // The card and both children forward enter and leave, so hover state holds while the
            // pointer moves across the icon and label.
            card.MouseEnter += (s, e) => SetHovered(true);
            card.MouseLeave += (s, e) => SetHovered(false);
            lblName.MouseEnter += (s, e) => SetHovered(true);
            lblName.MouseLeave += (s, e) => SetHovered(false);
            pic.MouseEnter += (s, e) => SetHovered(true);
            pic.MouseLeave += (s, e) => SetHovered(false);

            // Each tile builds its own context menu, and the menu handlers capture this item and
            // its position.
            var cms = new ContextMenuStrip
            {
                ShowImageMargin = false,
                Padding = new Padding(4, 6, 4, 6),
                AllowItemReorder = false
            };
            cms.ForeColor = ZenithTextPalette.TextPrimary;
            cms.BackColor = GeniusAppearance.CardSurface;
            cms.Renderer = new ToolStripProfessionalRenderer(new DarkMenuColorTable())
            {
                RoundedEdges = false
            };
            // Uses the window's font so the menu text matches the rest of the settings window.
            cms.Font = Font;

            // Same dialog flow as clicking the capsule, with onRefresh called only on OK.
            var set = new ToolStripMenuItem("⚙️  设置快捷", GeniusShell.GetSettingsTabIcon("settings"));
            set.Click += (_, _) => { using var dialog = new QuickKeyCaptureDialog(item.Position, item.DisplayName, item.KeyLabel, item.Modifiers, item.VirtualKey); if (dialog.ShowDialog(GetQuickActionsDialogOwner()) == DialogResult.OK) onRefresh.Invoke(); };
            var open = new ToolStripMenuItem("🔗  查看网站", GeniusShell.GetSettingsTabIcon("openSite"));
            open.Click += (_, _) => SnapOpenCdpWebsite();
            var reselect = new ToolStripMenuItem("📂  选择其他应用...", GeniusShell.GetSettingsTabIcon("batchRun"));
            reselect.Click += (_, _) =>
            {
                // The picker's callback writes the chosen path, name, type and arguments to this
                // slot and then refreshes; the current item is passed in as well.
                using var pickerHost = new QuickKeyPickerWindow(item.Position, (path, name, type, args) => { PrireNorHotKeyManager.SetSlotTarget(item.Position, path, name, type, args); onRefresh.Invoke(); }, item);
                pickerHost.ShowDialog(GetQuickActionsDialogOwner());
            };
            var bindFolder = new ToolStripMenuItem("📁  本地文件夹...", GeniusShell.GetSettingsTabIcon("folderLocal"));
            // The folder is bound only when the dialog returns OK and the selected path still
            // exists as a directory.
            bindFolder.Click += (_, _) =>
            {
                using var browseDialog = new FolderBrowserDialog { Description = "选择要通过快捷键快速打开的文件夹" };
                if (browseDialog.ShowDialog(GetQuickActionsDialogOwner()) == DialogResult.OK && Directory.Exists(browseDialog.SelectedPath))
                {
                    // Trailing separators are trimmed so "C:\Work\" yields "Work"; a drive root
                    // such as "C:\" trims to "C:", which has no file name, so the next line falls
                    // back to the full path.
                    string fname = Path.GetFileName(browseDialog.SelectedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    if (string.IsNullOrWhiteSpace(fname)) fname = browseDialog.SelectedPath;
                    PrireNorHotKeyManager.SetSlotTarget(item.Position, browseDialog.SelectedPath, fname, QuickKeyTargetType.Folder);
                    onRefresh.Invoke();
                }
            };

            // The caption and the item passed to the editor depend on whether the slot is already
            // a website: a website slot is edited, any other target type starts a new binding with
            // null.
            var bindWebsite = new ToolStripMenuItem(item.TargetType == QuickKeyTargetType.BrowserWebsite ? "🌐  编辑网站..." : "🌐  绑定网站...", GeniusShell.GetSettingsTabIcon("onlineDoc"));
            bindWebsite.Click += (_, _) => OpenWebsiteLaunchEditor(
                item.TargetType == QuickKeyTargetType.BrowserWebsite ? item : null,
                item.Position);
            cms.Items.Add(set); cms.Items.Add(open); cms.Items.Add(reselect); cms.Items.Add(bindFolder); cms.Items.Add(bindWebsite);
            // The separator and the clear item are added only when the slot has a target; clearing
            // calls ClearSlot on this position and then refreshes.
            if (item.TargetType != QuickKeyTargetType.Empty) { cms.Items.Add(new ToolStripSeparator()); var remove = new ToolStripMenuItem("清理", GeniusShell.GetSettingsTabIcon("remove")); remove.Click += (_, _) => { PrireNorHotKeyManager.ClearSlot(item.Position); onRefresh.Invoke(); }; cms.Items.Add(remove); }
            card.ContextMenuStrip = cms;

            // Accepts the same two payload kinds as the add tile, but here the string kind can be
            // a slot-swap drag from another tile.
            card.DragEnter += (s, e) =>
            {
                if (e.Data != null && (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(typeof(string))))
                {
                    // Copy is chosen when the source allows it, otherwise Move; a tile drag offers
                    // only Move, so dragging between tiles shows Move.
                    e.Effect = (e.AllowedEffect & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy : DragDropEffects.Move;
                    isDragTarget = true;
                    card.Invalidate();
                }
            };
            card.DragLeave += (s, e) => { isDragTarget = false; card.Invalidate(); };
            // A slot payload is checked before files, and a successful swap returns early so the
            // file branch is not reached.
            card.DragDrop += (s, e) =>
            {
                isDragTarget = false;
                card.Invalidate();
                if (e.Data == null) return;

                if (e.Data.GetDataPresent(typeof(string)))
                {
                    string? data = (string?)e.Data.GetData(typeof(string));
                    // Example: the payload "ZENITH_HOTKEY_SLOT:3" dropped on the tile at position
                    // 5 parses oldSlot = 3 and swaps slots 3 and 5; dropping a tile on itself, or
                    // a string without a number after the prefix, falls through to the file check.
                    if (data != null &&
                        data.StartsWith("ZENITH_HOTKEY_SLOT:", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(data.Substring("ZENITH_HOTKEY_SLOT:".Length), out int oldSlot) &&
                        oldSlot != item.Position)
                    {
                        PrireNorHotKeyManager.SwapSlots(oldSlot, item.Position);
                        onRefresh.Invoke();
                        return;
                    }
                }

                // File drops replace this slot's target in the same way as on the add tile: first
                // file only, a .lnk is resolved, and the type depends on whether the path is a
                // directory.
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    string[]? files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
                    if (files != null && files.Length > 0)
                    {
                        string file = files[0];
                        string path = file;
                        if (file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                        {
                            path = PrireNorHotKeyManager.ResolveShortcutTarget(file);
                        }

                        string name = QuickKeyPickerWindow.CleanAppDisplayName(Path.GetFileNameWithoutExtension(file), path);
                        // An existing binding is overwritten through SetSlotTarget without asking
                        // for confirmation, then the caller refreshes.
                        var targetType = Directory.Exists(path) ? QuickKeyTargetType.Folder : QuickKeyTargetType.Application;
                        PrireNorHotKeyManager.SetSlotTarget(item.Position, path, name, targetType);
                        onRefresh.Invoke();
                    }
                }
            };

            return card;
        }
    }
}
