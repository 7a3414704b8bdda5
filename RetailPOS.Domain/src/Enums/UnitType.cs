namespace RetailPOS.Domain.Enums;

public enum UnitType
{
    /// <summary>
    /// Simple is 0, the default for an unset unit type.
    /// </summary>
    Simple = 0,
    Compound = 1,
    // Other names the seeders use: a unit of its own, and a unit counted in another.
    Base = Simple,
    Regulated = Simple,
    Secondary = Compound,
    Irregular = Compound,
}
