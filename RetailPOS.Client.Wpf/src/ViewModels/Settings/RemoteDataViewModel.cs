/*
 * Backs the remote data settings panel for both the shop role and the laptop role of a PC. The
 * constructor builds one approval row and one permission row per RemoteGroup value. It subscribes
 * to the agents' and the outbox's change events and starts LoadAsync, which on the shop side reads
 * the approval mode, policy and active users from the database before calling RefreshAsync.
 * RefreshAsync rebuilds the status text and the inbox, history and my-entries lists from the saved
 * configs, the command log and the outbox file. Most commands go through RunAsync, which allows
 * one job at a time, turns exceptions into Message and refreshes afterwards.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using Microsoft.EntityFrameworkCore;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Services.RemoteData;
using RetailPOS.Infrastructure.Persistence;

// Hub > Remote Data, on both ends.
// On a shop PC it enrols, decides what is approved and sends invitations; on a laptop
// it joins, follows what was put on approval, and moves between database copies.
namespace RetailPOS.Client.Wpf.ViewModels.Settings;

public partial class RemoteDataViewModel : ObservableObject
{
    private readonly LocalizationService _loc;
    private readonly IServiceScopeFactory _scopes;
    private readonly ShopDataAgent _shopAgent;
    /// <summary>
    /// Null unless this PC runs as a laptop when constructed; every use below checks for null
    /// first.
    /// </summary>
    private readonly LaptopDataAgent? _laptopAgent;
    private readonly UserSessionService _session;

    /// <summary>
    /// 0 selects the shop tab and 1 the laptop tab, as chosen in the constructor.
    /// </summary>
    [ObservableProperty] private int selectedTab;
    [ObservableProperty] private string? message;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool shopEnrolled;
    /// <summary>
    /// ModeAuto, ModeKinds and ModeOwner act as one choice: LoadAsync sets exactly one from the
    /// stored mode, and SaveApprovalAsync reads them in the order Auto, Kinds, Owner.
    /// </summary>
    [ObservableProperty] private bool modeAuto;
    [ObservableProperty] private bool modeKinds;
    [ObservableProperty] private bool shareSummary;
    /// <summary>
    /// Picked from Users; MakeInviteAsync refuses to run while this is null.
    /// </summary>
    [ObservableProperty] private RemoteUserChoice? inviteUser;
    [ObservableProperty] private string? inviteText;
    [ObservableProperty] private bool laptopJoined;
    [ObservableProperty] private bool laptopActive;
    /// <summary>
    /// Set by the copy and switch commands when the running role no longer matches the saved laptop
    /// state.
    /// </summary>
    [ObservableProperty] private bool restartNeeded;

    [ObservableProperty] private string shopStatus = "";
    [ObservableProperty] private string hubUrl = "hub.example";
    [ObservableProperty] private string enrolCode = "";
    [ObservableProperty] private string pcLabel = "";
    /// <summary>
    /// Owner is on before anything loads, which matches the fallback SaveApprovalAsync uses when
    /// neither Auto nor Kinds is set.
    /// </summary>
    [ObservableProperty] private bool modeOwner = true;

    /// <summary>
    /// Groups and Allowed each hold one row per RemoteGroup value, in enum order; LoadAsync only
    /// changes the rows' flags and never replaces the rows.
    /// </summary>
    public ObservableCollection<RemoteGroupTick> Groups { get; } = new();
    public ObservableCollection<RemoteAllowRow> Allowed { get; } = new();
    public ObservableCollection<RemoteUserChoice> Users { get; } = new();

    [ObservableProperty] private string inviteLaptopName = "";
    [ObservableProperty] private string invitePassphrase = "";

    /// <summary>
    /// Inbox lists Waiting entries first, then Check entries; History lists every other status.
    /// </summary>
    public ObservableCollection<ShopEntryRow> Inbox { get; } = new();
    public ObservableCollection<ShopEntryRow> History { get; } = new();

    [ObservableProperty] private string laptopStatus = "";
    [ObservableProperty] private string joinText = "";
    [ObservableProperty] private string joinPassphrase = "";
    [ObservableProperty] private string laptopName = "";

    /// <summary>
    /// Filled only while a laptop config exists and the outbox file is present.
    /// </summary>
    public ObservableCollection<LaptopEntryRow> MyEntries { get; } = new();

    public RemoteDataViewModel(LocalizationService loc, IServiceScopeFactory scopes, ShopDataAgent shopAgent,
        UserSessionService session, IServiceProvider sp)
    {
        _loc = loc;
        _scopes = scopes;
        _shopAgent = shopAgent;
        _session = session;
        // GetService rather than GetRequiredService, so an agent that is not registered also
        // leaves this null instead of throwing.
        _laptopAgent = RemoteDataStatus.IsLaptop ? sp.GetService<LaptopDataAgent>() : null;

        // The panel opens on the side it applies to: the laptop if this is a laptop (or if
        // a shop has already been left and only a copy is left), the shop side otherwise.
        IsLaptop = RemoteDataStatus.IsLaptop;
        // A shop PC that still has a saved laptop config, for example one kept after leaving a
        // shop, also opens on tab 1.
        SelectedTab = IsLaptop || RemoteDataStore.LoadLaptop() != null ? 1 : 0;

        LaptopName = Environment.MachineName;
        PcLabel = Environment.MachineName;

        foreach (var group in Enum.GetValues<RemoteGroup>())
        {
            // Both rows use the label key "Remote.Group." followed by the enum member's name.
            Groups.Add(new RemoteGroupTick(group, L("Remote.Group." + group), false));
            Allowed.Add(new RemoteAllowRow(group, L("Remote.Group." + group)));
        }

        _shopAgent.StatusChanged += OnAgentChanged;
        if (_laptopAgent != null) _laptopAgent.StatusChanged += OnAgentChanged;
        // The outbox is where new entries are picked up, so a saved bill must show on the
        // "my entries" list at once.
        RemoteOutbox.Changed += OnAgentChanged;
        // Not awaited because a constructor cannot await; LoadAsync and RefreshAsync catch their
        // own exceptions and show them in Message.
        _ = LoadAsync();
    }

    public bool IsLaptop { get; }
    public bool IsShopSide => !IsLaptop;

    private void OnAgentChanged()
    {
        // The handler does not assume it runs on the UI thread, so it queues RefreshAsync on the
        // application dispatcher before touching bound collections. With no current application,
        // the event is dropped.
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d == null) return;
        d.BeginInvoke(new System.Action(() => _ = RefreshAsync()));
    }

    private async Task LoadAsync()
    {
        try
        {
            // Shop-side settings only; on a laptop only RefreshAsync runs. The scope is disposed
            // before the refresh below, which opens its own.
            if (!IsLaptop)
                using (var scope = _scopes.CreateScope())
                {
                    var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
                    var (mode, kinds) = await ShopDataAgent.ReadApprovalAsync(db);
                    ModeAuto = mode == ApprovalMode.Auto;
                    ModeOwner = mode == ApprovalMode.Owner;
                    ModeKinds = mode == ApprovalMode.Kinds;
                    foreach (var group in Groups) group.IsTicked = kinds.Contains(group.Group);

                    var policy = await RemotePolicy.LoadAsync(db);
                    foreach (var row in Allowed) row.Load(policy);
                    // Stored as the text "1"; any other value, or none, reads as off.
                    ShareSummary = await ShopDataAgent.GetSettingAsync(db, "RemoteData.ShareSummary") == "1";

                    Users.Clear();
                    // Only active users become invite choices, sorted by full name; the rows are
                    // read without tracking.
                    foreach (var u in await db.Users.AsNoTracking().Where(u => u.IsActive)
                                 .OrderBy(u => u.FullName)
                                 .Select(u => new RemoteUserChoice(u.Id, u.FullName)).ToListAsync())
                        Users.Add(u);
                }
        }
        catch (Exception ex) { Message = Explain(ex.Message); }

        await RefreshAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            // The shop and laptop blocks are independent, so a PC with both saved configs shows
            // both.
            var shop = RemoteDataStore.LoadShop();
            ShopEnrolled = shop != null;
            if (shop != null)
            {
                ShopStatus = L("Remote.Shop.Status",
                        shop.ShopName, shop.HubUrl, When(_shopAgent.LastContactUtc), When(_shopAgent.LastPublishUtc))
                    + (_shopAgent.Revoked ? "\n" + L("Remote.Revoked")
                       : _shopAgent.LastError is { } e ? "\n" + L("Remote.LastError", Explain(e)) : "");

                using var scope = _scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
                await RemoteCommandLog.EnsureAsync(db);
                // Each status query is capped at 200, so the inbox holds at most 400 rows.
                Replace(Inbox, (await RemoteCommandLog.ListAsync(db, "Waiting", 200))
                    .Concat(await RemoteCommandLog.ListAsync(db, "Check", 200))
                    .Select(ToRow));
                // Takes the latest 150 of any status and then drops Waiting and Check, so History
                // can show fewer than 150 rows.
                Replace(History, (await RemoteCommandLog.ListAsync(db, null, 150))
                    .Where(r => r.Status != "Waiting" && r.Status != "Check")
                    .Select(ToRow));
            }

            var laptop = RemoteDataStore.LoadLaptop();
            LaptopJoined = laptop != null;
            LaptopActive = laptop?.Active ?? false;
            if (laptop != null)
            {
                var status = L("Remote.Laptop.Status", laptop.ShopName, laptop.UserName ?? "-");
                // With no laptop agent, only an "off" line is added, and only when the saved
                // config is inactive.
                if (_laptopAgent != null)
                {
                    status += "\n" + L("Remote.Laptop.Sync",
                              When(_laptopAgent.LastContactUtc), When(_laptopAgent.CopyUpdatedUtc),
                              When(_laptopAgent.ShopLastSeenUtc));
                    // The version line is added on its own terms; a revoked laptop shows the
                    // revoked line instead of any last error.
                    if (_laptopAgent.VersionMismatch) status += "\n" + L("Remote.Laptop.Version");
                    if (_laptopAgent.Revoked) status += "\n" + L("Remote.Revoked");
                    else if (_laptopAgent.LastError is { } err) status += "\n" + L("Remote.LastError", Explain(err));
                }
                else if (!laptop.Active) status += "\n" + L("Remote.Laptop.Off");
                LaptopStatus = status;

                // When the outbox file is missing, MyEntries keeps whatever it held before rather
                // than being cleared.
                if (File.Exists(RemoteDataStore.OutboxDatabase))
                    Replace(MyEntries,
                        new RemoteOutbox(RemoteDataStore.OutboxDatabase).List(false, 300).Select(ToRow));
            }
        }
        catch (Exception ex) { Message = Explain(ex.Message); }
    }

    /// <summary>
    /// Clears and re-adds into the same instance because the collection properties are get-only and
    /// bindings hold that instance.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> list, IEnumerable<T> items)
    {
        list.Clear();
        foreach (var i in items) list.Add(i);
    }

    /// <summary>
    /// Null shows the "never" text; otherwise local time as day, short month name and 24-hour time.
    /// </summary>
    private string When(DateTime? utc) => utc == null ? L("Remote.Never") : utc.Value.ToLocalTime().ToString("dd MMM HH:mm");

    // A "Kind.Action" label reads as the kind, then the action, in this PC's language.
    private string KindText(string label)
    {
        // For a label "X.Y", the result is the kind text for X, then " - ", then the action text
        // for Y. A label with no dot gives only the kind text, and any parts after the second are
        // ignored.
        var parts = label.Split('.');
        var what = _loc["Remote.Kind." + parts[0]];
        return parts.Length > 1 ? what + " - " + L("Remote.Action." + parts[1]) : what;
    }

    /// <summary>
    /// Who adds the device label in brackets when present. Note puts the document number first and
    /// then " - " and the message, so DocNo "A12" with message "ok" gives "A12 - ok". With no
    /// number, Note is just the message, which may be null.
    /// </summary>
    private ShopEntryRow ToRow(RemoteLogRow r) => new(
        r.HubId, KindText(r.Kind), r.Summary ?? "",
        r.UserName + (string.IsNullOrEmpty(r.DeviceLabel) ? "" : " (" + r.DeviceLabel + ")"),
        r.ReceivedUtc.ToLocalTime().ToString("dd MMM HH:mm"),
        L("Remote.State." + r.Status),
        (r.DocNo is { Length: > 0 } d ? d + (r.Message == null ? "" : " - " + r.Message) : r.Message),
        r.Status);

    /// <summary>
    /// Builds the note the same way as shop rows, and keeps the outbox item itself so
    /// CancelEntryAsync can hand it back to the agent.
    /// </summary>
    private LaptopEntryRow ToRow(OutboxItem i) => new(
        i, KindText(i.HubLabel), i.Summary,
        i.CreatedUtc.ToLocalTime().ToString("dd MMM HH:mm"),
        L("Remote.State." + i.Status),
        i.DocNo is { Length: > 0 } d2 ? d2 + (i.Message == null ? "" : " - " + i.Message) : i.Message);

    // Work that talks to the shop PC or moves files: one job at a time, and the screen is
    // refreshed afterwards.
    private async Task RunAsync(Func<Task> work)
    {
        // A call made while busy is dropped, not queued, and does not refresh. Otherwise the old
        // message is cleared, a failure becomes the message, and the refresh runs after success or
        // failure.
        if (IsBusy) return;
        IsBusy = true;
        Message = null;
        try { await work(); }
        catch (Exception ex) { Message = Explain(ex.Message); }
        finally { IsBusy = false; }
        await RefreshAsync();
    }

    // ---- Shop side -------------------------------------------------------------------------

    [RelayCommand]
    private Task EnrolShopAsync() => RunAsync(async () =>
    {
        // A laptop cannot enrol as a shop.
        if (RemoteDataStatus.IsLaptop) throw new InvalidOperationException(L("Remote.Shop.NotOnLaptop"));
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
        // A blank label falls back to the machine name. The code is cleared only after enrolment
        // succeeds, so a failed attempt keeps it for another try.
        var cfg = await RemoteDataSetup.EnrolShopAsync(db, HubUrl, EnrolCode,
            string.IsNullOrWhiteSpace(PcLabel) ? Environment.MachineName : PcLabel.Trim());
        EnrolCode = "";
        _shopAgent.Start();
        // The first run goes to the thread pool unawaited, so the enrolled message shows without
        // waiting for the first contact.
        _ = Task.Run(() => _shopAgent.RunOnceAsync());
        Message = L("Remote.Shop.Enrolled", cfg.ShopName);
    });

    [RelayCommand]
    private Task LeaveHubAsync() => RunAsync(() =>
    {
        // Declining the prompt returns early; RunAsync still refreshes.
        if (!ConfirmPrompt.Ask(L("Remote.Shop.LeaveConfirm"))) return Task.CompletedTask;
        // The agent is stopped before its saved shop config is deleted.
        _shopAgent.Stop();
        RemoteDataStore.DeleteShop();
        Message = L("Remote.Shop.Left");
        return Task.CompletedTask;
    });

    [RelayCommand]
    private Task SaveApprovalAsync() => RunAsync(async () =>
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
        // If more than one flag were set, Auto wins over Kinds, and Kinds over Owner.
        var mode = ModeAuto ? ApprovalMode.Auto : ModeKinds ? ApprovalMode.Kinds : ApprovalMode.Owner;
        // Ticked groups are saved whichever mode is chosen.
        await ShopDataAgent.SaveApprovalAsync(db, mode, Groups.Where(g => g.IsTicked).Select(g => g.Group));
        await ShopDataAgent.SetSettingAsync(db, "RemoteData.ShareSummary", ShareSummary ? "1" : "0");
        Message = L("Remote.Approval.Saved");
    });

    [RelayCommand]
    private Task SaveAllowedAsync() => RunAsync(async () =>
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
        // Starts from an empty policy, so only what the rows store gets saved; each row writes its
        // Enter and Edit flags to every kind in its group.
        var policy = new RemotePolicy();
        foreach (var row in Allowed) row.Store(policy);
        await RemotePolicy.SaveAsync(db, policy);
        Message = L("Remote.Allowed.Saved");
    });

    [RelayCommand]
    private Task MakeInviteAsync() => RunAsync(async () =>
    {
        // Needs an enrolled shop and a chosen user. A blank laptop name defaults to the user's
        // name, and the passphrase is passed as typed.
        var cfg = RemoteDataStore.LoadShop() ?? throw new InvalidOperationException(L("Remote.Shop.NotEnrolled"));
        if (InviteUser == null) throw new InvalidOperationException(L("Remote.Invite.PickUser"));
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
        var label = string.IsNullOrWhiteSpace(InviteLaptopName) ? InviteUser.Name : InviteLaptopName.Trim();
        InviteText = await RemoteDataSetup.InviteLaptopAsync(db, cfg, InviteUser.Id, InviteUser.Name,
            label, InvitePassphrase);
        Message = L("Remote.Invite.Made");
    });

    [RelayCommand]
    private void CopyInvite()
    {
        // With no invitation there is nothing to copy; a clipboard failure is shown as a message
        // instead of being thrown.
        if (string.IsNullOrEmpty(InviteText)) return;
        try { System.Windows.Clipboard.SetText(InviteText); Message = L("Remote.Copied"); }
        catch (Exception ex) { Message = Explain(ex.Message); }
    }

    /// <summary>
    /// "owner" is recorded as the actor when the session has no full name.
    /// </summary>
    private string Me => _session.FullName ?? "owner";

    [RelayCommand]
    private Task ApproveAsync(ShopEntryRow? row) => RunAsync(async () =>
    {
        // A command fired without a row does nothing.
        if (row == null) return;
        // The status passed in is the one the entry is expected to be in: "Waiting" (or the
        // declined status for a declined entry) here and "Check" in PostNowAsync.
        var outcome = await _shopAgent.ApproveAsync(row.HubId, Me,
            row.RawStatus == RemoteState.Declined ? RemoteState.Declined : "Waiting");
        // Only an "Applied" outcome counts as posted and shows its document number; any other
        // outcome shows the agent's message.
        Message = outcome.Status == "Applied"
            ? L("Remote.Approved", outcome.DocNo ?? "")
            : L("Remote.NotPosted", outcome.Message ?? "");
    });

    [RelayCommand]
    private Task DeclineAsync(ShopEntryRow? row) => RunAsync(async () =>
    {
        if (row == null) return;
        // Cancelling the prompt returns null and stops here. The row's raw status is passed
        // through as the status the entry is expected to have.
        var reason = TextPrompt.Ask(L("Nav.RemoteData"), L("Remote.DeclineReason"),
            L("Remote.Decline"), _loc["Common.Cancel"], _loc.IsRightToLeft);
        if (reason == null) return;
        await _shopAgent.DeclineAsync(row.HubId, Me, reason, row.RawStatus);
    });

    [RelayCommand]
    private Task MarkPostedAsync(ShopEntryRow? row) => RunAsync(async () =>
    {
        if (row == null) return;
        // Unlike PostNowAsync, no confirmation is asked before marking an entry as posted.
        await _shopAgent.MarkPostedAsync(row.HubId, Me);
    });

    [RelayCommand]
    private Task PostNowAsync(ShopEntryRow? row) => RunAsync(async () =>
    {
        // Posting an entry in Check status needs an explicit confirmation first.
        if (row == null || !ConfirmPrompt.Ask(L("Remote.PostNowConfirm"))) return;
        var outcome = await _shopAgent.ApproveAsync(row.HubId, Me, "Check");
        Message = outcome.Status == "Applied"
            ? L("Remote.Approved", outcome.DocNo ?? "")
            : L("Remote.NotPosted", outcome.Message ?? "");
    });

    [RelayCommand]
    private Task SyncNowAsync() => RunAsync(async () =>
    {
        // The laptop agent takes priority; the shop agent runs only when a shop config exists, and
        // otherwise only the refresh happens.
        if (_laptopAgent != null) await _laptopAgent.RunOnceAsync();
        else if (RemoteDataStore.LoadShop() != null) await _shopAgent.RunOnceAsync();
    });

    // ---- Laptop side -----------------------------------------------------------------------

    [RelayCommand]
    private Task JoinShopAsync() => RunAsync(async () =>
    {
        // A PC enrolled as a shop cannot also join as a laptop.
        if (RemoteDataStore.LoadShop() != null)
            throw new InvalidOperationException(L("Remote.Laptop.IsShop"));
        // The invitation is opened with the passphrase before joining. If that fails, the typed
        // text and passphrase stay, since they are cleared only after a successful join.
        var invite = RemoteDataSetup.OpenInvite(JoinText, JoinPassphrase);
        var cfg = await RemoteDataSetup.JoinAsync(invite,
            string.IsNullOrWhiteSpace(LaptopName) ? Environment.MachineName : LaptopName.Trim());
        JoinText = "";
        JoinPassphrase = "";
        Message = L("Remote.Laptop.Joined", cfg.ShopName);

        // Joining goes straight on to copying the shop's database, then restarts on it.
        await RemoteDataSetup.BuildCopyAsync(cfg);
        // Restart shuts this process down, so it comes last.
        RestartNeeded = true;
        Message = L("Remote.Laptop.CopyReady", cfg.ShopName);
        Restart();
    });

    [RelayCommand]
    private Task BuildCopyAsync() => RunAsync(async () =>
    {
        var cfg = RemoteDataStore.LoadLaptop() ?? throw new InvalidOperationException(L("Remote.Laptop.NotJoined"));
        await RemoteDataSetup.BuildCopyAsync(cfg);
        // A PC already running as a laptop rebuilds its copy without restarting; any other PC
        // restarts to open the copy.
        RestartNeeded = !RemoteDataStatus.IsLaptop;
        Message = L("Remote.Laptop.CopyReady", cfg.ShopName);
        if (RestartNeeded) Restart();
    });

    [RelayCommand]
    private void SwitchOff()
    {
        // Counts "queued" items among at most 500 listed, and asks for confirmation only when at
        // least one is unsent.
        var unsent = File.Exists(RemoteDataStore.OutboxDatabase)
            ? new RemoteOutbox(RemoteDataStore.OutboxDatabase).List(true, 500).Count(i => i.Status == "queued") : 0;
        if (unsent > 0 && !ConfirmPrompt.Ask(L("Remote.Laptop.OffUnsent", unsent))) return;
        RemoteDataSetup.SwitchLaptopOff();
        // Switching off needs a restart only on a PC running as a laptop; SwitchOn below is the
        // mirror case.
        RestartNeeded = RemoteDataStatus.IsLaptop;
        _ = RefreshAsync();
    }

    [RelayCommand]
    private void SwitchOn()
    {
        RemoteDataSetup.SwitchLaptopOn();
        RestartNeeded = !RemoteDataStatus.IsLaptop;
        _ = RefreshAsync();
    }

    [RelayCommand]
    private void Forget()
    {
        if (!ConfirmPrompt.Ask(L("Remote.Laptop.ForgetConfirm"))) return;
        RemoteDataSetup.SwitchLaptopOff();
        // A running laptop keeps its saved config and is only switched off; the config is deleted
        // only when this PC is not running as a laptop.
        if (!RemoteDataStatus.IsLaptop) RemoteDataStore.DeleteLaptop();
        RestartNeeded = RemoteDataStatus.IsLaptop;
        _ = RefreshAsync();
    }

    // Withdrawing an entry from this laptop; the agent says whether it still can be.
    [RelayCommand]
    private Task CancelEntryAsync(LaptopEntryRow? row) => RunAsync(async () =>
    {
        // On the shop side there is no laptop agent, so this does nothing.
        if (row == null || _laptopAgent == null) return;
        if (!await _laptopAgent.CancelAsync(row.Item)) Message = L("Remote.CannotCancel");
    });

    [RelayCommand]
    private void Restart()
    {
        try
        {
            // Starts a new instance of the same executable, then shuts this one down; if the path
            // is unknown, the app shuts down without starting again.
            var exe = Environment.ProcessPath;
            if (exe != null) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex) { Message = Explain(ex.Message); }
    }

    private string L(string key) => _loc[key];
    /// <summary>
    /// Arguments fill the localized text's placeholders through string.Format.
    /// </summary>
    private string L(string key, params object[] args) => string.Format(_loc[key], args);

    // Plain words for the errors the agents report.
    private string Explain(string message)
    {
        // Swaps two exact agent messages for localized text. The second is matched only when a
        // shop is enrolled, with its shop name in the text. Any other message passes through
        // unchanged.
        if (message == "The shop PC is sending data this laptop cannot open: it has another database open, or it joined the hub again. Check the shop PC's Remote Data Entry screen, then make a new invitation there and join with it here.")
            return L("Remote.KeyMismatch");
        var shop = RemoteDataStore.LoadShop();
        if (shop != null && message == $"The database open on this PC is not the one that joined the hub as {shop.ShopName}, so nothing is sent from it. Open that database again (Settings > Client Profiles), or remove this PC from the hub and join again with this database.")
            return L("Remote.WrongDatabase", shop.ShopName);
        return message;
    }
}

/// <summary>
/// One approval tick per group; SaveApprovalAsync reads IsTicked to choose the kinds to save.
/// </summary>
public class RemoteGroupTick(RemoteGroup group, string label, bool ticked)
{
    public RemoteGroup Group { get; } = group;
    public string Label { get; } = label;
    public bool IsTicked { get; set; } = ticked;
}

/// <summary>
/// ToString returns Name, so lists that show the object display the user's name.
/// </summary>
public class RemoteUserChoice(int id, string name)
{
    public int Id { get; } = id;
    public string Name { get; } = name;
    public override string ToString() => Name;
}

public class RemoteAllowRow(RemoteGroup group, string label)
{
    public RemoteGroup Group { get; } = group;
    public string Label { get; } = label;
    public bool Enter { get; set; }
    public bool Edit { get; set; }

    /// <summary>
    /// Reads the Enter and Edit flags at group level from the policy.
    /// </summary>
    public void Load(RemotePolicy p)
    {
        Enter = p.GroupAllowed(Group, RemoteVerb.Enter);
        Edit = p.GroupAllowed(Group, RemoteVerb.Edit);
    }

    public void Store(RemotePolicy p)
    {
        // Writes the same two flags to every kind in the group, so saving sets all kinds in a
        // group alike.
        foreach (var kind in RemoteKind.InGroup(Group))
        {
            p.Set(kind, RemoteVerb.Enter, Enter);
            p.Set(kind, RemoteVerb.Edit, Edit);
        }
    }
}

/// <summary>
/// Status holds the localized text for display, while RawStatus keeps the status value that the
/// decision commands compare against.
/// </summary>
public class ShopEntryRow(long hubId, string kind, string summary, string who, string when,
    string state, string? note, string rawStatus)
{
    public long HubId { get; } = hubId;
    public string Kind { get; } = kind;
    public string Summary { get; } = summary;
    public string Who { get; } = who;
    public string When { get; } = when;
    public string Status { get; } = state;
    public string? Note { get; } = note;
    public string RawStatus { get; } = rawStatus;
    /// <summary>
    /// Only Waiting, Check and Declined entries can still be approved or declined.
    /// </summary>
    public bool CanDecide => RawStatus is RemoteState.Waiting or RemoteState.Check or RemoteState.Declined;
}

/// <summary>
/// Keeps the outbox item so a withdrawal can pass it back to the laptop agent.
/// </summary>
public class LaptopEntryRow(OutboxItem item, string kind, string summary, string when,
    string state, string? note)
{
    public OutboxItem Item { get; } = item;
    public string Kind { get; } = kind;
    public string Summary { get; } = summary;
    public string When { get; } = when;
    public string Status { get; } = state;
    public string? Note { get; } = note;
}
