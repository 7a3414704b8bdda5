namespace RetailPOS.Application.DTOs;

/// <summary>
/// One attendant cash ledger entry. ShiftSessionId is nullable, so an entry need not belong to a
/// pump shift. RunningBalance is carried on each row as given rather than summed from Amount here,
/// so editing one entry's Amount changes no later balance. Kind is a plain string, so any value
/// passes. Two instances with equal fields, Id included, compare equal as positional records.
/// </summary>
public record AttendantCashEntryDto(
    int Id,
    DateTime EntryDate,
    string Kind,
    int? ShiftSessionId,
    decimal Amount,
    decimal RunningBalance,
    string? VoucherNo,
    string? Notes);

// ----------------------------------------------------------------------------
// Pump day health-check
// ----------------------------------------------------------------------------

/// <summary>One calendar day of pump / dispenser trading as a go/no-go view:
/// were the shifts settled, is there a meter reference for every nozzle, and does
/// every fuel nozzle have a price to bill against.</summary>
public record PumpDayCheckDto(
    DateTime Day,
    /// <summary>Pump shifts worked this day (both open and settled).</summary>
    int Shifts,
    /// <summary>Whether the day has been metered at all.</summary>
    bool HasDip,
    /// <summary>Shifts not yet settled.</summary>
    int UnsettledShifts,
    /// <summary>Names of pumping nozzles with no meter reference on the day.</summary>
    IReadOnlyList<string> MeterGaps,
    /// <summary>Names of fuel nozzles that have no current price. A nozzle with no
    /// price cannot be billed a sale.</summary>
    IReadOnlyList<string> NoPriceFuels)
{
    /// <summary>The one flag the banner turns on: no shifts / shifts still to
    /// settle / no metering / a nozzle gap / a fuel without a price.</summary>
    public bool HasProblem =>
        Shifts == 0 || !HasDip || UnsettledShifts > 0 || MeterGaps.Count > 0 || NoPriceFuels.Count > 0;
}

// ----------------------------------------------------------------------------
// Pump shift handovers — meters at both ends, gap detection
// ----------------------------------------------------------------------------

/// <summary>One pumping nozzle of an open pump shift as the handover screen sees
/// it: the meter it starts at and its unit price.</summary>
public record HandoverMeterDto(
    int NozzleId,
    string NozzleName,
    string ProductName,
    decimal StartMeter,
    decimal UnitPrice);

/// <summary>A request to hand an open pump shift over from one attendant to
/// another, with the cash passed on and the end meters.</summary>
public record CreateHandoverDto(
    int ShiftSessionId,
    int FromUserId,
    int ToUserId,
    decimal CashHandedOver,
    /// <summary>Every pumping nozzle on the shift → its END meter (dip at
    /// hand-over).</summary>
    IReadOnlyDictionary<int, decimal> Meters,
    DateTime? HandedAt = null,
    string? Notes = null);
