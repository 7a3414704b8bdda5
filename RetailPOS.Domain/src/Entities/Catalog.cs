using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>A product category.</summary>
public class Category : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int? ParentCategoryId { get; set; }
    /// <summary>The tax rate new products in this category start with.</summary>
    public int? DefaultTaxRateId { get; set; }
    public string? IconPath { get; set; }
    public string? Description { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A product brand, with an optional default tax rate for its products.</summary>
public class Brand : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Country { get; set; }
    public string? Website { get; set; }
    public string? Description { get; set; }
    public int? DefaultTaxRateId { get; set; }
    public string? LogoPath { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public ICollection<Product> Products { get; set; } = new List<Product>();
}

/// <summary>
/// A unit of measure. A compound unit is a whole number of its base unit
/// (<see cref="ConversionRate"/> base units each).
/// </summary>
public class Unit : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Abbreviation { get; set; } = string.Empty;
    public UnitType UnitType { get; set; }
    public int? BaseUnitId { get; set; }
    public Unit? BaseUnit { get; set; }
    public decimal ConversionRate { get; set; }
    public int DecimalPlaces { get; set; }
    public bool UseInSales { get; set; }
    public bool UseInPurchase { get; set; }
    public string? IconPath { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A tax (VAT / sales-tax) rate, in percent.</summary>
public class TaxRate : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public decimal Rate { get; set; }
    public VatCategory VatCategory { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A currency the store can show amounts in.</summary>
public class Currency : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public int DecimalPlaces { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A stock location.</summary>
public class Warehouse : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public bool IsMainWarehouse { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// A sellable item. Stock is kept in <see cref="BaseUnit"/>; the sales and purchase units
/// are the default units of the till and of purchasing.
/// </summary>
public class Product : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? NameArabic { get; set; }
    public string? NameUrdu { get; set; }

    public int CategoryId { get; set; }
    public Category? Category { get; set; }
    public int? BrandId { get; set; }
    public Brand? Brand { get; set; }

    public int BaseUnitId { get; set; }
    public Unit? BaseUnit { get; set; }
    public int SalesUnitId { get; set; }
    public Unit? SalesUnit { get; set; }
    public int PurchaseUnitId { get; set; }
    public Unit? PurchaseUnit { get; set; }

    public decimal CostPrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal MinSalePrice { get; set; }
    /// <summary>Printed maximum retail price; null when none is on file.</summary>
    public decimal? MaxRetailPrice { get; set; }

    public int TaxRateId { get; set; }
    public TaxRate? TaxRate { get; set; }

    public bool TracksBatches { get; set; }
    public decimal ReorderLevel { get; set; }
    public decimal MaxStockLevel { get; set; }
    public string? ImagePath { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>A service never holds stock.</summary>
    public bool IsService { get; set; }

    /// <summary>Weighed at the till; <see cref="TareWeight"/> is the container weight taken off.</summary>
    public bool SoldByWeight { get; set; }
    public decimal TareWeight { get; set; }

    /// <summary>The product this one is a variant of (size, colour ...), with its label.</summary>
    public int? VariantOfProductId { get; set; }
    public string? VariantLabel { get; set; }

    // FBR (Pakistan) digital invoicing codes.
    public string FbrHsCode { get; set; } = string.Empty;
    public string FbrSaleTypeCode { get; set; } = string.Empty;
    public string FbrUomCode { get; set; } = string.Empty;

    // Pharmacy fields.
    public string? GenericName { get; set; }
    public int? DrugGenericId { get; set; }
    public DrugGeneric? DrugGeneric { get; set; }
    public DrugSchedule DrugSchedule { get; set; }
    public string? Manufacturer { get; set; }
    public string? DosageForm { get; set; }
    public string? Strength { get; set; }
    /// <summary>Drug registration number.</summary>
    public string? RegistrationNo { get; set; }
    public bool RequiresColdChain { get; set; }
    public string? RackLocation { get; set; }
    public string? DefaultDosage { get; set; }
    public string? CounsellingNotes { get; set; }

    public ICollection<ProductBatch> Batches { get; set; } = new List<ProductBatch>();
}

/// <summary>One received batch (lot) of a batch-tracked product.</summary>
public class ProductBatch : BaseEntity
{
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public string BatchNo { get; set; } = string.Empty;
    public DateTime? ExpiryDate { get; set; }
    public decimal CostPriceAtReceipt { get; set; }
    public decimal QuantityOnHandBaseUnit { get; set; }
    public decimal? MaxRetailPrice { get; set; }
    /// <summary>GS1 barcode of the batch.</summary>
    public string? Gtin { get; set; }
    /// <summary>SGTIN serial, for serialised products.</summary>
    public string? SerialNumber { get; set; }
}

/// <summary>
/// One pack level of a product (piece, box, carton ...): <see cref="FactorToBase"/> base units
/// each. Level 0 is the smallest.
/// </summary>
public class ProductUnit : BaseEntity
{
    public int ProductId { get; set; }
    public int UnitId { get; set; }
    public Unit? Unit { get; set; }
    public int Level { get; set; }
    public decimal FactorToBase { get; set; }
    public string? Barcode { get; set; }
    public bool IsDefaultSalesUnit { get; set; }
    public bool IsDefaultPurchaseUnit { get; set; }
    /// <summary>A pack whose content varies from pack to pack.</summary>
    public bool IsVariablePack { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>The retail, wholesale and special price of one unit of a product.</summary>
public class ProductUnitPrice : BaseEntity
{
    public int ProductId { get; set; }
    public int UnitId { get; set; }
    public decimal SalePrice { get; set; }
    public decimal? WholesalePrice { get; set; }
    public decimal? SpecialPrice { get; set; }
}

/// <summary>A pricing rule of the pricing engine.</summary>
public class PriceRule : BaseEntity
{
    /// <summary>The line quantity a rule needs before it applies.</summary>
    public decimal MinQty { get; set; }
}

/// <summary>
/// Buy <see cref="BuyQty"/> of one unit, get <see cref="FreeQty"/> of another free, within
/// optional dates.
/// </summary>
public class SalesScheme : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal BuyQty { get; set; }
    public int BuyUnitId { get; set; }
    public Unit? BuyUnit { get; set; }
    public decimal FreeQty { get; set; }
    public int FreeUnitId { get; set; }
    public Unit? FreeUnit { get; set; }
    public bool RepeatForMultiples { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>One serialised pack (GTIN + serial) of a tracked product.</summary>
public class PackSerial : BaseEntity
{
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public int? ProductBatchId { get; set; }
    public string Gtin { get; set; } = string.Empty;
    public string SerialNo { get; set; } = string.Empty;
    public string? BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public PackSerialStatus Status { get; set; }
    public int? PurchaseInvoiceId { get; set; }
    public DateTime? ReceivedAt { get; set; }
    public int? SalesInvoiceId { get; set; }
    public DateTime? SoldAt { get; set; }
}
