using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

/// <summary>Mobile Sync inbox view — the manager's "pending phone data" screen.</summary>
public partial class MobileSyncInboxView : UserControl
{
    /// <summary>
    /// Constructor only; the inbox is driven by XAML bindings.
    /// </summary>
    public MobileSyncInboxView() => InitializeComponent();
}
