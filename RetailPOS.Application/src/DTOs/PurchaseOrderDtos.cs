/*
 * Immutable records carry purchase-order data: input lines for creating an order with one
 * supplier, and result lines reporting the received quantity beside the ordered quantity.
 */
using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

public record PurchaseOrderLineInputDto(
    int ProductId,
    decimal QtyOrdered,
    decimal UnitCost);

/// <summary>
/// ExpectedDate and Notes may be null.
/// </summary>
public record CreatePurchaseOrderDto(
    int SupplierId,
    DateTime? ExpectedDate,
    string? Notes,
    IReadOnlyList<PurchaseOrderLineInputDto> Lines);

public record PurchaseOrderLineResultDto(
    int ProductId,
    string ProductName,
    decimal QtyOrdered,
    decimal QtyReceived,
    decimal UnitCost);
