/*
 * Base class for stored entities such as ZatcaCreditNoteSubmission: an integer Id, who created or
 * changed the row and when, and a deleted flag.
 */
namespace RetailPOS.Domain.Common;

public abstract class BaseEntity
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public int? CreatedByUserId { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public int? ModifiedByUserId { get; set; }
    public bool IsDeleted { get; set; }
}
