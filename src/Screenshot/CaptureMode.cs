/*
 * Lists the three destinations for a finished screenshot.
 */
namespace VelteRix.Prototype.Screenshot;

/// <summary>截图完成后的去向：普通编辑、翻译、复制到剪贴板并钉在屏幕上。</summary>
public enum CaptureMode
{
    Normal,
    Translate,
    SaveToClipboardAndPin
}
