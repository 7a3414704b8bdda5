using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// An editable grid row for staff setup (basic salary / commission / hours). The
/// underlying <see cref="StaffSetupDto"/> is carried along and only the configurable fields are editable.
/// </summary>
public partial class StaffSetupRow : ObservableObject
{
    public StaffSetupRow(StaffSetupDto d)
    {
        Dto = d;
        // Zero amounts show as blank boxes, and TryRead reads blank back as zero. Saving re-parses
        // this text, so extra decimals are rounded away: a commission of 0.12346 shows as "0.1235"
        // and is saved as that.
        _basicText = d.BasicSalary == 0 ? "" : d.BasicSalary.ToString("0.##");
        _overtimeText = d.OvertimeRatePerHour == 0 ? "" : d.OvertimeRatePerHour.ToString("0.##");
        _commissionText = d.CommissionPerLiter == 0 ? "" : d.CommissionPerLiter.ToString("0.####");
        // Hours always show, even when zero.
        _hoursText = d.StandardHours.ToString("0.##");
        _phone = d.Phone;
        _deviceNo = d.DeviceNo;
    }

    public StaffSetupDto Dto { get; }

    [ObservableProperty] private string _basicText;
    [ObservableProperty] private string _overtimeText;
    [ObservableProperty] private string _commissionText;
    [ObservableProperty] private string _hoursText;
    [ObservableProperty] private string _phone;
    [ObservableProperty] private string _deviceNo;

    /// <summary>True if every editable box is blank or parses to a non-negative number.</summary>
    public bool TryRead(out StaffSetupDto dto)
    {
        dto = Dto;
        // On any failure this returns false with dto left as the unchanged Dto.
        if (!TryParseNonNegativeOrBlank(BasicText, out var b) || !TryParseNonNegativeOrBlank(OvertimeText, out var o) || !TryParseNonNegativeOrBlank(CommissionText, out var c) || !TryParseNonNegativeOrBlank(HoursText, out var h)) return false;
        // Zero or blank hours save as 8.
        dto = Dto with { BasicSalary = b, OvertimeRatePerHour = o, CommissionPerLiter = c, StandardHours = h == 0 ? 8 : h, Phone = Phone, DeviceNo = DeviceNo };
        return true;
    }

    /// <summary>
    /// Blank gives true with v = 0; negative or unparsable text gives false. Parsing follows the
    /// current culture.
    /// </summary>
    internal static bool TryParseNonNegativeOrBlank(string t, out decimal v)
    { v = 0; return string.IsNullOrWhiteSpace(t) || (decimal.TryParse(t, out v) && v >= 0); }
}
