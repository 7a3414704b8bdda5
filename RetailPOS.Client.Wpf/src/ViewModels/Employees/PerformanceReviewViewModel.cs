/*
 * Lists employees, shows the reviews of the selected one, and records new reviews. Initialization,
 * each review load and each save all go through one semaphore of count one, so they run one at a
 * time in the order they acquire it. Initialization picks the first employee, and that change
 * queues a review load behind it. Saving checks add permission and a selection, posts the review,
 * then reloads the list while still holding the gate.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Employees
{
    // Performance reviews for an employee.
    public partial class PerformanceReviewViewModel : ObservableObject
    {
        private readonly IEmployeeApiClient _employeeApi;
        private readonly UserSessionService _session;
        private readonly PermissionContext _permissions;

        public ObservableCollection<EmployeeDto> EmployeeOptions { get; } = new();
        public ObservableCollection<EmployeePerformanceReviewDto> Reviews { get; } = new();

        [ObservableProperty] private EmployeeDto? selectedEmployee;
        [ObservableProperty] private DateTime reviewDate;
        [ObservableProperty] private int rating;
        [ObservableProperty] private string? comments;
        [ObservableProperty] private string? statusMessage;
        [ObservableProperty] private bool isBusy;

        /// <summary>
        /// Rating starts at 3 in the constructor; nothing here checks it against these options.
        /// </summary>
        public int[] RatingOptions { get; } = { 1, 2, 3, 4, 5 };

        /// <summary>
        /// Count one, so at most one API operation of this view model runs at any moment.
        /// </summary>
        private readonly SemaphoreSlim _dbGate = new(1, 1);

        public PerformanceReviewViewModel(IEmployeeApiClient employeeApi, UserSessionService session, PermissionContext permissions)
        {
            _employeeApi = employeeApi;
            _session = session;
            _permissions = permissions;
            ReviewDate = DateTime.Now;
            Rating = 3;
            _ = RunExclusiveAsync(InitializeAsync);
        }

        /// <summary>
        /// Released in finally, so an operation that throws still lets queued ones proceed.
        /// </summary>
        private async Task RunExclusiveAsync(Func<Task> operation)
        {
            await _dbGate.WaitAsync();
            try { await operation(); }
            finally { _dbGate.Release(); }
        }

        private async Task InitializeAsync()
        {
            var employees = await _employeeApi.GetEmployeesAsync();
            EmployeeOptions.Clear();
            foreach (var e in employees) EmployeeOptions.Add(e);
            // Setting this fires OnSelectedEmployeeChanged, whose load waits until initialization
            // releases the gate.
            SelectedEmployee = EmployeeOptions.FirstOrDefault();
        }

        /// <summary>
        /// Each change queues its own load. A queued load reads SelectedEmployee when it finally
        /// runs, so it uses the selection current at that time.
        /// </summary>
        partial void OnSelectedEmployeeChanged(EmployeeDto? value) => _ = RunExclusiveAsync(LoadReviewsAsync);

        private async Task LoadReviewsAsync()
        {
            // With no selection, the previous reviews stay displayed.
            if (SelectedEmployee is null) return;
            var reviews = await _employeeApi.GetPerformanceReviewsAsync(SelectedEmployee.Id);
            Reviews.Clear();
            foreach (var r in reviews) Reviews.Add(r);
        }

        [RelayCommand]
        private Task SaveReviewAsync() => RunExclusiveAsync(SaveReviewCoreAsync);

        private async Task SaveReviewCoreAsync()
        {
            if (!_permissions.CanAdd(PermissionModule.PerformanceReviews))
            {
                StatusMessage = "You don't have permission to record performance reviews.";
                return;
            }
            if (SelectedEmployee is null)
            {
                StatusMessage = "Select an employee first.";
                return;
            }
            IsBusy = true;
            try
            {
                var dto = new CreatePerformanceReviewDto(
                    SelectedEmployee.Id, ReviewDate, _session.UserId ?? 1, Rating, Comments);
                await _employeeApi.CreatePerformanceReviewAsync(dto);
                StatusMessage = "Review saved.";
                // Only the comments are cleared; the date and rating carry over to the next
                // review.
                Comments = null;
                // Called directly rather than through RunExclusiveAsync, because the gate is
                // already held here and SemaphoreSlim is not reentrant; waiting on it again would
                // never return.
                await LoadReviewsAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = "Save failed: " + ex.Message;
            }
            finally { IsBusy = false; }
        }
    }
}
