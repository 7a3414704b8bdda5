namespace BubbleSheetStudio.Scanning;

/// <summary>
/// Maps design coordinates onto a photo's coordinate space.
/// </summary>
public interface ICoordinateTransform
{
    /// <summary>Maps a point from design space to photo space.</summary>
    (double X, double Y) Transform(double x, double y);
}
