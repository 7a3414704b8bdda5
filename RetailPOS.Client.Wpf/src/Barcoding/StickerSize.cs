namespace RetailPOS.Client.Wpf.Barcoding;

/// <summary>
/// A sticker label size in millimetres. The names are stored in the "BarcodeSticker.SizeName"
/// setting, so renaming a preset loses the saved choice; "Custom" takes its size from the
/// "BarcodeSticker.CustomWidthMm"/"CustomHeightMm" settings.
/// </summary>
public sealed record StickerSize(string Name, double WidthMm, double HeightMm)
{
    public const string CustomName = "Custom";

    public bool IsCustom => Name == CustomName;

    public static IReadOnlyList<StickerSize> Presets { get; } =
    [
        new("Wide Shelf Label", 50, 25),
        new(CustomName, 50, 25),
    ];
}
