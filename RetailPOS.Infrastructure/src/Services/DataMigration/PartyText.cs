using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.DataMigration;

/// <summary>
/// Shared reading of the party enums from sheet text.
/// </summary>
internal static class PartyText
{
    /// <summary>
    /// Reads a customer account type; anything other than letters is ignored, so
    /// <i>Walk-In</i> reads as WalkIn.
    /// </summary>
    public static CustomerAccountType? ParseCustomerType(string text, RowProblems p)
    {
        if (text is null) return null;
        // Only letters are kept before parsing, so "Walk-In" or "walk in" read as WalkIn.
        // IsDefined rejects numeric text that TryParse would otherwise accept.
        if (Enum.TryParse<CustomerAccountType>(
                new string([.. text.Where(char.IsLetter)]), true, out var t)
            && Enum.IsDefined(t))
            return t;
        p.Error($"Type: \"{text}\" must be WalkIn, Regular, Business or Wholesale.");
        return null;
    }

    public static SupplierType? ParseSupplierType(string text, RowProblems p)
    {
        if (text is null) return null;
        // Unlike customer types, only surrounding spaces are trimmed here; IsDefined stops a
        // number such as "5" from passing as a type.
        if (Enum.TryParse<SupplierType>(text.Trim(), true, out var t) && Enum.IsDefined(t))
            return t;
        p.Error($"Type: \"{text}\" must be Local or Import.");
        return null;
    }

    /// <summary>
    /// Which side a payment party is allocated on: Customer or Supplier.
    /// </summary>
    public static string? ParsePartyType(string text, RowProblems p)
    {
        // Null reads as empty and falls to the error. Single letters c and s are accepted as short
        // forms.
        switch ((text ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "customer" or "cust" or "debtor" or "c": return "Customer";
            case "supplier" or "creditor" or "vendor" or "sup" or "s": return "Supplier";
            default:
                p.Error($"PartyType: \"{text}\" must be Customer or Supplier.");
                return null;
        }
    }
}
