/*
 * Tests the screenshot feature in two ways. Some tests start the program with its screenshot
 * switches through ProgramRun and check the exit code, the printed [PASS] lines and the size of
 * the written PNG. The rest call the capture classes in process. Overlay tests run on UiThread's
 * single STA thread through OnStaThread, open the overlay with ScreenshotManager.StartCapture, and
 * drive it by invoking its non-public mouse, key and toolbar handlers through reflection, pumping
 * messages after each call. The OCR, table, GIF, quantizer and long-screenshot tests build their
 * inputs in memory and compare text or pixels with what was drawn.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;
using VelteRix.Prototype.Screenshot;
using VelteRix.Prototype.Screenshot.Core;
using VelteRix.Prototype.Screenshot.Services;

namespace VelteRix.Prototype.Tests;

public class ScreenshotTests
{
    [Fact]
    public void SelfTestSwitchPrintsItsPassLinesAndWritesTheAnnotationSheet()
    {
        using var run = new ProgramRun();
        string png = Path.Combine(run.Home, "sheet.png");
        var (code, output) = run.Run(60000, "--screenshot-self-test", png);
        Assert.Equal(0, code);
        // Exactly four lines must start with [PASS]; splitting on '\n' can leave a trailing '\r'
        // on each line, which does not affect StartsWith.
        Assert.Equal(4, output.Split('\n').Count(l => l.StartsWith("[PASS]")));
        Assert.DoesNotContain("[FAIL]", output);
        // Loading the file as a Bitmap shows it is a decodable image, not just a file that was
        // written.
        using var sheet = new Bitmap(png);
        Assert.Equal(new Size(800, 520), sheet.Size);
    }

    [Fact]
    public void UiPreviewSwitchWritesTheMockCaptureUi()
    {
        using var run = new ProgramRun();
        string png = Path.Combine(run.Home, "ui.png");
        var (code, output) = run.Run(60000, "--screenshot-ui-preview", png);
        Assert.Equal(0, code);
        Assert.Contains("[PASS]", output);
        using var ui = new Bitmap(png);
        Assert.Equal(new Size(1280, 720), ui.Size);
    }

    // The hotkey's handler is ScreenshotManager.StartCapture(false); the overlay is then driven with the mouse and keys it handles.
    [Fact]
    public void CaptureOverlaySelectsDrawsCopiesPinsAndCancels()
    {
        OnStaThread(() =>
        {
            // The drag from (100,100) to (300,250) selects a 200 by 150 region, which the
            // RenderResult size check below relies on.
            var overlay = StartOverlay();
            Mouse(overlay, "OnMouseDown", 100, 100);
            Mouse(overlay, "OnMouseMove", 300, 250);
            Mouse(overlay, "OnMouseUp", 300, 250);
            // Each pass picks a tool and drags from (120,120), so the rectangle and the arrow each
            // add one element and the count check expects two.
            foreach (var (tool, x2, y2) in new[] { ("Rect", 200, 200), ("Arrow", 280, 120) })
            {
                SetTool(overlay, tool);
                Mouse(overlay, "OnMouseDown", 120, 120);
                Mouse(overlay, "OnMouseMove", x2, y2);
                Mouse(overlay, "OnMouseUp", x2, y2);
            }
            // _elements is read as a non-generic ICollection, so the test does not depend on its
            // element type.
            Assert.Equal(2, ((System.Collections.ICollection)Field(overlay, "_elements")).Count);
            // What Ctrl+C copies: the selection with both marks drawn on the frozen (black Xvfb) screen.
            using (var result = (Bitmap)overlay.GetType().GetMethod("RenderResult", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(overlay, null))
            {
                Assert.Equal(new Size(200, 150), result.Size);
                // In result coordinates the rectangle runs from (20,20) to (100,100), because the
                // selection starts at (100,100); pixel (20,60) sits on its left edge, so it cannot
                // be black.
                Assert.NotEqual(Color.Black.ToArgb(), result.GetPixel(20, 60).ToArgb());
            }
            Clipboard.Clear();
            // The clipboard was cleared first, so ContainsImage can only be true because of this
            // copy.
            Key(overlay, Keys.Control | Keys.C);
            Assert.False(ScreenshotManager.IsCapturing);
            Assert.True(Clipboard.ContainsImage());

            // Escape: closed, nothing new on the clipboard.
            Clipboard.Clear();
            // The previous overlay closed on Ctrl+C, so a fresh capture is started, and
            // StartOverlay's Single finds only the new overlay.
            overlay = StartOverlay();
            Key(overlay, Keys.Escape);
            Assert.False(ScreenshotManager.IsCapturing);
            Assert.False(Clipboard.ContainsImage());

            // The pin tool: a pinned copy opens.
            overlay = StartOverlay();
            // This makes an 80 by 60 selection for PinResult to pin; no tool is active in this
            // capture.
            Mouse(overlay, "OnMouseDown", 10, 10);
            Mouse(overlay, "OnMouseMove", 90, 70);
            Mouse(overlay, "OnMouseUp", 90, 70);
            // PinResult is called directly rather than through the toolbar; Single then requires
            // exactly one pinned window, which is closed so it does not stay open on the shared UI
            // thread.
            overlay.GetType().GetMethod("PinResult", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(overlay, null);
            var pinned = Application.OpenForms.Cast<Form>().Single(f => f.GetType().Name == "PinnedWindowForm");
            pinned.Close();
        });
    }

    [Fact]
    public void OcrReadsPrintedTextAndFindsNoLinesInABlankImage()
    {
        using var bmp = new Bitmap(640, 120);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            using var f = new Font(FontFamily.GenericSansSerif, 28);
            g.DrawString("Invoice 2048 paid", f, Brushes.Black, 20, 30);
        }
        // The async call is awaited synchronously, and ErrorMessage is the assertion text, so a
        // failing engine reports its own reason.
        var result = OcrService.RecognizeAsync(bmp, OcrEnginePreference.PaddleOnly).GetAwaiter().GetResult();
        Assert.True(result.Success, result.ErrorMessage);
        // Line texts are joined with spaces, so the phrase still matches if the engine splits it
        // across several lines.
        Assert.Contains("Invoice 2048 paid", string.Join(" ", result.Lines.Select(l => l.Text)));

        using var blank = new Bitmap(320, 120);
        using (var g = Graphics.FromImage(blank)) g.Clear(Color.White);
        // A blank white image must fail with the fixed message below and return no lines at all.
        var none = OcrService.RecognizeAsync(blank, OcrEnginePreference.PaddleOnly).GetAwaiter().GetResult();
        Assert.False(none.Success);
        Assert.Equal("未识别到文本", none.ErrorMessage);
        Assert.Empty(none.Lines);
    }

    [Fact]
    public void TableDetectorGroupsOcrWordsIntoRowsAndColumns()
    {
        var ocr = new OcrResultModel { Success = true };
        string[][] rows = { new[] { "Name", "Qty", "Price" }, new[] { "Apple", "3", "1.20" }, new[] { "Pear", "12", "0.80" } };
        for (int r = 0; r < rows.Length; r++)
        {
            // Each row's baseline wobbles a little, as OCR boxes do.
            var line = new OcrLineModel(string.Join(" ", rows[r]), new RectangleF(10, 10 + r * 40, 420, 24));
            // Words are placed at x 10, 190 and 370, with rows 40 apart; the middle column is
            // shifted down 3 px (c % 2), so "Qty" starts at y 13 while "Name" starts at 10, and
            // the detector must still put them in one row.
            for (int c = 0; c < 3; c++)
                line.Words.Add(new OcrWordModel(rows[r][c], new RectangleF(10 + c * 180, 10 + r * 40 + (c % 2) * 3, 12 * rows[r][c].Length, 24)));
            ocr.Lines.Add(line);
        }
        var matrix = TableStructureDetector.DetectTableMatrix(ocr);
        // Rows are compared as pipe-joined strings, so both cell order and row order must match
        // the input.
        Assert.Equal(rows.Select(r => string.Join("|", r)), matrix.Select(r => string.Join("|", r)));
        // TrimEnd('\r') lets the first TSV line match whether lines end in "\n" or "\r\n".
        Assert.Equal("Name\tQty\tPrice", TableStructureDetector.ToTsv(matrix).Split('\n')[0].TrimEnd('\r'));
        Assert.Empty(TableStructureDetector.DetectTableMatrix(new OcrResultModel()));
    }

    [Fact]
    public void GifFramesSurviveTheLzwRoundTripThroughADecoder()
    {
        var colors = new[] { Color.Red, Color.Lime, Color.Blue, Color.White };
        var frames = new List<Bitmap>();
        for (int i = 0; i < 3; i++)
        {
            var f = new Bitmap(64, 48, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(f))
                for (int q = 0; q < 4; q++)
                    using (var b = new SolidBrush(colors[(q + i) % 4])) g.FillRectangle(b, q % 2 * 32, q / 2 * 24, 32, 24);
            frames.Add(f);
        }
        var ms = new MemoryStream();
        ZenithGifEncoder.Encode(frames, ms, 100);
        ms.Position = 0;
        // Decoding with the framework's own GIF reader checks the encoder's output against an
        // independent decoder.
        using var gif = Image.FromStream(ms);
        Assert.Equal(3, gif.GetFrameCount(FrameDimension.Time));
        for (int i = 0; i < 3; i++)
        {
            gif.SelectActiveFrame(FrameDimension.Time, i);
            using var decoded = new Bitmap(gif);
            // One sample point per quadrant, with (63,47) the last pixel; exact ARGB equality
            // means the four pure colours must come through the palette unchanged.
            foreach (var p in new[] { new Point(5, 5), new Point(40, 5), new Point(5, 30), new Point(63, 47) })
                Assert.Equal(frames[i].GetPixel(p.X, p.Y).ToArgb(), decoded.GetPixel(p.X, p.Y).ToArgb());
        }
        // Disposing the List does not dispose its bitmaps, so each is disposed here.
        frames.ForEach(f => f.Dispose());
    }

    [Fact]
    public void WuQuantizerKeepsAtMost256ColoursAndIndexesInsideThePalette()
    {
        using var bmp = new Bitmap(128, 128, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        using (var br = new LinearGradientBrush(new Rectangle(0, 0, 128, 128), Color.Navy, Color.Orange, 45f))
            g.FillRectangle(br, 0, 0, 128, 128);
        var (indexed, palette) = new WuQuantizer().Quantize(bmp);
        // One palette index per pixel: 128 × 128 = 16384.
        Assert.Equal(128 * 128, indexed.Length);
        // The palette is a flat list of RGB triples, so its length is divisible by 3; more than 16
        // entries shows the gradient was not reduced to a few colours.
        Assert.True(palette.Length % 3 == 0 && palette.Length / 3 <= 256 && palette.Length / 3 > 16);
        Assert.True(indexed.Max() < palette.Length / 3);
    }

    [Fact]
    public void LongScreenshotStitchesAScrolledFrameBelowTheFirst()
    {
        using var page = new Bitmap(300, 600);
        using (var g = Graphics.FromImage(page))
        {
            g.Clear(Color.White);
            using var f = new Font(FontFamily.GenericSansSerif, 12);
            // Each text line gets y % 7 × 3 x's (at y 20 that is 6 × 3 = 18), so neighbouring rows
            // differ and the matcher cannot lock onto repeated text.
            for (int y = 0; y < 600; y += 20) g.DrawString("line " + y + new string('x', y % 7 * 3), f, Brushes.Black, 10, y);
        }
        Bitmap View(int top) => page.Clone(new Rectangle(0, top, 300, 200), PixelFormat.Format32bppArgb);
        using var engine = new LongScreenshotEngine(new Rectangle(0, 0, 300, 200), new IntPtr(1));
        using (var first = View(0)) engine.Start(first);
        // A frame identical to the first adds no rows.
        using (var same = View(0)) Assert.Equal(0, engine.AppendFrame(same));
        // A view scrolled by 120 rows adds 120 rows, so the total becomes 200 + 120 = 320.
        using (var next = View(120)) Assert.Equal(120, engine.AppendFrame(next));
        Assert.Equal(320, engine.TotalHeight);
        // Row 310 falls in the appended part: it is row 190 of the view that starts at 120, so
        // this checks the stitched area.
        Assert.Equal(page.GetPixel(30, 310).ToArgb(), engine.CurrentResult!.GetPixel(30, 310).ToArgb());

        // A shaded page with a fixed 29-row footer (static bands are found in 4-row steps): the rows scrolled in above the footer
        // follow on, and the footer stays once at the bottom.
        using (var g = Graphics.FromImage(page))
        using (var shade = new LinearGradientBrush(new Rectangle(0, 0, 300, 600), Color.White, Color.Gray, 90f))
        {
            g.FillRectangle(shade, 0, 0, 300, 600);
            using var f = new Font(FontFamily.GenericSansSerif, 12);
            for (int y = 0; y < 600; y += 20) g.DrawString("line " + y + new string('x', y % 7 * 3), f, Brushes.Black, 10, y);
        }
        // Every frame gets the same 29-row band over rows 171 to 199, so it stays fixed while the
        // content scrolls.
        Bitmap WithFooter(int top)
        {
            var frame = View(top);
            using (var g = Graphics.FromImage(frame)) g.FillRectangle(Brushes.SteelBlue, 0, 171, 300, 29);
            return frame;
        }
        // Calling Start again begins a new result from this frame; the height check after the next
        // frame confirms it replaced the earlier result.
        using (var first = WithFooter(0)) engine.Start(first);
        using (var next = WithFooter(120)) Assert.Equal(120, engine.AppendFrame(next));
        Assert.Equal(320, engine.TotalHeight);
        // Rows 0 to 290 (320 − 29) must match the shaded page exactly; every third column is
        // sampled to keep the loop short.
        for (int y = 0; y < 291; y++)
            for (int x = 0; x < 300; x += 3)
                Assert.Equal(page.GetPixel(x, y).ToArgb(), engine.CurrentResult!.GetPixel(x, y).ToArgb());
        Assert.Equal(Color.SteelBlue.ToArgb(), engine.CurrentResult!.GetPixel(30, 319).ToArgb());
    }

    [Fact]
    public void GifRecordingOfAnAnimatedWindowIsWrittenAndPreviewed()
    {
        OnStaThread(() =>
        {
            // A borderless 160 by 120 window at (40,40) whose colour the timer switches between
            // red and blue every 120 ms.
            using var anim = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(40, 40, 160, 120), BackColor = Color.Red };
            var tick = new System.Windows.Forms.Timer { Interval = 120 };
            tick.Tick += (_, _) => anim.BackColor = anim.BackColor == Color.Red ? Color.Blue : Color.Red;
            anim.Show();
            tick.Start();
            var overlay = StartOverlay();
            // The selection from (60,60) to (180,140) is 120 by 80, which is the size the GIF is
            // expected to have.
            Mouse(overlay, "OnMouseDown", 60, 60);
            Mouse(overlay, "OnMouseMove", 180, 140);
            Mouse(overlay, "OnMouseUp", 180, 140);
            // The toolbar's nested Item enum is found by reflection, and its Gif value is passed
            // to OnToolbarItem, which starts the recording.
            Invoke(overlay, "OnToolbarItem", Enum.Parse(Field(overlay, "_toolbar").GetType().GetNestedType("Item")!, "Gif"));
            // Mono's X11 forms ignore Region and TransparencyKey: the border ring would cover the viewport with magenta.
            ((Form)Field(overlay, "_frameBorder")).Hide();
            // Pumping for 1.5 s lets both the timer and the recorder run, giving roughly twelve
            // colour changes.
            Pump(1500);
            Invoke(overlay, "FinishGifRecording");
            // The preview appears asynchronously after recording ends, so messages are pumped in
            // 100 ms steps, up to about 10 s, until it opens.
            for (int i = 0; i < 100 && !Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "GifPreviewForm"); i++) Pump(100);
            tick.Stop();
            var preview = Application.OpenForms.Cast<Form>().Single(f => f.GetType().Name == "GifPreviewForm");
            string gifPath = (string)Field(preview, "_gifPath");
            using (var gif = Image.FromFile(gifPath))
            {
                Assert.Equal(new Size(120, 80), gif.Size);
                int n = gif.GetFrameCount(FrameDimension.Time);
                var colours = new HashSet<int>();
                // Each frame is sampled at its centre (60,40), which lies inside the animated
                // window.
                for (int i = 0; i < n; i++) { gif.SelectActiveFrame(FrameDimension.Time, i); using var b = new Bitmap(gif); colours.Add(b.GetPixel(60, 40).ToArgb()); }
                Assert.True(n >= 5, "frames: " + n);
                // Superset plus the count of two means the frames show exactly red and blue and no
                // other colour at that point.
                Assert.Superset(new HashSet<int> { Color.Red.ToArgb(), Color.Blue.ToArgb() }, colours);
                Assert.Equal(2, colours.Count);
            }
            preview.Close();
            File.Delete(gifPath);
        });
    }

    static void Invoke(object o, string method, params object[] args) =>
        o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, args);

    /// <summary>
    /// Uses wall-clock time, pumping messages every 10 ms, so timers and posted work on this thread
    /// run while it waits.
    /// </summary>
    static void Pump(int ms)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
    }

    // ---- helpers: the overlay lives on an STA thread with a message loop, as in the program ----

    static Form StartOverlay()
    {
        // StartCapture(false) is what the hotkey calls; DoEvents lets the overlay show, and Single
        // fails if a previous overlay is still open.
        ScreenshotManager.StartCapture(false);
        Application.DoEvents();
        return Application.OpenForms.Cast<Form>().Single(f => f.GetType().Name == "ScreenshotOverlayForm");
    }

    /// <summary>
    /// Every simulated event is a single left-button click with no wheel movement; DoEvents
    /// afterwards runs any work the handler posted.
    /// </summary>
    static void Mouse(Form f, string method, int x, int y)
    {
        f.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(f, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        Application.DoEvents();
    }

    /// <summary>
    /// ProcessCmdKey is called directly with a default Message, so the key reaches the overlay
    /// without keyboard focus; its return value is ignored.
    /// </summary>
    static void Key(Form f, Keys keys)
    {
        var msg = new Message();
        f.GetType().GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(f, new object[] { msg, keys });
        Application.DoEvents();
    }

    /// <summary>
    /// Reads a non-public instance field; an unknown name fails at the null-forgiving access.
    /// </summary>
    static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    static void SetTool(Form overlay, string tool)
    {
        var toolbar = Field(overlay, "_toolbar");
        var prop = toolbar.GetType().GetProperty("ActiveTool")!;
        // ActiveTool may be declared as a nullable enum, so the name is parsed against the
        // underlying enum type.
        var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
        prop.SetValue(toolbar, Enum.Parse(type, tool));
    }

    /// <summary>
    /// Overlay tests run through UiThread.Run, so an exception in body is rethrown on the test's
    /// own thread.
    /// </summary>
    static void OnStaThread(Action body) => UiThread.Run(body);
}
