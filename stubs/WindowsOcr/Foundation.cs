// Stand-in for the Windows PDF/OCR WinRT APIs: the Windows.Foundation value types they return.
namespace Windows.Foundation;

public readonly record struct Size(double Width, double Height);

public readonly record struct Rect(double X, double Y, double Width, double Height);
