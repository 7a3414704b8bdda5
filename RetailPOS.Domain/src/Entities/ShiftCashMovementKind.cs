using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities
{
    /// <summary>
    /// Two kinds of cash leave the till in ordinary retail: sweeping loose cash from the drawer
    /// into a safe, and carrying cash to the bank.
    /// </summary>
    public enum ShiftCashMovementKind
    {
        /// <summary>
        /// SafeDrop is 0, the default for an unset movement kind.
        /// </summary>
        SafeDrop = 0,
        BankDeposit = 1,
        /// <summary>Another name for BankDeposit.</summary>
        Deposited = BankDeposit,
    }

}
