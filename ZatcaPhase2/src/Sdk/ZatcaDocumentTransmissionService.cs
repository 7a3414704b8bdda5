using ZatcaPhase2.Models;
using System.Net.Http;
using System.Text.Json;

namespace ZatcaPhase2.Sdk;





public enum ZatcaDocumentType
{
    Invoice,
    CreditNote,
    DebitNote
}
/// <summary>
/// Selects the API used for submission, per the member comments.
/// </summary>
public enum ZatcaBusinessKind
{
    BusinessToBusiness,    // B2B → uses Clearance API
    BusinessToConsumer     // B2C → uses Reporting API
}
