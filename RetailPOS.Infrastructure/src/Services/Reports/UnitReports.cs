/*
 * Declares three unit-based reports (stock, sales and purchases), each showing a product's
 * quantity as cartons, packs and pieces, a mixed-text form, the base quantity and a value. Each
 * row callback builds a ProductUnitService over the context's database, fetches rows for the
 * chosen filters and maps them by position onto the nine declared columns, so column order and Row
 * argument order must match.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static class UnitReports
{
    /// <summary>
    /// A new service is built on each call, and its StockService shares the same ctx.Db, so both
    /// read through one database context.
    /// </summary>
    private static ProductUnitService Service(ReportContext ctx) => new(ctx.Db, new StockService(ctx.Db));

    public static IEnumerable<ReportDefinition> All()
    {
        // A missing warehouse filter is passed as 0, and products with a zero base quantity are
        // dropped, so only nonzero stock is listed.
        yield return R.Def("inv.stockByUnit", "Inventory", PermissionModule.InventoryView)
            .F(ReportFilterKind.Warehouse, ReportFilterKind.Category)
            .Cols(C.Code("Code"), C.Text("Product"), C.Text("BaseUnit"),
                  C.Qty("Cartons"), C.Qty("Packs"), C.Qty("Pieces"),
                  C.Text("MixedQty"), C.Qty("Qty"), C.Money("StockValue"))
            .Rows(async ctx => (await Service(ctx).GetStockByUnitAsync(ctx.P.WarehouseId ?? 0, ctx.P.CategoryId, ctx.Ct))
                 .Where(r => r.BaseQty != 0)
                 .Select(r => ReportContext.Row(r.Code, r.Name, r.BaseUnit, r.CartonQty, r.PackQty, r.PieceQty,
                                                r.MixedText, r.BaseQty, r.StockValue)));

        // The end date passed is one day before ctx.To; for example, a To of the 11th passes the
        // 10th.
        yield return R.Def("sales.byUnit", "Sales", PermissionModule.ReportSales)
            .F(ReportFilterKind.Period)
            .Cols(C.Code("Code"), C.Text("Product"), C.Text("BaseUnit"),
                  C.Qty("Cartons"), C.Qty("Packs"), C.Qty("Pieces"),
                  C.Text("MixedQty"), C.Qty("Qty"), C.Money("Amount"))
            .Rows(async ctx => (await Service(ctx).GetSalesByUnitAsync(ctx.From, ctx.To.AddDays(-1), ctx.Ct))
                 .Select(r => ReportContext.Row(r.Code, r.Name, r.BaseUnit, r.CartonQty, r.PackQty, r.PieceQty,
                                                r.MixedText, r.BaseQty, r.Amount)));

        // Uses the same columns and date handling as the sales report, with the purchase amount in
        // the last column.
        yield return R.Def("purch.byUnit", "Purchases", PermissionModule.ReportSales)
            .F(ReportFilterKind.Period)
            .Cols(C.Code("Code"), C.Text("Product"), C.Text("BaseUnit"),
                  C.Qty("Cartons"), C.Qty("Packs"), C.Qty("Pieces"),
                  C.Text("MixedQty"), C.Qty("Qty"), C.Money("Amount"))
            .Rows(async ctx => (await Service(ctx).GetPurchasesByUnitAsync(ctx.From, ctx.To.AddDays(-1), ctx.Ct))
                 .Select(r => ReportContext.Row(r.Code, r.Name, r.BaseUnit, r.CartonQty, r.PackQty, r.PieceQty,
                                                r.MixedText, r.BaseQty, r.Amount)));
    }
}
