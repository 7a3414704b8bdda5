using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

public enum CateringEventStatus
{
    Inquiry = 0,
    Quoted = 1,
    Confirmed = 2,
    InPreparation = 3,
    Completed = 4,
    Settled = 5,
    /// <summary>
    /// Cancelled is 9, not 6, so 6 to 8 are unused between Settled and it.
    /// </summary>
    Cancelled = 9
}

public enum CateringSlot
{
    Breakfast = 0,
    Lunch = 1,
    HiTea = 2,
    Dinner = 3,
    Custom = 4
}

public enum CateringPricingUnit
{
    PerHead = 0,
    PerThaal = 1,
    PerDeg = 2,
    Fixed = 3
}

public enum CateringPaymentKind
{
    Advance = 0,
    Instalment = 1,
    Balance = 2,
    Refund = 3
}
