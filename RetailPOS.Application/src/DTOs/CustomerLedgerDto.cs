/*
 * Groups a customer's identity, opening and current balances, and read-only ledger entries.
 */
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs
{
    public record CustomerLedgerDto(
    int CustomerId,
    string CustomerName,
    decimal OpeningBalance,
    decimal CurrentBalance,
    IReadOnlyList<CustomerLedgerEntryDto> Entries);
}
