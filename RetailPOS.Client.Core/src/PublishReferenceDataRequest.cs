/*
 * Carries reference data to publish: tanks, nozzles, customers and suppliers are required, while
 * the nine remaining collections default to null when left out.
 */
namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// As a positional record, equality compares these list references, not their contents.
/// </summary>
public record PublishReferenceDataRequest(
    List<TankRef> Tanks,
    List<NozzleRef> Nozzles,
    List<CustomerRef> Customers,
    List<SupplierRef> Suppliers,
    List<RouteRef>? Routes = null,
    List<OutletRef>? Outlets = null,
    List<OrderBookerRef>? OrderBookers = null,
    List<ProductRef>? Products = null,
    List<BookedOrderStatusRef>? RecentBookedOrders = null,
    List<DeliveryAssignmentRef>? DeliveryAssignments = null,
    List<CreditVehicleRef>? CreditVehicles = null,
    List<ExpenseCategoryRef>? ExpenseCategories = null,
    List<FuelPriceRef>? FuelPrices = null);
