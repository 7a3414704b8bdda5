/*
 * Positional record holding one fuel trip's list-row summary, flattening tanker, driver, supplier
 * and invoice details beside loaded, delivered and remaining litre totals.
 */
namespace RetailPOS.Application.DTOs;

public record FuelTripListItemDto(
    int Id,
    string TripNo,
    DateTime LoadedAt,
    string Status,
    int TankerId,
    string TankerName,
    string TankerRegistrationNo,
    decimal TankerCapacityLiters,
    string DriverName,
    string SupplierName,
    string PurchaseInvoiceNo,
    decimal LoadedLiters,
    decimal DeliveredLiters,
    decimal RemainingLiters,
    DateTime? CompletedAt);
