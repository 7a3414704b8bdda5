/*
 * Code-behind that only loads this control's XAML-defined content.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class CreditDriverView : UserControl
{
    public CreditDriverView()
    {
        InitializeComponent();
    }
}
