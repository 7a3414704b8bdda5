/*
 * Code-behind whose only step is loading this tax rate list control's XAML content.
 */
using System.Windows.Controls;
using RetailPOS.Client.Wpf.ViewModels.Products;

namespace RetailPOS.Client.Wpf.Views.Products;

public partial class TaxRateListView : UserControl
{
    public TaxRateListView()
    {
        InitializeComponent();
    }
}
