using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class MissingDaysView : UserControl { public MissingDaysView() { InitializeComponent(); } }
