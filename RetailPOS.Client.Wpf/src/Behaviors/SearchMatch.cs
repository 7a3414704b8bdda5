using System;

namespace RetailPOS.Client.Wpf.Behaviors;

/// <summary>
/// Grid search matches by space-separated terms, all of which must
/// appear in the row text ("cola can" finds "Cola Can 330ml"; "2026 7 3" finds
/// "2026-07-03"); an empty query matches everything.
/// </summary>
public static class SearchMatch
{
    public static bool Matches(string haystack, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        foreach (var term in query.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each term may appear anywhere, in any order. Only plain spaces separate terms, and
            // the comparison ignores case under the current culture.
            if (haystack.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) < 0)
            {
                return false;
            }
        }

        return true;
    }
}
