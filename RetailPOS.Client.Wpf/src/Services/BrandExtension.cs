using System.Windows.Markup;
using RetailPOS.Domain.Branding;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// XAML markup extension that injects the live product name into a string.
/// Usage: <c>Text="{ui:Brand Text='[App] Login'}"</c> anywhere a hardcoded brand string would
/// otherwise be needed. Expands the brand placeholder when the markup is loaded.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public class BrandExtension : MarkupExtension
{
    public string Text { get; set; }

    /// <summary>
    /// With no argument the text is just the placeholder, so the output is the bare product name.
    /// </summary>
    public BrandExtension()
    {
        Text = "[App]";
    }

    public BrandExtension(string text)
    {
        Text = text;
    }

    /// <summary>
    /// Resolved once at markup load; a later brand change does not update text already shown.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return AppBrand.Apply(Text);
    }
}
