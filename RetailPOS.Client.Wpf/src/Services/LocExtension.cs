/*
 * XAML markup extension that returns a one-way binding to the shared localization service's string
 * indexer, so bound text refreshes when the language changes.
 */
using System.Windows.Data;
using System.Windows.Markup;

namespace RetailPOS.Client.Wpf.Services;

[MarkupExtensionReturnType(typeof(string))]
public class LocExtension : MarkupExtension
{
    public string Key { get; set; }

    public LocExtension()
    {
        Key = string.Empty;
    }

    public LocExtension(string key)
    {
        Key = key;
    }

    public override object ProvideValue(System.IServiceProvider serviceProvider)
    {
        // The path "[Key]" addresses the indexer, and the key itself is shown if the binding
        // cannot resolve.
        var binding = new Binding($"[{Key}]")
        {
            Source = LocalizationService.Current,
            Mode = BindingMode.OneWay,
            FallbackValue = Key
        };

        return binding.ProvideValue(serviceProvider);
    }
}
