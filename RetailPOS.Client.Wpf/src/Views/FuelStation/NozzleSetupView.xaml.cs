using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class NozzleSetupView : UserControl { public NozzleSetupView() { InitializeComponent(); } }
