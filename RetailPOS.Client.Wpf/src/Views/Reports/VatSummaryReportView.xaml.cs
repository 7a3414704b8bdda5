/*
 * VAT summary report view code-behind; the constructor only loads the layout declared in XAML,
 * with no other logic.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RetailPOS.Application.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Reports;

namespace RetailPOS.Client.Wpf.Views.Reports;

public partial class VatSummaryReportView : UserControl
{
    public VatSummaryReportView()
    {
        InitializeComponent();
    }
}
