/*
 * Copies one compliance check result's title, pass flag and status into read-only properties shown
 * as a row.
 */
using RetailPOS.Application.DTOs;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

public class ZatcaComplianceCheckRowViewModel
{
    public string Title { get; }
    public bool Passed { get; }
    public string Status { get; }

    public ZatcaComplianceCheckRowViewModel(ZatcaComplianceCheckResultDto dto)
    {
        Title = dto.Title;
        Passed = dto.Passed;
        Status = dto.Status;
    }
}
