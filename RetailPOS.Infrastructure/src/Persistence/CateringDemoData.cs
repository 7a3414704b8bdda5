/*
 * Seeds and removes a demo catering setup: ingredient products, dishes with recipes, packages, a
 * venue, hire items, staff, a vehicle, two credit customers and three events. The arabian flag
 * selects one of two variants, which differ in costs, prices, local-language names and sample
 * people. SeedAsync writes in stages and saves after each one, so that generated Ids for the
 * category, products, dishes, packages, venue and customers exist before later rows reference
 * them. Seeded top-level rows are tagged with a "DEMO-" prefix on their code, event number or
 * registration number, and the venue is identified by a fixed name. RemoveAsync uses these tags to
 * undo the seed stage by stage, keeping any row that other data still references.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Pricing;

namespace RetailPOS.Infrastructure.Persistence;

public static class CateringDemoData
{
    /// <summary>
    /// Each entry holds the key used in recipes and product codes, the English, Urdu and Arabic
    /// names, and then the cost for the Pakistani variant followed by the cost for the Arabian
    /// variant.
    /// </summary>
    private static readonly Ing[] Ingredients =
    {
        new("RICE", "Basmati Rice",     "باسمتی چاول",   "أرز بسمتي",     320m, 9m),
        new("CHKN", "Chicken",           "چکن",           "دجاج",          650m, 18m),
        new("MUTN", "Mutton",            "مٹن",           "لحم ضأن",      2200m, 55m),
        new("BEEF", "Beef",              "بیف",           "لحم بقري",     1300m, 40m),
        new("OIL",  "Cooking Oil",       "کوکنگ آئل",     "زيت طبخ",       550m, 8m),
        new("YOGT", "Yogurt",            "دہی",           "لبن زبادي",     220m, 7m),
        new("ONIN", "Onion",             "پیاز",           "بصل",          150m, 3m),
        new("TMTO", "Tomato",            "ٹماٹر",          "طماطم",         180m, 4m),
        new("SPCE", "Mixed Spices",      "مصالحہ",         "بهارات",       1800m, 35m),
        new("FLOR", "Flour",             "آٹا",            "دقيق",          130m, 3m),
        new("SUGR", "Sugar",             "چینی",           "سكر",          160m, 4m),
        new("MILK", "Milk",              "دودھ",           "حليب",          200m, 6m)
    };

    /// <summary>
    /// Recipe quantities are in the ingredient product's unit and are sized for the 100 guests that
    /// SeedAsync sets as RecipeForGuests. Each recipe key must exist in Ingredients, otherwise the
    /// products lookup throws KeyNotFoundException. BBQS is the only entry marked as a live
    /// station.
    /// </summary>
    private static readonly DishSeed[] Dishes =
    {
        new("BIRY", "Chicken Biryani", "چکن بریانی", "برياني دجاج", "Rice", 250m, 12m,
            new[] { ("RICE", 12m), ("CHKN", 15m), ("OIL", 3m), ("YOGT", 4m), ("ONIN", 5m), ("SPCE", 0.8m) }),
        new("QRMA", "Mutton Qorma", "مٹن قورمہ", "قورمة لحم", "Curry", 450m, 20m,
            new[] { ("MUTN", 14m), ("OIL", 4m), ("YOGT", 5m), ("ONIN", 8m), ("SPCE", 1m) }),
        new("KABS", "Kabsa", "کبسہ", "كبسة", "Rice", 300m, 15m,
            new[] { ("RICE", 14m), ("CHKN", 16m), ("OIL", 3m), ("TMTO", 4m), ("SPCE", 0.8m) }),
        new("NAAN", "Naan", "نان", "خبز تنور", "Bread", 40m, 2m,
            new[] { ("FLOR", 12m), ("OIL", 0.5m) }),
        new("KHER", "Kheer", "کھیر", "مهلبية أرز", "Sweet", 120m, 6m,
            new[] { ("MILK", 25m), ("RICE", 2m), ("SUGR", 4m) }),
        new("SALD", "Fresh Salad", "سلاد", "سلطة", "Salad", 60m, 4m,
            new[] { ("TMTO", 4m), ("ONIN", 3m) }),
        new("BBQS", "BBQ Live Station", "باربی کیو لائیو", "محطة مشويات", "LiveStation", 400m, 18m,
            new[] { ("BEEF", 12m), ("CHKN", 8m), ("SPCE", 0.6m) }, Live: true)
    };

    public static async Task SeedAsync(RetailPosDbContext db, bool arabian)
    {
        // If any catering dish exists, demo or not, the whole seed is skipped.
        if (await db.CateringDishes.AnyAsync()) return;

        // FirstAsync throws if the Units table is empty. The lowest-Id unit is the fallback when
        // no "Kilogram" unit exists, and kilogram is in turn the fallback for litre.
        var unit = await db.Units.OrderBy(u => u.Id).FirstAsync();
        var kg = await db.Units.FirstOrDefaultAsync(u => u.Name == "Kilogram") ?? unit;
        var litre = await db.Units.FirstOrDefaultAsync(u => u.Name == "Liter" || u.Name == "Litre") ?? kg;
        // This takes the lowest active tax rate, and throws InvalidOperationException if no rate
        // is active.
        var tax = await db.TaxRates.Where(t => t.IsActive).OrderBy(t => t.Rate).FirstAsync();

        var category = new Category { Code = "DEMO-CATING", Name = arabian ? "Kitchen ingredients - مواد المطبخ" : "Kitchen Ingredients", IsActive = true };
        db.Categories.Add(category);
        // Saving here assigns category.Id before the products reference it through CategoryId.
        await db.SaveChangesAsync();

        var products = new Dictionary<string, Product>();
        foreach (var ing in Ingredients)
        {
            // Sale price is set equal to cost. Only one local name is filled: Urdu for the
            // Pakistani variant and Arabic for the Arabian one.
            var cost = arabian ? ing.CostSa : ing.CostPk;
            // OIL and MILK are measured in litres and every other ingredient in kilograms, subject
            // to the unit fallbacks above.
            var pieceUnit = ing.Key is "OIL" or "MILK" ? litre : kg;
            var p = new Product {
                Code = "DEMO-ING-" + ing.Key, Barcode = "DEMO-ING-" + ing.Key,
                Name = ing.Name, NameUrdu = arabian ? null : ing.Ur, NameArabic = arabian ? ing.Ar : null,
                CategoryId = category.Id, BaseUnitId = pieceUnit.Id, SalesUnitId = pieceUnit.Id, PurchaseUnitId = pieceUnit.Id,
                CostPrice = cost, SalePrice = cost, TaxRateId = tax.Id, IsActive = true
            };
            db.Products.Add(p);
            // Products are keyed by ingredient key so recipes can look them up after the save
            // gives them Ids.
            products[ing.Key] = p;
        }
        // Product Ids must exist before the dish ingredient rows are built with ProductId.
        await db.SaveChangesAsync();

        // Dishes with recipes
        var dishes = new Dictionary<string, CateringDish>();
        // Kabsa is seeded only in the Arabian variant, so the Pakistani variant gets six dishes.
        foreach (var d in Dishes.Where(d => arabian || d.Key != "KABS"))
        {
            var dish = new CateringDish
            {
                Code = "DEMO-DSH-" + d.Key, Name = d.Name, NameLocal = arabian ? d.Ar : d.Ur,
                Category = d.Category, RecipeForGuests = 100,
                ExtraPricePerHead = arabian ? d.ExtraSa : d.ExtraPk, IsLiveStation = d.Live, IsActive = true
            };
            // Ingredient rows are added through the dish's navigation collection, so EF inserts
            // them together with the dish.
            foreach (var (key, qty) in d.Recipe)
                dish.Ingredients.Add(new CateringDishIngredient { ProductId = products[key].Id, Quantity = qty });
            db.CateringDishes.Add(dish);
            dishes[d.Key] = dish;
        }
        // Dish Ids are needed by the package dish rows built in P.
        await db.SaveChangesAsync();

        // Packages
        CateringPackage P(string code, string name, string local, CateringPricingUnit unitKind, int persons, decimal price, params string[] dishKeys)
        {
            // P builds a package that is tracked but not yet saved. Every package requires a
            // minimum of 100 guests.
            var pkg = new CateringPackage {
                Code = "DEMO-" + code, Name = name, NameLocal = local,
                PricingUnit = unitKind, PersonsPerUnit = persons, Price = price, MinGuests = 100, IsActive = true
            };
            // SortOrder follows the order of dishKeys and counts only the dishes that were seeded,
            // so gaps never appear. For example, the Arabian PKG-1 gives KABS 0, QRMA 1, SALD 2,
            // KHER 3, and in the Pakistani variant a KABS key would simply be skipped.
            int so = 0;
            foreach (var k in dishKeys.Where(dishes.ContainsKey))
                pkg.Dishes.Add(new CateringPackageDish { DishId = dishes[k].Id, SortOrder = so++ });
            // The packages receive their Ids at the save after the venue and staff are added,
            // which happens before Evt reads pkg.Id.
            db.CateringPackages.Add(pkg);
            return pkg;
        }

        // PersonsPerUnit and Price are later copied onto events: 1 person per unit for PerGuest, 4
        // for the PerThaal package and 50 for the PerDeg package.
        var basic = arabian
            ? P("PKG-1", "Wedding Menu", "قائمة الزفاف", CateringPricingUnit.PerGuest, 1, 85m, "KABS", "QRMA", "SALD", "KHER")
            : P("PKG-1", "Barat Menu A", "بارات مینو اے", CateringPricingUnit.PerThaal, 4, 6000m, "BIRY", "QRMA", "NAAN", "SALD", "KHER");
        var premium = arabian
            ? P("PKG-2", "Gala Dinner", "عشاء فاخر", CateringPricingUnit.PerGuest, 1, 140m, "KABS", "QRMA", "BBQS", "SALD", "KHER")
            : P("PKG-2", "Walima Premium", "ولیمہ پریمیم", CateringPricingUnit.PerGuest, 1, 2200m, "BIRY", "QRMA", "BBQS", "NAAN", "SALD", "KHER");
        // The third package is not kept in a variable because no sample event uses it. It holds a
        // single dish.
        P("PKG-3", arabian ? "Pot of Kabsa" : "Biryani Deg", arabian ? "قدر كبسة" : "بریانی دیگ",
            CateringPricingUnit.PerDeg, 50, arabian ? 2800m : 45000m, arabian ? "KABS" : "BIRY");

        // Venue + assets
        var hall = new CateringVenue { Name = arabian ? "Al Noor Hall" : "Royal Marquee", IsOwnHall = true, Capacity = 600, IsActive = true };
        // The venue name carries no prefix, so RemoveAsync matches on these two literal names.
        db.CateringVenues.Add(hall);
        // Each tuple holds a code suffix, name, category, owned quantity and per-item replacement
        // cost in the variant's currency.
        foreach (var (code, name, cat, owned, cost) in new[] {
            ("PLT", "Dinner plate", "Crockery", 800m, arabian ? 12m : 250m),
            ("GLS", "Glass", "Crockery", 800m, arabian ? 6m : 120m),
            ("SPN", "Spoon", "Cutlery", 1000m, arabian ? 3m : 60m),
            ("CHR", "Chair", "Furniture", 500m, arabian ? 90m : 2500m),
            ("TBL", "Round table", "Furniture", 60m, arabian ? 350m : 9000m),
            ("CHF", "Chafing dish", "Cooking", 40m, arabian ? 220m : 6500m)})
            db.CateringHireItems.Add(new CateringHireItem { Code = "DEMO-ITM-" + code, Name = name, Category = cat, OwnedQty = owned, ReplacementCost = cost, IsActive = true });

        // The counter produces the codes DEMO-STF1 to DEMO-STF4 in list order.
        int n = 0;
        foreach (var (name, role, wage) in arabian
            ? new[] { ("Abdul Rahman", "Cook", 250m), ("Imran", "Waiter", 120m), ("Salim", "Waiter", 120m), ("Yusuf", "Supervisor", 200m) }
            : new[] { ("Ustad Rafiq", "Cook", 6000m), ("Aslam", "Waiter", 1500m), ("Naveed", "Waiter", 1500m), ("Imran", "Supervisor", 3000m) })
            db.CateringStaff.Add(new CateringStaff { Code = $"DEMO-STF{++n}", Name = name, Role = role, DailyWage = wage, IsActive = true });
        // The vehicle is tagged through RegistrationNo because RemoveAsync finds vehicles by that
        // prefix.
        db.CateringVehicles.Add(new CateringVehicle { Name = arabian ? "Isuzu van" : "Shehzore", RegistrationNo = "DEMO-VAN1", IsOwn = true, DriverName = arabian ? "Hamid" : "Bashir", IsActive = true });
        // This save assigns Ids to the venue, the packages, the hire items, the staff and the
        // vehicle.
        await db.SaveChangesAsync();

        // Customers
        var clients = new List<Customer>();
        foreach (var (nm, ph) in arabian ? new[] { ("Fahad Al Otaibi", "0551110001"), ("Sara Al Qahtani", "0551110002") }
                                          : new[] { ("Ali Raza", "03001110001"), ("Hina Butt", "03001110002") })
        {
            // The count is read before the add, which gives DEMO-CL1 and then DEMO-CL2.
            // RemoveAsync matches customers by the "DEMO-CL" prefix.
            var c = new Customer { Code = "DEMO-CL" + (clients.Count + 1), Name = nm, Phone = ph, Type = CustomerAccountType.Credit, IsActive = true };
            db.Customers.Add(c);
            clients.Add(c);
        }
        // Customer Ids are needed for CateringEvent.CustomerId.
        await db.SaveChangesAsync();

        // DateTime.Today is midnight, so AddHours(20) and AddHours(23) put each event from 20:00
        // to 23:00 on its date.
        var today = DateTime.Today;
        CateringEvent Evt(RetailPosDbContext db, CateringVenue h, int no, Customer client, string type, string title,
            DateTime date, int guests, CateringPackage pkg, CateringEventStatus status)
        {
            // Pricing is copied from the package onto the event. ConfirmedAt is set to ten days
            // ago for any status that compares at or above Confirmed in enum order, and
            // CompletedAt is set only for Completed.
            var e = new CateringEvent
            {
                EventNo = $"{"DEMO-"}EVT{no}", CustomerId = client.Id, Title = title, EventType = type,
                EventDate = date, Slot = CateringSlot.Night, StartTime = date.AddHours(20), EndTime = date.AddHours(23),
                VenueId = h.Id, ContactPhone = client.Phone, ExpectedGuests = guests,
                PackageId = pkg.Id, PricingUnit = pkg.PricingUnit, PersonsPerUnit = pkg.PersonsPerUnit, UnitPrice = pkg.Price,
                ExtraGuestRate = CateringPricing.DefaultExtraGuestRate(pkg.PricingUnit, pkg.PersonsPerUnit, pkg.Price),
                Status = status, ConfirmedAt = status >= CateringEventStatus.Confirmed ? today.AddDays(-10) : null,
                CompletedAt = status == CateringEventStatus.Completed ? date.AddHours(23) : null
            };
            // The event's dishes copy the package's dishes with the same SortOrder values.
            foreach (var pd in pkg.Dishes)
                e.Dishes.Add(new CateringEventDish { DishId = pd.DishId, SortOrder = pd.SortOrder });
            db.CateringEvents.Add(e);
            return e;
        }

        // The three events are confirmed for five days ahead, quoted for twelve days ahead, and
        // completed six days ago. Client 0 has two events.
        Evt(db, hall, 1, clients[0], arabian ? "Wedding" : "Barat", clients[0].Name + (arabian ? " - Wedding" : " - Barat"),
            today.AddDays(5), 300, basic, CateringEventStatus.Confirmed);
        Evt(db, hall, 2, clients[1], arabian ? "Engagement" : "Mehndi", clients[1].Name + (arabian ? " - Engagement" : " - Mehndi"),
            today.AddDays(12), 150, premium, CateringEventStatus.Quote);
        Evt(db, hall, 3, clients[0], arabian ? "Corporate" : "Walima", clients[0].Name + (arabian ? " - Dinner" : " - Walima"),
            today.AddDays(-6), 250, premium, CateringEventStatus.Completed);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Stages run from events to packages, then dishes, then items, staff, vehicles and customers,
    /// then products, the category and the venue. Each stage checks references from rows that
    /// earlier stages may have deleted, and a kept event protects its package, dishes, customer and
    /// venue. The tracker is cleared after each save so every stage starts with an empty context.
    /// </summary>
    public static async Task RemoveAsync(RetailPosDbContext db)
    {
        const string P = "DEMO-";

        // Events: only remove ones not billed or involved
        var events = await db.CateringEvents.Include(x => x.Dishes).Where(x => x.EventNo.StartsWith(P)).ToListAsync();
        foreach (var e in events)
        {
            // An event that has an invoice, payment, issue, staff assignment or cost is kept
            // untouched.
            if (e.SalesInvoiceId != null || e.CancellationInvoiceId != null
                || await db.CateringPayments.AnyAsync(x => x.EventId == e.Id)
                || await db.CateringIngredientIssues.AnyAsync(x => x.EventId == e.Id)
                || await db.CateringItemIssues.AnyAsync(x => x.EventId == e.Id)
                || await db.CateringEventStaff.AnyAsync(x => x.EventId == e.Id)
                || await db.CateringEventCosts.AnyAsync(x => x.EventId == e.Id)) continue;

            // Checklist, charge, vehicle and dish rows are deleted explicitly before the event
            // itself.
            var tasks = await db.CateringChecklistItems.Where(x => x.EventId == e.Id).ToListAsync();
            db.CateringChecklistItems.RemoveRange(tasks);
            var charges = await db.CateringEventCharges.Where(x => x.EventId == e.Id).ToListAsync();
            db.CateringEventCharges.RemoveRange(charges);
            var vehicles = await db.CateringEventVehicles.Where(x => x.EventId == e.Id).ToListAsync();
            db.CateringEventVehicles.RemoveRange(vehicles);
            db.CateringEventDishes.RemoveRange(e.Dishes);
            db.CateringEvents.Remove(e);
        }
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();

        // Packages (keep if referenced by kept events)
        var packages = await db.CateringPackages.Include(x => x.Dishes).Where(x => x.Code.StartsWith(P)).ToListAsync();
        // A package is kept while any event, demo or not, references it.
        foreach (var pkg in packages)
            if (!await db.CateringEvents.AnyAsync(e => e.PackageId == pkg.Id))
            {
                db.CateringPackageDishes.RemoveRange(pkg.Dishes);
                db.CateringPackages.Remove(pkg);
            }
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();

        // Dishes (usage = events' dish rows, packages' dish rows)
        var dishes = await db.CateringDishes.Include(x => x.Ingredients).Where(x => x.Code.StartsWith(P)).ToListAsync();
        // A dish is kept while any event or package dish row references it, so the dishes of kept
        // packages remain.
        foreach (var dish in dishes)
            if (!await db.CateringEventDishes.AnyAsync(d => d.DishId == dish.Id)
                && !await db.CateringPackageDishes.AnyAsync(d => d.DishId == dish.Id))
            {
                db.CateringDishIngredients.RemoveRange(dish.Ingredients);
                db.CateringDishes.Remove(dish);
            }
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();

        // Hire items, staff, vehicles
        var items = await db.CateringHireItems.Where(x => x.Code.StartsWith(P)).ToListAsync();
        foreach (var item in items)
            if (!await db.CateringItemIssues.AnyAsync(i => i.ItemId == item.Id)) db.CateringHireItems.Remove(item);
        var staff = await db.CateringStaff.Where(x => x.Code.StartsWith(P)).ToListAsync();
        foreach (var s in staff)
            if (!await db.CateringEventStaff.AnyAsync(a => a.StaffId == s.Id)) db.CateringStaff.Remove(s);
        // Vehicles with a null RegistrationNo are excluded before the prefix test.
        var vehs = await db.CateringVehicles.Where(x => x.RegistrationNo != null && x.RegistrationNo.StartsWith(P)).ToListAsync();
        foreach (var v in vehs)
            if (!await db.CateringEventVehicles.AnyAsync(a => a.VehicleId == v.Id)) db.CateringVehicles.Remove(v);

        // Customers
        var clients = await db.Customers.Where(x => x.Code.StartsWith(P + "CL")).ToListAsync();
        // A customer is kept if any event, sales invoice or customer payment refers to them.
        foreach (var c in clients)
            if (!await db.CateringEvents.AnyAsync(e => e.CustomerId == c.Id)
                && !await db.SalesInvoices.AnyAsync(i => i.CustomerId == c.Id)
                && !await db.CustomerPayments.AnyAsync(x => x.CustomerId == c.Id)) db.Customers.Remove(c);

        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();

        // Ingredients - remove only if no stock/sales history uses them
        var ings = await db.Products.Where(x => x.Code.StartsWith(P + "ING-")).ToListAsync();
        // An ingredient is removed only when no remaining recipe, issue, sales or purchase line,
        // or stock ledger entry uses it.
        foreach (var p in ings)
            if (!await db.CateringDishIngredients.AnyAsync(i => i.ProductId == p.Id)
                && !await db.CateringIngredientIssues.AnyAsync(i => i.ProductId == p.Id)
                && !await db.SalesInvoiceLines.AnyAsync(l => l.ProductId == p.Id)
                && !await db.PurchaseInvoiceLines.AnyAsync(l => l.ProductId == p.Id)
                && !await db.StockLedgerEntries.AnyAsync(e => e.ProductId == p.Id)) db.Products.Remove(p);

        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();

        // The category is removed only when no product remains in it, including any non-demo
        // product assigned there.
        var cat = await db.Categories.Where(x => x.Code == P + "CATING").ToListAsync();
        foreach (var category in cat)
            if (!await db.Products.AnyAsync(x => x.CategoryId == category.Id)) db.Categories.Remove(category);

        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();

        // Any venue with either of the two names and no events is removed, whether or not it was
        // seeded.
        var halls = await db.CateringVenues.Where(x => x.Name == "Royal Marquee" || x.Name == "Al Noor Hall").ToListAsync();
        foreach (var v in halls)
            if (!await db.CateringEvents.AnyAsync(e => e.VenueId == v.Id)) db.CateringVenues.Remove(v);

        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();
    }

    private sealed record Ing(string Key, string Name, string Ur, string Ar, decimal CostPk, decimal CostSa);
    /// <summary>
    /// Live defaults to false, and ExtraPk or ExtraSa becomes the dish's ExtraPricePerHead.
    /// </summary>
    private sealed record DishSeed(string Key, string Name, string Ur, string Ar, string Category,
        decimal ExtraPk, decimal ExtraSa, (string Item, decimal Q)[] Recipe, bool Live = false);
}
