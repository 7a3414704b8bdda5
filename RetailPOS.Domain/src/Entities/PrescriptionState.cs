/*
 * Prescription states: Active (0) or Cancelled (1); Ordered is another name for Active.
 */
namespace RetailPOS.Domain.Entities;

public enum PrescriptionState
{
    Active = 0,
    Cancelled = 1,
    Ordered = Active,
}
