/*
 * Production order statuses: Draft (0), Completed (1) or Cancelled (2).
 */
namespace RetailPOS.Domain.Entities;

public enum ProductionOrderStatus
{
    Draft = 0,
    Completed = 1,
    Cancelled = 2,
}
