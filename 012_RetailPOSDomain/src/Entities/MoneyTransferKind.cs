#nullable enable


namespace RetailPOS.Domain.Entities
{
    public enum MoneyTransferKind
    {
        /// <summary>
        /// CashWithdrawal is 0, the default for an unset transfer kind.
        /// </summary>
        CashWithdrawal = 0,
        ChequeWithdrawal = 1,
        CashDeposit = 2,
        BankTransfer = 3
    }
}
