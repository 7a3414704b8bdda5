/*
 * Request record combining party, date range, billing definition, shop and business type; bill
 * date, design and notes are optional and default to null.
 */
using RetailPOS.Domain.Enums;
namespace RetailPOS.Application.DTOs;

public record BillRequestDto(
    BillPartyDto Party,
    DateTime From, DateTime To, BillingDefinition Definition,
    BillShopDto Shop, string BusinessType,
    DateTime? BillDate = null, int? DesignId = null, string? Notes = null);
