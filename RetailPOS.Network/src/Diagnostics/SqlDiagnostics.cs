using Microsoft.Data.SqlClient;

namespace RetailPOS.Network.Diagnostics;

// Repeats DiagStatus in ConnectionDiagnostics.cs, whose names the diagnostics report.
#if LEGACY_DUPLICATE
public enum DiagStatus { Pass, Warn, Fail, Skipped }
#endif

/// <summary>
/// One check's outcome; Fix is optional and left null when no remedy is given.
/// </summary>
public sealed record DiagStage(string Id, string Title, DiagStatus Status, string Detail, string? Fix = null);

public sealed record DiagTarget(
    string Host,
    int? Port,
    string? InstanceName,
    string? Database,
    bool UseWindowsAuth,
    string? User,
    string? Password);

public sealed record SqlOpenResult(bool Ok, int? ErrorNumber, string Message);
