/*
 * Immutable records for catering kitchen data: ingredient lines with required, issued, on-hand and
 * to-buy quantities and costs, an event sheet that groups those lines with dishes and notes, issue
 * requests, and purchase lines.
 */
namespace RetailPOS.Application.DTOs;

public record CateringKitchenLineDto(
    int ProductId,
    string Code,
    string Name,
    string UnitName,
    decimal Required,
    decimal Issued,
    decimal OnHand,
    decimal ToBuy,
    decimal CostPrice,
    decimal Cost,
    IReadOnlyList<string> Dishes);

public record CateringKitchenSheetDto(
    int EventId,
    string EventNo,
    string Title,
    DateTime EventDate,
    int Guests,
    IReadOnlyList<CateringKitchenLineDto> Lines,
    decimal EstimatedCost,
    IReadOnlyList<CateringEventDishDto> Dishes,
    string KitchenNotes);

public record CateringIssueLineDto(int ProductId, decimal Quantity);

/// <summary>
/// Has the same fields as the kitchen line, but lists event names instead of dish names.
/// </summary>
public record CateringPurchaseLineDto(
    int ProductId,
    string Code,
    string Name,
    string UnitName,
    decimal Required,
    decimal Issued,
    decimal OnHand,
    decimal ToBuy,
    decimal CostPrice,
    decimal ToBuyCost,
    IReadOnlyList<string> Events);
