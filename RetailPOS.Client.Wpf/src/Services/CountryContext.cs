
/*
 * Holds the current tax country, which starts at the country fixed by the brand, and raises
 * CurrentCountryChanged only when a different value is assigned, after storing it.
 */
namespace RetailPOS.Client.Wpf.Services;

public class CountryContext
{
    public event EventHandler<TaxCountry>? CurrentCountryChanged;

    private TaxCountry _currentCountry = BrandCountry;

    public TaxCountry CurrentCountry
    {
        get => _currentCountry;
        set
        {
            if (_currentCountry != value)
            {
                _currentCountry = value;
                CurrentCountryChanged?.Invoke(this, value);
            }
        }
    }

    /// <summary>Country fixed by the brand build.</summary>
    public static TaxCountry BrandCountry { get; } =
        Enum.Parse<TaxCountry>("SaudiArabia");
}
