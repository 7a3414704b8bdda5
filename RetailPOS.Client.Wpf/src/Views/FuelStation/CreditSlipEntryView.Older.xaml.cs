/*
 * Moves keyboard focus through the credit slip entry fields on Enter, in the order slip date, slip
 * number, vehicle code, product, liters and amount. Enter on the amount runs the view model's add
 * command and returns focus to the slip date for the next slip. Clicking the browse text opens a
 * vehicle picker over the view model's available vehicles and writes the chosen code back. Each
 * Enter handler marks the key handled, so no other handler acts on it.
 */
using System.Windows;
using System.Windows.Controls;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.ViewModels.FuelStation;
using System.Windows.Input;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

/// <summary>Orchestration-only code-behind — Enter-to-advance between inputs and the vehicle picker.</summary>
public partial class CreditSlipEntryView : UserControl
{
    public CreditSlipEntryView() => InitializeComponent();

    private void SlipDateInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        SlipNoTextBox.Focus();
        e.Handled = true;
    }

    private void SlipNoTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        VehicleCodeTextBox.Focus();
        e.Handled = true;
    }

    private void VehicleCodeTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        ProductComboBox.Focus();
        e.Handled = true;
    }

    private void ProductComboBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        LitersTextBox.Focus();
        e.Handled = true;
    }

    private void LitersTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        AmountTextBox.Focus();
        // Selecting all lets the operator type over the existing amount instead of appending to
        // it.
        AmountTextBox.SelectAll();
        e.Handled = true;
    }

    private void AmountTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Focus returns to the slip date whether or not the command could run.
        if (DataContext is CreditSlipEntryViewModel vm && vm.AddManualEntryCommand.CanExecute(null))
            vm.AddManualEntryCommand.Execute(null);
        SlipDateInput.Focus();
    }

    private void BrowseVehiclesText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Without the expected view model there is no vehicle list, so the click does nothing.
        if (DataContext is not CreditSlipEntryViewModel vm) return;
        CreditVehicleDto? picked = VehiclePickerWindow.PickOne(
            Window.GetWindow(this),
            vm.AvailableVehicles);
        // A null pick leaves the current vehicle code as it was.
        if (picked is null) return;
        // The code is written as text to the bound property, so vehicle code 42 becomes "42".
        // Focus then moves to the code box so that Enter continues the sequence.
        vm.NewEntryVehicleCodeText = picked.VehicleCode.ToString();
        VehicleCodeTextBox.Focus();
    }
}
