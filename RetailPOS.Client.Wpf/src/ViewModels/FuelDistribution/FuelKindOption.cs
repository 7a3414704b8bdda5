namespace RetailPOS.Client.Wpf.ViewModels.FuelDistribution;

/// <summary>
/// One fuel kind choice. Value is the FuelKind string that is stored;
/// Label is the human-facing name shown for it.
/// </summary>
public record FuelKindOption(string Value, string Label);
