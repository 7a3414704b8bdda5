/*
 * Defines plain data records for products, booked orders and their lines, booked-order status and
 * delivery assignments. A BookedOrderSyncPayload carries its BookedOrderLinePayload items in
 * Lines, while the other records stand alone. No record has methods or shared state; each only
 * holds values set at construction or through init.
 */
namespace RetailPOS.Client.Core.ApiClient;

public record ProductRef(int Id, string Name, int SalesUnitId, string UnitAbbreviation, decimal SalePrice)
{
    /// <summary>
    /// Declaring each positional property explicitly makes the record use it instead of generating
    /// its own, so the constructor, Deconstruct and value equality still follow the parameter
    /// order.
    /// </summary>
    public int Id { get; init; } = Id;
    public string Name { get; init; } = Name;
    public int SalesUnitId { get; init; } = SalesUnitId;
    public string UnitAbbreviation { get; init; } = UnitAbbreviation;
    public decimal SalePrice { get; init; } = SalePrice;
}

public record BookedOrderLinePayload(int ProductId, decimal Qty, int UnitId, decimal UnitPrice)
{
    public int ProductId { get; init; } = ProductId;
    public decimal Qty { get; init; } = Qty;
    public int UnitId { get; init; } = UnitId;
    public decimal UnitPrice { get; init; } = UnitPrice;
}

public record BookedOrderSyncPayload(int CustomerId, int OrderBookerId, DateTime BookedAt, List<BookedOrderLinePayload> Lines)
{
    public int CustomerId { get; init; } = CustomerId;
    public int OrderBookerId { get; init; } = OrderBookerId;
    public DateTime BookedAt { get; init; } = BookedAt;
    /// <summary>
    /// Record equality compares this list by reference, so two payloads holding identical lines in
    /// separate list instances are not equal.
    /// </summary>
    public List<BookedOrderLinePayload> Lines { get; init; } = Lines;
}

public record BookedOrderStatusRef(int Id, int OrderBookerId, string CustomerName, DateTime BookedAt, decimal Total, string Status, string? RejectionReason, string? InvoiceNo)
{
    public int Id { get; init; } = Id;
    public int OrderBookerId { get; init; } = OrderBookerId;
    public string CustomerName { get; init; } = CustomerName;
    public DateTime BookedAt { get; init; } = BookedAt;
    public decimal Total { get; init; } = Total;
    public string Status { get; init; } = Status;
    /// <summary>
    /// RejectionReason and InvoiceNo are nullable, so readers of a status must allow either to be
    /// null.
    /// </summary>
    public string? RejectionReason { get; init; } = RejectionReason;
    public string? InvoiceNo { get; init; } = InvoiceNo;
}

public record DeliveryAssignmentRef(int DeliveryId, int SalesInvoiceId, int DeliveryDriverId, string InvoiceNo, string CustomerName, string? CustomerPhone, string? CustomerAddress, decimal AmountDue, string Status)
{
    public int DeliveryId { get; init; } = DeliveryId;
    public int SalesInvoiceId { get; init; } = SalesInvoiceId;
    public int DeliveryDriverId { get; init; } = DeliveryDriverId;
    public string InvoiceNo { get; init; } = InvoiceNo;
    public string CustomerName { get; init; } = CustomerName;
    /// <summary>
    /// CustomerPhone and CustomerAddress may be null, unlike the other text fields here.
    /// </summary>
    public string? CustomerPhone { get; init; } = CustomerPhone;
    public string? CustomerAddress { get; init; } = CustomerAddress;
    public decimal AmountDue { get; init; } = AmountDue;
    public string Status { get; init; } = Status;
}
