/*
 * Backs the catering staff screen: it lists staff, copies a selected row into an edit form, saves
 * members and pays their outstanding wages through the catering API, with bank account options
 * loaded from the accounting client when one is supplied. EditingId is the shared state: it picks
 * which member a save or payment applies to and whether unpaid wages are fetched for one person or
 * for everyone. Loading starts in the constructor and again when the inactive filter changes.
 * After a save or payment the list is reloaded and the previous selection is restored by id.
 * CateringUi supplies translated labels, fixed value sets, print languages, the letterhead and the
 * print preview used by the catering screens.
 */
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Catering;

/// <summary>Staff and resources: roles, daily wage, unpaid wages and
/// "Pay wages".</summary>
public partial class CateringStaffViewModel : ObservableObject
{
    /// <summary>
    /// Stored role values; Roles pairs each one with a translated label looked up under the
    /// "Catering.Role." prefix.
    /// </summary>
    public static readonly string[] RoleValues = ["Cook", "Helper", "Waiter", "Supervisor",
        "Driver", "Cleaner", "Other"];

    private readonly ICateringApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    private readonly IAccountingApiClient? _accounting;

    /// <summary>
    /// Built once per view model, so the labels follow the UI language in effect when the screen
    /// was created.
    /// </summary>
    public IReadOnlyList<CateringChoice> Roles { get; } =
        CateringUi.Choices(RoleValues, "Catering.Role.");
    public IReadOnlyList<CateringChoice> PayModes { get; } =
        CateringUi.Choices(["Cash", "Bank", "Wallet", "Cheque"], "Catering.PayMode.");
    public BankAccountChoice BankChoice { get; } = new();

    public ObservableCollection<CateringStaffDto> Staff { get; } = new();
    /// <summary>
    /// Rows for the member being edited, or for all staff when EditingId is zero.
    /// </summary>
    public ObservableCollection<CateringUnpaidWageDto> Unpaid { get; } = new();

    [ObservableProperty] private bool showInactive;
    [ObservableProperty] private CateringStaffDto? selectedStaff;

    // The form (blank = add a new member).
    [ObservableProperty] private int editingId;
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string role = "Waiter";
    [ObservableProperty] private string? phone;
    [ObservableProperty] private decimal dailyWage;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private bool isActive = true;
    [ObservableProperty] private string payMode = "Cash";

    [ObservableProperty] private decimal unpaidTotal;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public CateringStaffViewModel(ICateringApiClient api, PermissionContext permissions,
        UserSessionService session, IAccountingApiClient? accounting = null)
    {
        _api = api;
        _permissions = permissions;
        _session = session;
        _accounting = accounting;
        // Not awaited; LoadAsync catches its own errors and reports them in StatusMessage.
        _ = LoadAsync();
    }

    /// <summary>
    /// Either permission is enough for both adding and editing; the check does not tell a new
    /// member from an existing one.
    /// </summary>
    public bool CanSave => _permissions.CanAdd(PermissionModule.Catering)
                           || _permissions.CanEdit(PermissionModule.Catering);

    public bool CanPay => _permissions.CanApprove(PermissionModule.Catering)
                          || _permissions.CanAdd(PermissionModule.Catering);

    partial void OnShowInactiveChanged(bool value) => _ = LoadAsync();

    /// <summary>
    /// A null selection leaves the form untouched, so New resets the fields itself.
    /// </summary>
    partial void OnSelectedStaffChanged(CateringStaffDto? value)
    {
        if (value is null) return;
        EditingId = value.Id;
        Name = value.Name;
        Role = value.Role;
        Phone = value.Phone;
        DailyWage = value.DailyWage;
        Notes = value.Notes;
        IsActive = value.IsActive;
        _ = LoadUnpaidAsync();
    }

    /// <summary>
    /// Keeps the bank account selector in step with the chosen pay mode.
    /// </summary>
    partial void OnPayModeChanged(string value) => BankChoice.SetMode(value);

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // Bank accounts are fetched only while the list is empty, then the current pay mode is
            // applied to the fresh options.
            if (_accounting != null && BankChoice.Options.Count == 0)
            {
                await BankChoice.LoadAsync(_accounting);
                BankChoice.SetMode(PayMode);
            }
            // The id is saved before the list is cleared so the same person can be selected again
            // afterwards. If that person is now filtered out, FirstOrDefault returns null, the
            // change handler ignores it, and the form keeps its values.
            var keep = EditingId;
            Staff.Clear();
            foreach (var e in await _api.GetStaffAsync(ShowInactive))
                Staff.Add(e);
            if (keep != 0)
                SelectedStaff = Staff.FirstOrDefault(s => s.Id == keep);
            await LoadUnpaidAsync();
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    private async Task LoadUnpaidAsync()
    {
        // Zero becomes a null filter, which asks for unpaid wages across all staff.
        var rows = await _api.GetUnpaidWagesAsync(EditingId == 0 ? null : EditingId);
        Unpaid.Clear();
        foreach (var r in rows)
            Unpaid.Add(r);
        // An empty result gives a total of 0.
        UnpaidTotal = rows.Sum(r => r.Wage);
    }

    [RelayCommand]
    private void New()
    {
        // Clearing the selection does not reset the form, because the handler ignores null, so
        // each field is reset below.
        SelectedStaff = null;
        EditingId = 0;
        Name = string.Empty;
        Role = "Waiter";
        Phone = Notes = null;
        DailyWage = 0;
        IsActive = true;
        StatusMessage = null;
        _ = LoadUnpaidAsync();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!CanSave)
        {
            StatusMessage = "You don't have permission to change staff and resources.";
            return;
        }
        IsBusy = true;
        try
        {
            // The returned id replaces EditingId, so a newly added member becomes the selection
            // when LoadAsync runs.
            EditingId = await _api.SaveStaffAsync(new UpsertCateringStaffDto(
                EditingId, null, Name, Role, Phone, DailyWage, Notes, IsActive));
            StatusMessage = "Staff saved.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PayAsync()
    {
        if (!CanPay)
        {
            StatusMessage = "You don't have permission to pay wages.";
            return;
        }
        // Wages are paid one person at a time, so a member must be loaded into the form.
        if (EditingId == 0)
        {
            StatusMessage = "Choose the person to pay.";
            return;
        }
        IsBusy = true;
        try
        {
            var pay = await _api.PayWagesAsync(EditingId, null, PayMode,
                BankChoice.IdFor(PayMode), null, _session.UserId ?? 0);
            // N2 shows the amount with two decimals in the current culture, for example 1500 as
            // "1,500.00".
            StatusMessage = $"Wages paid - {pay.PaymentNo}, {pay.Amount:N2}.";
            // Reloading refreshes the unpaid list and its total after the payment.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Surface the server's message.
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>A fixed value/label pair for the role and pay-mode selectors.</summary>
public sealed record CateringChoice(string Value, string Text)
{
    /// <summary>
    /// Selectors display the translated label while binding to Value.
    /// </summary>
    public override string ToString() => Text;
}

/// <summary>Shared pieces of the catering screens: translated labels, value
/// options, print languages and the print preview.</summary>
public static class CateringUi
{
    /// <summary>Translated label with an English fallback.</summary>
    public static string L(string key, string fallback)
    {
        var value = LocalizationService.Current?[key];
        // The fallback is used when there is no service, no entry, or the lookup just echoes the
        // key. For example, an unresolved "Catering.Role.Cook" shows as "Cook".
        return string.IsNullOrEmpty(value) || value == key ? fallback : value;
    }

    /// <summary>Builds the value/label options for a fixed set of keys.</summary>
    public static IReadOnlyList<CateringChoice> Choices(IEnumerable<string> values,
        string prefix) =>
        values.Select(v => new CateringChoice(v, L(prefix + v, v))).ToList();

    /// <summary>
    /// A new list is built on every read, so it reflects the current language.
    /// </summary>
    public static IReadOnlyList<CateringChoice> EventTypes =>
        Choices(RetailPOS.Domain.Branding.AppBrand.CateringEventTypes, "Catering.EventType.");

    /// <summary>Languages offered for printing.</summary>
    public static IReadOnlyList<CateringChoice> PrintLanguages =>
        RetailPOS.Domain.Branding.AppBrand.CateringPrintLanguages
            .Select(code => new CateringChoice(code, code switch
            {
                "ur" => "اردو",
                "ar" => "العربية",
                _ => "English",
            }))
            .ToList();

    /// <summary>The printing language to default to - the UI language when it
    /// is one of the printable ones, else English.</summary>
    public static string DefaultPrintLanguage
    {
        get
        {
            // Any UI language other than Urdu or Arabic maps to "en".
            var current = LocalizationService.Current?.CurrentLanguage switch
            {
                AppLanguage.Urdu => "ur",
                AppLanguage.Arabic => "ar",
                _ => "en",
            };
            // A UI language that the brand does not offer for printing falls back to English.
            return RetailPOS.Domain.Branding.AppBrand.CateringPrintLanguages.Contains(current)
                ? current
                : "en";
        }
    }

    /// <summary>The word list for one printing language.</summary>
    public static IReadOnlyDictionary<string, string> Words(string language)
    {
        // Unknown codes print in English.
        var ui = language switch
        {
            "ur" => AppLanguage.Urdu,
            "ar" => AppLanguage.Arabic,
            _ => AppLanguage.English,
        };
        return LocalizationService.WordsIn(ui, "UI.CatPrint", "Catering.");
    }

    /// <summary>The shop letterhead for printing, or a blank one when unavailable.</summary>
    public static async Task<BillShopDto> ShopAsync(RetailPOS.Client.Wpf.Services.IA4InvoicePrintService? print)
    {
        try
        {
            // With no print service, the blank letterhead below is returned. A failing service
            // also falls through to it.
            if (print is not null)
                return await print.GetBillShopAsync();
        }
        catch
        {
            // Printing still works without a logo or letterhead.
        }
        // All text fields are empty and the last field is null.
        return new BillShopDto("", "", "", "", "", "", "", "", "", "", null);
    }

    /// <summary>
    /// OnLoad makes EndInit read the whole stream, so disposing the MemoryStream afterwards is
    /// fine. Freeze makes the bitmap immutable and usable from other threads.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource PngToBitmap(byte[] png)
    {
        using var ms = new System.IO.MemoryStream(png);
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = ms;
        image.EndInit();
        image.Freeze();
        return image;
    }

    // Allowed values for the small fixed sets the form and filter offer.
    public static readonly string[] Statuses =
        ["Inquiry", "Quoted", "Confirmed", "InPreparation", "Completed", "Settled", "Cancelled"];
    /// <summary>
    /// Values stored for event time slots.
    /// </summary>
    public static readonly string[] Slots =
        ["Breakfast", "Lunch", "HiTea", "Dinner", "Custom"];
    /// <summary>
    /// Pricing units offered by the form.
    /// </summary>
    public static readonly string[] Units = ["PerHead", "PerThaal", "PerDeg", "Fixed"];
    public static readonly string[] DishCategories =
        ["Rice", "Curry", "BBQ", "Bread", "Sweet", "Salad", "Starter", "Drink",
        "LiveStation", "Main", "Other"];

    /// <summary>How a screen shows a print file; by default in the A4 preview
    /// window, owned by the main window.</summary>
    public static Func<CateringPrintFileDto, string, Task> ShowPdf
    {
        // Settable, so a screen can show print files another way instead of the preview window.
        get;
        set;
    } = (file, title) =>
    {
        // Each page PNG becomes one bitmap. Every ".pdf" in the file name is removed to form the
        // suggested name, so "Menu.pdf" becomes "Menu".
        new RetailPOS.Client.Wpf.Views.Printing.A4PreviewWindow(
            file.Pages.Select(PngToBitmap).ToList(), title, file.FileName.Replace(".pdf", ""))
        {
            // ShowDialog blocks until the preview closes, and the task returned afterwards is
            // already complete.
            Owner = System.Windows.Application.Current?.MainWindow,
        }.ShowDialog();
        return Task.CompletedTask;
    };
}
