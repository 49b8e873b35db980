/*
 * Runs local OCR on a Bitmap through a RapidOcr instance that is loaded on first use, and turns
 * each detected text line into an OcrLineModel holding one word that spans the whole line, with
 * lines ordered top-to-bottom, then left-to-right. The model directory and file names are chosen
 * once, from whether the v6 detector exists under Assets/Ocr. Once the semaphore is acquired,
 * recognition runs alone, and in its finally it re-arms a one-shot timer. After 300 seconds the
 * timer disposes the instance if it can take the semaphore at once, and otherwise re-arms. Only
 * cancellation escapes RecognizeAsync; other failures come back as failed results.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Microsoft.ML.OnnxRuntime;
using RapidOcrNet;
using SkiaSharp;
using Timer = System.Threading.Timer;

namespace VelteRix.Prototype.Screenshot.Services;

/// <summary>
/// 飞桨 PaddleOCR(PP-OCRv6 small,ONNX,经 RapidOCR 推理)本地引擎。离线、零云端占用。
/// </summary>
/// <remarks>
/// <para>
/// 推理走 <c>RapidOcrNet</c>(对 Microsoft.ML.OnnxRuntime 的 C# 封装,单会话串行)。识别的是
/// 「行」(<c>TextBlock</c>),没有逐词框,所以由 <c>TableStructureDetector</c>
/// 退化为「按行取单元格」:整行一个单元格,其 X 即列位置。
/// </para>
/// <para>
/// 模型放在 <c>Assets/Ocr/</c>:检测 det(<c>PP-OCRv6_det_small.onnx</c>)、识别
/// rec(<c>PP-OCRv6_rec_small.onnx</c>)+ 字典(<c>ppocrv6_small_dict.txt</c>)、方向分类 cls
/// (<c>ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx</c>)。
/// </para>
/// <para>
/// 空闲时释放底层会话;下一次调用自动重新加载。
/// 最后一次识别结束 300 秒后计时器触发,通过 <see cref="Gate"/> 信号量串行化;
/// 若引擎正忙计时器重新武装。
/// </para>
/// </remarks>
public static class PaddleOcrEngine
{
    /// <summary>识别结果中显示的引擎名。</summary>
    public const string EngineDisplayName = "飞桨 PP-OCRv6（本机）";

    // Assets/Ocr 里没有 v6 模型时，改用 RapidOcrNet 包随附、构建时复制到输出 models/v5 的 PP-OCRv5 模型。
    private static readonly bool UseV5 = !File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", "Ocr", "PP-OCRv6_det_small.onnx"));
    /// <summary>
    /// All three file names follow the same UseV5 flag, so detector, recognizer and dictionary
    /// always come from one set; the cls file is shared by both sets.
    /// </summary>
    private static readonly string DetFile = UseV5 ? "ch_PP-OCRv5_mobile_det.onnx" : "PP-OCRv6_det_small.onnx";
    private static readonly string RecFile = UseV5 ? "latin_PP-OCRv5_rec_mobile_infer.onnx" : "PP-OCRv6_rec_small.onnx";
    private static readonly string KeysFile = UseV5 ? "ppocrv5_latin_dict.txt" : "ppocrv6_small_dict.txt";
    private const string ClsFile = "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx";

    /// <summary>
    /// 300,000 ms is 300 seconds, used as a one-shot due time.
    /// </summary>
    private const int IdleReleaseMs = 300_000;

    /// <summary>
    /// One slot: holds a recognition for its whole duration, and the idle release also needs it
    /// before disposing.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Null means not yet loaded or already released; EnsureLoaded fills it and Shutdown clears it.
    /// </summary>
    private static RapidOcr? _ocr;
    private static Timer? _idleTimer;
    private static string? _loadError;

    private static string ModelDir => UseV5 ? Path.Combine(AppContext.BaseDirectory, "models", "v5") : Path.Combine(AppContext.BaseDirectory, "Assets", "Ocr");

    /// <summary>模型文件是否齐全;不齐时给出缺失清单。</summary>
    public static bool ModelsPresent(out string missing)
    {
        string[] needed = { DetFile, RecFile, KeysFile, ClsFile };
        // Joins the names of absent files with "、"; if only the dictionary is missing, missing is
        // just that name and the method returns false.
        missing = string.Join("、", needed.Where(f => !File.Exists(Path.Combine(ModelDir, f))));
        return missing.Length == 0;
    }

    public static async Task<OcrResultModel> RecognizeAsync(Bitmap? bitmap, CancellationToken cancellationToken = default)
    {
        if (bitmap is null)
        {
            return OcrResultModel.Fail("待识别图像为空", TimeSpan.Zero, EngineDisplayName);
        }
        // Checked before waiting on Gate and on every call, so missing files fail at once without
        // queuing.
        if (!ModelsPresent(out string missing))
        {
            return OcrResultModel.Fail($"飞桨模型文件缺失：{missing}", TimeSpan.Zero, EngineDisplayName);
        }

        // If cancelled while waiting, this throws before the try, so the finally does not release
        // a slot that was never taken.
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Started after the gate is acquired, so Duration leaves out queue time but includes any
        // model loading.
        Stopwatch sw = Stopwatch.StartNew();

        try
        {
            byte[] png;
            // The Bitmap is encoded to PNG bytes on the calling thread; the work inside Task.Run
            // reads only the byte array.
            using (MemoryStream ms = new())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                png = ms.ToArray();
            }

            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Loading happens inside the gate, so two callers can never create two instances;
                // a failure reports the message saved by EnsureLoaded.
                RapidOcr? ocr = EnsureLoaded();
                if (ocr is null)
                {
                    return OcrResultModel.Fail($"飞桨模型加载失败：{_loadError}", sw.Elapsed, EngineDisplayName);
                }

                using SKBitmap? skBitmap = SKBitmap.Decode(png);
                if (skBitmap is null)
                {
                    return OcrResultModel.Fail("图片解码失败", sw.Elapsed, EngineDisplayName);
                }

                // The with expression copies the PPOCRv6 preset, turning off angle handling
                // without changing the shared preset.
                RapidOcrOptions option = RapidOcrOptions.PPOCRv6 with { DoAngle = false };
                var rapidResult = ocr.Detect(skBitmap, option);

                OcrResultModel model = new()
                {
                    Success = true,
                    EngineName = EngineDisplayName
                };

                // Blocks with blank text or without box points are skipped.
                foreach (TextBlock block in rapidResult.TextBlocks)
                {
                    string text = block.Text?.Trim() ?? "";
                    if (text.Length == 0)
                    {
                        continue;
                    }

                    SKPointI[]? pts = block.BoxPoints;
                    if (pts is null || pts.Length == 0)
                    {
                        continue;
                    }

                    float minX = pts.Min(p => p.X);
                    float minY = pts.Min(p => p.Y);
                    float maxX = pts.Max(p => p.X);
                    float maxY = pts.Max(p => p.Y);
                    // Axis-aligned box of the quadrilateral, with width and height kept at least
                    // 1; points all at X=50 give width 1, not 0.
                    RectangleF box = new(minX, minY, Math.Max(1f, maxX - minX), Math.Max(1f, maxY - minY));

                    OcrLineModel line = new(text, box);
                    // A single word equal to the whole line is added, so TableStructureDetector
                    // sees one word per line.
                    line.Words.Add(new OcrWordModel(text, box));
                    model.Lines.Add(line);
                }

                // 先按行中心 Y,再按 X:Y 差在较矮行高的一半以内视作同一行,按 X 排。
                model.Lines.Sort((a, b) =>
                {
                    // Example: A top 100, height 20, centre 110; B top 106, height 30, centre 121;
                    // tolerance min(20,30)×0.5=10; the gap of 11 exceeds it, so A sorts first by
                    // Y. With B's top at 104, the gap is 9 and Left decides.
                    float ay = a.BoundingBox.Top + a.BoundingBox.Height / 2f;
                    float by = b.BoundingBox.Top + b.BoundingBox.Height / 2f;
                    float tolerance = Math.Min(a.BoundingBox.Height, b.BoundingBox.Height) * 0.5f;
                    if (Math.Abs(ay - by) > tolerance)
                    {
                        return ay.CompareTo(by);
                    }
                    return a.BoundingBox.Left.CompareTo(b.BoundingBox.Left);
                });

                model.Duration = sw.Elapsed;
                // An empty result keeps its Duration but is marked failed.
                if (model.Lines.Count == 0)
                {
                    model.Success = false;
                    model.ErrorMessage = "未识别到文本";
                }

                return model;
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates; the finally still re-arms the timer and frees the slot.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, including from PNG encoding or Detect, becomes a failed result
            // with the elapsed time.
            return OcrResultModel.Fail($"飞桨识别异常：{ex.Message}", sw.Elapsed, EngineDisplayName);
        }
        finally
        {
            // The timer restarts from the end of each recognition, so release comes 300 seconds
            // after the last one.
            ArmIdleRelease();
            Gate.Release();
        }
    }

    /// <summary>确保模型会话已加载;返回 <c>null</c> 表示加载失败(原因记在 <see cref="_loadError"/>)。</summary>
    private static RapidOcr? EnsureLoaded()
    {
        // Only called while Gate is held, so this check and the assignment below do not race.
        if (_ocr is not null)
        {
            return _ocr;
        }

        try
        {
            Stopwatch.StartNew();
            RapidOcr ocr = new();
            // Passes half the processor count, clamped to 1..4: 16 cores give 4, 2 cores give 1,
            // and 1 core gives 0, raised to 1.
            SessionOptions so = RapidOcr.GetDefaultSessionOptions(
                Math.Clamp(Environment.ProcessorCount / 2, 1, 4));
            // 关 CPU 内存竞技场和内存模式复用,收紧常驻内存
            so.EnableCpuMemArena = false;
            so.EnableMemoryPattern = false;
            ocr.InitModels(
                Path.Combine(ModelDir, DetFile),
                Path.Combine(ModelDir, ClsFile),
                Path.Combine(ModelDir, RecFile),
                Path.Combine(ModelDir, KeysFile),
                so);
            // Stored only after InitModels succeeds, so a failed load leaves _ocr null and the
            // next call tries again.
            _ocr = ocr;
            _loadError = null;
            return ocr;
        }
        catch (Exception ex)
        {
            // The failure is not cached; it only supplies the message for this call's result.
            _loadError = ex.Message;
            return null;
        }
    }

    private static void ArmIdleRelease()
    {
        // Created once, dormant with infinite times; each Change pushes the single due time back
        // to 300 seconds from now.
        _idleTimer ??= new Timer(_ => ReleaseIfIdle(), null, Timeout.Infinite, Timeout.Infinite);
        _idleTimer.Change(IdleReleaseMs, Timeout.Infinite);
    }

    private static void ReleaseIfIdle()
    {
        // Wait(0) tries the slot without blocking the timer thread.
        if (!Gate.Wait(0))
        {
            // 引擎正忙(识别进行中),本轮放弃释放并重新武装计时器
            ArmIdleRelease();
            return;
        }
        try
        {
            // Disposal happens while the slot is held, so no recognition can be using the
            // instance.
            Shutdown();
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>释放模型会话;静默期释放见 <see cref="ReleaseIfIdle"/>。</summary>
    public static void Shutdown()
    {
        // The field is cleared before Dispose, so it never refers to a disposed instance and the
        // next EnsureLoaded rebuilds.
        RapidOcr? ocr = _ocr;
        _ocr = null;
        try
        {
            ocr?.Dispose();
        }
        catch
        {
            // 释放本来就是清理动作,没法处理时安静放弃;下次调用时由 _ocr 为空自行重新加载
        }
    }
}
