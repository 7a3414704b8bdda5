namespace RetailPOS.Application.DTOs;

/// <summary>
/// A selectable key in the global ZATCA submission queue (one entry in the key-picker and the
/// input to every per-key signed-document action).
/// <para>
/// <list type="bullet">
///   <item><c>Kind</c> = "B2B" → <c>SourceId</c> is the <c>SavedInvoice</c> id.</item>
///   <item><c>Kind</c> = "B2C" → <c>SourceId</c> is the POS <c>Sale</c> / day-close / return id.</item>
/// </list>
/// </para>
/// </summary>
public record ZatcaQueueKeyDto(string Kind, int SourceId);
