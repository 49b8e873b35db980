namespace VelteRix.Prototype.Screenshot.Services;

/// <summary>OCR 引擎选择：Auto 依次尝试可用引擎，其余只用指定的一个。</summary>
public enum OcrEnginePreference
{
    Auto,
    PaddleOnly,
    WindowsOnly,
    WeChatOnly
}
