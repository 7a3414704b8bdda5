using System.Threading.Tasks;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Modal manager-pass-in-hand prompt that sits above the per-VM rights
/// gates. Implementations are a one-shot: each call opens a fresh
/// dialog, awaits the cashier's submit/cancel, and resolves. No
/// session is kept across calls — every destructive action re-prompts.
///
/// Sits in Client.Wpf rather than Infrastructure because the dialog
/// itself is a WPF Window. The interface is the cross-layer seam:
/// SaleInvoiceViewModel depends only on the abstraction, the
/// Infrastructure repositories don't depend on this at all (the
/// repo's own approval bypass remains the authority for what
/// actually gets persisted).
/// </summary>
public interface IManagerApprovalPrompt
{
    /// <summary>
    /// Show the manager-pass-in-hand dialog and resolve with the
    /// outcome. Returns <c>true</c> only when the manager's username
    /// + PIN both pass — current SHA-256 hash, the legacy plaintext
    /// fallback (with on-the-fly migration), or ManagerPinOverride=pin
    /// in tblDevicePreferences. The dialog itself rejects unknown
    /// usernames and any password that matches neither path.
    ///
    /// Returns <c>false</c> when:
    /// <list type="bullet">
    ///   <item>The cashier closes the modal without submitting (Cancel,
    ///   ✕, or Esc).</item>
    ///   <item>The dialog submits but the username+PIN combo is
    ///   wrong (the dialog itself surfaces "Invalid username or PIN"
    ///   inline and stays open until the cashier retries or cancels).</item>
    /// </list>
    ///
    /// The bool-only return matches the existing
    /// <c>approved = approvedBy.HasValue</c> shape used by every
    /// repository — keeps the upstream gate decisions trivial.
    /// </summary>
    Task<bool> ApproveAsync(string action);
}
