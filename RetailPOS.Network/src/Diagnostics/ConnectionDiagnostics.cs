using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.SqlClient;

namespace RetailPOS.Network.Diagnostics;

/// <summary>
/// Outcome of one diagnostic stage.
/// </summary>
public enum DiagStatus
{
    Ok = 0,
    Failed = 1,
    Skipped = 2,
}

/// <summary>Network operations used by <see cref="ConnectionDiagnostics"/>;
/// substitutable so the stages can be tested without a live server.</summary>
public interface IDiagNet
{
    Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken ct);
    Task<bool> TcpOpenAsync(IPAddress ip, int port, int timeoutMs, CancellationToken ct);
    Task<int?> BrowserLookupAsync(IPAddress ip, string instance, int timeoutMs, CancellationToken ct);
}

/// <summary>Opening a SQL Server connection, as used by
/// <see cref="ConnectionDiagnostics"/>; substitutable for tests.</summary>
public interface IDiagSql
{
    Task<SqlOpenResult> OpenAsync(string connectionString, CancellationToken ct);
}

/// <summary>
/// The step-by-step connection check behind a "Test" button. A failure always
/// comes back as a plain statement plus a fix. <br/>
/// It answers in order - the first failing stage says what to do about that
/// one: <br/>
/// 1. the name is found (or is an IP address) <br/>
/// 2. the SQL Server port answers
/// (for a named instance, discovery via the SQL Server <b>Browser</b>
/// service on UDP 1434; otherwise a direct TCP connect) <br/>
/// 3. a login attempt against master <br/>
/// 4. that the named database opens with the same login. <br/>
/// Each stage reports: what was tested, whether it succeeded, and - on failure -
/// what to do next. <br/>
/// Nothing here writes configuration or changes the server. Network and SQL
/// helpers are substitutable so the stages are testable without a live server.
/// </summary>
public sealed class ConnectionDiagnostics
{
    private readonly IDiagNet _net;
    private readonly IDiagSql _sql;

    public ConnectionDiagnostics(IDiagNet? net = null, IDiagSql? sql = null)
    {
        // A missing network or SQL helper falls back to the real implementation, so callers pass
        // one only to substitute it in tests.
        _net = net ?? new RealDiagNet();
        _sql = sql ?? new RealDiagSql();
    }

    /// <summary>
    /// Runs the stages and returns them as a list, in order, each with a
    /// <see cref="DiagStatus"/>, a message, and on failure a fix
    /// sentence - everything up to the point of failure is reported as
    /// <see cref="DiagStatus.Ok"/>, and the rest as
    /// <see cref="DiagStatus.Skipped"/>.
    /// </summary>
    public async Task<List<DiagStage>> RunAsync(DiagTarget t, int timeoutMs = 4000, CancellationToken ct = default)
    {
        var stages = new List<DiagStage>();

        // ---- Stage 1: the name (or a literal IP address) is found. --
        var looksLikeIp = IPAddress.TryParse(t.Host, out var literal);
        // Every path below either assigns ip or returns, so Stage 2 always has an address.
        IPAddress ip;
        if (looksLikeIp)
        {
            ip = literal!;
            stages.Add(new DiagStage("name", "Server name / address", DiagStatus.Ok,
                $"{t.Host} is an IP address."));
        }
        else
        {
            // The real resolver returns an empty list instead of throwing on a DNS failure, so a
            // lookup error is reported the same way as an unknown name.
            var resolved = await _net.ResolveAsync(t.Host, ct);
            if (resolved.Count == 0)
            {
                stages.Add(new DiagStage("name", "Server name / address", DiagStatus.Failed,
                    $"This PC cannot find a computer called \"{t.Host}\".",
                    "Check the spelling, or use the server's IP address; make sure both PCs are on the " +
                    "same network/Wi-Fi/cable and use \"Find the server\"."));
                AddSkipped(stages, "port", "login", "database");
                return stages;
            }
            // Only the first address is tested; the others the name resolves to are never tried.
            ip = resolved[0];
            stages.Add(new DiagStage("name", "Server name / address", DiagStatus.Ok,
                $"{t.Host} is {ip}."));
        }

        // ---- Stage 2: the SQL Server port answers. ------------
        var port = t.Port;
        // An explicit port always wins; the Browser is asked only when there is no port but there
        // is an instance name.
        if (port is null && !string.IsNullOrWhiteSpace(t.InstanceName))
        {
            port = await _net.BrowserLookupAsync(ip, t.InstanceName!, timeoutMs, ct);
            // Null covers no reply, a timeout, and a reply that has no tcp entry.
            if (port is null)
            {
                stages.Add(new DiagStage("port", "SQL Server port", DiagStatus.Failed,
                    $"No answer from SQL Server Browser for instance \"{t.InstanceName}\" (UDP 1434).",
                    "On the server PC run \"Prepare this PC as the server\" (it starts the Browser and " +
                    "opens the firewall), or type the fixed port number (normally 1433)."));
                AddSkipped(stages, "login", "database");
                return stages;
            }
        }
        port ??= 1433; // no port and no instance: the default TCP 1433
        // The raw TCP check comes before any login, so a closed port is reported as a port problem
        // rather than a confusing login error.
        if (!await _net.TcpOpenAsync(ip, port.Value, timeoutMs, ct))
        {
            stages.Add(new DiagStage("port", "SQL Server port", DiagStatus.Failed,
                $"{ip}:{port} does not answer.",
                "Is the server PC on? On the server run \"Prepare this PC as the server\" (enables " +
                "TCP/IP, fixes the port and opens the firewall). Also check this PC and the server are on " +
                "the same network."));
            AddSkipped(stages, "login", "database");
            return stages;
        }
        stages.Add(new DiagStage("port", "SQL Server port", DiagStatus.Ok, $"{ip}:{port} answers."));

        // ---- Stage 3: a login attempt (18456 means "wrong login"). -
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = $"tcp:{ip},{port}",
            InitialCatalog = "master",
            TrustServerCertificate = true,
            ConnectTimeout = Math.Max(3, timeoutMs / 1000),
            Pooling = false,
        };
        if (t.UseWindowsAuth)
            builder.IntegratedSecurity = true;
        else
        {
            // A null user or password becomes an empty string, so the login is still attempted and
            // reported.
            builder.UserID = t.User ?? "";
            builder.Password = t.Password ?? "";
        }

        // The first login goes to master, so a bad login is told apart from a missing database.
        // Pooling is off above, so each open is a fresh login. ConnectTimeout is in seconds with a
        // floor of 3: 4000 ms gives 4 s, and 1500 ms gives 3 s.
        var login = await _sql.OpenAsync(builder.ConnectionString, ct);
        if (!login.Ok)
        {
            stages.Add(new DiagStage("login", "SQL login", DiagStatus.Failed,
                Explain(login), LoginFix(login)));
            AddSkipped(stages, "database");
            return stages;
        }
        stages.Add(new DiagStage("login", "SQL login", DiagStatus.Ok, "The login was accepted."));

        // ---- Stage 4: the database opens. A config that pointed at a
        // ---- database that does not exist yet passes the login check but
        // ---- still cannot connect the till, so it is checked separately.
        builder.InitialCatalog = t.Database;
        // Only the catalog changes; the credentials, address and timeout stay the same as the
        // login that just passed.
        var db = await _sql.OpenAsync(builder.ConnectionString, ct);
        stages.Add(db.Ok
            ? new DiagStage("database", "Database", DiagStatus.Ok, $"Database {t.Database} opens.")
            : new DiagStage("database", "Database", DiagStatus.Failed,
                Explain(db),
                "The login works but cannot use this database. On the server PC run \"Prepare this PC as " +
                "the server\" (it creates the database and gives the app login access)."));
        return stages;
    }

    // -------------- helpers -------------------------

    private static void AddSkipped(List<DiagStage> s, params string[] ids)
    {
        // Any id other than "port" or "login" gets the "Database" title.
        foreach (var id in ids)
            s.Add(new DiagStage(id, id switch
            {
                "port" => "SQL Server port",
                "login" => "SQL login",
                _ => "Database",
            }, DiagStatus.Skipped,
                "Not tested because an earlier step failed."));
    }

    /// <summary>Plain words about why a stage failed.</summary>
    public static string Explain(SqlOpenResult r) => r.ErrorNumber switch
    {
        -1 or 2 or 53 => "SQL Server could not be reached.",
        18456 => "SQL Server refused the user name or password.",
        18451 or 18452 => "SQL Server does not accept this kind of login (mixed mode may be off).",
        4060 => "The login is valid but is not allowed into this database (or the database does not exist).",
        233 => "The connection was closed by SQL Server while logging in.",
        -2 or 258 => "SQL Server did not answer in time.",
        _ => r.Message ?? "Unknown error.",
    };

    /// <summary>
    /// 4060 and -1, 2 and 53 have no fix of their own here and get the general advice. 233 shares
    /// the timeout advice but has its own explanation.
    /// </summary>
    private static string LoginFix(SqlOpenResult r) => r.ErrorNumber switch
    {
        18456 => "Check the user name and password (or apply the pairing code again). If it keeps failing, " +
                 "run \"Prepare this PC as the server\" again on the server; it resets the app login.",
        18451 or 18452 => "On the server PC run \"Prepare this PC as the server\" - it switches SQL Server to mixed mode.",
        -2 or 258 or 233 => "The server is busy or blocking the connection; try again, and check the firewall on the server.",
        _ => "Run \"Prepare this PC as the server\" on the server PC, then test again.",
    };

    // ------------- the SQL Server Browser protocol (testable codec) --

    /// <summary>Build the SQL Server Browser "give me the port for an
    /// instance" request: a 0x04 byte, the instance name as ASCII, and
    /// a closing nul.</summary>
    public static byte[] BuildBrowserRequest(string instance)
        => Encoding.ASCII.GetBytes(instance).Prepend((byte)4).Append((byte)0).ToArray();

    /// <summary>Parse a Browser answer (0x05 + a 2-byte length + a
    /// semicolon-separated key/value text) and give the TCP port under a
    /// case-insensitive "tcp" key, or null if this reply is not for a TCP
    /// instance.</summary>
    public static int? ParseBrowserReply(byte[] data)
    {
        // A valid reply starts with 0x05 followed by a 2-byte length. The length is not read, so
        // the text is taken from offset 3 to the end of the buffer.
        if (data.Length < 4 || data[0] != 0x05) return null;
        // Splitting on ';' gives alternating keys and values. For example,
        // "...;InstanceName;SHOP;tcp;1433;;" yields 1433. The loop stops one short so text[i + 1]
        // always exists.
        var text = Encoding.ASCII.GetString(data, 3, data.Length - 3).Split(';');
        for (int i = 0; i < text.Length - 1; i++)
            if (text[i].Equals("tcp", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(text[i + 1], out var port))
                return port;
        // No tcp entry, for example an instance reachable only by named pipes, gives null.
        return null;
    }

    // -------------- the real network operations behind the net seam --------

    private sealed class RealDiagNet : IDiagNet
    {
        public async Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken ct)
        {
            try
            {
                var all = await Dns.GetHostAddressesAsync(host, ct);
                // Only IPv4 addresses are kept, so a name with only IPv6 addresses counts as not
                // found.
                return all.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
            }
            catch { return Array.Empty<IPAddress>(); }
        }

        public async Task<bool> TcpOpenAsync(IPAddress ip, int port, int timeoutMs, CancellationToken ct)
        {
            using var tcp = new TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends the connect on either the timeout or the caller's token. Both
            // end up as false, not as an exception.
            cts.CancelAfter(timeoutMs);
            try
            {
                await tcp.ConnectAsync(ip, port, cts.Token);
                return true;
            }
            catch { return false; }
        }

        public async Task<int?> BrowserLookupAsync(IPAddress ip, string instance, int timeoutMs, CancellationToken ct)
        {
            // An IPv4 socket matches the IPv4-only name resolution above.
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            var request = BuildBrowserRequest(instance);
            // Only the receive is bound by the timeout; the send is not.
            await udp.SendAsync(request, request.Length, new IPEndPoint(ip, 1434));
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeoutMs);
            try
            {
                // The first datagram that arrives is the one parsed.
                var reply = await udp.ReceiveAsync(cts.Token);
                return ParseBrowserReply(reply.Buffer);
            }
            catch { return null; }
        }
    }

    // ------------- the SQL Server login/database test behind the sql seam --

    private sealed class RealDiagSql : IDiagSql
    {
        public async Task<SqlOpenResult> OpenAsync(string connectionString, CancellationToken ct)
        {
            try
            {
                // The connection is disposed right after opening; only whether the open succeeded
                // matters.
                await using var c = new SqlConnection(connectionString);
                await c.OpenAsync(ct);
                return new SqlOpenResult(true, null, "");
            }
            catch (SqlException ex)
            {
                // The SQL error number is what Explain and LoginFix switch on.
                return new SqlOpenResult(false, ex.Number, ex.Message);
            }
            catch (Exception ex)
            {
                // A non-SQL failure has no number, so Explain falls back to the exception message.
                return new SqlOpenResult(false, null, ex.Message);
            }
        }
    }
}
