/*
 * Defines the check-in request and the signed response exchanged with the control plane. It also
 * supplies a converter that reads an enforcement state from either a number or a string and always
 * writes it back as a number. Normalize post-processes a verified response. A recognised, empty or
 * missing status leaves the payload unchanged. Any other status forces Warning and fills in the
 * hardware-mismatch message when the server sent none.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RetailPOS.Licensing;

public sealed class TolerantEnforcementStateConverter : JsonConverter<EnforcementState>
{
    public override EnforcementState Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var n))
        {
            // Numbers from 0 up to the value of Locked map straight onto the enum, while
            // out-of-range values such as -1 or 99 fall back to Warning.
            return n is >= 0 and <= (int)EnforcementState.Locked ? (EnforcementState)n : EnforcementState.Warning;
        }
        if (reader.TokenType == JsonTokenType.String)
        {
            // Case, surrounding spaces, hyphens and underscores are ignored, so "Read-Only" and "
            // read_only " both become "readonly". A null or unrecognised string yields Warning.
            return reader.GetString()?.Trim().ToLowerInvariant().Replace("-", "").Replace("_", "") switch
            {
                "active" or "ok" => EnforcementState.Active,
                "warning" => EnforcementState.Warning,
                "readonly" => EnforcementState.ReadOnly,
                "locked" => EnforcementState.Locked,
                _ => EnforcementState.Warning
            };
        }
        // Any other token, including a number too large for Int32, is skipped whole so the reader
        // stays positioned after the value, then treated as Warning.
        reader.Skip();
        return EnforcementState.Warning;
    }

    public override void Write(Utf8JsonWriter writer, EnforcementState value, JsonSerializerOptions options)
        => writer.WriteNumberValue((int)value);
}

public record CheckInRequest(
    string LicenseId,
    string DeviceFingerprint,
    string InstalledVersion,
    string MachineName,
    string WindowsVersion,
    string Nonce);

public record CheckInResponsePayload(
    string LicenseId,
    string Nonce,
    DateTime SignedAtUtc,
    EnforcementState Enforcement,
    string Message,
    DateTime? PaidUntilUtc,
    string? TargetVersion,
    string? UpdateUrl,
    string? UpdateSha256,
    string? Status = null);

public static class ControlPlaneStatus
{
    public const string DeviceMismatchMessage =
        "This licence is registered to different hardware. Please contact support so it can be re-issued for this computer.";

    public static CheckInResponsePayload Normalize(CheckInResponsePayload p)
    {
        var s = p.Status?.Trim().ToLowerInvariant();
        return s is "ok" or "active" or "locked" or "warning" or "revoked" or "overdue" or "readonly" or "read-only" or "suspended" or "" or null
            ? p
            : p with
            {
                Enforcement = EnforcementState.Warning,
                Message = string.IsNullOrWhiteSpace(p.Message) ? DeviceMismatchMessage : p.Message,
            };
    }
}
