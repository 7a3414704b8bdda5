using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>One row in a Split rule leg's mode combobox — tag value + display title.</summary>
public sealed record SplitModeOption(string Mode, string LocKey)
{
	/// <summary>The localized display title — a plain property, falling back to the mode.</summary>
	public string Title => LocalizationService.Current?[LocKey] ?? Mode;
}
