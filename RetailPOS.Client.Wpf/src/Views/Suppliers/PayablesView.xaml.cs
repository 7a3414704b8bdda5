/*
 * Code-behind that only loads the control's XAML and adds no behaviour of its own.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Suppliers;

public partial class PayablesView : UserControl
{
    public PayablesView()
    {
        InitializeComponent();
    }
}
