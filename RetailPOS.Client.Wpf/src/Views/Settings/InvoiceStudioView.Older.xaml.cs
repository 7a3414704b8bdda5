using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.ViewModels.Settings;

namespace RetailPOS.Client.Wpf.Views.Settings;

/// <summary>
/// The invoice design studio: a design library shown as zoomable previews with
/// per-design presets — see <see cref="InvoiceStudioViewModel"/>.
/// </summary>
public partial class InvoiceStudioView : UserControl
{
    public InvoiceStudioView()
    {
        InitializeComponent();
        // Previews are rendered per card, so render only while the studio is loaded:
        // resume when it is shown again and pause when it is unloaded.
        Loaded += (_, _) => (DataContext as InvoiceStudioViewModel)?.Resume();
        // Pause and Resume run only when the DataContext is already the studio VM; with any other
        // context, load and unload do nothing.
        Unloaded += (_, _) => (DataContext as InvoiceStudioViewModel)?.Pause();
    }

    // Clicking a design card IS a selection: open it in the Designer.
    // SelectionChanged only fires on a real selection change, so re-clicking the selected
    // card doesn't open it again.
    private void DesignsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a single added design opens the Designer; a cleared selection or a multi-item
        // change opens nothing, and a change whose added item isn't a design summary is ignored
        // too.
        if (DataContext is InvoiceStudioViewModel vm && e.AddedItems.Count == 1
            && e.AddedItems[0] is PrintDesignSummaryDto design)
            vm.OpenDesignCommand.Execute(design);
    }
}
