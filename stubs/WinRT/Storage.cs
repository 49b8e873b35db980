// Stands in for the WinRT Windows.Foundation/Windows.Storage(.Streams) APIs (no net48 package, no WinRT off Windows): files and streams are plain .NET streams underneath.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult> { }

    internal sealed class TaskOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
    {
        public Task<TResult> Task => task;
    }

    public interface IAsyncAction { }

    internal sealed class TaskAction(Task task) : IAsyncAction
    {
        public Task Task => task;
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        private StorageFile(string path) => Path = path;

        public string Path { get; }

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) =>
            new TaskOperation<StorageFile>(File.Exists(path)
                ? Task.FromResult(new StorageFile(path))
                : Task.FromException<StorageFile>(new FileNotFoundException("The system cannot find the file specified.", path)));

        public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync() =>
            new TaskOperation<IRandomAccessStreamWithContentType>(Task.Run<IRandomAccessStreamWithContentType>(() =>
                new RandomAccessStream(new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))));
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable { }

    public interface IRandomAccessStreamWithContentType : IRandomAccessStream { }

    /// <summary>A WinRT stream over a .NET stream, which readers in these stand-ins use directly.</summary>
    internal sealed class RandomAccessStream(Stream stream) : IRandomAccessStreamWithContentType
    {
        internal Stream Stream => stream;
        public void Dispose() => stream.Dispose();
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => ((TaskOperation<TResult>)source).Task;
        public static Task AsTask(this IAsyncAction source) => ((TaskAction)source).Task;
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new RandomAccessStream(stream);
    }
}
