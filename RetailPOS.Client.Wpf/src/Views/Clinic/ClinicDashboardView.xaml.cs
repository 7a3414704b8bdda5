/*
 * Code-behind whose constructor only loads this control's XAML-defined content.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Clinic;

public partial class ClinicDashboardView : UserControl
{
    public ClinicDashboardView()
    {
        InitializeComponent();
    }
}
