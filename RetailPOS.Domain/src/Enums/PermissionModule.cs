namespace RetailPOS.Domain.Enums;

/// <summary>
/// Role 14 (Auth / Roles & Permissions, SCREEN_ACCESS_ROLES): one key per real menu item /
/// page on the SPA, NOT one per functional area. The existing nav items and page-level
/// permission checks (<c>canView('Products')</c> and similar) all live in the SPA's
/// menu-config.ts until Role 17 (THIN HOST), which relocates both to the data layer. This
/// phase keys the access grid/template off a single flat SPA menu list owned Host-side, so
/// that move is the only thing this file ever changes shape around. Append new values only -
/// role 9's override-level persistence and role 16's card-type keying already landmine off
/// integer identity here (see also RetailPOS.Domain.SalesScreen.LayoutConfig placeholders).
/// </summary>
public enum PermissionModule
{
    // ── Group 1 — Annual ──
    Dashboard = 0,

    // ── Group 2 — Daily ──
    Sales = 1,
    /// <summary>
    /// Values run 0 to 386 with no gaps and in declaration order. Every group heading continues the
    /// count rather than restarting it.
    /// </summary>
    SalesReturn = 2,

    // ── Group 3 — Business ──
    Customers = 3,
    Quotations = 4,
    Purchase = 5,
    PurchaseReturn = 6,
    Suppliers = 7,
    StockInventory = 8,
    /// <summary>
    /// Permission keys and DemoModules keys are separate vocabularies, for example StockAdjustment
    /// here versus "StockAdjustments" there.
    /// </summary>
    StockAdjustment = 9,
    Reports = 10,
    Expenses = 11,

    // ── Group 4 — Accounts ──
    CashBook = 12,
    BankBook = 13,
    Ledger = 14,

    // ── Group 5 — Administration ──
    Products = 15,
    UserManagement = 16,
    RolesPermissions = 17,
    AuditTrail = 18,
    BackupCenter = 19,
    Settings = 20,

    // ── Group 6 — Business Operations ──
    FuelStation = 21,
    Employees = 22,
    TaxComplianceModules = 23,
    Pharmacy = 24,
    Distribution = 25,
    Production = 26,

    // ── Group 7 — Advanced ──
    OptionalModules = 27,
    WhatsAppSettings = 28,
    SmsSettings = 29,
    AutomationCenter = 30,
    RecurringExpenses = 31,
    FbrSettings = 32,
    FbrSubmissionQueue = 33,
    TerminalManagement = 34,
    EmployeeSetup = 35,
    AttendanceManagement = 36,
    PayrollManagement = 37,
    PerformanceReviews = 38,
    EmployeeLoans = 39,

    // ── Former Quick Access shortcut buttons, promoted to their own permissioned nav entries ──
    HoldOrders = 40,
    CloseShift = 41,
    // Renamed in UI only (Default X datasets overcount POS sessions not actually closed) --
    // value stays 42 forever, see the WIRE FORMAT note at the bottom of this enum.
    ShiftHistory = 42,

    // ── Demo 2 purchase cycle preconditions ──
    PurchaseOrders = 43,
    SupplierPaymentEntry = 44,

    // ── Stock transfer, complete report screen, stock count, reorder (final batch) ──
    StockTransfer = 45,
    StockReportsScreen = 46,
    StockCount = 47,
    StockReorder = 48,

    // ── Products setup tier ──
    ProductCategories = 49,
    ProductBrands = 50,
    ProductUnits = 51,
    BarcodeStickerPrinting = 52,

    // ── Master data screens (no separate vendor contact screen exists -- see ISupplierService) ──
    CustomerLedger = 53,
    CustomerReceivables = 54,
    CustomerPaymentEntry = 55,

    // ── Chart of accounts & manual journal voucher ──
    ChartOfAccounts = 56,
    ManualJournalEntry = 57,
    GeneralJournal = 58,
    PeriodClosingManagement = 59,

    // ── Reports package ──
    ReportsDashboard = 60,
    MonthlyReportPackage = 61,
    /// <summary>
    /// Values 62 to 77 sit here by value, not beside their alphabetical neighbours, as the closing
    /// note explains.
    /// </summary>
    SalesHistoryReport = 62,
    VoidedSalesReport = 63,
    SalesPurchaseSummary = 64,
    FinancialStatements = 65,
    PeriodClosingReport = 66,
    ReceivablesAgingReport = 67,
    PayablesAgingReport = 68,
    AttendantAccountabilityReport = 69,

    // ── Settings screens coverage ──
    AppearanceSettings = 70,
    BusinessTypeSettings = 71,
    GeneralSettingsScreen = 72,
    MobileSyncSettings = 73,
    ClientProfilesSettings = 74,
    PrinterSettingsScreen = 75,
    AiAssistedEntrySettingsScreen = 76,
    ModuleEntitlements = 77,

    // ── ZATCA (Saudi e-invoicing) control plane ──
    ZatcaSettings = 78,
    ZatcaSubmissionQueue = 79,

    // ── Tax classification registry ──
    TaxRatesScreen = 80,
    VatSummaryReport = 81,

    // ── Restore Database (deliberately separate from BackupCenter -- full-DB overwrite, needs schedule
    // exclusion; see BackupService.RestoreDatabaseAsync) ──
    RestoreDatabase = 82,

    // ── Customer-facing document studio (TOP_METHODOLOGY Rule 2: grants view of DOCUMENT CONTENT
    // the caller didn't author -- a different UX surface but the same elevated risk as a raw export) ──
    InvoiceStudio = 83,

    // ── Per-document-type POS screen layouts (custom device data by design -- see ScreenLayout.cs) ──
    SalesLayout = 84,

    // ── Fuel station operational depth (fuel-distribution tier; mirror
    // FuelStationGroup's role-14 key-array entry in RolesAndPermissions/types.ts) ──
    FuelTankers = 85,
    FuelTrips = 86,
    FuelDeliveries = 87,
    FuelReconciliation = 88,
    FuelDistributionReports = 89,
    ReportStudio = 90,
    CustomerBilling = 91,
    DataMigration = 92,

    // ── Clinic vertical: administration tier ──
    ClinicPatients = 93,
    ClinicDoctors = 94,

    // ── Clinic vertical: front desk / consultation / lab / queue / reports tier ──
    ClinicVisits = 95,
    ClinicServices = 96,
    ClinicLab = 97,
    ClinicLabSetup = 98,
    ClinicPrescriptions = 99,
    ClinicQueue = 100,
    ClinicPatientHistory = 101,
    ClinicReports = 102,

    // ── Catering vertical ──
    CateringEvents = 103,
    CateringMenus = 104,
    CateringPayments = 105,
    CateringKitchen = 106,
    CateringResources = 107,
    CateringSetup = 108,
    /// <summary>
    /// This is the last member. A new screen goes after it as 110, even when it belongs to an
    /// earlier heading's feature area. Inserting it elsewhere would shift every later value and the
    /// grid order.
    /// </summary>
    CateringReports = 109,

    // ── Keys named by the client navigation and permission checks and by the services, appended in
    // first-use order (shell navigation first) ──
    CateringCalendar = 110,
    CateringBooking = 111,
    CateringBilling = 112,
    CateringMenu = 113,
    BelgiumVatComplianceModules = 114,
    SubscriptionManagement = 115,
    AutomationSettings = 116,
    Users = 117,
    Roles = 118,
    BackupRestore = 119,
    FbrQueue = 120,
    ZatcaQueue = 121,
    Terminals = 122,
    Attendance = 123,
    Payroll = 124,
    PurchaseInvoice = 125,
    SupplierPayments = 126,
    StockReports = 127,
    Categories = 128,
    Brands = 129,
    Units = 130,
    TaxRates = 131,
    BarcodeStickers = 132,
    Receivables = 133,
    CustomerPayments = 134,
    AccountLedger = 135,
    PeriodClosing = 136,
    SalesHistory = 137,
    VoidedSales = 138,
    ZatcaSummaryReport = 139,
    FinancialReports = 140,
    ReceivablesAging = 141,
    PayablesAging = 142,
    UiTheme = 143,
    MobileSync = 144,
    MultiPc = 145,
    PrinterSettings = 146,
    AiAssistedEntry = 147,
    PharmacySettings = 148,
    FuelDashboard = 149,
    FuelTankerLifecycle = 150,
    TankerManagement = 151,
    ClinicDashboard = 152,
    ClinicRecords = 153,
    SalesInvoice = 154,
    Fuel_Reports = 155,
    FuelDelivery = 156,
    FuelDistribution = 157,
    TankerAssignment = 158,
    BillOfMaterials = 159,
    MarginReport = 160,
    CustomerBills = 161,
    ReportLibrary = 162,
    CustomerAccount = 163,
    Reporting = 164,
    ReportsVatSummary = 165,
    ReportsVoidedSales = 166,
    LowStockReport = 167,
    StockTransferCreate = 168,
    ReportBuilder = 169,
    Quotation = 170,
    POS = 171,
    COA = 172,
    Accounts = 173,
    Accounting = 174,
    AccChartOfAccounts = 175,
    JournalEntries = 176,
    JournalAdjustments = 177,
    BankTransfer = 178,
    CustomerPayment = 179,
    Order = 180,
    Management = 181,
    CateringDish = 182,
    Catering = 183,
    CateringHireOwned = 184,
    CateringCatalogue = 185,
    ClientProfiles = 186,
    DatabaseUpgrade = 187,
    SaudiZatca = 188,
    GeneralSettings = 189,
    UIDesigner = 190,
    MultiPcNetwork = 191,
    Clinic = 192,
    DoctorDesk = 193,
    ClinicManagement = 194,
    Laboratory = 195,
    Lab = 196,
    LabTests = 197,
    TaxRate = 198,
    Unit = 199,
    CustomerManagement = 200,
    SupplierManagement = 201,
    CustomerReceipt = 202,
    SupplierPayment = 203,
    Employee = 204,
    PayrollPayments = 205,
    BookedOrders = 206,
    WhatsAppBusiness = 207,
    SmsSim = 208,
    ZatcaOnboarding = 209,
    EmployeeAttendance = 210,
    EmployeePayroll = 211,
    EmployeePerformance = 212,
    ProductMaster = 213,
    BarcodePrinting = 214,
    CustomerMaster = 215,
    ManualJournal = 216,
    MonthlyPackage = 217,
    VatSummary = 218,
    Appearance = 219,
    InvoiceDesign = 220,
    AiAssistedEntrySettings = 221,
    FuelDistributionDashboard = 222,
    FuelDistributionTrips = 223,
    FuelDistributionDeliveries = 224,
    FuelDistributionReconciliation = 225,
    Tankers = 226,
    SupplierMaster = 227,
    Payments = 228,
    Administration = 229,
    Backup = 230,
    SystemSettings = 231,
    RolePermissions = 232,
    VendorPortal = 233,
    Sms = 234,
    SytemSetting = 235,
    Integration = 236,
    Zatca = 237,
    EXP = 238,
    CashDrops = 239,
    CASHBOX = 240,
    FsCashDrops = 241,
    DropCash = 242,
    FuelStationDrivers = 243,
    Credit = 244,
    SalespersonModule = 245,
    CreditVehicle = 246,
    CreditVehicles = 247,
    Shifts = 248,
    PumpCounter = 249,
    StockManagement = 250,
    FuelPrices = 251,
    FuelStationDashboard = 252,
    Fleet = 253,
    FleetAccounts = 254,
    FuelReading = 255,
    FuelPrice = 256,
    FuelSalesReport = 257,
    Shift = 258,
    Sale = 259,
    FuelShift = 260,
    SupplierLedger = 261,
    ExpenseManagement = 262,
    NozzleSetup = 263,
    Nozzles = 264,
    NozzleTest = 265,
    PaperFormDesigner = 266,
    TankDip = 267,
    Pump = 268,
    Invoice = 269,
    Fuel = 270,
    ShiftFix = 271,
    FuelStationPOS = 272,
    FuelStationMissing = 273,
    Cash = 274,
    Fuel_TankGauging = 275,
    FuelTanks = 276,
    Tanks = 277,
    PumpMeterReading = 278,
    Purchases = 279,
    Items = 280,
    TankDips = 281,
    PharmacyDispense = 282,
    Insurance = 283,
    StockTransfers = 284,
    Prescriptions = 285,
    Prescription = 286,
    PetrolPump = 287,
    MedicalStore = 288,
    LoadTanker = 289,
    FuelSales = 290,
    TankerInvoice = 291,
    TankerLedger = 292,
    FuelTerminal = 293,
    FuelDistributionTerminals = 294,
    ProcedureRelationships = 295,
    ClinicSettlement = 296,
    MealPlans = 297,
    EventMargin = 298,
    PharmacyServices = 299,
    Depots = 300,
    SalespersonCommission = 301,
    LicenseManagement = 302,
    DatabaseSettings = 303,
    TableBackup = 304,
    Bundles = 305,
    SettingsTree = 306,
    PickupMove = 307,
    Currencies = 308,
    CurrencyDenomination = 309,
    Modules = 310,
    TablePermissions = 311,
    BarcodeTest = 312,
    Localization = 313,
    TableReminders = 314,
    TableHandPunch = 315,
    CalenderPickup = 316,
    DynamicScreens = 317,
    LoginCompleter = 318,
    GoodsReceivedNote = 319,
    ImportExcel = 320,
    ProductPurchasePriceRate = 321,
    ProductTax = 322,
    Barcode = 323,
    PhysicalCount = 324,
    Customer = 325,
    Supplier = 326,
    Area = 327,
    CustomerCategory = 328,
    DeliveryNote = 329,
    DeliveryOrder = 330,
    CostSheet = 331,
    Expense = 332,
    Vat = 333,
    CashTransfer = 334,
    Cheque = 335,
    Bank = 336,
    PartyPayment = 337,
    BankChequeReceiving = 338,
    ManageUsers = 339,
    ManageRoles = 340,
    ManageCategories = 341,
    ManageBrands = 342,
    ModuleController = 343,
    TaskManager = 344,
    RestaurantDashboard = 345,
    PetrolPumpDashboard = 346,
    FuelManufacturingDashboard = 347,
    ManagerController = 348,
    CompanyProfile = 349,
    UserManual = 350,
    LoyaltyProgram = 351,
    ScreenLayout = 352,
    Stock = 353,
    Audit = 354,
    Vouchers = 355,
    Restaurant = 356,
    AccountReconciliation = 357,
    MedicalClinic = 358,
    CustomerLoyalty = 359,
    ViewReports = 360,
    ViewPurchaseRate = 361,
    SalesReportView = 362,
    ProfitReportView = 363,
    HR = 364,
    PayrollView = 365,
    EmployeeReviews = 366,
    Payment = 367,
    ZatcaLogs = 368,
    FbrLogs = 369,
    InventoryView = 370,
    ReportSales = 371,
    PointOfSale = 372,
    SalesInvoices = 373,
    SalesReturns = 374,
    VoidSales = 375,
    RefundSales = 376,
    Permissions = 377,
    Doctors = 378,
    Biller = 379,
    Consultation = 380,
    Consummables = 381,
    Dental = 382,
    Immunization = 383,
    SurgeryPackage = 384,
    UltraSound = 385,
    Reports_InventoryView = 386,
    // WIRE FORMAT: never edit an existing value's integer -- legacy ASP.NET Identity role-claim
    // rows in AspNetRoleClaims (state D0b) reference these by VALUE, not by name,
    // and role grid column ORDER is now a function of this enum's member declaration ORDER
    // (value ordinal == declaration ordinal, sequential from 0) on BOTH sides of the wire --
    // the UI sorts the grid/checklist by PermissionModuleInfo.GridOrder instead of raw 'in
    // PermissionModule' declaration order (see the private class's own doc comment for why), and
    // this is the Host DTO's equivalent. Appending always keeps that ordering correct with no
    // further lockstep edit; inserting or REORDERING a member the way the old alphabetical-only
    // grid convention was becomes a real hazard now that grid order is no longer alphabetical
    // (see GridOrder's own doc comment). SalesHistoryReport..AttendantAccountabilityReport and
    // AppearanceSettings..ModuleEntitlements precedent: this is exactly why those were appended at
    // 62-77 instead of inserted next to their alphabetical neighbors like GRANTABLE_PERMISSIONS's
    // own human-editable list (which orders by FEATURE AREA, not value) is allowed to do.
}
