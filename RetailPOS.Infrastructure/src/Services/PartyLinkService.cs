/*
 * Links a customer to a supplier through the customer's LinkedSupplierId and reports both sides'
 * balances so that what the party owes us can be netted against what we owe it. Lookups from
 * either side end in BuildAsync, which reads both records and asks the customer and supplier
 * services for current balances. Linking, unlinking and the create-counterpart methods change only
 * the customer row; the create methods make the counterpart through the other service and then go
 * through LinkAsync. SetOffAsync records a netting as matching customer and supplier payments plus
 * a journal entry, saved together in one database transaction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class PartyLinkService : IPartyLinkService
{
    private readonly RetailPosDbContext _db;
    private readonly ICustomerService _customers;
    private readonly ISupplierService _suppliers;

    public PartyLinkService(RetailPosDbContext db, ICustomerService customers, ISupplierService suppliers)
    {
        _db = db;
        _customers = customers;
        _suppliers = suppliers;
    }

    public async Task<PartyLinkDto?> GetForCustomerAsync(int customerId, CancellationToken ct = default)
    {
        // Returns null both when the customer does not exist and when it has no link, so a missing
        // customer does not throw here.
        var supplierId = await _db.Customers.AsNoTracking()
            .Where(c => c.Id == customerId).Select(c => c.LinkedSupplierId)
            .FirstOrDefaultAsync(ct);
        return supplierId is null ? null : await BuildAsync(customerId, supplierId.Value, ct);
    }

    public async Task<PartyLinkDto?> GetForSupplierAsync(int supplierId, CancellationToken ct = default)
    {
        // The cast to int? makes "no customer holds this supplier" come back as null instead of 0.
        var customerId = await _db.Customers.AsNoTracking()
            .Where(c => c.LinkedSupplierId == supplierId).Select(c => (int?)c.Id)
            .FirstOrDefaultAsync(ct);
        return customerId is null ? null : await BuildAsync(customerId.Value, supplierId, ct);
    }

    private async Task<PartyLinkDto> BuildAsync(int customerId, int supplierId, CancellationToken ct)
    {
        // FirstAsync throws if either row is gone; callers pass ids they have just read or
        // created.
        var c = await _db.Customers.AsNoTracking().FirstAsync(x => x.Id == customerId, ct);
        var s = await _db.Suppliers.AsNoTracking().FirstAsync(x => x.Id == supplierId, ct);
        var receivable = await _customers.GetCurrentBalanceAsync(customerId, ct);
        var payable = await _suppliers.GetCurrentBalanceAsync(supplierId, ct);
        return new PartyLinkDto(c.Id, c.Code, c.Name, receivable, s.Id, s.Code, s.Name, payable);
    }

    public async Task<PartyLinkDto> LinkAsync(int customerId, int supplierId, CancellationToken ct = default)
    {
        // The customer is tracked because its link is written and saved below; the supplier is
        // only read to confirm it exists and for its name.
        var customer = await _db.Customers.FirstOrDefaultAsync(c => c.Id == customerId, ct)
            ?? throw new KeyNotFoundException("Customer not found.");
        var supplier = await _db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == supplierId, ct)
            ?? throw new KeyNotFoundException("Supplier not found.");

        // Linking to the supplier it already has changes nothing and just returns the current
        // link.
        if (customer.LinkedSupplierId == supplierId) return await BuildAsync(customerId, supplierId, ct);
        if (customer.LinkedSupplierId is not null)
            throw new InvalidOperationException($"{customer.Name} is already linked to another supplier - unlink it first.");

        // Refuses a supplier that another customer already holds, which is what lets
        // GetForSupplierAsync take the first match.
        var takenBy = await _db.Customers.AsNoTracking()
            .Where(c => c.LinkedSupplierId == supplierId).Select(c => c.Name).FirstOrDefaultAsync(ct);
        if (takenBy is not null)
            throw new InvalidOperationException($"Supplier {supplier.Name} is already linked to customer {takenBy} - unlink it there first.");

        customer.LinkedSupplierId = supplierId;
        await _db.SaveChangesAsync(ct);
        return await BuildAsync(customerId, supplierId, ct);
    }

    public async Task UnlinkAsync(int customerId, CancellationToken ct = default)
    {
        var customer = await _db.Customers.FirstOrDefaultAsync(c => c.Id == customerId, ct)
            ?? throw new KeyNotFoundException("Customer not found.");
        // Unlinking a customer that has no link does nothing and does not throw.
        if (customer.LinkedSupplierId is null) return;
        customer.LinkedSupplierId = null;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<PartyLinkDto> CreateSupplierForCustomerAsync(int customerId, CancellationToken ct = default)
    {
        var customer = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == customerId, ct)
            ?? throw new KeyNotFoundException("Customer not found.");
        // A customer that is already linked gets its existing link back, and no new supplier is
        // created.
        if (customer.LinkedSupplierId is { } existing) return await BuildAsync(customerId, existing, ct);

        // The new supplier copies the customer's name, phone, email, address, city and tax number;
        // the link is saved afterwards by a separate call.
        var supplierId = await _suppliers.CreateAsync(new UpsertSupplierDto(
            string.Empty, customer.Name, "Local", null, customer.Phone, customer.Email, customer.Address, customer.City,
            customer.CnicOrTaxNo, 0, 0, null, 0, false, true), ct);
        return await LinkAsync(customerId, supplierId, ct);
    }

    public async Task<PartyLinkDto> CreateCustomerForSupplierAsync(int supplierId, CancellationToken ct = default)
    {
        var supplier = await _db.Suppliers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == supplierId, ct)
            ?? throw new KeyNotFoundException("Supplier not found.");

        // Already linked? Hand back that link instead of creating a twin.
        if (await GetForSupplierAsync(supplierId, ct) is { } existing) return existing;

        // The supplier's NtnNumber fills the customer's tax field.
        var customerId = await _customers.CreateAsync(new UpsertCustomerDto(
            string.Empty, supplier.Name, "Business", null, supplier.Phone, supplier.Email, supplier.Address, supplier.City,
            supplier.NtnNumber, 0, 0, 0, false, true, null, null, null, null, null, null, null), ct);
        return await LinkAsync(customerId, supplierId, ct);
    }

    public async Task<PartyLinkDto> SetOffAsync(int customerId, decimal amount, DateTime date, string? notes, CancellationToken ct = default)
    {
        // Rounding happens before the checks, so 0.004 becomes 0 and is rejected.
        amount = Math.Round(amount, 2);
        if (amount <= 0) throw new InvalidOperationException("The amount to set off must be greater than zero.");

        var link = await GetForCustomerAsync(customerId, ct)
            ?? throw new InvalidOperationException("This customer is not linked to a supplier.");
        // When MaxSetOff is zero or less, the error says there is nothing to set off rather than
        // giving a cap.
        if (amount > link.MaxSetOff)
            throw new InvalidOperationException(link.MaxSetOff <= 0
                ? $"Nothing to set off: {link.CustomerName} owes {link.Receivable:N2} and is owed {link.Payable:N2} - both must be owed."
                : $"At most {link.MaxSetOff:N2} can be set off (the smaller of {link.Receivable:N2} owed to us and {link.Payable:N2} we owe).");

        var note = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();

        // Both payments and the journal entry either commit together or are all rolled back.
        var transaction = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // Counts set-off customer payments in the same calendar month as date; with two
            // earlier ones that month, the new number ends in -0003.
            var year = await _db.CustomerPayments.CountAsync(p => p.PaymentMode == PaymentMode.SetOff && p.PaymentDate.Year == date.Year && p.PaymentDate.Month == date.Month, ct);
            var number = $"SET-{date:yyMM}-{(year + 1):D4}";

            // Both payments share the receipt number, and each stores the other party's code as
            // its reference.
            _db.CustomerPayments.Add(new CustomerPayment
            {
                ReceiptNo = number, CustomerId = customerId, Amount = amount,
                PaymentMode = PaymentMode.SetOff, PaymentDate = date, Reference = link.SupplierCode,
                Notes = $"Set off against supplier {link.SupplierName}" + (note is null ? "" : $" - {note}")
            });
            _db.SupplierPayments.Add(new SupplierPayment
            {
                ReceiptNo = number, SupplierId = link.SupplierId, Amount = amount,
                PaymentMode = PaymentMode.SetOff, PaymentDate = date, Reference = link.CustomerCode,
                Notes = $"Set off against customer {link.CustomerName}" + (note is null ? "" : $" - {note}")
            });

            // The debit goes to the account in payable and the credit to the one in receivable,
            // each for amount, so the entry balances.
            var payable = await _db.GetSystemAccountAsync("2000", ct);
            var receivable = await _db.GetSystemAccountAsync("1100", ct);
            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = "JV-" + number, VoucherType = VoucherType.Journal, EntryDate = date,
                Description = $"Set off - {link.CustomerName} (customer) against {link.SupplierName} (supplier)",
                ReferenceNo = number,
                Lines = new List<JournalEntryLine>
                {
                    new() { AccountId = payable.Id,    DebitAmount = amount,  CreditAmount = 0 },
                    new() { AccountId = receivable.Id, DebitAmount = 0,       CreditAmount = amount }
                }
            });

            // One SaveChanges writes both payments and the journal entry.
            await _db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even after ct is cancelled; clearing
            // the tracker keeps the failed inserts from being written by a later save on this
            // context.
            await transaction.RollbackAsync(CancellationToken.None);
            _db.ChangeTracker.Clear();
            throw;
        }
        finally { await transaction.DisposeAsync(); }

        // Reads the link again so that the returned balances include this set-off.
        return (await GetForCustomerAsync(customerId, ct))!;
    }
}
