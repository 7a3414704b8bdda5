/*
 * Code-behind for the pump staff view; its constructor only calls InitializeComponent to build the
 * XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class PumpStaffView : UserControl
{
    public PumpStaffView()
    {
        InitializeComponent();
    }
}
