using System.Drawing;

namespace VelteRix.Prototype.Screenshot.Services;

/// <summary>一次 OCR 识别的结果：成功与否、引擎名、用时，以及按阅读顺序排好的文本行。</summary>
public sealed class OcrResultModel
{
    public bool Success { get; set; }
    public string EngineName { get; set; } = "";
    public string? ErrorMessage { get; set; }
    public TimeSpan Duration { get; set; }
    public List<OcrLineModel> Lines { get; } = new();

    public static OcrResultModel Fail(string errorMessage, TimeSpan duration, string engineName) => new()
    {
        Success = false,
        ErrorMessage = errorMessage,
        Duration = duration,
        EngineName = engineName
    };
}

/// <summary>一行文字及其在图像中的外接矩形；Words 为行内的词块（引擎不给词框时为整行一个）。</summary>
public sealed class OcrLineModel
{
    public string Text { get; }
    public RectangleF BoundingBox { get; }
    public List<OcrWordModel> Words { get; } = new();

    public OcrLineModel(string text, RectangleF boundingBox)
    {
        Text = text;
        BoundingBox = boundingBox;
    }
}

/// <summary>一个词块及其外接矩形。</summary>
public sealed class OcrWordModel
{
    public string Text { get; }
    public RectangleF BoundingBox { get; }

    public OcrWordModel(string text, RectangleF boundingBox)
    {
        Text = text;
        BoundingBox = boundingBox;
    }
}
