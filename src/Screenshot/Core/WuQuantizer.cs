/*
 * Reduces a 32-bit bitmap to at most 256 colors plus one palette index per pixel. Quantize builds
 * a 33×33×33 histogram of 5-bit-per-channel bins holding counts, channel sums and squared sums,
 * and ComputeMoments turns it into cumulative sums. It then repeatedly splits the box with the
 * largest variance at the plane that lowers it most, until 256 boxes exist or none can be split.
 * Each box's mean color becomes a palette entry, and Mark writes its index into _tag for every bin
 * it covers, so mapping a pixel, with or without error diffusion, is a table lookup. The moment
 * arrays are instance fields cleared and reused per call, so an instance serves one Quantize call
 * at a time.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace VelteRix.Prototype.Screenshot.Core;

/// <summary>
/// Xiaolin Wu color quantizer for GDI+ Bitmaps
/// with optional Floyd-Steinberg dithering.
/// </summary>
public sealed class WuQuantizer
{
    private const int MaxColors = 256;
    /// <summary>
    /// Bins 1..32 per channel plus a zero slot at index 0, which the cumulative sums read as their
    /// empty lower boundary.
    /// </summary>
    private const int IndexCount = (32 + 1) * (32 + 1) * (32 + 1); // 33 * 33 * 33 = 35937

    /// <summary>
    /// Per-bin pixel count (_vwt), red, green and blue sums (_vmr, _vmg, _vmb) and sum of squared
    /// channel values (_m2); after ComputeMoments each holds cumulative totals instead.
    /// </summary>
    private readonly long[] _vwt = new long[IndexCount];
    private readonly long[] _vmr = new long[IndexCount];
    private readonly long[] _vmg = new long[IndexCount];
    private readonly long[] _vmb = new long[IndexCount];
    private readonly float[] _m2 = new float[IndexCount];
    /// <summary>
    /// Maps every bin to the palette index of the box containing it; Mark fills it.
    /// </summary>
    private readonly byte[] _tag = new byte[IndexCount];

    /// <summary>
    /// Squares of 0..255, looked up per channel when accumulating _m2.
    /// </summary>
    private readonly float[] _table = new float[256];

    public WuQuantizer()
    {
        for (int i = 0; i < 256; i++)
        {
            _table[i] = i * i;
        }
    }

    /// <summary>
    /// Bounds are half-open: a box covers bins r0+1..r1, and likewise for g and b; vol is the bin
    /// count that Cut sets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Box
    {
        public int r0;
        public int r1;
        public int g0;
        public int g1;
        public int b0;
        public int b1;
        public int vol;
    }

    private enum Direction : byte
    {
        Red = 2,
        Green = 1,
        Blue = 0
    }

    /// <summary>
    /// Extract an indexed palette of up to 256 colors and map an indexed pixel buffer
    /// using Xiaolin Wu's algorithm.
    /// </summary>
    public (byte[] IndexedPixels, byte[] Palette) Quantize(Bitmap bmp, bool enableDithering = true)
    {
        int width = bmp.Width;
        int height = bmp.Height;
        // The indexed output holds one byte per pixel, row after row without padding.
        int pixelCount = width * height;

        // Clear moments array
        Array.Clear(_vwt, 0, IndexCount);
        Array.Clear(_vmr, 0, IndexCount);
        Array.Clear(_vmg, 0, IndexCount);
        Array.Clear(_vmb, 0, IndexCount);
        Array.Clear(_m2, 0, IndexCount);
        Array.Clear(_tag, 0, IndexCount);

        // Read-only lock for all passes
        BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        // The lock requests premultiplied 32-bit ARGB, so every pass reads 4-byte pixels whatever
        // the source format, and the finally block releases the lock even if a pass throws.
        try
        {
            BuildHistogram(data, width, height);
            ComputeMoments();

            Box[] cubes = new Box[MaxColors];
            // The first box spans the whole cube, bins 1..32 on each axis.
            cubes[0].r0 = cubes[0].g0 = cubes[0].b0 = 0;
            cubes[0].r1 = cubes[0].g1 = cubes[0].b1 = 32;

            // vv holds each box's variance; the box with the largest one is split next.
            float[] vv = new float[MaxColors];
            int next = 0;
            int i;
            for (i = 1; i < MaxColors; i++)
            {
                // Cut shrinks cubes[next] to its lower part and writes the upper part into
                // cubes[i].
                if (Cut(ref cubes[next], ref cubes[i]))
                {
                    // Single-bin boxes get variance 0, so they are never picked again.
                    vv[next] = cubes[next].vol > 1 ? Var(cubes[next]) : 0.0f;
                    vv[i] = cubes[i].vol > 1 ? Var(cubes[i]) : 0.0f;
                }
                else
                {
                    // A failed split zeroes that box's variance and decrements i, so the same slot
                    // is retried with another box.
                    vv[next] = 0.0f;
                    i--;
                }

                next = 0;
                float temp = vv[0];
                for (int k = 1; k <= i; k++)
                {
                    if (vv[k] > temp)
                    {
                        temp = vv[k];
                        next = k;
                    }
                }

                // When no box has positive variance, i++ turns the last used index into the box
                // count. For example, if the first split fails, i drops to 0, every variance is 0,
                // and the palette has 1 color; a loop that runs to the end leaves i at 256.
                if (temp <= 0.0f)
                {
                    i++;
                    break;
                }
            }

            int paletteColors = i;

            // Always 768 bytes, three per entry; entries past paletteColors stay black.
            byte[] palette = new byte[MaxColors * 3];
            for (int k = 0; k < paletteColors; k++)
            {
                // The boxes partition the cube, so after this loop every bin has a valid tag,
                // including bins that no sampled pixel fell in.
                Mark(cubes[k], k);
                long weight = Vol(cubes[k], _vwt);
                // The palette color is the box's integer mean: weight 4 with red sum 600 gives red
                // 150. A zero-weight box leaves its entry black.
                if (weight > 0)
                {
                    palette[k * 3 + 0] = (byte)Math.Clamp(Vol(cubes[k], _vmr) / weight, 0, 255);
                    palette[k * 3 + 1] = (byte)Math.Clamp(Vol(cubes[k], _vmg) / weight, 0, 255);
                    palette[k * 3 + 2] = (byte)Math.Clamp(Vol(cubes[k], _vmb) / weight, 0, 255);
                }
            }

            byte[] indexedPixels = new byte[pixelCount];
            // Both mapping paths read the same locked data and fill indexedPixels completely.
            if (enableDithering)
            {
                MapPixelsWithDithering(data, width, height, palette, indexedPixels);
            }
            else
            {
                MapPixelsDirect(data, width, height, indexedPixels);
            }

            return (indexedPixels, palette);
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }

    private void BuildHistogram(BitmapData data, int width, int height)
    {
        int stride = data.Stride;
        nint ptr = data.Scan0;

        // Sub-sampling step: 1 for < 1.5M pixels (exact), up to 2 for larger frames to save CPU
        int step = (width * height > 1500000) ? 2 : 1;

        // Above 1.5 million pixels, only every second row and column is sampled: 1920×1080
        // (2,073,600 pixels) uses a quarter of its pixels. Mapping still visits every pixel.
        for (int y = 0; y < height; y += step)
        {
            int rowOffset = y * stride;
            for (int x = 0; x < width; x += step)
            {
                // Pixel x starts 4 bytes per pixel into the row; read as a little-endian int, the
                // bytes run A, R, G, B from high to low.
                int argb = Marshal.ReadInt32(ptr, rowOffset + (x << 2));

                int r = (argb >> 16) & 0xFF;
                int g = (argb >> 8) & 0xFF;
                int b = argb & 0xFF;

                // Shifting to 5 bits and adding 1 keeps bins in 1..32: red 200 becomes 25, then
                // bin 26.
                int inr = (r >> 3) + 1;
                int ing = (g >> 3) + 1;
                int inb = (b >> 3) + 1;

                int ind = GetIndex(inr, ing, inb);
                _vwt[ind]++;
                _vmr[ind] += r;
                _vmg[ind] += g;
                _vmb[ind] += b;
                _m2[ind] += _table[r] + _table[g] + _table[b];
            }
        }
    }

    /// <summary>
    /// Flattens (r, g, b) to 1089r + 33g + b, since r&lt;&lt;10 + r&lt;&lt;6 + r = 1089r = 33²r;
    /// for example, (1,1,1) gives 1123.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int GetIndex(int r, int g, int b) => (r << 10) + (r << 6) + r + (g << 5) + g + b;

    /// <summary>
    /// Rewrites each histogram in place as a 3D prefix sum, so the entry at (r,g,b) totals every
    /// bin with all coordinates at most r, g and b. line sums along blue, the area arrays add those
    /// lines over green for the current red, and ind2, 1089 entries back, adds the same g and b
    /// from red r−1. Index 0 on any axis stays zero.
    /// </summary>
    private void ComputeMoments()
    {
        long[] area2 = new long[33];
        long[] area1 = new long[33];
        long[] area0 = new long[33];
        long[] areast1 = new long[33];
        float[] areast = new float[33];

        for (int r = 1; r <= 32; r++)
        {
            Array.Clear(area2, 0, 33);
            Array.Clear(area1, 0, 33);
            Array.Clear(area0, 0, 33);
            Array.Clear(areast1, 0, 33);
            Array.Clear(areast, 0, 33);

            for (int g = 1; g <= 32; g++)
            {
                long line = 0, lineR = 0, lineG = 0, lineB = 0;
                float lineSq = 0.0f;

                for (int b = 1; b <= 32; b++)
                {
                    int ind1 = GetIndex(r, g, b);

                    line += _vwt[ind1];
                    lineR += _vmr[ind1];
                    lineG += _vmg[ind1];
                    lineB += _vmb[ind1];
                    lineSq += _m2[ind1];

                    // area0 carries counts, area1, area2 and areast1 carry red, green and blue
                    // sums, and areast carries squares.
                    area0[b] += line;
                    area1[b] += lineR;
                    area2[b] += lineG;
                    areast1[b] += lineB;
                    areast[b] += lineSq;

                    int ind2 = ind1 - 33 * 33;
                    _vwt[ind1] = _vwt[ind2] + area0[b];
                    _vmr[ind1] = _vmr[ind2] + area1[b];
                    _vmg[ind1] = _vmg[ind2] + area2[b];
                    _vmb[ind1] = _vmb[ind2] + areast1[b];
                    _m2[ind1] = _m2[ind2] + areast[b];
                }
            }
        }
    }

    /// <summary>
    /// Inclusion–exclusion over the eight corners of the prefix sums gives the total over bins
    /// (r0,r1]×(g0,g1]×(b0,b1].
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static long Vol(Box cube, long[] mmt)
    {
        return (mmt[GetIndex(cube.r1, cube.g1, cube.b1)]
              - mmt[GetIndex(cube.r1, cube.g1, cube.b0)]
              - mmt[GetIndex(cube.r1, cube.g0, cube.b1)]
              + mmt[GetIndex(cube.r1, cube.g0, cube.b0)]
              - mmt[GetIndex(cube.r0, cube.g1, cube.b1)]
              + mmt[GetIndex(cube.r0, cube.g1, cube.b0)]
              + mmt[GetIndex(cube.r0, cube.g0, cube.b1)]
              - mmt[GetIndex(cube.r0, cube.g0, cube.b0)]);
    }

    /// <summary>
    /// Same corner sum as the long overload, for the float squared-sum array.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Vol(Box cube, float[] mmt)
    {
        return (mmt[GetIndex(cube.r1, cube.g1, cube.b1)]
              - mmt[GetIndex(cube.r1, cube.g1, cube.b0)]
              - mmt[GetIndex(cube.r1, cube.g0, cube.b1)]
              + mmt[GetIndex(cube.r1, cube.g0, cube.b0)]
              - mmt[GetIndex(cube.r0, cube.g1, cube.b1)]
              + mmt[GetIndex(cube.r0, cube.g1, cube.b0)]
              + mmt[GetIndex(cube.r0, cube.g0, cube.b1)]
              - mmt[GetIndex(cube.r0, cube.g0, cube.b0)]);
    }

    /// <summary>
    /// The four corner terms of Vol on the lower face in dir; they do not depend on the cut
    /// position, so Maximize computes them once per axis.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static long Bottom(Box cube, Direction dir, long[] mmt)
    {
        return dir switch
        {
            Direction.Red => -mmt[GetIndex(cube.r0, cube.g1, cube.b1)]
                             + mmt[GetIndex(cube.r0, cube.g1, cube.b0)]
                             + mmt[GetIndex(cube.r0, cube.g0, cube.b1)]
                             - mmt[GetIndex(cube.r0, cube.g0, cube.b0)],

            Direction.Green => -mmt[GetIndex(cube.r1, cube.g0, cube.b1)]
                               + mmt[GetIndex(cube.r1, cube.g0, cube.b0)]
                               + mmt[GetIndex(cube.r0, cube.g0, cube.b1)]
                               - mmt[GetIndex(cube.r0, cube.g0, cube.b0)],

            _ => -mmt[GetIndex(cube.r1, cube.g1, cube.b0)]
                 + mmt[GetIndex(cube.r1, cube.g0, cube.b0)]
                 + mmt[GetIndex(cube.r0, cube.g1, cube.b0)]
                 - mmt[GetIndex(cube.r0, cube.g0, cube.b0)]
        };
    }

    /// <summary>
    /// The other four corner terms, with the upper bound in dir replaced by pos; Bottom plus Top
    /// gives the total of the sub-box ending at pos, for Red the box (r0,pos]×(g0,g1]×(b0,b1].
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static long Top(Box cube, Direction dir, int pos, long[] mmt)
    {
        return dir switch
        {
            Direction.Red => mmt[GetIndex(pos, cube.g1, cube.b1)]
                             - mmt[GetIndex(pos, cube.g1, cube.b0)]
                             - mmt[GetIndex(pos, cube.g0, cube.b1)]
                             + mmt[GetIndex(pos, cube.g0, cube.b0)],

            Direction.Green => mmt[GetIndex(cube.r1, pos, cube.b1)]
                               - mmt[GetIndex(cube.r1, pos, cube.b0)]
                               - mmt[GetIndex(cube.r0, pos, cube.b1)]
                               + mmt[GetIndex(cube.r0, pos, cube.b0)],

            _ => mmt[GetIndex(cube.r1, cube.g1, pos)]
                 - mmt[GetIndex(cube.r1, cube.g0, pos)]
                 - mmt[GetIndex(cube.r0, cube.g1, pos)]
                 + mmt[GetIndex(cube.r0, cube.g0, pos)]
        };
    }

    /// <summary>
    /// Sum of squares minus the squared channel sums over the count, which is the box's total
    /// squared distance from its mean color; an empty box returns 0.
    /// </summary>
    private float Var(Box cube)
    {
        float dr = Vol(cube, _vmr);
        float dg = Vol(cube, _vmg);
        float db = Vol(cube, _vmb);
        float xx = Vol(cube, _m2);
        long hypotenuse = Vol(cube, _vwt);

        return hypotenuse == 0 ? 0.0f : xx - (dr * dr + dg * dg + db * db) / hypotenuse;
    }

    /// <summary>
    /// Tries each plane i from first to last−1, splitting the box into a lower part ending at i and
    /// the rest, and scores sum²/count for both halves. Because the total of squares is fixed, the
    /// largest score means the smallest combined variance. Planes that leave either half empty are
    /// skipped, and cut stays −1 if no plane scores above 0.
    /// </summary>
    private float Maximize(Box cube, Direction dir, int first, int last, out int cut, long wholeR, long wholeG, long wholeB, long wholeW)
    {
        long baseR = Bottom(cube, dir, _vmr);
        long baseG = Bottom(cube, dir, _vmg);
        long baseB = Bottom(cube, dir, _vmb);
        long baseW = Bottom(cube, dir, _vwt);

        float max = 0.0f;
        cut = -1;

        for (int i = first; i < last; i++)
        {
            long halfR = baseR + Top(cube, dir, i, _vmr);
            long halfG = baseG + Top(cube, dir, i, _vmg);
            long halfB = baseB + Top(cube, dir, i, _vmb);
            long halfW = baseW + Top(cube, dir, i, _vwt);

            if (halfW == 0)
            {
                continue;
            }

            float temp = (float)halfR * halfR + (float)halfG * halfG + (float)halfB * halfB;
            temp /= halfW;

            long compR = wholeR - halfR;
            long compG = wholeG - halfG;
            long compB = wholeB - halfB;
            long compW = wholeW - halfW;

            if (compW != 0)
            {
                temp += ((float)compR * compR + (float)compG * compG + (float)compB * compB) / compW;

                if (temp > max)
                {
                    max = temp;
                    cut = i;
                }
            }
        }

        return max;
    }

    private bool Cut(ref Box set1, ref Box set2)
    {
        long wholeR = Vol(set1, _vmr);
        long wholeG = Vol(set1, _vmg);
        long wholeB = Vol(set1, _vmb);
        long wholeW = Vol(set1, _vwt);

        // first is the lower bound plus 1 and last is exclusive, so each half keeps at least one
        // bin along the axis.
        float maxR = Maximize(set1, Direction.Red, set1.r0 + 1, set1.r1, out int cutR, wholeR, wholeG, wholeB, wholeW);
        float maxG = Maximize(set1, Direction.Green, set1.g0 + 1, set1.g1, out int cutG, wholeR, wholeG, wholeB, wholeW);
        float maxB = Maximize(set1, Direction.Blue, set1.b0 + 1, set1.b1, out int cutB, wholeR, wholeG, wholeB, wholeW);

        Direction dir;
        // Ties favor red, then green.
        if (maxR >= maxG && maxR >= maxB)
        {
            dir = Direction.Red;
            if (cutR < 0)
            {
                return false;
            }
        }
        else if (maxG >= maxR && maxG >= maxB)
        {
            dir = Direction.Green;
            if (cutG < 0)
            {
                return false;
            }
        }
        else
        {
            dir = Direction.Blue;
            if (cutB < 0)
            {
                return false;
            }
        }

        // set2 takes the upper part from the cut to set1's old upper bounds: cutting red bounds
        // (0,32] at 16 leaves set1 at (0,16] and set2 at (16,32].
        set2.r1 = set1.r1;
        set2.g1 = set1.g1;
        set2.b1 = set1.b1;

        switch (dir)
        {
            case Direction.Red:
                set2.r0 = set1.r1 = cutR;
                set2.g0 = set1.g0;
                set2.b0 = set1.b0;
                break;

            case Direction.Green:
                set2.g0 = set1.g1 = cutG;
                set2.r0 = set1.r0;
                set2.b0 = set1.b0;
                break;

            case Direction.Blue:
                set2.b0 = set1.b1 = cutB;
                set2.r0 = set1.r0;
                set2.g0 = set1.g0;
                break;
        }

        // vol is the bin count; either half of that first red split has 16×32×32 = 16384.
        set1.vol = (set1.r1 - set1.r0) * (set1.g1 - set1.g0) * (set1.b1 - set1.b0);
        set2.vol = (set2.r1 - set2.r0) * (set2.g1 - set2.g0) * (set2.b1 - set2.b0);
        return true;
    }

    /// <summary>
    /// Writes label into _tag for each bin of the half-open box; label stays below 256, so the byte
    /// cast keeps it intact.
    /// </summary>
    private void Mark(Box cube, int label)
    {
        for (int r = cube.r0 + 1; r <= cube.r1; r++)
        {
            for (int g = cube.g0 + 1; g <= cube.g1; g++)
            {
                for (int b = cube.b0 + 1; b <= cube.b1; b++)
                {
                    _tag[GetIndex(r, g, b)] = (byte)label;
                }
            }
        }
    }

    /// <summary>
    /// Map pixels directly via cached tags without dithering.
    /// </summary>
    private void MapPixelsDirect(BitmapData data, int width, int height, byte[] indexedPixels)
    {
        int stride = data.Stride;
        nint ptr = data.Scan0;

        for (int y = 0; y < height; y++)
        {
            int rowOffset = y * stride;
            int idxRowOffset = y * width;

            for (int x = 0; x < width; x++)
            {
                // Same binning as BuildHistogram, so the tag lookup finds the box that covers this
                // color.
                int argb = Marshal.ReadInt32(ptr, rowOffset + (x << 2));

                int r = (argb >> 16) & 0xFF;
                int g = (argb >> 8) & 0xFF;
                int b = argb & 0xFF;

                int inr = (r >> 3) + 1;
                int ing = (g >> 3) + 1;
                int inb = (b >> 3) + 1;

                int ind = GetIndex(inr, ing, inb);
                indexedPixels[idxRowOffset + x] = _tag[ind];
            }
        }
    }

    /// <summary>
    /// Floyd-Steinberg dithering using two rolling row buffers.
    /// </summary>
    private void MapPixelsWithDithering(BitmapData data, int width, int height, byte[] palette, byte[] indexedPixels)
    {
        int stride = data.Stride;
        nint ptr = data.Scan0;

        // Length includes 2 boundary protection padding for off-edge diffusion (-1 and +1)
        int bufferWidth = width + 2;

        // cur* hold error carried into the row being mapped, and nxt* collect error for the row
        // below. Index p = x+1, with slots 0 and width+1 absorbing error pushed past the edges.
        short[] curR = new short[bufferWidth];
        short[] curG = new short[bufferWidth];
        short[] curB = new short[bufferWidth];

        short[] nxtR = new short[bufferWidth];
        short[] nxtG = new short[bufferWidth];
        short[] nxtB = new short[bufferWidth];

        for (int y = 0; y < height; y++)
        {
            // Clear next-row buffers at start of each row
            Array.Clear(nxtR, 0, bufferWidth);
            Array.Clear(nxtG, 0, bufferWidth);
            Array.Clear(nxtB, 0, bufferWidth);

            // The buffers swapped in as next at the end of the previous row were cleared above
            // before reuse.
            int rowOffset = y * stride;
            int idxRowOffset = y * width;

            for (int x = 0; x < width; x++)
            {
                int argb = Marshal.ReadInt32(ptr, rowOffset + (x << 2));

                int origB = argb & 0xFF;
                int origG = (argb >> 8) & 0xFF;
                int origR = (argb >> 16) & 0xFF;

                int p = x + 1; // Offset index mapping into padded buffers

                // 1. Add propagated error
                int curvR = Math.Clamp(origR + curR[p], 0, 255);
                // Clamping after adding the error keeps the bin lookup inside 1..32.
                int curvG = Math.Clamp(origG + curG[p], 0, 255);
                int curvB_val = Math.Clamp(origB + curB[p], 0, 255);

                // 2. Direct precalculated Wu tag lookup (O(1))
                int ind = GetIndex((curvR >> 3) + 1, (curvG >> 3) + 1, (curvB_val >> 3) + 1);
                // Uses the tag of the box containing the adjusted color rather than searching for
                // the nearest palette entry.
                byte idx = _tag[ind];
                indexedPixels[idxRowOffset + x] = idx;

                // 3. Quantization error
                int palR = palette[idx * 3 + 0];
                int palG = palette[idx * 3 + 1];
                int palB = palette[idx * 3 + 2];

                // Signed error in −255..255. An error of 10 sends 70>>4 = 4 right, 30>>4 = 1
                // down-left, 50>>4 = 3 down and 10>>4 = 0 down-right, 8 of 10 in total; shifts
                // floor negative values, so −5 sends −3 right.
                int errR = curvR - palR;
                int errG = curvG - palG;
                int errB = curvB_val - palB;

                // 4. Floyd-Steinberg diffusion weights (7/16, 3/16, 5/16, 1/16)
                curR[p + 1] += (short)((errR * 7) >> 4);
                curG[p + 1] += (short)((errG * 7) >> 4);
                curB[p + 1] += (short)((errB * 7) >> 4);

                // For x = 0, p−1 lands in the left padding slot and is never read as a pixel.
                nxtR[p - 1] += (short)((errR * 3) >> 4);
                nxtG[p - 1] += (short)((errG * 3) >> 4);
                nxtB[p - 1] += (short)((errB * 3) >> 4);

                nxtR[p] += (short)((errR * 5) >> 4);
                nxtG[p] += (short)((errG * 5) >> 4);
                nxtB[p] += (short)((errB * 5) >> 4);

                nxtR[p + 1] += (short)(errR >> 4);
                nxtG[p + 1] += (short)(errG >> 4);
                nxtB[p + 1] += (short)(errB >> 4);
            }

            // 5. Swap line buffers
            (curR, nxtR) = (nxtR, curR);
            (curG, nxtG) = (nxtG, curG);
            (curB, nxtB) = (nxtB, curB);
        }
    }
}
