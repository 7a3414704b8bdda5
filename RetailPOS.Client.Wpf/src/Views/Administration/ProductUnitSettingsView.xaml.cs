/*
 * Code-behind whose constructor does nothing but load this control's XAML-defined content.
 */
namespace RetailPOS.Client.Wpf.Views.Administration;

using System.Windows.Controls;

public partial class ProductUnitSettingsView : UserControl
{
    public ProductUnitSettingsView()
    {
        this.InitializeComponent();
    }
}
