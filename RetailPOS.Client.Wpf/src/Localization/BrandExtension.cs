using System.Windows.Markup;
using RetailPOS.Domain.Branding;

namespace RetailPOS.Client.Wpf.Localization;

/// <summary>
/// Expands brand placeholders in UI copy to the build's brand name, e.g.
/// Text="{l:Brand Text='Teach [App] about this'}".
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public class BrandExtension : MarkupExtension
{
    /// <summary>
    /// The default "[App]" makes a bare extension yield just the brand name.
    /// </summary>
    public string Text { get; set; } = "[App]";

    public BrandExtension() { }

    public BrandExtension(string text) => Text = text;

    /// <summary>
    /// The value is resolved once when the XAML loads and does not update afterwards.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        AppBrand.Apply(Text);
}
