/*
 * One report row holding an order booker's pending, approved and rejected counts, plus approved
 * value and approval rate.
 */
namespace RetailPOS.Application.DTOs;

public record OrderBookerPerformanceLineDto(
    int OrderBookerId,
    string OrderBookerName,
    int PendingCount,
    int ApprovedCount,
    int RejectedCount,
    decimal ApprovedValue,
    decimal ApprovalRatePct);
