/*
 * Carries the input for recording a fuel delivery into a tank: dip readings before and after, the
 * supplier's stated liters, unit cost, plus optional decanting check, purchase order and freight.
 */
using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// Unless given, payment defaults to credit, and freight defaults to zero, carried on the supplier
/// bill, paid in cash.
/// </summary>
public record CreateTankReceiptDto(
    int TankId,
    int SupplierId,
    DateTime ReceiptDate,
    decimal DipBeforeLiters,
    decimal DipAfterLiters,
    decimal SupplierStatedQuantityLiters,
    decimal UnitCost,
    PaymentMode PaymentMode = PaymentMode.Credit,
    TankDecantingCheckDto? Decanting = null,
    string? SupplierInvoiceNo = null,
    int? PurchaseOrderId = null,      // receive against this order if set
    bool CostPending = false,
    decimal Freight = 0m,
    bool FreightOnSupplierBill = true,
    string? FreightPaidTo = null,
    PaymentMode FreightPaymentMode = PaymentMode.Cash);
