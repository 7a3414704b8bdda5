/*
 * Handles fuel-station follow-up work for credit and fleet customers: overdue reminders, a monthly
 * late-fee run, payments taken with a cash discount, and issuing, listing, blocking and redeeming
 * fuel coupons. Each money-moving step writes a CustomerPayment row and a balanced two-line
 * JournalEntry against system accounts looked up by code, all through the shared _db context.
 * Reminders and late fees both start from GetFleetCollectionsAsync, which supplies each customer's
 * overdue amount. Coupon listing and lookup turn entity rows into DTOs through CouponDtosAsync,
 * which fetches the customer names in one query.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Fuel-station routine work that sits on top of the core sales & accounts services:
/// overdue reminders, the late-fee run, discounted receipts and fuel coupons.
/// </summary>
public partial class PumpRoutineService : IPumpRoutineService
{
    // ------------------------------------------------------------------
    // Reminders
    // ------------------------------------------------------------------

    public async Task<int> SendDueRemindersAsync(bool force, CancellationToken ct = default)
    {
        // A missing, non-numeric or non-positive setting gives 0. That turns scheduled reminders
        // off, but a forced run still goes out.
        var days = await _settings.GetValueAsync(ReminderEveryDaysSetting, ct);
        int every = int.TryParse(days, out int d) && d > 0 ? d : 0;
        if (!force && every == 0) return 0;

        // A customer is due when something is overdue and either force is set, no reminder was
        // ever sent, or the last reminder plus the interval has passed. For example, with every =
        // 7, a reminder sent at 10:00 makes the customer due again at 10:00 seven days later.
        var due = (await GetFleetCollectionsAsync(ct))
            .Where(c => c.Overdue > 0 && (force || c.LastReminder is null
                || c.LastReminder.Value.AddDays(every) <= DateTime.Now))
            .Select(c => c.CustomerId).ToList();
        // Without a WhatsApp sender, 0 is returned even when customers are due.
        if (due.Count == 0 || _whatsApp is null) return 0;

        return await SendFleetStatementsAsync(due, ct);
    }

    public async Task<IReadOnlyList<string>> ChargeLateFeesAsync(decimal percent, CancellationToken ct = default)
    {
        // percent is a whole percentage, so 2 means 2% of the overdue amount.
        if (percent <= 0 || percent > 10)
            throw new InvalidOperationException("The late fee must be more than 0% and at most 10% a month.");

        // The yyyyMM stamp goes into the receipt number, which is what limits fees to one per
        // customer per calendar month.
        var month = DateTime.Today.ToString("yyyyMM");
        var done = new List<string>();
        // Fees are saved customer by customer, but the commit comes only after the loop. If any
        // customer throws, the finally disposes the uncommitted transaction and the whole run is
        // discarded.
        var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            var statement = await GetFleetCollectionsAsync(ct);
            foreach (var c in statement.Where(c => c.Overdue > 0))
            {
                // For customer 42 this gives LF-<yyyyMM>-42; the AnyAsync check below skips anyone
                // who already has that receipt.
                var receiptNo = $"LF-{month}-{c.CustomerId}";
                // one fee per customer per month - running it twice does nothing
                if (await _db.CustomerPayments.AnyAsync(p => p.ReceiptNo == receiptNo, ct)) continue;

                // For example, 1,234.50 overdue at 2% gives 24.69. A tiny overdue amount can round
                // to 0.00, and those customers are skipped.
                var fee = Math.Round(c.Overdue * percent / 100, 2);
                if (fee <= 0) continue;

                // The fee is stored as a negative payment, so it adds to what the customer owes
                // instead of reducing it.
                _db.CustomerPayments.Add(new CustomerPayment
                {
                    ReceiptNo = receiptNo,
                    CustomerId = c.CustomerId,
                    Amount = -fee,
                    PaymentMode = PaymentMode.Credit,
                    PaymentDate = DateTime.Now,
                    Reference = "Late fee",
                    Notes = $"{percent:0.##}% of {c.Overdue:N2} overdue",
                });

                // The fee is debited to the account loaded as ar (code 1100) and credited to the
                // late-fee account. The voucher and ReferenceNo reuse the receipt number so the
                // journal ties back to the payment row.
                var ar = await _db.GetSystemAccountAsync("1100", ct);
                var income = await _db.GetSystemAccountAsync(LateFeeAccountCode, ct);
                _db.JournalEntries.Add(new JournalEntry
                {
                    VoucherNo = "JV-" + receiptNo,
                    VoucherType = VoucherType.Journal,
                    EntryDate = DateTime.Now,
                    ReferenceNo = receiptNo,
                    Description = "Late fee - " + c.Name,
                    Lines = new List<JournalEntryLine>
                    {
                        new() { AccountId = ar.Id, DebitAmount = fee },
                        new() { AccountId = income.Id, CreditAmount = fee },
                    },
                });
                // Each customer's payment and journal are saved together here, still inside the
                // open transaction.
                await _db.SaveChangesAsync(ct);
                // The result has one "name: fee" line per customer charged. Customers skipped as
                // already charged or with a zero fee are not listed.
                done.Add($"{c.Name}: {fee:N2}");
            }
            await tx.CommitAsync(ct);
            return done;
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Take a customer's payment with a cash discount. The cash goes through the normal
    /// payment path; the discount clears the balance through the discount account as its
    /// own voucher.
    /// </summary>
    public async Task<int> ReceiveWithDiscountAsync(ReceiveWithDiscountDto dto, CancellationToken ct = default)
    {
        // Either part may be zero but not both, and neither may be negative.
        if (dto.Amount < 0 || dto.Discount < 0 || dto.Amount + dto.Discount <= 0)
            throw new InvalidOperationException("Enter the amount received and/or the discount.");

        // This stays 0 when no cash is received, until the discount row supplies an id.
        int paymentId = 0;
        // The cash part is recorded and saved by the customer payment path before the discount row
        // is added here, both in this transaction, so a discount that fails takes the cash back too.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // The cash part goes through the customer payment path with the caller's mode, terminal
        // and money account.
        if (dto.Amount > 0)
            paymentId = await Customers.RecordPaymentAsync(
                dto.CustomerId, dto.Amount, dto.PaymentMode, dto.Reference, DateTime.Now,
                terminalId: dto.TerminalId, moneyAccountId: dto.MoneyAccountId, ct: ct);

        if (dto.Discount > 0)
        {
            // The receipt number is built from the local time to the second plus the customer id,
            // e.g. DSC-<yyMMddHHmmss>-42.
            var no = "DSC-" + DateTime.Now.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "-" + dto.CustomerId;
            // The discount is recorded as a positive Credit-mode payment, so it lowers the balance
            // like cash does. The caller's reference is kept in Notes.
            var payment = new CustomerPayment
            {
                ReceiptNo = no,
                CustomerId = dto.CustomerId,
                Amount = dto.Discount,
                PaymentMode = PaymentMode.Credit,
                PaymentDate = DateTime.Now,
                Reference = "Discount allowed",
                Notes = dto.Reference,
            };
            _db.CustomerPayments.Add(payment);

            var ar = await _db.GetSystemAccountAsync("1100", ct);
            var discount = await _db.GetSystemAccountAsync(DiscountAccountCode, ct);
            // The discount account is debited and the 1100 account credited for the discount
            // amount.
            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = "JV-" + no,
                VoucherType = VoucherType.Journal,
                EntryDate = DateTime.Now,
                ReferenceNo = no,
                Description = "Discount allowed on payment",
                Lines = new List<JournalEntryLine>
                {
                    new() { AccountId = discount.Id, DebitAmount = dto.Discount },
                    new() { AccountId = ar.Id, CreditAmount = dto.Discount },
                },
            });
            await _db.SaveChangesAsync(ct);
            // When both parts exist, the cash payment's id is returned; the discount row's id is
            // used only when no cash was taken.
            paymentId = paymentId == 0 ? payment.Id : paymentId;
        }
        // One commit covers the cash and the discount. An exception before this point leaves the
        // transaction uncommitted when the await using disposes it.
        await tx.CommitAsync(ct);
        return paymentId;
    }

    // ------------------------------------------------------------------
    // Coupons
    // ------------------------------------------------------------------

    public async Task<IReadOnlyList<FuelCouponDto>> GetCouponsAsync(int? customerId, CancellationToken ct = default)
    {
        // A read-only query, narrowed to one customer only when customerId has a value.
        var q = _db.FuelCoupons.AsNoTracking();
        if (customerId is int cid) q = q.Where(c => c.CustomerId == cid);

        // Bounded - a coupon ledger with thousands of rows must not be loaded whole on
        // every open of the coupons page.
        return await CouponDtosAsync(await q.OrderByDescending(c => c.IssuedOn).ThenByDescending(c => c.Id)
            .Take(1000).ToListAsync(ct), ct);
    }

    /// <summary>
    /// Looks up names for the distinct customer ids in one query and keeps the input order. Coupons
    /// with no customer, or whose customer isn't found, get a null name.
    /// </summary>
    private async Task<List<FuelCouponDto>> CouponDtosAsync(List<FuelCoupon> rows, CancellationToken ct)
    {
        var ids = rows.Where(r => r.CustomerId != null).Select(r => r.CustomerId!.Value).Distinct().ToList();
        var names = await _db.Customers.AsNoTracking()
            .Where(c => ids.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        return rows.Select(c => new FuelCouponDto(
            c.Id, c.Code, c.CustomerId,
            c.CustomerId != null && names.TryGetValue(c.CustomerId.Value, out var n) ? n : null,
            c.Value, c.Balance, c.IssuedOn, c.ExpiresOn, c.IsBlocked, c.Notes)).ToList();
    }

    public async Task<IReadOnlyList<FuelCouponDto>> IssueCouponsAsync(
        IssueCouponsDto dto, CancellationToken ct = default)
    {
        // Batches are limited to 1 to 500 coupons.
        if (dto.Count is < 1 or > 500) throw new InvalidOperationException("Issue 1 to 500 coupons at a time.");
        if (dto.Value <= 0) throw new InvalidOperationException("Enter the value of each coupon.");

        // The coupons and their sale voucher share this transaction. Without the commit, the
        // disposal in finally discards both.
        var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            var made = new List<FuelCoupon>();
            for (int i = 0; i < dto.Count; i++)
            {
                string code;
                // Codes are FC plus eight digits from a cryptographic generator. A code is drawn
                // again while it exists in the database or among this batch's coupons, because
                // coupons added but not yet saved are not seen by the database query.
                do code = "FC" + RandomNumberGenerator.GetInt32(10_000_000, 99_999_999).ToString(CultureInfo.InvariantCulture);
                while (await _db.FuelCoupons.AnyAsync(c => c.Code == code, ct)
                    || made.Any(m => m.Code == code));

                var coupon = new FuelCoupon
                {
                    Code = code,
                    CustomerId = dto.CustomerId,
                    Value = dto.Value,
                    Balance = dto.Value,
                    IssuedOn = DateTime.Now,
                    ExpiresOn = dto.ExpiresOn,
                    Notes = dto.Notes,
                };
                _db.FuelCoupons.Add(coupon);
                made.Add(coupon);
            }
            // This first save gives the coupons their database ids, which the voucher number needs
            // before the journal is built.
            await _db.SaveChangesAsync(ct);

            // For example, 20 coupons of 500 post 10,000: debited to the money account and
            // credited to the coupon liability account.
            decimal total = dto.Value * dto.Count;
            // The money account comes from the payment mode and the optional account id. The flag
            // is true only for "Bank" or "Cheque".
            var money = await _db.ResolveMoneyAccountAsync(
                DbContextMoneyAccountExtensions.ParsePaymentMode(dto.PaymentMode), dto.MoneyAccountId,
                dto.PaymentMode is "Bank" or "Cheque", ct);
            var liability = await _db.GetSystemAccountAsync(CouponAccountCode, ct);
            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = $"JV-CPN-{made[0].Id:D6}",
                VoucherType = VoucherType.Receipt,
                EntryDate = DateTime.Now,
                Description = $"{dto.Count} fuel coupon(s) sold",
                Lines = new List<JournalEntryLine>
                {
                    new() { AccountId = money.Id, DebitAmount = total },
                    new() { AccountId = liability.Id, CreditAmount = total },
                },
            });
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            // Reloads through GetCouponsAsync to get customer names, then keeps only this batch.
            // That listing holds at most the newest 1000 rows.
            var all = await GetCouponsAsync(dto.CustomerId, ct);
            return all.Where(c => made.Any(m => m.Id == c.Id)).ToList();
        }
        finally { await tx.DisposeAsync(); }
    }

    public async Task SetCouponBlockedAsync(int couponId, bool blocked, CancellationToken ct = default)
    {
        // The coupon is loaded tracked so the IsBlocked change is saved. An unknown id throws
        // KeyNotFoundException.
        var c = await _db.FuelCoupons.FirstOrDefaultAsync(x => x.Id == couponId, ct)
            ?? throw new KeyNotFoundException("Coupon not found.");
        c.IsBlocked = blocked;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<FuelCouponDto?> FindCouponAsync(string code, CancellationToken ct = default)
    {
        // Null becomes empty, and the code is trimmed and upper-cased, matching generated codes
        // regardless of how they are typed.
        code = (code ?? "").Trim().ToUpperInvariant();
        return (await CouponDtosAsync(
            await _db.FuelCoupons.AsNoTracking().Where(x => x.Code == code).Take(1).ToListAsync(ct), ct)).FirstOrDefault();
    }

    /// <summary>
    /// Credit-slip frills: the odometer, the scanned voucher and the driver's signature, and
    /// paying the slip (fully) with a coupon - the coupon value is spent against the slip and
    /// the slip is taken out of the customer's credit, in one voucher.
    /// </summary>
    public async Task SetSlipExtrasAsync(
        int slipId, decimal? odometerKm, string? photoPath, string? signaturePath, string? couponCode,
        CancellationToken ct = default)
    {
        // CreditVehicle is included because its CustomerId drives the ownership check and the
        // payment row.
        var slip = await _db.NozzleCreditSales.Include(s => s.CreditVehicle)
            .FirstOrDefaultAsync(s => s.Id == slipId, ct)
            ?? throw new KeyNotFoundException($"Credit slip {slipId} not found.");

        if (odometerKm is < 0) throw new InvalidOperationException("The odometer can't be negative.");
        // Each extra is overwritten only when a value is passed; null keeps the stored one.
        slip.OdometerKm = odometerKm ?? slip.OdometerKm;
        slip.PhotoPath = photoPath ?? slip.PhotoPath;
        slip.SignaturePath = signaturePath ?? slip.SignaturePath;

        // A blank code counts as no coupon. It is normalized the same way as in FindCouponAsync.
        couponCode = string.IsNullOrWhiteSpace(couponCode) ? null : couponCode.Trim().ToUpperInvariant();
        // Redemption runs only for a new code. Passing the code already on the slip changes
        // nothing, and a different code is refused.
        if (couponCode != null && slip.CouponCode != couponCode)
        {
            if (slip.CouponCode != null)
                throw new InvalidOperationException("This slip is already paid with another coupon.");
            var c = await _db.FuelCoupons.FirstOrDefaultAsync(c => c.Code == couponCode, ct)
                ?? throw new InvalidOperationException("No coupon has that code.");
            if (c.IsBlocked) throw new InvalidOperationException("That coupon is blocked.");
            // Expiry is compared with the slip's date, not today, so a coupon expiring on the
            // slip's day is still accepted.
            if (c.ExpiresOn is DateTime exp && exp.Date < slip.SlipDate.Date)
                throw new InvalidOperationException("That coupon has expired.");
            // A coupon with no customer can pay any customer's slip.
            if (c.CustomerId is int holder && holder != slip.CreditVehicle.CustomerId)
                throw new InvalidOperationException("That coupon belongs to another customer.");
            // One coupon must cover the whole slip. A balance of 300 against a 450 slip is
            // refused; 500 against 450 leaves 50.
            if (c.Balance < slip.Amount)
                throw new InvalidOperationException($"The coupon has only {c.Balance:N2} left - the slip is {slip.Amount:N2}.");

            c.Balance -= slip.Amount;
            slip.CouponCode = couponCode;

            // the slip settles against the coupon: AR off the customer, the coupon
            // liability spent, both in one voucher
            var no = $"CPN-{slip.Id}";
            // The receipt is CPN-<slipId> and is dated to the slip, not to today.
            _db.CustomerPayments.Add(new CustomerPayment
            {
                ReceiptNo = no,
                CustomerId = slip.CreditVehicle.CustomerId,
                Amount = slip.Amount,
                PaymentMode = PaymentMode.Credit,
                PaymentDate = slip.SlipDate,
                Reference = "Coupon " + couponCode,
            });
            var ar = await _db.GetSystemAccountAsync("1100", ct);
            var liability = await _db.GetSystemAccountAsync(CouponAccountCode, ct);
            // The coupon liability is debited and the 1100 account credited, dated on the slip
            // date.
            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = "JV-" + no,
                VoucherType = VoucherType.Journal,
                EntryDate = slip.SlipDate,
                ReferenceNo = no,
                Description = "Coupon " + couponCode + " used",
                Lines = new List<JournalEntryLine>
                {
                    new() { AccountId = liability.Id, DebitAmount = slip.Amount },
                    new() { AccountId = ar.Id, CreditAmount = slip.Amount },
                },
            });
        }
        // A single save writes the extras, the coupon balance, the slip's coupon code, the payment
        // and the journal together.
        await _db.SaveChangesAsync(ct);
    }
}
