using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class NozzleTestView : UserControl { public NozzleTestView() { InitializeComponent(); } }
