namespace RetailPOS.Application.Services;

/// <summary>
/// How an invoice/statement/quotation is sent to a customer. Drives which provider
/// interface, settings screen, and PostBillingHookTariff tag are in play.
/// </summary>
public enum MessageChannel
{
    /// <summary>
    /// Sends through IWhatsAppService.
    /// </summary>
    WhatsApp,
    /// <summary>
    /// Sends through ISmsService.
    /// </summary>
    Sms
}
