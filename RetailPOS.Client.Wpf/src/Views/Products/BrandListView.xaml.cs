/*
 * Code-behind for the brand list view, which only loads its XAML markup.
 */
namespace RetailPOS.Client.Wpf.Views.Products;

public partial class BrandListView
{
    public BrandListView()
    {
        InitializeComponent();
    }
}
