/*
 * Keeps the invoice counter and previous-invoice hash in one indented JSON file per VAT and
 * environment, found through ZatcaPaths under the output root. The work is synchronous, and
 * results are wrapped in completed tasks.
 */
using ZatcaPhase2.Config;

using ZatcaPhase2.Models;

using System.Text.Json;



namespace ZatcaPhase2.Services;



/// <summary>JSON file store for the invoice counter and previous invoice hash.</summary>

public sealed class FileZatcaStateStore : IZatcaStateStore

{

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly string _outputRoot;



    public FileZatcaStateStore(string outputRoot) => _outputRoot = outputRoot;



    public Task<ZatcaState> GetStateAsync(string vatNumber, string environment)

    {

        var paths = Paths(vatNumber, environment);

        if (File.Exists(paths.StateJson))

        {

            var s = JsonSerializer.Deserialize<ZatcaState>(File.ReadAllText(paths.StateJson));

            if (s is not null) return Task.FromResult(s);

        }

        // With no file, or one that deserialises to null, a fresh state starts the counter at 1
        // using the VAT and environment as ZatcaPaths holds them.
        return Task.FromResult(new ZatcaState

        {

            VatNumber = paths.Vat,

            Environment = paths.Env,

            CurrentIcv = 1,

            PreviousInvoiceHash = Hashing.Base64OfHexSha256("0") // hash of "0": ZATCA Start value for the first invoice

        });

    }



    public Task SaveStateAsync(ZatcaState state)

    {

        var paths = Paths(state.VatNumber, state.Environment);

        // Writing a temp file and then overwrite-moving it keeps the previous state file whole if
        // serialisation or writing fails.
        var tmp = paths.StateJson + ".tmp";

        File.WriteAllText(tmp, JsonSerializer.Serialize(state, JsonOpts));

        File.Move(tmp, paths.StateJson, true);

        return Task.CompletedTask;

    }



    private ZatcaPaths Paths(string vat, string env) =>

        new(_outputRoot, ZatcaEnvironmentExtensions.Parse(env), vat);

}
