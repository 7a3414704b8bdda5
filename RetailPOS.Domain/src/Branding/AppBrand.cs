namespace RetailPOS.Domain.Branding;

/// <summary>
/// QuadeLia brand constants. This client is QuadeLia-only: the program,
/// the product, the database and the data folder are all called QuadeLia.
/// </summary>
public static class AppBrand
{
    /// <summary>Id exchanged over the API; not user visible.</summary>
    public const string Id = "Arabian";

    /// <summary>The product's name on the program's own title bar and tabs - one word on every build.</summary>
    public const string ProductName = "QuadeLia";

    /// <summary>The product's name shown in the Urdu interface.</summary>
    public const string ProductNameUrdu = "QuadeLia";

    /// <summary>The product's name shown in the Arabic interface.</summary>
    public const string ProductNameArabic = "QuadeLia";

    /// <summary>
    /// The program: one mark for every edition.
    /// </summary>
    public const string ProgramName = "QuadeLia";

    public const string Subtitle = "Smart Point of Sale";
    /// <summary>
    /// Apply replaces the [By] and [PoweredBy] placeholders with these, so while they are empty
    /// those placeholders simply vanish from the text.
    /// </summary>
    public const string ByPrefix = "";
    public const string PoweredByPrefix = "";

    /// <summary>
    /// A fixed true on this build. Anything that branches on it always takes the same path.
    /// </summary>
    public static bool IsArabian => true;

    /// <summary>
    /// The product's name for a language, falling back to the Latin name where
    /// no other form is on file.
    /// </summary>
    public static string ProductNameIn(string languageCode) => languageCode switch
    {
        "ur" => ProductNameUrdu,
        "ar" => ProductNameArabic,
        _ => ProductName
    };

    /// <summary>Sign-in footer - names the vendor, and the support number once there is one.</summary>
    public static string SoftwareFooter =>
        string.IsNullOrWhiteSpace(SupportPhone)
            ? $"Software by {Vendor}"
            : $"Software by {Vendor} : {SupportPhone}";

    /// <summary>Contact line - names the vendor, and the support number once there is one.</summary>
    public static string ContactLine =>
        string.IsNullOrWhiteSpace(SupportPhone)
            ? $"Contact {Vendor}"
            : $"Contact {Vendor} ({SupportPhone})";

    /// <summary>
    /// Fills the [SplashTitle] placeholder in Apply, upper-cased, separate from ProgramName.
    /// </summary>
    public const string SplashTitle = "QUADELIA";
    public const string SplashTagline = "Smart Point of Sale — Retail · Restaurant · Pharmacy, all in one";
    /// <summary>
    /// Feeds SoftwareFooter, ContactLine and the [Vendor] placeholder together, so changing it
    /// changes all three.
    /// </summary>
    public const string Vendor = "QuadeLia";

    /// <summary>Vendor support number.</summary>
    public const string SupportPhone = "0500000000";

    /// <summary>WhatsApp support line - digits, international form.</summary>
    public const string SupportWhatsApp = "966500000000";

    // The data folder and the default database name.
    public const string DataFolderName = "QuadeLia";
    /// <summary>
    /// Shares its value with DataFolderName but is a separate constant, so changing one leaves the
    /// other as it was.
    /// </summary>
    public const string DefaultDatabaseName = "QuadeLia";

    // The product name the license is issued for.
    public const string LicenseProduct = "QuadeLia.Desktop";

    /// <summary>
    /// The machine-wide application data folder, shared by every Windows user on the computer.
    /// </summary>
    public static string CommonDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DataFolderName);

    /// <summary>
    /// The per-user application data folder, different for each signed-in Windows user.
    /// </summary>
    public static string UserDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DataFolderName);

    /// <summary>
    /// A subfolder of the current user's temp path.
    /// </summary>
    public static string TempFolder =>
        Path.Combine(Path.GetTempPath(), DataFolderName);

    /// <summary>Fills the brand placeholders in a text.</summary>
    public static string Apply(string text) =>
        text.Replace("[App]", ProgramName)
            .Replace("[Vendor]", Vendor)
            .Replace("[Subtitle]", Subtitle)
            .Replace("[By]", ByPrefix)
            .Replace("[PoweredBy]", PoweredByPrefix)
            .Replace("[SplashTitle]", SplashTitle)
            .Replace("[SplashTagline]", SplashTagline);

    // QuadeLia's tax scheme.
    public const string TaxCountry = "SaudiArabia";

    // QuadeLia sells in Saudi Riyal by default.
    public const string DefaultCurrencyCode = "SAR";
    /// <summary>
    /// The symbol is the same three-letter text as the code, so amounts show "SAR" rather than a
    /// sign.
    /// </summary>
    public const string DefaultCurrencySymbol = "SAR";

    /// <summary>
    /// The executable name.
    /// </summary>
    public const string ExeName = "QuadeLia.exe";

    // Interface languages this client offers.
    public static readonly IReadOnlyList<string> UiLanguages = new[] { "Arabic", "English" };

    // Languages the thermal (receipt) invoice can be printed in.
    public static readonly IReadOnlyList<string> ThermalInvoiceLanguages =
        new[] { "Arabic", "English" };

    /// <summary>The occasions the catering sale screen offers. Picking an occasion
    /// is optional on every order.</summary>
    public static readonly IReadOnlyList<string> CateringEventTypes =
    [
        "Wedding", "Engagement", "Aqiqah", "Graduation",
        "Birthday", "Iftar", "Eid", "Corporate", "Conference",
        "Party", "Other"
    ];

    /// <summary>
    /// The per-slip language choices a catering host may make.
    /// </summary>
    public static readonly IReadOnlyList<string> CateringPrintLanguages = ["en", "ar"];

    /// <summary>Every program name a build may carry.</summary>
    public static readonly IReadOnlyList<string> AllProgramNames = ["RetailPOS", ProgramName];
}
