using System.Net.Http;
using System.Text.Json;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Infrastructure.RemoteData;

namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>
/// The shop PC's half of remote data entry: publishes the local copy to the hub, reads
/// the hub's inbox and posts what the approval rules allow, then reports the results.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>Nothing external reaches the database except through
/// <see cref="RemoteCommandApplier"/>.</description></item>
/// <item><description>A command is claimed at the hub (<c>applying</c>) before the local
/// books are touched, and its outcome is reported afterwards.</description></item>
/// </list>
/// </remarks>
public sealed class ShopDataAgent : IDisposable
{
    /// <summary>SystemSetting key for the database's copy key (base64). The key lives in
    /// the shop database, not in the app folder, so it travels with a backup.</summary>
    public const string KeySetting = "RemoteData.Key";
    /// <summary>Approval mode (<see cref="ApprovalMode"/>, as a string).</summary>
    public const string ModeSetting = "RemoteData.ApprovalMode";
    /// <summary>Ticked entry groups, comma-separated (<see cref="RemoteEntryCatalog"/>).</summary>
    public const string KindsSetting = "RemoteData.ApprovalKinds";
    /// <summary>"1" sends the summary (today's sales count, last sale time) with the heartbeat.</summary>
    public const string SummarySetting = "RemoteData.ShareSummary";
    /// <summary>The shop id this database belongs to. It must equal the shop of the saved
    /// hub profile — <see cref="CheckDatabaseAsync"/> refuses to publish otherwise.</summary>
    public const string ShopIdSetting = "RemoteData.ShopId";

    /// <summary>Why publishing stopped — kept as a constant so every screen says the same thing.</summary>
    public const string WrongDatabaseMessage =
        "The database open on this PC is not the one that joined the hub as {0}, so nothing " +
        "is sent from it. Open that database again (Settings > Client Profiles), or remove " +
        "this PC from the hub and join again with this database.";

    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    /// <summary>A full re-publish at least this often, even when no table was marked
    /// changed, so a row changed without being noticed cannot stay stale on the hub.</summary>
    private static readonly TimeSpan FullPass = TimeSpan.FromHours(1);

    private readonly IServiceProvider _root;
    private readonly RemoteCommandApplier _applier;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _cts;
    private bool _recovered;

    /// <summary>Seam for tests: builds the hub client from the saved profile.</summary>
    public Func<RemoteShopConfig, IHubApi> HubFactory { get; set; } =
        c => new HubClient(c.HubUrl, c.Token);

    public ShopDataAgent(IServiceProvider root, RemoteCommandApplier applier)
    {
        _root = root;
        _applier = applier;
    }

    public DateTime? LastContactUtc { get; private set; }
    public DateTime? LastPublishUtc { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>Entries the owner must still approve (for the tray / Connect page).</summary>
    public int WaitingForOwner { get; private set; }

    /// <summary>Entries that were being posted when the shop PC stopped and must be checked
    /// in the books.</summary>
    public int NeedsCheck { get; private set; }

    /// <summary>True once the hub has said this PC no longer holds a valid copy.</summary>
    public bool Revoked { get; private set; }

    /// <summary>True once the open database is not the one this hub account joined as.
    /// Nothing is published or taken while it is true.</summary>
    public bool WrongDatabase { get; private set; }

    public event Action? StatusChanged;

    public bool IsRunning => _cts != null;

    public void Start()
    {
        // Does nothing while a loop is already running or no hub profile is saved, so Start has to
        // be called again once a profile exists.
        if (_cts != null || RemoteDataStore.LoadShop() == null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await RunOnceAsync(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    CrashLog.Error("Remote data (shop)", ex);
                }
                try { await Task.Delay(Interval, ct); }
                catch (OperationCanceledException) { break; }
            }
        }, ct);
    }

    public void Stop()
    {
        _cts?.Cancel();
        // Clearing the source lets a later Start open a fresh loop; the old loop still holds its
        // own cancelled token and exits on it.
        _cts = null;
    }

    public void Dispose() => Stop();

    /// <summary>One pass, callable from a button or a test.</summary>
    public async Task RunOnceAsync(CancellationToken ct = default)
    {
        var cfg = RemoteDataStore.LoadShop();
        if (cfg == null) return;

        // One pass at a time. Timer, button and the passes fired after approve or decline queue
        // here instead of handling the same command twice at once.
        await _gate.WaitAsync(ct);
        try
        {
            var hub = HubFactory(cfg);
            CopyKey key;
            ApprovalMode mode;
            HashSet<RemoteGroup> ticked;
            bool share;

            using (var scope = _root.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
                var (found, problem) = await CheckDatabaseAsync(db, cfg, ct);
                // Rechecked on every pass, so reopening the right database clears the flag on the
                // next tick.
                WrongDatabase = found == null;
                // Returns before the heartbeat, so nothing at all goes to the hub from a wrong
                // database.
                if (found == null) { LastError = problem; return; }
                key = found;

                // The log must exist before the recovery and the counts below read it.
                await RemoteCommandLog.EnsureAsync(db, ct);
                (mode, ticked) = await ReadApprovalAsync(db, ct);
                share = await GetSettingAsync(db, SummarySetting, ct) == "1";

                // A restart mid-post leaves the log on Applying; the books decide the truth.
                if (!_recovered)
                {
                    // Runs only on this instance's first pass, so rows this instance puts in
                    // Applying later are not treated as leftovers.
                    foreach (var r in await RemoteCommandLog.ListAsync(db, "Applying", 500, ct))
                        await RemoteCommandLog.MoveAsync(db, r.HubId, "Applying",
                            "Check",
                            "The shop PC stopped while posting this entry. Look in the books: mark it posted, or post it now.", ct: ct);
                    _recovered = true;
                }
                WaitingForOwner = await RemoteCommandLog.CountAsync(db, "Waiting", ct);
                NeedsCheck = await RemoteCommandLog.CountAsync(db, "Check", ct);
            }

            var gen = 0;
            try
            {
                // The heartbeat comes first because it reports revocation and gives the generation
                // that PublishAsync compares.
                var hb = await hub.HeartbeatAsync(new HubHeartbeat
                {
                    AppVersion = typeof(ShopDataAgent).Assembly.GetName().Version?.ToString(),
                    ApprovalMode = mode.ToString().ToLowerInvariant(),
                    Waiting = WaitingForOwner,
                    Summary = share ? await SummaryAsync(ct) : null,
                }, ct);
                Revoked = false;
                gen = hb.Generation;
            }
            catch (HubException ex) when (ex.Revoked)
            {
                // No copy is valid for this PC any more; the owner has to re-authorise it.
                Revoked = true;
                LastError = ex.Message;
                // Skips publishing and the inbox; the finally still releases the gate and raises
                // StatusChanged.
                return;
            }

            // Set only after a heartbeat has succeeded.
            LastContactUtc = DateTime.UtcNow;

            // The order matters. Claims left from an earlier pass are finished before new inbox
            // items, and ReportAsync runs last to pick up rows whose report failed or that changed
            // locally.
            await PublishAsync(hub, key, cfg.ShopId, gen, ct);
            await ResumeClaimsAsync(hub, key, cfg.ShopId, ct);
            await TakeInboxAsync(hub, key, cfg.ShopId, mode, ticked, ct);
            await ReportAsync(hub, key, cfg.ShopId, ct);
            // Cleared only when the whole pass got through.
            LastError = null;
        }
        catch (HubException ex)
        {
            // Only hub errors end here. Anything else goes to the loop's CrashLog, or to the
            // caller of a direct call.
            LastError = ex.Message;
        }
        finally
        {
            _gate.Release();
            // Raised after every pass, early returns included, and from the loop's pool thread, so
            // UI handlers must marshal.
            StatusChanged?.Invoke();
        }
    }

    // --- pushing the copy ----------------------------------------

    private async Task PublishAsync(IHubApi hub, CopyKey key, string shopId, int hubGeneration, CancellationToken ct)
    {
        // A full pass when none was done yet, when FullPass has elapsed, or when the hub's
        // generation is not the one this PC last published; otherwise only changed tables.
        var state = CopyState.Load(RemoteDataStore.CopyStateFile);
        // Example: last full pass 70 minutes ago means full. Saved generation 2 against hub
        // generation 3 also means full.
        bool full = state.LastFullUtc is not { } last
            || (DateTime.UtcNow - last) > FullPass
            || state.Generation != hubGeneration;
        IReadOnlyCollection<string>? tables = null;
        if (!full)
        {
            // No full pass due and nothing marked means nothing is sent and LastPublishUtc stays
            // as it was.
            if (!CopyDirtyTables.Any) return;
            // The marks are taken out here; the catch below puts them back if publishing fails.
            tables = CopyDirtyTables.Take();
        }
        try
        {
            using var scope = _root.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
            // A null table list means every table. The callback saves the copy state as the
            // publisher goes.
            await new CopyPublisher(hub, key, shopId).PublishAsync(db, state, tables,
                hubGeneration, s => s.Save(RemoteDataStore.CopyStateFile), ct);
            LastPublishUtc = DateTime.UtcNow;
        }
        catch
        {
            // A hub error must not swallow the change that triggered it, or the copy
            // drifts until the hourly full pass. Re-mark, then let the caller report it.
            if (tables != null)
                foreach (var t in tables) CopyDirtyTables.Mark(t);
            throw;
        }
    }

    // --- taking commands -----------------------------------------

    private async Task TakeInboxAsync(IHubApi hub, CopyKey key, string shopId,
        ApprovalMode mode, HashSet<RemoteGroup> ticked, CancellationToken ct)
    {
        // Page through the inbox; a batch that came back full may hide more.
        for (int round = 0; round < 10; round++)
        {
            // At most 10 rounds of 50, so 500 items per pass. The rest wait for the next tick.
            var items = await hub.GetInboxAsync(50, ct);
            if (items.Count == 0) return;
            foreach (var item in items) await HandleAsync(hub, key, shopId, item, mode, ticked, ct);
            if (items.Count < 50) return;
        }
    }

    private async Task HandleAsync(IHubApi hub, CopyKey key, string shopId, HubInboxItem item,
        ApprovalMode mode, HashSet<RemoteGroup> ticked, CancellationToken ct)
    {
        RemoteLogRow row;
        using (var scope = _root.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
            // The log is keyed by the hub id; a row we already hold is never posted twice,
            // and its recorded status is what we report.
            row = await RemoteCommandLog.GetAsync(db, item.Id, ct);
            // A row already held skips decoding and goes by its stored status. A Waiting row is
            // told again, and a Claiming row is claimed again.
            if (row == null)
            {
                RemoteCommand? cmd = null;
                string? bad = null;
                // Bad base64 lands in the same catch and rejects the entry.
                try { cmd = RemoteCodec.OpenCommand(key, shopId, item.Idem, Convert.FromBase64String(item.D)); }
                catch { bad = "This entry could not be opened with the shop key (was the laptop added for another shop?)."; }

                // The token names the laptop's user; a token without one is refused here,
                // visibly, rather than posted as somebody else.
                var boundUser = BoundUser(item.Bound);
                // Checked only when the entry opened, so the first reason is the one kept.
                if (bad == null && boundUser is null)
                    bad = "This laptop was not added from this shop PC, so it has no user here. " +
                          "Add it again from Settings > Remote Data Entry.";

                // True means the entry waits for the owner. Owner mode holds everything. Kinds
                // mode holds only kinds whose group is ticked. Anything else goes straight to
                // Claiming and is posted without approval.
                bool handleNow = mode == ApprovalMode.Owner
                    || (mode == ApprovalMode.Kinds && RemoteEntryCatalog.GroupOfLabel(item.Kind) is { } grp && ticked.Contains(grp));

                row = new RemoteLogRow
                {
                    HubId = item.Id,
                    Idem = item.Idem,
                    DeviceId = item.DeviceId,
                    DeviceLabel = item.Device,
                    UserId = boundUser ?? 0,
                    UserName = cmd?.UserName,
                    Kind = item.Kind ?? "",
                    Summary = cmd?.Summary,
                    CommandJson = cmd == null ? "{}" : JsonSerializer.Serialize(cmd, RemoteCodec.Json),
                    Status = bad != null ? "Rejected" : handleNow ? "Waiting" : "Claiming",
                    Message = bad,
                    TempId = cmd?.TempId,
                    ReceivedUtc = DateTime.UtcNow,
                };
                // The row is stored before the hub is contacted. If the pass dies after this, the
                // next pass acts on the stored status instead of decoding again.
                await RemoteCommandLog.InsertAsync(db, row, ct);
            }
        }

        // Rejected rows are not sent here; ReportAsync sends them at the end of the pass.
        switch (row.Status)
        {
            case "Waiting":
                // Tell the hub it is waiting for the owner.
                await TellAsync(hub, key, shopId, row, ct);
                // Keeps the tray count current within the pass; the next pass recounts from the
                // log.
                WaitingForOwner++;
                break;
            case "Claiming":
                await ClaimAndPostAsync(hub, key, shopId, row, ct);
                break;
        }
    }

    /// <summary>Moves the command to <c>applying</c> at the hub first, then posts it,
    /// then reports the outcome.</summary>
    private async Task ClaimAndPostAsync(IHubApi hub, CopyKey key, string shopId, RemoteLogRow row, CancellationToken ct)
    {
        // Claim at the hub before touching the local books: a laptop that cancelled in
        // the meantime loses the claim and the entry is dropped here.
        bool lostClaim;
        // Any other hub error propagates and leaves the row on Claiming for ResumeClaimsAsync next
        // pass.
        try { await hub.SetCommandStateAsync(row.HubId, "applying", ct: ct); lostClaim = false; }
        catch (HubException ex) when (ex.Code == "bad_transition")
        { lostClaim = true; }

        if (lostClaim)
        {
            using var scope = _root.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
            await RemoteCommandLog.MoveAsync(db, row.HubId, "Claiming", "Cancelled",
                "Cancelled on the laptop before the shop took it.", ct: ct);
            return;
        }

        var outcome = await _applier.PostAsync(row.HubId, "Claiming", ct: ct);
        // Updated so TellAsync has the new status if the re-read finds no row.
        row.Status = outcome.Status;
        await TellAsync(hub, key, shopId, row, ct);
    }

    /// <summary>Commands a previous pass claimed but never posted: claim and post them
    /// again and report the outcome.</summary>
    private async Task ResumeClaimsAsync(IHubApi hub, CopyKey key, string shopId, CancellationToken ct)
    {
        List<RemoteLogRow> rows;
        using (var scope = _root.CreateScope())
            rows = await RemoteCommandLog.ListAsync(scope.ServiceProvider.GetRequiredService<RetailPosDbContext>(),
                "Claiming", 100, ct);
        foreach (var r in rows) await ClaimAndPostAsync(hub, key, shopId, r, ct);
    }

    /// <summary>Reports rows not yet reported — a decline or a "found in the books" that
    /// happened while this PC was offline still reaches the hub and the laptop.</summary>
    private async Task ReportAsync(IHubApi hub, CopyKey key, string shopId, CancellationToken ct)
    {
        List<RemoteLogRow> rows;
        using (var scope = _root.CreateScope())
            rows = await RemoteCommandLog.UnreportedAsync(scope.ServiceProvider.GetRequiredService<RetailPosDbContext>(), ct);
        foreach (var r in rows) await TellAsync(hub, key, shopId, r, ct);
    }

    private async Task TellAsync(IHubApi hub, CopyKey key, string shopId, RemoteLogRow r, CancellationToken ct)
    {
        // Re-read the row rather than trusting `r`: the owner may have declined it on
        // the shop's own window while the ticker was mid-loop.
        using var scope = _root.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
        var fresh = await RemoteCommandLog.GetAsync(db, r.HubId, ct) ?? r;
        var status = HubStatus(fresh.Status);
        // For example Claiming or Cancelled. Such a row is not marked reported either.
        if (status == null) return;     // a status the hub is not told about

        var result = new RemoteResult
        {
            Status = fresh.Status,
            Message = fresh.Message,
            RealId = fresh.RealId,
            DocNo = fresh.DocNo,
        };
        var sealed_ = RemoteCodec.SealResult(key, shopId, fresh.Idem, result);
        try
        {
            await hub.SetCommandStateAsync(fresh.HubId, status, sealed_, ct);
        }
        catch (HubException ex) when (ex.Code is "bad_transition" or "not_found")
        {
            // The hub already has a final answer for it or no longer holds it —
            // either way this PC has nothing outstanding.
        }
        // Reached only after a send or an ignorable refusal. Other errors leave the row
        // unreported, and ReportAsync retries it.
        await RemoteCommandLog.MarkReportedAsync(db, fresh.HubId, ct);
    }

    /// <summary>Map a local status to the hub's vocabulary; null = nothing to report.</summary>
    public static string? HubStatus(string local) => local switch
    {
        "Waiting" => "waiting_approval",
        "Applied" => "applied",
        "Rejected" => "rejected",
        "Declined" => "rejected",
        "Check" => "check",
        _ => null,
    };

    /// <summary>Users.Id out of the token label ("user:4 Cashier - LAPTOP-7");
    /// null when the label carries none. A <c>user:0</c> is refused like no user at all.</summary>
    public static int? BoundUser(string? label)
    {
        if (label is null || !label.StartsWith("user:", StringComparison.Ordinal)) return null;
        var end = label.IndexOf(' ');
        // "user:4 Cashier - LAPTOP-7" gives "4", so 4. "user:12" has no space and gives 12.
        // "user:0" and "user:x" give null.
        var text = end < 0 ? label[5..] : label[5..end];
        return int.TryParse(text, out var id) && id > 0 ? id : null;
    }

    /// <summary>The label to put in a new shop token so the laptop is attributed to this user.</summary>
    public static string BoundLabel(int userId, string userName, string laptopName)
        => $"user:{userId} {userName} - {laptopName}";

    // --- the local review queue ----------------------------------

    /// <summary>"Process now" on the entry inbox.</summary>
    public async Task<ApplyOutcome> ApproveAsync(long hubId, string? decidedBy,
        string fromStatus = "Waiting", CancellationToken ct = default)
    {
        var o = await _applier.PostAsync(hubId, fromStatus, decidedBy, ct);
        // The hub's view follows on the next pass; don't make the owner wait 30 s.
        _ = Task.Run(() => RunOnceAsync(CancellationToken.None));
        StatusChanged?.Invoke();
        return o;
    }

    public async Task<bool> DeclineAsync(long hubId, string? decidedBy, string? reason,
        string fromStatus = "Waiting", CancellationToken ct = default)
    {
        using var scope = _root.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
        var moved = await RemoteCommandLog.MoveAsync(db, hubId, fromStatus, "Declined",
            string.IsNullOrWhiteSpace(reason) ? "Declined by the owner." : reason, decidedBy: decidedBy, ct: ct);
        _ = Task.Run(() => RunOnceAsync(CancellationToken.None));
        StatusChanged?.Invoke();
        return moved;
    }

    public async Task<bool> MarkPostedAsync(long hubId, string? decidedBy, CancellationToken ct = default)
    {
        using var scope = _root.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
        var moved = await RemoteCommandLog.MoveAsync(db, hubId, "Check", "Applied",
            "Found in the books by the owner.", decidedBy: decidedBy, ct: ct);
        _ = Task.Run(() => RunOnceAsync(CancellationToken.None));
        StatusChanged?.Invoke();
        return moved;
    }

    // --- settings in the database --------------------------------

    public static async Task<CopyKey> GetOrCreateKeyAsync(RetailPosDbContext db, CancellationToken ct = default)
    {
        var b64 = await GetSettingAsync(db, KeySetting, ct);
        // An existing key is always kept. Only a database with none gets a new one.
        if (!string.IsNullOrEmpty(b64)) return CopyKey.FromBase64(b64);
        var key = CopyKey.New();
        await SetSettingAsync(db, KeySetting, key.ToBase64(), ct);
        return key;
    }

    /// <summary>Binds the database to its hub connection: the copy key, and the shop
    /// id it belongs to.</summary>
    public static async Task<CopyKey> BindDatabaseAsync(RetailPosDbContext db, RemoteShopConfig cfg,
        CancellationToken ct = default)
    {
        var key = await GetOrCreateKeyAsync(db, ct);
        await SetSettingAsync(db, ShopIdSetting, cfg.ShopId, ct);
        // Pin the profile to this database's key.
        cfg.KeyFingerprint = key.Fingerprint;
        return key;
    }

    /// <summary>The key this database may publish under — or the reason it may not.
    /// A database without a key, tagged for another shop, or whose key does not match
    /// the profile's fingerprint is refused.</summary>
    public static async Task<(CopyKey? Key, string? Problem)> CheckDatabaseAsync(RetailPosDbContext db,
        RemoteShopConfig cfg, CancellationToken ct = default)
    {
        var problem = string.Format(WrongDatabaseMessage, cfg.ShopName);

        var b64 = await GetSettingAsync(db, KeySetting, ct);
        if (string.IsNullOrEmpty(b64)) return (null, problem);
        var key = CopyKey.FromBase64(b64);

        var tagged = await GetSettingAsync(db, ShopIdSetting, ct);
        // A database with no shop tag passes this check.
        if (!string.IsNullOrEmpty(tagged) && tagged != cfg.ShopId) return (null, problem);

        // A profile with no fingerprint on record yet adopts this database's key.
        if (string.IsNullOrEmpty(cfg.KeyFingerprint))
        {
            // Tags the database only if it was untagged, so an existing tag is never overwritten.
            if (string.IsNullOrEmpty(tagged)) await SetSettingAsync(db, ShopIdSetting, cfg.ShopId, ct);
            cfg.KeyFingerprint = key.Fingerprint;
            // Saved here, so the fingerprint is adopted once and later passes compare against it.
            RemoteDataStore.SaveShop(cfg);
            return (key, null);
        }
        return key.Fingerprint == cfg.KeyFingerprint
            ? (key, null)
            : (null, problem);
    }

    public static async Task<(ApprovalMode, HashSet<RemoteGroup>)> ReadApprovalAsync(RetailPosDbContext db,
        CancellationToken ct = default)
    {
        var modeText = await GetSettingAsync(db, ModeSetting, ct);
        // A missing or unrecognised value, matched case-insensitively, falls back to Kinds.
        var mode = Enum.TryParse<ApprovalMode>(modeText, true, out var m) ? m : ApprovalMode.Kinds;
        var ticked = new HashSet<RemoteGroup>();
        // A missing setting gives an empty set. Unknown or blank names are dropped, not treated as
        // errors.
        foreach (var part in (await GetSettingAsync(db, KindsSetting, ct) ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (Enum.TryParse<RemoteGroup>(part, true, out var g)) ticked.Add(g);
        return (mode, ticked);
    }

    public static async Task SaveApprovalAsync(RetailPosDbContext db, ApprovalMode mode, IEnumerable<RemoteGroup> ticked,
        CancellationToken ct = default)
    {
        await SetSettingAsync(db, ModeSetting, mode.ToString(), ct);
        // Written as enum names, which ReadApprovalAsync parses back.
        await SetSettingAsync(db, KindsSetting, string.Join(",", ticked), ct);
    }

    public static Task<string?> GetSettingAsync(RetailPosDbContext db, string key, CancellationToken ct = default) =>
        db.SystemSettings.AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).FirstOrDefaultAsync(ct);

    public static async Task SetSettingAsync(RetailPosDbContext db, string key, string value, CancellationToken ct = default)
    {
        var row = await db.SystemSettings.FirstOrDefaultAsync(s => s.Key == key, ct);
        if (row == null) db.SystemSettings.Add(new SystemSetting { Key = key, Value = value });
        else row.Value = value;
        // Saves every pending change on this context, not just this setting.
        await db.SaveChangesAsync(ct);
    }

    // --- summary (optional, opt-in) ------------------------------

    /// <summary>Today's sales count and the newest invoice time; no amounts are sent.
    /// Any failure just leaves the payload out.</summary>
    private async Task<object?> SummaryAsync(CancellationToken ct)
    {
        try
        {
            using var scope = _root.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
            // Local midnight, so "today" follows the till PC's clock.
            var today = DateTime.Today;
            var count = await db.SalesInvoices.AsNoTracking().CountAsync(s => s.InvoiceDate >= today, ct);
            // The newest by Id, not by date, so a back-dated invoice can be the one shown.
            var last = await db.SalesInvoices.AsNoTracking().OrderByDescending(s => s.Id)
                .Select(s => (DateTime?)s.InvoiceDate).FirstOrDefaultAsync(ct);
            // Minute precision. A null becomes a null lastSaleAt when there are no invoices.
            return new { salesToday = count, lastSaleAt = last?.ToString("yyyy-MM-dd HH:mm") };
        }
        catch { return null; }
    }
}
