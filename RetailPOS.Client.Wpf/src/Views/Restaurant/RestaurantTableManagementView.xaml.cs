/*
 * Code-behind for the restaurant table management view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Restaurant;

public partial class RestaurantTableManagementView : UserControl
{
    public RestaurantTableManagementView()
    {
        InitializeComponent();
    }
}
