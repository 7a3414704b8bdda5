/*
 * Restaurant order type, order status and table status; Sent and KitchenSent are other names for
 * KotSent (1).
 */
namespace RetailPOS.Domain.Enums;

public enum RestaurantOrderType
{
    DineIn = 0,
    TakeAway = 1,
    Delivery = 2
}

public enum RestaurantOrderStatus
{
    Open = 0,
    KotSent = 1,
    Sent = KotSent,
    KitchenSent = KotSent,
    Settled = 2,
    Cancelled = 3
}

public enum RestaurantTableStatus
{
    Available = 0,
    Occupied = 1,
    Reserved = 2
}
