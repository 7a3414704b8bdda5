/*
 * Carries an amendment's mode, an optional credit-note number and the original invoice result.
 */
namespace RetailPOS.Application.DTOs
{
    public record AmendResultDto(string Mode, string? CreditNoteNo, SalesInvoiceResultDto Original);
}
