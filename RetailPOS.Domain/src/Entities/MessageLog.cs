using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>One outgoing SMS / WhatsApp message and the gateway's answer.</summary>
public class MessageLog : BaseEntity
{
    public string Channel { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string MessageBody { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? ProviderMessageId { get; set; }
}
