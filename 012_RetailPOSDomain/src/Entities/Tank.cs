#nullable enable


namespace RetailPOS.Domain.Entities
{
    /// <summary>
    /// Discriminator for a tank's shape. Never renumber an existing
    /// value — the integer is what's persisted.
    /// </summary>
    public enum TankShapeType
    {
        HorizontalCylinder = 0,
        VerticalCylinder = 1,
        Rectangular = 2,
    }

    /// <summary>
    /// End-cap type is separate from shape, and Flat (0) is its default.
    /// </summary>
    public enum TankEndCapType
    {
        Flat = 0,
        Hemispherical = 1,
        Elliptical = 2,
    }
}
