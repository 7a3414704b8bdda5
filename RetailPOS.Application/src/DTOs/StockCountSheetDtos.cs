using System;

namespace RetailPOS.Application.DTOs
{
    /// <summary>Used to populate the warehouse dropdown on the count header screen.</summary>
    public record WarehouseLookupDto(
        int    WarehouseId,
        string WarehouseCode,
        string WarehouseName);

    /// <summary>
    /// Input for starting a count. The flag asks for active products that have no stock record to
    /// be included as lines as well, presumably with a system quantity of zero.
    /// </summary>
    public record BeginStockCountDto(
        int  WarehouseId,
        int  CreatedByUserId,
        bool IncludeActiveProductsWithNoStockRecord);

    /// <summary>
    /// Records one count result against an existing line, identified by StockCountLineId.
    /// VarianceReason and Remarks may be null.
    /// </summary>
    public record RecordStockCountLineDto(
        int     StockCountLineId,
        decimal CountedQuantity,
        string? VarianceReason,
        string? Remarks);

    /// <summary>
    /// UnitStock contains raw integer values (BaseUnitStock 0-49, UnitsPerPack, DisplayUnitStock 0-999).
    /// The ViewModel uses these to render the editable PackInput / LooseInput fields.
    /// </summary>
    public record StockCountLineDto(
        int     StockCountLineId,
        int     ProductId,
        string  ProductName,
        string  Sku,
        string  CategoryName,
        decimal SystemQuantity,
        decimal? CountedQuantity,
        decimal AverageCostBaseUnit,
        string  UnitStock,
        int?    BaseUnitStock,
        int?    UnitsPerPack,
        int?    DisplayUnitStock);

    /// <summary>Lightweight row for the count list / history screen.</summary>
    public record StockCountListItemDto(
        int      Id,
        string   CountNo,
        DateTime CountDate,
        string   Status,
        int      LineCount,
        int      VarianceLineCount);
}
