namespace RetailPOS.Application.DTOs;

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
/// <summary>Create an over-the-counter sale. One of Liters or Amount must be supplied.</summary>
/// <param name="ShiftSessionId">An Open shift that belongs to the same station.</param>
/// <param name="ProductId">A fuel product (has a current station price).</param>
/// <param name="Liters">Quantity to sell — supply this OR Amount.</param>
/// <param name="Amount">Money the customer is paying — auto-computes Liters. Supply this OR Liters.</param>
/// <param name="PaymentMode">Cash | Bank | Credit | POSCard | Mixed</param>
/// <param name="MoneyAccountId">Destination till/bank account (defaults to the station's default receiving account).</param>
/// <param name="LoyaltyPhone">Optional registered-customer phone — points are awarded on the sale.</param>
/// <param name="RedeemPoints">Optional loyalty points to redeem against this sale.</param>
public record CreateCounterSaleDto(
    int ShiftSessionId,
    int ProductId,
    decimal? Liters,
    decimal? Amount,
    string PaymentMode,
    int UserId,
    int? MoneyAccountId = null,
    string? LoyaltyPhone = null,
    int RedeemPoints = 0);
#endif

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
/// <summary>Result of a counter sale (carries the printable receipt fields).</summary>
public record CounterSaleResultDto(
    int Id,
    int SalesInvoiceId,
    string InvoiceNo,
    string ProductName,
    decimal Liters,
    decimal UnitPrice,
    decimal Amount,
    string PaymentMode,
    DateTime SoldAt,
    string? CustomerName = null,
    int PointsEarned = 0,
    int PointsRedeemed = 0,
    int PointsBalance = 0);
#endif

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
/// <summary>
/// Loyalty balance for a customer found by phone. Points is the whole-point count and PointsValue
/// its money worth, kept as decimal like the sale amounts. The record only carries these two fields
/// and does not derive one from the other, so any rate linking them is set by whoever builds it.
/// CustomerId and Phone let a later sale be tied to the same customer.
/// </summary>
public record LoyaltyLookupDto(int CustomerId, string Name, string Phone, int Points, decimal PointsValue);
#endif

/// <summary>The station (Pump House) a POS terminal draws fuel from. StationWarehouseId is null for a Supermarket terminal.</summary>
public record TerminalStationDto(int TerminalId, string TerminalName, int? StationWarehouseId, string? StationName);
