/*
 * Holds returned reference data with the same four required and nine optional lists as the publish
 * request, plus a nullable publish timestamp.
 */
namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// PublishedAt has no default, so every construction must supply it, even as null, before any
/// optional list can be passed positionally.
/// </summary>
public record ReferenceDataResponse(
    List<TankRef> Tanks,
    List<NozzleRef> Nozzles,
    List<CustomerRef> Customers,
    List<SupplierRef> Suppliers,
    DateTime? PublishedAt,
    List<RouteRef>? Routes = null,
    List<OutletRef>? Outlets = null,
    List<OrderBookerRef>? OrderBookers = null,
    List<ProductRef>? Products = null,
    List<BookedOrderStatusRef>? RecentBookedOrders = null,
    List<DeliveryAssignmentRef>? DeliveryAssignments = null,
    List<CreditVehicleRef>? CreditVehicles = null,
    List<ExpenseCategoryRef>? ExpenseCategories = null,
    List<FuelPriceRef>? FuelPrices = null);
