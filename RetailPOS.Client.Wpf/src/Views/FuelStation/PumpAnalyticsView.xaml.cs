using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class PumpAnalyticsView : UserControl { public PumpAnalyticsView() { InitializeComponent(); } }
