namespace RetailPOS.Domain.Common;

/// <summary>
/// Optional master-data fields, configured once per install in Edit &amp; Delete
/// Rules. Every switch is on by default - a fresh install behaves exactly as it
/// did before the switches existed (codes still auto-generate when the field is
/// left blank, blank product categories land in "General", ...). Turning a switch
/// off only changes the empty-field path; a value that is typed is always saved.
/// </summary>
public static class OptionalFields
{
    /// <summary>
    /// Setting keys come out as, for example, "Optional.Product.Code".
    /// </summary>
    public const string SettingPrefix = "Optional.";

    // One constant per field so the client call sites can't drift from these.
    public const string FuelTripDriver = "FuelTrip.Driver";
    /// <summary>
    /// These strings are also the keys AutomationOptionTypes tags by edition. A code spelled
    /// differently there is untagged and shown for every edition.
    /// </summary>
    public const string TankerRegistration = "Tanker.Registration";
    public const string TankerCode = "Tanker.Code";
    public const string CustomerCode = "Customer.Code";
    public const string SupplierCode = "Supplier.Code";
    public const string EmployeeCode = "Employee.Code";
    public const string ProductCode = "Product.Code";
    public const string ProductCategory = "Product.Category";
    /// <summary>
    /// The constant name differs from its stored code. The setting key is
    /// "Optional.Product.SalesPurchaseUnits".
    /// </summary>
    public const string ProductExtraUnits = "Product.SalesPurchaseUnits";
    public const string CategoryCode = "Category.Code";
    public const string BrandCode = "Brand.Code";

    /// <summary>
    /// Group decides the heading a field is listed under. All keeps the groups in display order, so
    /// a new field belongs next to the others of its group.
    /// </summary>
    public sealed record Definition(string Code, string Group, string Title, string Description);

    /// <summary>Groups in the office's natural order - fuel project, then the masters.</summary>
    public static readonly IReadOnlyList<Definition> All =
    [
        new(FuelTripDriver, "Fuel Distribution", "Driver on a tanker loading",
            "A loading can be saved without choosing a driver (the assistant is always optional)."),
        new(TankerCode, "Fuel Distribution", "Tanker code",
            "A blank tanker code gets the next TK-### number."),
        new(TankerRegistration, "Fuel Distribution", "Tanker registration number",
            "A blank registration number takes the tanker's code."),
        new(CustomerCode, "Customers & suppliers", "Customer code",
            "A blank customer code gets the next C-##### number."),
        new(SupplierCode, "Customers & suppliers", "Supplier / depot code",
            "A blank supplier code gets the next S-##### number."),
        new(EmployeeCode, "Employees", "Employee code",
            "A blank employee code gets the next E-#### number."),
        new(ProductCode, "Products", "Product code",
            "A blank product code gets the next P-##### number."),
        new(ProductCategory, "Products", "Product category",
            "A product with no category goes into \"General\" (created when needed)."),
        new(ProductExtraUnits, "Products", "Product sales and purchase units",
            "Only the base unit is needed; sales and purchase units default to it."),
        new(CategoryCode, "Products", "Category code",
            "A blank category code gets the next CAT-### number."),
        new(BrandCode, "Products", "Brand code",
            "A blank brand code gets the next BR-### number."),
    ];

    /// <summary>The setting key holding a field's on/off switch.</summary>
    public static string SettingKey(string code) => SettingPrefix + code;

    /// <summary>
    /// True when the stored setting value is a clean true. Anything else - an empty
    /// string, a legacy "1", a stray space - reads as off.
    /// </summary>
    public static bool IsOn(string? storedValue) =>
        bool.TryParse(storedValue, out var on) && on;
}
