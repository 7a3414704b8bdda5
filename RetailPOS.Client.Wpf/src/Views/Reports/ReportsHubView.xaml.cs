using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Reports;

public partial class ReportsHubView : UserControl { public ReportsHubView() => InitializeComponent(); }
