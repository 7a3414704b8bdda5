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
        BankTransfer = 3,
        // Other names the services use: cash carried to a bank is a deposit, cash drawn from a
        // bank or wallet account is a withdrawal.
        CashToBank = CashDeposit,
        BankToCash = CashWithdrawal,
        WalletToCash = CashWithdrawal,
    }
}
