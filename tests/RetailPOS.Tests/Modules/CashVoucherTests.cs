/*
 * Records receipt and payment vouchers through the cash voucher service, on a freshly seeded host
 * for each test, then checks the ledger and the voucher numbering. The first test creates a bank
 * account under the account coded 1010. It expects a card receipt to debit that account in the
 * journal entry whose number is the voucher number prefixed with "JV-". The second deletes the
 * first of two payments and checks that the next payment does not repeat a number.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Tests.Modules;

/// <summary>The fuel shift's Receipts step, through ICashVoucherService as its screen calls it.</summary>
public class CashVoucherTests
{
    [Fact]
    public async Task Customer_receipt_by_card_is_recorded_and_debits_the_chosen_bank_account()
    {
        await using var h = await ModuleHost.StartAsync();
        var customer = new Customer { Code = "C-CARD", Name = "Card Customer" };
        h.Db.Customers.Add(customer);
        await h.Db.SaveChangesAsync();
        var head = await h.Db.Accounts.SingleAsync(a => a.Code == "1010");
        // The card receipt below names this new account, so the debit can only land there if the
        // chosen bank account is honoured.
        var bankId = await h.Get<IAccountingService>().CreateAccountAsync(
            new CreateAccountDto("1019", "Card Bank", nameof(AccountType.Asset), head.Id, true));

        var result = await h.Get<ICashVoucherService>().RecordAsync(new VoucherInputDto(
            "Receipt", "Customer", customer.Id, 5.00m, "Card", bankId, DateTime.Today, "slip 7", null, h.TerminalId));

        // The journal entry is located by the voucher number with a "JV-" prefix, which is how the
        // entry is tied back to its voucher.
        var entry = await h.Db.JournalEntries.Include(j => j.Lines).SingleAsync(j => j.VoucherNo == "JV-" + result.VoucherNo);
        Assert.Equal(5.00m, entry.Lines.Single(l => l.AccountId == bankId).DebitAmount);
    }

    [Fact]
    public async Task Account_payment_after_a_deleted_one_does_not_reuse_a_number()
    {
        await using var h = await ModuleHost.StartAsync();
        var vouchers = h.Get<ICashVoucherService>();
        var expenses = await h.Db.Accounts.SingleAsync(a => a.Code == "5100");
        VoucherInputDto Pay(decimal amount) =>
            new("Payment", "Account", expenses.Id, amount, "Cash", null, DateTime.Today, null, null, h.TerminalId);
        var first = await vouchers.RecordAsync(Pay(10m));
        var second = await vouchers.RecordAsync(Pay(20m));
        // After this delete one payment remains. A next number taken from the count of remaining
        // vouchers would repeat the second's number, and the assertion rules that out.
        await vouchers.DeleteAsync("Account", (await h.Db.AccountVouchers.SingleAsync(v => v.VoucherNo == first.VoucherNo)).Id);

        var third = await vouchers.RecordAsync(Pay(30m));

        Assert.NotEqual(second.VoucherNo, third.VoucherNo);
    }
}
