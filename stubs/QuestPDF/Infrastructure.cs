// Plain stand-in for the QuestPDF layout engine (not served): settings, licence type, units, styles, images and the container/document types.
using SkiaSharp;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Licence the caller declares; the stand-in only keeps it.</summary>
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public enum Unit { Point, Millimetre, Centimetre, Inch }

    public enum ImageFormat { Png, Jpeg, Webp }

    public sealed class ImageGenerationSettings
    {
        public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
        public int RasterDpi { get; set; } = 144;
        public int ImageCompressionQuality { get; set; } = 90;
    }

    /// <summary>A slot of the layout that takes one child.</summary>
    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> handler);
    }

    public interface IDocument
    {
        void Compose(IDocumentContainer container);
    }

    /// <summary>Immutable text style; the fluent calls in QuestPDF.Fluent return changed copies.</summary>
    public sealed record TextStyle
    {
        public static TextStyle Default { get; } = new();
        public float? Size { get; init; }
        public string? Family { get; init; }
        public string? Color { get; init; }
        public bool? IsBold { get; init; }
        public bool? IsSemiBold { get; init; }
        public bool? IsItalic { get; init; }

        /// <summary>Values of this style laid over <paramref name="parent"/>.</summary>
        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size,
            Family = Family ?? parent.Family,
            Color = Color ?? parent.Color,
            IsBold = IsBold ?? parent.IsBold,
            IsSemiBold = IsSemiBold ?? parent.IsSemiBold,
            IsItalic = IsItalic ?? parent.IsItalic,
        };

        internal float FontSize => Size ?? 12f;
        internal bool Heavy => IsBold == true || IsSemiBold == true;
    }

    /// <summary>A colour as #RRGGBB or #AARRGGBB text.</summary>
    public readonly record struct Color(string Hex)
    {
        public static implicit operator Color(string hex) => new(hex);
        public static implicit operator string(Color color) => color.Hex;
        public override string ToString() => Hex;
    }

    public sealed class Image
    {
        internal byte[] Data { get; }
        private Image(byte[] data) => Data = data;

        /// <summary>Decodes the bytes; throws when they hold no image.</summary>
        public static Image FromBinaryData(byte[] data)
        {
            using var bitmap = SKBitmap.Decode(data)
                ?? throw new ArgumentException("The data holds no image that can be decoded.", nameof(data));
            return new Image(data);
        }
    }
}
