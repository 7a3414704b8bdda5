/*
 * Delivery statuses valued 0 to 3, from Assigned through Delivered or Failed.
 */
namespace RetailPOS.Domain.Entities;

public enum DeliveryStatus
{
    Assigned = 0,
    OutForDelivery = 1,
    Delivered = 2,
    Failed = 3,
}
