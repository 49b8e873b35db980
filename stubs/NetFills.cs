// Stands in for the .NET Core/.NET 5-9 APIs that net48 lacks and the sources call (Math.Clamp, Environment.TickCount64, File.Move overwrite, EnumerationOptions, array ranges …), as C# 14 extension members so no call site changes.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Extension members route .NET Core calls to net48 or native APIs; in some places they do less
/// than the real ones, such as ignoring a CancellationToken that the real method honors.
/// </summary>
internal static class NetFills
{
    private static readonly ThreadLocal<Random> _random = new(() => new Random(Guid.NewGuid().GetHashCode()));
    private static readonly ConditionalWeakTable<TextBox, Label> _cues = new();
    private static readonly ConditionalWeakTable<FolderBrowserDialog, StrongBox<bool>> _descTitle = new();
    private static readonly ConditionalWeakTable<ProcessStartInfo, ArgumentCollection> _argLists = new();
    private const StringSplitOptions TrimEntriesFlag = (StringSplitOptions)2;
    private static bool OnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => min > max ? throw MinMax(min, max) : value < min ? min : value > max ? max : value;
        public static long Clamp(long value, long min, long max) => min > max ? throw MinMax(min, max) : value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => min > max ? throw MinMax(min, max) : value < min ? min : value > max ? max : value;
        public static double Clamp(double value, double min, double max) => min > max ? throw MinMax(min, max) : value < min ? min : value > max ? max : value;
    }

    private static ArgumentException MinMax(object min, object max) => new($"'{min}' cannot be greater than {max}.");

    extension(Environment)
    {
        // Milliseconds of the monotonic clock (QueryPerformanceCounter / CLOCK_MONOTONIC, both counted from boot), never wrapping.
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        public static int ProcessId => Process.GetCurrentProcess().Id;
        // The program's own exe (under Mono the process image is mono itself; starting the exe relaunches the program there too).
        public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location ?? Process.GetCurrentProcess().MainModule?.FileName;
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(nint p)
    {
        public long ToInt64() => ((IntPtr)p).ToInt64();
        public int ToInt32() => ((IntPtr)p).ToInt32();
    }

    extension(Stopwatch)
    {
        public static TimeSpan GetElapsedTime(long startingTimestamp) => Stopwatch.GetElapsedTime(startingTimestamp, Stopwatch.GetTimestamp());
        public static TimeSpan GetElapsedTime(long startingTimestamp, long endingTimestamp) =>
            TimeSpan.FromTicks((long)((endingTimestamp - startingTimestamp) * ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency)));
    }

    extension(Encoding)
    {
        public static Encoding Latin1 => Encoding.GetEncoding(28591);
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] inArray) => BitConverter.ToString(inArray).Replace("-", "");
    }

    extension(ArgumentNullException)
    {
        public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
        {
            if (argument is null) throw new ArgumentNullException(paramName);
        }
    }

    extension(char)
    {
        public static bool IsAsciiDigit(char c) => c >= '0' && c <= '9';
        public static bool IsAsciiLetter(char c) => (c | 0x20) >= 'a' && (c | 0x20) <= 'z';
        public static bool IsAsciiLetterOrDigit(char c) => char.IsAsciiLetter(c) || char.IsAsciiDigit(c);
    }

    extension(SHA256)
    {
        public static byte[] HashData(byte[] source) { using var h = SHA256.Create(); return h.ComputeHash(source); }
        public static byte[] HashData(Stream source) { using var h = SHA256.Create(); return h.ComputeHash(source); }
        public static async Task<byte[]> HashDataAsync(Stream source, CancellationToken cancellationToken = default)
        {
            using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buf = new byte[81920];
            int n;
            while ((n = await source.ReadAsync(buf, 0, buf.Length, cancellationToken).ConfigureAwait(false)) > 0) h.AppendData(buf, 0, n);
            return h.GetHashAndReset();
        }
    }

    extension(RandomNumberGenerator)
    {
        public static void Fill(Span<byte> data)
        {
            var tmp = new byte[data.Length];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(tmp);
            tmp.CopyTo(data);
        }

        public static byte[] GetBytes(int count)
        {
            var b = new byte[count];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }
    }

    extension(Random)
    {
        // Each thread gets its own Random here, seeded from a new Guid. .NET's Random.Shared is
        // one thread-safe object shared by all threads.
        public static Random Shared => _random.Value;
    }

    extension(GC)
    {
        // When /proc/meminfo has no MemTotal line or GlobalMemoryStatusEx fails,
        // TotalAvailableMemoryBytes comes back as 0 in this stub. .NET always reports a size.
        public static GCMemoryInfo GetGCMemoryInfo() => new(GC.GetTotalMemory(false), TotalPhysicalMemory());
    }

    private static long TotalPhysicalMemory()
    {
        if (!OnWindows)
        {
            // /proc/meminfo: "MemTotal:  16318412 kB"
            var line = File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemTotal:"));
            return line == null ? 0 : long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
        }
        var st = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        return GlobalMemoryStatusEx(ref st) ? (long)st.ullTotalPhys : 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    extension(File)
    {
        public static void Move(string sourceFileName, string destFileName, bool overwrite)
        {
            // The destination is deleted before the move rather than replaced in one step as
            // .NET's File.Move does. If the move then fails, the old destination file is already
            // gone.
            if (overwrite && File.Exists(destFileName)) File.Delete(destFileName);
            File.Move(sourceFileName, destFileName);
        }

        public static async Task<string> ReadAllTextAsync(string path, Encoding? encoding = null, CancellationToken cancellationToken = default)
        {
            // The cancellationToken is never read here, so a cancel does not stop the read as it
            // does in .NET.
            using var r = new StreamReader(path, encoding ?? Encoding.UTF8, true);
            return await r.ReadToEndAsync().ConfigureAwait(false);
        }

        public static async Task WriteAllTextAsync(string path, string? contents, CancellationToken cancellationToken = default)
        {
            // The cancellationToken is never read here, unlike .NET, where it can stop the write.
            using var w = new StreamWriter(path, false, new UTF8Encoding(false));
            await w.WriteAsync(contents).ConfigureAwait(false);
        }

        public static async Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken = default)
        {
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, true);
            await fs.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
        }
    }

    extension(Directory)
    {
        public static IEnumerable<string> EnumerateFileSystemEntries(string path, string searchPattern, EnumerationOptions enumerationOptions) =>
            enumerationOptions.Walk(new DirectoryInfo(path), searchPattern, null).Select(f => f.FullName);
    }

    extension(DirectoryInfo dir)
    {
        public IEnumerable<FileSystemInfo> EnumerateFileSystemInfos(string searchPattern, EnumerationOptions enumerationOptions) =>
            enumerationOptions.Walk(dir, searchPattern, null);

        // Follows the chain of links to the final target (the one form callers use); null when the folder is no link.
        public FileSystemInfo? ResolveLinkTarget(bool returnFinalTarget)
        {
            // returnFinalTarget is ignored, so the final target is always resolved. Unlike .NET, a
            // link whose target cannot be resolved (realpath or CreateFileW fails) gives null
            // rather than an entry for the target path.
            if (!dir.Attributes.HasFlag(FileAttributes.ReparsePoint)) return null;
            string? target = null;
            if (!OnWindows)
            {
                var p = realpath(dir.FullName, IntPtr.Zero);
                if (p != IntPtr.Zero) { target = Marshal.PtrToStringAnsi(p); free(p); }
            }
            else
            {
                using var h = CreateFileW(dir.FullName, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
                var sb = new StringBuilder(1024);
                if (!h.IsInvalid && GetFinalPathNameByHandleW(h, sb, sb.Capacity, 0) > 0) target = sb.ToString().Replace(@"\\?\UNC\", @"\\").Replace(@"\\?\", "");
            }
            return target == null ? null : new DirectoryInfo(target);
        }
    }

    [DllImport("libc", SetLastError = true)] private static extern IntPtr realpath(string path, IntPtr resolved);
    [DllImport("libc")] private static extern void free(IntPtr p);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr sa, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetFinalPathNameByHandleW(Microsoft.Win32.SafeHandles.SafeFileHandle h, StringBuilder path, int size, int flags);

    extension(Path)
    {
        public static string GetRelativePath(string relativeTo, string path)
        {
            var cmp = OnWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            char[] seps = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var from = Path.GetFullPath(relativeTo).TrimEnd(seps).Split(seps);
            var to = Path.GetFullPath(path).TrimEnd(seps).Split(seps);
            int n = 0;
            while (n < from.Length && n < to.Length && string.Equals(from[n], to[n], cmp)) n++;
            if (n == 0) return Path.GetFullPath(path);
            var rel = string.Join(Path.DirectorySeparatorChar.ToString(), Enumerable.Repeat("..", from.Length - n).Concat(to.Skip(n)));
            return rel.Length == 0 ? "." : rel;
        }

        public static string TrimEndingDirectorySeparator(string path) =>
            path.Length > 1 && (path[path.Length - 1] == Path.DirectorySeparatorChar || path[path.Length - 1] == Path.AltDirectorySeparatorChar)
                && path != Path.GetPathRoot(path) ? path.Substring(0, path.Length - 1) : path;
    }

    extension(TimeZoneInfo)
    {
        // Windows' own ICU (icu.dll, Windows 10 1903+) maps the id; elsewhere zone ids are IANA ids already, so an id not found has no Windows twin either.
        public static bool TryConvertIanaIdToWindowsId(string ianaId, out string? windowsId)
        {
            windowsId = null;
            // Off Windows this always returns false. .NET maps IANA ids to Windows ids through ICU
            // on Linux and macOS as well.
            if (!OnWindows) return false;
            try
            {
                var buf = new char[128];
                int status = 0;
                int len = ucal_getWindowsTimeZoneID(ianaId, ianaId.Length, buf, buf.Length, ref status);
                if (status > 0 || len <= 0) return false;
                windowsId = new string(buf, 0, len);
                return true;
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    [DllImport("icu.dll", CharSet = CharSet.Unicode)]
    private static extern int ucal_getWindowsTimeZoneID(string id, int len, char[] winid, int winidCapacity, ref int status);

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode)
        {
            // There is no fallback to older DPI calls here: where SetProcessDpiAwarenessContext is
            // missing, this just returns false. WinForms instead falls back to the awareness APIs
            // of earlier Windows versions.
            if (!OnWindows) return false;
            // DPI_AWARENESS_CONTEXT_UNAWARE (-1) … UNAWARE_GDISCALED (-5) follow the enum's order.
            try { return SetProcessDpiAwarenessContext(new IntPtr(-1 - (int)highDpiMode)); }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    extension(TextBox box)
    {
        // net48's TextBox has no cue text: a grey label over the empty, unfocused box shows it.
        public string PlaceholderText
        {
            get => _cues.TryGetValue(box, out var cue) ? cue.Text : "";
            set
            {
                if (!_cues.TryGetValue(box, out var cue))
                {
                    cue = new Label { Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, BackColor = box.BackColor, Cursor = Cursors.IBeam, UseMnemonic = false };
                    cue.Click += (_, _) => box.Focus();
                    EventHandler sync = (_, _) => { cue.Visible = box.TextLength == 0 && !box.Focused; cue.BackColor = box.BackColor; };
                    box.TextChanged += sync;
                    box.GotFocus += sync;
                    box.LostFocus += sync;
                    box.BackColorChanged += sync;
                    // The cue label becomes a real child control, so anything that walks
                    // box.Controls sees it. WinForms draws its placeholder without adding a
                    // control.
                    box.Controls.Add(cue);
                    _cues.Add(box, cue);
                    sync(box, EventArgs.Empty);
                }
                cue.Text = value ?? "";
            }
        }
    }

    extension(FolderBrowserDialog dlg)
    {
        // The net48 dialog keeps its own title and shows Description in its body either way.
        public bool UseDescriptionForTitle
        {
            get => _descTitle.TryGetValue(dlg, out var b) && b.Value;
            set => _descTitle.GetValue(dlg, _ => new StrongBox<bool>()).Value = value;
        }

        // net48 opens the dialog at SelectedPath.
        public string InitialDirectory
        {
            get => dlg.SelectedPath;
            // Setting InitialDirectory overwrites SelectedPath, and reading it returns
            // SelectedPath. In .NET the two properties are kept separately.
            set => dlg.SelectedPath = value;
        }
    }

    extension(ProcessStartInfo psi)
    {
        // Every change to this list rewrites psi.Arguments and discards any text set there before.
        // .NET keeps ArgumentList and Arguments apart and refuses to start a process that has
        // both.
        public Collection<string> ArgumentList => _argLists.GetValue(psi, p => new ArgumentCollection(p));
    }

    // Keeps ProcessStartInfo.Arguments in step with the list, each argument quoted as CommandLineToArgvW (and Mono) parse it.
    private sealed class ArgumentCollection(ProcessStartInfo psi) : Collection<string>
    {
        protected override void InsertItem(int index, string item) { base.InsertItem(index, item); Sync(); }
        protected override void SetItem(int index, string item) { base.SetItem(index, item); Sync(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); Sync(); }
        protected override void ClearItems() { base.ClearItems(); Sync(); }

        private void Sync() => psi.Arguments = string.Join(" ", this.Select(Quote));

        private static string Quote(string a)
        {
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '\n', '"' }) < 0) return a;
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in a)
            {
                if (c == '\\') { slashes++; continue; }
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(HttpClient client)
    {
        public HttpResponseMessage Send(HttpRequestMessage request) => Task.Run(() => client.SendAsync(request)).GetAwaiter().GetResult();
    }

    extension(Stream stream)
    {
        public void ReadExactly(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = stream.Read(buffer, offset, count);
                if (n <= 0) throw new EndOfStreamException();
                offset += n;
                count -= n;
            }
        }

        public void Write(ReadOnlySpan<byte> buffer) => stream.Write(buffer.ToArray(), 0, buffer.Length);

        public Task WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) =>
            MemoryMarshal.TryGetArray(buffer, out var seg)
                ? stream.WriteAsync(seg.Array!, seg.Offset, seg.Count, cancellationToken)
                : stream.WriteAsync(buffer.ToArray(), 0, buffer.Length, cancellationToken);
    }

    extension(HttpContent content)
    {
        public async Task<string> ReadAsStringAsync(CancellationToken cancellationToken)
        {
            // The token is checked only once, before the read begins. .NET can also cancel a read
            // that is already under way.
            cancellationToken.ThrowIfCancellationRequested();
            return await content.ReadAsStringAsync().ConfigureAwait(false);
        }
    }

    extension(Process process)
    {
        public void Kill(bool entireProcessTree)
        {
            if (entireProcessTree && OnWindows)
            {
                using var taskkill = Process.Start(new ProcessStartInfo("taskkill", $"/T /F /PID {process.Id}") { UseShellExecute = false, CreateNoWindow = true });
                taskkill!.WaitForExit();
                return;
            }
            // Children first (read from /proc/<pid>/stat: "pid (name) state ppid …"), so none is left to be adopted.
            if (entireProcessTree)
                foreach (var dir in Directory.EnumerateDirectories("/proc"))
                {
                    if (!int.TryParse(Path.GetFileName(dir), out int pid)) continue;
                    string stat;
                    try { stat = File.ReadAllText(Path.Combine(dir, "stat")); } catch (IOException) { continue; }
                    if (int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]) != process.Id) continue;
                    try { Process.GetProcessById(pid).Kill(true); } catch (ArgumentException) { } // already gone
                }
            process.Kill();
        }
    }

    extension(BinaryWriter writer)
    {
        public void Write(ReadOnlySpan<byte> buffer) => writer.Write(buffer.ToArray());
    }

    extension(int)
    {
        public static int Parse(ReadOnlySpan<char> s) => int.Parse(s.ToString());
        public static bool TryParse(ReadOnlySpan<char> s, out int result) => int.TryParse(s.ToString(), out result);
    }

    extension(FileAttributes)
    {
        public static FileAttributes None => 0;
    }

    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => TrimEntriesFlag;
    }

    extension(string)
    {
        public static string Join(char separator, IEnumerable<string> values) => string.Join(separator.ToString(), values);
    }

    extension(string s)
    {
        public bool StartsWith(char value) => s.Length > 0 && s[0] == value;
        public bool EndsWith(char value) => s.Length > 0 && s[s.Length - 1] == value;
        public string[] Split(char separator, StringSplitOptions options = StringSplitOptions.None) => s.SplitCore(new[] { separator.ToString() }, options);
        public string[] Split(string separator, StringSplitOptions options = StringSplitOptions.None) => s.SplitCore(new[] { separator }, options);
        public string[] Split(char separator, int count, StringSplitOptions options = StringSplitOptions.None) => s.Split(new[] { separator }, count, options);

        private string[] SplitCore(string[] separators, StringSplitOptions options)
        {
            var parts = s.Split(separators, options & StringSplitOptions.RemoveEmptyEntries);
            if ((options & TrimEntriesFlag) == 0) return parts;
            var trimmed = parts.Select(p => p.Trim());
            return ((options & StringSplitOptions.RemoveEmptyEntries) != 0 ? trimmed.Where(p => p.Length > 0) : trimmed).ToArray();
        }

        public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
        {
            var sb = new StringBuilder();
            int at = 0, hit;
            while ((hit = s.IndexOf(oldValue, at, comparisonType)) >= 0)
            {
                sb.Append(s, at, hit - at).Append(newValue);
                at = hit + oldValue.Length;
            }
            return at == 0 ? s : sb.Append(s, at, s.Length - at).ToString();
        }
    }

    extension<TKey, TValue>(Dictionary<TKey, TValue> dict)
    {
        public bool TryAdd(TKey key, TValue value)
        {
            if (dict.ContainsKey(key)) return false;
            dict.Add(key, value);
            return true;
        }
    }

    extension<TKey, TValue>(IReadOnlyDictionary<TKey, TValue> dict)
    {
        public TValue? GetValueOrDefault(TKey key) => dict.TryGetValue(key, out var v) ? v : default;
    }

    extension<TKey, TValue>(KeyValuePair<TKey, TValue> pair)
    {
        public void Deconstruct(out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }

    extension<TSource>(IEnumerable<TSource> source)
    {
        public IEnumerable<TSource> DistinctBy<TKey>(Func<TSource, TKey> keySelector, IEqualityComparer<TKey>? comparer = null)
        {
            // One set is made per call and shared by every enumeration of the result, so a second
            // pass over the same result yields nothing. .NET's DistinctBy starts a fresh set each
            // time it is enumerated.
            var seen = new HashSet<TKey>(comparer);
            return source.Where(x => seen.Add(keySelector(x)));
        }

        public TSource FirstOrDefault(Func<TSource, bool> predicate, TSource defaultValue)
        {
            foreach (var x in source) if (predicate(x)) return x;
            return defaultValue;
        }
    }
}

// Static extension members compile to plain static methods of their class, so two same-named ones (nint.Zero / nuint.Zero, SHA256/SHA1.HashData) need two classes.
internal static class NetFillsTwins
{
    extension(nuint)
    {
        public static nuint Zero => UIntPtr.Zero;
    }

    extension(SHA1)
    {
        public static byte[] HashData(byte[] source) { using var h = SHA1.Create(); return h.ComputeHash(source); }
    }

    // Called with an explicit type argument (span.Contains<string>(x, comparer)), so a classic extension method.
    public static bool Contains<T>(this ReadOnlySpan<T> span, T value, IEqualityComparer<T>? comparer)
    {
        comparer ??= EqualityComparer<T>.Default;
        foreach (var item in span) if (comparer.Equals(item, value)) return true;
        return false;
    }
}

namespace System
{
    internal readonly struct GCMemoryInfo(long totalCommittedBytes, long totalAvailableMemoryBytes)
    {
        // net48 reports no committed size: the managed heap in use stands for it.
        public long TotalCommittedBytes => totalCommittedBytes;
        public long TotalAvailableMemoryBytes => totalAvailableMemoryBytes;
    }

    internal static class MathF
    {
        public static float Exp(float x) => (float)Math.Exp(x);
    }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace System.Runtime.CompilerServices
{
    // The compiler lowers array[a..b] to GetSubArray, which net48's RuntimeHelpers lacks. This class hides mscorlib's from the compiler,
    // which then also takes InitializeArray (cached constant arrays behind ReadOnlySpan<T>) from here: it hands on to mscorlib's.
    internal static class RuntimeHelpers
    {
        private static readonly Action<Array, RuntimeFieldHandle> _initializeArray = (Action<Array, RuntimeFieldHandle>)Delegate.CreateDelegate(
            typeof(Action<Array, RuntimeFieldHandle>), typeof(object).Assembly.GetType("System.Runtime.CompilerServices.RuntimeHelpers")!.GetMethod("InitializeArray")!);

        public static void InitializeArray(Array array, RuntimeFieldHandle fldHandle) => _initializeArray(array, fldHandle);

        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            // The copy is always a T[]. .NET instead builds the array with the source's own
            // element type when a covariant array is passed, for example a string[] seen as
            // object[].
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

namespace System.IO.Compression
{
    // Reading only, the one mode callers use: the 2-byte zlib header is skipped and the deflate body inflated.
    internal sealed class ZLibStream(Stream stream, CompressionMode mode) : DeflateStream(SkipHeader(stream, mode), mode)
    {
        private static Stream SkipHeader(Stream s, CompressionMode mode)
        {
            if (mode != CompressionMode.Decompress) throw new NotSupportedException("ZLibStream writes are not supported on net48.");
            // The two header bytes are read but never checked. The zlib trailer is also not
            // verified, since DeflateStream reads only the raw deflate body. .NET's ZLibStream
            // validates the stream's framing.
            if (s.ReadByte() < 0 || s.ReadByte() < 0) throw new InvalidDataException();
            return s;
        }
    }
}

namespace System.IO
{
    internal class EnumerationOptions
    {
        public bool RecurseSubdirectories { get; set; }
        public bool IgnoreInaccessible { get; set; } = true;
        public FileAttributes AttributesToSkip { get; set; } = FileAttributes.Hidden | FileAttributes.System;
        // net48's enumerations never return "." and "..".
        public bool ReturnSpecialDirectories { get; set; }

        // Lazily lists root (and, when recursing, the folders below it, breadth first), skipping AttributesToSkip and, if asked, folders it may not read.
        internal IEnumerable<FileSystemInfo> Walk(DirectoryInfo root, string pattern, Func<FileSystemInfo, bool>? shouldRecurse)
        {
            var pending = new Queue<DirectoryInfo>();
            pending.Enqueue(root);
            while (pending.Count > 0)
            {
                var dir = pending.Dequeue();
                IEnumerator<FileSystemInfo>? e = null;
                try { e = (RecurseSubdirectories ? dir.EnumerateFileSystemInfos() : dir.EnumerateFileSystemInfos(pattern)).GetEnumerator(); }
                catch (Exception ex) when (IgnoreInaccessible && (ex is UnauthorizedAccessException || ex is IOException || ex is System.Security.SecurityException)) { }
                if (e == null) continue;
                using (e)
                {
                    while (true)
                    {
                        try { if (!e.MoveNext()) break; }
                        catch (Exception ex) when (IgnoreInaccessible && (ex is UnauthorizedAccessException || ex is IOException || ex is System.Security.SecurityException)) { break; }
                        var info = e.Current;
                        if ((info.Attributes & AttributesToSkip) != 0) continue;
                        if (RecurseSubdirectories && info is DirectoryInfo sub && (shouldRecurse == null || shouldRecurse(sub))) pending.Enqueue(sub);
                        if (!RecurseSubdirectories || pattern == "*" || Matches(info.Name, pattern)) yield return info;
                    }
                }
            }
        }

        /// <summary>
        /// Matching ignores case on every platform. .NET's default MatchCasing is case-sensitive on
        /// Linux.
        /// </summary>
        private static bool Matches(string name, string pattern) =>
            System.Text.RegularExpressions.Regex.IsMatch(name, "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}

namespace System.IO.Enumeration
{
    internal struct FileSystemEntry(FileSystemInfo info)
    {
        public readonly bool IsDirectory => info is DirectoryInfo;
        public readonly FileAttributes Attributes => info.Attributes;
        public readonly DateTimeOffset LastWriteTimeUtc => new(info.LastWriteTimeUtc);
        public readonly string ToFullPath() => info.FullName;
    }

    internal class FileSystemEnumerable<TResult>(string directory, FileSystemEnumerable<TResult>.FindTransform transform, EnumerationOptions? options = null) : IEnumerable<TResult>
    {
        public delegate TResult FindTransform(ref FileSystemEntry entry);
        public delegate bool FindPredicate(ref FileSystemEntry entry);

        public FindPredicate? ShouldIncludePredicate { get; set; }
        public FindPredicate? ShouldRecursePredicate { get; set; }

        public IEnumerator<TResult> GetEnumerator()
        {
            foreach (var info in (options ?? new EnumerationOptions()).Walk(new DirectoryInfo(directory), "*", d => { var de = new FileSystemEntry(d); return ShouldRecursePredicate?.Invoke(ref de) ?? true; }))
            {
                var entry = new FileSystemEntry(info);
                if (ShouldIncludePredicate?.Invoke(ref entry) ?? true) yield return transform(ref entry);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
