/*
 * Keeps three observable lists filled from the distribution API client: routes, outlets on the
 * selected route, and outlets with no route. Each command wrapper hands its work to
 * RunExclusiveAsync, which holds a one-slot semaphore so operations run one after another. The
 * constructor starts the first load the same way. Each write checks a permission, calls the API,
 * sets a status message, then reloads routes and both outlet lists. Changing the selected route
 * reloads only the two outlet lists.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

using RetailPOS.Domain.Enums;
namespace RetailPOS.Client.Wpf.ViewModels.Distribution;

// Distribution route management. Lists every route with a live outlet
// count, supports creating a new route (code/name plus which days you
// visit an outlet), assigning or unassigning outlets to a route, and
// deleting a route that no outlets still reference.
public partial class RouteManagementViewModel : ObservableObject
{
    private readonly IDistributionApiClient _api;
    private readonly PermissionContext _permissions;

    public ObservableCollection<RouteDto> Routes { get; } = new();
    public ObservableCollection<OutletDto> UnassignedOutlets { get; } = new();
    /// <summary>
    /// Outlets that belong to some other route appear in neither RouteOutlets nor
    /// UnassignedOutlets.
    /// </summary>
    public ObservableCollection<OutletDto> RouteOutlets { get; } = new();

    /// <summary>
    /// Every change, including to null, runs OnSelectedRouteChanged.
    /// </summary>
    [ObservableProperty] private RouteDto? selectedRoute;

    // New-route form.
    [ObservableProperty] private string code = string.Empty;
    [ObservableProperty] private string name = string.Empty;
    /// <summary>
    /// There is no Sunday flag, so BuildVisitDays can never emit Sunday.
    /// </summary>
    [ObservableProperty] private bool visitMonday;
    [ObservableProperty] private bool visitTuesday;
    [ObservableProperty] private bool visitWednesday;
    [ObservableProperty] private bool visitThursday;
    [ObservableProperty] private bool visitFriday;
    [ObservableProperty] private bool visitSaturday;

    /// <summary>
    /// One line of feedback that each command overwrites.
    /// </summary>
    [ObservableProperty] private string? statusMessage;
    /// <summary>
    /// Only SaveRouteCoreAsync sets this.
    /// </summary>
    [ObservableProperty] private bool isBusy;

    // Serializes every database operation this view model runs. The
    // initial load, manual reload, save, delete, assign and unassign all
    // share this single api client, so they go through one lock and
    // never run at the same time.
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public RouteManagementViewModel(IDistributionApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // The constructor does not await the load, so it returns before data arrives. Commands
        // issued meanwhile queue on the gate behind this load.
        _ = RunExclusiveAsync(LoadCoreAsync);
    }

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // The wait is asynchronous, so the UI thread is not blocked. The finally block releases
        // the gate even when the operation throws, so later commands are not locked out.
        await _dbGate.WaitAsync();
        try
        {
            await operation();
        }
        finally
        {
            _dbGate.Release();
        }
    }

    /// <summary>
    /// The reload queues behind any running operation rather than overlapping it.
    /// </summary>
    partial void OnSelectedRouteChanged(RouteDto? value) => RunExclusiveAsync(LoadOutletsForRouteAsync);

    private async Task LoadOutletsForRouteAsync()
    {
        // Both lists are emptied before the fetch, so they stay empty while the request is in
        // flight.
        RouteOutlets.Clear();
        UnassignedOutlets.Clear();
        foreach (var outlet in await _api.GetOutletsAsync())
        {
            // With no route selected, RouteOutlets stays empty and only unassigned outlets are
            // listed.
            if (SelectedRoute is not null && outlet.RouteId == SelectedRoute.Id)
            {
                RouteOutlets.Add(outlet);
            }
            else if (outlet.RouteId is null)
            {
                UnassignedOutlets.Add(outlet);
            }
        }
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        // Routes are fetched before clearing, so the list keeps its old entries during the
        // request.
        var routes = await _api.GetRoutesAsync();
        Routes.Clear();
        foreach (var route in routes)
        {
            Routes.Add(route);
        }

        // This calls LoadOutletsForRouteAsync directly because the caller already holds the gate.
        // SemaphoreSlim is not reentrant, so entering through RunExclusiveAsync again would wait
        // forever.
        await LoadOutletsForRouteAsync();
    }

    private string BuildVisitDays()
    {
        // Days come out in fixed Monday-to-Saturday order, whatever order they were ticked in. For
        // example, Friday and Monday ticked gives "Monday,Friday", and nothing ticked gives an
        // empty string.
        var days = new List<string>();
        if (VisitMonday) days.Add(DayOfWeek.Monday.ToString());
        if (VisitTuesday) days.Add(DayOfWeek.Tuesday.ToString());
        if (VisitWednesday) days.Add(DayOfWeek.Wednesday.ToString());
        if (VisitThursday) days.Add(DayOfWeek.Thursday.ToString());
        if (VisitFriday) days.Add(DayOfWeek.Friday.ToString());
        if (VisitSaturday) days.Add(DayOfWeek.Saturday.ToString());
        return string.Join(",", days);
    }

    [RelayCommand]
    private Task SaveRouteAsync() => RunExclusiveAsync(SaveRouteCoreAsync);

    private async Task SaveRouteCoreAsync()
    {
        // The permission check comes before field validation.
        if (!_permissions.CanAdd(PermissionModule.Distribution))
        {
            StatusMessage = "You don't have permission to add routes.";
            return;
        }

        if (string.IsNullOrWhiteSpace(Code) || string.IsNullOrWhiteSpace(Name))
        {
            StatusMessage = "Route code and name are both required.";
            return;
        }

        IsBusy = true;
        try
        {
            await _api.CreateRouteAsync(new UpsertRouteDto(Code.Trim(), Name.Trim(), BuildVisitDays(), true));
            // The form is cleared only after the create call returns. If that call throws, the
            // finally block still clears IsBusy and the entries stay for a retry.
            Code = string.Empty;
            Name = string.Empty;
            VisitMonday = VisitTuesday = VisitWednesday = VisitThursday = VisitFriday = VisitSaturday = false;
            StatusMessage = "Route added.";
            // The reload runs inside the gate already held by SaveRouteAsync.
            await LoadCoreAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task DeleteRouteAsync(RouteDto? route) => RunExclusiveAsync(() => DeleteRouteCoreAsync(route));

    private async Task DeleteRouteCoreAsync(RouteDto? route)
    {
        if (!_permissions.CanDelete(PermissionModule.Distribution))
        {
            StatusMessage = "You don't have permission to delete routes.";
            return;
        }

        // OutletCount is taken from the route object as loaded at the last reload.
        if (route!.OutletCount > 0)
        {
            StatusMessage = $"Cannot delete \"{route.Name}\" - it still has {route.OutletCount} outlet(s) assigned. Move them to another route first.";
            return;
        }

        await _api.DeleteRouteAsync(route.Id);
        StatusMessage = $"Deleted \"{route.Name}\".";
        await LoadCoreAsync();
    }

    [RelayCommand]
    private Task AssignToRouteAsync(OutletDto? outlet) => RunExclusiveAsync(() => AssignToRouteCoreAsync(outlet));

    private async Task AssignToRouteCoreAsync(OutletDto? outlet)
    {
        if (!_permissions.CanEdit(PermissionModule.Distribution))
        {
            StatusMessage = "You don't have permission to assign outlets to routes.";
            return;
        }

        if (SelectedRoute is null)
        {
            StatusMessage = "Select a route first.";
            return;
        }

        // Outlets are attached to the currently selected route, not to a route chosen per outlet.
        await _api.AssignOutletToRouteAsync(outlet!.Id, SelectedRoute.Id);
        StatusMessage = $"{outlet.Name} assigned to {SelectedRoute.Name}.";
        await LoadCoreAsync();
    }

    [RelayCommand]
    private Task UnassignFromRouteAsync(OutletDto? outlet) => RunExclusiveAsync(() => UnassignFromRouteCoreAsync(outlet));

    private async Task UnassignFromRouteCoreAsync(OutletDto? outlet)
    {
        if (!_permissions.CanEdit(PermissionModule.Distribution))
        {
            StatusMessage = "You don't have permission to unassign outlets from routes.";
            return;
        }

        // Passing a null route id through the same assignment call detaches the outlet. After the
        // reload it reappears in UnassignedOutlets.
        await _api.AssignOutletToRouteAsync(outlet!.Id, null);
        StatusMessage = $"{outlet.Name} unassigned.";
        await LoadCoreAsync();
    }
}
