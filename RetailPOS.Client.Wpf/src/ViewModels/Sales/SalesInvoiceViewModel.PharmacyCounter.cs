using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>The pharmacy counter's hooks into the cart: the chosen insurance panel, a scanned pack and each new line's rack.</summary>
public partial class SalesInvoiceViewModel
{
    /// <summary>A chosen panel gives its discount on every line; clearing the panel leaves the cart as it is.</summary>
    private void ApplyPharmacyPanel(PharmacyPanelDto? panel)
    {
        if (panel is null) return;
        foreach (var line in CartLines)
            line.DiscountPct = panel.DiscountPct;
        RecalculateTotals();
    }

    /// <summary>A pack scanned on the counter (GS1 code) adds its product in its sales unit.</summary>
    private async Task AddScannedPackProductAsync(int productId)
    {
        var product = await _productApi.GetByIdAsync(productId);
        if (product is null)
        {
            StatusMessage = "The scanned pack's product was not found.";
            return;
        }
        await AddProductToCartAsync(product.Id, product.Name, product.Barcode, product.SalesUnitId,
            product.AvailableUnits?.FirstOrDefault(u => u.Id == product.SalesUnitId)?.Abbreviation ?? "Pcs",
            product.SalePrice, product.TaxRatePercent);
    }

    /// <summary>Shows where the medicine sits; a failed lookup leaves the line as it is.</summary>
    private async Task EnrichPharmacyLineAsync(CartLineViewModel line)
    {
        if (_pharmacyApi is null) return;
        try
        {
            var info = await _pharmacyApi.GetProductInfoAsync(line.ProductId);
            line.RackLocation = info?.RackLocation;
        }
        catch { /* presentation only */ }
    }
}
