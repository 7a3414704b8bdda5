/*
 * Notification enums: the category a notification falls in, and its severity from Info up to
 * Critical.
 */
namespace RetailPOS.Domain.Enums;

public enum NotificationCategory
{
    SystemAlert = 0,
    StockAlert = 1,
    PaymentReminder = 2,
    UserActivity = 3,
    Promotion = 4,
    Other = 5
}

public enum NotificationSeverity
{
    Info = 0,
    Success = 1,
    Warning = 2,
    Critical = 3
}
