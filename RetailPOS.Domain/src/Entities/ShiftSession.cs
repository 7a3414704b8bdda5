using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

public class ShiftSession : BaseEntity
{
    public int UserId { get; set; }
    public User? User { get; set; }
    public int TerminalId { get; set; }
    public Terminal? Terminal { get; set; }
    public DateTime OpenedAt { get; set; }
    public DateTime? ClosedAt { get; set; }
    public decimal OpeningCash { get; set; }
    public decimal? ClosingCashExpected { get; set; }
    public decimal? ClosingCashCounted { get; set; }

    /// <summary>
    /// Counted minus expected cash (negative is short), null until both are set at close. Stored
    /// with the row so queries can read it; the setter exists only for the mapping.
    /// </summary>
    public decimal? CashVariance
    {
        get => ClosingCashCounted - ClosingCashExpected;
        private set { }
    }

    public ShiftStatus Status { get; set; }

    /// <summary>The drawer count by denomination, as entered at close.</summary>
    public string? CashCountDetail { get; set; }
    public decimal? CashLeftInDrawer { get; set; }
    /// <summary>The opening checklist as ticked at open.</summary>
    public string? OpenChecklist { get; set; }
}
