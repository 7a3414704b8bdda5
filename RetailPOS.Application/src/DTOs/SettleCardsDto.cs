namespace RetailPOS.Application.DTOs;

/// <summary>
/// The operator selects collections and credits their total into a bank.
/// </summary>
public record SettleCardsDto(
    IReadOnlyList<string> Keys,   // tender-line keys for the selected collections
    decimal Credited,             // total bank credit
    DateTime SettledOn,
    string? Notes = null);
