/*
 * Carries one combo rule's four values as an immutable positional record.
 */
namespace RetailPOS.Application.DTOs;

public record ComboRuleDto(decimal MinLiters, int ProductId, string ProductName, decimal Qty);
