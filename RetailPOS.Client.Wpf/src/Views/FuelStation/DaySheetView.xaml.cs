/*
 * Holds only a constructor that loads this view's XAML layout.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class DaySheetView : UserControl
{
    public DaySheetView()
    {
        InitializeComponent();
    }
}
