namespace RetailPOS.Application.DTOs;

/// <summary>Sales-mix line — one payment mode with its amount and share of the total.</summary>
public record SalesMixDto(string Mode, decimal Amount, decimal Percent);
