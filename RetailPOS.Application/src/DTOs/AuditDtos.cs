/*
 * Immutable audit records: year-end item counts with where they were found, and product price
 * changes with stock liters and effect.
 */
using System;
using System.Text.Json;

namespace RetailPOS.Application.DTOs;

public record YearEndItemDto(string What, int Count, string Where);


public record PriceChangeEffectDto(
    DateTime At, string ProductName, decimal OldPrice, decimal NewPrice,
    decimal Change, decimal StockLiters, decimal Effect);
