using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs
{
    /// <summary>
    /// One row of a node's statement ledger, with the running Balance.
    /// </summary>
    public record StatementEntryDto(
        DateTime Date,
        string VoucherNo,
        string Narration,
        decimal Debit,
        decimal Credit,
        decimal Balance);

    /// <summary>One page of a node's statement — a page per Skip offset, not the whole ledger.</summary>
    public record StatementEntriesPageDto(
        string NodeKey,
        int TotalCount,
        int Skip,
        IReadOnlyList<StatementEntryDto> Entries);

    /// <summary>
    /// The complete print payload: the chosen pattern, the tree and one entries page per node,
    /// keyed by <c>NodeKey</c>.
    /// </summary>
    public record StatementPrintDataDto(
        StatementPrintPattern Pattern,
        StatementTreeDto Tree,
        IReadOnlyDictionary<string, StatementEntriesPageDto> Entries);

    /// <summary>
    /// Print settings for a statement: shop name, logo, text direction, layout and labels.
    /// </summary>
    public class StatementPrintRequestDto
    {
        /// <summary>
        /// Not initialised, so it stays null until set even though the type is non-nullable.
        /// </summary>
        public string ShopName { get; set; }
        /// <summary>
        /// Null means no logo is printed with the statement.
        /// </summary>
        public byte[]? Logo { get; set; }
        public bool RightToLeft { get; set; }
        /// <summary>
        /// Chooses the statement layout, while RightToLeft only sets the text direction.
        /// </summary>
        public StatementPrintLayout Layout { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, never null, so labels can be added without creating it
        /// first.
        /// </summary>
        public Dictionary<string, string> Labels { get; set; } = new();
    }
}
