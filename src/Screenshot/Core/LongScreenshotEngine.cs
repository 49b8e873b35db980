/*
 * Builds one tall image from successive captures of a scrolling viewport. Start seeds a canvas and
 * a reference frame, and each AppendFrame call measures how far the content moved since that
 * reference and appends only the newly revealed rows. ScrollDown and ScrollUp drive the target
 * window between captures by sending wheel input. Alignment reads locked 32bpp premultiplied
 * pixels and compares sparse column samples, so FindBestOverlap can test every candidate shift
 * cheaply. Rows that stay identical at the top and bottom of both frames are treated as fixed
 * bands and left out of the shift search. The engine owns and disposes the canvas and the
 * reference frame, and growth stops at a fixed height cap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace VelteRix.Prototype.Screenshot.Core;

/// <summary>
/// 负责将目标窗口的多个滚动片段进行平滑拼接。
/// 每一帧只会向下方追加其尚未出现过的像素。匹配时会排除上下
/// 静态区域，并在对齐测试失败后跳过不可靠的帧，而不是伪造出
/// 畸形的尾巴。
/// </summary>
public sealed class LongScreenshotEngine : IDisposable
{
    private const uint WM_MOUSEWHEEL = 0x020A;
    /// <summary>
    /// One wheel notch in Windows wheel units; Scroll multiplies it by the step count and the
    /// direction sign.
    /// </summary>
    private const int WheelDelta = 120;
    /// <summary>
    /// Cap in pixels on the stitched canvas height; AppendFrame trims the last slice to fit and
    /// then adds no more rows.
    /// </summary>
    private const int MaxCanvasHeight = 20_000;
    /// <summary>
    /// Average per-channel difference, on a 0 to 255 scale, at or below which two frames count as
    /// the same picture and nothing is appended.
    /// </summary>
    private const int DuplicateFrameThreshold = 10;
    /// <summary>
    /// Largest average difference the best shift may have; above it the frame is rejected as
    /// misaligned.
    /// </summary>
    private const int MaxSeamDifference = 60;
    /// <summary>
    /// Screen rectangle being captured; its centre is where the cursor is placed for scrolling and
    /// where the target window is looked up.
    /// </summary>
    private readonly Rectangle _viewportRect;
    private readonly IntPtr _targetHwnd;

    /// <summary>
    /// Stitched output so far; each successful append replaces it with a new, taller bitmap and
    /// disposes the old one.
    /// </summary>
    private Bitmap? _cumulativeCanvas;
    /// <summary>
    /// Clone of the most recently accepted frame, which the next frame is aligned against; skipped
    /// frames do not replace it.
    /// </summary>
    private Bitmap? _lastFrame;

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(Point point);

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint dwFlags, uint dx, uint dy, int dwData, uint dwExtraInfo);
    private const uint MOUSEEVENTF_WHEEL = 0x0800;

    /// <summary>
    /// Returns the live canvas, not a copy: the next successful AppendFrame, Start or Dispose
    /// disposes this bitmap, so a reference kept past those calls points at a disposed image.
    /// </summary>
    public Bitmap? CurrentResult => _cumulativeCanvas;
    public int TotalHeight => _cumulativeCanvas?.Height ?? 0;
    /// <summary>
    /// Counts accepted frames including the first; duplicates and rejected frames are not counted.
    /// </summary>
    public int FrameCount { get; private set; }
    public bool IsAtSizeLimit { get; private set; }

    /// <summary>
    /// Set when a frame differed from the reference but no trustworthy shift was found; cleared at
    /// the start of each AppendFrame whose frame size matches.
    /// </summary>
    public bool LastAlignmentFailed { get; private set; }

    /// <summary>
    /// When no handle is given, the window under the viewport centre becomes the target of posted
    /// wheel messages.
    /// </summary>
    public LongScreenshotEngine(Rectangle viewportRect, IntPtr targetHwnd = default)
    {
        if (viewportRect.Width <= 0 || viewportRect.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(viewportRect));
        }

        _viewportRect = viewportRect;
        _targetHwnd = targetHwnd != IntPtr.Zero
            ? targetHwnd
            : WindowFromPoint(new Point(viewportRect.Left + viewportRect.Width / 2, viewportRect.Top + viewportRect.Height / 2));
    }

    /// <summary>
    /// Discards any earlier result and seeds both canvas and reference with clones, so the caller
    /// still owns initialFrame and may dispose it.
    /// </summary>
    public void Start(Bitmap initialFrame)
    {
        ArgumentNullException.ThrowIfNull(initialFrame);
        ResetFrames();

        _lastFrame = (Bitmap)initialFrame.Clone();
        _cumulativeCanvas = (Bitmap)initialFrame.Clone();
        FrameCount = 1;
        IsAtSizeLimit = initialFrame.Height >= MaxCanvasHeight;
        LastAlignmentFailed = false;
    }

    /// <summary>
    /// Returns the number of rows added to the canvas, or 0 for a duplicate, an unaligned frame or
    /// a full canvas; LastAlignmentFailed and IsAtSizeLimit tell these cases apart. Before Start it
    /// starts with this frame and returns its full height.
    /// </summary>
    public int AppendFrame(Bitmap newFrame)
    {
        ArgumentNullException.ThrowIfNull(newFrame);
        if (_lastFrame is null || _cumulativeCanvas is null)
        {
            Start(newFrame);
            return newFrame.Height;
        }

        // Alignment locks both frames with one rectangle, so frames of a different size are
        // rejected with an exception.
        if (newFrame.Size != _lastFrame.Size)
        {
            throw new ArgumentException("长截图的每一帧必须具有相同尺寸。", nameof(newFrame));
        }

        LastAlignmentFailed = false;
        // overlapHeight is the scroll shift in pixels between the frames, confidence the average
        // difference at that shift (lower is better), and difference the whole-frame difference.
        var (overlapHeight, confidence, difference, staticTop, staticBottom) =
            FindBestOverlap(_lastFrame, newFrame);

        // 只有两帧采样后几乎没有差异时，才视为相同帧。
        if (difference <= DuplicateFrameThreshold)
        {
            return 0;
        }

        // 位移过小或接缝差异过大时，该帧的对齐不可信，直接跳过，
        // 以免拼接出文字重影。
        if (overlapHeight <= 4 || confidence > MaxSeamDifference)
        {
            // Duplicates have already returned, so this is true here; the reference frame is kept,
            // so the next capture is aligned against the last accepted one.
            LastAlignmentFailed = difference > DuplicateFrameThreshold;
            return 0;
        }

        // Example: a 19,900-row canvas and a 150-row shift leave 100 rows, so only 100 are
        // appended and the canvas ends at exactly 20,000.
        int remainingHeight = MaxCanvasHeight - _cumulativeCanvas.Height;
        if (remainingHeight <= 0)
        {
            IsAtSizeLimit = true;
            return 0;
        }

        int uniqueHeight = Math.Min(overlapHeight, remainingHeight);
        // The new rows are the uniqueHeight rows of the new frame just above its static bottom band.
        int sourceDynamicStart = newFrame.Height - staticBottom - uniqueHeight;
        // Example: 800-row frames, a 40-row static bottom band and a 120-row shift give a start of
        // 640; rows 640 to 799 (120 new rows plus the 40-row footer) are drawn at canvas height
        // minus 40, so the canvas grows by 120.
        if (sourceDynamicStart < 0)
        {
            sourceDynamicStart = 0;
        }

        if (uniqueHeight <= 0)
        {
            return 0;
        }

        // A new bitmap is built rather than resizing the canvas; its width is the canvas width,
        // which every accepted frame shares because sizes are checked against the reference.
        var mosaic = new Bitmap(
            _cumulativeCanvas.Width,
            _cumulativeCanvas.Height + uniqueHeight,
            PixelFormat.Format32bppPArgb);

        try
        {
            using (var graphics = Graphics.FromImage(mosaic))
            {
                graphics.DrawImageUnscaled(_cumulativeCanvas, 0, 0);
                // The new rows go above the canvas's static bottom band, which the new frame's band
                // then replaces, so a fixed footer stays once at the bottom.
                graphics.DrawImage(
                    newFrame,
                    new Rectangle(0, _cumulativeCanvas.Height - staticBottom, newFrame.Width, uniqueHeight + staticBottom),
                    new Rectangle(0, sourceDynamicStart, newFrame.Width, uniqueHeight + staticBottom),
                    GraphicsUnit.Pixel);
            }
        }
        catch
        {
            // The unfinished mosaic is disposed on a drawing failure, while the old canvas and
            // reference stay in place unchanged.
            mosaic.Dispose();
            throw;
        }

        // The swap happens only after drawing succeeded: the old canvas is disposed and the new
        // frame is cloned to become the reference for the next alignment.
        _cumulativeCanvas.Dispose();
        _cumulativeCanvas = mosaic;
        _lastFrame.Dispose();
        _lastFrame = (Bitmap)newFrame.Clone();
        FrameCount++;
        IsAtSizeLimit = _cumulativeCanvas.Height >= MaxCanvasHeight;
        return uniqueHeight;
    }

    /// <summary>
    /// 快速检查候选帧是否可能与上一帧一样。实际拼接总是会执行
    /// FindBestOverlap，这样重复帧会被跳过，而滚动位移保持准确。
    /// </summary>
    public bool HasFrameChanged(Bitmap candidate, int threshold = 10)
    {
        // Returns false both before Start and for a null candidate, so false does not prove the
        // frames match; the default threshold equals DuplicateFrameThreshold.
        if (_lastFrame is null || candidate is null)
        {
            return false;
        }

        return !FramesAreSimilar(_lastFrame, candidate, threshold);
    }

    /// <summary>
    /// 发送一离散的滚轮步骤。能找到目标窗口时，还会额外投递 WM_MOUSEWHEEL
    /// 完成可靠的浏览器式滚动；动态覆盖层仍会由捕获的位图来处理。
    /// </summary>
    public bool ScrollDown(int wheelSteps = 4)
    {
        return Scroll(wheelSteps, downward: true);
    }

    public bool ScrollUp(int wheelSteps = 4)
    {
        return Scroll(wheelSteps, downward: false);
    }

    /// <summary>
    /// Moves the real cursor to the viewport centre, sends the wheel as a synthetic input event
    /// and, when a target window is known, also posts WM_MOUSEWHEEL to it; returns true once sent,
    /// without checking the Win32 results.
    /// </summary>
    private bool Scroll(int wheelSteps, bool downward)
    {
        if (wheelSteps <= 0)
        {
            return false;
        }

        int centerX = _viewportRect.Left + _viewportRect.Width / 2;
        int centerY = _viewportRect.Top + _viewportRect.Height / 2;
        SetCursorPos(centerX, centerY);

        // A negative wheel delta scrolls down. Example: 4 steps down give 120 * 4 * -1 = -480.
        int direction = downward ? -1 : 1;
        int totalDelta = WheelDelta * wheelSteps * direction;
        mouse_event(MOUSEEVENTF_WHEEL, 0, 0, totalDelta, 0);

        // 显式消息会覆盖不遵循合成滚轮事件的浏览器子窗口。
        // 其坐标位于屏幕上，满足 WM_MOUSEWHEEL 语义。
        if (_targetHwnd != IntPtr.Zero)
        {
            // WM_MOUSEWHEEL carries the signed delta in the high word of wParam: -480 becomes
            // 0xFE20 and then 0xFE200000. lParam packs screen y in the high word and x in the low
            // word, and the ushort casts keep negative coordinates as 16-bit two's complement.
            long wParam = (long)(ushort)(short)totalDelta << 16;
            uint lParam = ((uint)(ushort)centerY << 16) | (ushort)centerX;
            PostMessage(_targetHwnd, WM_MOUSEWHEEL, new IntPtr(wParam), new IntPtr((int)lParam));
        }

        return true;
    }

    /// <summary>
    /// True when the sampled average channel difference over the whole frame is at or below
    /// threshold; differently sized frames are never similar, and the same instance is similar
    /// without locking any pixels.
    /// </summary>
    public static bool FramesAreSimilar(Bitmap first, Bitmap second, int threshold = 8)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        if (first.Size != second.Size)
        {
            return false;
        }

        if (ReferenceEquals(first, second))
        {
            return true;
        }

        Rectangle rectangle = new(0, 0, first.Width, first.Height);
        BitmapData? d1 = null;
        BitmapData? d2 = null;
        try
        {
            d1 = first.LockBits(rectangle, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            d2 = second.LockBits(rectangle, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            // Columns are sampled about 96 across, at least 2 pixels apart, skipping 8 pixels at
            // each edge. Example: width 960 gives stepX 10 and (944 + 9) / 10 = 95 samples at x =
            // 8, 18, ..., 948.
            int stepX = Math.Max(2, first.Width / 96);
            int sampleCountX = Math.Max(1, (first.Width - 16 + stepX - 1) / stepX);
            return AverageDifference(d1, d2, first.Width, 0, 0, first.Height, stepX, sampleCountX) <= threshold;
        }
        finally
        {
            if (d1 is not null)
            {
                first.UnlockBits(d1);
            }

            if (d2 is not null)
            {
                second.UnlockBits(d2);
            }
        }
    }

    /// <summary>
    /// Finds the upward scroll shift of current relative to previous. For a shift d, previous rows
    /// from staticTop + d are compared with current rows from staticTop over scanHeight - d rows,
    /// and the lowest average difference wins. When no shift can be tried, it returns shift 0 with
    /// int.MaxValue as difference, which AppendFrame rejects.
    /// </summary>
    private static (int OverlapHeight, int Confidence, int Diff, int StaticTop, int StaticBottom) FindBestOverlap(
        Bitmap previous,
        Bitmap current)
    {
        Rectangle rectangle = new(0, 0, previous.Width, previous.Height);
        BitmapData? previousData = null;
        BitmapData? currentData = null;
        try
        {
            previousData = previous.LockBits(rectangle, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            currentData = current.LockBits(rectangle, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);

            int compareWidth = Math.Min(previous.Width, current.Width);
            int compareHeight = Math.Min(previous.Height, current.Height);

            // 第一次快速路径：如果整帧内容没有发生实质性变化，两帧是重复帧。
            int stepX = Math.Max(2, compareWidth / 96);
            int sampleCountX = Math.Max(1, (compareWidth - 16 + stepX - 1) / stepX);
            int fullDifference = AverageDifference(previousData, currentData, compareWidth, 0, 0, compareHeight, stepX, sampleCountX);
            if (fullDifference <= DuplicateFrameThreshold)
            {
                return (0, 0, fullDifference, 0, 0);
            }

            var (staticTop, staticBottom) = DetectStaticBands(
                previousData,
                currentData,
                compareWidth,
                compareHeight,
                stepX,
                sampleCountX);

            // 完全静态行对于任何位移候选都相同，会干扰匹配。
            // 因此只在两条静态带之间的动态区域内搜索。
            int scanHeight = Math.Max(40, compareHeight - staticTop - staticBottom);
            int maxOverlap = Math.Max(20, (int)(scanHeight * 0.08));
            int minOverlap = scanHeight - maxOverlap;
            int bestOverlap = 0;
            int bestDifference = int.MaxValue;

            // coarseStep sets only the first shift tried; the loop then advances by 2, so in the
            // example it tests 7, 9, ..., 643.
            int coarseStep = Math.Max(6, scanHeight / 100);
            for (int dynamicHeight = coarseStep; dynamicHeight <= minOverlap; dynamicHeight += 2)
            {
                int overlap = scanHeight - dynamicHeight;
                int difference = AverageDifference(
                    previousData,
                    currentData,
                    compareWidth,
                    staticTop + dynamicHeight,
                    staticTop,
                    overlap,
                    stepX,
                    sampleCountX);

                // The strict comparison keeps the smallest shift among equal scores.
                if (difference < bestDifference)
                {
                    bestDifference = difference;
                    bestOverlap = dynamicHeight;
                }
            }

            // Refinement tests every shift within 2 of the coarse winner, covering neighbours the
            // step-2 pass skipped, bounded below by max(4, scanHeight / 100) and above by the
            // largest allowed shift.
            if (bestOverlap > 0)
            {
                int minimum = Math.Max(Math.Max(4, scanHeight / 100), bestOverlap - 2);
                int maximum = Math.Min(minOverlap, bestOverlap + 2);
                for (int dynamicHeight = minimum; dynamicHeight <= maximum; dynamicHeight++)
                {
                    if (dynamicHeight == bestOverlap)
                    {
                        continue;
                    }

                    int overlap = scanHeight - dynamicHeight;
                    int difference = AverageDifference(
                        previousData,
                        currentData,
                        compareWidth,
                        staticTop + dynamicHeight,
                        staticTop,
                        overlap,
                        stepX,
                        sampleCountX);

                    if (difference < bestDifference)
                    {
                        bestDifference = difference;
                        bestOverlap = dynamicHeight;
                    }
                }
            }

            // bestDifference is the confidence that AppendFrame compares with MaxSeamDifference.
            return (bestOverlap, bestDifference, fullDifference, staticTop, staticBottom);
        }
        finally
        {
            if (previousData is not null)
            {
                previous.UnlockBits(previousData);
            }

            if (currentData is not null)
            {
                current.UnlockBits(currentData);
            }
        }
    }

    /// <summary>
    /// Counts unchanged rows at the top and bottom of both frames by checking every fourth row from
    /// each edge until a row's sampled difference exceeds 8. The top band can reach about 35% of
    /// the height and the bottom band about 25%. Because only every fourth row is checked, band
    /// edges are accurate only to within 4 rows.
    /// </summary>
    private static (int StaticTop, int StaticBottom) DetectStaticBands(
        BitmapData previous,
        BitmapData current,
        int width,
        int height,
        int stepX,
        int sampleCountX)
    {
        int maxTop = (int)(height * 0.35);
        int maxBottom = (int)(height * 0.25);

        int top = 0;
        for (int y = 0; y < maxTop; y += 4)
        {
            int diff = RowDifference(previous, current, width, y, y, stepX, sampleCountX);
            if (diff > 8)
            {
                break;
            }

            // Example: rows 0 to 56 match and row 60 differs, giving a top band of 60.
            top = y + 4;
        }

        int bottom = 0;
        for (int relative = height - 1; relative >= height - maxBottom; relative -= 4)
        {
            int diff = RowDifference(previous, current, width, relative, relative, stepX, sampleCountX);
            if (diff > 8)
            {
                break;
            }

            // relative starts at height - 1, so bottom runs 1, 5, 9, ...; with 800 rows, matches
            // down to row 759 and a change at row 755 give 41.
            bottom = height - relative;
        }

        return (top, bottom);
    }

    /// <summary>
    /// Average absolute difference over the blue, green and red bytes of the sampled pixels in one
    /// row of each image, on a 0 to 255 scale, ignoring alpha; it samples the same columns as
    /// AverageDifference.
    /// </summary>
    private static int RowDifference(
        BitmapData d1,
        BitmapData d2,
        int width,
        int y1,
        int y2,
        int stepX,
        int sampleCountX)
    {
        long diff = 0;
        int samples = 0;
        for (int i = 0; i < sampleCountX; i++)
        {
            // The clamp at width - 9 keeps every sample at least 8 pixels from the right edge.
            int x = Math.Min(width - 9, 8 + i * stepX);
            int p1 = Marshal.ReadInt32(d1.Scan0, y1 * d1.Stride + x * 4);
            int p2 = Marshal.ReadInt32(d2.Scan0, y2 * d2.Stride + x * 4);
            diff += Math.Abs((p1 & 0xFF) - (p2 & 0xFF));
            diff += Math.Abs(((p1 >> 8) & 0xFF) - ((p2 >> 8) & 0xFF));
            diff += Math.Abs(((p1 >> 16) & 0xFF) - ((p2 >> 16) & 0xFF));
            samples += 3;
        }

        return samples == 0 ? 0 : (int)(diff / samples);
    }

    /// <summary>
    /// Works like RowDifference over up to 32 rows spread evenly across overlapHeight, pairing
    /// previous row previousYOffset + r with current row currentYOffset + r. It returns
    /// int.MaxValue for an empty range, so such a candidate never wins a minimum search or passes a
    /// threshold.
    /// </summary>
    private static int AverageDifference(
        BitmapData previous,
        BitmapData current,
        int width,
        int previousYOffset,
        int currentYOffset,
        int overlapHeight,
        int stepX,
        int sampleCountX)
    {
        if (overlapHeight <= 0 || sampleCountX <= 0)
        {
            return int.MaxValue;
        }

        int stripCount = Math.Min(32, overlapHeight);
        long difference = 0;
        long samples = 0;
        for (int strip = 0; strip < stripCount; strip++)
        {
            // Strips run from the first row to the last inclusive. Example: overlapHeight 644
            // gives rows 0, 20, 41, ..., 643.
            int relativeY = stripCount == 1
                ? 0
                : strip * (overlapHeight - 1) / (stripCount - 1);
            int previousY = previousYOffset + relativeY;
            int currentY = currentYOffset + relativeY;

            for (int sample = 0; sample < sampleCountX; sample++)
            {
                int x = Math.Min(width - 9, 8 + sample * stepX);
                // Pixels are read as little-endian 32-bit words, so the masks take blue, green and
                // red from the low three bytes.
                int p1 = Marshal.ReadInt32(previous.Scan0, previousY * previous.Stride + x * 4);
                int p2 = Marshal.ReadInt32(current.Scan0, currentY * current.Stride + x * 4);
                difference += Math.Abs((p1 & 0xFF) - (p2 & 0xFF));
                difference += Math.Abs(((p1 >> 8) & 0xFF) - ((p2 >> 8) & 0xFF));
                difference += Math.Abs(((p1 >> 16) & 0xFF) - ((p2 >> 16) & 0xFF));
                samples += 3;
            }
        }

        return samples == 0 ? int.MaxValue : (int)(difference / samples);
    }

    /// <summary>
    /// Disposes both owned bitmaps and clears counters and flags; Start uses it before seeding, and
    /// Dispose uses it as the whole cleanup.
    /// </summary>
    private void ResetFrames()
    {
        _cumulativeCanvas?.Dispose();
        _lastFrame?.Dispose();
        _cumulativeCanvas = null;
        _lastFrame = null;
        FrameCount = 0;
        IsAtSizeLimit = false;
        LastAlignmentFailed = false;
    }

    public void Dispose()
    {
        ResetFrames();
    }
}
