using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class FuelSalesReportView : UserControl { public FuelSalesReportView() { InitializeComponent(); } }
