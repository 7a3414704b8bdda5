namespace RetailPOS.Application.DTOs;

/// <summary>
/// One dated card/UPI collection — a tender line of a bill, with the account it was
/// taken into.
/// </summary>
public record CardTakingDto(string Key, DateTime Date, string InvoiceNo, string Mode,
                            decimal Amount, int AccountId, string AccountName, string? Reference);
