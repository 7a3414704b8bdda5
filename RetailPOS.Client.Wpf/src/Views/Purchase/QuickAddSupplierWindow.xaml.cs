/*
 * Modal dialog that creates a supplier from a required name plus optional phone, address, city and
 * tax number, filling every other field with fixed defaults. The caller passes the supplier code
 * and a starting name. Save trims and checks the name, sends the record through the supplier API
 * client, stores the returned id in CreatedSupplierId and sets DialogResult to true. Any failure
 * shows a translated message and lets the user retry.
 */
using System;
using System.Windows;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Views.Purchase;

/// <summary>تسجيل مورد سريع من شاشة الشراء.</summary>
public partial class QuickAddSupplierWindow : Window
{
    private readonly ISupplierApiClient _supplierApi;
    private readonly string _suggestedCode;
    public int? CreatedSupplierId { get; private set; }

    public QuickAddSupplierWindow(ISupplierApiClient supplierApi, string suggestedCode, string initialName)
    {
        InitializeComponent();
        var loc = LocalizationService.Current;
        if (loc is not null) FlowDirection = loc.FlowDirection;
        _supplierApi = supplierApi;
        _suggestedCode = suggestedCode;
        NameBox.Text = initialName ?? string.Empty;
        // Put the caret after the prefilled name so typing continues from its end.
        NameBox.CaretIndex = NameBox.Text.Length;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            ErrorText.Text = MessageTranslator.Translate("Enter the supplier name.");
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        // Disabled while the create call is pending so a second click cannot send a duplicate
        // supplier; re-enabled only on failure.
        SaveButton.IsEnabled = false;
        try
        {
            var dto = new UpsertSupplierDto(
                Code: _suggestedCode,
                Name: name,
                Type: "Local",
                SupplierGroupId: null,
                Phone: Nz(PhoneBox.Text),
                Email: null,
                Address: Nz(AddressBox.Text),
                City: Nz(CityBox.Text),
                NtnNumber: Nz(TaxNoBox.Text),
                CreditLimit: 0m,
                OpeningBalance: 0m,
                PaymentTermId: null,
                DiscountPct: 0m,
                TaxExempt: false,
                IsActive: true);

            var id = await _supplierApi.CreateAsync(dto);
            // The id is stored before DialogResult is set, so the caller can read it once the
            // dialog returns true.
            CreatedSupplierId = id;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = MessageTranslator.Translate("Could not save: " + ex.Message);
            ErrorText.Visibility = Visibility.Visible;
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null; anything else is trimmed, e.g. " 0300 " becomes
    /// "0300".
    /// </summary>
    private static string? Nz(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
