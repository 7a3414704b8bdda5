/*
 * Works out which customer accounts a bill covers and answers text values about them by key.
 * ResolvePartiesAsync builds a list of customer ids from the bill's scope, loads those customers
 * as PartyX rows in chunks, orders them, and settles the head account, the billed-to name and the
 * group. Its Parties and Group results are what PartyValueAsync later takes to answer bill-level
 * keys, while party-level keys are read from a single PartyX. Both methods query through the
 * shared _db context with the shared _ct token, without tracking.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.Billing;

internal sealed partial class BillingEngine
{
    /// <summary>
    /// One party value of a bill, looked up by its key. Bill-level keys
    /// (Name, SubAccounts, Group) are answered first; every other key is a
    /// field of the given party.
    /// </summary>
    private async Task<string?> PartyValueAsync(
        string key, string? billedTo, List<PartyX> parties, Words w, BillGroupDto? group, PartyX? p, Formats fmt)
    {
        // These keys are handled before the null check on p, so they work even when no single
        // party is given.
        switch (key)
        {
            case "Name":
                return billedTo;

            case "SubAccounts":
                if (parties.Count <= 1) return null;
                // Up to six names are listed, in the order of parties; seven accounts instead give
                // "7 " followed by the word that w.Primary returns.
                return parties.Count <= 6
                    ? string.Join(", ", parties.Select(x => x.Name))
                    : $"{parties.Count} {w.Primary(BillingCatalog.Words["Accounts"])}";

            case "Group":
                // A group bill already names its group.
                if (group != null) return null;
                // A party without a group id returns null without querying.
                if (p?.GroupId is not int gid) return null;
                // Only the name column is read; a group id with no row gives null.
                return await _db.CustomerGroups.AsNoTracking()
                    .Where(g => g.Id == gid)
                    .Select(g => g.Name)
                    .FirstOrDefaultAsync(_ct);
        }

        // Every remaining key is a field of one party, so a missing party makes them all null.
        if (p == null) return null;

        switch (key)
        {
            case "Code":
                return p.Code;
            case "Phone":
                return p.Phone;
            case "Email":
                return p.Email;
            case "Address":
                return p.Address;
            case "City":
                return p.City;
            case "Vat":
                return p.Vat;
            case "Cr":
                return p.Crn;
            case "NationalAddress":
                // Blank parts are dropped and the rest kept in this order, e.g. Building "12",
                // District blank, City "North", rest null gives "12, North"; all blank gives an
                // empty string, not null.
                return string.Join(", ",
                    new[] { p.Building, p.District, p.City, p.Postal, p.Additional }
                        .Where(x => !string.IsNullOrWhiteSpace(x)));
            case "HeadAccount":
                // A customer with no parent is not a sub-account, so there is no head account
                // name.
                if (p.ParentId is not int parentId) return null;
                return await _db.Customers.AsNoTracking()
                    .Where(c => c.Id == parentId)
                    .Select(c => c.Name)
                    .FirstOrDefaultAsync(_ct);
            case "CreditLimit":
                // A limit of zero or less gives null instead of a formatted amount.
                return p.CreditLimit > 0m ? fmt.Money(p.CreditLimit) : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// The accounts a bill covers - one customer, a head account with every
    /// sub-account below it, or a customer group - less the excluded ones,
    /// together with the head account, the billed-to name and the group.
    /// </summary>
    internal async Task<(List<PartyX> Parties, PartyX? Head, string BilledTo, BillGroupDto? Group)>
        ResolvePartiesAsync(BillPartyDto party)
    {
        // A null exclusion list counts as empty; the set gives quick lookups when filtering.
        var excluded = (party.ExcludedCustomerIds ?? Array.Empty<int>()).ToHashSet();
        PartyX? head = null;
        BillGroupDto? group = null;
        List<int> ids;

        switch (party.Scope)
        {
            case BillScope.Customer:
            {
                // This scope holds just the chosen customer; a missing id throws before any query
                // runs.
                ids = new List<int>
                {
                    party.CustomerId ?? throw new InvalidOperationException("Choose the customer to bill.")
                };
                break;
            }

            case BillScope.HeadAccount:
            {
                var headId = party.CustomerId ?? throw new InvalidOperationException("Choose the head account to bill.");
                // Every parent link is loaded in one query so the tree can be walked in memory
                // instead of one query per level.
                var links = await _db.Customers.AsNoTracking()
                    .Where(c => c.ParentCustomerId != null)
                    .Select(c => new { c.Id, Parent = c.ParentCustomerId!.Value })
                    .ToListAsync(_ct);
                // The lookup returns an empty sequence for ids without children, so leaves need no
                // check.
                var children = links.ToLookup(l => l.Parent, l => l.Id);

                // Walk the tree breadth first; the set guards against cycles.
                ids = new List<int> { headId };
                var seen = new HashSet<int> { headId };
                // ids grows while the loop runs, so new children are visited too: head 1 with
                // children 2 and 3, and 4 under 2, gives 1, 2, 3, 4.
                for (var i = 0; i < ids.Count; i++)
                {
                    foreach (var child in children[ids[i]])
                    {
                        if (seen.Add(child))
                        {
                            ids.Add(child);
                        }
                    }
                }

                // Exclusion happens after the walk, so the sub-accounts of an excluded account
                // stay on the bill.
                ids = ids.Where(id => !excluded.Contains(id)).ToList();
                break;
            }

            case BillScope.Group:
            {
                var groupId = party.GroupId ?? throw new InvalidOperationException("Choose the customer group to bill.");
                var found = await _db.CustomerGroups.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == groupId, _ct)
                    ?? throw new InvalidOperationException("That customer group no longer exists.");
                var members = await _db.Customers.AsNoTracking()
                    .Where(c => c.CustomerGroupId == groupId)
                    .Select(c => c.Id)
                    .ToListAsync(_ct);
                ids = members.Where(id => !excluded.Contains(id)).ToList();
                // The member count is taken after exclusions.
                group = new BillGroupDto(found.Id, found.Name, ids.Count);
                break;
            }

            default:
                throw new InvalidOperationException("Choose who the bill is for.");
        }

        // Ids with no matching row simply produce no entry; VatNumber falls back to CnicOrTaxNo
        // when null.
        var loaded = await ChunkedAsync<PartyX>(ids, chunk => _db.Customers.AsNoTracking()
            .Where(c => chunk.Contains(c.Id))
            .Select(c => new PartyX(c.Id, c.Code, c.Name, c.Phone, c.Email, c.Address, c.City,
                c.VatNumber ?? c.CnicOrTaxNo, c.Crn, c.BuildingNumber, c.District, c.PostalCode,
                c.AdditionalNumber, c.OpeningBalance, c.CreditLimit, c.ParentCustomerId, c.CustomerGroupId,
                c.Route != null ? c.Route.Name : null))
            .ToListAsync(_ct));

        // The customer whose id equals party.CustomerId sorts first, and the rest follow by name,
        // ignoring case under the current culture.
        var parties = loaded
            .OrderBy(x => x.Id == party.CustomerId ? 0 : 1)
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        string billedTo;
        switch (party.Scope)
        {
            case BillScope.Customer:
                // No row here means the chosen customer was deleted.
                if (parties.Count == 0)
                {
                    throw new InvalidOperationException("That customer no longer exists.");
                }
                billedTo = parties[0].Name;
                break;

            case BillScope.HeadAccount:
                // The head account itself may have been left out of the bill.
                head = parties.FirstOrDefault(x => x.Id == party.CustomerId)
                    ?? await _db.Customers.AsNoTracking()
                        .Where(c => (int?)c.Id == party.CustomerId)
                        .Select(c => new PartyX(c.Id, c.Code, c.Name, c.Phone, c.Email, c.Address, c.City,
                            c.VatNumber ?? c.CnicOrTaxNo, c.Crn, c.BuildingNumber, c.District, c.PostalCode,
                            c.AdditionalNumber, c.OpeningBalance, c.CreditLimit, c.ParentCustomerId, c.CustomerGroupId,
                            c.Route != null ? c.Route.Name : null))
                        .FirstOrDefaultAsync(_ct)
                    ?? throw new InvalidOperationException("That head account no longer exists.");
                billedTo = head.Name;
                break;

            default:
                // Only the Group scope reaches here, and it set group earlier, so the ! holds.
                billedTo = group!.Name;
                break;
        }

        // This check runs after billedTo is set, so in head-account scope a missing head account
        // throws its own message first.
        if (parties.Count == 0)
        {
            throw new InvalidOperationException("Every account of this bill has been left out - include at least one.");
        }

        return (parties, head, billedTo, group);
    }
}
