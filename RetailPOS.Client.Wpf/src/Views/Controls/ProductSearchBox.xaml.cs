using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetailPOS.Client.Wpf.ViewModels;

namespace RetailPOS.Client.Wpf.Views.Controls;

/// <summary>
/// Keyboard-first product search: type, arrow through, Enter to pick.
///
/// The document still owns the line it adds; here is only the part common to every
/// selected-products table.
/// </summary>
public partial class ProductSearchBox : UserControl
{
    public static readonly DependencyProperty PickerProperty = DependencyProperty.Register(
        nameof(Picker), typeof(ProductPicker), typeof(ProductSearchBox));

    public ProductSearchBox()
    {
        InitializeComponent();

        Combo.DropDownOpened += (_, _) =>
        {
            // Put the caret in the typed text so each key extends it - selecting the item's
            // own text here would make every keystroke replace the whole search.
            if (Combo.Template.FindName("PART_EditableTextBox", Combo) is TextBox box)
            {
                box.SelectionStart = box.Text.Length;
                box.SelectionLength = 0;
            }
        };
        // The combo marks Enter handled when it closes its open drop-down, so the handler also
        // takes handled keys.
        Combo.AddHandler(KeyDownEvent, new KeyEventHandler(Combo_KeyDown), true);
    }

    public ProductPicker? Picker
    {
        get => (ProductPicker?)GetValue(PickerProperty);
        set => SetValue(PickerProperty, value);
    }

    /// <summary>Raised when Enter would hand the highlighted item off to the qty box.</summary>
    public event EventHandler? ItemChosen;

    /// <summary>
    /// Puts the caret in the search box and selects what is typed there.
    /// </summary>
    public void FocusInput()
    {
        // Applying the template first makes the text box part findable even when the combo has not
        // been shown yet.
        Combo.ApplyTemplate();
        Combo.Focus();
        if (Combo.Template.FindName("PART_EditableTextBox", Combo) is TextBox box)
        {
            box.Focus();
            box.SelectAll();
        }
    }

    private void Combo_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Picker is null)
            return;

        // Enter with nothing highlighted takes the first item, so typing a full code or barcode
        // then Enter adds the top match.
        if (Picker.Selected is null && Picker.Items.Count > 0)
            Picker.Selected = Picker.Items[0];
        // With no match at all, Enter is left unhandled and no item is handed on.
        if (Picker.Selected is null)
            return;

        e.Handled = true;
        Combo.IsDropDownOpen = false;
        // The hand-off waits until the combo has closed and put the item's text in the box, so
        // moving focus to quantity does not cut that short.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            ItemChosen?.Invoke(this, EventArgs.Empty));    // after the editable text settles
    }
}
