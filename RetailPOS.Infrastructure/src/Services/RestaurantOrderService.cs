/*
 * Runs restaurant orders through their life: opening, editing lines and details, sending new lines
 * to the kitchen, then settling into a sales invoice or cancelling. Most mutating methods load the
 * tracked order with its lines, check that it is still Open or Sent, change it and save. They then
 * re-read an untracked copy with table, product and unit loaded to build the returned DTO. Table
 * status is shared state: opening a dine-in order marks its table Occupied, and settling or
 * cancelling sets it back to Available.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class RestaurantOrderService : IRestaurantOrderService
{
    /// <summary>
    /// The one context both tracks edits to orders, lines and tables and runs the untracked reads,
    /// so a single SaveChangesAsync stores the table status together with the order.
    /// </summary>
    private readonly RetailPosDbContext _db;
    private readonly ISalesService _salesService;
    private readonly INumberingService _numberingService;

    public RestaurantOrderService(RetailPosDbContext db, ISalesService salesService, INumberingService numberingService)
    {
        _db = db;
        _salesService = salesService;
        _numberingService = numberingService;
    }

    public async Task<RestaurantOrderDto?> GetOpenOrderForTableAsync(int tableId, CancellationToken ct = default)
    {
        // Only Open or Sent orders count as the table's current order; settled and cancelled ones
        // for the same table are skipped.
        var order = await _db.RestaurantOrders.AsNoTracking()
            .Include(o => o.Table)
            .Include(o => o.Lines).ThenInclude(l => l.Product!)
            .Include(o => o.Lines).ThenInclude(l => l.Unit!)
            .FirstOrDefaultAsync(o => o.TableId == tableId && (o.Status == RestaurantOrderStatus.Open || o.Status == RestaurantOrderStatus.Sent), ct);

        return order == null ? null : MapToDto(order);
    }

    /// <summary>
    /// FirstAsync throws if the id is missing, so this is only called with the id of an order that
    /// was just loaded or saved.
    /// </summary>
    private async Task<RestaurantOrderDto> GetOrderDtoByIdAsync(int orderId, CancellationToken ct)
    {
        var order = await _db.RestaurantOrders.AsNoTracking()
            .Include(o => o.Table)
            .Include(o => o.Lines).ThenInclude(l => l.Product!)
            .Include(o => o.Lines).ThenInclude(l => l.Unit!)
            .FirstAsync(o => o.Id == orderId, ct);

        return MapToDto(order);
    }

    public async Task<RestaurantOrderDto> OpenOrderAsync(OpenRestaurantOrderDto dto, CancellationToken ct = default)
    {
        if (dto.TableId != null)
        {
            var table = await _db.RestaurantTables.FirstOrDefaultAsync(t => t.Id == dto.TableId.Value, ct)
                        ?? throw new KeyNotFoundException($"Table {dto.TableId} not found.");

            // If an occupied table already has an Open or Sent order, that order is returned and
            // nothing is created or saved. If it has none, a new order is opened anyway.
            if (table.Status != RestaurantTableStatus.Available)
            {
                var existing = await GetOpenOrderForTableAsync(dto.TableId.Value, ct);
                if (existing != null) return existing;
            }

            // Not saved here; it is stored by the SaveChangesAsync that inserts the new order.
            table.Status = RestaurantTableStatus.Occupied;
        }

        var seriesFormat = await _numberingService.GetFormatAsync("RestaurantOrder", ct);
        // The configured numbering series is used only when its format exists and is enabled;
        // otherwise GenerateNextOrderNoAsync builds the number.
        var orderNo = seriesFormat is { IsEnabled: true }
            ? await _numberingService.GenerateAndConsumeNextNumberAsync("RestaurantOrder", ct)
            : await GenerateNextOrderNoAsync(ct);

        var mainWarehouseId = await _db.Warehouses.AsNoTracking()
            .Where(w => w.IsMainWarehouse)
            .Select(w => (int?)w.Id)
            .FirstOrDefaultAsync(ct);

        var order = new RestaurantOrder
        {
            OrderNo = orderNo,
            TableId = dto.TableId,
            OrderType = Enum.Parse<RestaurantOrderType>(dto.OrderType),
            DeliveryAddress = dto.DeliveryAddress,
            CustomerPhone = dto.CustomerPhone,
            ShiftSessionId = dto.ShiftSessionId,
            WaiterUserId = dto.WaiterUserId,
            GuestCount = dto.GuestCount,
            Status = RestaurantOrderStatus.Open,
            OpenedAt = DateTime.UtcNow,
            WarehouseId = mainWarehouseId,
        };

        _db.RestaurantOrders.Add(order);
        await _db.SaveChangesAsync(ct);

        return await GetOrderDtoByIdAsync(order.Id, ct);
    }

    private static void EnsureOrderIsActive(RestaurantOrder order)
    {
        if (order.Status is RestaurantOrderStatus.Settled or RestaurantOrderStatus.Cancelled)
            throw new InvalidOperationException($"Order {order.OrderNo} is already {order.Status} - it can no longer be changed.");
    }

    public async Task<RestaurantOrderDto> AddLineAsync(int orderId, AddRestaurantOrderLineDto dto, CancellationToken ct = default)
    {
        var order = await GetOrderEntityOrThrowAsync(orderId, ct);
        EnsureOrderIsActive(order);

        var product = await _db.Products.Include(p => p.TaxRate).AsNoTracking().FirstOrDefaultAsync(p => p.Id == dto.ProductId, ct)
                      ?? throw new KeyNotFoundException($"Product {dto.ProductId} not found.");

        // A new line merges into an existing one only if product, unit and instructions all match
        // and that line has not been sent to the kitchen. For example, adding 1 to an unsent line
        // of 2 gives 3. A line already on a kitchen ticket is never changed, so the extra quantity
        // becomes a new unsent line picked up by the next SendKotAsync.
        var existingLine = order.Lines.FirstOrDefault(l =>
            l.ProductId == dto.ProductId && l.UnitId == dto.UnitId && !l.KotPrinted && l.SpecialInstructions == dto.SpecialInstructions);

        if (existingLine != null)
        {
            // The merged line keeps the price and tax it was created with; they are not re-read
            // from the product.
            existingLine.Qty += dto.Qty;
        }
        else
        {
            order.Lines.Add(new RestaurantOrderLine
            {
                ProductId = dto.ProductId,
                UnitId = dto.UnitId,
                Qty = dto.Qty,
                UnitPrice = product.SalePrice,
                TaxPct = product.TaxRate?.Rate ?? 0,
                SpecialInstructions = dto.SpecialInstructions,
                KotPrinted = false
            });
        }

        await _db.SaveChangesAsync(ct);
        return await GetOrderDtoByIdAsync(order.Id, ct);
    }

    public async Task<RestaurantOrderDto> UpdateLineAsync(int orderId, UpdateRestaurantOrderLineDto dto, CancellationToken ct = default)
    {
        var order = await GetOrderEntityOrThrowAsync(orderId, ct);
        EnsureOrderIsActive(order);

        var line = order.Lines.FirstOrDefault(l => l.Id == dto.LineId)
                   ?? throw new KeyNotFoundException($"Order line {dto.LineId} not found on this order.");

        // Quantity and instructions are overwritten whether or not the line has already been sent
        // to the kitchen.
        line.Qty = dto.Qty;
        line.SpecialInstructions = dto.SpecialInstructions;

        await _db.SaveChangesAsync(ct);
        return await GetOrderDtoByIdAsync(order.Id, ct);
    }

    public async Task<RestaurantOrderDto> RemoveLineAsync(int orderId, int lineId, CancellationToken ct = default)
    {
        var order = await GetOrderEntityOrThrowAsync(orderId, ct);
        EnsureOrderIsActive(order);

        // An unknown line id is ignored and the unchanged order is still returned.
        var line = order.Lines.FirstOrDefault(l => l.Id == lineId);
        if (line != null)
        {
            _db.RestaurantOrderLines.Remove(line);
            await _db.SaveChangesAsync(ct);
        }

        return await GetOrderDtoByIdAsync(order.Id, ct);
    }

    public async Task<RestaurantOrderDto> UpdateOrderDetailsAsync(int orderId, string? deliveryAddress, string? customerPhone, string? notes, CancellationToken ct = default)
    {
        // This overload has no active-status check, so it also edits settled or cancelled orders.
        // All three fields are overwritten, and a null clears the stored value.
        var order = await GetOrderEntityOrThrowAsync(orderId, ct);

        order.DeliveryAddress = deliveryAddress;
        order.CustomerPhone = customerPhone;
        order.Notes = notes;

        await _db.SaveChangesAsync(ct);
        return await GetOrderDtoByIdAsync(order.Id, ct);
    }

    public async Task<RestaurantOrderDto> UpdateOrderDetailsAsync(int orderId, RestaurantOrderDetailsDto details, CancellationToken ct = default)
    {
        // Every listed field is replaced by the DTO's value, nulls included. There is no
        // active-status check here either.
        var order = await GetOrderEntityOrThrowAsync(orderId, ct);
        order.GuestCount = details.GuestCount;
        order.CustomerName = details.CustomerName;
        order.CustomerPhone = details.CustomerPhone;
        order.DeliveryAddress = details.DeliveryAddress;
        order.RiderName = details.RiderName;
        order.DeliveryCharge = details.DeliveryCharge;
        order.ServiceChargePct = details.ServiceChargePct;
        order.Notes = details.Notes;

        await _db.SaveChangesAsync(ct);
        return await GetOrderDtoByIdAsync(order.Id, ct);
    }

    public async Task<IReadOnlyList<RestaurantOrderLineDto>> SendKotAsync(int orderId, CancellationToken ct = default)
    {
        var order = await GetOrderEntityOrThrowAsync(orderId, ct);
        EnsureOrderIsActive(order);

        // Only lines not yet on a ticket are marked, so each line goes to the kitchen once. With
        // no new lines the order is still set to Sent and an empty list is returned.
        var newLines = order.Lines.Where(l => !l.KotPrinted).ToList();
        foreach (var line in newLines)
        {
            line.KotPrinted = true;
        }

        order.Status = RestaurantOrderStatus.Sent;
        await _db.SaveChangesAsync(ct);

        // This untracked re-read loads product and unit, so the returned lines carry names and
        // unit abbreviations.
        var refreshed = await _db.RestaurantOrders.AsNoTracking()
            .Include(o => o.Lines).ThenInclude(l => l.Product!)
            .Include(o => o.Lines).ThenInclude(l => l.Unit!)
            .FirstAsync(o => o.Id == orderId, ct);

        var newLineIds = newLines.Select(nl => nl.Id).ToList();
        return refreshed.Lines.Where(l => newLineIds.Contains(l.Id))
            .Select(MapLineToDto)
            .ToList();
    }

    public async Task<SalesInvoiceResultDto> SettleOrderAsync(SettleRestaurantOrderDto dto, CancellationToken ct = default)
    {
        var order = await GetOrderEntityOrThrowAsync(dto.RestaurantOrderId, ct);
        EnsureOrderIsActive(order);

        // An order with no lines cannot be settled.
        if (order.Lines.Count == 0)
            throw new InvalidOperationException("Cannot settle an order with no items ordered.");

        string invoiceRemarks;
        if (order.TableId != null)
        {
            // The table is freed in memory here but only saved at the end, together with the
            // Settled status.
            var table = await _db.RestaurantTables.FirstAsync(t => t.Id == order.TableId.Value, ct);
            table.Status = RestaurantTableStatus.Available;
            invoiceRemarks = $"Dine-in - Table {table.Name}, Order {order.OrderNo}";
        }
        else
        {
            // For example, a Delivery order numbered A1 with an address gives "Delivery - Order A1
            // - " followed by the address. Other order types get no suffix.
            invoiceRemarks = $"{order.OrderType} - Order {order.OrderNo}" +
                             (order.OrderType == RestaurantOrderType.Delivery && order.DeliveryAddress != null
                                 ? $" - {order.DeliveryAddress}"
                                 : "");
        }

        // A missing customer falls back to id 1 and a missing warehouse to id 1. Each line is
        // passed with no batch, no line discount and the tax percent stored on it, and the price
        // type is always "Retail Price".
        var createInvoice = new CreateSalesInvoiceDto(
            CustomerId: dto.CustomerId ?? 1,
            WarehouseId: order.WarehouseId ?? 1,
            ShiftSessionId: order.ShiftSessionId,
            SalesPersonUserId: order.WaiterUserId,
            PriceType: "Retail Price",
            DiscountAmount: dto.DiscountAmount,
            PaymentMode: dto.PaymentMode,
            AmountPaid: dto.AmountPaid,
            Notes: invoiceRemarks,
            Lines: order.Lines.Select(l => new SalesInvoiceLineInputDto(
                    ProductId: l.ProductId,
                    ProductBatchId: null,
                    Qty: l.Qty,
                    UnitId: l.UnitId,
                    UnitPrice: l.UnitPrice,
                    DiscountPct: 0,
                    TaxPct: l.TaxPct
                ))
                .ToList()
        );

        // If invoice creation throws, the method exits before the order is marked Settled.
        var invoiceResult = await _salesService.CreateInvoiceAsync(createInvoice, ct);

        order.Status = RestaurantOrderStatus.Settled;
        order.SettledAt = DateTime.UtcNow;
        order.SalesInvoiceId = invoiceResult.Id;

        await _db.SaveChangesAsync(ct);
        return invoiceResult;
    }

    public async Task CancelOrderAsync(int orderId, CancellationToken ct = default)
    {
        // Cancelling keeps the order's lines and only changes the status, freeing the table for
        // dine-in orders.
        var order = await GetOrderEntityOrThrowAsync(orderId, ct);
        EnsureOrderIsActive(order);

        if (order.TableId != null)
        {
            var table = await _db.RestaurantTables.FirstAsync(t => t.Id == order.TableId.Value, ct);
            table.Status = RestaurantTableStatus.Available;
        }

        order.Status = RestaurantOrderStatus.Cancelled;
        await _db.SaveChangesAsync(ct);
    }

    private async Task<RestaurantOrder> GetOrderEntityOrThrowAsync(int orderId, CancellationToken ct)
    {
        // Tracked and with lines included, so callers can edit the order and its lines and save
        // them. Table, product and unit are not loaded.
        return await _db.RestaurantOrders.Include(o => o.Lines)
                   .FirstOrDefaultAsync(o => o.Id == orderId, ct)
               ?? throw new KeyNotFoundException($"Restaurant order {orderId} not found.");
    }

    private async Task<string> GenerateNextOrderNoAsync(CancellationToken ct)
    {
        // The fallback number is "DIN-" plus the UTC year and month, then one more than the count
        // of orders already carrying that prefix, padded to four digits. With 12 such orders the
        // next is ...-0013. Cancelled orders are counted too.
        var now = DateTime.UtcNow;
        var prefix = $"DIN-{now:yyMM}-";
        var countThisMonth = await _db.RestaurantOrders.CountAsync(o => o.OrderNo.StartsWith(prefix), ct);
        return prefix + (countThisMonth + 1).ToString("D4");
    }

    private static RestaurantOrderDto MapToDto(RestaurantOrder order)
    {
        // Totals come from the stored line values: subtotal is quantity times price, and tax is
        // that amount times TaxPct/100. For example, 2 at 150 with 5% gives subtotal 300, tax 15
        // and total 315. Delivery charge, service charge and discount are not included.
        var lineDtos = order.Lines.Select(MapLineToDto).ToList();
        var allLines = order.Lines.ToList();
        decimal subTotal = allLines.Sum(l => l.Qty * l.UnitPrice);
        decimal totalTax = allLines.Sum(l => l.Qty * l.UnitPrice * (l.TaxPct / 100m));
        decimal total = subTotal + totalTax;

        return new RestaurantOrderDto(
            order.Id,
            order.OrderNo,
            order.TableId,
            order.Table?.Name,
            order.GuestCount,
            order.Status.ToString(),
            order.OrderType.ToString(),
            order.DeliveryAddress,
            order.CustomerPhone,
            order.OpenedAt,
            order.Notes,
            lineDtos,
            subTotal,
            totalTax,
            total
        );
    }

    private static RestaurantOrderLineDto MapLineToDto(RestaurantOrderLine line)
    {
        // Name and abbreviation become empty strings when product or unit were not loaded. The
        // line total comes from RestaurantTableService.CalculateLineTotal.
        return new RestaurantOrderLineDto(
            line.Id,
            line.ProductId,
            line.Product != null ? line.Product.Name : string.Empty,
            line.Unit != null ? line.Unit.Abbreviation : string.Empty,
            line.Qty,
            line.UnitPrice,
            line.TaxPct,
            line.SpecialInstructions,
            line.KotPrinted,
            RestaurantTableService.CalculateLineTotal(line.Qty, line.UnitPrice, line.TaxPct)
        );
    }
}
