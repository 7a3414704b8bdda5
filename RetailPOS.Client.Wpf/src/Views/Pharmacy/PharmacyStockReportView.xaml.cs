/*
 * Code-behind that only loads this control's XAML-defined content.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Pharmacy;

public partial class PharmacyStockReportView : UserControl
{
    public PharmacyStockReportView()
    {
        InitializeComponent();
    }
}
