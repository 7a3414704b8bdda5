/*
 * Code-behind for the period closing view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Reports;

public partial class PeriodClosingView : UserControl
{
    public PeriodClosingView()
    {
        InitializeComponent();
    }
}
