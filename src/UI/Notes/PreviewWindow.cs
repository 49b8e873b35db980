/*
 * Shows note images and videos in the file manager's PreviewOverlay, inside a sizable dark window
 * owned by the calling form and centred at 80% of that form's screen working area; Esc closes it.
 */
using VelteRix.Prototype.UI.Files.Preview;

namespace VelteRix.Prototype.UI.Notes;

/// <summary>笔记里的图片 / 视频预览：借用文件管理器的预览层（PreviewOverlay），深色底、占所在屏的八成，Esc 关闭。</summary>
internal sealed class PreviewWindow : Form
{
    private readonly PreviewOverlay _overlay;

    public PreviewWindow(Form owner)
    {
        Owner = owner;
        Text = "预览";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        KeyPreview = true;
        BackColor = Color.FromArgb(18, 18, 20);
        var wa = Screen.FromControl(owner).WorkingArea;
        var size = new Size((int)(wa.Width * 0.8), (int)(wa.Height * 0.8));
        // Centres the 80% box: on a 1920×1040 working area at 0,0 this is 1536×832 at 192,104.
        Bounds = new Rectangle(wa.X + (wa.Width - size.Width) / 2, wa.Y + (wa.Height - size.Height) / 2, size.Width, size.Height);
        _overlay = new PreviewOverlay { Dock = DockStyle.Fill };
        Controls.Add(_overlay);
    }

    /// <summary>打开这些文件，从第一个看起。</summary>
    public void Open(string[] paths)
    {
        Text = paths.Length > 0 ? Path.GetFileName(paths[0]) : "预览";
        Show();
        // The window is shown before the overlay loads, starting from index 0.
        _overlay.Load(paths.ToList(), 0);
        Activate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); }
    }
}
