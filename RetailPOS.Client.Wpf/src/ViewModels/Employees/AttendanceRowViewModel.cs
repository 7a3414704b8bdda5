/*
 * Holds one employee's attendance entry for a date; status, starting as "Unmarked", and notes
 * raise change notifications for binding.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.Employees;

public partial class AttendanceRowViewModel : ObservableObject
{
    public int EmployeeId { get; init; }
    public string EmployeeName { get; init; } = string.Empty;

    [ObservableProperty] private string status = "Unmarked";
    [ObservableProperty] private string? notes;

    public DateTime AttendanceDate { get; init; }
}
