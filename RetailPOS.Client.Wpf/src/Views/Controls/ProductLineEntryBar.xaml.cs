/*
 * Joins an item search and a quantity box into one entry row. When the search reports an item
 * chosen, focus moves to the quantity box with its text selected. Enter there, or the Add button,
 * runs the bound AddCommand, then sends focus back to the search for the next item. Quantity text
 * and the command arrive through bindings, so the row holds no line data of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetailPOS.Client.Wpf.ViewModels;

namespace RetailPOS.Client.Wpf.Views.Controls;

/// <summary>
/// Field entry for a product and quantity: search, move into qty, press Enter to add.
///
/// It reports "Add" upward and so stays document-agnostic.
/// </summary>
public partial class ProductLineEntryBar : UserControl
{
    public static readonly DependencyProperty PickerProperty = DependencyProperty.Register(
        nameof(Picker), typeof(ProductPicker), typeof(ProductLineEntryBar));

    /// <summary>
    /// Binds two-way by default, so typed quantities flow back to the bound source without the
    /// binding having to ask for it.
    /// </summary>
    public static readonly DependencyProperty QtyTextProperty = DependencyProperty.Register(
        nameof(QtyText), typeof(string), typeof(ProductLineEntryBar),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty AddCommandProperty = DependencyProperty.Register(
        nameof(AddCommand), typeof(ICommand), typeof(ProductLineEntryBar));

    public static readonly DependencyProperty ItemLabelProperty = DependencyProperty.Register(
        nameof(ItemLabel), typeof(string), typeof(ProductLineEntryBar),
        new PropertyMetadata("Item - type a name, code or barcode"));

    public static readonly DependencyProperty QtyLabelProperty = DependencyProperty.Register(
        nameof(QtyLabel), typeof(string), typeof(ProductLineEntryBar),
        new PropertyMetadata("Qty"));

    public static readonly DependencyProperty AddLabelProperty = DependencyProperty.Register(
        nameof(AddLabel), typeof(string), typeof(ProductLineEntryBar),
        new PropertyMetadata("Add"));

    public ProductLineEntryBar()
    {
        InitializeComponent();
    }

    public ProductPicker? Picker
    {
        get => (ProductPicker?)GetValue(PickerProperty);
        set => SetValue(PickerProperty, value);
    }

    public string QtyText
    {
        get => (string)GetValue(QtyTextProperty);
        set => SetValue(QtyTextProperty, value);
    }

    public ICommand? AddCommand
    {
        get => (ICommand?)GetValue(AddCommandProperty);
        set => SetValue(AddCommandProperty, value);
    }

    public string ItemLabel
    {
        get => (string)GetValue(ItemLabelProperty);
        set => SetValue(ItemLabelProperty, value);
    }

    public string QtyLabel
    {
        get => (string)GetValue(QtyLabelProperty);
        set => SetValue(QtyLabelProperty, value);
    }

    public string AddLabel
    {
        get => (string)GetValue(AddLabelProperty);
        set => SetValue(AddLabelProperty, value);
    }

    /// <summary>Moves the caret into the item search.</summary>
    public void FocusItem() => ItemBox.FocusInput();

    private void ItemBox_ItemChosen(object? sender, EventArgs e)
    {
        QtyBox.Focus();
        // Selecting everything lets the first keystroke replace the previous quantity instead of
        // appending to it.
        QtyBox.SelectAll();
    }

    private void QtyBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Every other key passes through, so the box still accepts digits and editing keys as
        // usual.
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;   // don't also fire the view's default button or a new line
        AddAndReturnToItem();
    }

    private void AddButton_Click(object sender, RoutedEventArgs e) => AddAndReturnToItem();

    /// <summary>
    /// Focus is queued at Input priority rather than set at once, so the move back to the search
    /// runs after this handler and the command have returned.
    /// </summary>
    private void AddAndReturnToItem()
    {
        // A null command or a false CanExecute adds nothing, yet focus still returns to the
        // search.
        if (AddCommand?.CanExecute(null) == true)
            AddCommand.Execute(null);

        // Back to product search for the next item
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, FocusItem);
    }
}
