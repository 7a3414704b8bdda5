/*
 * Shows catering events for one month as a grid of day cells, using a per-day list from the
 * catering API. Setting Month starts a load. The load builds 42 cells beginning on the Monday on
 * or before the 1st, attaches day data to the cells inside the month, adds up the month totals and
 * restores a single selected cell. The selected cell's events are copied into DayEvents. The
 * booking and event commands open other screens through the optional navigation service and do
 * nothing when it is absent.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.ViewModels.Shell;

namespace RetailPOS.Client.Wpf.ViewModels.Catering;

/// <summary>A single cell in the month grid — a real day (with its events) or padding.</summary>
public partial class CateringCalendarCell : ObservableObject
{
    public CateringCalendarCell(DateTime date, bool inMonth, CateringCalendarDayDto? day)
    {
        Date = date;
        InMonth = inMonth;
        Day = day;
    }

    public DateTime Date { get; }
    public bool InMonth { get; }
    public CateringCalendarDayDto? Day { get; }

    public string DayNumber => Date.Day.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The whole DateTime is compared, so this matches only because every cell date comes from
    /// Month, which is midnight on the 1st.
    /// </summary>
    public bool IsToday => Date == DateTime.Today;
    public int Count => Day?.Events.Count ?? 0;
    public int Guests => Day?.Guests ?? 0;
    public bool HasEvents => Count > 0;
    /// <summary>
    /// Padding cells have a null Day, so they are never flagged.
    /// </summary>
    public bool IsWarning => Day is { HasClash: true } or { OverCapacity: true };

    /// <summary>Up to three "time title" preview lines shown inside the cell.</summary>
    public IReadOnlyList<string> Lines =>
        Day?.Events.Take(3).Select(e => $"{e.StartTime:HH:mm} {e.Title}").ToList()
        ?? new List<string>();

    /// <summary>
    /// The cell lists three lines, so a day with 5 events shows MoreText "+2".
    /// </summary>
    public bool HasMore => Count > 3;
    public string MoreText => "+" + (Count - 3);

    /// <summary>
    /// Select sets this flag, so at most one cell in Cells is flagged.
    /// </summary>
    [ObservableProperty] private bool isSelected;
}

/// <summary>Monthly catering calendar — browse events by date, drill into a day.</summary>
public partial class CateringCalendarViewModel : ObservableObject
{
    private readonly ICateringApiClient _api;
    private readonly IShellNavigationService? _nav;

    public ObservableCollection<CateringCalendarCell> Cells { get; } = new();
    public ObservableCollection<CateringEventListItemDto> DayEvents { get; } = new();

    /// <summary>Weekday header labels, starting on the culture's first day.</summary>
    public IReadOnlyList<string> WeekDays { get; } =
        Enumerable.Range(0, 7).Select(i => CultureInfo.CurrentCulture.DateTimeFormat
            .GetAbbreviatedDayName((DayOfWeek)(((int)FirstDay + i) % 7))).ToList();

    public CateringCalendarViewModel(ICateringApiClient api, IShellNavigationService? nav = null)
    {
        _api = api;
        _nav = nav;
        // The generated setter calls OnMonthChanged and starts the first load, so _api must
        // already be assigned above.
        Month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    }

    /// <summary>
    /// Used for both the header labels and the grid offset, which keeps the two aligned.
    /// </summary>
    private static DayOfWeek FirstDay => DayOfWeek.Monday;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(MonthTitle))]
    private DateTime month;

    public string MonthTitle => Month.ToString("MMMM yyyy", CultureInfo.CurrentCulture);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedDay))]
    private CateringCalendarCell? selectedCell;

    public bool HasSelectedDay => SelectedCell is not null;

    [ObservableProperty] private CateringEventListItemDto? selectedEvent;
    [ObservableProperty] private int monthEvents;
    [ObservableProperty] private int monthGuests;
    [ObservableProperty] private string? statusMessage;

    /// <summary>
    /// LoadAsync is not awaited, so it catches its own errors and reports them through
    /// StatusMessage.
    /// </summary>
    partial void OnMonthChanged(DateTime value) => _ = LoadAsync();

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            var requested = Month;
            var days = await _api.GetCalendarAsync(requested.Year, requested.Month);
            // If Month changed while the call was awaited, this result is dropped and the newer
            // load fills the grid.
            if (requested != Month)
                return;

            // The selected date is captured before Clear removes the cell objects.
            var keep = SelectedCell?.Date;

            Cells.Clear();

            // Grid spans whole weeks: from the week-start on/before the 1st to the
            // week-end on/after the last day — 6 rows fits any month.
            var lead = ((int)Month.DayOfWeek - (int)FirstDay + 7) % 7;
            // If the 1st is a Wednesday, lead is (3 - 1 + 7) % 7 = 2 and start is the Monday
            // before. If the 1st is a Sunday, lead is 6.
            var start = Month.AddDays(-lead);
            // Six weeks of seven days; a 31-day month whose 1st is a Sunday needs 6 + 31 = 37
            // cells.
            const int total = 42;
            for (var i = 0; i < total; i++)
            {
                var date = start.AddDays(i);
                var inMonth = date.Month == Month.Month;
                // Day data is matched by exact date and only for cells inside the month, so
                // padding cells get null.
                Cells.Add(new CateringCalendarCell(
                    date,
                    inMonth,
                    inMonth ? days.FirstOrDefault(d => d.Date == date) : null));
            }

            // Totals cover every returned day, not only the days shown.
            MonthEvents = days.Sum(d => d.Events.Count);
            MonthGuests = days.Sum(d => d.Guests);

            // Re-select the previously selected day if it is in this month, else today.
            var toSelect = Cells.FirstOrDefault(c => c.Date == (keep ?? DateTime.Today) && c.InMonth)
                           ?? Cells.FirstOrDefault(c => c.InMonth && c.IsToday);
            // The kept date usually falls outside a newly chosen month, so today is used instead,
            // and with neither found Select(null) clears the selection.
            Select(toSelect);
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    [RelayCommand]
    private void PreviousMonth() => Month = Month.AddMonths(-1);

    [RelayCommand]
    private void NextMonth() => Month = Month.AddMonths(1);

    [RelayCommand]
    private void ThisMonth() => Month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

    [RelayCommand]
    private void Select(CateringCalendarCell? cell)
    {
        // Unflags the old cell even when a reload has removed it from Cells.
        if (SelectedCell is not null)
            SelectedCell.IsSelected = false;

        SelectedCell = cell;
        DayEvents.Clear();

        if (cell is null)
            return;

        cell.IsSelected = true;
        // A cell with no day data leaves DayEvents empty.
        foreach (var e in cell.Day?.Events ?? Array.Empty<CateringEventListItemDto>())
            DayEvents.Add(e);
    }

    /// <summary>Start a new booking pre-filled with the selected day as the event date.</summary>
    [RelayCommand]
    private void BookOnDay()
    {
        // Does nothing without a navigation service or a selected cell.
        if (_nav is null || SelectedCell is null)
            return;

        var wizard = _nav.CreateInNewScope<CateringBookingWizardViewModel>();
        wizard.StartOn(SelectedCell.Date);
        _nav.ShowViewModel(wizard,
            CateringUi.L("Nav.Cat.NewBooking", "New Booking"));
    }

    /// <summary>Open the Events screen filtered to the selected/clicked event's date.</summary>
    [RelayCommand]
    private void OpenEvent(CateringEventListItemDto? e)
    {
        // When the command is called without a parameter, it falls back to the selected event.
        e ??= SelectedEvent;
        if (_nav is null || e is null)
            return;

        var events = _nav.CreateInNewScope<CateringEventsViewModel>();
        // The Events screen starts one day before the event's date, shows all statuses and is
        // given the event's id.
        events.FromDate = e.EventDate.AddDays(-1);
        events.StatusFilter = "All";
        events.OpenEventId = e.Id;
        _nav.ShowViewModel(events,
            CateringUi.L("Nav.Cat.Events", "Events"));
    }
}
