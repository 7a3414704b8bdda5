/*
 * Immutable record describing one lab test with its price, linked service id, optional consumable
 * product and quantity, and its reference ranges as LabRangeDto entries.
 */
namespace RetailPOS.Application.DTOs;

public record LabTestDto(
    int Id,
    string Code,
    string Name,
    string NameArabic,
    string NameUrdu,
    string Department,
    string SampleType,
    string Unit,
    string ResultType,
    int DecimalPlaces,
    int TurnaroundHours,
    int ServiceId,
    decimal Price,
    int? ConsumableProductId,
    string ConsumableProductName,
    decimal ConsumableQty,
    bool IsActive,
    IReadOnlyList<LabRangeDto> Ranges);
