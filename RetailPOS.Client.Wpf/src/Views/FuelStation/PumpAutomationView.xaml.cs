using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class PumpAutomationView : UserControl { public PumpAutomationView() { InitializeComponent(); } }
