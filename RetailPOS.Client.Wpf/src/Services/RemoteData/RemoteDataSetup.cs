using Microsoft.EntityFrameworkCore;
using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Infrastructure.RemoteData;

namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>Enrolling a shop machine and inviting a laptop: enrols, binds the shop database to the group, and
/// on the shop side seals the invitation — hub address, pairing code and key — under a passphrase.</summary>
public static class RemoteDataSetup
{
    /// <summary>
    /// The prefix is also the AAD of the seal. Changing it makes every invitation already issued
    /// fail to open.
    /// </summary>
    const string InvitePrefix = "BQINVITE1.";
    /// <summary>
    /// The count is not stored in the invitation, so sealing and opening must use the same value.
    /// </summary>
    const int Iterations = 210_000;

    // Explains a copy that cannot be decrypted.
    public const string KeyMismatchMessage =
        "The shop PC is sending data this laptop cannot open: it has another database open, or it joined the " +
        "hub again. Check the shop PC's Remote Data Entry screen, then make a new invitation there and join with it here.";

    public static string AppVersion => typeof(RemoteDataSetup).Assembly.GetName().Version?.ToString() ?? "";

    // ---------------------------------------------------------------- shop side

    /// <summary>Enrols this shop PC with a code from the hub, then binds its database to the group.
    /// Refuses a code that is not a shop code.</summary>
    public static async Task<RemoteShopConfig> EnrolShopAsync(
        RetailPosDbContext db, string hubUrl, string code, string label,
        Func<string, string?, IHubApi>? hubFactory = null, CancellationToken ct = default)
    {
        hubUrl = HubClient.NormalizeUrl(hubUrl);
        var hub = (hubFactory ?? ((u, t) => new HubClient(u, t)))(hubUrl, null);
        // The code is trimmed and upper-cased, so pasted spacing and lower case still match.
        var r = await hub.EnrolAsync(code.Trim().ToUpperInvariant(), label, AppVersion, ct);
        if (r.Kind != "shop")
            throw new InvalidOperationException("This code is for a remote laptop. Use an enrolment code made in the hub panel for the shop PC.");
        var cfg = new RemoteShopConfig
        {
            HubUrl = hubUrl, Token = r.Token!, ShopId = r.Shop.Id, ShopName = r.Shop.Name, DeviceId = r.DeviceId,
        };
        // Bind only after enrolment succeeded: a refused code leaves the database and copy state alone.
        await ShopDataAgent.BindDatabaseAsync(db, cfg, ct);
        RemoteDataStore.SaveShop(cfg);
        // Forget the local copy state.
        try { File.Delete(RemoteDataStore.CopyStateFile); } catch { }
        return cfg;
    }

    /// <summary>Makes a new invitation: a pairing code at the hub, labelled with the cashier it will act as,
    /// plus the copy key, all sealed under the passphrase. Refused when the database check reports a problem.</summary>
    public static async Task<string> InviteLaptopAsync(
        RetailPosDbContext db, RemoteShopConfig shop, int userId, string userName, string? laptopName, string passphrase,
        Func<string, string?, IHubApi>? hubFactory = null, CancellationToken ct = default)
    {
        // The passphrase is trimmed here and in both SealInvite and OpenInvite, so outer spaces
        // neither count toward the 8 nor change the key.
        if (passphrase.Trim().Length < 8) throw new ArgumentException("Choose a passphrase of at least 8 characters.");
        var (key, problem) = await ShopDataAgent.CheckDatabaseAsync(db, shop, ct);
        // A null key means the check found a problem, and its message is thrown as given.
        if (key is null) throw new InvalidOperationException(problem);
        var hub = (hubFactory ?? ((u, t) => new HubClient(u, t)))(shop.HubUrl, shop.Token);
        var label = ShopDataAgent.BoundLabel(userId, userName, laptopName);
        // The label is cut to at most 150 characters before it reaches the hub.
        var pairing = await hub.CreatePairingCodeAsync(label.Length > 150 ? label[..150] : label, ct);
        var invite = new LaptopInvite
        {
            HubUrl = shop.HubUrl, Code = pairing.Code, ShopId = shop.ShopId, ShopName = shop.ShopName,
            Key = key.ToBase64(), UserId = userId, UserName = userName, ExpiresAt = pairing.ExpiresAt,
        };
        return SealInvite(invite, passphrase);
    }

    /// <summary>Seals an invitation as one paste-able line of text.</summary>
    public static string SealInvite(LaptopInvite invite, string passphrase)
    {
        // A fresh salt gives a fresh key for every invitation. Sealing the same invite twice gives
        // two different texts.
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        var key = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            System.Text.Encoding.UTF8.GetBytes(passphrase.Trim()), salt, Iterations,
            System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);
        var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(invite);
        // GCM output is as long as its input; the 16-byte tag is kept separately.
        var cipher = new byte[json.Length];
        var tag = new byte[16];
        using (var gcm = new System.Security.Cryptography.AesGcm(key, 16))
            gcm.Encrypt(nonce, json, cipher, tag, System.Text.Encoding.ASCII.GetBytes(InvitePrefix));
        // salt · nonce · tag · ciphertext — the prefix is unencrypted but authenticated (it is the AAD).
        return InvitePrefix + Convert.ToBase64String(salt.Concat(nonce).Concat(tag).Concat(cipher).ToArray());
    }

    /// <summary>Opens a sealed invitation. A wrong passphrase raises UnauthorizedAccessException.</summary>
    public static LaptopInvite OpenInvite(string text, string passphrase)
    {
        // All whitespace is removed, so line breaks added while pasting do no harm. Null becomes
        // empty and fails the prefix check.
        text = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (!text.StartsWith(InvitePrefix, StringComparison.Ordinal))
            throw new FormatException("This is not a laptop invitation from a shop PC.");
        // A truncated text either fails to decode or decodes too short.
        byte[] raw;
        try { raw = Convert.FromBase64String(text[InvitePrefix.Length..]); }
        catch (FormatException) { throw new FormatException("The invitation text is incomplete. Copy all of it again."); }
        // 16 salt + 12 nonce + 16 tag = 44 bytes. Two more bytes allow for the shortest JSON
        // object, "{}".
        if (raw.Length < 46)
            throw new FormatException("The invitation text is incomplete. Copy all of it again.");
        var salt = raw[..16]; var nonce = raw[16..28]; var tag = raw[28..44]; var cipher = raw[44..];
        var key = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            System.Text.Encoding.UTF8.GetBytes((passphrase ?? "").Trim()), salt, Iterations,
            System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        var json = new byte[cipher.Length];
        try
        {
            using var gcm = new System.Security.Cryptography.AesGcm(key, 16);
            gcm.Decrypt(nonce, cipher, tag, json, System.Text.Encoding.ASCII.GetBytes(InvitePrefix));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Any edited or corrupted text also fails the tag check and gets this same passphrase
            // message.
            throw new UnauthorizedAccessException("The passphrase does not match this invitation.");
        }
        return System.Text.Json.JsonSerializer.Deserialize<LaptopInvite>(json)!;
    }

    // ---------------------------------------------------------------- laptop side

    /// <summary>Joins with the code from a decrypted invitation and stores the group configuration. The inactive
    /// flag stays until the first copy is built.</summary>
    public static async Task<RemoteLaptopConfig> JoinAsync(
        LaptopInvite invite, string? laptopName, Func<string, string?, IHubApi>? hubFactory = null,
        CancellationToken ct = default)
    {
        var hub = (hubFactory ?? ((u, t) => new HubClient(u, t)))(HubClient.NormalizeUrl(invite.HubUrl), null);
        var r = await hub.EnrolAsync(invite.Code, laptopName, AppVersion, ct);
        if (r.Kind != "remote")
            throw new InvalidOperationException("This code is for a shop PC, not a laptop.");
        // Both checks run before DeleteLaptop, so a refused code leaves the previous copy and
        // configuration in place.
        if (r.Shop.Id != invite.ShopId)
            throw new InvalidOperationException("The code and the invitation are for different shops.");
        // A fresh join starts a fresh copy: the previous one goes.
        RemoteDataStore.DeleteLaptop();
        var cfg = new RemoteLaptopConfig
        {
            HubUrl = HubClient.NormalizeUrl(invite.HubUrl), Token = r.Token!, ShopId = r.Shop.Id, ShopName = r.Shop.Name,
            DeviceId = r.DeviceId, Key = invite.Key, UserId = invite.UserId, UserName = invite.UserName, Active = false,
        };
        RemoteDataStore.SaveLaptop(cfg);
        return cfg;
    }

    /// <summary>Builds the laptop's first copy of the shop data, then marks the configuration active.</summary>
    public static async Task<PullResult> BuildCopyAsync(
        RemoteLaptopConfig cfg, Func<string, string?, IHubApi>? hubFactory = null, CancellationToken ct = default)
    {
        var hub = (hubFactory ?? ((u, t) => new HubClient(u, t)))(cfg.HubUrl, cfg.Token);
        // A wrong key shows up as a CryptographicException while pulling, which is reported as
        // KeyMismatchMessage.
        var replica = new CopyReplica(RemoteDataStore.CopyDatabase, CopyKey.FromBase64(cfg.Key), cfg.ShopId);
        await replica.EnsureSchemaAsync(ct);
        PullResult r;
        try { r = await replica.PullAsync(hub, ct); }
        catch (System.Security.Cryptography.CryptographicException)
        {
            throw new InvalidOperationException(KeyMismatchMessage);
        }
        if (r.ModelMismatch)
            throw new InvalidOperationException("The shop PC runs another version of the program. Update both to the same version, then try again.");
        // A cursor still at zero means the shop PC has sent nothing yet; the copy stays inactive.
        if (await replica.CursorAsync(ct) == 0)
            throw new InvalidOperationException("The shop PC has not sent its data yet. Keep the shop PC open and online for a few minutes, then try again.");
        // Any throw above leaves Active false. Only a pull with a cursor above zero switches the
        // copy on.
        cfg.Active = true;
        RemoteDataStore.SaveLaptop(cfg);
        return r;
    }

    /// <summary>Switches an enrolled laptop's document entry back to its own database; the group stays joined.</summary>
    public static void SwitchLaptopOff()
    {
        var cfg = RemoteDataStore.LoadLaptop();
        if (cfg is null) return;
        cfg.Active = false;
        RemoteDataStore.SaveLaptop(cfg);
    }

    /// <summary>Switches back to the shop data copy, when a copy exists.</summary>
    public static void SwitchLaptopOn()
    {
        var cfg = RemoteDataStore.LoadLaptop();
        // Does nothing without a configuration or an existing copy file.
        if (cfg is null || !File.Exists(RemoteDataStore.CopyDatabase)) return;
        cfg.Active = true;
        RemoteDataStore.SaveLaptop(cfg);
    }

    /// <summary>Connection string of the laptop's copy database.</summary>
    public static string CopyConnectionString =>
        "Data Source=" + RemoteDataStore.CopyDatabase;
}
