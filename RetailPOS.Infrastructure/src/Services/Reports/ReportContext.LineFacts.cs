using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

// =====================================================================
// ReportContext
//
// تحويل صفوف الفواتير والمشتريات الخام إلى "سطور فردية مسطّحة" مع كل
// السياق المطلوب (تاريخ، عميل، مستخدم، منتج، فئة، كمية، إلخ)، بدلاً من
// تكرار هذا العمل في كل تقرير على حدة.
// =====================================================================

internal sealed partial class ReportContext
{
    /// <summary>
    /// سطر بيع فردي مسطّح. الربح (<see cref="Profit"/>) يُحسب من
    /// <see cref="Revenue"/> و<see cref="Cost"/>.
    /// </summary>
    public sealed record SaleLineFact(
        int  InvoiceId,    string InvoiceNo,  DateTime Date,
        int  CustomerId,   string Customer,   int    UserId, string User,
        int  ProductId,    string ProductCode, string Product,
        int  CategoryId,   string Category,   string Brand, string Unit,
        decimal Qty,       decimal UnitPrice, decimal DiscountPct,
        decimal TaxPct,    decimal LineTotal, decimal LineTax,
        decimal Revenue,   decimal Cost,      decimal ListPrice, decimal MinPrice,
        string Generic,    string Manufacturer, DrugSchedule Schedule)
    {
        /// <summary>الربح التجاري لهذا السطر (قبل الضريبة).</summary>
        public decimal Profit     => Revenue - Cost;

        /// <summary>مبلغ الخصم الفعلي على هذا السطر (مشتق من نسبة الخصم).</summary>
        public decimal LineDiscount =>
            DiscountPct <= 0 || DiscountPct >= 100
                ? 0
                : LineTotal * DiscountPct / (100 - DiscountPct);
    }

    /// <summary>سطر شراء فردي مسطّح.</summary>
    public sealed record PurchaseLineFact(
        int  InvoiceId,    string InvoiceNo,  DateTime Date,
        int  SupplierId,   string Supplier,
        int  ProductId,    string ProductCode, string Product,
        string Category,   string Unit,
        decimal Qty,       decimal UnitCost,  decimal DiscountPct, decimal TaxPct)
    {
        /// <summary>قيمة البند بعد الخصم وقبل الضريبة.</summary>
        public decimal Value => Math.Round(Qty * UnitCost * (1 - DiscountPct / 100m), 2);

        /// <summary>ضريبة البند.</summary>
        public decimal Tax   => Math.Round(Value * TaxPct / 100m, 2);
    }
}
