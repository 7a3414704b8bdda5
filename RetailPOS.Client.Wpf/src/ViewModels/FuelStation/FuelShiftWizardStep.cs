/*
 * Lists the stages of a fuel station shift wizard, each pinned to an explicit integer from 0
 * through 11.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public enum FuelShiftWizardStep
{
    StartShift = 0,
    OpeningDip = 1,
    NozzleReadings = 2,
    CreditSlips = 3,
    ClosingDip = 4,
    Receipts = 5,
    Payments = 6,
    Expenses = 7,
    Settle = 8,
    Report = 9,
    TankDip = 10,
    CloseShift = 11,
}
