/*
 * Nested row records shared by report builders: a flat journal-line fact pairing voucher and
 * account details with debit and credit amounts, and a positional deconstructor for the supplier
 * movement record.
 */
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

internal sealed partial class ReportContext
{
    // ── shared row records ────────────────────────────────────────────

    public sealed record JournalLineFact(
        int EntryId, string VoucherNo, VoucherType Type, DateTime Date,
        string Description, string Reference,
        int AccountId, string AccountCode, string AccountName, AccountType AccountType,
        decimal Debit, decimal Credit);

    // Supplier running balance (+ = we owe) ────────
    public sealed partial record SupplierMovement
    {
        /// <summary>
        /// The order of the out parameters decides which component each variable gets in var (o,
        /// pu, pp, pa, r) = movement, so reordering them would silently swap values at every call
        /// site.
        /// </summary>
        public void Deconstruct(out decimal Opening, out decimal Purchases, out decimal PaidAtPurchase,
            out decimal Payments, out decimal Returns)
        {
            // The this. prefix is needed because each out parameter shares its property's name.
            Opening = this.Opening;
            Purchases = this.Purchases;
            PaidAtPurchase = this.PaidAtPurchase;
            Payments = this.Payments;
            Returns = this.Returns;
        }
    }
}
