/*
 * Records carrying a booked order in and out: the create input with product lines, the result with
 * names, status, totals and invoice link, and a rejection body.
 */
namespace RetailPOS.Application.DTOs;

public record BookedOrderLineInputDto(int ProductId, decimal Qty, int UnitId, decimal UnitPrice);

public record CreateBookedOrderDto(
    int CustomerId,
    int OrderBookerId,
    DateTime BookedAt,
    List<BookedOrderLineInputDto> Lines);

public record BookedOrderLineResultDto(
    int Id,
    int ProductId,
    string ProductName,
    decimal Qty,
    string UnitAbbreviation,
    decimal UnitPrice,
    decimal LineTotal);

/// <summary>
/// Rejection reason and invoice fields may be null; both outlet amounts default to zero when
/// omitted.
/// </summary>
public record BookedOrderResultDto(
    int Id,
    int CustomerId,
    string CustomerName,
    int OrderBookerId,
    string OrderBookerName,
    DateTime BookedAt,
    string Status,
    string? RejectionReason,
    int? SalesInvoiceId,
    string? InvoiceNo,
    decimal Total,
    List<BookedOrderLineResultDto> Lines,
    decimal OutletCreditLimit = 0m,
    decimal OutletCurrentBalance = 0m);

public record RejectBookedOrderDto(string Reason);
