using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using RetailPOS.Infrastructure.RemoteData;

namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>
/// Seals and opens remote commands and their results. It also reads a call's arguments and
/// results by reflection.
/// </summary>
public static class RemoteCodec
{
    /// <summary>One serializer, shared by commands and results.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.General);

    /// <summary>
    /// The command, sealed for the drop. The JSON rides inside the envelope, so it is as opaque
    /// as the result.
    /// </summary>
    public static byte[] SealCommand(CopyKey key, string shopId, RemoteCommand cmd)
        => key.Seal(JsonSerializer.SerializeToUtf8Bytes(cmd, Json),
            CopyKey.CommandContext(shopId, cmd.Idem));

    /// <summary>Opens a sealed command, and insists the inside agrees with the outside.</summary>
    public static RemoteCommand OpenCommand(CopyKey key, string shopId, string idem, byte[] sealedBytes)
    {
        // The key and context come from the caller's shop and idem, so a blob filed under another
        // entry is opened against the wrong context. A JSON null body deserialises to null and is
        // refused here.
        var cmd = JsonSerializer.Deserialize<RemoteCommand>(
                      key.Open(sealedBytes, CopyKey.CommandContext(shopId, idem)), Json)
                  ?? throw new InvalidDataException("Empty entry.");

        // The envelope's idem and the command's own Idem must agree, so the queue key and the
        // command inside can never name different entries.
        if (cmd.Idem != idem)
            throw new InvalidDataException("The entry does not match its envelope.");

        return cmd;
    }

    /// <summary>The outcome, sealed - bound to the entry it answers, so one cannot be swapped under another.</summary>
    public static byte[] SealResult(CopyKey key, string shopId, string idem, RemoteResult r)
        => key.Seal(JsonSerializer.SerializeToUtf8Bytes(r, Json), CopyKey.ResultContext(shopId, idem));

    /// <summary>Opens a sealed outcome; <see langword="null"/> where it is not there, or does not open.</summary>
    public static RemoteResult? OpenResult(CopyKey key, string shopId, string idem, byte[]? sealedBytes)
    {
        // Absent and empty both mean no outcome yet, and Open is never called for them.
        if (sealedBytes is null || sealedBytes.Length == 0) return null;

        // Any failure to open or parse returns null, the same as absent, so callers cannot tell a
        // bad blob from a missing one.
        try
        {
            return JsonSerializer.Deserialize<RemoteResult>(
                key.Open(sealedBytes, CopyKey.ResultContext(shopId, idem)), Json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Captures a call's arguments as a property bag - one entry per <b>declared</b> parameter,
    /// keyed by the compiler's name for it - serialised against the declared type.
    /// </summary>
    public static Dictionary<string, JsonElement> CaptureArgs(MethodInfo method, object?[]? args)
    {
        // Ordinal keys, so parameter names match case-sensitively.
        var bag = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var parameters = method.GetParameters();

        // args is indexed by parameter position, so when non-null it must hold at least one entry
        // per declared parameter.
        for (var i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];

            // Cancellation tokens are not captured.
            if (p.ParameterType == typeof(CancellationToken)) continue;

            // Written against the declared type, so a derived argument keeps only the declared
            // type's members. Null args captures every parameter as JSON null.
            bag[p.Name!] = JsonSerializer.SerializeToElement(args is null ? null : args[i], p.ParameterType, Json);
        }

        return bag;
    }

    /// <summary>
    /// Priority order: within one argument the first name holding non-blank text wins, and earlier
    /// arguments win over later ones.
    /// </summary>
    private static readonly string[] SummaryText =
        ["Name", "SupplierName", "CustomerName", "PartyName", "Description", "Narration",
         "Title", "Reference", "ReferenceNo", "InvoiceNo", "SupplierInvoiceNo", "Notes", "Reason", "Code"];

    /// <summary>
    /// Priority order. A property value of zero is passed over for the next name.
    /// </summary>
    private static readonly string[] SummaryMoney =
        ["GrandTotal", "NetTotal", "TotalAmount", "Total", "Amount", "PaidAmount", "DebitAmount"];

    /// <summary>
    /// The one line a person keeps of an entry in hand: the party it was for and what it came
    /// to, lifted off the call's arguments.
    /// </summary>
    public static string Summarize(object?[]? args)
    {
        string? text = null;
        decimal? money = null;

        foreach (var a in args ?? [])
        {
            if (a is null or CancellationToken) continue;

            if (a is string s)
            {
                // The first non-blank string argument wins, ahead of any property text.
                if (text is null && !string.IsNullOrWhiteSpace(s)) text = s;
                continue;
            }

            if (a is decimal d)
            {
                // A bare decimal argument is kept even when it is zero, unlike the property values
                // below.
                money ??= d;
                continue;
            }

            var t = a.GetType();
            // Scalars have no properties worth reading.
            if (t.IsPrimitive || t.IsEnum || a is DateTime) continue;

            foreach (var name in SummaryText)
                if (text is null && t.GetProperty(name)?.GetValue(a) is string v && !string.IsNullOrWhiteSpace(v))
                    text = v;

            foreach (var name in SummaryMoney)
            {
                if (money is not null) break;
                if (t.GetProperty(name)?.GetValue(a) is decimal m && m != 0) money = m;
            }

            // A composite that carries its total in its lines has none of the above at its own
            // level, so the figure is taken as the sum of the lines' debits.
            if (money is null && t.GetProperty("Lines")?.GetValue(a) is System.Collections.IEnumerable lines)
            {
                decimal tally = 0;
                foreach (var line in lines)
                    if (line?.GetType().GetProperty("DebitAmount")?.GetValue(line) is decimal dr) tally += dr;
                if (tally != 0) money = tally;
            }
        }

        var sb = new StringBuilder();
        // Text over 60 characters is cut to 60 and gets "...", for 63 characters in all.
        if (text is not null) sb.Append(text.Length > 60 ? text[..60] + "..." : text);
        // Invariant culture fixes the separators on every machine. "Counter sale" with 1234.5
        // gives "Counter sale - 1,234.50". With neither part found the result is empty.
        if (money is { } amt) sb.Append(sb.Length > 0 ? " - " : "").Append(amt.ToString("#,0.00", System.Globalization.CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>
    /// Lifts the one piece of a service result the apply path needs - a head row's identity,
    /// or a document number - off whatever shape the result happens to be, without binding
    /// to any particular one.
    /// </summary>
    public static (int? Id, string? DocNo) ReadOutcome(object? result)
    {
        switch (result)
        {
            case null: return (null, null);
            case int i: return (i, null);
            // A long outside int range falls through to the primitive check and yields nothing.
            case long l when l >= int.MinValue && l <= int.MaxValue: return ((int)l, null);
            case string s: return (null, s);
        }

        var t = result.GetType();
        if (t.IsPrimitive) return (null, null);

        int? id = null;
        // First positive value in this order wins. Zero and negative ids count as none.
        foreach (var name in new[] { "Id", "InvoiceId", "PurchaseInvoiceId", "ReturnId", "VoucherId", "EntryId" })
        {
            if (id is not null) break;
            if (t.GetProperty(name)?.GetValue(result) is int v && v > 0) id = v;
        }

        string? docNo = null;
        // GetProperties promises no order, so with two matching properties either may be taken.
        foreach (var p in t.GetProperties())
        {
            if (docNo is not null) break;
            if (p.PropertyType != typeof(string)) continue;
            if (!p.Name.EndsWith("No", StringComparison.Ordinal) && !p.Name.EndsWith("Number", StringComparison.Ordinal)) continue;
            // An indexer cannot be read without index arguments.
            if (p.GetIndexParameters().Length != 0) continue;
            if (p.GetValue(result) is string v && v.Length > 0) docNo = v;
        }

        return (id, docNo);
    }
}
