// Stands in for WinRT Windows.Graphics.Imaging (WIC; no WinRT off Windows): BitmapDecoder hands the decoding on to SkiaSharp, with the members PreviewAssembly and ImageSizeProbe use.
using System.Runtime.InteropServices;
using SkiaSharp;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapInterpolationMode { NearestNeighbor, Linear, Cubic, Fant }

    public enum BitmapPixelFormat { Unknown = 0, Rgba16 = 12, Rgba8 = 30, Gray16 = 57, Gray8 = 62, Bgra8 = 87, Nv12 = 103, P010 = 104, Yuy2 = 107 }

    public enum BitmapAlphaMode { Premultiplied, Straight, Ignore }

    public enum ExifOrientationMode { IgnoreExifOrientation, RespectExifOrientation }

    public enum ColorManagementMode { DoNotColorManage, ColorManageToSRgb }

    /// <summary>
    /// Only the size and the interpolation are kept here; WinRT's BitmapTransform can also crop
    /// through Bounds, flip and rotate.
    /// </summary>
    public sealed class BitmapTransform
    {
        public uint ScaledWidth { get; set; }
        public uint ScaledHeight { get; set; }
        public BitmapInterpolationMode InterpolationMode { get; set; } = BitmapInterpolationMode.Linear;
    }

    public sealed class PixelDataProvider
    {
        private byte[]? _pixels;

        internal PixelDataProvider(byte[] pixels) => _pixels = pixels;

        public byte[] DetachPixelData()
        {
            var p = _pixels ?? throw new InvalidOperationException("The pixel data has already been detached.");
            _pixels = null;
            return p;
        }
    }

    public sealed class BitmapDecoder
    {
        // WINCODEC_ERR_COMPONENTNOTFOUND: WIC has no codec for the data.
        private const int ComponentNotFound = unchecked((int)0x88982F50);

        private readonly byte[] _data;
        private readonly SKEncodedOrigin _origin;

        private BitmapDecoder(byte[] data, SKCodec codec)
        {
            _data = data;
            _origin = codec.EncodedOrigin;
            PixelWidth = (uint)codec.Info.Width;
            PixelHeight = (uint)codec.Info.Height;
        }

        public uint PixelWidth { get; }
        public uint PixelHeight { get; }
        /// <summary>The size once the EXIF orientation is applied (5-8 turn the image a quarter).</summary>
        public uint OrientedPixelWidth => SwapsAxes ? PixelHeight : PixelWidth;
        public uint OrientedPixelHeight => SwapsAxes ? PixelWidth : PixelHeight;
        private bool SwapsAxes => (int)_origin >= 5;

        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream) =>
            new TaskOperation<BitmapDecoder>(Task.Run(() =>
            {
                // Only streams made by this RandomAccessStream are accepted; any other
                // IRandomAccessStream throws InvalidCastException here, whereas WinRT's decoder
                // reads any random-access stream.
                var source = ((RandomAccessStream)stream).Stream;
                using var ms = new MemoryStream();
                source.CopyTo(ms);
                var data = ms.ToArray();
                using var codec = SKCodec.Create(new SKMemoryStream(data))
                    ?? throw new COMException("No imaging component suitable to complete this operation was found.", ComponentNotFound);
                return new BitmapDecoder(data, codec);
            }));

        /// <summary>Decodes, scales to the transform's size, then (if asked) applies the EXIF orientation, as WIC orders them; rows are packed (stride = width × 4).</summary>
        public IAsyncOperation<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, BitmapTransform transform,
            ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode) =>
            new TaskOperation<PixelDataProvider>(Task.Run(() =>
            {
                // Every format other than Rgba8 gives Bgra8 bytes here, 4 per pixel; WinRT returns
                // the format that was asked for, such as 8 bytes per pixel for Rgba16.
                var colorType = pixelFormat == BitmapPixelFormat.Rgba8 ? SKColorType.Rgba8888 : SKColorType.Bgra8888;
                var alphaType = alphaMode switch { BitmapAlphaMode.Straight => SKAlphaType.Unpremul, BitmapAlphaMode.Ignore => SKAlphaType.Opaque, _ => SKAlphaType.Premul };
                using var codec = SKCodec.Create(new SKMemoryStream(_data));
                using var decoded = new SKBitmap(new SKImageInfo(codec.Info.Width, codec.Info.Height, colorType, alphaType,
                    colorManagementMode == ColorManagementMode.ColorManageToSRgb ? SKColorSpace.CreateSrgb() : null));
                var result = codec.GetPixels(decoded.Info, decoded.GetPixels());
                if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
                    throw new COMException("The image could not be decoded: " + result, unchecked((int)0x88982F60));

                int w = transform.ScaledWidth > 0 ? (int)transform.ScaledWidth : decoded.Width;
                int h = transform.ScaledHeight > 0 ? (int)transform.ScaledHeight : decoded.Height;
                using var scaled = new SKBitmap(new SKImageInfo(w, h, colorType, alphaType));
                decoded.ScalePixels(scaled, transform.InterpolationMode switch
                {
                    BitmapInterpolationMode.NearestNeighbor => new SKSamplingOptions(SKFilterMode.Nearest),
                    BitmapInterpolationMode.Linear => new SKSamplingOptions(SKFilterMode.Linear),
                    BitmapInterpolationMode.Cubic => new SKSamplingOptions(SKCubicResampler.Mitchell),
                    _ => new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear),
                });

                var origin = exifOrientationMode == ExifOrientationMode.RespectExifOrientation ? _origin : SKEncodedOrigin.TopLeft;
                using var oriented = Orient(scaled, origin);
                var pixels = new byte[oriented.Width * oriented.Height * 4];
                for (int y = 0; y < oriented.Height; y++)
                    Marshal.Copy(oriented.GetPixels() + y * oriented.RowBytes, pixels, y * oriented.Width * 4, oriented.Width * 4);
                return new PixelDataProvider(pixels);
            }));

        private static SKBitmap Orient(SKBitmap src, SKEncodedOrigin origin)
        {
            int w = src.Width, h = src.Height;
            bool swap = (int)origin >= 5;
            var dst = new SKBitmap(new SKImageInfo(swap ? h : w, swap ? w : h, src.ColorType, src.AlphaType));
            // Where each source pixel (x, y) lands: x' = a·x + b·y + c, y' = d·x + e·y + f.
            var (a, b, c, d, e, f) = origin switch
            {
                SKEncodedOrigin.TopRight => (-1f, 0f, w, 0f, 1f, 0f),
                SKEncodedOrigin.BottomRight => (-1f, 0f, w, 0f, -1f, h),
                SKEncodedOrigin.BottomLeft => (1f, 0f, 0f, 0f, -1f, h),
                SKEncodedOrigin.LeftTop => (0f, 1f, 0f, 1f, 0f, 0f),
                SKEncodedOrigin.RightTop => (0f, -1f, h, 1f, 0f, 0f),
                SKEncodedOrigin.RightBottom => (0f, -1f, h, -1f, 0f, w),
                SKEncodedOrigin.LeftBottom => (0f, 1f, 0f, -1f, 0f, w),
                _ => (1f, 0f, 0f, 0f, 1f, 0f),
            };
            using var canvas = new SKCanvas(dst);
            canvas.Clear(SKColors.Transparent);
            var m = new SKMatrix(a, b, c, d, e, f, 0, 0, 1);
            canvas.SetMatrix(in m);
            using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
            canvas.DrawBitmap(src, 0, 0, paint);
            return dst;
        }
    }
}
