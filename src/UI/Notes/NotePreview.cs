/*
 * Opens a file in a reused preview window and keeps at most one open, closing the previous one
 * before creating the next. In dry-run mode it only logs. On failure it hands the path to the
 * shell instead.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using VelteRix.Prototype.UI.Files.Preview;

namespace VelteRix.Prototype.UI.Notes;

/// <summary>
/// 预览按钮：复用照片/视频预览窗。只开一个——点第二个先关旧的。
/// </summary>
internal static class NotePreview
{
    private static PreviewWindow? _current;

    public static void Show(Form owner, string path)
    {
        if (NoteDebug.PreviewDryRun) { NoteStore.Log("preview dry-run " + path); return; }
        try
        {
            var old = _current;
            // Cleared before Close, so the field does not point at a closed window if creating the
            // new one fails.
            _current = null;
            old?.Close();
            var win = new PreviewWindow(owner);
            win.Open(new[] { path });
            _current = win;
        }
        catch (Exception e)
        {
            NoteStore.Log("preview failed: " + e.Message);
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
        }
    }
}
