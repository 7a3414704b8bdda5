namespace RetailPOS.Client.Wpf.Views.Shared;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Reusable Bank Account picker.
/// </summary>
public partial class BankAccountPicker : UserControl
{
    /// <summary>
    /// Constructor only loads the markup; there is no code-behind logic.
    /// </summary>
    public BankAccountPicker()
    {
        this.InitializeComponent();
    }
}
