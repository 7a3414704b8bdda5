/*
 * Code-behind whose constructor only loads this control's XAML-defined content.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Catering;

public partial class CateringBookingWizardView : UserControl
{
    public CateringBookingWizardView()
    {
        InitializeComponent();
    }
}
