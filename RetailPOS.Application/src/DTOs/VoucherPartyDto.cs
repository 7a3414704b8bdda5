namespace RetailPOS.Application.DTOs;

/// <summary>A debtor or creditor for the voucher picker, tagged with its kind.</summary>
public record VoucherPartyDto(string Kind, int Id, string? Code, string Name)
{
    /// <summary>
    /// A blank or whitespace Code is dropped, leaving no empty trailing segment.
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Code) ? $"{Name}  ·  {Kind}" : $"{Name}  ·  {Kind}  ·  {Code}";
}
