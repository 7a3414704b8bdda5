// Stand-in for the Windows PDF/OCR WinRT APIs: Windows.Graphics.Imaging, a bitmap kept as the PNG that the page render gave.
using System.Buffers.Binary;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

public enum BitmapPixelFormat { Bgra8 }

public enum BitmapAlphaMode { Premultiplied }

public sealed class BitmapDecoder
{
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
    private readonly byte[] _png;

    private BitmapDecoder(byte[] png) => _png = png;

    public static Task<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
    {
        var bytes = stream.Data.ToArray();
        if (bytes.Length < 24 || !bytes.AsSpan(0, 8).SequenceEqual(PngSignature))
            return Task.FromException<BitmapDecoder>(new NotSupportedException("The stream holds no PNG image."));
        return Task.FromResult(new BitmapDecoder(bytes));
    }

    /// <summary>The width is read from the PNG's IHDR chunk; the pixels stay encoded for the OCR engine, whatever format is asked.</summary>
    public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode) =>
        Task.FromResult(new SoftwareBitmap(_png, BinaryPrimitives.ReadInt32BigEndian(_png.AsSpan(16))));
}

public sealed class SoftwareBitmap : IDisposable
{
    internal SoftwareBitmap(byte[] png, int width) { Png = png; PixelWidth = width; }

    internal byte[]? Png { get; private set; }
    public int PixelWidth { get; }

    public void Dispose() => Png = null;
}
