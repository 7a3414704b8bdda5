namespace RetailPOS.Client.Wpf.ViewModels.Purchase;

/// <summary>
/// A purchase being assembled that has been set aside without being posted - the Held Purchases store keeps these per terminal,
/// exactly as POS Sales does. Holding exists for the same reason it does at the till: someone has to stop, go find a carton, and the
/// goods can never post while this screen is still busy. Only the inputs are kept, never the computed grid: so the draft restores
/// sensibly even if a line's product or its tax rate changed while it was waiting.
/// </summary>
public sealed class PurchaseHeldDraft
{
    /// <summary>
    /// A new Guid in "N" format (32 hex digits, no dashes) is assigned per instance, so a
    /// deserialized draft keeps its stored Id only if the serializer sets the property.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Local time, not UTC, so ordering drafts across a clock or time-zone change can be off.
    /// </summary>
    public DateTime HeldAt { get; set; } = DateTime.Now;
    public string? HeldBy { get; set; }
    public int? TerminalId { get; set; }
    public int? SupplierId { get; set; }

    /// <summary>Kept alongside the Id because the supplier list on a restore could have been re-fetched and this row no longer be
    /// there by the time the draft comes back - the name is what the picker is given to select from.</summary>
    public string SupplierName { get; set; } = string.Empty;
    public int? WarehouseId { get; set; }
    public int? PurchaseOrderId { get; set; }
    public string? ReferenceNo { get; set; }
    public decimal OtherCharges { get; set; }
    public decimal BillDiscountInput { get; set; }
    public bool BillDiscountIsPercent { get; set; }
    /// <summary>
    /// The default applies only when no value is set; code that compares modes must use this exact
    /// spelling.
    /// </summary>
    public string PaymentMode { get; set; } = "Cash";
    public decimal PaidAmount { get; set; }
    public string? Notes { get; set; }
    public List<PurchaseHeldDraftLine> Lines { get; set; } = new();

    /// <summary>The grand total as it stood when the draft was taken - kept only so the Held Purchases view can show a number in
    /// the row without recomputing every time; recomputed on restore rather than trusted.</summary>
    public decimal Total { get; set; }

    /// <summary>
    /// Counts lines, not units: two lines of Qty 10 give 2.
    /// </summary>
    public int ItemCount => Lines.Count;
}

/// <summary>The raw inputs for one purchase line.</summary>
public sealed class PurchaseHeldDraftLine
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public int UnitId { get; set; }
    /// <summary>
    /// The per-line inputs are stored as entered, so restoring recomputes totals from the current
    /// rules rather than replaying a stored result.
    /// </summary>
    public decimal Qty { get; set; }
    public decimal UnitCost { get; set; }
    public decimal DiscountPct { get; set; }
    public decimal TaxPct { get; set; }
    public string? BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public string? Gtin { get; set; }
    public string? SerialNumber { get; set; }
}
