/*
 * How a price update is applied: raise or lower by a percent, or set a new price.
 */
namespace RetailPOS.Domain.Enums;

public enum PriceUpdateType
{
    IncreaseByPercent = 0,
    DecreaseByPercent = 1,
    SetNewPrice = 2
}
