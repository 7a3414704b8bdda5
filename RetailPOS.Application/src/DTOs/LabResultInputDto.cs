/*
 * Record carrying one entry keyed by ItemId, with all other values optional.
 */
namespace RetailPOS.Application.DTOs;

public record LabResultInputDto(
    int ItemId,
    decimal? ResultValue,
    string? ResultText,
    string? Remarks);
