/*
 * String constants for left, centre and right alignment, each equal to its field name.
 */
namespace RetailPOS.Client.Wpf.Barcoding;

public static class StickerTextAlign
{
    public const string Left = "Left";
    public const string Center = "Center";
    public const string Right = "Right";
}
