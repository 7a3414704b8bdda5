using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

/// <summary>
/// One row in the picker grid — the credit-account vehicle plus display fields and a
/// "probably the same physical vehicle as another row" flag.
/// </summary>
public class VehiclePickerRow
{
    public required CreditVehicleDto Vehicle { get; init; }
    public int VehicleCode => Vehicle.VehicleCode;
    public string PlateNumber => Vehicle.PlateNumber;
    public string CustomerName => Vehicle.CustomerName;
    public string? VehicleType => Vehicle.VehicleType;
    public bool IsDuplicateRisk { get; init; }
    /// <summary>
    /// Empty for non-duplicates so the grid column shows nothing rather than a placeholder.
    /// </summary>
    public string DuplicateWarning => IsDuplicateRisk ? "⚠" : "";
}

public partial class VehiclePickerWindow : Window
{
    /// <summary>
    /// The full sorted list, built once and kept so every search filters from all rows rather than
    /// from the last result.
    /// </summary>
    private readonly List<VehiclePickerRow> _allRows;

    /// <summary>
    /// Stays null unless a row is confirmed, and PickOne returns null when the dialog is cancelled.
    /// </summary>
    public CreditVehicleDto? SelectedVehicle { get; private set; }

    public VehiclePickerWindow(IEnumerable<CreditVehicleDto> vehicles)
    {
        InitializeComponent();

        var list = vehicles.ToList();

        // Group plates by their normalized digit signature — two rows sharing the same
        // digits are probable duplicate entries of the same physical vehicle (e.g. "33-4455"
        // vs "34-4455"), which the driver can't be expected to notice from a single row.
        var digitSignatureCounts = list
            .GroupBy(v => new string(v.PlateNumber.Where(char.IsDigit).ToArray()))
            .Where(g => g.Key.Length > 0)
            .ToDictionary(g => g.Key, g => g.Count());

        // The signature must be built exactly as in the grouping above, or the lookup misses.
        // Plates with no digits are left out of the dictionary, so they are never flagged, even if
        // several exist. Rows are sorted by vehicle code.
        _allRows = list
            .Select(v => new VehiclePickerRow
            {
                Vehicle = v,
                IsDuplicateRisk = digitSignatureCounts.TryGetValue(
                    new string(v.PlateNumber.Where(char.IsDigit).ToArray()), out var count) && count > 1
            })
            .OrderBy(r => r.VehicleCode)
            .ToList();

        VehiclesGrid.ItemsSource = new ObservableCollection<VehiclePickerRow>(_allRows);

        // Focus is set on Loaded, since before the window loads the box can't take keyboard focus.
        Loaded += (_, _) => SearchBox.Focus();
    }

    /// <summary>
    /// Shows the picker as a dialog over <paramref name="owner"/>.
    /// Returns the chosen vehicle, or null if the driver cancelled.
    /// </summary>
    public static CreditVehicleDto? PickOne(Window owner, IEnumerable<CreditVehicleDto> vehicles)
    {
        var window = new VehiclePickerWindow(vehicles) { Owner = owner };
        return window.ShowDialog() == true ? window.SelectedVehicle : null;
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var term = SearchBox.Text;
        // A blank or whitespace-only term shows every row. Otherwise a row matches if the term is
        // a case-insensitive substring of its code, plate, customer or type; a null type never
        // matches.
        var filtered = string.IsNullOrWhiteSpace(term)
            ? _allRows
            : _allRows.Where(r =>
                r.VehicleCode.ToString().Contains(term, StringComparison.OrdinalIgnoreCase) ||
                r.PlateNumber.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                r.CustomerName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (r.VehicleType?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false))
              .ToList();

        VehiclesGrid.ItemsSource = new ObservableCollection<VehiclePickerRow>(filtered);
        // The first match is preselected, so Enter right after typing picks it. An empty result
        // leaves nothing selected, and Enter then does nothing.
        if (filtered.Count > 0)
            VehiclesGrid.SelectedIndex = 0;
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            // Hand arrow-key navigation off to the grid so the driver can pick a row
            // without reaching for the mouse.
            VehiclesGrid.Focus();
            // Guards against an empty grid, where index 0 doesn't exist.
            if (VehiclesGrid.Items.Count > 0)
                VehiclesGrid.SelectedIndex = 0;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter in the search box confirms whatever row is currently selected in the grid.
            ConfirmSelection();
            e.Handled = true;
        }
    }

    private void VehiclesGrid_KeyDown(object sender, KeyEventArgs e)
    {
        // Handled only for Enter, so the grid's own arrow and paging keys keep working.
        if (e.Key != Key.Enter) return;
        ConfirmSelection();
        e.Handled = true;
    }

    private void VehiclesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ConfirmSelection();
    }

    private void SelectButton_Click(object sender, RoutedEventArgs e)
    {
        ConfirmSelection();
    }

    private void ConfirmSelection()
    {
        // With no row selected this does nothing, and the dialog stays open.
        if (VehiclesGrid.SelectedItem is VehiclePickerRow row)
        {
            SelectedVehicle = row.Vehicle;
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
