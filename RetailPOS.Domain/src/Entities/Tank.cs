#nullable enable

using RetailPOS.Domain.Common;

namespace RetailPOS.Domain.Entities
{
    /// <summary>
    /// Discriminator for a tank's shape. Never renumber an existing
    /// value — the integer is what's persisted.
    /// </summary>
    public enum TankShapeType
    {
        HorizontalCylinder = 0,
        VerticalCylinder = 1,
        Rectangular = 2,
    }

    /// <summary>
    /// End-cap type is separate from shape, and Flat (0) is its default.
    /// </summary>
    public enum TankEndCapType
    {
        Flat = 0,
        Hemispherical = 1,
        Elliptical = 2,
    }

    /// <summary>
    /// An underground storage tank holding one fuel product at one station (warehouse).
    /// The calibration geometry is optional; with it the dip chart can be generated.
    /// </summary>
    public class Tank : BaseEntity
    {
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int ProductId { get; set; }
        public Product? Product { get; set; }
        public int WarehouseId { get; set; }
        public Warehouse? Warehouse { get; set; }
        public decimal CapacityLiters { get; set; }
        public decimal DeadStockLiters { get; set; }
        public decimal SafeStockLiters { get; set; }
        public bool IsActive { get; set; } = true;

        public TankShapeType? ShapeType { get; set; }
        public TankEndCapType? EndCapType { get; set; }
        public decimal? DiameterMm { get; set; }
        public decimal? LengthMm { get; set; }
        public decimal? WidthMm { get; set; }
        public decimal? HeightMm { get; set; }
        /// <summary>Base plate below the dip stick's zero, in mm.</summary>
        public decimal ClearanceMm { get; set; }
        /// <summary>Water at the dip above this many mm raises a warning; null means no check.</summary>
        public decimal? WaterAlertMm { get; set; }
        /// <summary>When the tank's opening stock was taken; null when none was recorded.</summary>
        public DateTime? OpeningStockDate { get; set; }
    }

    /// <summary>One row of a tank's calibration chart: the volume held at a dip in mm.</summary>
    public class TankDipChartEntry : BaseEntity
    {
        public int TankId { get; set; }
        public Tank? Tank { get; set; }
        public decimal DipMm { get; set; }
        public decimal VolumeLiters { get; set; }
    }

    public class TankDipReading : BaseEntity
    {
        public int TankId { get; set; }
        public Tank? Tank { get; set; }
        public DateTime DipDate { get; set; }
        /// <summary>The raw stick reading; required when the tank has a dip chart.</summary>
        public decimal? DipReadingMm { get; set; }
        public decimal DipValueLiters { get; set; }
        public decimal? WaterLevelMm { get; set; }
        public string? Notes { get; set; }
        public int RecordedByUserId { get; set; }
    }

    /// <summary>
    /// A tank-lorry decanting into a tank, billed as a purchase invoice. The decanting checks
    /// (lorry, seals, densities, temperature) are optional.
    /// </summary>
    public class TankReceipt : BaseEntity
    {
        public int TankId { get; set; }
        public Tank? Tank { get; set; }
        public int SupplierId { get; set; }
        public Supplier? Supplier { get; set; }
        public int PurchaseInvoiceId { get; set; }
        public PurchaseInvoice? PurchaseInvoice { get; set; }
        public string? SupplierInvoiceNo { get; set; }
        public DateTime ReceiptDate { get; set; }
        public decimal DipBeforeLiters { get; set; }
        public decimal DipAfterLiters { get; set; }
        public decimal SupplierStatedQuantityLiters { get; set; }

        /// <summary>
        /// Dip-measured intake less the supplier's stated quantity: negative when short.
        /// Derived, not stored.
        /// </summary>
        public decimal VarianceLiters => DipAfterLiters - DipBeforeLiters - SupplierStatedQuantityLiters;

        /// <summary>True while the receipt's cost is not confirmed by the supplier's bill.</summary>
        public bool CostPending { get; set; }

        public string? TankLorryNo { get; set; }
        public string? DriverName { get; set; }
        public string? SealNumbers { get; set; }
        public bool? SealsIntact { get; set; }
        public decimal? InvoiceDensity { get; set; }
        public decimal? ObservedDensity { get; set; }
        public decimal? TemperatureC { get; set; }
        public string? UnloadChecklist { get; set; }

        /// <summary>The purchase return claiming a dip shortage back from the supplier, once raised.</summary>
        public int? ShortClaimPurchaseReturnId { get; set; }
    }

    /// <summary>
    /// A dip-versus-book variance of one product at one station, posted to the books as of a time.
    /// </summary>
    public class TankVariancePosting : BaseEntity
    {
        public int ProductId { get; set; }
        public Product? Product { get; set; }
        public int WarehouseId { get; set; }
        public DateTime AsOf { get; set; }
        public decimal BookLiters { get; set; }
        public decimal DipLiters { get; set; }
        public decimal VarianceLiters { get; set; }
        public decimal UnitCost { get; set; }
        public decimal Amount { get; set; }
        public string VoucherNo { get; set; } = string.Empty;
        public string? Notes { get; set; }
    }
}
