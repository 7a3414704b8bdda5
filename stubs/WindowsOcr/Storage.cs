// Stand-in for the Windows PDF/OCR WinRT APIs: Windows.Storage files and in-memory streams.
namespace Windows.Storage
{
    public sealed class StorageFile
    {
        private StorageFile(string path) => Path = path;

        public string Path { get; }

        public static Task<StorageFile> GetFileFromPathAsync(string path) =>
            File.Exists(path) ? Task.FromResult(new StorageFile(path)) : Task.FromException<StorageFile>(new FileNotFoundException("File not found.", path));
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// Unlike WinRT's, it has no read, write or seek methods.
    /// </summary>
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal MemoryStream Data { get; } = new();

        public void Dispose() => Data.Dispose();
    }
}
