/*
 * Code-behind for the product import view, which only loads its XAML markup.
 */
namespace RetailPOS.Client.Wpf.Views.Products;

public partial class ProductImportView
{
    public ProductImportView()
    {
        InitializeComponent();
    }
}
