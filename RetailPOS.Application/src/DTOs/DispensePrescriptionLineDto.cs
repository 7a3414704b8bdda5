namespace RetailPOS.Application.DTOs;

/// <summary>A single dispense line: which prescription line and how much to dispense now.</summary>
public record DispensePrescriptionLineDto(int PrescriptionLineId, decimal QuantityToDispense);
