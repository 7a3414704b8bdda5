namespace RetailPOS.Network.Health;

/// <summary>Network health badge: Green, Amber or Red.</summary>
public enum LinkState
{
    /// <summary>
    /// Green is zero, so an unset value reads as Green.
    /// </summary>
    Green = 0,
    Amber = 1,
    Red = 2,
}
