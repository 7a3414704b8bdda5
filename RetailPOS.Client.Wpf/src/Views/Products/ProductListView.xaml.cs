/*
 * Code-behind for the product list view; the constructor only loads its XAML.
 */
namespace RetailPOS.Client.Wpf.Views.Products;

public partial class ProductListView
{
    public ProductListView()
    {
        InitializeComponent();
    }
}
