/*
 * Kinds of recovery activity: a call, WhatsApp, SMS, or a visit promise.
 */
namespace RetailPOS.Domain.Enums;

public enum RecoveryActivityType
{
    Call = 0,
    WhatsApp = 1,
    Sms = 2,
    VisitPromise = 3
}
