using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Per-screen layout customisation: a shop-wide layout plus optional
/// per-<see cref="DTOs.TerminalDto"/> overrides, identified by a free-form screen key the
/// caller owns (e.g. "POS").
///
/// Stores and returns the layout blob verbatim — this service deliberately knows nothing
/// about its internals, so <c>ScreenLayoutDefinition</c> can grow new fields without
/// touching it. A WPF caller resolves its own terminal via <c>ITerminalService</c> and
/// passes it in; the Android companion has no TerminalId and only ever reads or writes the
/// shop-wide row (<c>TerminalId = null</c>), which reaches POS.axaml and Join.axaml alike
/// since they share the same outer-panel layout mechanism.
/// </summary>
public interface IScreenLayoutService
{
    /// <summary>The shop layout and this <paramref name="terminalId"/>'s override — each
    /// nullable independently. Never throws on a missing row.</summary>
    Task<ScreenLayoutSetDto> GetAsync(string screen, int terminalId, CancellationToken ct = default);

    /// <summary>Upserts the shop-wide layout (<c>TerminalId = null</c>) under the unique
    /// <c>(Screen, TerminalId)</c> index — one Save click.</summary>
    Task SaveShopAsync(string screen, string layoutJson, CancellationToken ct = default);

    /// <summary>Upserts one terminal's override; never touches the shop-wide row, nor any
    /// other terminal's.</summary>
    Task SaveTerminalAsync(string screen, int terminalId, string layoutJson, CancellationToken ct = default);

    /// <summary>Removes this terminal's override, so it falls back to the shop-wide layout
    /// again. A no-op (not an error) when that terminal has no override at all.</summary>
    Task DeleteTerminalAsync(string screen, int terminalId, CancellationToken ct = default);

    /// <summary>The nuke-and-start-over path Settings → Layout needs when a user has
    /// customised their way into a layout that's genuinely usable no more: removes the
    /// shop-wide row (<c>TerminalId = null</c>) and every terminal override for
    /// <paramref name="screen"/>, a single implicit transaction (one statement, so one is
    /// still implicit). Other screens' layouts are unaffected.</summary>
    Task DeleteShopAsync(string screen, CancellationToken ct = default);
}
