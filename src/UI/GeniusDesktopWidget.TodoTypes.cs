/*
 * Supporting pieces for the to-do view of the widget form: a shared font cache and tint, data
 * holders for a computed layout plan and pinned captions, debug hooks that test drag reordering,
 * DPI changes and failures, a throttled failure logger, a fallback renderer, and Win32 interop
 * structs. The fallback renderer and the DPI handler both reset the shared frame key before
 * drawing. The fallback renderer reuses the cached plan if there is one and pushes the finished
 * canvas as a layered window image.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Text.Json;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI;

internal sealed partial class GeniusDesktopWidget : Form
{
    /// <summary>
    /// Shared by every instance and keyed by pixel size, style and the uni flag.
    /// </summary>
    private static readonly Dictionary<(float px, FontStyle st, bool uni), Font> _todoFonts = new();

    internal static readonly Color TodoTint = Color.FromArgb(255, 159, 10);

    /// <summary>
    /// One pinned item's caption, with its horizontal offset and width; PinLines groups these by
    /// row.
    /// </summary>
    internal sealed class PinCap
    {
        public TileCustomItem Item = default!;
        public string Text = "";
        public double X;
        public double W;
    }

    /// <summary>
    /// Result of PlanTodo for a given time; Rest is the list that drag reordering rewrites.
    /// </summary>
    internal sealed class TodoPlan
    {
        public DateTime Now;
        public TileCustomItem? Next;
        public List<TileCustomItem> Shown = new();
        public List<TileCustomItem> Held = new();
        public List<TileCustomItem> Rest = new();
        public List<TileCustomItem> Done = new();
        public List<TileCustomItem> Pinned = new();
        public int PinMore;
        public int Total;
        public int DoneCount;
        public int Rows;
        public int More;
        public int DoneShown;
        public bool PinnedOpen;
        public bool Toast;
        public bool NewRow;
        public double H;
        public List<List<PinCap>> PinLines = new();
    }

    /// <summary>
    /// Indices count only round-test rows in Rest, not all rows. The expected order is applied back
    /// into the full Rest list, then re-planned and compared.
    /// </summary>
    internal string DebugDragTests(int from, int to)
    {
        var rest = PlanTodo(DateTime.Now).Rest.ToList();
        var tests = rest.Where(IsRoundTestItem).ToList();
        // Bad indices return a message instead of throwing.
        if (from < 0 || to < 0 || from >= tests.Count || to >= tests.Count)
            return $"drag out of range (test rows={tests.Count})";
        var expected = TodoMoveId(tests.Select(t => t.Id).ToList(), from, to);
        // ToDictionary throws if two test items share an Id.
        var byId = tests.ToDictionary(t => t.Id);
        TodoApplySubsetOrder(rest, expected.Select(id => byId[id]).ToList());
        var actual = PlanTodo(DateTime.Now).Rest.Where(IsRoundTestItem).Select(t => t.Id).ToList();
        RenderWidget();
        bool pass = actual.SequenceEqual(expected);
        return $"{(pass ? "PASS" : "FAIL")} drag {from}->{to} expect={Titles(expected)} actual={Titles(actual)}";
    }

    /// <summary>
    /// Shows the raw id when no item is found or its title is null.
    /// </summary>
    private static string Titles(IEnumerable<string> ids)
        => string.Join(" | ", ids.Select(id => NoteStore.FindItem(id)?.Title ?? id));

    // The first failure and every 100th are logged.
    private void TodoLogFailure(string where, Exception ex)
    {
        _todoFailCount++;
        // Failures 1, 100, 200 and so on are logged; failures 2 to 99 are not.
        if (_todoFailCount == 1 || _todoFailCount % 100 == 0)
            NoteStore.Log($"todo2 {where} failed #{_todoFailCount}: {ex.GetType().Name} {ex.Message}");
    }

    private void TodoFallbackRender()
    {
        try
        {
            _todoFrameKey = "";
            var plan = _todoPlan ?? PlanTodo(DateTime.Now);
            using var bmp = GeniusDraw.NewCanvas(Width, Height);
            using (var g = Graphics.FromImage(bmp))
            {
                GeniusDraw.PrepareHighQuality(g);
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                // Hit regions are cleared before anything is redrawn.
                _hits.Clear();
                // One pixel smaller than the form so the right and bottom edges stay inside the
                // bitmap.
                var live = new Rectangle(0, 0, Width - 1, Height - 1);
                DrawSurface(g, live, TodoPx(21));
                DrawTodoStatic(g, plan);
            }
            GeniusDraw.PushLayered(Handle, bmp, Left, Top);
        }
        catch (Exception ex) { TodoLogFailure("fallback", ex); }
    }

    private void TodoHandleDpiChanged(ref Message m)
    {
        try
        {
            // For WM_DPICHANGED, lParam points to the suggested window rect; only its top-left
            // corner is applied here.
            var suggested = Marshal.PtrToStructure<Native.Win32.RECT>(m.LParam);
            Location = new Point(suggested.left, suggested.top);
            _todoFrameKey = "";       // Scale changed under an unchanged frame
            RenderWidget();
        }
        catch (Exception ex) { TodoLogFailure("dpi", ex); }
        // Set even after a failure, so the message is marked as handled.
        m.Result = IntPtr.Zero;
    }

    internal void DebugDpiMessage()
    {
        const uint WM_DPICHANGED = 0x02E0;
        nint rectPtr = Marshal.AllocHGlobal(Marshal.SizeOf<Native.Win32.RECT>());
        try
        {
            Marshal.StructureToPtr(new Native.Win32.RECT { left = Left, top = Top, right = Right, bottom = Bottom }, rectPtr, false);
            int dpi = (int)Math.Round(TodoScale * 96);
            // wParam carries the same DPI in its low and high words; a scale of 1.5 sends 144 in
            // both.
            NativeSendMessage(Handle, WM_DPICHANGED, (dpi & 0xFFFF) | (dpi << 16), rectPtr);
        }
        finally
        {
            // Freed only after the send call returns, because the rect must stay valid while the
            // message is handled.
            Marshal.FreeHGlobal(rectPtr);
        }
    }

    internal void DebugFailOnce()
    {
        throw new InvalidOperationException("debug: forced failure");
    }

    /// <summary>
    /// Sequential layout keeps field order matching the native BITMAPINFOHEADER.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TodoBitmapInfoHeader
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TodoBitmapInfo { public TodoBitmapInfoHeader bmiHeader; }

    [StructLayout(LayoutKind.Sequential)]
    private struct ZWindowPos
    {
        public IntPtr hwnd, hwndInsertAfter;
        public int x, y, cx, cy;
        public uint flags;
    }
}
