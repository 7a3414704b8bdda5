using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Purchase;

namespace RetailPOS.Client.Wpf.Views.Purchase;

/// <summary>
/// The purchase screen's held-drafts list. On Recall it hands the chosen draft back to the caller;
/// deleting a draft is done right here so the list stays current.
/// </summary>
public partial class PurchaseHeldDraftsWindow : Window
{
    private readonly List<PurchaseHeldDraft> _drafts;
    private readonly Func<PurchaseHeldDraft, Task<bool>> _delete;

    /// <summary>The draft the cashier chose to recall — null when they closed the window without choosing one.</summary>
    public PurchaseHeldDraft? Selected { get; private set; }

    /// <param name="drafts">The held drafts to show.</param>
    /// <param name="delete">Deletes a draft; returns false when it could not be deleted.</param>
    public PurchaseHeldDraftsWindow(IReadOnlyList<PurchaseHeldDraft> drafts, Func<PurchaseHeldDraft, Task<bool>> delete)
    {
        InitializeComponent();
        // With no current localization service the window keeps the WPF default flow direction.
        FlowDirection? flow = LocalizationService.Current?.FlowDirection;
        if (flow.HasValue)
        {
            FlowDirection = flow.GetValueOrDefault();
        }
        // Copied into a private list so deletions here never change the caller's collection.
        _drafts = drafts.ToList();
        _delete = delete;
        Render();
    }

    private void Render()
    {
        // Clearing the source first forces the grid to rebind, since a plain List raises no change
        // notifications.
        Grid.ItemsSource = null;
        Grid.ItemsSource = _drafts;
        if (_drafts.Count > 0)
        {
            // Preselects the first draft so Recall and Delete work without a click.
            Grid.SelectedIndex = 0;
        }
        EmptyText.Visibility = _drafts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CountText.Text = string.Format(LocalizationService.Current?["Purchase.Held.Count"] ?? "{0} held purchase(s)", _drafts.Count);
    }

    private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click on empty grid space with nothing selected does nothing.
        if (Grid.SelectedItem is PurchaseHeldDraft)
        {
            Recall_Click(sender, e);
        }
    }

    private void Recall_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not PurchaseHeldDraft draft)
        {
            return;
        }
        Selected = draft;
        // Setting DialogResult closes the modal window and reports success to the caller.
        DialogResult = true;
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not PurchaseHeldDraft draft)
        {
            return;
        }
        if (AppDialog.Show(MessageTranslator.Translate($"Delete the held purchase from {draft.SupplierName} ({draft.ItemCount} item(s))? This cannot be undone."), LocalizationService.Current?["Purchase.Held.Title"] ?? "Held purchases", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        // When the delete fails the draft stays listed, so the list matches what is still stored.
        if (!await _delete(draft))
        {
            return;
        }
        // Removed only after a confirmed delete, then rendered again so the count and empty text
        // update.
        _drafts.Remove(draft);
        Render();
    }
}
