using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

/// <summary>
/// One view for both voucher screens (receipt and payment entry); the view model's labels tell them apart.
/// </summary>
public partial class VoucherEntryView : UserControl
{
    public VoucherEntryView() => InitializeComponent();
}
