using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>
/// The rendered outcome of one section of a report-pack run. Exactly one of
/// <see cref="Result"/> / <see cref="Message"/> is set: a section whose
/// execution failed still carries its own error text in
/// <see cref="Message"/> without affecting the others.
/// </summary>
public sealed class PackSectionRun
{
    /// <summary>
    /// Title is required even for failed sections, so every run can be labelled in the output.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>Resultset headers on success; empty on failure.</summary>
    public IReadOnlyList<string> Headers { get; init; } = Array.Empty<string>();

    /// <summary>Raw resultset rows on success; empty on failure.</summary>
    public IReadOnlyList<StudioRowOutDto> Rows => Result?.Rows ?? Array.Empty<StudioRowOutDto>();

    /// <summary>
    /// Optional value decoration applied to cell values. Identity by default.
    /// </summary>
    public Func<string, string> ValueLabel { get; init; } = static v => v;

    /// <summary>The raw execution result; null on failure.</summary>
    public StudioResultDto? Result { get; init; }

    /// <summary>A human readable failure message; null on success.</summary>
    public string? Message { get; init; }

    /// <summary>
    /// These flags follow the exactly-one rule above; code that builds a run with both or neither
    /// set breaks it.
    /// </summary>
    public bool HasMessage => Message is not null;
    public bool HasResult => Result is not null;
}
