namespace RetailPOS.Licensing;

/// <summary>
/// The business types a licence can unlock — which a client's purchase covers.
/// A full (multi-business) licence carries the wildcard <see cref="AllTypes"/>
/// (<c>*</c>). ArabianPOS does not offer PetrolPump or FuelDistribution; every other
/// product offers all types.
/// </summary>
public static class LicenseBusinessTypes
{
    /// <summary>The wildcard value meaning "unlock everything".</summary>
    public const string AllTypes = "*";

    /// <summary>Every business type the control plane's build form offers.</summary>
    public static readonly IReadOnlyList<string> Names = new[]
    {
        "Retail", "Restaurant", "PetrolPump", "Pharmacy",
        "Distribution", "FuelDistribution", "MedicalClinic", "Catering"
    };

    /// <summary>The label a business type shows.</summary>
    public static string DisplayName(string name) => name switch
    {
        "Retail" => "Retail Store",
        "Restaurant" => "Restaurant / Cafe",
        "PetrolPump" => "Petrol Pump / Fuel Station",
        "Pharmacy" => "Pharmacy",
        "Distribution" => "Distribution / Wholesale",
        "FuelDistribution" => "Petroleum & Fuel Distribution",
        "MedicalClinic" => "Medical Clinic / Laboratory",
        "Catering" => "Catering / Events",
        _ => name
    };

    /// <summary>Whether <paramref name="product"/> offers the business type <paramref name="name"/>.</summary>
    public static bool OfferedOn(string product, string name)
    {
        // The name is compared exactly while the product ignores case; Format passes the canonical
        // spellings from Names.
        var isPetrolFuel = name == "PetrolPump" || name == "FuelDistribution";
        var productIsArabian =
            string.Equals(product, LicenseProducts.ArabianPos, StringComparison.OrdinalIgnoreCase);

        // Only the ArabianPOS and petrol/fuel pairing is refused, so an unrecognised product
        // offers every type.
        return !productIsArabian || !isPetrolFuel;
    }

    /// <summary>Reads a payload's <c>BusinessTypes</c> (a CSV, or <c>null</c>
    /// for a wildcard licence). <c>null</c> means "every business type"; a list names exactly
    /// the types the licence unlocks.</summary>
    public static IReadOnlyList<string>? Parse(string? field)
    {
        // "*" is accepted with surrounding spaces, and reads the same as a null field.
        if (field is null || field.Trim() == AllTypes)
            return null;

        // Blank entries are dropped, and case-only duplicates collapse into one.
        var wanted = field.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                          .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Unknown names are dropped and the result takes the order and spelling of Names, e.g. "
        // pharmacy,Retail " gives [Retail, Pharmacy].
        var picked = Names.Where(wanted.Contains).ToList();
        // A field naming no known type also comes back as null, the same as the wildcard.
        return picked.Count > 0 ? picked : null;
    }

    /// <summary>
    /// Resolves the business types a signed licence covers for <paramref name="product"/> into a CSV.
    /// Throws when nothing is ticked, a type is unknown, or a type is not offered on the product.
    /// </summary>
    public static string Format(IEnumerable<string> chosen, string product)
    {
        var wanted = chosen.ToHashSet(StringComparer.OrdinalIgnoreCase);

        var picked = Names.Where(wanted.Contains).ToList();
        // Checked before unknown names, so a selection of only unknown names, e.g. ["Foo"], gets
        // the "tick at least one" message.
        if (picked.Count == 0)
            throw new ArgumentException("Tick at least one business type the licence unlocks.");

        var unknown = wanted.Where(b => !Names.Contains(b, StringComparer.OrdinalIgnoreCase)).ToList();
        if (unknown.Count > 0)
            throw new ArgumentException("Unknown business type: " + string.Join(", ", unknown) + ".");

        // Uses the canonical names, which OfferedOn compares exactly.
        var wrongProduct = picked.Where(b => !OfferedOn(product, b)).ToList();
        if (wrongProduct.Count > 0)
            throw new ArgumentException(LicenseProducts.DisplayName(product)
                + " does not offer: " + string.Join(", ", wrongProduct.Select(DisplayName)) + ".");

        // The output does not depend on tick order, e.g. ["catering","Retail"] gives
        // "Retail,Catering", which Parse reads back unchanged.
        return string.Join(",", picked);
    }

    /// <summary>Readable label for the Licences table and the licence wizard/confirm pages.</summary>
    public static string Describe(string? field)
    {
        var parsed = Parse(field);
        return parsed is null ? "All business types" : string.Join(", ", parsed.Select(DisplayName));
    }
}
