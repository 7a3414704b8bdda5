using System.Globalization;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.RemoteData;

// The branch's half of the copy: turn the local tables into page puts and deletes and
// send them to the Hub.
public sealed record PublishResult(int PagesSent, int PagesDeleted, int TablesRead,
                                   bool WasReset, long Bytes);

public sealed class CopyPublisher
{
    // A batch is flushed once its sealed pages reach this many bytes, or BatchPages
    // pages, so each request body stays bounded.
    private const int BatchBytes = 1_500_000;
    private const int BatchPages = 300;

    private readonly IHubApi _hub;
    private readonly CopyKey _key;
    private readonly string _shopId;

    public CopyPublisher(IHubApi hub, CopyKey key, string shopId)
    {
        _hub = hub; _key = key; _shopId = shopId;
    }

    // Publishes changes, or — with tables == null — everything. A change of model or key,
    // or a Hub generation other than ours, means the Hub must start a fresh generation
    // before pages arrive.
    //
    // save is handed the state after each flushed batch. That flush is the only durable
    // record of where the Hub is, so the caller persists there.
    public async Task<PublishResult> PublishAsync(DbContext db, CopyState state,
        IReadOnlyCollection<string>? tables, int? hubGeneration,
        Action<CopyState>? save = null, CancellationToken ct = default)
    {
        var catalog = CopyCatalog.For(db);

        bool reset = false;
        // Generation 0 means none yet, or a stale one dropped after a "generation" error. A null
        // hubGeneration skips the Hub comparison.
        if (state.Generation == 0 || state.Model != catalog.ModelHash
            || state.KeyFingerprint != _key.Fingerprint || hubGeneration is { } g && g != state.Generation)
        {
            // The saved pages belong to the old generation: drop them and send
            // everything again under the new one.
            state.Generation = await _hub.ResetPagesAsync(catalog.ModelHash, ct);
            state.Model = catalog.ModelHash;
            state.KeyFingerprint = _key.Fingerprint;
            state.Pages.Clear();
            // Saved at once, so a crash before the first batch cannot pair old page hashes with
            // the new generation.
            save?.Invoke(state);
            // A reset always becomes a full publish, which includes the deletes for tables gone
            // from the catalog.
            tables = null;
            reset = true;
        }

        // Requested names that are not in the catalog are ignored.
        var wanted = tables is null
            ? catalog.Tables
            : catalog.Tables.Where(t => tables.Contains(t.Name, StringComparer.OrdinalIgnoreCase)).ToList();

        var put = new List<(string Table, int Page, byte[] Envelope)>();
        var putHashes = new List<(string Key, string Hash)>();
        var del = new List<(string Table, int Page)>();
        int sent = 0, deleted = 0;
        long bytes = 0, batchBytes = 0;

        async Task Flush()
        {
            // No request is sent for an empty batch, so the final flush may do nothing.
            if (put.Count == 0 && del.Count == 0) return;
            try
            {
                await _hub.PutPagesAsync(state.Generation, catalog.ModelHash, put, del, ct);
            }
            catch (HubException ex) when (ex.Code == "generation")
            {
                // Another writer for this shop reset underneath us: ours is stale. 0 forces
                // the next cycle to start over rather than keep failing on a dead number.
                state.Generation = 0;
                save?.Invoke(state);
                throw;
            }
            // Only what the Hub acknowledged. This runs after the send, so a throw above
            // leaves the state without this batch, and the next cycle resends it.
            foreach (var (k, h) in putHashes) state.Pages[k] = h;
            foreach (var (table, page) in del) state.Pages.Remove(CopyState.Key(table, page));
            sent += put.Count;
            deleted += del.Count;
            put.Clear(); putHashes.Clear(); del.Clear();
            batchBytes = 0;
            save?.Invoke(state);
        }

        foreach (var t in wanted)
        {
            ct.ThrowIfCancellationRequested();
            // Page indexes this read produced for the table; a stored page not in here is deleted.
            var seen = new HashSet<int>();

            await CopyReader.ReadTableAsync(db, t, async page =>
            {
                seen.Add(page.Page);
                var key = CopyState.Key(t.Name, page.Page);
                // The hash comes from the canonical page, not the envelope, so unchanged pages are
                // never sealed.
                var hash = CopyPage.Hash(page.Canonical());

                // A page already sent and byte-identical needs no replacing — that is
                // what makes this cheap when little has changed.
                if (state.Pages.TryGetValue(key, out var old) && old == hash) return;

                var env = _key.SealPage(_shopId, page, out _);
                put.Add((t.Name, page.Page, env));
                putHashes.Add((key, hash));
                bytes += env.Length; batchBytes += env.Length;
                // put spans tables, so one batch can mix pages from several.
                if (batchBytes >= BatchBytes || put.Count >= BatchPages) await Flush();
            }, ct);

            // What is left over is deletes: pages that had rows and now have none.
            var prefix = t.Name + "|";
            // The prefix carries the "|", so table "Sale" does not claim the keys of "SaleLine".
            foreach (var k in state.Pages.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            {
                var page = int.Parse(k.AsSpan(prefix.Length), NumberStyles.Integer);
                if (!seen.Contains(page)) del.Add((t.Name, page));
            }
            // Otherwise deletes ride along with the next batch or the final flush.
            if (del.Count >= BatchPages) await Flush();
        }

        // A full publish also removes pages whose table has gone from the catalog entirely.
        if (tables is null)
        {
            var known = catalog.Tables.Select(t => t.Name + "|").ToList();
            foreach (var k in state.Pages.Keys.Where(k => !known.Any(n => k.StartsWith(n, StringComparison.Ordinal))).ToList())
            {
                // Splits at the last "|", so "Orders|12" gives ("Orders", 12).
                var i = k.LastIndexOf('|');
                del.Add((k[..i], int.Parse(k.AsSpan(i + 1), NumberStyles.Integer)));
            }
        }

        await Flush();
        state.LastPublishUtc = DateTime.UtcNow;
        // Also set after a reset, since a reset forces a full publish.
        if (tables is null) state.LastFullUtc = DateTime.UtcNow;
        save?.Invoke(state);
        // TablesRead counts tables requested and in the catalog, including ones that sent nothing.
        return new PublishResult(sent, deleted, wanted.Count, reset, bytes);
    }
}
