/*
 * Extracts text from stored clipboard images on one background thread and writes it back to the
 * clip store. Start queues up to 50 of the newest image items that have no OCR text, then launches
 * the worker. Enqueue adds ids, skipping duplicates, and wakes the worker. The worker waits until
 * 3 seconds have passed since the last Enqueue call, then handles one id at a time: it loads and
 * downscales the image, runs recognition and hands the text to the UI thread. Stop clears the
 * running flag and signals, so the loop ends after its current step.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Screenshot.Services;

namespace VelteRix.Prototype.Pawste;

public static class OcrIndexer
{
    private static readonly ConcurrentQueue<string> _queue = new();
    /// <summary>
    /// Guards against duplicate ids and is only touched under _setLock. Ids stay in the set after
    /// they are processed, so each id is queued at most once per process.
    /// </summary>
    private static readonly HashSet<string> _queuedSet = new();
    private static readonly object _setLock = new();
    /// <summary>
    /// An auto-reset event: one Set releases one WaitOne and then resets itself.
    /// </summary>
    private static readonly AutoResetEvent _signal = new(false);
    private static Thread? _workerThread;
    private static bool _running;
    /// <summary>
    /// Starts at class load, so a worker started right away also backs off for up to 3 seconds.
    /// </summary>
    private static long _lastActivityTicks = Environment.TickCount64;

    public static void Start()
    {
        // A second call returns early, so it does not start a second worker thread.
        if (_running) return;
        _running = true;

        // 启动时扫描历史无OCR图片
        try
        {
            // Image items count only when OcrText is null; an empty string counts as already
            // indexed. Enqueue checks the OcrIndex setting, so when it is off nothing is queued
            // here, but the worker still starts.
            var unocr = ClipStore.Items
                .Where(x => x.Kind == ClipKind.Image && x.OcrText == null && !string.IsNullOrEmpty(x.ImageFile))
                .OrderByDescending(x => x.Time)
                .Take(50);
            foreach (var item in unocr) Enqueue(item.Id);
        }
        catch { }

        // A background thread does not keep the process alive on exit.
        _workerThread = new Thread(WorkerLoop) { IsBackground = true, Name = "PawsteOcrIndexer" };
        _workerThread.Start();
    }

    public static void Stop()
    {
        _running = false;
        // Wakes a worker blocked in WaitOne so it sees _running is false; a worker sleeping in the
        // back-off sees it only after the sleep.
        _signal.Set();
    }

    public static void Enqueue(string itemId)
    {
        if (!ClipboardHistoryService.Settings.OcrIndex) return;
        // Each call pushes back the worker's back-off window, including the calls Start makes.
        _lastActivityTicks = Environment.TickCount64;
        lock (_setLock)
        {
            // Add returns false for an id already seen, so a duplicate neither enqueues nor
            // signals.
            if (_queuedSet.Add(itemId))
            {
                _queue.Enqueue(itemId);
                _signal.Set();
            }
        }
    }

    private static void WorkerLoop()
    {
        while (_running)
        {
            if (_queue.IsEmpty)
            {
                // The 3 s timeout makes the loop recheck _running even when no signal comes.
                _signal.WaitOne(3000);
                continue;
            }

            // 剪贴板活动时轻微退让
            var elapsed = Environment.TickCount64 - _lastActivityTicks;
            // Example: elapsed 1000 ms gives a 2000 ms sleep. Elapsed 2800 ms gives 200, which is
            // raised to the 500 ms floor.
            if (elapsed < 3000)
            {
                Thread.Sleep((int)Math.Max(500, 3000 - elapsed));
                continue;
            }

            if (!_queue.TryDequeue(out var itemId) || string.IsNullOrEmpty(itemId)) continue;

            try
            {
                // Blocks the worker on the async call, so items are processed strictly one at a
                // time. The empty catch keeps the loop alive.
                ProcessItem(itemId).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
            }
        }
    }

    private static async Task ProcessItem(string itemId)
    {
        var item = ClipStore.Items.FirstOrDefault(x => x.Id == itemId);
        // The item may have been removed or changed since it was queued, so it is looked up again
        // by id.
        if (item == null || item.Kind != ClipKind.Image || string.IsNullOrEmpty(item.ImageFile)) return;
        if (item.OcrText != null) return; // 双重检查

        string path = Path.Combine(ClipStore.ImageFolder, item.ImageFile);
        if (!File.Exists(path)) return;

        Bitmap? bmp = null;
        try
        {
            // 读取文件，长边>2000则缩放
            using (var fs = File.OpenRead(path))
            using (var src = Image.FromStream(fs))
            {
                // Images under 10 px on a side get empty text instead of being sent to
                // recognition.
                if (src.Width < 10 || src.Height < 10)
                {
                    RunOnUi(() => ClipStore.UpdateOcrText(itemId, ""));
                    return;
                }

                int maxSide = 2000;
                int nw = src.Width, nh = src.Height;
                // Example: 4000×1000 gives nh = round(1000·2000/4000) = 500 and nw = 2000.
                // Math.Max keeps extreme ratios such as 5000×1 at 1 px instead of 0.
                if (nw > maxSide || nh > maxSide)
                {
                    if (nw > nh)
                    {
                        nh = Math.Max(1, (int)Math.Round(nh * (double)maxSide / nw));
                        nw = maxSide;
                    }
                    else
                    {
                        nw = Math.Max(1, (int)Math.Round(nw * (double)maxSide / nh));
                        nh = maxSide;
                    }
                }

                // The copy is drawn while the file stream is still open. After that only bmp is
                // needed, so the file is closed before the await.
                bmp = new Bitmap(nw, nh, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (var g = Graphics.FromImage(bmp))
                {
                    // Clearing to white first turns transparent areas into a white background.
                    g.Clear(Color.White);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, nw, nh);
                }
            }

            var ocr = await OcrService.RecognizeAsync(bmp, OcrEnginePreference.Auto);
            // Recognized lines are joined with "\n"; a failed run or one with no lines stores "".
            string ocrText = ocr.Success && ocr.Lines.Count > 0
                ? string.Join("\n", ocr.Lines.Select(l => l.Text))
                : "";

            RunOnUi(() => ClipStore.UpdateOcrText(itemId, ocrText));
        }
        catch (Exception)
        {
            // Any error in loading or recognition is stored as empty text instead of rethrown.
            RunOnUi(() => ClipStore.UpdateOcrText(itemId, ""));
        }
        finally
        {
            // bmp is still null on the early small-image return, hence the null check.
            bmp?.Dispose();
        }
    }

    /// <summary>
    /// Returns the same instance when both sides fit within maxSide. Otherwise it disposes src and
    /// returns a new bitmap, so the caller must not use src afterwards. Unlike ProcessItem, it does
    /// not clear the canvas to white.
    /// </summary>
    private static Bitmap DownscaleIfNeeded(Bitmap src, int maxSide)
    {
        if (src.Width <= maxSide && src.Height <= maxSide) return src;
        int nw = src.Width, nh = src.Height;
        if (nw > nh)
        {
            nh = (int)Math.Round(nh * (double)maxSide / nw);
            nw = maxSide;
        }
        else
        {
            nw = (int)Math.Round(nw * (double)maxSide / nh);
            nh = maxSide;
        }
        nw = Math.Max(1, nw);
        nh = Math.Max(1, nh);
        var bmp = new Bitmap(nw, nh, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, 0, 0, nw, nh);
        }
        src.Dispose();
        return bmp;
    }

    /// <summary>
    /// Uses BeginInvoke on the first open form, which queues the action on that form's UI thread
    /// without waiting. If no form has a live handle, or the marshalling throws, the action runs
    /// inline on the calling thread. Errors from it are swallowed either way.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        try
        {
            if (Application.OpenForms.Count > 0)
            {
                var form = Application.OpenForms[0];
                if (form != null && !form.IsDisposed && form.IsHandleCreated)
                {
                    form.BeginInvoke(action);
                    return;
                }
            }
        }
        catch { }
        try { action(); } catch { }
    }
}
