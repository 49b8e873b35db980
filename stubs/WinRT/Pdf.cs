// Stands in for WinRT Windows.Data.Pdf (the system's PDF renderer; no net48 package, no WinRT off Windows): the document and its pages hand the parsing and rasterizing on to PDFium (libpdfium.so from the bblanchon.PDFium.Linux package, beside the exe) and the PNG encoding to SkiaSharp, with the members AlchemyEngine uses.
using System.Runtime.InteropServices;
using SkiaSharp;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Size = Windows.Foundation.Size;

namespace Windows.Foundation
{
    public struct Size(double width, double height)
    {
        public double Width { get; set; } = width;
        public double Height { get; set; } = height;
    }
}

namespace Windows.Data.Pdf
{
    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
    }

    public sealed class PdfDocument
    {
        private readonly IntPtr _doc;

        private PdfDocument(IntPtr doc)
        {
            _doc = doc;
            PageCount = (uint)Pdfium.FPDF_GetPageCount(doc);
        }

        ~PdfDocument()
        {
            lock (Pdfium.Gate) Pdfium.FPDF_CloseDocument(_doc);
        }

        public uint PageCount { get; }

        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file) =>
            new TaskOperation<PdfDocument>(Task.Run(() =>
            {
                lock (Pdfium.Gate)
                {
                    var doc = Pdfium.FPDF_LoadDocument(file.Path, null);
                    if (doc != IntPtr.Zero) return new PdfDocument(doc);
                    throw Pdfium.FPDF_GetLastError() == 4 // FPDF_ERR_PASSWORD
                        ? new COMException("The specified network password is not correct.", unchecked((int)0x8007052B))
                        : new COMException("The data is invalid.", unchecked((int)0x8007000D));
                }
            }));

        public PdfPage GetPage(uint pageIndex)
        {
            lock (Pdfium.Gate)
            {
                var page = pageIndex < PageCount ? Pdfium.FPDF_LoadPage(_doc, (int)pageIndex) : IntPtr.Zero;
                if (page == IntPtr.Zero) throw new ArgumentException("Value does not fall within the expected range.", nameof(pageIndex));
                return new PdfPage(this, page);
            }
        }
    }

    public sealed class PdfPage : IDisposable
    {
        private readonly PdfDocument _doc; // keeps the document open while its page is
        private IntPtr _page;

        internal PdfPage(PdfDocument doc, IntPtr page)
        {
            _doc = doc;
            _page = page;
            // PDFium gives points (1/72 inch), after the crop box and the page's rotation; WinRT gives DIPs (1/96 inch).
            Size = new Size(Pdfium.FPDF_GetPageWidthF(page) * 96.0 / 72, Pdfium.FPDF_GetPageHeightF(page) * 96.0 / 72);
        }

        public Size Size { get; }

        /// <summary>Renders the page on white at the destination size and writes it to the stream as PNG.</summary>
        public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options) =>
            new TaskAction(Task.Run(() =>
            {
                // The page is always drawn on white here, and a zero DestinationWidth or
                // DestinationHeight gives a zero-sized bitmap. WinRT's options also carry
                // BackgroundColor and SourceRect, and unset sizes fall back to the page's own
                // size.
                int w = (int)options.DestinationWidth, h = (int)options.DestinationHeight;
                using var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
                lock (Pdfium.Gate)
                {
                    var target = Pdfium.FPDFBitmap_CreateEx(w, h, 4 /* FPDFBitmap_BGRA */, bmp.GetPixels(), bmp.RowBytes);
                    Pdfium.FPDFBitmap_FillRect(target, 0, 0, w, h, 0xFFFFFFFF);
                    Pdfium.FPDF_RenderPageBitmap(target, _page, 0, 0, w, h, 0, 0x01 /* FPDF_ANNOT */);
                    Pdfium.FPDFBitmap_Destroy(target);
                }
                bmp.Encode(((RandomAccessStream)outputStream).Stream, SKEncodedImageFormat.Png, 100);
            }));

        public void Dispose()
        {
            lock (Pdfium.Gate)
            {
                if (_page != IntPtr.Zero) Pdfium.FPDF_ClosePage(_page);
                _page = IntPtr.Zero;
            }
        }
    }

    /// <summary>PDFium's C API (fpdfview.h). PDFium is not thread-safe: every call holds Gate.</summary>
    internal static class Pdfium
    {
        internal static readonly object Gate = new();

        static Pdfium() => FPDF_InitLibrary();

        [DllImport("pdfium")] private static extern void FPDF_InitLibrary();
        [DllImport("pdfium")] internal static extern IntPtr FPDF_LoadDocument([MarshalAs(UnmanagedType.LPUTF8Str)] string filePath, string? password);
        [DllImport("pdfium")] internal static extern uint FPDF_GetLastError();
        [DllImport("pdfium")] internal static extern int FPDF_GetPageCount(IntPtr document);
        [DllImport("pdfium")] internal static extern void FPDF_CloseDocument(IntPtr document);
        [DllImport("pdfium")] internal static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);
        [DllImport("pdfium")] internal static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport("pdfium")] internal static extern float FPDF_GetPageHeightF(IntPtr page);
        [DllImport("pdfium")] internal static extern void FPDF_ClosePage(IntPtr page);
        [DllImport("pdfium")] internal static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
        [DllImport("pdfium")] internal static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport("pdfium")] internal static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        [DllImport("pdfium")] internal static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    }
}
