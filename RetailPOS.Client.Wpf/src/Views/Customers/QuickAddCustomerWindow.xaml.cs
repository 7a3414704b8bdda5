/*
 * A dialog that collects a new customer's name, plus optional VAT and address details, checks them
 * and creates the customer through the customer API. The suggested code comes from the caller and
 * is sent unchanged. On a successful save the returned id is stored in CreatedCustomerId and
 * DialogResult is set to true, which closes a window opened with ShowDialog. The caller reads the
 * id after that.
 */
using System.Windows;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Views.Customers;

public partial class QuickAddCustomerWindow : Window
{
    private readonly ICustomerApiClient _customerApi;
    private readonly string _suggestedCode;

    public int? CreatedCustomerId { get; private set; }

    public QuickAddCustomerWindow(ICustomerApiClient customerApi, string suggestedCode, string initialName)
    {
        InitializeComponent();
        _customerApi = customerApi;
        _suggestedCode = suggestedCode;
        NameBox.Text = initialName ?? string.Empty;
        NameBox.CaretIndex = NameBox.Text.Length;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // Only digits are kept, so separators are dropped before the check. For example,
        // "3001-2345" becomes "30012345", which has 8 digits and fails the 15-digit rule.
        var vat = new string(VatBox.Text.Where(char.IsDigit).ToArray());
        var building = BuildingBox.Text.Trim();
        var postal = PostalBox.Text.Trim();

        string? error = null;
        // The checks run in order and only the first failure is shown. Blank VAT, building and
        // postal fields are optional and skip their format checks.
        if (name.Length == 0)
        {
            error = "Enter the customer name.";
        }
        else if (vat.Length > 0 && (vat.Length != 15 || vat[0] != '3' || vat[^1] != '3'))
        {
            error = "A Saudi VAT number is 15 digits and starts and ends with 3.";
        }
        else if (building.Length > 0 && (building.Length != 4 || !building.All(char.IsDigit)))
        {
            error = "Building number must be 4 digits.";
        }
        else if (postal.Length > 0 && (postal.Length != 5 || !postal.All(char.IsDigit)))
        {
            error = "Postal code must be 5 digits.";
        }

        if (error != null)
        {
            ErrorText.Text    = MessageTranslator.Translate(error);
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        // The button stays disabled during the await so the same customer cannot be submitted
        // twice. It is re-enabled only on failure, because success closes the dialog.
        SaveButton.IsEnabled = false;
        try
        {
            // CustomerType depends only on whether a VAT number was given: "Business" if there is
            // one, otherwise "Regular". Fields that are blank become null through Nz.
            var dto = new UpsertCustomerDto(
                Code:            _suggestedCode,
                Name:            name,
                CustomerType:    vat.Length > 0 ? "Business" : "Regular",
                CustomerGroupId: null,
                Phone:           Nz(PhoneBox.Text),
                Email:           null,
                Address:         Nz(AddressBox.Text),
                City:            Nz(CityBox.Text),
                CnicOrTaxNo:     null,
                CreditLimit:     0,
                OpeningBalance:  0,
                DiscountPct:     0,
                TaxExempt:       false,
                IsActive:        true,
                VatNumber:       vat.Length > 0 ? vat : null,
                Crn:             Nz(CrnBox.Text),
                BuildingNumber:  Nz(building),
                District:        Nz(DistrictBox.Text),
                PostalCode:      Nz(postal),
                AdditionalNumber:Nz(""));

            var newId = await _customerApi.CreateAsync(dto);
            CreatedCustomerId = newId;
            DialogResult      = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text       = MessageTranslator.Translate("Could not save: " + ex.Message);
            ErrorText.Visibility = Visibility.Visible;
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Whitespace-only or null input becomes null, and any other input is trimmed. For example, "
    /// " gives null and " Riyadh " gives "Riyadh".
    /// </summary>
    private static string? Nz(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
