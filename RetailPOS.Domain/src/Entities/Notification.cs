using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>An in-app notification (cleared by the data reset with the message logs).</summary>
public class Notification : BaseEntity
{
}
