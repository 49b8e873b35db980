/*
 * Keeps at most one screenshot overlay alive at a time and routes every capture request to it. The
 * public starters only pick a CaptureMode and an optional bitmap sink, then call Start. Start
 * holds the lock while it either brings the existing overlay forward or creates, registers and
 * shows a new one. The overlay's FormClosed handler frees the slot, and IsCapturing reads that
 * slot under the same lock.
 */
using System;
using System.Windows.Forms;

namespace VelteRix.Prototype.Screenshot;

public static class ScreenshotManager
{
    private static Screenshot.UI.ScreenshotOverlayForm? _activeOverlay = null;
    private static readonly object _lock = new object();

    public static string HotKeyLabel { get; private set; } = "Ctrl+Alt+A";
    public static string TranslateHotKeyLabel { get; private set; } = "Alt+CapsLock";

    public static void SetHotKeyLabel(string label)
    {
        // Blank or whitespace labels are ignored, so the previous label stays.
        if (!string.IsNullOrWhiteSpace(label)) HotKeyLabel = label;
    }

    public static void SetTranslateHotKeyLabel(string label)
    {
        // Unlike SetHotKeyLabel, an empty value is accepted here, and null is stored as an empty
        // string.
        TranslateHotKeyLabel = label ?? "";
    }

    /// <summary>
    /// 启动全局截图工作流。
    /// </summary>
    public static void StartCapture(bool autoPin = false)
    {
        Start(autoPin ? CaptureMode.SaveToClipboardAndPin : CaptureMode.Normal);
    }

    /// <summary>截图并给选区内的实时翻译（翻译提示词窗口调用）。</summary>
    public static void StartCaptureWithTranslate()
    {
        Start(CaptureMode.Translate);
    }

    /// <summary>
    /// 截图后交给宿主，不复制、不贴图、不写剪贴板（"边看边记"暗号触发）。
    /// 用户单击/双击选区时，新截取的 Bitmap 会被传给 sink（通常是「句号」笔记窗体）。
    /// </summary>
    public static void StartCaptureForNote(Action<System.Drawing.Bitmap> sink)
    {
        Start(CaptureMode.Normal, sink);
    }

    private static void Start(CaptureMode mode, Action<System.Drawing.Bitmap>? sink = null)
    {
        lock (_lock)
        {
            // While an overlay is alive, a new request only re-activates it if it is visible; the
            // requested mode and sink are dropped.
            if (_activeOverlay != null && !_activeOverlay.IsDisposed)
            {
                if (_activeOverlay.Visible)
                {
                    _activeOverlay.Activate();
                }
                return;
            }

            try
            {
                var overlay = new Screenshot.UI.ScreenshotOverlayForm(mode);
                overlay.ResultSink = sink;
                _activeOverlay = overlay;
                overlay.FormClosed += (s, e) =>
                {
                    lock (_lock)
                    {
                        // The identity check keeps a late close of an older overlay from clearing
                        // a newer one.
                        if (_activeOverlay == overlay) _activeOverlay = null;
                    }
                };
                overlay.Show();
                overlay.Activate();
            }
            catch (Exception ex)
            {
                // On failure release whatever overlay the slot holds and clear it.
                _activeOverlay?.Dispose();
                _activeOverlay = null;
                MessageBox.Show("截图启动失败：" + ex.Message, "截图", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// 从剪切板加载截图或者快速截图贴图。
    /// </summary>
    public static void PinFromClipboardOrCapture()
    {
        try
        {
            if (Clipboard.ContainsImage())
            {
                var img = Clipboard.GetImage();
                if (img != null)
                {
                    var pos = System.Windows.Forms.Cursor.Position;
                    // Centres the pin on the cursor, but keeps its corner at least 40 px from the
                    // top-left. For example, cursor (100,100) with a 400x300 image gives
                    // (-100,-50), which is clamped to (40,40).
                    var posRect = new System.Drawing.Point(Math.Max(40, pos.X - img.Width / 2), Math.Max(40, pos.Y - img.Height / 2));
                    var pinned = new Screenshot.Pin.PinnedWindowForm((System.Drawing.Bitmap)img, posRect);
                    pinned.Show();
                    return;
                }
            }
        }
        catch (Exception) { }

        // Reached when the clipboard holds no usable image or reading it threw; those exceptions
        // are swallowed above.
        StartCapture(true);
    }

    public static bool IsCapturing
    {
        get
        {
            lock (_lock)
            {
                return _activeOverlay != null && !_activeOverlay.IsDisposed;
            }
        }
    }
}
