/*
 * Declares two immutable supplier records with the same editable fields; the detail record adds an
 * Id and a CurrentBalance, which the input record leaves out.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Positional record, so two instances are equal only when every field, CurrentBalance included,
/// matches.
/// </summary>
public record SupplierDetailDto(
    int Id,
    string Code,
    string Name,
    string? Type,
    int? SupplierGroupId,
    string? Phone,
    string? Email,
    string? Address,
    string? City,
    string? NtnNumber,
    decimal CreditLimit,
    decimal OpeningBalance,
    int? PaymentTermId,
    decimal DiscountPct,
    bool TaxExempt,
    bool IsActive,
    decimal CurrentBalance);

/// <summary>
/// This record has no Id or CurrentBalance, so neither value can be supplied through it.
/// </summary>
public record UpsertSupplierDto(
    string Code,
    string Name,
    string? Type,
    int? SupplierGroupId,
    string? Phone,
    string? Email,
    string? Address,
    string? City,
    string? NtnNumber,
    decimal CreditLimit,
    decimal OpeningBalance,
    int? PaymentTermId,
    decimal DiscountPct,
    bool TaxExempt,
    bool IsActive);
