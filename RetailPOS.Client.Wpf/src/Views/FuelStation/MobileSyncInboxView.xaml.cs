using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class MobileSyncInboxView : UserControl { public MobileSyncInboxView() { InitializeComponent(); } }
