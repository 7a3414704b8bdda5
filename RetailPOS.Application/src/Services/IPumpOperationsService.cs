using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services
{
    /// <summary>
    /// Fuel-station (pump) operations: attendant shift cash handling and meter
    /// replacement. Shift open/close and per-nozzle meter readings live in the server's
    /// SessionController; the phase-2 dashboard/day-check hub is added here as it lands.
    /// </summary>
    public interface IPumpOperationsService
    {
        // ── Attendant cash handling ─────────────────────────────────────

        /// <summary>Records an attendant's cash movement against their open shift.
        /// Returns the new <see cref="RetailPOS.Domain.Entities.ShiftCashMovement"/> id.</summary>
        Task<int> RecordCashMovementAsync(CreateShiftCashMovementDto dto, CancellationToken ct = default);

        /// <summary>All cash movements recorded against one shift, oldest first.</summary>
        Task<IReadOnlyList<ShiftCashMovementDto>> GetCashMovementsAsync(int shiftSessionId, CancellationToken ct = default);

        /// <summary>Deletes a cash movement. Errors if its shift is already closed.</summary>
        Task DeleteCashMovementAsync(int id, CancellationToken ct = default);

        /// <summary>Updates a cash movement's type/amount/reason and returns its (possibly new) id.
        /// Errors if its shift is already closed.</summary>
        Task<int> UpdateCashMovementAsync(int id, CreateShiftCashMovementDto dto, CancellationToken ct = default);

        // ── Shift variance posting ──────────────────────────────────────

        /// <summary>Closed shifts with a cash variance that has not yet been posted.</summary>
        Task<IReadOnlyList<ShiftVarianceToPostDto>> GetUnpostedShiftVariancesAsync(CancellationToken ct = default);

        /// <summary>Posts a closed shift's cash variance (shortage/gain) to attendant cash handling.</summary>
        Task PostShiftVarianceAsync(int shiftSessionId, CancellationToken ct = default);

        // ── Attendant settlement (progressive, licensee ↔ attendant) ────

        /// <summary>Records cash an attendant handed over or the licensee refunded/advanced.</summary>
        Task RecordAttendantSettlementAsync(AttendantSettlementDto dto, CancellationToken ct = default);

        /// <summary>Every attendant with their running balance.</summary>
        Task<IReadOnlyList<AttendantBalanceDto>> GetAttendantBalancesAsync(CancellationToken ct = default);

        /// <summary>One attendant's statement: every cash event + settlement with running balance.</summary>
        Task<IReadOnlyList<AttendantCashEntryDto>> GetAttendantStatementAsync(int userId, CancellationToken ct = default);

        // ── Meter replacement ───────────────────────────────────────────

        /// <summary>Retires a nozzle's electronic meter and seeds a new one at the reading
        /// observed on the old meter. The new meter becomes the nozzle's best base.</summary>
        Task ReplaceMeterAsync(ReplaceMeterDto dto, CancellationToken ct = default);

        // ── Pump screen: fuel price + quick sales ───────────────────────

        /// <summary>Mapped fuel products (with price and station stock) for the pump terminal.</summary>
        Task<IReadOnlyList<FuelProductPriceDto>> GetFuelProductPricesAsync(CancellationToken ct = default);

        /// <summary>Records a counter sale with its fuel linkage (product/qty) and posts it to the stock ledger.</summary>
        Task<CounterSaleResultDto> RecordCounterSaleAsync(CreateCounterSaleDto dto, CancellationToken ct = default);

        /// <summary>Counter sales recorded against one shift (linked to the sale → product → quantity), newest first.</summary>
        Task<IReadOnlyList<CounterSaleResultDto>> GetCounterSalesAsync(int shiftSessionId, CancellationToken ct = default);

        /// <summary>Owner/admin deletes a counter sale and reverses their stock. Reason is required.</summary>
        Task DeleteCounterSaleAsync(int id, int userId, string reason, CancellationToken ct = default);

        /// <summary>Owner/admin edits a counter sale's quantity/amount; stock is adjusted.</summary>
        Task<CounterSaleResultDto> UpdateCounterSaleAsync(UpdateCounterSaleDto dto, CancellationToken ct = default);

        /// <summary>Per-pump salesman + collection-counter breakdown for a shift.</summary>
        Task<SalesmanShiftDto> GetSalesmanShiftAsync(int shiftSessionId, CancellationToken ct = default);

        /// <summary>Assigns (or clears) the attendant on a pump for a shift. Pump counters roll up by person.</summary>
        Task AssignPumpSalesmanAsync(int shiftSessionId, int pumpId, int? userId, CancellationToken ct = default);

        /// <summary>Assigns (or clears) the salesman on a credit/slip sale. Slip-notebook entries roll up by person.</summary>
        Task AssignSlipSalesmanAsync(int creditSaleId, int? userId, CancellationToken ct = default);

        /// <summary>Saves (or clears) a salesman's collection-counter value for one shift.</summary>
        Task SaveSalesmanCashAsync(SaveSalesmanCashDto dto, CancellationToken ct = default);

        /// <summary>Settles one salesman's collection shortage/gain onto their attendant cash
        /// statement (an AttendantCashEntry of type ShiftAdjustment). A salesman's counter is
        /// the cash they're supposed to hand in, so the difference from their sales is their cash.
        /// Idempotent — one posting per salesman per shift.</summary>
        Task PostSalesmanVarianceAsync(int shiftSessionId, int userId, CancellationToken ct = default);

        /// <summary>Undo a salesman-variance posting (e.g. posted before sales were fully entered):
        /// reverses the recorded adjustment and clears the posted flag so it can be re-posted once
        /// the shift is complete. Manager-PIN gated at the call site.</summary>
        Task UnpostSalesmanVarianceAsync(int shiftSessionId, int userId, CancellationToken ct = default);

        /// <summary>Deletes a manually-recorded salesman-ledger movement (a payment, not a variance
        /// posting). Manager-PIN gated at the call site.</summary>
        Task DeleteAttendantEntryAsync(int id, CancellationToken ct = default);

        // ── Own-use fuel (to vehicles/plant; stock + sold units only) ───

        /// <summary>Records fuel dispensed for own use (optionally to one mapped vehicle):
        /// posts stock + sold units, creates NO money (excluded from licensee share &amp; attendant cash).</summary>
        Task<OwnUseDto> RecordOwnUseAsync(CreateOwnUseDto dto, CancellationToken ct = default);

        /// <summary>Own-use records for a shift (linked to product/vehicle), newest first.</summary>
        Task<IReadOnlyList<OwnUseDto>> GetOwnUsesAsync(int shiftSessionId, CancellationToken ct = default);

        /// <summary>Soft-deletes an own-use record (no stock/money reversal).</summary>
        Task DeleteOwnUseAsync(int id, CancellationToken ct = default);

        /// <summary>Deletes a tank dip/adjustment variance posting (owner/admin, fix a mistaken one).</summary>
        Task DeleteTankVariancePostingAsync(int id, CancellationToken ct = default);

        // ── Tank dip: undo meter-based loss ──────────────────────────────

        /// <summary>For each fuel tank: the computed loss = (stock book − measured dip) + meter sales
        /// since the last dip. Approximate — shown as a yellow pool, posted only on dip entry.</summary>
        Task<IReadOnlyList<DipVariancePoolDto>> GetDipVariancesAsync(CancellationToken ct = default);

        /// <summary>Posts a dip loss for one tank — an idempotent TankVariancePosting (Dip) against
        /// (tank, end of the tank's physical day).</summary>
        Task<TankVariancePostingDto> PostDipVarianceAsync(int productId, int warehouseId, string? notes, CancellationToken ct = default);

        /// <summary>Dip-loss postings (newest first) — the data source for the Tank Dip
        /// Analysis report.</summary>
        Task<IReadOnlyList<TankVariancePostingDto>> GetDipVariancePostingsAsync(CancellationToken ct = default);

        // ── Pump setup checklist ─────────────────────────────────────────

        /// <summary>Setup readiness: per pump/nozzle/tank + station cash drawers — what Day Start/Day Check need.</summary>
        Task<IReadOnlyList<PumpSetupCheckDto>> GetSetupChecklistAsync(CancellationToken ct = default);

        /// <summary>Evening tank count sheet — expected stock at <paramref name="countTime"/> per tank.</summary>
        Task<TankCountSheetDto> GetTankCountSheetAsync(DateTime countTime, CancellationToken ct = default);

        /// <summary>Saves counted values and posts dip losses immediately — a counted shortfall is a loss.</summary>
        Task<TankCountResultDto> SaveTankCountAsync(SaveTankCountDto dto, int userId, CancellationToken ct = default);

        /// <summary>Direct opening-stock correction: observed amount vs stock-ledger balance, posted as a
        /// TankVariancePosting (ManualAdjust) so the correction has documentary evidence when it dated
        /// back to opening or beyond the 30-day edit window. Server/Admin post directly; Manager files an
        /// approval request; cashier is blocked.</summary>
        Task<TankVariancePostingDto> PostManualTankAdjustmentAsync(ManualTankAdjustmentDto dto, int userId, CancellationToken ct = default);

        // ── Short-delivery claim ─────────────────────────────────────────

        /// <summary>Claims a transport short-delivery: if the receipt recorded a carrier
        /// (GatePassNo) and the price moved since delivery, logs credit note + price-diff
        /// settlement into the attendant ledger. Idempotent; returns a status line.</summary>
        Task<string> ClaimShortDeliveryAsync(int tankReceiptId, int userId, CancellationToken ct = default);

        // ── Multi-tank forecast ──────────────────────────────────────────

        /// <summary>Days-to-empty per fuel tank from measured sales; optional purchase
        /// prediction (daily order value vs the Finance working-capital envelope).</summary>
        Task<IReadOnlyList<TankForecastDto>> GetTankForecastAsync(CancellationToken ct = default);

        // ── Fleet / government accounts ──────────────────────────────────

        /// <summary>Association-customer rate cards (e.g. "Dept XX — AKD-1: PMG at Rs x").</summary>
        Task<IReadOnlyList<FleetRateDto>> GetFleetRatesAsync(CancellationToken ct = default);
        /// <summary>
        /// This saves one association-customer rate card of the kind GetFleetRatesAsync lists, and
        /// returns an int id.
        /// </summary>
        Task<int> SaveFleetRateAsync(SaveFleetRateDto dto, CancellationToken ct = default);
        /// <summary>
        /// This deletes a rate card by id. Association outstanding balances come from
        /// GetFleetAccountsAsync, which is a separate list.
        /// </summary>
        Task DeleteFleetRateAsync(int id, CancellationToken ct = default);

        /// <summary>Association outstanding + last-activity + contact + overdue flag.</summary>
        Task<IReadOnlyList<FleetAccountDto>> GetFleetAccountsAsync(CancellationToken ct = default);

        /// <summary>Latest top-up per selected account → personalised reminder on their primary channel.</summary>
        Task<FleetReminderResultDto> SendFleetRemindersAsync(IReadOnlyList<int> customerIds, CancellationToken ct = default);

        // ── Daily summary to owner (bring the owner to the system) ──

        /// <summary>The day's per-fuel litres/value + cash + variances + overdue fleet (counter + meter).</summary>
        Task<DailySalesReportDto> GetDailySalesReportAsync(DateTime date, CancellationToken ct = default, int? stationWarehouseId = null);

        /// <summary>Builds + sends a day's fixed summary to the owner's mobile
        /// (WhatsApp / SMS per its profile/channel) via the notification outbox.
        /// Manual replay with no number uses the Owner = Yes profile.</summary>
        /// <returns>Short status line ("Queued to &lt;number&gt;" / "No active owner profile").</returns>
        Task<string> SendDailySummaryToOwnerAsync(DateTime date, CancellationToken ct = default);

        /// <summary>The scheduled tick: if today's summary is due (enabled, configured time
        /// passed, owner not already covered today) and yesterday has no fixed summary yet,
        /// compiles + sends it. Idempotent by dedup key; called by the server's host timer.</summary>
        /// <returns>Null when nothing was due; otherwise the per-date result lines.</returns>
        Task<string?> SendDailySummaryIfDueAsync(CancellationToken ct = default);

        /// <summary>Whether a manager/recovery PIN is configured. PINs are stored
        /// hashed (PBKDF2 via the Security module's PasswordHasher).</summary>
        Task<bool> HasManagerPinAsync(CancellationToken ct = default);

        /// <summary>Sets or changes the manager/recovery PIN, gated by PBKDF2+salt.
        /// First-ever setting (no PIN configured yet) does NOT require currentPin
        /// (fresh install / bootstrap); subsequent changes must supply the existing
        /// PIN. New PIN must be ≥4 digits. Stored as "salt:hash" in the DB; hashing
        /// and verification use the same PasswordHasher as user login.</summary>
        Task SetManagerPinAsync(string newPin, string? currentPin, CancellationToken ct = default);

        /// <summary>Checks an entered PIN. <paramref name="action"/> labels the audit row
        /// (e.g. "pump.approve-unusual", "pump.meter-replace", or a store-scoped
        /// "pump.approve-unusual:{name}"); <paramref name="userId"/> is the approver.</summary>
        Task<bool> VerifyManagerPinAsync(string pin, string action, int? userId, CancellationToken ct = default);

        // ── Dashboard / day check ─────────────────────────────

        /// <summary>Aggregated, read-only pump dashboard: shift status, per-nozzle readings
        /// + days since last reading, per-tank stock & sold, cash-needs-attention. When
        /// <paramref name="stationWarehouseId"/> is set (configured terminal), that station's
        /// shift is used and tanks/stock are scoped to the station; otherwise the company-wide
        /// open shift and all tanks.</summary>
        Task<PumpDashboardDto> GetDashboardAsync(int? stationWarehouseId = null, CancellationToken ct = default);

        /// <summary>Gas-station selection per POS terminal from the pump profile — rows
        /// (stations) in the Terminals Station column with this device. The POS configures
        /// itself to one of these, or to a single one when only one is preconfigured.</summary>
        Task<IReadOnlyList<TerminalStationDto>> GetTerminalStationsAsync(CancellationToken ct = default);

        /// <summary>Sets the gas station this POS terminal is configured to — its home
        /// station for the Pump flow — stamped on the device's (sys; else id-fallback)
        /// terminal record. Null clears (variable/global terminal). Guards unknown
        /// terminal ids — the client asserts its own identity, so only existence is
        /// validated server-side.</summary>
        Task SetTerminalStationAsync(int terminalId, int? stationWarehouseId, CancellationToken ct = default);

        /// <summary>Phone-based credit-slip loyalty lookup: normalizes the input (strips
        /// separators, collapses a leading 0092/92, maps 03… → 923…), finds a matching
        /// Customer, and sums live earned/redeemed/current from the ledger — flagging
        /// Mismatch when the sums disagree with the stored balance. Null when no customer
        /// has that phone; <c>Success = false</c> for empty/aggregator-relayed input.</summary>
        Task<LoyaltyLookupDto?> FindLoyaltyCustomerAsync(string? phone, CancellationToken ct = default);

        /// <summary>Per-day Day Start/Day Check records (newest first) with live cash
        /// variance vs the managers' recorded counts.</summary>
        Task<IReadOnlyList<PumpDayCheckDto>> GetDayChecksAsync(DateTime from, DateTime to, CancellationToken ct = default);
    }
}
