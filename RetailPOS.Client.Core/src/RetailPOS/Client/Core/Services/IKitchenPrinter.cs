namespace RetailPOS.Client.Core.Services;

/// <summary>
/// Contract for printing a Kitchen Order Ticket.
/// </summary>
public interface IKitchenPrinter
{
    /// <summary>
    /// Prints a kitchen order ticket for one table's lines.
    /// </summary>
    Task PrintKotAsync(string tableName, IReadOnlyList<KotLine> lines, CancellationToken ct = default);
    /// <summary>
    /// Callers can check availability before printing.
    /// </summary>
    Task<bool> IsPrinterAvailableAsync(CancellationToken ct = default);
}
