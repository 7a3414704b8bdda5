/*
 * Holds a catering price breakdown: guest counts, charge amounts, discount and total.
 */
namespace RetailPOS.Application.DTOs;

public record CateringPriceDto(int Guarantee, int ExtraGuests, int BillableGuests,
    int MenuUnits, decimal MenuAmount, decimal ExtraGuestsAmount,
    decimal ExtraDishesAmount, decimal OtherCharges, decimal Discount, decimal Total);
