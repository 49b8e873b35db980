/*
 * Decodes image files into GDI+ bitmaps sized to a display box, running the asynchronous Windows
 * BitmapDecoder pipeline synchronously. Non-RAW files go straight through DecodeFileSync. RAW
 * files are tried the same way first; if that fails, the embedded JPEG from RawEmbeddedJpeg is
 * decoded from memory with EXIF ignored and then rotated by its orientation value. Both sync
 * wrappers turn other exceptions into PreviewDecodeException through Classify, which separates a
 * missing codec from damaged data. ImageMetaInfo holds file, camera, location and AI-generation
 * metadata and exposes two summary flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using VelteRix.Prototype.Services.Imaging;

#nullable enable
namespace VelteRix.Prototype.Services.Imaging;

internal static class ImageDecoder
{
	/// <summary>
	/// Classify reports a COMException with this HResult as reason "codec". It reports every other
	/// exception as "damaged".
	/// </summary>
	private const int CodecMissingHResult = -2003292336;

	/// <summary>
	/// A maxScale of 1.0 means the image is only ever shrunk to fit the box, never enlarged.
	/// </summary>
	public static PreviewImage Decode(string path, int boxW, int boxH, bool full = false)
	{
		return DecodeCore(path, boxW, boxH, full, 1.0);
	}

	/// <summary>
	/// maxScale is clamped to at least 1, so fitting inside the box is never limited below native
	/// size. For example, maxScale 2 lets a 400x300 image fill an 800x600 box.
	/// </summary>
	public static PreviewImage DecodeDisplay(string path, int boxW, int boxH, bool full, float maxScale)
	{
		return DecodeCore(path, boxW, boxH, full, Math.Max(1.0, maxScale));
	}

	private static PreviewImage DecodeCore(string path, int boxW, int boxH, bool full, double maxScale)
	{
		Stopwatch stopwatch = Stopwatch.StartNew();
		string ext = PreviewFormats.ExtUpper(path);
		// Clamping the box to at least 1 keeps the fit scale, and so the target size, above zero.
		boxW = Math.Max(1, boxW);
		boxH = Math.Max(1, boxH);
		if (!PreviewFormats.IsRaw(path))
		{
			(Bitmap Bmp, int Width, int Height, bool UsedHalfSize) decoded = DecodeFileSync(path, boxW, boxH, full, respectExif: true, maxScale);
			Bitmap bmp = decoded.Bmp;
			int width = decoded.Width;
			int height = decoded.Height;
			bool usedHalfSize = decoded.UsedHalfSize;
			return new PreviewImage(bmp, width, height, ext, rawEmbedded: false, PreviewFormats.IsGif(path), usedHalfSize, full, stopwatch.ElapsedMilliseconds);
		}
		// Holds the direct-decode failure so it can be rethrown when the RAW has no embedded
		// preview.
		PreviewDecodeException? rawError = null;
		try
		{
			(Bitmap Bmp, int Width, int Height, bool UsedHalfSize) rawDecoded = DecodeFileSync(path, boxW, boxH, full, respectExif: true, maxScale);
			Bitmap rawBmp = rawDecoded.Bmp;
			int rawWidth = rawDecoded.Width;
			int rawHeight = rawDecoded.Height;
			bool rawUsedHalfSize = rawDecoded.UsedHalfSize;
			return new PreviewImage(rawBmp, rawWidth, rawHeight, "RAW", rawEmbedded: false, isGif: false, rawUsedHalfSize, full, stopwatch.ElapsedMilliseconds);
		}
		catch (PreviewDecodeException caught)
		{
			rawError = caught;
		}
		byte[] embedded = RawEmbeddedJpeg.Extract(path, out var orientation);
		if (embedded == null)
		{
			throw rawError ?? new PreviewDecodeException("damaged", ext, "RAW 里找不到内嵌预览");
		}
		// Orientations 5 to 8 include a quarter turn, so the box is swapped before decoding. With
		// an 800x600 box and orientation 6, the JPEG is fitted to 600x800 and becomes landscape
		// after rotation.
		bool swapped = orientation >= 5 && orientation <= 8;
		int embeddedBoxW = (swapped ? boxH : boxW);
		int embeddedBoxH = (swapped ? boxW : boxH);
		(Bitmap Bmp, int Width, int Height, bool UsedHalfSize) embeddedDecoded = DecodeBytesSync(embedded, embeddedBoxW, embeddedBoxH, full, ext, maxScale);
		Bitmap embeddedBmp = embeddedDecoded.Bmp;
		int embeddedWidth = embeddedDecoded.Width;
		int embeddedHeight = embeddedDecoded.Height;
		bool embeddedUsedHalfSize = embeddedDecoded.UsedHalfSize;
		ApplyOrientation(embeddedBmp, orientation);
		// The decoder reported the unrotated size because EXIF was ignored, so the dimensions are
		// swapped to match the rotated bitmap.
		int finalWidth = (swapped ? embeddedHeight : embeddedWidth);
		int finalHeight = (swapped ? embeddedWidth : embeddedHeight);
		return new PreviewImage(embeddedBmp, finalWidth, finalHeight, "RAW", rawEmbedded: true, isGif: false, embeddedUsedHalfSize, full, stopwatch.ElapsedMilliseconds);
	}

	/// <summary>
	/// Blocks on the async pipeline. Because every await uses ConfigureAwait(false), this does not
	/// depend on the caller's synchronization context. A PreviewDecodeException is rethrown as is
	/// so its specific reason is kept.
	/// </summary>
	private static (Bitmap Bmp, int Width, int Height, bool UsedHalfSize) DecodeFileSync(string path, int boxW, int boxH, bool full, bool respectExif, double maxScale)
	{
		string ext = PreviewFormats.ExtUpper(path);
		try
		{
			return DecodeFileAsync(path, boxW, boxH, full, respectExif, ext, maxScale).GetAwaiter().GetResult();
		}
		catch (PreviewDecodeException)
		{
			throw;
		}
		catch (Exception ex)
		{
			throw Classify(ex, path, ext);
		}
	}

	/// <summary>
	/// respectExif is false because ApplyOrientation rotates the result afterwards. The empty path
	/// makes Classify fall back to ext as the codec kind.
	/// </summary>
	private static (Bitmap Bmp, int Width, int Height, bool UsedHalfSize) DecodeBytesSync(byte[] bytes, int boxW, int boxH, bool full, string ext, double maxScale)
	{
		try
		{
			using MemoryStream stream = new MemoryStream(bytes, writable: false);
			using IRandomAccessStream randomAccessStream = stream.AsRandomAccessStream();
			return DecodeStreamAsync(randomAccessStream, boxW, boxH, full, respectExif: false, ext, maxScale).GetAwaiter().GetResult();
		}
		catch (PreviewDecodeException)
		{
			throw;
		}
		catch (Exception ex)
		{
			throw Classify(ex, "", ext);
		}
	}

	private static async Task<(Bitmap Bmp, int Width, int Height, bool UsedHalfSize)> DecodeFileAsync(string path, int boxW, int boxH, bool full, bool respectExif, string ext, double maxScale)
	{
		// Relative paths are resolved against the current directory before the StorageFile lookup.
		StorageFile storageFile = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)).AsTask().ConfigureAwait(continueOnCapturedContext: false);
		IRandomAccessStreamWithContentType stream = await storageFile.OpenReadAsync().AsTask().ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			return await DecodeStreamAsync(stream, boxW, boxH, full, respectExif, ext, maxScale).ConfigureAwait(continueOnCapturedContext: false);
		}
		finally
		{
			((IDisposable)stream)?.Dispose();
		}
	}

	private static async Task<(Bitmap Bmp, int Width, int Height, bool UsedHalfSize)> DecodeStreamAsync(IRandomAccessStream stream, int boxW, int boxH, bool full, bool respectExif, string ext, double maxScale)
	{
		BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream).AsTask().ConfigureAwait(continueOnCapturedContext: false);
		uint ow = (respectExif ? decoder.OrientedPixelWidth : decoder.PixelWidth);
		uint oh = (respectExif ? decoder.OrientedPixelHeight : decoder.PixelHeight);
		if (ow == 0 || oh == 0)
		{
			throw new PreviewDecodeException("damaged", ext, "尺寸为 0");
		}
		bool usedVeryBig = false;
		double scale;
		// In full mode the image keeps its native size, halved when it has more than 1e8 pixels:
		// 12000x9000 (1.08e8) becomes 6000x4500. In fit mode the scale is the smaller box ratio,
		// capped by maxScale: 4000x3000 in an 800x800 box gives min(0.2, 0.267) = 0.2, so 800x600.
		if (full)
		{
			usedVeryBig = (double)ow * (double)oh > 1E+08;
			scale = (usedVeryBig ? 0.5 : 1.0);
		}
		else
		{
			scale = Math.Min(maxScale, Math.Min((double)boxW / (double)ow, (double)boxH / (double)oh));
		}
		uint targetW = (uint)Math.Max(1.0, Math.Round((double)ow * scale));
		uint targetH = (uint)Math.Max(1.0, Math.Round((double)oh * scale));
		// When enlarging, the decoder outputs native pixels and UpscaleBicubic produces the target
		// size. At scale 2, a 400x300 decode becomes 800x600.
		bool upscale = !full && scale > 1.0;
		uint decodeW = (upscale ? ow : targetW);
		uint decodeH = (upscale ? oh : targetH);
		// The BitmapTransform size applies to the stored frame before rotation, so width and
		// height are passed swapped when EXIF turns the image a quarter.
		bool swapAxes = respectExif && decoder.PixelWidth != decoder.OrientedPixelWidth;
		BitmapTransform transform = new BitmapTransform
		{
			ScaledWidth = (swapAxes ? decodeH : decodeW),
			ScaledHeight = (swapAxes ? decodeW : decodeH),
			InterpolationMode = BitmapInterpolationMode.Fant
		};
		ExifOrientationMode orientationMode = (respectExif ? ExifOrientationMode.RespectExifOrientation : ExifOrientationMode.IgnoreExifOrientation);
		// Premultiplied BGRA8 matches the byte layout of Format32bppPArgb, so the buffer can be
		// copied directly into the locked bitmap.
		byte[] pixels = (await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform, orientationMode, ColorManagementMode.ColorManageToSRgb).AsTask().ConfigureAwait(continueOnCapturedContext: false)).DetachPixelData();
		Bitmap bitmap = new Bitmap((int)decodeW, (int)decodeH, PixelFormat.Format32bppPArgb);
		BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, (int)decodeW, (int)decodeH), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
		try
		{
			// The copy is capped at the smaller of the pixel buffer and the locked region, so it
			// never reads or writes past either.
			int byteCount = Math.Min(pixels.Length, bitmapData.Stride * bitmapData.Height);
			Marshal.Copy(pixels, 0, bitmapData.Scan0, byteCount);
		}
		finally
		{
			bitmap.UnlockBits(bitmapData);
		}
		// The native-size intermediate bitmap is disposed once the enlarged copy exists.
		// UsedHalfSize is false here because upscaling only happens outside full mode.
		if (upscale)
		{
			using Bitmap src = bitmap;
			return (Bmp: UpscaleBicubic(src, (int)targetW, (int)targetH), Width: (int)ow, Height: (int)oh, UsedHalfSize: false);
		}
		// Width and Height are the source's oriented dimensions, not those of the possibly smaller
		// bitmap.
		return (Bmp: bitmap, Width: (int)ow, Height: (int)oh, UsedHalfSize: usedVeryBig);
	}

	/// <summary>
	/// SourceCopy writes the source pixels, alpha included, instead of blending them onto the new
	/// transparent bitmap.
	/// </summary>
	private static Bitmap UpscaleBicubic(Bitmap src, int w, int h)
	{
		Bitmap bitmap = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
		using Graphics graphics = Graphics.FromImage(bitmap);
		graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
		graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
		graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
		graphics.DrawImage(src, new Rectangle(0, 0, w, h), new Rectangle(0, 0, src.Width, src.Height), GraphicsUnit.Pixel);
		return bitmap;
	}

	private static PreviewDecodeException Classify(Exception ex, string path, string ext)
	{
		COMException? comException = ex as COMException;
		bool codecMissing = comException != null && comException.HResult == CodecMissingHResult;
		string reason = (codecMissing ? "codec" : "damaged");
		// With a known path the codec kind comes from PreviewFormats.CodecKind. For in-memory
		// bytes it falls back to ext.
		string codecKind = (string.IsNullOrEmpty(path) ? ext : PreviewFormats.CodecKind(path));
		return new PreviewDecodeException(reason, codecMissing ? codecKind : ext, ex.Message);
	}

	/// <summary>
	/// Rotates the bitmap in place. Values outside 2 to 8, including 1 and 0, leave it untouched.
	/// </summary>
	private static void ApplyOrientation(Bitmap bmp, int orientation)
	{
		RotateFlipType rotateFlip;
		switch (orientation)
		{
		case 2:
			rotateFlip = RotateFlipType.RotateNoneFlipX;
			break;
		case 3:
			rotateFlip = RotateFlipType.Rotate180FlipNone;
			break;
		case 4:
			rotateFlip = RotateFlipType.Rotate180FlipX;
			break;
		case 5:
			rotateFlip = RotateFlipType.Rotate90FlipX;
			break;
		case 6:
			rotateFlip = RotateFlipType.Rotate90FlipNone;
			break;
		case 7:
			rotateFlip = RotateFlipType.Rotate270FlipX;
			break;
		case 8:
			rotateFlip = RotateFlipType.Rotate270FlipNone;
			break;
		default:
			rotateFlip = RotateFlipType.RotateNoneFlipNone;
			break;
		}
		RotateFlipType value = rotateFlip;
		if (value != RotateFlipType.RotateNoneFlipNone)
		{
			bmp.RotateFlip(value);
		}
	}
}

internal sealed class ImageMetaInfo
{
	public string Path = "";

	public string Format = "";

	public long FileSize;

	public string ColorProfile = "";

	public string HostUrl = "";

	public string ReferrerUrl = "";

	public string Make = "";

	public string Model = "";

	public string Lens = "";

	public double FocalMm;

	public double FNumber;

	public double ExposureSec;

	public double ExposureBias;

	public bool HasBias;

	public int Iso;

	public int WhiteBalance = -1;

	public int Metering = -1;

	public DateTime? Taken;

	public double? Lat;

	public double? Lon;

	public string AiSource = "";

	public string AiPrompt = "";

	public string AiNegative = "";

	public string AiRaw = "";

	public string AiWorkflowJson = "";

	/// <summary>
	/// The list reference is readonly but its contents are not. Its ordered pairs allow repeated
	/// keys.
	/// </summary>
	public readonly List<KeyValuePair<string, string>> AiParams = new List<KeyValuePair<string, string>>();

	public DateTime Modified;

	public DateTime Created;

	public string UserComment = "";

	public bool AiMarker;

	public bool C2pa;

	/// <summary>
	/// True when any one of make, model, a positive focal length or a positive ISO is present.
	/// </summary>
	public bool HasCamera
	{
		get
		{
			if (Make.Length <= 0 && Model.Length <= 0 && !(FocalMm > 0.0))
			{
				return Iso > 0;
			}
			return true;
		}
	}

	/// <summary>
	/// Only AiSource or AiPrompt count. Negative prompt, raw text or parameters alone do not make
	/// this true.
	/// </summary>
	public bool HasAi
	{
		get
		{
			if (AiSource.Length <= 0)
			{
				return AiPrompt.Length > 0;
			}
			return true;
		}
	}
}
