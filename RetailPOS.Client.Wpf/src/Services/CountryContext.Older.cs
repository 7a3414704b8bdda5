using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Tracks the country (not raw currency) selected in the client, and notifies anything that
/// displays money when it changes - consumers resolve their own currency code/symbol through
/// CurrencyService using this country, rather than storing a symbol themselves.
///
/// The brand country is fixed at build time (Saudi Arabia for this solution), so a different
/// deployment is simply a different build of the same source.
/// </summary>
public class CountryContext
{
    /// <summary>Static so it stays usable even before CountryContext is constructed, without
    /// relying on resolution order.</summary>
    public static TaxCountry BrandCountry { get; } = Enum.Parse<TaxCountry>("SaudiArabia");

    /// <summary>
    /// A new context starts on the brand country, so the first assignment of that same country
    /// raises no event.
    /// </summary>
    private TaxCountry _currentCountry = BrandCountry;

    /// <summary>
    /// Only real changes notify, so money displays re-resolve currency only when the country
    /// differs.
    /// </summary>
    public TaxCountry CurrentCountry
    {
        get => _currentCountry;
        set
        {
            if (_currentCountry == value) return;
            _currentCountry = value;
            CurrentCountryChanged?.Invoke(this, value);
        }
    }

    public event EventHandler<TaxCountry>? CurrentCountryChanged;
}
