/*
 * Writes frames as a looping animated GIF89a stream. Encode writes the header, a logical screen
 * sized from the first frame with no global color table, and a loop-count extension. For each
 * frame it quantizes the image to 256 colors with dithering, first redrawing it to the first
 * frame's size when it differs. It then writes a delay control block, an image descriptor with its
 * own 256-entry color table, and LZW data, and ends with the trailer byte.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace VelteRix.Prototype.Screenshot.Core;

/// <summary>
/// Multi-frame GIF89a encoder.
/// Uses Xiaolin Wu's quantizer with Floyd-Steinberg dithering and a local 256-color table per frame.
/// </summary>
public static class ZenithGifEncoder
{
    /// <summary>
    /// One quantizer per thread, reused across frames and calls so its large buffers are allocated
    /// once; threads never share an instance.
    /// </summary>
    [ThreadStatic]
    private static WuQuantizer? _threadQuantizer;

    /// <summary>
    /// Encodes a list of frames into the output stream as a GIF89a.
    /// </summary>
    public static void Encode(IReadOnlyList<Bitmap> frames, Stream outputStream, int delayMs = 100, int repeatCount = 0)
    {
        ArgumentNullException.ThrowIfNull(frames);
        ArgumentNullException.ThrowIfNull(outputStream);

        if (frames.Count == 0)
        {
            throw new ArgumentException("至少需要包含 1 帧画面。", nameof(frames));
        }

        // The first frame fixes the canvas size for every frame.
        int width = frames[0].Width;
        int height = frames[0].Height;

        using BinaryWriter writer = new(outputStream, Encoding.ASCII, leaveOpen: true);

        // ===================================================================
        // 1. Write Global GIF Headers
        // ===================================================================

        writer.Write("GIF89a"u8);

        // Logical screen width and height, little-endian as BinaryWriter writes them.
        writer.Write((ushort)width);
        writer.Write((ushort)height);

        // Packed field 0x70 means no global color table and color resolution 7 (8 bits), followed
        // by background index 0 and aspect ratio 0.
        writer.Write((byte)0x70);
        writer.Write((byte)0x00);
        writer.Write((byte)0x00);

        // The NETSCAPE2.0 application extension carries a 3-byte sub-block, id 1 then the loop
        // count, where 0 loops forever.
        writer.Write((byte)0x21);
        writer.Write((byte)0xFF);
        writer.Write((byte)0x0B);
        writer.Write("NETSCAPE2.0"u8);
        writer.Write((byte)0x03);
        writer.Write((byte)0x01);
        writer.Write((ushort)repeatCount);
        writer.Write((byte)0x00);

        // GIF delays count hundredths of a second: 100 ms gives 10, and anything under 20 ms gives
        // 1.
        int delayTime = Math.Max(1, delayMs / 10);

        // ===================================================================
        // 2. Process frames sequentially
        // ===================================================================

        for (int i = 0; i < frames.Count; i++)
        {
            Bitmap frame = frames[i];
            byte[] frameIndexedPixels;
            byte[] framePalette;

            // A mismatched frame is redrawn onto a temporary bitmap at the canvas size, which is
            // disposed once quantized.
            if (frame.Width != width || frame.Height != height)
            {
                using Bitmap resized = new(width, height, PixelFormat.Format32bppPArgb);
                using (Graphics g = Graphics.FromImage(resized))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.DrawImage(frame, 0, 0, width, height);
                }

                (frameIndexedPixels, framePalette) = QuantizeFrame(resized);
            }
            else
            {
                (frameIndexedPixels, framePalette) = QuantizeFrame(frame);
            }

            // A. Graphics Control Extension (0xF9)
            writer.Write((byte)0x21);
            writer.Write((byte)0xF9);
            writer.Write((byte)0x04);
            // Packed byte 0 means no disposal method and no transparent color; after the delay
            // come the unused transparent index and the block terminator.
            writer.Write((byte)0x00);
            writer.Write((ushort)delayTime);
            writer.Write((byte)0x00);
            writer.Write((byte)0x00);

            // B. Image Descriptor (0x2C)
            writer.Write((byte)0x2C);
            // Each frame covers the whole canvas from 0,0.
            writer.Write((ushort)0);
            writer.Write((ushort)0);
            writer.Write((ushort)width);
            writer.Write((ushort)height);
            writer.Write((byte)0x87); // Local Color Table of 256 colors
            // Always 768 bytes, matching the 256 entries that 0x87 declares.
            writer.Write(framePalette);
            // Flushes the writer so its bytes precede the LZW data written straight to
            // outputStream.
            writer.Flush();

            // C. LZW compressed image data
            CanonicalLzwEncoder lzw = new(width, height, frameIndexedPixels, 8);
            lzw.Encode(outputStream);

            outputStream.Flush();
        }

        // ===================================================================
        // 3. Render GIF File Trailer (0x3B)
        // ===================================================================
        writer.Write((byte)0x3B);
        // Leaves outputStream open, because the writer was created with leaveOpen.
        writer.Flush();
    }

    private static (byte[] IndexedPixels, byte[] Palette) QuantizeFrame(Bitmap bmp)
    {
        // Created on first use in each thread.
        _threadQuantizer ??= new WuQuantizer();
        return _threadQuantizer.Quantize(bmp, enableDithering: true);
    }
}
