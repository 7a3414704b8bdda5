using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

/// <summary>Display-friendly wrapper around <see cref="TaxCountry"/> for the country picker lists.</summary>
public record CountryOption(TaxCountry Value, string DisplayName);
