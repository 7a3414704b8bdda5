/*
 * Code-behind that only loads this control's XAML-defined content.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Pharmacy;

public partial class PrescriptionView : UserControl
{
    public PrescriptionView()
    {
        InitializeComponent();
    }
}
