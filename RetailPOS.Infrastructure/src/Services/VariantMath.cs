namespace RetailPOS.Infrastructure.Services
{
    /// <summary>
    /// Turns option lists into variant combinations — a Cartesian product.
    /// Sizes S, M with colours Red, Black give S / Red, S / Black, M / Red, M / Black.
    /// </summary>
    public static class VariantMath
    {
        public static List<string> Combine(params IReadOnlyList<string>[] options)
        {
            // Nulls, blanks and case-insensitive repeats are dropped, keeping the first spelling;
            // empty lists are skipped so they don't wipe out every combination.
            var clean = options
                .Select(o => (o ?? Array.Empty<string>()).Select(x => x?.Trim() ?? "").Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
                .Where(l => l.Count > 0)
                .ToList();

            if (clean.Count == 0)
                return new List<string>();

            IEnumerable<string> result = clean[0];
            foreach (var next in clean.Skip(1))
                result = result.SelectMany(a => next.Select(b => a + " / " + b));

            return result.ToList();
        }
    }
}
