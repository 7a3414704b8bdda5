/*
 * Code-behind for a user control that adds no logic or state; its constructor only loads the
 * XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using RetailPOS.Client.Wpf.ViewModels.Sales;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.Views.Sales;

public partial class CloseShiftView : UserControl
{
    public CloseShiftView()
    {
        // InitializeComponent builds the markup's element tree, so it must run before any code
        // touches named elements.
        InitializeComponent();
    }
}
