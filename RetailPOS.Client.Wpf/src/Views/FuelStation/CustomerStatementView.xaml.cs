/*
 * Holds only a constructor that loads the XAML for this view.
 */
using System.Windows;
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class CustomerStatementView : UserControl
{
    public CustomerStatementView()
    {
        InitializeComponent();
    }
}
