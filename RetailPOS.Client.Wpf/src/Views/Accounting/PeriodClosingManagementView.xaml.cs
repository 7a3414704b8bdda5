/*
 * Code-behind for the period closing view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Accounting;

public partial class PeriodClosingManagementView : UserControl
{
    public PeriodClosingManagementView()
    {
        InitializeComponent();
    }
}
