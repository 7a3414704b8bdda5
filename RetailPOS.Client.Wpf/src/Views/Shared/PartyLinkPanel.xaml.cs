namespace RetailPOS.Client.Wpf.Views.Shared;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Reusable panel for linking a customer or supplier to a user.
/// </summary>
public partial class PartyLinkPanel : UserControl
{
    /// <summary>
    /// Constructor only loads the markup; there is no code-behind logic.
    /// </summary>
    public PartyLinkPanel()
    {
        this.InitializeComponent();
    }
}
