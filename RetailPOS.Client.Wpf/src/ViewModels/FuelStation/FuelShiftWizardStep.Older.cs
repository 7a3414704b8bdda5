namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// The 10-step pump-attendant shift-close wizard tour (see the
/// petrol-pump plan, Phase 5). The wizard mixes three kinds of
/// content driven by this enum:
/// <list type="bullet">
///   <item>Set-up steps with input fields — Start shift, Opening
///   dip, Nozzle readings, Credit slips, Closing dip.</item>
///   <item>Calculation display steps — Payments (auto cash),
///   Expenses (totals only), Tank Dip (per-tank dip, variance
///   vs. delivery + sales consumption).</item>
///   <item>Terminal summary steps — Settle (signed JV written) and
///   Report (Z-reading read-only).</item>
/// </list>
/// </summary>
public enum FuelShiftWizardStep
{
    /// <summary>
    /// Declaration order is not wizard order: TankDip is declared last although it is a calculation
    /// step.
    /// </summary>
    StartShift,
    OpeningDip,
    NozzleReadings,
    CreditSlips,
    ClosingDip,
    Payments,
    Expenses,
    /// <summary>
    /// Settle writes the journal voucher, so steps before it must be complete.
    /// </summary>
    Settle,
    /// <summary>
    /// Report only reads the Z-reading; it changes no data.
    /// </summary>
    Report,
    TankDip
}
