using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>Prints specimen labels for a lab order on this terminal's sticker printer.</summary>
public interface ILabLabelPrinter
{
    Task PrintAsync(LabOrderDetailDto order, int copies = 1, CancellationToken ct = default);
}
