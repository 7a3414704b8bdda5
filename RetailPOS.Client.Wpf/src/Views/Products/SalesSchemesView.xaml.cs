using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Products;

/// <summary>Buy-X-get-Y schemes: the form on the left edits the scheme picked in the list.</summary>
public partial class SalesSchemesView : UserControl
{
    public SalesSchemesView()
    {
        InitializeComponent();
    }
}
