using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// An editable grid row for attendance/roster. Only the configurable fields are editable; the
/// worker identity is carried along. <see cref="ToDto"/> yields the edited row to save.
/// </summary>
public partial class AttendanceRow : ObservableObject
{
    public AttendanceRow(AttendanceRowDto d)
    {
        // Kept so ToDto carries every non-editable field through unchanged.
        Dto = d;
        _status = d.Status;
        _inTime = d.InTime;
        _outTime = d.OutTime;
        _shift = d.Shift;
    }

    /// <summary>The underlying attendance record (worker) this row belongs to.</summary>
    public AttendanceRowDto Dto { get; }
    public string FullName => Dto.FullName;

    /// <summary>
    /// A null Status is saved as an empty string; the times and shift are saved exactly as they
    /// stand, null included.
    /// </summary>
    [ObservableProperty] private string _status;
    [ObservableProperty] private string _inTime;
    [ObservableProperty] private string _outTime;
    [ObservableProperty] private string _shift;

    /// <summary>The edited row to save — the editable fields taken over, hours reset to zero, everything else untouched.</summary>
    public AttendanceRowDto ToDto() => Dto with
    {
        Status = Status ?? "",
        InTime = InTime,
        OutTime = OutTime,
        Shift = Shift,
        Hours = 0,
    };
}
