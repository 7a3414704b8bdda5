/*
 * Code-behind for the attendant accountability view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Reports;

public partial class AttendantAccountabilityView : UserControl
{
    public AttendantAccountabilityView()
    {
        InitializeComponent();
    }
}
