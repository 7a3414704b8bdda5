/*
 * Covers the client's local-network code without anything leaving the machine. It tests a beacon
 * responder and the locator that finds a known server by device id, and pairing codes encrypted
 * under a passphrase. It also tests a dry run of the SQL Server preparation steps against a fake
 * system admin, and connection diagnostics against fake network and SQL probes. The fakes
 * implement the interfaces the real code calls and record what they were asked, so tests can check
 * that a dry run writes nothing, connects to no SQL Server and runs only query commands.
 */
using System.Net;
using RetailPOS.Network.Diagnostics;
using RetailPOS.Network.Discovery;
using RetailPOS.Network.Pairing;
using RetailPOS.Network.ServerSetup;

namespace RetailPOS.Tests.Network;

public class NetworkTests
{
    [Fact]
    public async Task BeaconResponderAnswersAndTheLocatorConfirmsTheDeviceId()
    {
        // The responder builds its answer from this delegate on each query. Port 0 lets the OS
        // pick a free port, read back through responder.Port.
        using var responder = new BeaconResponder(() => new DiscoveryProtocol.Beacon
        {
            DeviceId = "dev-1", ShopId = "shop-1", SqlPort = 1444, Addresses = new[] { "127.0.0.1" },
        }, port: 0);
        Assert.True(responder.Start());
        var locator = new ServerLocator(new LoopbackBeacon(new BeaconClient(responder.Port)));

        // The known server's last IP answers with the matching device id, so the locator succeeds
        // on its LastIp method and returns that beacon's SQL port.
        var found = await locator.LocateAsync(new KnownServer("dev-1", null, "127.0.0.1", "shop-1", 1444, null));
        Assert.True(found.Found);
        Assert.Equal(LocateMethod.LastIp, found.Method);
        Assert.Equal("127.0.0.1", found.Ip);
        Assert.Equal(1444, found.Beacon!.SqlPort);

        // The same address answering with another device id is not the server, at any step.
        var other = await locator.LocateAsync(new KnownServer("dev-2", null, "127.0.0.1", "shop-1", 1444, null), 300);
        // Every method reaches the same loopback responder, and each answer carries dev-1 rather
        // than dev-2, so none of them counts as found.
        Assert.False(other.Found);
        Assert.Equal(LocateMethod.None, other.Method);
        // A query for another shop gets no answer.
        Assert.Null(await new BeaconClient(responder.Port).QueryAsync(IPAddress.Loopback, "shop-2", 300));
    }

    /// <summary>The locator's broadcast step asks loopback instead, so nothing leaves this machine.</summary>
    private sealed class LoopbackBeacon(BeaconClient inner) : IBeaconQuery
    {
        /// <summary>
        /// The null-forgiving operator lets a missing answer pass through as null despite the
        /// non-nullable return type.
        /// </summary>
        public async Task<DiscoveryProtocol.Beacon> QueryAsync(IPAddress address, string shopId, int timeoutMs, CancellationToken ct = default)
            => (await inner.QueryAsync(address, shopId, timeoutMs, ct))!;

        /// <summary>
        /// A broadcast becomes one loopback query, giving a list of zero or one beacon.
        /// </summary>
        public async Task<IReadOnlyList<DiscoveryProtocol.Beacon>> BroadcastAsync(string shopId, int timeoutMs, CancellationToken ct = default)
            => await inner.QueryAsync(IPAddress.Loopback, shopId, timeoutMs, ct) is { } b ? new[] { b } : Array.Empty<DiscoveryProtocol.Beacon>();
    }

    [Fact]
    public void PairingCodeRoundTripsAndFailsAfterItsTwentyFourHours()
    {
        var package = new PairingPackage { ShopId = "shop-1", ServerDeviceId = "dev-1", SqlLogin = "retailpos_app", SqlPassword = PasswordGenerator.Generate(24) };
        var passphrase = PasswordGenerator.GeneratePassphrase();
        var code = PairingCodec.Encrypt(package, passphrase);

        // Typed in lower case with a stray space, the passphrase still opens the code.
        var back = PairingCodec.Decrypt(code, " " + passphrase.ToLowerInvariant(), DateTime.UtcNow.AddHours(23));
        // Decrypting 23 hours after creation is inside the code's lifetime, and the round trip
        // keeps the device id, login and password.
        Assert.Equal((package.ServerDeviceId, package.SqlLogin, package.SqlPassword), (back.ServerDeviceId, back.SqlLogin, back.SqlPassword));

        // At 24 hours and one minute the same code is refused as expired.
        Assert.Contains("expired", Assert.Throws<PairingException>(() => PairingCodec.Decrypt(code, passphrase, DateTime.UtcNow.AddHours(24).AddMinutes(1))).Message);
        // With no time passed, a wrong passphrase fails with a message naming the passphrase
        // rather than expiry.
        Assert.Contains("passphrase", Assert.Throws<PairingException>(() => PairingCodec.Decrypt(code, "WRONG-PHRASE")).Message);
    }

    [Fact]
    public async Task ServerPrepareDryRunListsItsStepsAndChangesNothing()
    {
        // The fake registry lists one SQL Express instance with TCP disabled, so the steps after
        // the initial checks each find something to change.
        var sys = new FakeSystem();
        var preparer = new ServerPreparer(sys, new NoSql());
        var announced = new List<StepResult>();
        // Each completed step is announced through the event, and the announced list must equal
        // the outcome's steps in the same order.
        preparer.StepCompleted += announced.Add;

        var outcome = await preparer.RunAsync(new ServerPrepareOptions { InstanceName = "SQLEXPRESS", DryRun = true });

        // These are the step ids in run order; adding, removing or reordering a step changes this
        // list.
        Assert.Equal(new[] { "inputs", "admin", "instance", "tcp", "port", "mixed", "svc-auto", "browser", "restart", "db", "login", "fw-tcp1433", "fw-udp1434", "fw-udp47831" },
            outcome.Steps.Select(s => s.Id));
        Assert.Equal(outcome.Steps, announced);
        // The first three steps (inputs, admin, instance) only check and pass; every later step
        // reports WouldChange in the dry run.
        Assert.All(outcome.Steps.Take(3), s => Assert.Equal(StepStatus.Ok, s.Status));
        Assert.All(outcome.Steps.Skip(3), s => Assert.Equal(StepStatus.WouldChange, s.Status));
        Assert.True(outcome.Success);
        // The dry run yields no app password, makes no registry write, and runs only sc.exe qc or
        // query and netsh firewall show commands.
        Assert.Null(outcome.AppPassword);
        Assert.Empty(sys.Writes);
        Assert.Contains("sc.exe qc \"MSSQL$SQLEXPRESS\"", sys.Runs);
        Assert.All(sys.Runs, r => Assert.Matches(@"^(sc\.exe (qc|query) |netsh\.exe advfirewall firewall show )", r));
    }

    private sealed class FakeSystem : ISystemAdmin
    {
        /// <summary>
        /// Only these three registry entries exist; any other read returns null through
        /// GetValueOrDefault, and value names are listed per key.
        /// </summary>
        private const string Names = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
        private readonly Dictionary<(string Key, string Name), object> _registry = new()
        {
            [(Names, "SQLEXPRESS")] = "MSSQL16.SQLEXPRESS",
            [(@"SOFTWARE\Microsoft\Microsoft SQL Server\MSSQL16.SQLEXPRESS\MSSQLServer\SuperSocketNetLib\Tcp", "Enabled")] = 0,
            [(@"SOFTWARE\Microsoft\Microsoft SQL Server\MSSQL16.SQLEXPRESS\MSSQLServer", "LoginMode")] = 1,
        };
        public List<string> Writes { get; } = new();
        public List<string> Runs { get; } = new();

        public bool IsElevated() => true;
        public object? ReadRegistry(string subKey, string name) => _registry.GetValueOrDefault((subKey, name));
        public string[] ReadRegistryValueNames(string subKey) => _registry.Keys.Where(k => k.Key == subKey).Select(k => k.Name).ToArray();
        /// <summary>
        /// Writes record only the value name, which is enough to assert that none happened.
        /// </summary>
        public void WriteRegistryString(string subKey, string name, string value) => Writes.Add(name);
        public void WriteRegistryDword(string subKey, string name, int value) => Writes.Add(name);

        public Task<ProcessResult> RunAsync(string fileName, string arguments, CancellationToken ct = default)
        {
            Runs.Add(fileName + " " + arguments);
            // Any "qc " query reports a demand start type, so the auto-start step sees a change.
            // Every other command, including firewall show, exits 1 with no matching rules, so
            // each firewall rule looks absent.
            return Task.FromResult(arguments.StartsWith("qc ")
                ? new ProcessResult(0, "SERVICE_NAME: x\r\n        START_TYPE         : 3   DEMAND_START\r\n")
                : new ProcessResult(1, "No rules match the specified criteria."));
        }
    }

    [Fact]
    public async Task ServerPrepareReplacesASubnetOnlyFirewallRuleWhenAnyAddressIsAsked()
    {
        // SubnetRuleSystem reports every firewall rule as already present but limited to the local
        // subnet.
        var preparer = new ServerPreparer(new SubnetRuleSystem(new FakeSystem()), new NoSql());

        // LocalSubnetOnly false asks for any address, so the subnet-only rules must be replaced
        // and the firewall steps report WouldChange. With AllowVpn false and LocalSubnetOnly left
        // at its default, the existing rules suffice and report Ok.
        var open = await preparer.RunAsync(new ServerPrepareOptions { DryRun = true, LocalSubnetOnly = false });
        var kept = await preparer.RunAsync(new ServerPrepareOptions { DryRun = true, AllowVpn = false });

        Assert.All(open.Steps.Where(s => s.Id.StartsWith("fw-")), s => Assert.Equal(StepStatus.WouldChange, s.Status));
        Assert.All(kept.Steps.Where(s => s.Id.StartsWith("fw-")), s => Assert.Equal(StepStatus.Ok, s.Status));
    }

    /// <summary>Every firewall rule already stands, limited to the local subnet.</summary>
    private sealed class SubnetRuleSystem(FakeSystem inner) : ISystemAdmin
    {
        public bool IsElevated() => true;
        public object? ReadRegistry(string subKey, string name) => inner.ReadRegistry(subKey, name);
        public string[] ReadRegistryValueNames(string subKey) => inner.ReadRegistryValueNames(subKey);
        public void WriteRegistryString(string subKey, string name, string value) => inner.WriteRegistryString(subKey, name, value);
        public void WriteRegistryDword(string subKey, string name, int value) => inner.WriteRegistryDword(subKey, name, value);

        /// <summary>
        /// The rule name is the text between the first pair of double quotes in the arguments,
        /// echoed back with RemoteIP set to LocalSubnet; all other commands go to the wrapped
        /// FakeSystem.
        /// </summary>
        public Task<ProcessResult> RunAsync(string fileName, string arguments, CancellationToken ct = default)
            => arguments.StartsWith("advfirewall firewall show rule name=")
                ? Task.FromResult(new ProcessResult(0, $"Rule Name: {arguments.Split('"')[1]}\r\nRemoteIP: LocalSubnet\r\n"))
                : inner.RunAsync(fileName, arguments, ct);
    }

    private sealed class NoSql : ISqlAdminFactory
    {
        /// <summary>
        /// Any connection attempt throws, so a dry run that tried to reach SQL Server would fail
        /// its test.
        /// </summary>
        public Task<ISqlAdmin> ConnectAsync(string instanceName, SqlAdminCredentials credentials, CancellationToken ct = default)
            => throw new InvalidOperationException("A dry run must not connect to SQL Server.");
    }

    [Theory]
    [InlineData("name")]
    [InlineData("port")]
    [InlineData("login")]
    public async Task ConnectionDiagnosticsStopAtTheFirstFailedStage(string failing)
    {
        var sql = new FakeSql();
        // The fake resolver returns no addresses, so the name stage fails for a host name, while
        // the IP address passes that stage without resolution.
        var host = failing == "name" ? "till-server" : "127.0.0.1";
        var stages = await new ConnectionDiagnostics(new FakeNet(tcpOpen: failing != "port"), sql)
            .RunAsync(new DiagTarget(host, 1433, null, "RetailPOS", false, "retailpos_app", "pw"), 1000);

        // All four stages are listed in each case, and after the first failure the rest are
        // Skipped.
        Assert.Equal(new[] { "name", "port", "login", "database" }, stages.Select(s => s.Id));
        var at = stages.FindIndex(s => s.Status == DiagStatus.Failed);
        Assert.Equal(failing, stages[at].Id);
        Assert.NotNull(stages[at].Fix);
        Assert.All(stages.Take(at), s => Assert.Equal(DiagStatus.Ok, s.Status));
        Assert.All(stages.Skip(at + 1), s => Assert.Equal(DiagStatus.Skipped, s.Status));
        // The SQL probe is opened only when name and port pass, and then exactly once; the fake
        // fails it with a login error.
        Assert.Equal(failing == "login" ? 1 : 0, sql.Opens);
    }

    private sealed class FakeNet(bool tcpOpen) : IDiagNet
    {
        /// <summary>
        /// Resolution yields no addresses and the instance lookup yields no port; only the TCP
        /// check varies, following the constructor flag.
        /// </summary>
        public Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken ct) => Task.FromResult<IReadOnlyList<IPAddress>>(Array.Empty<IPAddress>());
        public Task<bool> TcpOpenAsync(IPAddress ip, int port, int timeoutMs, CancellationToken ct) => Task.FromResult(tcpOpen);
        public Task<int?> BrowserLookupAsync(IPAddress ip, string instance, int timeoutMs, CancellationToken ct) => Task.FromResult<int?>(null);
    }

    private sealed class FakeSql : IDiagSql
    {
        public int Opens { get; private set; }
        /// <summary>
        /// Counts each open and fails every one with a login-failed result, so the database stage
        /// is never reached.
        /// </summary>
        public Task<SqlOpenResult> OpenAsync(string connectionString, CancellationToken ct)
        {
            Opens++;
            return Task.FromResult(new SqlOpenResult(false, 18456, "Login failed for user 'retailpos_app'."));
        }
    }
}
