using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class FuelOrdersView : UserControl { public FuelOrdersView() { InitializeComponent(); } }
