/*
 * Code-behind that only loads the nozzle test view's XAML markup.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class NozzleTestView : UserControl
{
    public NozzleTestView()
    {
        InitializeComponent();
    }
}
