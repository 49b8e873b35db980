using System.Drawing;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace VelteRix.Prototype.Services;

/// <summary>
/// Publishes the cursor's item information through a shared memory mapped file.
/// Readers in other processes poll this mapping to avoid cross-process UIPI issues.
/// Throttled by a one-shot timer so bursts of hover changes coalesce into the 
/// latest position.
/// </summary>
public static class HoverItemPublisher
{
    private const string MmfName = @"Local\Zenith.HoverItem";
    private const int MmfSize = 65536;

    private record HoverPayload(
        string TargetPath,
        Rectangle IconRect,
        Rectangle BoxRect,
        int Index,
        List<string> VisiblePaths
    );

    private static MemoryMappedFile? _mmf;
    private static MemoryMappedViewAccessor? _accessor;
    private static int _writeCount = 0;
    private static readonly object _lock = new();

    private static System.Threading.Timer? _throttleTimer;
    private static HoverPayload? _pendingPayload;

    static HoverItemPublisher()
    {
        try
        {
            _mmf = MemoryMappedFile.CreateOrOpen(MmfName, MmfSize);
            _accessor = _mmf.CreateViewAccessor(0, MmfSize, MemoryMappedFileAccess.ReadWrite);
            
            // Offset 0 is set to 1 even with no item; readers must rely on the count at 56 being
            // zero to know nothing is hovered.
            _accessor.Write(0, 1);
            _accessor.Write(4, 0);
            _accessor.Write(8, System.Environment.TickCount64);
            _accessor.Write(16, System.Environment.ProcessId);
            // Count 0 at offset 56 means no path string follows, so a reader attaching before any
            // hover sees an empty payload.
            _accessor.Write(56, 0);
        }
        catch
        {
            // Fail silently if we cannot create the shared memory mapping
        }
    }

    public static void Initialize()
    {
        // Touch static constructor to establish the shared memory mapping early
    }

    /// <summary>
    /// Enqueues the current hover information to be published to the memory mapped file.
    /// Coalesces burst writes and flushes the latest state after a short throttle window (50ms).
    /// </summary>
    public static void PublishHover(string targetPath, Rectangle iconRect, Rectangle boxRect, int index, List<string> visiblePaths)
    {
        lock (_lock)
        {
            _pendingPayload = new HoverPayload(targetPath, iconRect, boxRect, index, visiblePaths);
            
            // Each new hover restarts the 50 ms one-shot timer, so continuous movement postpones
            // the write until hovering pauses for 50 ms.
            if (_throttleTimer == null)
            {
                // Single shot timer starting in 50ms
                _throttleTimer = new System.Threading.Timer(_ => Flush(), null, 50, System.Threading.Timeout.Infinite);
            }
            else
            {
                _throttleTimer.Change(50, System.Threading.Timeout.Infinite);
            }
        }
    }

    public static void ClearHover()
    {
        lock (_lock)
        {
            _pendingPayload = null;
            _throttleTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            // Writes the cleared state immediately rather than through the timer, so readers stop
            // showing the item without delay.
            WriteData(null);
        }
    }

    private static void Flush()
    {
        HoverPayload? payload;
        lock (_lock)
        {
            payload = _pendingPayload;
            // Taking and nulling the payload under the lock means a flush racing with ClearHover
            // writes whatever was pending at that moment.
            _pendingPayload = null;
        }

        WriteData(payload);
    }

    private static void WriteData(HoverPayload? p)
    {
        if (_accessor == null) return;
        lock (_lock)
        {
            try
            {
                // Seqlock write start (even->odd)
                _writeCount++;
                // Forces the counter odd while writing; readers should retry while it is odd or if
                // it changed between their two reads.
                if ((_writeCount & 1) == 0) _writeCount++; 
                _accessor.Write(4, _writeCount);

                _accessor.Write(0, 1);
                _accessor.Write(8, System.Environment.TickCount64);
                _accessor.Write(16, System.Environment.ProcessId);

                if (p != null && !string.IsNullOrEmpty(p.TargetPath))
                {
                    // MMF Layout: [0:IsActive, 4:WriteCount, 8:Timestamp, 16:PID, 20:Icon(4 ints), 36:Box(4 ints), 52:Index, 56:Count, 60:String]
                    _accessor.Write(20, p.IconRect.X);
                    _accessor.Write(24, p.IconRect.Y);
                    _accessor.Write(28, p.IconRect.Width);
                    _accessor.Write(32, p.IconRect.Height);

                    _accessor.Write(36, p.BoxRect.X);
                    _accessor.Write(40, p.BoxRect.Y);
                    _accessor.Write(44, p.BoxRect.Width);
                    _accessor.Write(48, p.BoxRect.Height);

                    _accessor.Write(52, p.Index);

                    var joined = string.Join("\n", p.VisiblePaths);
                    // 20,000 UTF-16 chars is 40,000 bytes, which fits after offset 60 in the
                    // 65,536-byte mapping; oversized lists fall back to the target path alone,
                    // with index 0 pointing at it.
                    if (joined.Length > 20000) 
                    {
                        joined = p.TargetPath;
                        _accessor.Write(52, 0);
                    }

                    char[] chars = joined.ToCharArray();
                    int charCount = chars.Length;

                    _accessor.Write(56, charCount);
                    // Characters are written as raw UTF-16 code units with no terminator, so
                    // readers must use the count at 56.
                    _accessor.WriteArray(60, chars, 0, charCount);
                }
                else
                {
                    _accessor.Write(56, 0);
                }

                // Seqlock write end (odd->even)
                _writeCount++;
                _accessor.Write(4, _writeCount);
            }
            catch
            {
                // ignore
            }
        }
    }

    public static void Dispose()
    {
        lock (_lock)
        {
            try 
            { 
                _throttleTimer?.Dispose();
                _throttleTimer = null;
                // The accessor is nulled so a later WriteData returns early instead of touching a
                // disposed view.
                _accessor?.Dispose(); 
                _accessor = null;
                _mmf?.Dispose(); 
                _mmf = null;
            } 
            catch { }
        }
    }
}
