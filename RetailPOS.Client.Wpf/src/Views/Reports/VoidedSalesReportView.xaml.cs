/*
 * Voided sales report view code-behind; its constructor only builds the layout declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;
using RetailPOS.Application.Services;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Views.Reports;

public partial class VoidedSalesReportView : UserControl
{
    public VoidedSalesReportView()
    {
        InitializeComponent();
    }
}
