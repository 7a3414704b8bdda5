using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.ViewModels.Shell;

namespace RetailPOS.Client.Wpf.ViewModels.Catering;

/// <summary>
/// Catering landing screen — what's on today/this week, what needs attention,
/// and shortcuts to book / view calendar / view events. Read-only summary;
/// never owns the data it shows.
/// </summary>
public partial class CateringDashboardViewModel : ObservableObject
{
    private readonly ICateringApiClient _api;
    private readonly IShellNavigationService? _nav;

    public ObservableCollection<CateringEventListItemDto> Today { get; } = new();
    public ObservableCollection<CateringEventListItemDto> ThisWeek { get; } = new();
    public ObservableCollection<string> Attention { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasData))]
    private CateringDashboardDto? data;

    [ObservableProperty] private CateringEventListItemDto? selectedEvent;

    [ObservableProperty] private string? statusMessage;

    public CateringDashboardViewModel(ICateringApiClient api, IShellNavigationService? nav = null)
    {
        _api = api;
        _nav = nav;
        // The discarded task cannot fault, because LoadAsync catches every exception and reports
        // it through StatusMessage.
        _ = LoadAsync();
    }

    public bool HasData => Data != null;
    public bool HasAttention => Attention.Count > 0;
    public bool NothingToday => Today.Count == 0;

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            Data = await _api.GetDashboardAsync(DateTime.Today);

            // The collections are getter-only and refilled in place, so bindings keep pointing at
            // the same instances.
            Today.Clear();
            foreach (var e in Data.Today) Today.Add(e);
            ThisWeek.Clear();
            foreach (var e in Data.ThisWeek) ThisWeek.Add(e);
            Attention.Clear();
            foreach (var a in Data.NeedsAttention) Attention.Add(a);

            // These flags are computed from the collections, which raise no PropertyChanged of
            // their own, so they are raised by hand after the refill.
            OnPropertyChanged(nameof(HasAttention));
            OnPropertyChanged(nameof(NothingToday));
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load: " + ex.Message;
        }
    }

    /// <summary>Open a Catering screen as its own overlay window (the standard
    /// ShowViewModel pattern). No-op outside a full shell host.</summary>
    private void Show<T>(string key, string fallback, Action<T>? setup = null)
    {
        if (_nav == null) return;
        var vm = _nav.CreateInNewScope<T>();
        // Setup runs before ShowViewModel, so the screen is configured before it is displayed.
        setup?.Invoke(vm);
        _nav.ShowViewModel(vm!, CateringUi.L(key, fallback));
    }

    [RelayCommand]
    private void NewBooking() => Show<CateringBookingWizardViewModel>("Nav.Cat.NewBooking", "New Booking");

    [RelayCommand]
    private void OpenCalendar() => Show<CateringCalendarViewModel>("Nav.Cat.Calendar", "Event Calendar");

    [RelayCommand]
    private void OpenEvents() => Show<CateringEventsViewModel>("Nav.Cat.Events", "Events");

    /// <summary>
    /// Jump to the full event workspace for a specific event. The events list
    /// is filtered from the day before the event and pre-opens the matching row.
    /// </summary>
    [RelayCommand]
    private void OpenEvent(CateringEventListItemDto? e)
    {
        // A null command parameter falls back to the selected row.
        e ??= SelectedEvent;
        if (e == null) return;
        Show<CateringEventsViewModel>("Nav.Cat.Events", "Events", vm =>
        {
            // Starts the list one day early, e.g. an event on the 10th is listed from the 9th.
            vm.FromDate = e.EventDate.AddDays(-1);
            // "All" keeps the event visible whatever its status.
            vm.StatusFilter = "All";
            vm.OpenEventId = e.Id;
        });
    }
}
