/*
 * Defines the fixed set of register-kind names as string constants whose values equal their own
 * identifiers, so a stored kind can be compared directly against them. PostingAccount switches on
 * these same constants to give a ledger account code and a paid-only flag. It returns null for
 * kinds such as TankTransfer, Generator, Leave or Roster, which have no account of their own. All
 * gathers the 23 constants into one array for callers that need the whole set.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public static class PumpRegisterKinds
{
    /// <summary>
    /// nameof yields the identifier text, so this holds "TankCleaning"; renaming a constant also
    /// changes the value it matches.
    /// </summary>
    public const string TankCleaning = nameof(TankCleaning);
    public const string TankTransfer = nameof(TankTransfer);
    public const string Repair = nameof(Repair);
    public const string FireExtinguisher = nameof(FireExtinguisher);
    public const string Licence = nameof(Licence);
    public const string Generator = nameof(Generator);
    public const string SafetyCheck = nameof(SafetyCheck);
    public const string Incident = nameof(Incident);
    public const string Asset = nameof(Asset);
    public const string Counterfeit = nameof(Counterfeit);
    public const string Leave = nameof(Leave);
    public const string Training = nameof(Training);
    public const string Uniform = nameof(Uniform);
    /// <summary>
    /// StaffLoan and StaffAdvance both post to 1160, so the ledger does not tell them apart.
    /// </summary>
    public const string StaffLoan = nameof(StaffLoan);
    public const string StaffAdvance = nameof(StaffAdvance);
    public const string Attendance = nameof(Attendance);
    public const string Roster = nameof(Roster);
    public const string CashPickup = nameof(CashPickup);
    public const string Electricity = nameof(Electricity);
    public const string NozzleDown = nameof(NozzleDown);
    /// <summary>
    /// ServiceJob and OilChange are the only kinds whose posting waits for payment (WhenPaid true).
    /// </summary>
    public const string ServiceJob = nameof(ServiceJob);
    public const string SafeDeposit = nameof(SafeDeposit);
    public const string OilChange = nameof(OilChange);

    /// <summary>The ledger account a kind's cost debits (replacing the placeholder expense) and whether
    /// that should only count once the bill is paid (a service job / oil change accrues the debt). Null →
    /// no dedicated account — post to the default stock-variance leg.</summary>
    public static (string Account, bool WhenPaid)? PostingAccount(string kind) => kind switch
    {
        Counterfeit => ("5394", false),
        Electricity => ("5110", false),
        Repair or TankCleaning => ("5120", false),
        FireExtinguisher or Licence or Uniform or Training or Incident => ("5100", false),
        StaffAdvance or StaffLoan => ("1160", false),
        CashPickup => ("3000", false),
        Asset => ("1500", false),
        ServiceJob or OilChange => ("4100", true),
        _ => null,
    };

    /// <summary>
    /// Lists each constant once, in declaration order; a newly added constant is absent here unless
    /// also added to this array.
    /// </summary>
    public static readonly string[] All =
    [
        TankCleaning, TankTransfer, Repair, FireExtinguisher, Licence, Generator, SafetyCheck, Incident,
        Asset, Counterfeit, Leave, Training, Uniform, StaffLoan, StaffAdvance, Attendance, Roster,
        CashPickup, Electricity, NozzleDown, ServiceJob, SafeDeposit, OilChange,
    ];
}
