using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>Prints pharmacy dispensing labels on this terminal's sticker printer.</summary>
public interface IDrugLabelPrinter
{
    Task PrintAsync(IReadOnlyList<DrugLabelDto> labels, CancellationToken ct = default);
}
