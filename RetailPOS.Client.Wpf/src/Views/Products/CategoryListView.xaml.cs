/*
 * Code-behind for the category list view; the constructor only loads its XAML.
 */
namespace RetailPOS.Client.Wpf.Views.Products;

public partial class CategoryListView
{
    public CategoryListView()
    {
        InitializeComponent();
    }
}
