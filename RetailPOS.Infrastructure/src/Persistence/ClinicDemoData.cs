/*
 * Seeds and removes sample clinic data through the EF Core context. SeedAsync adds doctors, a
 * services category, and products that are each paired with a ClinicServiceItem. It then hands off
 * to SeedLabAsync for lab tests, their ranges and a panel, and finally adds customers, a supplier
 * and patients. Many rows are saved one by one because the next row needs the generated Id.
 * RemoveAsync works in reverse dependency order: panels, tests, service items with their products,
 * then doctors, patients, category, customers and supplier. Before each delete it checks for
 * references, and it clears the change tracker between stages.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Persistence;

/// <summary>
/// A small, believable sample for a clinic to try (PKR or Saudi SAR depending on the chosen
/// country): consulting doctors, consultation/procedure services, and a laboratory with tests in
/// clinical ranges, a profile, two customers, a supplier and three patients. Demo items carry a
/// <c>DEMO-</c> code prefix (patients a marker note) so <see cref="RemoveAsync"/> can take them
/// away — only items that have never been used are deleted; doctors and patients that have been
/// used just lose their demo marking. The receptionist's own setup is never touched.
/// </summary>
public static class ClinicDemoData
{
    /// <summary>
    /// RemoveAsync matches patients on exact Notes equality, so a demo patient whose note has been
    /// edited is no longer recognised.
    /// </summary>
    public const string PatientMarker = "Sample patient";
    /// <summary>
    /// Every demo product, doctor, category, customer and supplier code starts with this.
    /// RemoveAsync finds rows by it and strips it from doctor codes it keeps.
    /// </summary>
    private const string Prefix = "DEMO-";

    /// <summary>
    /// Pk and Sa are the prices used when arabian is false and true respectively. DoctorShare
    /// becomes ClinicServiceItem.DoctorShareApplies.
    /// </summary>
    private sealed record Svc(string Name, string Category, decimal Pk, decimal Sa, bool DoctorShare = true);
    /// <summary>
    /// From and To are age bounds in years, and a null To leaves the range open-ended. Low/High are
    /// the normal limits and CritLow/CritHigh the critical ones. Text is the expected result for
    /// text-type tests.
    /// </summary>
    private sealed record Rng(PatientGender Gender, decimal From, decimal? To, decimal? Low, decimal? High,
        decimal? CritLow = null, decimal? CritHigh = null, string? Text = null);
    /// <summary>
    /// Decimals becomes LabTest.DecimalPlaces, and Text set to true makes the test
    /// LabResultType.Text instead of Numeric.
    /// </summary>
    private sealed record Lab(string Name, string NameAr, string Department, string Sample, string? Unit, int Decimals,
        decimal Pk, decimal Sa, Rng[] Ranges, bool Text = false);

    private static readonly Svc[] Services =
    {
        new("General Consultation", "Consultation", 1500, 150),
        new("Specialist Consultation", "Consultation", 2500, 250),
        new("Follow-up Visit", "Consultation", 800, 80),
        new("Injection (IM/IV)", "Injection", 300, 40, DoctorShare: false),
        new("Dressing", "Dressing", 500, 60, DoctorShare: false),
        new("Nebulization", "Procedure", 600, 70, DoctorShare: false),
        new("ECG", "Procedure", 800, 100),
    };

    /// <summary>
    /// Used as the upper age of the Any-gender ranges below, the same value at which the Male and
    /// Female ranges of those tests begin.
    /// </summary>
    private const int WomanAge = 18;

    /// <summary>
    /// Order matters: each entry's position gives its DEMO-LAB and LT- codes and SortOrder. The
    /// first three (Hemoglobin, WBC, Platelet) become the CBC Profile panel through tests.Take(3).
    /// </summary>
    private static readonly Lab[] LabTests =
    {
        new("Hemoglobin", "الهيموغلوبين", "Hematology", "Blood", "g/dL", 1, 250, 25, new[]
        {
            new Rng(PatientGender.Male,   18,  null, 13, 17, 7, 20),
            new Rng(PatientGender.Female, 18,  null, 12, 15.5m, 7, 20),
            new Rng(PatientGender.Any,    0, WomanAge, 11, 16, 7, 20),
        }),
        new("WBC Count", "عدد الكريات البيضاء", "Hematology", "Blood", "x10^3/uL", 1, 250, 25, new[]
        {
            new Rng(PatientGender.Any, 0, null, 4, 11, 2, 30),
        }),
        new("Platelet Count", "عدد الصفائح", "Hematology", "Blood", "x10^3/uL", 0, 250, 25, new[]
        {
            new Rng(PatientGender.Any, 0, null, 150, 450, 50, 1000),
        }),
        new("Fasting Blood Sugar", "سكر صائم", "Biochemistry", "Serum", "mg/dL", 0, 200, 20, new[]
        {
            new Rng(PatientGender.Any, 0, null, 70, 100, 40, 400),
        }),
        new("Serum Creatinine", "كرياتينين", "Biochemistry", "Serum", "mg/dL", 2, 400, 30, new[]
        {
            new Rng(PatientGender.Male,   18, null, 0.7m, 1.3m),
            new Rng(PatientGender.Female, 18, null, 0.6m, 1.1m),
            new Rng(PatientGender.Any,     0, WomanAge, 0.3m, 0.7m),
        }),
        new("ALT (SGPT)", "إنزيم ALT", "Biochemistry", "Serum", "U/L", 0, 400, 30, new[]
        {
            new Rng(PatientGender.Any, 0, null, 7, 56),
        }),
        new("HBsAg", "التهاب الكبد B (سطحي)", "Serology", "Serum", null, 0, 600, 40, new[]
        {
            new Rng(PatientGender.Any, 0, null, null, null, null, null, "Negative"),
        }, Text: true),
        new("Urine Routine", "تحليل بول", "Urine", "Urine", null, 0, 300, 25, new[]
        {
            new Rng(PatientGender.Any, 0, null, null, null, null, null, "Normal"),
        }, Text: true),
    };

    /// <summary>
    /// arabian picks the Saudi names, phone formats and SAR prices; otherwise the Pakistani set and
    /// PKR prices are used.
    /// </summary>
    public static async Task SeedAsync(RetailPosDbContext db, bool arabian)
    {
        // Any existing clinic doctor, demo or real, stops seeding entirely, so a second call adds
        // no duplicates.
        if (await db.ClinicDoctors.AnyAsync()) return;

        (string Name, string Speciality, decimal Fee, decimal Share)[] doctors = arabian
            ? new[]
            {
                ("Dr. Khalid Al Harbi",   "General Practitioner", 150m, 40m),
                ("Dr. Noura Al Shehri",   "Pediatrics",           250m, 45m),
                ("Dr. Faisal Al Ghamdi",  "Internal Medicine",    250m, 45m),
            }
            : new[]
            {
                ("Dr. Sara Ahmed",   "General Practitioner", 1500m, 40m),
                ("Dr. Imran Khan",   "Pediatrics",           2500m, 45m),
                ("Dr. Ayesha Malik", "Gynecology",           2500m, 45m),
            };
        // Codes are not padded: DEMO-DR1, DEMO-DR2, DEMO-DR3.
        var docNo = 0;
        foreach (var (name, speciality, fee, share) in doctors)
            db.ClinicDoctors.Add(new ClinicDoctor { Code = $"{Prefix}DR{++docNo}", Name = name, Speciality = speciality, ConsultationFee = fee, SharePct = share, IsActive = true });

        // RemoveAsync looks this code up by exact match to decide whether the category can go.
        var category = new Category { Code = $"{Prefix}CLNSVC", Name = "Clinic Services", Description = "Clinic and laboratory services", IsActive = true };
        db.Categories.Add(category);
        // FirstAsync throws if there is no unit, or no active tax rate, so both must exist before
        // seeding. The lowest-Id unit and the lowest active rate are used.
        var unit = await db.Units.OrderBy(u => u.Id).FirstAsync();
        var tax = await db.TaxRates.Where(t => t.IsActive).OrderBy(t => t.Rate).FirstAsync();
        // Saving here gives category.Id a value before the products below refer to it.
        await db.SaveChangesAsync();

        var svcNo = 0;
        foreach (var s in Services)
        {
            var price = arabian ? s.Sa : s.Pk;
            // For example, the second service gets DEMO-SVC002, which also serves as its barcode.
            var code = $"{Prefix}SVC{++svcNo:000}";
            var product = new Product
            {
                Code = code, Barcode = code, Name = s.Name, CategoryId = category.Id,
                BaseUnitId = unit.Id, SalesUnitId = unit.Id, PurchaseUnitId = unit.Id,
                CostPrice = 0m, SalePrice = price, MinSalePrice = 0m, TaxRateId = tax.Id,
                IsService = true, IsActive = true,
            };
            db.Products.Add(product);
            // The save assigns product.Id, which the ClinicServiceItem added next needs.
            await db.SaveChangesAsync();

            db.ClinicServiceItems.Add(new ClinicServiceItem
            {
                ProductId = product.Id, Category = s.Category, DoctorShareApplies = s.DoctorShare, IsActive = true,
            });
        }
        // Persists the service item added in the last loop pass.
        await db.SaveChangesAsync();

        // Lab products reuse the same category, unit and tax rate, so the removal's category check
        // covers them too.
        await SeedLabAsync(db, category, unit, tax, arabian);

        // Both are credit customers. RemoveAsync deletes them only when no invoice, payment,
        // return, patient or panel price refers to them.
        db.Customers.AddRange(
            new Customer { Code = $"{Prefix}C001", Name = arabian ? "Bupa Arabia Insurance" : "Jubilee Health Insurance", Type = CustomerAccountType.Credit, CreditLimit = 500000m, IsActive = true },
            new Customer { Code = $"{Prefix}C002", Name = arabian ? "Al Noor Trading Est. (staff panel)" : "Ali Traders (staff panel)", Type = CustomerAccountType.Credit, CreditLimit = 100000m, IsActive = true });

        // The supplier is added only when at least one supplier group and one payment term exist;
        // the term with the fewest Days is used.
        var group = await db.SupplierGroups.FirstOrDefaultAsync();
        var term = await db.PaymentTerms.OrderBy(t => t.Days).FirstOrDefaultAsync();
        if (group is not null && term is not null)
            db.Suppliers.Add(new Supplier
            {
                Code = $"{Prefix}S001", Name = arabian ? "Gulf Medical Supplies" : "Al-Shifa Medical Store",
                Type = SupplierType.Both, SupplierGroupId = group.Id, PaymentTermId = term.Id,
                CreditLimit = 100000m, IsActive = true,
            });

        // Three patients with fixed ages, genders and phones; arabian chooses the names and phone
        // format.
        var (male, female, child) = arabian
            ? ("Abdullah Al Mutairi", "Fatima Al Zahrani", "Omar Al Dosari")
            : ("Muhammad Bilal", "Zainab Fatima", "Haji Rashid");
        (string Name, int Age, PatientGender Gender, string Phone)[] Patients(string m, string f, string c) => new[]
        {
            (m, 42, PatientGender.Male,   arabian ? "0551112233" : "0300-1112233"),
            (f, 8,  PatientGender.Female, arabian ? "0562223344" : "0321-2223344"),
            (c, 67, PatientGender.Male,   arabian ? "0503334455" : "0333-3334455"),
        };
        // MRNs run MRN-000001 to MRN-000003 and carry no DEMO- prefix, which is why RemoveAsync
        // finds patients by the Notes marker instead.
        var patientNo = 0;
        foreach (var (name, age, gender, phone) in Patients(male, female, child))
            db.ClinicPatients.Add(new ClinicPatient
            {
                Mrn = $"MRN-{++patientNo:000000}", Name = name, AgeYears = age, AgeRecordedOn = DateTime.Today,
                Gender = gender, Phone = phone, Notes = PatientMarker, IsActive = true,
            });

        // Saves doctors, customers, supplier and patients in one call.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Each lab test becomes a chain of Product, ClinicServiceItem and LabTest. Each step is saved
    /// before the next because it needs the previous Id.
    /// </summary>
    private static async Task SeedLabAsync(RetailPosDbContext db, Category category, Unit unit, TaxRate tax, bool arabian)
    {
        var tests = new List<LabTest>();
        var testNo = 0;
        foreach (var t in LabTests)
        {
            var price = arabian ? t.Sa : t.Pk;
            // The third test, for example, gets DEMO-LAB003 here and LT-0003 as its LabTest code.
            var code = $"{Prefix}LAB{++testNo:000}";
            var product = new Product
            {
                Code = code, Barcode = code, Name = t.Name, CategoryId = category.Id,
                BaseUnitId = unit.Id, SalesUnitId = unit.Id, PurchaseUnitId = unit.Id,
                SalePrice = price, TaxRateId = tax.Id, IsService = true, IsActive = true,
            };
            db.Products.Add(product);
            await db.SaveChangesAsync();

            var service = new ClinicServiceItem { ProductId = product.Id, Category = "Laboratory", DoctorShareApplies = false, IsActive = true };
            db.ClinicServiceItems.Add(service);
            // Saving gives service.Id a value for the LabTest's ClinicServiceItemId.
            await db.SaveChangesAsync();

            var test = new LabTest
            {
                Code = $"LT-{testNo:0000}", Name = t.Name, NameArabic = t.NameAr, Department = t.Department,
                SampleType = t.Sample, Unit = t.Unit, DecimalPlaces = t.Decimals,
                ResultType = t.Text ? LabResultType.Text : LabResultType.Numeric,
                SortOrder = testNo, ClinicServiceItemId = service.Id, IsActive = true,
            };
            // Ranges are added through the test's collection and are inserted along with the test
            // by the save after the loop.
            foreach (var r in t.Ranges)
                test.Ranges.Add(new LabTestRange
                {
                    Gender = r.Gender, AgeFromYears = r.From, AgeToYears = r.To,
                    LowNormal = r.Low, HighNormal = r.High, CriticalLow = r.CritLow, CriticalHigh = r.CritHigh,
                    NormalText = r.Text,
                });
            db.LabTests.Add(test);
            // Kept in seed order so the panel can take the first three.
            tests.Add(test);
        }
        // Assigns the LabTest Ids that the panel lines below use.
        await db.SaveChangesAsync();

        // The panel is sold as its own product at 60 SAR or 600 PKR.
        var panelCode = $"{Prefix}LABP001";
        var panelProduct = new Product
        {
            Code = panelCode, Barcode = panelCode, Name = "CBC Profile", CategoryId = category.Id,
            BaseUnitId = unit.Id, SalesUnitId = unit.Id, PurchaseUnitId = unit.Id,
            SalePrice = arabian ? 60m : 600m, TaxRateId = tax.Id, IsService = true, IsActive = true,
        };
        db.Products.Add(panelProduct);
        await db.SaveChangesAsync();

        var panelService = new ClinicServiceItem { ProductId = panelProduct.Id, Category = "Laboratory", DoctorShareApplies = false, IsActive = true };
        db.ClinicServiceItems.Add(panelService);
        await db.SaveChangesAsync();

        // LP-001 has no DEMO- prefix; RemoveAsync finds the panel through its service item's
        // product code instead.
        var panel = new LabPanel { Code = "LP-001", Name = "CBC Profile", NameArabic = "صورة دم كاملة", ClinicServiceItemId = panelService.Id, IsActive = true };
        var order = 0;
        // Panel lines get SortOrder 0, 1 and 2.
        foreach (var test in tests.Take(3))
            panel.Tests.Add(new LabPanelTest { LabTestId = test.Id, SortOrder = order++ });
        db.LabPanels.Add(panel);

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Each stage skips anything still referenced by real activity. The Save and
    /// ChangeTracker.Clear calls between stages mean each later query sees the deletions already
    /// committed.
    /// </summary>
    public static async Task RemoveAsync(RetailPosDbContext db)
    {
        // Panels first: one that has never been ordered goes; the tests of an ordered panel are kept.
        var keptTestIds = new HashSet<int>();
        // Panels are found through ServiceItem.Product.Code, because the panel's own code has no
        // prefix.
        var panels = await db.LabPanels.Include(p => p.Tests).Where(p => p.ServiceItem.Product.Code.StartsWith(Prefix)).ToListAsync();
        foreach (var panel in panels)
        {
            // A panel that has been ordered is kept, and its tests are noted so the next stage
            // does not delete tests it still lists.
            if (await db.LabOrderItems.AnyAsync(i => i.LabPanelId == panel.Id))
            {
                foreach (var line in panel.Tests) keptTestIds.Add(line.LabTestId);
                continue;
            }
            db.LabPanelTests.RemoveRange(panel.Tests);
            db.LabPanels.Remove(panel);
        }
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();

        // Tests, like panels, are recognised by their service item's product code.
        var tests = await db.LabTests.Include(t => t.Ranges).Where(t => t.ServiceItem.Product.Code.StartsWith(Prefix)).ToListAsync();
        foreach (var test in tests)
        {
            if (keptTestIds.Contains(test.Id)) continue;
            // A test ordered on its own is kept even when no kept panel uses it.
            if (await db.LabOrderItems.AnyAsync(i => i.LabTestId == test.Id)) continue;
            // Ranges are removed explicitly alongside their test.
            db.LabTestRanges.RemoveRange(test.Ranges);
            db.LabTests.Remove(test);
        }
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();

        // Items still referenced by a visit line, or by a test or panel that survived the earlier
        // stages, are skipped.
        var services = await db.ClinicServiceItems.Include(s => s.Product).Where(s => s.Product.Code.StartsWith(Prefix)).ToListAsync();
        foreach (var item in services)
        {
            if (await db.ClinicVisitLines.AnyAsync(l => l.ClinicServiceItemId == item.Id)
                || await db.LabTests.AnyAsync(t => t.ClinicServiceItemId == item.Id)
                || await db.LabPanels.AnyAsync(p => p.ClinicServiceItemId == item.Id))
                continue;

            // IgnoreQueryFilters makes sure panel-price rows hidden by global query filters are
            // removed too, not just visible ones.
            var panelPrices = await db.ClinicServicePanelPrices.IgnoreQueryFilters()
                .Where(p => p.ClinicServiceItemId == item.Id).ToListAsync();
            db.ClinicServicePanelPrices.RemoveRange(panelPrices);
            db.ClinicServiceItems.Remove(item);
            // The item's DEMO- product goes with it, unless a sale has used it.
            if (!await db.SalesInvoiceLines.AnyAsync(l => l.ProductId == item.ProductId))
                db.Products.Remove(item.Product);
        }
        await db.SaveChangesAsync();

        // Doctor, patient, category, customer and supplier changes are all saved together at the
        // end.
        var doctors = await db.ClinicDoctors.Where(d => d.Code.StartsWith(Prefix)).ToListAsync();
        foreach (var doctor in doctors)
        {
            if (await db.ClinicVisits.AnyAsync(v => v.DoctorId == doctor.Id)
                || await db.ClinicDoctorSettlements.AnyAsync(s => s.DoctorId == doctor.Id))
            {
                // Referenced by finished work: just free up the demo code.
                var code = doctor.Code[Prefix.Length..];
                doctor.Code = await db.ClinicDoctors.IgnoreQueryFilters().AnyAsync(d => d.Code == code && d.Id != doctor.Id)
                    ? code + "-" + doctor.Id : code;
            }
            else
                db.ClinicDoctors.Remove(doctor);
        }

        var patients = await db.ClinicPatients.Where(p => p.Notes == PatientMarker).ToListAsync();
        foreach (var patient in patients)
        {
            // A patient with visits keeps the record but loses the marker, so later runs no longer
            // treat it as demo.
            if (await db.ClinicVisits.AnyAsync(v => v.PatientId == patient.Id)) patient.Notes = null;
            else db.ClinicPatients.Remove(patient);
        }

        // The demo category goes once no product is left in it, and the demo customers and
        // supplier once nothing has been recorded against them.
        foreach (var category in await db.Categories.Where(c => c.Code == Prefix + "CLNSVC").ToListAsync())
            if (!await db.Products.AnyAsync(p => p.CategoryId == category.Id))
                db.Categories.Remove(category);
        // These AnyAsync checks query the database, so doctor and patient changes made since the
        // last save are not reflected in them.
        foreach (var customer in await db.Customers.Where(c => c.Code == Prefix + "C001" || c.Code == Prefix + "C002").ToListAsync())
            if (!await db.SalesInvoices.AnyAsync(i => i.CustomerId == customer.Id)
                && !await db.CustomerPayments.AnyAsync(p => p.CustomerId == customer.Id)
                && !await db.SalesReturns.AnyAsync(r => r.CustomerId == customer.Id)
                && !await db.ClinicPatients.AnyAsync(p => p.PanelCustomerId == customer.Id)
                && !await db.ClinicServicePanelPrices.AnyAsync(p => p.PanelCustomerId == customer.Id))
                db.Customers.Remove(customer);
        foreach (var supplier in await db.Suppliers.Where(s => s.Code == Prefix + "S001").ToListAsync())
            if (!await db.PurchaseInvoices.AnyAsync(i => i.SupplierId == supplier.Id)
                && !await db.SupplierPayments.AnyAsync(p => p.SupplierId == supplier.Id)
                && !await db.PurchaseReturns.AnyAsync(r => r.SupplierId == supplier.Id))
                db.Suppliers.Remove(supplier);

        // Commits the doctor, patient, category, customer and supplier changes and leaves the
        // context with nothing tracked.
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();
    }
}
