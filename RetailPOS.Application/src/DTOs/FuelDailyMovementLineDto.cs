/*
 * Immutable per-date record of fuel liter quantities and sales value, compared by value.
 */
using System;

namespace RetailPOS.Application.DTOs;

public record FuelDailyMovementLineDto(
    DateTime Date, decimal LitersLoaded, decimal LitersDelivered, decimal ShortageLiters, decimal ExcessLiters,
    decimal ReturnedLiters, decimal TransferredLiters, decimal SalesValue
);
