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
    /// Values run 0 to 109 with no gaps and in declaration order. Every group heading continues the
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

    // ── Clinic vertical: front desk / consultation / lab / queue / reports tier (role 27 §7) ──
    ClinicVisits = 95,
    ClinicServices = 96,
    ClinicLab = 97,
    ClinicLabSetup = 98,
    ClinicPrescriptions = 99,
    ClinicQueue = 100,
    ClinicPatientHistory = 101,
    ClinicReports = 102,

    // ── Catering vertical (ADDENDUM_2026-06-06_CATERING §G) ──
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
