/*
 * Code-behind that only loads this control's XAML-defined content.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Production;

public partial class BillOfMaterialsView : UserControl
{
    public BillOfMaterialsView()
    {
        InitializeComponent();
    }
}
