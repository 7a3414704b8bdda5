namespace RetailPOS.Application.DTOs;

/// <summary>One row of a customer's credit (Khata) ledger.</summary>
public record CustomerLedgerEntryDto(
    DateTime Date,
    string   InvoiceNo,
    decimal  NetTotal,
    decimal  AmountPaid,
    decimal  DueAmount,
    decimal  RunningBalance);

/// <summary>Full credit ledger for one customer.</summary>
public record CustomerLedgerDto(
    int    CustomerId,
    string CustomerName,
    decimal OpeningBalance,
    decimal CurrentBalance,
    IReadOnlyList<CustomerLedgerEntryDto> Entries);
