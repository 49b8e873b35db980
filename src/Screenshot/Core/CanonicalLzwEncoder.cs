/*
 * Compresses palette-index pixels into the GIF image-data byte stream. Encode writes the minimum
 * code size, runs LZW over the pixels with codes packed low bit first by WriteCode, groups bytes
 * into sub-blocks through AddByte and FlushBlock, then writes the zero terminator. The bit buffer,
 * block buffer and output stream are instance fields reset at the start of each Encode call.
 */
namespace VelteRix.Prototype.Screenshot.Core;

/// <summary>
/// GIF 图像数据的标准变长 LZW 编码（GIF89a 规范附录 F）：先写最小码长字节，再写以 255 字节为限的数据子块，
/// 最后写 0 长度块结束。码长从 colorDepth + 1 位起，字典用满 4096 项时发清除码重新开始。
/// </summary>
public sealed class CanonicalLzwEncoder
{
    private const int MaxBits = 12;
    private const int MaxCodes = 1 << MaxBits;

    private readonly byte[] _pixels;
    private readonly int _pixelCount;
    private readonly int _initCodeSize;

    // 位缓冲与当前子块
    private int _bitBuffer;
    private int _bitCount;
    private readonly byte[] _block = new byte[255];
    private int _blockLength;
    private Stream _output = Stream.Null;

    public CanonicalLzwEncoder(int width, int height, byte[] indexedPixels, int colorDepth)
    {
        ArgumentNullException.ThrowIfNull(indexedPixels);
        _pixels = indexedPixels;
        // Bytes past width*height are ignored, and a shorter array encodes only what it holds.
        _pixelCount = Math.Min(indexedPixels.Length, width * height);
        // GIF 规定最小码长至少为 2
        _initCodeSize = Math.Max(2, colorDepth);
    }

    public void Encode(Stream outputStream)
    {
        ArgumentNullException.ThrowIfNull(outputStream);
        _output = outputStream;
        _bitBuffer = 0;
        _bitCount = 0;
        _blockLength = 0;

        outputStream.WriteByte((byte)_initCodeSize);

        // For colorDepth 8 this gives clear code 256, end code 257, first free code 258 and 9-bit
        // codes; colorDepth 1 is raised to 2, giving clear 4, end 5 and 3-bit codes.
        int clearCode = 1 << _initCodeSize;
        int endCode = clearCode + 1;
        int codeSize = _initCodeSize + 1;
        int nextCode = clearCode + 2;
        // 键为 (前缀码 << 8) | 下一个像素，值为该串的码
        var table = new Dictionary<int, int>(MaxCodes);

        WriteCode(clearCode, codeSize);
        if (_pixelCount > 0)
        {
            int prefix = _pixels[0];
            for (int i = 1; i < _pixelCount; i++)
            {
                int k = _pixels[i];
                // Pixel values are bytes below 256, so shifting the prefix by 8 packs prefix and
                // pixel into one unique key.
                int key = (prefix << 8) | k;
                if (table.TryGetValue(key, out int code))
                {
                    prefix = code;
                    continue;
                }

                WriteCode(prefix, codeSize);
                // 解码器比编码器晚一项建表：下一个码要用的位数在这里按尚未分配的码号决定
                if (nextCode > (1 << codeSize) - 1 && codeSize < MaxBits) codeSize++;
                if (nextCode < MaxCodes)
                {
                    table[key] = nextCode++;
                }
                else
                {
                    // All 4096 codes are taken and the current string's code is already written,
                    // so a clear code goes out at the current width and both table and width
                    // restart.
                    WriteCode(clearCode, codeSize);
                    table.Clear();
                    codeSize = _initCodeSize + 1;
                    nextCode = clearCode + 2;
                }
                prefix = k;
            }

            // The last pending string is written, and the width check is repeated so the end code
            // uses the width a decoder expects.
            WriteCode(prefix, codeSize);
            if (nextCode > (1 << codeSize) - 1 && codeSize < MaxBits) codeSize++;
        }
        WriteCode(endCode, codeSize);

        // 剩余不足一字节的位补 0 写出
        if (_bitCount > 0) AddByte((byte)(_bitBuffer & 0xFF));
        FlushBlock();
        outputStream.WriteByte(0);
    }

    /// <summary>码按低位在前的顺序压入字节流。</summary>
    private void WriteCode(int code, int codeSize)
    {
        // Example: a 3-bit code 5 followed by a 3-bit code 2 fills bits 0-2 and 3-5, giving the
        // byte 0b010101 = 21 once it is flushed.
        _bitBuffer |= code << _bitCount;
        _bitCount += codeSize;
        while (_bitCount >= 8)
        {
            AddByte((byte)(_bitBuffer & 0xFF));
            _bitBuffer >>= 8;
            _bitCount -= 8;
        }
    }

    private void AddByte(byte b)
    {
        _block[_blockLength++] = b;
        // A full 255-byte block is written at once, preceded by its length byte.
        if (_blockLength == _block.Length) FlushBlock();
    }

    private void FlushBlock()
    {
        // An empty block is skipped so the zero byte written after the final flush stays the only
        // terminator.
        if (_blockLength == 0) return;
        _output.WriteByte((byte)_blockLength);
        _output.Write(_block, 0, _blockLength);
        _blockLength = 0;
    }
}
