/*
 * Code-behind for the restaurant floor view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Restaurant;

public partial class RestaurantFloorView : UserControl
{
    public RestaurantFloorView()
    {
        InitializeComponent();
    }
}
