#nullable enable

using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities
{
    public enum PrescriptionStatus
    {
        /// <summary>
        /// Pending is 0, the default for an unset prescription status.
        /// </summary>
        Pending = 0,
        PartiallyFulfilled = 1,
        Fulfilled = 2,
        Filled = Fulfilled,
        /// <summary>A filled prescription whose refills are still running.</summary>
        Active = Fulfilled,
    }
}
