/*
 * Code-behind for the onboarding view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Administration;

public partial class ZatcaOnboardingView : UserControl
{
    public ZatcaOnboardingView()
    {
        InitializeComponent();
    }
}
