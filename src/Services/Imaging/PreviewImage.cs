using System;
using System.Drawing;

namespace VelteRix.Prototype.Services.Imaging;

/// <summary>
/// 预览解码的产物：一张 Bitmap + 原始尺寸 + 来源格式标记 + 解码细节。
/// 调用方用完后 Dispose（内嵌 JPEG 直出的那一类是独立 Bitmap，照样释放）。
/// </summary>
internal sealed class PreviewImage : IDisposable
{
    public Bitmap Bitmap { get; }
    public int OriginalWidth { get; }
    public int OriginalHeight { get; }
    /// <summary>
    /// OriginalWidth and OriginalHeight give the source size; when Half is set, the Bitmap is
    /// smaller than this.
    /// </summary>
    public string Format { get; }        // 小写后缀，如 "heic" / "png" / "jpg"
    public bool IsRawPreview { get; }    // RAW 走了内嵌 JPEG 直出（没动 RAW 解码器）
    public bool IsGif { get; }           // 解出来的是第一帧
    public bool Half { get; }            // 「减小尺寸解码」：Bitmap 比 原图 小，预览质感下降
    public bool Full { get; }            // 全分辨率的 Bitmap（=> 后续无放大则精确 1:1）
    public long DecodeMs { get; }        // 这一次解码花了多少 ms

    public PreviewImage(Bitmap bmp, int ow, int oh, string format, bool rawEmbedded, bool isGif, bool half, bool full, long decodeMs)
    {
        Bitmap = bmp;
        OriginalWidth = ow;
        OriginalHeight = oh;
        Format = format;
        IsRawPreview = rawEmbedded;
        IsGif = isGif;
        Half = half;
        Full = full;
        DecodeMs = decodeMs;
    }

    public void Dispose() => Bitmap.Dispose();
}

/// <summary>解码失败 —— 不是「烂图」一锅端，看是哪一段失败：</summary>
internal sealed class PreviewDecodeException : Exception
{
    /// <summary>
    /// Kind tells which stage failed, so callers can show a missing codec or library differently
    /// from a damaged file.
    /// </summary>
    public string Kind { get; }   // "codec" | "library" | "corrupt"
    public string Ext { get; }

    public PreviewDecodeException(string kind, string ext, string message) : base(message)
    {
        Kind = kind;
        Ext = ext;
    }
}
