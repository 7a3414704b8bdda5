/*
 * Code-behind for the monthly report package view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Reports;

public partial class MonthlyReportPackageView : UserControl
{
    public MonthlyReportPackageView()
    {
        InitializeComponent();
    }
}
