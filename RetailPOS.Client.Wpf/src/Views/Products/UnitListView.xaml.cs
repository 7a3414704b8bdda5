/*
 * Code-behind that only loads this unit list control's XAML-defined content.
 */
using System.Windows.Controls;
using RetailPOS.Client.Wpf.ViewModels.Products;

namespace RetailPOS.Client.Wpf.Views.Products;

public partial class UnitListView : UserControl
{
    public UnitListView()
    {
        InitializeComponent();
    }
}
