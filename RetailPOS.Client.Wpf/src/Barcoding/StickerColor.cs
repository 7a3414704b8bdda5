/*
 * Sticker colour names kept as string constants, each holding the same text as its field name.
 */
namespace RetailPOS.Client.Wpf.Barcoding;

public static class StickerColor
{
    public const string Black = "Black";
    public const string Gray = "Gray";
    public const string Red = "Red";
    public const string Blue = "Blue";
    public const string Green = "Green";
}
