/*
 * Runs the delivery workflow for booked sales invoices. It lists drivers and invoices waiting for
 * delivery, creates a delivery, and moves it from Assigned to OutForDelivery and then to Delivered
 * or Failed, storing GPS pings while it is out. Status changes come either through the
 * single-purpose methods or through ApplyLiveUpdateAsync, which applies the same transitions from
 * a status string and quietly ignores any that don't fit. When a positive amount is collected on
 * completion, a customer payment is recorded through the customer service. If the customer has a
 * phone number, an SMS from BuildDeliveryConfirmationMessage is then sent. Assign, start, complete
 * and fail each reload their result through MapToDtoAsync after saving.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Methods load tracked entities through the one injected context, change them, and then call
/// SaveChangesAsync on that same context, so changes made by one method are saved by that method.
/// </summary>
public class DeliveryService : IDeliveryService
{
    private readonly RetailPosDbContext _db;
    private readonly ICustomerService _customerService;
    private readonly ISmsService _smsService;

    public DeliveryService(
        RetailPosDbContext db,
        ICustomerService customerService,
        ISmsService smsService)
    {
        _db = db;
        _customerService = customerService;
        _smsService = smsService;
    }

    /// <summary>
    /// The database filters to employees that are both delivery drivers and active, sorts them by
    /// name and projects them, so no entities are tracked.
    /// </summary>
    public async Task<IReadOnlyList<DeliveryDriverOptionDto>> GetDriversAsync(CancellationToken ct = default)
    {
        var drivers = await _db.Employees.AsNoTracking()
            .Where(e => e.IsDeliveryDriver && e.IsActive)
            .OrderBy(e => e.FullName)
            .Select(e => new DeliveryDriverOptionDto(e.Id, e.FullName))
            .ToListAsync(ct);

        return drivers;
    }

    /// <summary>
    /// Any delivery row for an invoice, including a Failed one, keeps that invoice off this list.
    /// The ids are fetched first and passed into the second query as a Contains list.
    /// </summary>
    public async Task<IReadOnlyList<PendingDeliveryDto>> GetPendingDeliveriesAsync(CancellationToken ct = default)
    {
        // Find invoices that already have a delivery assigned, so they're excluded.
        var deliveredInvoiceIds = await _db.Deliveries.AsNoTracking()
            .Select(d => d.SalesInvoiceId)
            .ToListAsync(ct);

        // "Ready for delivery" = still Booked, with a linked invoice and no delivery yet.
        var bookedOrders = await _db.BookedOrders.AsNoTracking()
            .Include(o => o.SalesInvoice!)
                .ThenInclude(i => i.Customer)
            .Where(o => o.Status == BookedOrderStatus.Booked && o.SalesInvoiceId.HasValue)
            .Where(o => !deliveredInvoiceIds.Contains(o.SalesInvoiceId!.Value))
            .ToListAsync(ct);

        // The outstanding amount is the net total minus what was actually kept. For example,
        // NetTotal 1000, AmountPaid 1200 and ChangeGiven 200 give 0 due, and AmountPaid 700 with
        // no change gives 300. Sorting by invoice date happens in memory after projection.
        return bookedOrders
            .Select(o => new PendingDeliveryDto(
                o.SalesInvoiceId!.Value,
                o.SalesInvoice!.InvoiceNo,
                o.SalesInvoice.Customer?.Name ?? "Unknown",
                o.SalesInvoice.Customer?.Phone,
                o.SalesInvoice.Customer?.Address,
                o.SalesInvoice.NetTotal - (o.SalesInvoice.AmountPaid - o.SalesInvoice.ChangeGiven),
                o.SalesInvoice.InvoiceDate))
            .OrderBy(d => d.InvoiceDate)
            .ToList();
    }

    /// <summary>
    /// The checks run in order: the invoice must exist, no delivery of any status may exist for it,
    /// and the employee must be flagged as a driver. Only IsDeliveryDriver is checked here, not
    /// IsActive.
    /// </summary>
    public async Task<DeliveryResultDto> AssignDeliveryAsync(int salesInvoiceId, int deliveryDriverId, CancellationToken ct = default)
    {
        var invoice = await _db.SalesInvoices.AsNoTracking().FirstOrDefaultAsync(i => i.Id == salesInvoiceId, ct)
            ?? throw new InvalidOperationException("Invoice not found.");

        if (await _db.Deliveries.AnyAsync(d => d.SalesInvoiceId == salesInvoiceId, ct))
        {
            throw new InvalidOperationException("A delivery already exists for this invoice.");
        }

        if (await _db.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.Id == deliveryDriverId && e.IsDeliveryDriver, ct) is null)
        {
            throw new InvalidOperationException("Selected employee is not marked as a delivery driver.");
        }

        // AmountDue is set once here with the same formula as the pending list. Later validation
        // in completion compares against this stored value, not the invoice.
        var delivery = new Delivery
        {
            SalesInvoiceId = salesInvoiceId,
            DeliveryDriverId = deliveryDriverId,
            Status = DeliveryStatus.Assigned,
            AssignedAt = DateTime.UtcNow,
            AmountDue = invoice.NetTotal - (invoice.AmountPaid - invoice.ChangeGiven)
        };

        _db.Deliveries.Add(delivery);
        // Saving assigns the generated Id that the reload below uses. The reload also brings in
        // the invoice, customer and driver names.
        await _db.SaveChangesAsync(ct);

        return await MapToDtoAsync(delivery.Id, ct) ?? throw new InvalidOperationException("Assignment succeeded but the delivery could not be reloaded.");
    }

    /// <summary>
    /// A delivery can only be started from Assigned. Any other status throws and nothing is saved.
    /// </summary>
    public async Task<DeliveryResultDto> StartDeliveryAsync(int deliveryId, CancellationToken ct = default)
    {
        var delivery = await _db.Deliveries.FirstOrDefaultAsync(d => d.Id == deliveryId, ct)
            ?? throw new InvalidOperationException("Delivery not found.");

        if (delivery.Status != DeliveryStatus.Assigned)
        {
            throw new InvalidOperationException($"Can't start this delivery - it's currently {delivery.Status}, not Assigned.");
        }

        delivery.Status = DeliveryStatus.OutForDelivery;
        delivery.OutForDeliveryAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);
        return await MapToDtoAsync(deliveryId, ct) ?? throw new InvalidOperationException("Delivery could not be reloaded.");
    }

    /// <summary>
    /// A missing delivery throws, but a delivery that isn't OutForDelivery is skipped with no error
    /// and no write.
    /// </summary>
    public async Task RecordLocationPingAsync(RecordLocationPingDto dto, CancellationToken ct = default)
    {
        var delivery = await _db.Deliveries.FirstOrDefaultAsync(d => d.Id == dto.DeliveryId, ct)
            ?? throw new InvalidOperationException("Delivery not found.");

        // No point tracking a finished or never-started delivery - silently ignore.
        if (delivery.Status != DeliveryStatus.OutForDelivery)
        {
            return;
        }

        // Each ping adds a history row and also overwrites the latest-position columns. Both
        // changes go out in the one SaveChangesAsync below.
        _db.DeliveryLocationPings.Add(new DeliveryLocationPing
        {
            DeliveryId = dto.DeliveryId,
            Latitude = dto.Latitude,
            Longitude = dto.Longitude,
            RecordedAt = DateTime.UtcNow
        });

        // Denormalized convenience columns holding the latest position.
        delivery.LastLatitude = dto.Latitude;
        delivery.LastLongitude = dto.Longitude;
        delivery.LastLocationAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The checks run in order: status must be OutForDelivery, and the amount must be between 0 and
    /// the stored AmountDue inclusive. If any check fails, it throws before any payment or status
    /// change.
    /// </summary>
    public async Task<DeliveryResultDto> CompleteDeliveryAsync(CompleteDeliveryDto dto, CancellationToken ct = default)
    {
        var delivery = await _db.Deliveries
            .Include(d => d.SalesInvoice!)
                .ThenInclude(i => i.Customer)
            .FirstOrDefaultAsync(d => d.Id == dto.DeliveryId, ct)
            ?? throw new InvalidOperationException("Delivery not found.");

        if (delivery.Status != DeliveryStatus.OutForDelivery)
        {
            throw new InvalidOperationException($"Can't complete this delivery - it's currently {delivery.Status}, not OutForDelivery.");
        }

        if (dto.AmountCollected < 0)
        {
            throw new InvalidOperationException("Amount collected cannot be negative.");
        }

        if (dto.AmountCollected > delivery.AmountDue)
        {
            throw new InvalidOperationException($"Amount collected ({dto.AmountCollected:N2}) cannot exceed the amount due ({delivery.AmountDue:N2}).");
        }

        // Collecting on delivery is a real payment - record it through the
        // existing customer payment path.
        if (dto.AmountCollected > 0)
        {
            // The payment is recorded before the delivery fields are set. If this call throws, the
            // delivery stays OutForDelivery.
            await _customerService.RecordPaymentAsync(
                delivery.SalesInvoice!.CustomerId,
                dto.AmountCollected,
                string.IsNullOrWhiteSpace(dto.PaymentMode) ? "Cash" : dto.PaymentMode!,
                reference: "Collected on delivery of " + delivery.SalesInvoice.InvoiceNo,
                paymentDate: DateTime.UtcNow,
                ct: ct);
        }

        delivery.Status = DeliveryStatus.Delivered;
        delivery.CompletedAt = DateTime.UtcNow;
        delivery.AmountCollected = dto.AmountCollected;
        // The payment record falls back to "Cash", but the delivery stores the mode exactly as
        // given, which may be null or blank.
        delivery.CollectionPaymentMode = dto.PaymentMode;
        delivery.DeliveryNotes = dto.Notes;

        // The SMS is sent only after this save. If settings or sending throws, the delivery is
        // already saved as Delivered and the exception still reaches the caller.
        await _db.SaveChangesAsync(ct);

        // Auto-notify the customer their order has been delivered (with whatever was collected
        // this trip), when the customer has a phone number on file.
        var customer = delivery.SalesInvoice!.Customer;
        if (customer is not null && !string.IsNullOrWhiteSpace(customer.Phone))
        {
            var settings = await _smsService.GetSettingsAsync(ct);
            var message = BuildDeliveryConfirmationMessage(settings?.SenderLabel ?? string.Empty, customer.Name, delivery);
            await _smsService.SendTextMessageAsync(customer.Phone, message, ct);
        }

        return await MapToDtoAsync(dto.DeliveryId, ct) ?? throw new InvalidOperationException("Delivery could not be reloaded.");
    }

    /// <summary>
    /// The message body is chosen in three cases. With AmountDue 300 and 300 collected, it reports
    /// payment in full. With 100 collected, it reads "Rs.100 collected, remaining balance: Rs.200".
    /// With 0 collected, or when AmountDue is 0, it is the plain delivered line. N0 rounds amounts
    /// to whole numbers.
    /// </summary>
    private static string BuildDeliveryConfirmationMessage(string storeName, string customerName, Delivery delivery)
    {
        var body = delivery.AmountCollected >= delivery.AmountDue && delivery.AmountDue > 0
            ? $"Dear {customerName}, your order has been delivered. Payment of Rs.{delivery.AmountCollected:N0} received in full. Thank you!"
            : delivery.AmountCollected > 0
                ? $"Dear {customerName}, your order has been delivered. Rs.{delivery.AmountCollected:N0} collected, remaining balance: Rs.{(delivery.AmountDue - delivery.AmountCollected):N0}."
                : $"Dear {customerName}, your order has been delivered.";

        // A blank sender label leaves the body unchanged. Otherwise the label is appended after "
        // - ".
        return string.IsNullOrWhiteSpace(storeName) ? body : body + " - " + storeName;
    }

    /// <summary>
    /// The reason is checked before any database read. A delivery can be failed from Assigned or
    /// OutForDelivery. CompletedAt also serves as the failure time.
    /// </summary>
    public async Task<DeliveryResultDto> MarkFailedAsync(int deliveryId, string reason, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new InvalidOperationException("A reason is required to mark a delivery as failed.");
        }

        var delivery = await _db.Deliveries.FirstOrDefaultAsync(d => d.Id == deliveryId, ct)
            ?? throw new InvalidOperationException("Delivery not found.");

        if (delivery.Status is DeliveryStatus.Delivered or DeliveryStatus.Failed)
        {
            throw new InvalidOperationException($"This delivery is already {delivery.Status} and can't be changed.");
        }

        delivery.Status = DeliveryStatus.Failed;
        delivery.CompletedAt = DateTime.UtcNow;
        delivery.FailureReason = reason;

        await _db.SaveChangesAsync(ct);
        return await MapToDtoAsync(deliveryId, ct) ?? throw new InvalidOperationException("Delivery could not be reloaded.");
    }

    /// <summary>
    /// This lists one driver's open deliveries, oldest assignment first. Each id is then mapped
    /// with its own MapToDtoAsync query, and any id no longer found is skipped.
    /// </summary>
    public async Task<IReadOnlyList<DeliveryResultDto>> GetDriverDeliveriesAsync(int deliveryDriverId, CancellationToken ct = default)
    {
        var ids = await _db.Deliveries.AsNoTracking()
            .Where(d => d.DeliveryDriverId == deliveryDriverId && d.Status != DeliveryStatus.Delivered && d.Status != DeliveryStatus.Failed)
            .OrderBy(d => d.AssignedAt)
            .Select(d => d.Id)
            .ToListAsync(ct);

        var results = new List<DeliveryResultDto>();
        foreach (var id in ids)
        {
            var dto = await MapToDtoAsync(id, ct);
            if (dto is not null)
            {
                results.Add(dto);
            }
        }

        return results;
    }

    /// <summary>
    /// This works like the driver list but covers every driver and keeps only Assigned and
    /// OutForDelivery rows.
    /// </summary>
    public async Task<IReadOnlyList<DeliveryResultDto>> GetActiveDeliveriesAsync(CancellationToken ct = default)
    {
        var ids = await _db.Deliveries.AsNoTracking()
            .Where(d => d.Status == DeliveryStatus.Assigned || d.Status == DeliveryStatus.OutForDelivery)
            .OrderBy(d => d.AssignedAt)
            .Select(d => d.Id)
            .ToListAsync(ct);

        var results = new List<DeliveryResultDto>();
        foreach (var id in ids)
        {
            var dto = await MapToDtoAsync(id, ct);
            if (dto is not null)
            {
                results.Add(dto);
            }
        }

        return results;
    }

    /// <summary>
    /// This method never throws for an unknown id or a status that doesn't apply. Status must match
    /// "OutForDelivery", "Delivered" or "Failed" exactly, and only one transition happens per call.
    /// Unlike CompleteDeliveryAsync, it allows Assigned to go straight to Delivered. It also
    /// accepts a caller-supplied completion time and a terminal id for the payment.
    /// </summary>
    public async Task ApplyLiveUpdateAsync(
        int deliveryId, string status, double? latitude, double? longitude,
        DateTime? completedAt, decimal? amountCollected, string? collectionPaymentMode, string? notes, string? failureReason, int? terminalId = null,
        CancellationToken ct = default)
    {
        var delivery = await _db.Deliveries
            .Include(d => d.SalesInvoice!)
                .ThenInclude(i => i.Customer)
            .FirstOrDefaultAsync(d => d.Id == deliveryId, ct);

        if (delivery is null)
        {
            return;
        }

        // The ping check uses the status before any transition below. A call that moves a delivery
        // from Assigned to OutForDelivery and also sends coordinates doesn't store that position.
        if (latitude.HasValue && longitude.HasValue && delivery.Status == DeliveryStatus.OutForDelivery)
        {
            _db.DeliveryLocationPings.Add(new DeliveryLocationPing
            {
                DeliveryId = deliveryId,
                Latitude = latitude.Value,
                Longitude = longitude.Value,
                RecordedAt = DateTime.UtcNow
            });
            delivery.LastLatitude = latitude;
            delivery.LastLongitude = longitude;
            delivery.LastLocationAt = DateTime.UtcNow;
        }

        if (status == "OutForDelivery" && delivery.Status == DeliveryStatus.Assigned)
        {
            delivery.Status = DeliveryStatus.OutForDelivery;
            delivery.OutForDeliveryAt = DateTime.UtcNow;
        }
        else if (status == "Delivered" && delivery.Status != DeliveryStatus.Delivered && delivery.Status != DeliveryStatus.Failed)
        {
            var collected = amountCollected ?? 0;
            // An amount outside 0..AmountDue skips the transition without an error. Execution then
            // falls through to the final save, which persists only a ping if one was added.
            if (collected >= 0 && collected <= delivery.AmountDue)
            {
                if (collected > 0)
                {
                    await _customerService.RecordPaymentAsync(
                        delivery.SalesInvoice!.CustomerId,
                        collected,
                        string.IsNullOrWhiteSpace(collectionPaymentMode) ? "Cash" : collectionPaymentMode!,
                        reference: "Collected on delivery of " + delivery.SalesInvoice.InvoiceNo,
                        paymentDate: DateTime.UtcNow,
                        terminalId: terminalId,
                        ct: ct);
                }

                delivery.Status = DeliveryStatus.Delivered;
                delivery.CompletedAt = completedAt ?? DateTime.UtcNow;
                delivery.AmountCollected = collected;
                delivery.CollectionPaymentMode = collectionPaymentMode;
                delivery.DeliveryNotes = notes;

                await _db.SaveChangesAsync(ct);

                var customer = delivery.SalesInvoice!.Customer;
                if (customer is not null && !string.IsNullOrWhiteSpace(customer.Phone))
                {
                    var settings = await _smsService.GetSettingsAsync(ct);
                    var message = BuildDeliveryConfirmationMessage(settings?.SenderLabel ?? string.Empty, customer.Name, delivery);
                    await _smsService.SendTextMessageAsync(customer.Phone, message, ct);
                }

                // Returning here avoids a second save, because the earlier save already included
                // any ping added above.
                return;
            }
        }
        else if (status == "Failed" && delivery.Status != DeliveryStatus.Delivered && delivery.Status != DeliveryStatus.Failed)
        {
            delivery.Status = DeliveryStatus.Failed;
            delivery.CompletedAt = completedAt ?? DateTime.UtcNow;
            // A blank failure reason gets a fixed default, since MarkFailedAsync's non-blank rule
            // isn't enforced on this path.
            delivery.FailureReason = string.IsNullOrWhiteSpace(failureReason) ? "Reported failed from the field." : failureReason;
        }

        // This save covers the start and failed transitions, a ping on its own, or nothing at all
        // when no condition matched.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// This reads fresh and untracked, so it reflects what was saved rather than in-memory
    /// entities. It returns null only when no row has that id. Missing related rows become
    /// "Unknown" or an empty invoice number, and the status is returned as its enum name.
    /// </summary>
    private async Task<DeliveryResultDto?> MapToDtoAsync(int deliveryId, CancellationToken ct)
    {
        var d = await _db.Deliveries.AsNoTracking()
            .Include(x => x.SalesInvoice!).ThenInclude(i => i.Customer)
            .Include(x => x.DeliveryDriver)
            .FirstOrDefaultAsync(x => x.Id == deliveryId, ct);

        if (d is null)
        {
            return null;
        }

        return new DeliveryResultDto(
            d.Id,
            d.SalesInvoiceId,
            d.SalesInvoice?.InvoiceNo ?? string.Empty,
            d.SalesInvoice?.Customer?.Name ?? "Unknown",
            d.SalesInvoice?.Customer?.Phone,
            d.SalesInvoice?.Customer?.Address,
            d.DeliveryDriverId,
            d.DeliveryDriver?.FullName ?? "Unknown",
            d.Status.ToString(),
            d.AssignedAt,
            d.OutForDeliveryAt,
            d.CompletedAt,
            d.LastLatitude,
            d.LastLongitude,
            d.LastLocationAt,
            d.AmountDue,
            d.AmountCollected,
            d.CollectionPaymentMode,
            d.DeliveryNotes,
            d.FailureReason);
    }
}
