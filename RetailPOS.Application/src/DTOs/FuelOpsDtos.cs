namespace RetailPOS.Application.DTOs;

// ── Tank Dip Sync ─────────────────────────────────────────────────────────────
public record TankDipSyncPayload(
    int      TankId,
    string   TankName,
    DateTime DipDate,
    decimal  DipValueLiters,
    decimal? WaterLevelMm,
    string?  Notes,
    decimal? DipReadingMm = null
);

// ── Nozzle Reading Sync ───────────────────────────────────────────────────────
public record NozzleReadingSyncPayload(
    int      NozzleId,
    string   NozzleNumber,
    DateTime ReadingDate,
    decimal  ClosingReading,
    string?  Notes
);
