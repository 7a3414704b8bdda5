using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class FuelMarginsView : UserControl { public FuelMarginsView() { InitializeComponent(); } }
