/*
 * Shows a finished long screenshot in a resizable window. The header shows its pixel size, frame
 * count and a reason supplied by the caller, and lets the user copy the image or save it as PNG.
 * The form clones the bitmap it is given and owns that clone until the form is disposed. Two
 * resize handlers keep the layout current: the header pins its buttons to the right edge, and the
 * preview panel scales the image down to fit its width and scrolls vertically.
 */
using System.Drawing.Imaging;

namespace VelteRix.Prototype.Screenshot.UI;

internal sealed class LongScreenshotPreviewForm : Form
{
    private readonly Bitmap _image;
    private readonly Panel _previewPanel;
    private readonly PictureBox _pictureBox;
    private readonly Label _detailsLabel;
    private readonly Button _copyButton;
    private readonly Button _saveButton;
    private readonly Button _closeButton;

    public LongScreenshotPreviewForm(Bitmap image, int frameCount, string completionReason)
    {
        ArgumentNullException.ThrowIfNull(image);
        // The clone lets the caller dispose its own bitmap at once; the preview, copy and save all
        // use this copy.
        _image = (Bitmap)image.Clone();
        Text = "长截图预览";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(600, 460);
        Size = new Size(920, 760);
        BackColor = Color.FromArgb(239, 242, 246);
        Font = new Font("Microsoft YaHei UI", 9f);
        MinimizeBox = false;

        var header = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Color.FromArgb(27, 36, 49) };
        var title = new Label { Text = "长截图预览", AutoSize = true, Location = new Point(20, 13), ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold) };
        // Also acts as the status line, since copy and save overwrite it with their outcome.
        _detailsLabel = new Label { Text = $"{_image.Width:N0} × {_image.Height:N0} 像素  ·  {frameCount} 帧  ·  {completionReason}", AutoEllipsis = true, Location = new Point(21, 43), Size = new Size(500, 22), ForeColor = Color.FromArgb(190, 202, 217), Font = new Font("Microsoft YaHei UI", 8.5f) };
        _copyButton = CreateButton("复制", Color.FromArgb(51, 65, 83), Color.White);
        _copyButton.Click += (_, _) => CopyImage();
        _saveButton = CreateButton("保存 PNG", Color.FromArgb(37, 112, 214), Color.White);
        _saveButton.Click += (_, _) => SaveImage();
        _closeButton = CreateButton("关闭", Color.FromArgb(51, 65, 83), Color.White);
        _closeButton.Click += (_, _) => Close();
        header.Controls.AddRange([title, _detailsLabel, _copyButton, _saveButton, _closeButton]);
        header.Resize += (_, _) => LayoutHeaderButtons(header);

        _previewPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(229, 233, 239), Padding = new Padding(16) };
        _pictureBox = new PictureBox { Image = _image, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        _previewPanel.Controls.Add(_pictureBox);
        _previewPanel.Resize += (_, _) => LayoutImagePreview();
        Controls.Add(_previewPanel);
        // The Fill panel is added before the Top header so that docking places the header first
        // and the panel takes only the space left below it.
        Controls.Add(header);
        // Initial layout; after this the resize handlers repeat it.
        LayoutHeaderButtons(header);
        LayoutImagePreview();
    }

    /// <summary>
    /// Every header button shares this size, flat style and hover color; only its text and colors
    /// differ.
    /// </summary>
    private static Button CreateButton(string text, Color backColor, Color foreColor)
    {
        var button = new Button
        {
            Text = text, Size = new Size(84, 34), FlatStyle = FlatStyle.Flat, BackColor = backColor, ForeColor = foreColor,
            Font = new Font("Microsoft YaHei UI", 8.5f), Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(66, 83, 105);
        return button;
    }

    /// <summary>
    /// Buttons are 84 px wide and placed 92 px apart from the right. A 904 px header puts Close at
    /// 804, Save at 712 and Copy at 620, and gives the details label 584 px, never less than 180.
    /// </summary>
    private void LayoutHeaderButtons(Control header)
    {
        _closeButton.Location = new Point(header.ClientSize.Width - 100, 22);
        _saveButton.Location = new Point(header.ClientSize.Width - 192, 22);
        _copyButton.Location = new Point(header.ClientSize.Width - 284, 22);
        _detailsLabel.Width = Math.Max(180, header.ClientSize.Width - 320);
    }

    private void LayoutImagePreview()
    {
        // Does nothing while the panel has no width or the image is empty.
        if (_previewPanel.ClientSize.Width <= 0 || _image.Width <= 0) return;
        // The panel's 32 px of horizontal padding and 8 px of slack are removed, with a floor of
        // 160, so a 900 px panel leaves 860.
        int availableWidth = Math.Max(160, _previewPanel.ClientSize.Width - _previewPanel.Padding.Horizontal - 8);
        // Scale is capped at 1 so small images are never enlarged: with 860 px available, a
        // 1200×5000 image becomes about 860×3583, while a 600 px wide image stays at full size.
        float scale = Math.Min(1f, (float)availableWidth / _image.Width);
        int previewWidth = Math.Max(1, (int)Math.Round(_image.Width * scale));
        int previewHeight = Math.Max(1, (int)Math.Round(_image.Height * scale));
        _pictureBox.Size = new Size(previewWidth, previewHeight);
        // Centered horizontally; the fixed 12 px top plus the extra 24 px in AutoScrollMinSize
        // leave a 12 px margin above and below when scrolling.
        _pictureBox.Location = new Point(Math.Max(0, (_previewPanel.ClientSize.Width - previewWidth) / 2), 12);
        _previewPanel.AutoScrollMinSize = new Size(previewWidth, previewHeight + 24);
    }

    private void CopyImage()
    {
        try
        {
            // Failures, such as the clipboard being held elsewhere, are shown in the details label
            // instead of being thrown.
            Clipboard.SetImage(_image);
            _detailsLabel.Text = $"已复制到剪贴板  ·  {_image.Width:N0} × {_image.Height:N0} 像素";
        }
        catch (Exception ex) { _detailsLabel.Text = "复制失败：" + ex.Message; }
    }

    private void SaveImage()
    {
        // The default file name carries a timestamp down to the second.
        using var dialog = new SaveFileDialog { Filter = "PNG 图像 (*.png)|*.png", DefaultExt = "png", AddExtension = true, FileName = $"长截图_{DateTime.Now:yyyyMMdd_HHmmss}.png" };
        // Cancelling the dialog leaves the image and the label untouched.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _image.Save(dialog.FileName, ImageFormat.Png);
            _detailsLabel.Text = "已保存：" + dialog.FileName;
        }
        catch (Exception ex) { _detailsLabel.Text = "保存失败：" + ex.Message; }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The PictureBox is detached before the owned clone is disposed, so it no longer holds
            // a disposed bitmap.
            _pictureBox.Image = null;
            _image.Dispose();
        }
        base.Dispose(disposing);
    }
}
