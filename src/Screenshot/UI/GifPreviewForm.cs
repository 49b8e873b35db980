/*
 * Shows a finished GIF recording in a resizable window and lets the user copy or save it. The
 * constructor builds a dark header with a stats line and three buttons, plus a scrollable panel
 * holding a PictureBox loaded from the GIF path. Width, height, frame count, duration and scale
 * tag only feed the stats text. Two Resize handlers re-run the layout methods, which pin the
 * buttons to the header's right edge and scale the preview to fit. Copy and save read the file at
 * the path and report through the stats label, and Dispose releases the loaded image.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace VelteRix.Prototype.Screenshot.UI;

/// <summary>
/// GIF 动图录制完成后的预览与导出窗口：
/// 使用 WinForms 原生 Image 实时预览（几何居中适配）、支持一键复制 GIF FileDrop/GIF 格式到剪贴板、
/// 另存为 GIF。视觉上贴近天才猫高级钛金灰蓝配色系统。
/// </summary>
internal sealed class GifPreviewForm : Form
{
    private readonly string _gifPath;
    private readonly Panel _previewPanel;
    private readonly PictureBox _pictureBox;
    private readonly Label _detailsLabel;
    private readonly Button _copyButton;
    private readonly Button _saveButton;
    private readonly Button _closeButton;

    public GifPreviewForm(string gifPath, int width, int height, int frameCount, double durationSeconds, string scaleTag = "原画")
    {
        // A null path fails at once. A path that does not exist is still accepted and just yields
        // 0 KB and no preview.
        _gifPath = gifPath ?? throw new ArgumentNullException(nameof(gifPath));

        // 基础窗体样式参数
        Text = "GIF 动图预览与导出";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(620, 480);
        Size = new Size(840, 680);
        BackColor = Color.FromArgb(239, 242, 246); // 天才猫界面极简灰蓝浅调
        Font = new Font("Microsoft YaHei UI", 9f);
        MinimizeBox = false;

        long fileSizeKb = 0;
        if (File.Exists(gifPath))
        {
            // Integer division truncates: a 1,500-byte file shows as 1 KB, and anything under
            // 1,024 bytes shows as 0.
            fileSizeKb = new FileInfo(gifPath).Length / 1024;
        }

        // ── 顶部信息面板 ──
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 78,
            BackColor = Color.FromArgb(27, 36, 49)
        };

        var titleLabel = new Label
        {
            Text = "GIF 动图录制预览",
            AutoSize = true,
            Location = new Point(20, 13),
            ForeColor = Color.White,
            Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold)
        };

        _detailsLabel = new Label
        {
            Text = $"{width:N0} × {height:N0} 像素 ({scaleTag})  ·  {frameCount} 帧 ({durationSeconds:F1}s)  ·  {fileSizeKb} KB",
            AutoEllipsis = true,
            Location = new Point(21, 43),
            Size = new Size(480, 22),
            ForeColor = Color.FromArgb(190, 202, 217),
            Font = new Font("Microsoft YaHei UI", 8.5f)
        };

        _copyButton = CreateButton("复制动图", Color.FromArgb(51, 65, 83), Color.White);
        _copyButton.Click += (_, _) => CopyGif();

        _saveButton = CreateButton("保存 GIF", Color.FromArgb(37, 112, 214), Color.White);
        _saveButton.Click += (_, _) => SaveGif();

        _closeButton = CreateButton("关闭", Color.FromArgb(51, 65, 83), Color.White);
        _closeButton.Click += (_, _) => Close();

        header.Controls.AddRange(new Control[] { titleLabel, _detailsLabel, _copyButton, _saveButton, _closeButton });
        
        // 在 Resize 事件中动态修正右侧对齐按钮的坐标
        header.Resize += (_, _) => LayoutHeaderButtons(header);

        // ── 居中容器与画布 ──
        _previewPanel = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Color.FromArgb(224, 228, 235),
            Padding = new Padding(16)
        };

        _pictureBox = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.FromArgb(30, 36, 48)
        };

        if (File.Exists(_gifPath))
        {
            try
            {
                // 直接映射 GIF（.NET 原生支持多帧播放引擎）
                _pictureBox.Image = Image.FromFile(_gifPath);
            }
            catch
            {
                // 无法加载时不显示预览图
            }
        }

        _previewPanel.Controls.Add(_pictureBox);
        _previewPanel.Resize += (_, _) => LayoutImagePreview();
        
        // The fill panel is added before the top header, so docking gives the header its 78 px
        // strip and the panel the remaining area.
        Controls.Add(_previewPanel);
        Controls.Add(header);

        LayoutHeaderButtons(header);
        LayoutImagePreview();
    }

    private static Button CreateButton(string text, Color backColor, Color foreColor)
    {
        return new Button
        {
            Text = text,
            Size = new Size(88, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = backColor,
            ForeColor = foreColor,
            Font = new Font("Microsoft YaHei UI", 8.5f),
            Cursor = Cursors.Hand,
            FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(66, 83, 105) }
        };
    }

    private void LayoutHeaderButtons(Control header)
    {
        // Each button is 88 px wide, with 8 px between buttons and a 12 px right margin. In an 800
        // px header, Close, Save and Copy therefore start at 700, 604 and 508.
        _closeButton.Location = new Point(header.ClientSize.Width - 100, 22);
        _saveButton.Location = new Point(header.ClientSize.Width - 196, 22);
        _copyButton.Location = new Point(header.ClientSize.Width - 292, 22);
        
        // 动态压缩详细文字区域宽度以集体右让
        _detailsLabel.Width = Math.Max(180, header.ClientSize.Width - 310);
    }

    private void LayoutImagePreview()
    {
        // Skipped before the panel has a width or when the GIF failed to load; the box then keeps
        // its default size.
        if (_previewPanel.ClientSize.Width <= 0 || _pictureBox.Image == null) return;

        int rawW = _pictureBox.Image.Width;
        int rawH = _pictureBox.Image.Height;

        // 预留上下左右 32px 的沉浸式留白
        int maxW = Math.Max(160, _previewPanel.ClientSize.Width - 32);
        // Both limits stay at least 160 px, so in a very small panel the image can exceed the view
        // and AutoScroll adds scrollbars.
        int maxH = Math.Max(160, _previewPanel.ClientSize.Height - 32);

        // 等比保持限制缩放（大于区域则衰减，小于区域则 100% 绘制）
        float ratio = Math.Min(1f, Math.Min((float)maxW / rawW, (float)maxH / rawH));

        // Example: an 800x600 panel and a 1000x500 GIF give limits 768x568 and ratio min(1, 0.768,
        // 1.136) = 0.768, so the box is 768x384. A 300x200 GIF keeps ratio 1 and its natural size.
        int targetW = Math.Max(1, (int)(rawW * ratio));
        int targetH = Math.Max(1, (int)(rawH * ratio));

        // The centre offsets are clamped at 0, so an image larger than the panel starts at the
        // top-left. In the 768x384 example the box lands at (16,108).
        _pictureBox.Size = new Size(targetW, targetH);
        
        // 数学中心定位
        _pictureBox.Location = new Point(
            Math.Max(0, (_previewPanel.ClientSize.Width - targetW) / 2),
            Math.Max(0, (_previewPanel.ClientSize.Height - targetH) / 2));
    }

    private void CopyGif()
    {
        try
        {
            if (!File.Exists(_gifPath)) return;

            var data = new DataObject();
            
            // 方法1：原生 FileDrop 文件列表，满足所有目标程序粘贴闭环
            var files = new StringCollection { _gifPath };
            data.SetFileDropList(files);

            // 方法2：以 GIF 专属剪贴板格式直接写入二进制流，确保在某些接收端沙盒应用中保真
            byte[] bytes = File.ReadAllBytes(_gifPath);
            // The whole file is read into memory and offered a second time under the custom "GIF"
            // format name.
            data.SetData("GIF", new MemoryStream(bytes));

            // Passing true keeps the data on the clipboard after this process exits.
            Clipboard.SetDataObject(data, true);
            _detailsLabel.Text = "✅ 已复制动图到剪贴板！可直接在微信/QQ聊天窗口粘贴发送。";
            _detailsLabel.ForeColor = Color.FromArgb(74, 222, 128); // 荧光翠绿反馈
        }
        catch (Exception ex)
        {
            _detailsLabel.Text = "复制失败：" + ex.Message;
        }
    }

    private void SaveGif()
    {
        using var dlg = new SaveFileDialog
        {
            Filter = "GIF 动图 (*.gif)|*.gif",
            DefaultExt = "gif",
            AddExtension = true,
            FileName = $"天才猫动图_{DateTime.Now:yyyyMMdd_HHmmss}.gif"
        };

        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // Copies the existing file byte for byte rather than re-encoding it, and replaces any
            // file already at the chosen path.
            File.Copy(_gifPath, dlg.FileName, overwrite: true);
            _detailsLabel.Text = "✅ 已保存至：" + Path.GetFileName(dlg.FileName);
            _detailsLabel.ForeColor = Color.FromArgb(74, 222, 128);
        }
        catch (Exception ex)
        {
            _detailsLabel.Text = "保存失败：" + ex.Message;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The image came from Image.FromFile, which keeps the GIF file open until the image is
            // disposed.
            _pictureBox.Image?.Dispose();
        }
        base.Dispose(disposing);
    }
}
