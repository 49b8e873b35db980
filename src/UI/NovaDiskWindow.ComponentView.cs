/*
 * Builds a custom drive picker and wires the window's action buttons. A self-painted glass button
 * stands in for _cboTargetDrive: clicking it opens a popup menu built from the combo box's items.
 * Choosing an entry sets the combo's SelectedIndex, whose change handler copies the text back to
 * the button and refreshes the preview and layout, so the combo box holds the selection and the
 * button only mirrors it. The remaining handlers run async actions, add the selected item to the
 * reclaim bucket, pick a folder, or open Explorer at a path. This must run after those controls
 * exist.
 */
#pragma warning disable MD057
#pragma warning disable MD004
#pragma warning disable MD019
#pragma warning disable MD014
#pragma warning disable MD029
#pragma warning disable MD034
#pragma warning disable MD032
#pragma warning disable MD036
#pragma warning disable MD023
#pragma warning disable MD010
#pragma warning disable MD058
#pragma warning disable MD012
#pragma warning disable MD007
#pragma warning disable MD026
#pragma warning disable MD009
#pragma warning disable MD030
#pragma warning disable MD001
#pragma warning disable MD032
namespace VelteRix.Prototype.UI;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

public partial class NovaDiskWindow : Form
{
    private void InitializeCustomComponentView()
    {
        // The picker starts with empty text and gets its label only when the combo box's selection
        // changes.
        var picker = new AppleGlassButton
        {
            IsInteractive = true,
            Surface = AppleGlassSurface.Button,
            Text = "",
            FontSize = 12f,
            Location = new Point(macLeftPad + 12, headerBtnY),
            Size = new Size(170, 26)
        };
        ThinScrollBar.Attach(picker);
        Controls.Add(picker);
        picker.BringToFront();
        picker.Paint += new System.Windows.Forms.PaintEventHandler((object sender, PaintEventArgs e) =>
        {
            var btn = (AppleGlassButton)sender;
            // A null or non-string Tag falls back to "▼".
            string arrow = btn.Tag as string ?? "▼";
            using (Brush bg = new SolidBrush(Color.White))
                e.Graphics.FillRectangle(bg, btn.ClientRectangle);
            using var btnPen = new Pen(Color.FromArgb(48, 198, 181), 1f);
            // Width-1 and Height-1 keep the 1 px border inside the control: for 170x26 it spans x
            // 0..169 and y 0..25.
            e.Graphics.DrawRectangle(btnPen, 0, 0, btn.Width - 1, btn.Height - 1);
            // The arrow is appended with no gap, so label "X" is drawn as "X▼".
            string combinedLabel = btn.Text + arrow;
            TextRenderer.DrawText(e.Graphics, combinedLabel, btn.Font ?? DefaultFont, btn.ClientRectangle, Color.FromArgb(28, 35, 40), Color.Transparent, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        });

        // 重绘目标磁盘下拉框（实色背景 / 深色主题）
        _cboTargetDrive.DrawMode = DrawMode.OwnerDrawFixed;
        _cboTargetDrive.DrawItem += new DrawItemEventHandler((object sender, DrawItemEventArgs e) =>
        {
            // Index is -1 when there is no item to draw.
            if (e.Index < 0) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (var bg = new SolidBrush(selected ? Color.FromArgb(36, 44, 58) : Color.FromArgb(24, 24, 28)))
                e.Graphics.FillRectangle(bg, e.Bounds);
            string text = _cboTargetDrive.Items[e.Index]?.ToString() ?? "";
            // A 10 px left inset and 34 px less width leave 24 px clear on the right. For a 200 px
            // wide item, text spans x+10 to x+176.
            Rectangle textRect = new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 34, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, text, e.Font ?? _cboTargetDrive.Font, textRect,
                selected ? Color.White : Color.FromArgb(230, 237, 247), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        });

        _cboTargetDrive.SelectedIndexChanged += new EventHandler((object? a, EventArgs b) =>
        {
            // A null selection gives the picker empty text. The label is updated before the
            // preview and layout recalculation.
            picker.Text = _cboTargetDrive.SelectedItem?.ToString() ?? "";
            picker.Invalidate();
            UpdateCustomTargetDirPreview();
            UpdateRightPanelLayout();
        });

        // 以自定义菜单弹窗接管磁盘选择
        picker.Click += new EventHandler((object? sender, EventArgs e) =>
        {
            var menuItems = new System.Collections.Generic.List<GeniusMenuItem>();
            // Each combo item becomes one menu entry, and the current SelectedIndex is shown
            // checked.
            for (int i = 0; i < _cboTargetDrive.Items.Count; i++)
            {
                // Copying i gives each OnClick closure its own index. Capturing i directly would
                // make every entry see the loop's final value.
                int idx = i;
                menuItems.Add(new GeniusMenuItem
                {
                    Text = _cboTargetDrive.Items[i]?.ToString() ?? "",
                    Icon = "drive",
                    Checked = i == _cboTargetDrive.SelectedIndex,
                    OnClick = () =>
                    {
                        // The menu callback can run after the window is closed, so a disposed
                        // window is left alone.
                        if (!IsDisposed)
                        {
                            _cboTargetDrive.SelectedIndex = idx;
                        }
                    }
                });
            }
            // With no drives listed, a disabled placeholder keeps the menu from opening empty.
            if (menuItems.Count == 0)
            {
                menuItems.Add(new GeniusMenuItem { Text = "没有其它可用的磁盘", Enabled = false });
            }

            // The menu is anchored 4 px below the picker's bottom-left corner, in screen
            // coordinates.
            Point screenPt = picker.PointToScreen(new Point(0, picker.Height + 4));
            GeniusMenuWindow.ShowAt(null, menuItems, screenPt.X, screenPt.Y, "other", -1d);
        });

        _btnBrowseTargetDir.Click += new EventHandler((object? a, EventArgs b) =>
        {
            using System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderDialog.Description = "选择无损软链搬迁目标目录";
            folderDialog.UseDescriptionForTitle = true;
            // Only OK writes the path. Cancel leaves the text box unchanged.
            if (folderDialog.ShowDialog(this) == DialogResult.OK)
            {
                _txtCustomTargetDir.Text = folderDialog.SelectedPath;
            }
        });

        _btnApply.Click += new EventHandler(async (object? a, EventArgs b) => await ExecutePrimaryActionAsync());

        _btnAddToBucket.Click += new EventHandler((object? a, EventArgs b) =>
        {
            // With nothing selected the click does nothing.
            if (_selectedItem != null)
            {
                _selectedItem.IsChecked = true;
                _reclaimBucket.Add(_selectedItem.Id);
                AppendLog($"[暂存箱] 已将【{_selectedItem.Name}】({_selectedItem.SizeGB:0.0} GB) 加入底部释放暂存箱");
                Invalidate();
            }
        });

        _btnPreflight.Click += new EventHandler(async (object? sender, EventArgs e) => await ExecutePreflightTestAsync());

        _btnDeleteUnused.Click += new EventHandler(async (object? sender, EventArgs e) => await ExecuteDeleteUnusedAsync());

        _btnInspect.Click += new EventHandler((object? sender, EventArgs e) =>
        {
            // The selected item takes precedence over the selected big file. With neither, the
            // path is empty and nothing opens.
            string targetPath = _selectedItem != null ? _selectedItem.Path : (_selectedBigFile != null ? _selectedBigFile.Path : "");
            if (_selectedItem?.IsRelocated == true)
            {
                // For a relocated item, Explorer opens at the physical target. If lookup returns
                // null, the original path is kept.
                targetPath = GetPhysicalTargetPath(targetPath) ?? targetPath;
            }
            if (!string.IsNullOrEmpty(targetPath))
            {
                try
                {
                    // A directory opens directly, and an existing file is highlighted in its
                    // folder via /select. Anything else falls back to the source drive's root.
                    if (System.IO.Directory.Exists(targetPath))
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + targetPath + "\"") { UseShellExecute = true });
                    }
                    else if (System.IO.File.Exists(targetPath))
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + targetPath + "\"") { UseShellExecute = true });
                    }
                    else
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", _currentSourceDrive + ":\\") { UseShellExecute = true });
                    }
                }
                catch { }
            }
        });
    }
}
