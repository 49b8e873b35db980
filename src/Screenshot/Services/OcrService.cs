using System.Drawing;

namespace VelteRix.Prototype.Screenshot.Services;

/// <summary>
/// OCR 入口：按 <see cref="OcrEnginePreference"/> 选引擎。本机引擎是飞桨（<see cref="PaddleOcrEngine"/>）；
/// Windows 系统 OCR 与微信 OCR 在这个版本里没有接入，指定它们时返回失败结果。
/// Auto 依次尝试可用引擎，返回第一个成功的结果，都失败时返回第一个失败原因。
/// </summary>
public static class OcrService
{
    private const string WindowsEngineName = "Windows 系统 OCR";
    private const string WeChatEngineName = "微信 OCR";

    private static int _warmUpStarted;

    public static async Task<OcrResultModel> RecognizeAsync(Bitmap? bitmap, OcrEnginePreference preference = OcrEnginePreference.Auto, CancellationToken cancellationToken = default)
    {
        switch (preference)
        {
            case OcrEnginePreference.PaddleOnly:
                return await PaddleOcrEngine.RecognizeAsync(bitmap, cancellationToken).ConfigureAwait(false);
            case OcrEnginePreference.WindowsOnly:
                return Unavailable(WindowsEngineName);
            case OcrEnginePreference.WeChatOnly:
                return Unavailable(WeChatEngineName);
        }

        OcrResultModel? first = null;
        foreach (var engine in new[] { OcrEnginePreference.PaddleOnly, OcrEnginePreference.WindowsOnly, OcrEnginePreference.WeChatOnly })
        {
            var result = await RecognizeAsync(bitmap, engine, cancellationToken).ConfigureAwait(false);
            if (result.Success) return result;
            first ??= result;
        }
        return first!;
    }

    private static OcrResultModel Unavailable(string engineName) =>
        OcrResultModel.Fail($"{engineName} 在本机不可用", TimeSpan.Zero, engineName);

    /// <summary>
    /// 后台预热一次：用一张空白小图跑一遍飞桨，把模型会话提前加载好，首次截图识字不用等加载。
    /// 闲置后的释放仍由 <see cref="PaddleOcrEngine"/> 的计时器负责。重复调用只生效一次。
    /// </summary>
    public static void EnsureWarmUpStarted()
    {
        if (Interlocked.Exchange(ref _warmUpStarted, 1) != 0) return;
        if (!PaddleOcrEngine.ModelsPresent(out _)) return;
        _ = Task.Run(async () =>
        {
            using var blank = new Bitmap(64, 32);
            using (var g = Graphics.FromImage(blank)) g.Clear(Color.White);
            await PaddleOcrEngine.RecognizeAsync(blank).ConfigureAwait(false);
        });
    }

    /// <summary>程序退出时释放 OCR 引擎占用的模型会话。</summary>
    public static void Shutdown()
    {
        PaddleOcrEngine.Shutdown();
    }
}
