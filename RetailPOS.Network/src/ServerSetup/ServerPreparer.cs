/*
 * Prepares a local SQL Server instance for RetailPOS. It edits the instance's registry settings,
 * runs service and firewall tools through the system-admin interface, and runs T-SQL through a
 * connection from the SQL factory. RunAsync checks the inputs and admin rights, then finds the
 * instance id in the registry. It sets TCP/IP, the fixed port and the login mode, and each of
 * these can raise a shared needsServiceRestart flag. That flag drives the service step, which runs
 * before the database step so the connection meets the restarted server; the firewall step runs
 * last. Every result passes through one local callback that appends it to the outcome, writes it
 * to the change log and raises StepCompleted. Only bad inputs, a missing instance, or missing
 * admin rights in a live run end the run early.
 */
namespace RetailPOS.Network.ServerSetup;

/// <summary>
/// Turns a fresh SQL Server install into a working RetailPOS server, in the right
/// order: registry settings and the fixed port first, then restart the service once,
/// then (by SQL) the database and app-only login, then the firewall.
///
/// Optional steps that this PC can't take (no Browser service, say) are reported as
/// Skipped rather than failed, because a fixed port means we never needed them.
/// </summary>
public sealed class ServerPreparer
{
    /// <summary>
    /// Base registry path under HKLM; the per-instance TCP, IPAll and MSSQLServer keys below are
    /// built by appending the instance id to it.
    /// </summary>
    private const string SqlRoot = @"SOFTWARE\Microsoft\Microsoft SQL Server";
    /// <summary>
    /// Prefix for the SQL TCP and discovery firewall rule names, which are also how existing rules
    /// are found again on a later run.
    /// </summary>
    private const string Brand = "RetailPOS";

    private readonly ISystemAdmin _sys;
    private readonly ISqlAdminFactory _sql;
    /// <summary>
    /// Never null after construction, because the constructor substitutes a NullChangeLog when no
    /// log is given.
    /// </summary>
    private readonly IChangeLog _log;

    /// <summary>How long to wait, in milliseconds, between attempts to connect to SQL while it restarts.</summary>
    public int RetryDelayMs { get; set; } = 2000;

    /// <summary>
    /// Only the change log is optional; the system-admin and SQL factory dependencies are stored as
    /// given.
    /// </summary>
    public ServerPreparer(ISystemAdmin sys, ISqlAdminFactory sql, IChangeLog? log = null)
    {
        _sys = sys;
        _sql = sql;
        _log = log ?? new NullChangeLog();
    }

    /// <summary>Every step result is announced as it finishes, so the UI can show progress.</summary>
    public event Action<StepResult>? StepCompleted;

    /// <summary>
    /// Returns every step in the order it ran. AppPassword is filled in only when the login step
    /// has been verified, so a dry run or a failed database step leaves it unset.
    /// </summary>
    public async Task<ServerPrepareOutcome> RunAsync(ServerPrepareOptions o, CancellationToken ct = default)
    {
        var outcome = new ServerPrepareOutcome();
        // One path for every result: the outcome list, the log line and the StepCompleted event
        // always see steps in the same order.
        void Add(StepResult r) { outcome.Steps.Add(r); _log.Write($"[{r.Status}] {r.Title}: {r.Detail}"); StepCompleted?.Invoke(r); }

        // The header line records whether this run is a dry run, so each later log line can be
        // read as planned or done.
        _log.Write($"=== Prepare server ({(o.DryRun ? "DRY RUN" : "LIVE")}) instance={o.InstanceName} db={o.DatabaseName} port={o.TcpPort} ===");

        // ---------------------------------------------------------------- sanity
        if (!SqlScripts.IsValidName(o.DatabaseName) || !SqlScripts.IsValidName(o.AppLoginName))
        {
            // Both name checks share one message. For example, "1pos" fails because the pattern
            // needs a letter or underscore first, and a name with a space fails because spaces are
            // outside the allowed set.
            Add(new StepResult("inputs", "Check the names", StepStatus.Failed,
                "Database and login names may only use letters, digits and _ - .",
                "Use a simple name such as RetailPOS and retailpos_app."));
            return outcome;
        }
        // The range check rejects 0 and 70000, for example. It reuses the "inputs" id, so the UI
        // shows one input step whatever went wrong.
        if (o.TcpPort is < 1 or > 65535)
        {
            Add(new StepResult("inputs", "Check the names", StepStatus.Failed,
                "The port must be between 1 and 65535.", "Use 1433 unless something else already uses it."));
            return outcome;
        }

        // Reached only when both the names and the port pass, so the "inputs" step is either
        // Failed or Ok, never both.
        Add(new StepResult("inputs", "Check the names", StepStatus.Ok, "Names and port are valid."));

        // Elevation is checked before any registry write, because writes under HKLM and the sc,
        // net and netsh changes need administrator rights.
        var elevated = _sys.IsElevated();
        if (!elevated)
        {
            Add(new StepResult("admin", "Windows administrator rights", StepStatus.Failed,
                "This program is not running as administrator.",
                "Close it, right-click the program icon, choose \"Run as administrator\", then press Prepare again."));
            // A dry run goes on without rights so the report can still list what would change; a
            // live run stops here.
            if (!o.DryRun) return outcome;   // nothing below can succeed
        }
        else Add(new StepResult("admin", "Windows administrator rights", StepStatus.Ok, "Running as administrator."));

        // ------------------------------------------------------------ locate instance
        var instanceKey = o.IsDefaultInstance ? "MSSQLSERVER" : o.InstanceName.Trim();
        // Maps the instance name (MSSQLSERVER for the default instance) to the instance id used as
        // the folder name under SqlRoot. The "as string" cast yields null when the value is
        // missing.
        var instanceId = _sys.ReadRegistry(
            @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", instanceKey) as string;

        if (string.IsNullOrEmpty(instanceId))
        {
            // When the instance is not found, the installed names are listed so the user can pick
            // one. An empty list means no instance is registered at all.
            var installed = _sys.ReadRegistryValueNames(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            var hint = installed.Length == 0
                ? "SQL Server is not installed on this PC. Install SQL Server (Express is free) from the technician's USB, then press Prepare again."
                : "Instances found on this PC: " + string.Join(", ", installed) + ". Choose one of them as the instance name.";
            Add(new StepResult("instance", "Find SQL Server on this PC", StepStatus.Failed,
                $"No SQL Server instance named \"{instanceKey}\".", hint));
            return outcome;
        }
        // From here on, instanceId is known to be a non-empty string, so the keys built below
        // point inside that instance's own registry folder.
        Add(new StepResult("instance", "Find SQL Server on this PC", StepStatus.Ok, $"Found instance {instanceKey} ({instanceId})."));

        // For an instance id ID this becomes SOFTWARE\Microsoft\Microsoft SQL
        // Server\ID\MSSQLServer\SuperSocketNetLib\Tcp. IPAll sits under it and the login mode sits
        // under MSSQLServer.
        var tcpKey = $@"{SqlRoot}\{instanceId}\MSSQLServer\SuperSocketNetLib\Tcp";
        var ipAllKey = tcpKey + @"\IPAll";
        var mssqlKey = $@"{SqlRoot}\{instanceId}\MSSQLServer";

        // Shared across the TCP, port and mixed-mode steps. Any change, or any planned change in a
        // dry run, sets it so the service step restarts the server once.
        var needsServiceRestart = false;

        // ----------------------------------------------------------- TCP/IP on (default ships it off)
        try
        {
            // AsInt accepts a DWORD or a numeric string. A missing value gives null, which is not
            // 1, so TCP/IP is switched on.
            if (AsInt(_sys.ReadRegistry(tcpKey, "Enabled")) == 1)
            {
                Add(new StepResult("tcp", "TCP/IP protocol", StepStatus.Ok, "TCP/IP is already enabled."));
            }
            else if (o.DryRun)
            {
                // A dry run also raises the flag, so the service step reports a WouldChange
                // restart instead of "no restart needed".
                needsServiceRestart = true;
                Add(new StepResult("tcp", "TCP/IP protocol", StepStatus.WouldChange, "Would enable TCP/IP."));
            }
            else
            {
                _sys.WriteRegistryDword(tcpKey, "Enabled", 1);
                needsServiceRestart = true;
                Add(new StepResult("tcp", "TCP/IP protocol", StepStatus.Changed, "TCP/IP enabled (needs a SQL Server restart)."));
            }

            // The "is { } all" pattern acts only when the value exists and can be read as a
            // number; a missing value is left alone. This change is logged but not reported as a
            // step, and a dry run neither makes it nor reports it.
            if (AsInt(_sys.ReadRegistry(tcpKey, "ListenOnAllIPs")) is { } all && all != 1 && !o.DryRun)
            {
                _sys.WriteRegistryDword(tcpKey, "ListenOnAllIPs", 1);
                needsServiceRestart = true;
                _log.Write("ListenOnAllIPs set to 1");
            }
        }
        catch (Exception ex) { Add(Fail("tcp", "TCP/IP protocol", ex, "Run as administrator; if it still fails, enable TCP/IP in SQL Server Configuration Manager.")); }

        // -------------------------------------------------------------- fixed port
        try
        {
            // A missing value reads as "", so the comparisons below need no null checks. TcpPort
            // is compared and written as text (REG_SZ).
            var currentPort = _sys.ReadRegistry(ipAllKey, "TcpPort") as string ?? "";
            var currentDynamic = _sys.ReadRegistry(ipAllKey, "TcpDynamicPorts") as string ?? "";

            // Port 1433 with a stored "1433" matches; a stored "" or "1434" does not and leads to
            // a rewrite.
            var portOk = currentPort == o.TcpPort.ToString();
            // When dynamic ports are not to be disabled, their stored value is ignored; otherwise
            // it must already be empty.
            var dynamicOk = !o.DisableDynamicPorts || currentDynamic == "";

            if (portOk && dynamicOk)
            {
                Add(new StepResult("port", "Fixed TCP port", StepStatus.Ok,
                    $"Port {o.TcpPort} is fixed" + (o.DisableDynamicPorts ? " and dynamic ports are off." : ".")));
            }
            else if (o.DryRun)
            {
                needsServiceRestart = true;
                Add(new StepResult("port", "Fixed TCP port", StepStatus.WouldChange,
                    $"Would set port {o.TcpPort}" + (o.DisableDynamicPorts ? " and turn dynamic ports off." : ".")));
            }
            else
            {
                // The port is written as text to match how it is read back above.
                _sys.WriteRegistryString(ipAllKey, "TcpPort", o.TcpPort.ToString());
                // An empty TcpDynamicPorts value is what turns dynamic ports off; it is left as it
                // is when the option is off.
                if (o.DisableDynamicPorts) _sys.WriteRegistryString(ipAllKey, "TcpDynamicPorts", "");
                needsServiceRestart = true;
                Add(new StepResult("port", "Fixed TCP port", StepStatus.Changed,
                    $"Port set to {o.TcpPort}" + (o.DisableDynamicPorts ? "; dynamic ports turned off." : ".")));
            }
        }
        catch (Exception ex) { Add(Fail("port", "Fixed TCP port", ex, "Set the port under SQL Server Configuration Manager > TCP/IP > IPAll.")); }

        // ------------------------------------------------------------ mixed mode
        if (o.EnableMixedMode)
        {
            try
            {
                // LoginMode 2 is the value this step reads and writes as mixed mode. Any other
                // value, or a missing one, takes the change path.
                if (AsInt(_sys.ReadRegistry(mssqlKey, "LoginMode")) == 2)
                {
                    Add(new StepResult("mixed", "Mixed-mode login (SQL + Windows)", StepStatus.Ok, "Already enabled."));
                }
                else if (o.DryRun)
                {
                    needsServiceRestart = true;
                    Add(new StepResult("mixed", "Mixed-mode login (SQL + Windows)", StepStatus.WouldChange, "Would switch SQL Server to mixed mode."));
                }
                else
                {
                    _sys.WriteRegistryDword(mssqlKey, "LoginMode", 2);
                    needsServiceRestart = true;
                    Add(new StepResult("mixed", "Mixed-mode login (SQL + Windows)", StepStatus.Changed,
                        "Switched to mixed mode (the 'sa' login stays untouched and unused)."));
                }
            }
            catch (Exception ex) { Add(Fail("mixed", "Mixed-mode login", ex, "Choose \"SQL Server and Windows Authentication\" in SSMS > Server Properties > Security.")); }
        }

        // ------------------------------------------------------ service start type
        await ServiceStepsAsync(o, needsServiceRestart, Add, ct);

        // -------------------------------------------------------- database + login
        await DatabaseStepsAsync(o, outcome, Add, ct);

        // ----------------------------------------------------------------- firewall
        await FirewallStepsAsync(o, Add, ct);

        return outcome;
    }

    // ---------------------------------------------------------------- services

    private async Task ServiceStepsAsync(ServerPrepareOptions o, bool needRestart, Action<StepResult> add, CancellationToken ct)
    {
        // A single try covers the start type, the Browser and the restart. An exception in any of
        // them ends the remaining service steps with one "services" failure, and the run still
        // goes on to the database.
        try
        {
            var svc = o.ServiceName;
            // Null means sc qc failed or printed no recognised START_TYPE; that case is treated as
            // Ok ("Service not listed") rather than as an error.
            var start = await StartTypeAsync(svc, ct);

            if (start is not null && start != "AUTO_START")
            {
                if (o.DryRun) add(new StepResult("svc-auto", "SQL Server starts with Windows", StepStatus.WouldChange, $"Would set {svc} to Automatic."));
                else
                {
                    // sc.exe needs the space after "start=". Success is judged from this single
                    // run's result.
                    var r = await _sys.RunAsync("sc.exe", $"config \"{svc}\" start= auto", ct);
                    add(r.Success
                        ? new StepResult("svc-auto", "SQL Server starts with Windows", StepStatus.Changed, $"{svc} set to Automatic.")
                        : new StepResult("svc-auto", "SQL Server starts with Windows", StepStatus.Failed, r.Output.Trim(), $"Open Services (services.msc) and set the SQL Server service to Automatic."));
                }
            }
            else add(new StepResult("svc-auto", "SQL Server starts with Windows", StepStatus.Ok, start is null ? "Service not listed; continuing." : "Already Automatic."));

            // Browser is only needed for named-instance discovery, and a fixed port means we don't need it.
            if (o.EnableBrowser)
            {
                // Browser handling runs only when asked for. A missing Browser service is Skipped,
                // because a fixed port does not need it.
                var browserType = await StartTypeAsync("SQLBrowser", ct);
                if (browserType is null)
                {
                    add(new StepResult("browser", "SQL Server Browser", StepStatus.Skipped,
                        "The Browser service is not installed; a fixed port is used instead.",
                        "Fine with a fixed port: tills connect to the port directly."));
                }
                else if (o.DryRun)
                {
                    add(new StepResult("browser", "SQL Server Browser", StepStatus.WouldChange, "Would set SQL Server Browser to Automatic and start it."));
                }
                else
                {
                    // Each change is made only if needed. The outcome is then judged by querying
                    // the running state again, not by the exit codes of sc or net.
                    if (browserType != "AUTO_START") await _sys.RunAsync("sc.exe", "config SQLBrowser start= auto", ct);
                    if (!await IsRunningAsync("SQLBrowser", ct)) await _sys.RunAsync("net.exe", "start SQLBrowser", ct);
                    add(await IsRunningAsync("SQLBrowser", ct)
                        ? new StepResult("browser", "SQL Server Browser", StepStatus.Changed, "Browser is Automatic and running.")
                        : new StepResult("browser", "SQL Server Browser", StepStatus.Failed, "Browser could not be started.",
                            "Open Services, find \"SQL Server Browser\", set it to Automatic and press Start."));
                }
            }

            // The stop result is ignored; /y lets net stop go ahead when other services depend on
            // this one. The restart counts as a success if net start succeeds or the service is
            // running afterwards anyway.
            if (needRestart && !o.DryRun)
            {
                _log.Write($"Restarting {svc}");
                await _sys.RunAsync("net.exe", $"stop \"{svc}\" /y", ct);
                var r = await _sys.RunAsync("net.exe", $"start \"{svc}\"", ct);
                add(r.Success || await IsRunningAsync(svc, ct)
                    ? new StepResult("restart", "Restart SQL Server", StepStatus.Changed, "SQL Server restarted with the new settings.")
                    : new StepResult("restart", "Restart SQL Server", StepStatus.Failed, r.Output.Trim(),
                        $"Restart the \"{svc}\" service from Services (services.msc); if it will not start, look at the SQL error log."));
            }
            else if (needRestart)
            {
                add(new StepResult("restart", "Restart SQL Server", StepStatus.WouldChange, "Would restart SQL Server so the changes take effect."));
            }
            else
            {
                // With no restart needed, the service is still made sure to be running. A dry run
                // only reports what it sees and never starts the service.
                var running = await IsRunningAsync(svc, ct);
                if (running || o.DryRun)
                    add(new StepResult("restart", "SQL Server is running", StepStatus.Ok, running ? "Running; no restart needed." : "Not running (dry run)."));
                else
                {
                    var r = await _sys.RunAsync("net.exe", $"start \"{svc}\"", ct);
                    add(r.Success
                        ? new StepResult("restart", "SQL Server is running", StepStatus.Changed, "Started SQL Server.")
                        : new StepResult("restart", "SQL Server is running", StepStatus.Failed, r.Output.Trim(),
                            $"Start the \"{svc}\" service from Services (services.msc)."));
                }
            }
        }
        catch (Exception ex) { add(Fail("services", "Windows services", ex, "Check the SQL Server services in Services (services.msc).")); }
    }

    // ------------------------------------------------------------ database+login

    private async Task DatabaseStepsAsync(ServerPrepareOptions o, ServerPrepareOutcome outcome, Action<StepResult> add, CancellationToken ct)
    {
        // A dry run reports both database steps without connecting, because a connection could
        // fail before a live restart has taken place.
        if (o.DryRun)
        {
            add(new StepResult("db", "Create the database", StepStatus.WouldChange, $"Would create database {o.DatabaseName} if missing."));
            add(new StepResult("login", "App-only SQL login", StepStatus.WouldChange, $"Would create login {o.AppLoginName} with db_owner on {o.DatabaseName} only."));
            return;
        }

        // Declared outside the try so the finally block can dispose whatever connection was
        // opened, whichever way the method ends.
        ISqlAdmin? admin = null;
        try
        {
            // SQL restarts can take a few seconds; retry the connection while it comes back.
            Exception? last = null;
            // Up to six attempts. Each of the first five failures waits RetryDelayMs (2000 ms by
            // default, so up to 10 s in all); the filter lets the sixth failure go straight to the
            // outer catch.
            for (var attempt = 1; attempt <= 6 && admin is null; attempt++)
            {
                // An empty instance name makes the factory connect to the default instance on
                // localhost.
                try { admin = await _sql.ConnectAsync(o.IsDefaultInstance ? "" : o.InstanceName.Trim(), o.Admin, ct); }
                catch (Exception ex) when (attempt < 6) { last = ex; await Task.Delay(RetryDelayMs, ct); }
            }
            if (admin is null) throw last ?? new InvalidOperationException("No connection");

            // Without sysadmin, neither CREATE DATABASE nor CREATE LOGIN can work, so the method
            // returns with no login step; the firewall step still runs.
            if (!await admin.IsSysAdminAsync(ct))
            {
                add(new StepResult("db", "Create the database", StepStatus.Failed,
                    "The Windows account used is not a SQL Server administrator (sysadmin).",
                    "Choose \"SQL login\" and enter the 'sa' (or another sysadmin) password that was set when SQL Server was installed."));
                return;
            }

            // COUNT(*) comes back as a boxed number, and Convert turns it into an int for the
            // 0-or-more check.
            var exists = Convert.ToInt32(await admin.ScalarAsync(SqlScripts.DatabaseExists(o.DatabaseName), ct));
            if (exists > 0) add(new StepResult("db", "Create the database", StepStatus.Ok, $"Database {o.DatabaseName} already exists."));
            else
            {
                _log.Write($"CREATE DATABASE {o.DatabaseName}");
                await admin.ExecuteAsync(SqlScripts.CreateDatabase(o.DatabaseName), ct);
                add(new StepResult("db", "Create the database", StepStatus.Changed, $"Database {o.DatabaseName} created."));
            }

            // Reuses the supplied password, otherwise generates 24 characters. EnsureLogin also
            // resets an existing login, so a generated password replaces whatever that login had
            // before.
            var password = string.IsNullOrEmpty(o.ExistingAppPassword) ? PasswordGenerator.Generate(24) : o.ExistingAppPassword!;
            _log.Write($"CREATE/ALTER LOGIN {o.AppLoginName} (password not logged) + db_owner on {o.DatabaseName}");
            await admin.ExecuteAsync(SqlScripts.EnsureLogin(o.AppLoginName, password), ct);
            // Maps the login to a database user and adds it to db_owner in that database only; it
            // runs after EnsureLogin because the user needs the login.
            await admin.ExecuteAsync(SqlScripts.GrantDatabaseOwner(o.DatabaseName, o.AppLoginName), ct);

            // Membership is read back, and the password goes into the outcome only when the grant
            // is confirmed.
            var member = Convert.ToInt32(await admin.ScalarAsync(SqlScripts.IsMember(o.DatabaseName, o.AppLoginName), ct));
            if (member > 0)
            {
                outcome.AppPassword = password;
                add(new StepResult("login", "App-only SQL login", StepStatus.Changed,
                    $"Login {o.AppLoginName} can use database {o.DatabaseName} only (db_owner); no server rights."));
            }
            else add(new StepResult("login", "App-only SQL login", StepStatus.Failed,
                $"The login was created but is not a member of db_owner.",
                "Run the step again; if it repeats, grant db_owner by hand in SSMS."));
        }
        catch (Exception ex) { add(Fail("db", "Create database and login", ex, "Make sure SQL Server is running (previous step) and, if the Windows account is refused, choose \"SQL login\" and enter the sa password.")); }
        finally { if (admin is not null) await admin.DisposeAsync(); }
    }

    // ------------------------------------------------------------------ firewall

    private async Task FirewallStepsAsync(ServerPrepareOptions o, Action<StepResult> add, CancellationToken ct)
    {
        // Always includes the SQL TCP rule and the discovery UDP rule; the Browser UDP rule is
        // added only when the Browser is enabled.
        var rules = new List<(string Name, string Protocol, int Port)>
        {
            ($"{Brand} SQL Server (TCP {o.TcpPort})", "TCP", o.TcpPort),
        };
        if (o.EnableBrowser) rules.Add(("RetailPOS SQL Browser (UDP 1434)", "UDP", 1434));
        rules.Add(($"{Brand} server discovery (UDP {o.DiscoveryUdpPort})", "UDP", o.DiscoveryUdpPort));

        foreach (var (name, proto, port) in rules)
        {
            // Builds a stable step id from protocol and port; TCP 1433 becomes "fw-tcp1433".
            var id = "fw-" + proto.ToLowerInvariant() + port;
            var title = "Firewall: " + name;
            try
            {
                // The existing rule is checked by searching the text netsh prints, not by parsing
                // its fields.
                var exists = await _sys.RunAsync("netsh.exe", $"advfirewall firewall show rule name=\"{name}\"", ct);
                // The VPN range is added only together with the local-subnet limit; without that
                // limit the rule is open to any address.
                var wantScoped = o.LocalSubnetOnly && o.AllowVpn;
                var ruleHasVpn = exists.Output.Contains("100.64.0.0", StringComparison.Ordinal);
                if (exists.Success && exists.Output.Contains(name, StringComparison.OrdinalIgnoreCase) &&
                    exists.Output.Contains(port.ToString()) &&
                    o.LocalSubnetOnly == exists.Output.Contains("LocalSubnet", StringComparison.OrdinalIgnoreCase) &&
                    (!o.LocalSubnetOnly || ruleHasVpn == wantScoped))
                {
                    add(new StepResult(id, title, StepStatus.Ok, "Rule already present."));
                    continue;
                }

                // The same scope wording is used in both the WouldChange and the Changed messages.
                var scope = !o.LocalSubnetOnly ? "." : wantScoped ? " from the local network and the private VPN only." : " from the local network only.";
                if (o.DryRun) add(new StepResult(id, title, StepStatus.WouldChange, $"Would allow inbound {proto} {port}{scope}"));
                else
                {
                    // The old rule is deleted first so the add does not leave two rules with the
                    // same name. A failed delete (no rule yet) is ignored.
                    await _sys.RunAsync("netsh.exe", $"advfirewall firewall delete rule name=\"{name}\"", ct);
                    var remote = !o.LocalSubnetOnly ? "" : wantScoped ? " remoteip=localsubnet,100.64.0.0/10" : " remoteip=localsubnet";
                    var add2 = await _sys.RunAsync("netsh.exe", $"advfirewall firewall add rule name=\"{name}\" dir=in action=allow protocol={proto} localport={port}{remote} profile=any", ct);
                    add(add2.Success
                        ? new StepResult(id, title, StepStatus.Changed, $"Allowed inbound {proto} {port}{scope}")
                        : new StepResult(id, title, StepStatus.Failed, add2.Output.Trim(),
                            "Open Windows Defender Firewall > Advanced settings > Inbound Rules and allow this port by hand; or check that another firewall product is not blocking."));
                }
            }
            catch (Exception ex) { add(Fail(id, title, ex, "Open the port by hand in Windows Defender Firewall.")); }
        }
    }

    // ---------------------------------------------------------------- helpers

    private async Task<string?> StartTypeAsync(string service, CancellationToken ct)
    {
        // A failed sc qc (for example, the service does not exist) gives null, which callers read
        // as "not installed".
        var r = await _sys.RunAsync("sc.exe", $"qc \"{service}\"", ct);
        if (!r.Success) return null;
        foreach (var raw in r.Output.Split('\n'))
        {
            var line = raw.Trim();
            // Returns the first known start-type token found on a START_TYPE line. Output with no
            // such token also gives null.
            if (line.StartsWith("START_TYPE", StringComparison.OrdinalIgnoreCase))
            foreach (var t in new[] { "AUTO_START", "DEMAND_START", "DISABLED", "BOOT_START", "SYSTEM_START" })
                if (line.Contains(t, StringComparison.OrdinalIgnoreCase)) return t;
        }
        return null;
    }

    /// <summary>
    /// Running means sc query succeeded and its output contains RUNNING anywhere, in any case.
    /// </summary>
    private async Task<bool> IsRunningAsync(string service, CancellationToken ct)
    {
        var r = await _sys.RunAsync("sc.exe", $"query \"{service}\"", ct);
        return r.Success && r.Output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The registry returns a DWORD as an int, and a numeric string is parsed. Anything else,
    /// including null, becomes null, so comparisons with 1 or 2 are false.
    /// </summary>
    private static int? AsInt(object? v) => v switch
    {
        int i => i,
        string s when int.TryParse(s, out var i) => i,
        _ => null,
    };

    /// <summary>
    /// The exception message becomes the step detail shown to the user, next to the step's own
    /// hint.
    /// </summary>
    private static StepResult Fail(string id, string title, Exception ex, string hint) =>
        new(id, title, StepStatus.Failed, ex.Message, hint);
}
