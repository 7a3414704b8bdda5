/*
 * Code-behind for a credit slip entry form that moves focus from field to field when Enter is
 * pressed, in this order: date, slip number, vehicle code, product, liters, amount. Enter in the
 * amount field submits the entry through the view model's command and starts the next slip.
 * Clicking the browse text opens a vehicle picker and writes the chosen code into the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class CreditSlipEntryView : UserControl
{
    public CreditSlipEntryView()
    {
        InitializeComponent();
    }

    // ── Form Keyboard Navigation ────────────────────────────────────────

    private void SlipDateInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            SlipNoTextBox.Focus();
            e.Handled = true;
        }
    }

    private void SlipNoTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            VehicleCodeTextBox.Focus();
            e.Handled = true;
        }
    }

    private void VehicleCodeTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ProductComboBox.Focus();
            e.Handled = true;
        }
    }

    private void ProductComboBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            LitersTextBox.Focus();
            e.Handled = true;
        }
    }

    private void LitersTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            AmountTextBox.Focus();
            // Selecting the existing amount lets a typed value replace it instead of being
            // appended to it.
            AmountTextBox.SelectAll();
            e.Handled = true;
        }
    }

    private void AmountTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // The key is marked handled before the command runs, so Enter goes no further even
            // when nothing is added.
            e.Handled = true;
            // If the DataContext is not this view model, or the command refuses to run, no entry
            // is added, but focus still returns to the date field.
            if (DataContext is CreditSlipEntryViewModel vm && vm.AddManualEntryCommand.CanExecute(null))
            {
                vm.AddManualEntryCommand.Execute(null);
            }
            // Going back to the first field lets the next slip be keyed in straight away.
            SlipDateInput.Focus();
        }
    }

    // ── Select from Registered Vehicles ─────────────────────────────────

    private void BrowseVehiclesText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not CreditSlipEntryViewModel vm)
            return;

        var picked = VehiclePickerWindow.PickOne(Window.GetWindow(this), vm.AvailableVehicles);
        // A null pick leaves the vehicle code and focus unchanged.
        if (picked is null)
            return;

        // The code is set on the view model property as text, not typed into the box directly.
        vm.NewEntryVehicleCodeText = picked.VehicleCode.ToString();
        VehicleCodeTextBox.Focus();
    }
}
