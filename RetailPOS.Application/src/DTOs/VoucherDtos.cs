namespace RetailPOS.Application.DTOs;

/// <summary>
/// Payment-In (Receipt)/Payment-Out voucher. A voucher moves cash
/// in or out for a customer or supplier. The mode (Cash / CreditCard /
/// BankTransfer) decides which money-account leg is hit, and
/// <see cref="MoneyAccountId"/> names the account that receives or pays the cash.
/// </summary>
public record VoucherInputDto(
    string Direction,
    string Kind,
    int PartyId,                                // CustomerId / SupplierId per Kind
    decimal Amount,
    string PaymentMode,
    int? MoneyAccountId,                        // target account for the cash leg
    DateTime Date,
    string? Reference,                          // free-text cheque no / card slip / notes
    string? Notes,
    int? TerminalId);

/// <summary>Result of recording a voucher — new balance and the voucher identity.</summary>
public record VoucherResultDto(
    string VoucherNo,                           // DocType PaymentIn / PaymentOut
    string PartyName,
    string Direction,
    decimal Amount,
    string PaymentMode,
    DateTime Date,
    decimal NewBalance);                        // customer/supplier balance after it

/// <summary>
/// A voucher read back for REVIEW / reprint.
/// Deliberately self-contained — it carries the party NAME and the saved
/// date/time as one value, so the UI can re-render the printed receipt from this
/// record without issuing a second lookup.
/// </summary>
public record SavedVoucherDto(
    string         Kind,            // "Receipt" (money in) | "Payment" (money out)
    int            Id,              // ReceiptID | PaymentID
    string         VoucherNo,
    string         Direction,       // "PaymentIn" | "PaymentOut"
    int            PartyId,
    string         PartyName,
    decimal        Amount,
    string         PaymentMode,     // Cash / CreditCard / BankTransfer
    int?           MoneyAccountId,
    DateTime       Date,
    string?        Reference,
    string?        Notes,
    string?        SlipNo = null);  // the printed number only
