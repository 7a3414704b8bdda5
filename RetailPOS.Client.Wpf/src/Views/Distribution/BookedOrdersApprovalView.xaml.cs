/*
 * Code-behind for a UserControl; construction only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Distribution;

public partial class BookedOrdersApprovalView : UserControl
{
    public BookedOrdersApprovalView() => InitializeComponent();
}
