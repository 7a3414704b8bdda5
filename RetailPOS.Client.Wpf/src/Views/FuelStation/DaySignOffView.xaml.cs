/*
 * Holds only a constructor that loads this view's XAML layout.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class DaySignOffView : UserControl
{
    public DaySignOffView()
    {
        InitializeComponent();
    }
}
