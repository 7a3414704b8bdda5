/*
 * Shift status: Open (0) or Closed (1).
 */
#nullable enable


namespace RetailPOS.Domain.Enums
{
    public enum ShiftStatus
    {
        Open = 0,
        Closed = 1,
    }
}
