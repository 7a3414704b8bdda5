// Plain stand-in for the FastReport engine (not served): the System.Windows.Forms value types its objects take.
namespace System.Windows.Forms;

/// <summary>Inner spacing of a text object, in report units.</summary>
public struct Padding
{
    public Padding(int all) : this(all, all, all, all) { }
    public Padding(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    public int Left { get; set; }
    public int Top { get; set; }
    public int Right { get; set; }
    public int Bottom { get; set; }
    public int Horizontal => Left + Right;
    public int Vertical => Top + Bottom;
}

/// <summary>How a picture object fits its image into its bounds.</summary>
public enum PictureBoxSizeMode { Normal, StretchImage, AutoSize, CenterImage, Zoom }
