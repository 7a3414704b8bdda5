/*
 * Records a nozzle credit sale for a fleet vehicle. It first checks the liters, that the shift is
 * open and, unless a manager approved it, the price. It then takes an exclusive lock keyed by the
 * vehicle's customer. On SQLite the lock is in-process; otherwise it is a SQL Server session-owned
 * application lock on an explicitly opened connection. All writes happen in the local
 * RecordSaleAsync, which runs only while the lock is held: it resolves the party key, then posts
 * stock, VAT tier, retail totals and accounting entries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using RetailPOS.Application.DTOs;
using RetailPOS.Application;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelStationService : IFuelStationService
{
    #region Nozzle credit sale

    /// <summary>Records a credit sale straight off a nozzle against a fleet vehicle's customer. Sales for the
    /// same customer are serialized, so two credit slips for one customer can't be recorded at the same time.</summary>
    private async Task<NozzleCreditSaleDto> CreateIslandSaleAsync(CreateNozzleCreditSaleDto dto, CancellationToken ct = default)
    {
        // Zero or negative liters are rejected before any database query.
        if (dto.LitersSold <= 0)
            throw new InvalidOperationException("Liters sold must be greater than zero.");

        // A missing shift yields the default false, so an unknown shift id is rejected the same
        // way as a closed shift.
        if (!await _db.ShiftSessions.AsNoTracking().Where(s => s.Id == dto.ShiftSessionId).Select(s => s.Status == ShiftSessionStatus.Open).FirstOrDefaultAsync(ct))
            throw new InvalidOperationException("This shift is already closed - a credit slip can't be recorded against it and would never be settleable. Open a new shift to continue.");

        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == dto.ProductId, ct)
            ?? throw new KeyNotFoundException($"Product {dto.ProductId} not found.");

        // A manager-approved price skips the EnsureCreditSlipPriceAsync check entirely.
        if (!dto.PriceApprovedByManager)
            await EnsureCreditSlipPriceAsync(product, dto, ct);

        // Computed once outside the lock, e.g. 40 liters at 1.5 gives 60. This one value feeds the
        // returned DTO, the VAT tier, the retail record and the journal entries.
        var amount = dto.LitersSold * dto.UnitPrice;

        // The lock is taken per customer, not per vehicle, so every vehicle of one customer queues behind it.
        var customerId = await _db.CreditVehicles.AsNoTracking().Where(v => v.Id == dto.CreditVehicleId).Select(v => v.CustomerId).FirstAsync(ct);
        var lockKey = $"FleetCredit:{customerId}";

        if (_db.Database.IsSqlite())
        {
            // Waits up to 10000 ms; disposing the handle releases the lock whether RecordSaleAsync
            // returns or throws.
            using (await InProcessAppLock.AcquireAsync(lockKey, 10000, ct))
                return await RecordSaleAsync();
        }

        // The session-owned app lock, the sale's queries and the release must share one session,
        // so the connection stays open until the finally block closes it.
        await _db.Database.OpenConnectionAsync(ct);
        try
        {
            var lockResult = await _db.Database.SqlQueryRaw<int>(
                "DECLARE @result int; EXEC @result = sp_getapplock @Resource = @resource, @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 10000; SELECT @result AS [Value];",
                new SqlParameter("@resource", lockKey)).ToListAsync(ct);
            // sp_getapplock returns a negative code on timeout, cancellation, deadlock or error; 0
            // or 1 means granted.
            if (lockResult.First() < 0)
                throw new InvalidOperationException("Another credit slip for this customer is being recorded right now - try again in a moment.");

            return await RecordSaleAsync();
        }
        finally
        {
            try
            {
                // The release also runs when acquisition failed. Any error it raises is discarded,
                // so the connection is still closed.
                await _db.Database.ExecuteSqlRawAsync("EXEC sp_releaseapplock @resource = {0}, @LockOwner = 'Session'", lockKey);
            }
            catch
            {
            }
            await _db.Database.CloseConnectionAsync();
        }

        // Captures dto, product and amount from the enclosing method.
        async Task<NozzleCreditSaleDto> RecordSaleAsync()
        {
            string customerType;
            string partyKey;
            bool isExistingCustomer;
            {
                // The customer is re-read inside the lock. SingleAsync throws if the vehicle or
                // its credit-limit row is missing or duplicated.
                var customerId = await _db.CreditVehicles.Where(v => v.Id == dto.CreditVehicleId).Select(v => (int?)v.CustomerId).SingleAsync(ct);
                var account = await _db.CustomerAccountCreditLimits.Where(l => l.CustomerId == customerId).Select(l => l.Account).SingleAsync(ct);
                // Accounts that support vehicle masters are keyed by account number; others are
                // keyed by account code.
                partyKey = account.SupportsVehicleMasters ? account.AccountNumber : account.AccountCode!;
                var isDriver = account.AccountType == AccountType.Driver;
                (partyKey, isExistingCustomer) = await EnsureFuelAccountAsync(AccountCodes.CreditVehicle(dto.CreditVehicleId), partyKey, isDriver ? "Driver" : "Customer", isDriver ? DuesKinds.Driver : DuesKinds.Vehicle, dto.BranchId, dto.OrgId, dto.CreatedByUserId, ct);
                // Non-driver customers are posted as "Loading" in the stock and accounting calls
                // below.
                customerType = isDriver ? "Driver" : "Loading";
            }

            // NozzleNo, ProductName and Id stay at placeholder values; nothing below fills them
            // in.
            var sale = new NozzleCreditSaleDto(
                CreditVehicleId: dto.CreditVehicleId,
                NozzleId: dto.NozzleId,
                NozzleNo: 0,
                ProductName: string.Empty,
                ShiftSessionId: dto.ShiftSessionId,
                ProductId: dto.ProductId,
                LitersSold: dto.LitersSold,
                UnitPrice: dto.UnitPrice,
                Amount: amount,
                PartyKey: partyKey,
                SaleNumber: dto.SaleNumber,
                Id: 0,
                SoldAt: dto.SoldAt,
                CreatedAt: DateTime.UtcNow,
                VoucherCode: dto.VoucherCode,
                EventName: dto.EventName,
                Team: dto.Team,
                CreditSlipNumber: dto.CreditSlipNumber,
                VatPercent: dto.VatPercent,
                VatAmount: dto.VatAmount,
                CustomerPin: dto.CustomerPin,
                InvoiceNumber: dto.InvoiceNumber);

            // The returned transaction id drives both cost lookups and the accounting entries,
            // dated by the calendar day of SoldAt.
            var ptSaleId = await CreateStockTransactionsAsync(
                new IslandSaleIntent(dto.ProductId, dto.BranchId, dto.LitersSold, partyKey, customerType, StockClientType.Customer, false, dto.SaleNumber, dto.SaleNumber, $"FCSale:{dto.SaleNumber}", dto.SoldAt.Date, "Islands"),
                false, ct);
            var actualCostAmount = await GetActualClosingCostForTransactionAsync(ptSaleId, 0m, ct);
            var standardClosingCost = await GetStandardClosingCostForTransactionAsync(ptSaleId, ct);

            await EnsureBuydipVatSaleTierAsync(new BuydipSaleContext(dto.SoldAt.Date, product.DepartmentKey, dto.BranchId, partyKey, dto.LitersSold, amount), isExistingCustomer, ct);
            await RecordSaleRetailAsync(product.Id, dto.LitersSold, amount, ct);

            await InsertIslandSaleAccEntriesAsync(new IslandSaleAccEntries(ptSaleId, partyKey, customerType, isExistingCustomer, dto.BranchId, dto.OrgId, dto.SaleNumber, dto.SoldAt, amount, actualCostAmount, standardClosingCost), ct);
            // The voucher journal entry is posted only when a credit slip number is present,
            // reusing the same transaction id.
            if (!string.IsNullOrEmpty(dto.CreditSlipNumber))
                await RecordPriceMatchVoucherJournalEntryAsync(dto.CreditSlipNumber, product.Id, dto.BranchId, dto.OrgId, partyKey, dto.SaleNumber, amount, ct, prefetchedSaleId: ptSaleId);

            return sale;
        }
    }

    #endregion
}
