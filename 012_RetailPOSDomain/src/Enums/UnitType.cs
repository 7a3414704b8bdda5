namespace RetailPOS.Domain.Enums;

public enum UnitType
{
    /// <summary>
    /// Simple is 0, the default for an unset unit type.
    /// </summary>
    Simple = 0,
    Compound = 1
}
