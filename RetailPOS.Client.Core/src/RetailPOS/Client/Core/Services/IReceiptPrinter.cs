namespace RetailPOS.Client.Core.Services;

/// <summary>
/// Contract for all receipt printer drivers.
/// </summary>
public interface IReceiptPrinter
{
    /// <summary>
    /// Contract shared by all receipt printer drivers, including cash drawer control.
    /// </summary>
    Task PrintReceiptAsync(ReceiptData receipt, CancellationToken ct = default);
    Task OpenCashDrawerAsync(CancellationToken ct = default);
    Task<bool> IsPrinterAvailableAsync(CancellationToken ct = default);
}
