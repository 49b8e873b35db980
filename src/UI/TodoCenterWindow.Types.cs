namespace VelteRix.Prototype.UI;

internal sealed partial class TodoCenterWindow : Form
{
    internal enum Smart
    {
        Today,
        Plan,
        All,
        Pinned,
        Done,
        Category,
        Events
    }

    /// <summary>
    /// The fields follow the Win32 BITMAPINFOHEADER order, and the struct's default sequential
    /// layout means that order must stay as declared.
    /// </summary>
    private struct CcBmiHeader
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    private struct CcBmi
    {
        public CcBmiHeader hdr;
    }

    /// <summary>
    /// Has the signature of the Win32 EnumWindows callback.
    /// </summary>
    private delegate bool ClkEnumProc(nint hWnd, nint lParam);

    private struct ClkRect
    {
        public int L;
        public int T;
        public int R;
        public int B;
    }
}
