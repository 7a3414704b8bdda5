/*
 * Tests for the module services (pharmacy, controlled-drug register, clinic, lab, catering,
 * restaurant, production, distribution and interaction import), each starting its own ModuleHost
 * with await using so it is disposed when the test ends. ModuleHost supplies the DbContext as Db,
 * resolves services through Get, and has helpers to add products, receive stock and open a shift,
 * plus ids for the walk-in customer, warehouse, unit, user and terminal. Each test creates the
 * rows it needs, drives one workflow through the services in order, then checks statuses, totals
 * or stock. Several end by repeating a finished step and expecting InvalidOperationException.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Tests.Modules;

/// <summary>One test a job of the pharmacy, clinic, lab, catering, restaurant, production and distribution screens.</summary>
public class ModuleJobTests
{
    /// <summary>
    /// Id of the lowest-rate tax, used where a service needs a tax id; FirstAsync throws if no tax
    /// rates exist.
    /// </summary>
    private static async Task<int> ZeroTaxAsync(ModuleHost h) =>
        await h.Db.TaxRates.OrderBy(t => t.Rate).Select(t => t.Id).FirstAsync();

    [Fact]
    public async Task Prescription_is_dispensed_against_a_batch()
    {
        // The host is disposed at the end of the test by await using.
        await using var h = await ModuleHost.StartAsync();
        // The product is created with batches enabled so stock can be held per batch.
        var drug = await h.AddProductAsync("Amoxicillin 500", 50m, 30m, batches: true);
        // The batch is saved first so its generated id exists when stock is received into it.
        var batch = new ProductBatch { ProductId = drug.Id, BatchNo = "AMX-1", ExpiryDate = DateTime.Today.AddYears(1) };
        h.Db.ProductBatches.Add(batch);
        await h.Db.SaveChangesAsync();
        // Twenty units go into this batch.
        await h.ReceiveAsync(drug, 20m, batch.Id);
        var prescriptions = h.Get<IPrescriptionService>();
        // The prescription has one line asking for 10 units of the drug.
        var rxId = await prescriptions.CreateAsync(new CreatePrescriptionDto(DateTime.Today, "Ali Raza", null, null,
            "Dr Khan", "PMC-1", "", null, [new PrescriptionLineInputDto(drug.Id, "1 x 3", 10m)]));

        // Sells the 10 units from that batch at 50 each with no tax, so the 500 tendered covers 10
        // × 50.
        var sale = await h.Get<ISalesService>().CreateInvoiceAsync(new CreateSalesInvoiceDto(
            h.WalkInId, h.WarehouseId, await h.OpenShiftAsync(), h.UserId, "Retail Price", 0m, "Cash", 500m, null,
            [new SalesInvoiceLineInputDto(drug.Id, batch.Id, 10m, h.UnitId, 50m, 0m, 0m)]));
        // The line id is read back because dispensing is recorded per line.
        var line = (await prescriptions.GetByIdAsync(rxId)).Lines.Single();
        // Records all 10 units as dispensed against the sale.
        await prescriptions.MarkLineDispensedAsync(new DispensePrescriptionLineDto(line.Id, 10m), sale.Id);

        var rx = await prescriptions.GetByIdAsync(rxId);
        // With every line fully dispensed the prescription becomes Fulfilled.
        Assert.Equal("Fulfilled", rx.Status);
        // The line carries the number of the invoice it was dispensed against.
        Assert.Equal(sale.InvoiceNo, rx.Lines.Single().InvoiceNo);
        // Twenty received less ten sold leaves 10 in the batch.
        Assert.Equal(10m, await h.Get<IStockService>().GetBatchStockAsync(batch.Id));
        // Dispensing one more unit on a line already fully dispensed must be refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            prescriptions.MarkLineDispensedAsync(new DispensePrescriptionLineDto(line.Id, 1m), sale.Id));
    }

    [Fact]
    public async Task Controlled_drug_sale_enters_the_register_under_the_pharmacist_on_duty()
    {
        await using var h = await ModuleHost.StartAsync();
        var morphine = await h.AddProductAsync("Morphine 10mg", 80m, 50m);
        var paracetamol = await h.AddProductAsync("Paracetamol", 5m, 2m);
        // The schedule is set on the tracked product and saved through the same context.
        morphine.DrugSchedule = RetailPOS.Domain.Enums.DrugSchedule.Controlled;
        await h.Db.SaveChangesAsync();
        await h.ReceiveAsync(morphine, 5m);
        await h.ReceiveAsync(paracetamol, 5m);
        var register = h.Get<IControlledSubstanceService>();
        // Puts a pharmacist on duty; a second start while one is on duty must throw.
        await register.StartDutyAsync(new StartPharmacistDutyDto("Nadia", "PH-9"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => register.StartDutyAsync(new StartPharmacistDutyDto("Other", null)));
        // One controlled and one ordinary item; 80 + 5 = 85 tendered.
        var sale = await h.Get<ISalesService>().CreateInvoiceAsync(new CreateSalesInvoiceDto(
            h.WalkInId, h.WarehouseId, await h.OpenShiftAsync(), h.UserId, "Retail Price", 0m, "Cash", 85m, null,
            [new SalesInvoiceLineInputDto(morphine.Id, null, 1m, h.UnitId, 80m, 0m, 0m),
             new SalesInvoiceLineInputDto(paracetamol.Id, null, 1m, h.UnitId, 5m, 0m, 0m)]));

        // Logging is called twice for the same sale.
        await register.LogDispenseIfControlledAsync(sale.Id);
        await register.LogDispenseIfControlledAsync(sale.Id);

        // A single row for the day shows only the controlled line was logged and the second call
        // added none.
        var row = Assert.Single(await register.SearchDispenseLogAsync(DateTime.Today, DateTime.Today));
        Assert.Equal(morphine.Id, row.ProductId);
        // The row records the pharmacist who was on duty at the time.
        Assert.Equal("Nadia", row.PharmacistName);
        var pdf = await register.GenerateRegisterPdfAsync(DateTime.Today, DateTime.Today);
        // A PDF file starts with the ASCII bytes %PDF.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
    }

    [Fact]
    public async Task Clinic_visit_is_billed_with_the_doctors_share()
    {
        await using var h = await ModuleHost.StartAsync();
        var clinic = h.Get<IClinicService>();
        var patient = await clinic.SavePatientAsync(new UpsertClinicPatientDto(0, "Sara Ahmed", null, 30, "Female",
            null, null, null, null, null, null, null, null));
        // The 40 given here matches the asserted share: 500 × 40 / 100 = 200.
        var doctor = await clinic.SaveDoctorAsync(new UpsertClinicDoctorDto(0, "", "Dr Amina", "GP", null, null, 500m, 40m));
        // The service costs 500 at the lowest tax rate.
        var service = await clinic.SaveServiceAsync(new UpsertClinicServiceDto(0, "", "Consultation", "Consultation",
            500m, await ZeroTaxAsync(h), true, true, []), h.UserId);

        var shift = await h.OpenShiftAsync();
        // The first argument is the request key that the repeated call below reuses.
        var visit = await clinic.CreateVisitAsync(new CreateClinicVisitDto("visit-1", patient, doctor,
            shift, h.UserId, "Fever", "", [new ClinicVisitLineInputDto(service, 1m, 500m)], 0m, "Cash"));

        // A visit is billed through a sales invoice, so it must carry an invoice id.
        Assert.True(visit.SalesInvoiceId > 0);
        Assert.Equal(500m, visit.NetTotal);
        // 40 percent of the 500 net total gives 200.
        Assert.Equal(200m, visit.DoctorShareAmount);
        // The same request key returns the same visit instead of billing twice.
        var again = await clinic.CreateVisitAsync(new CreateClinicVisitDto("visit-1", patient, doctor,
            shift, h.UserId, "Fever", "", [new ClinicVisitLineInputDto(service, 1m, 500m)], 0m, "Cash"));
        // The second call with the same key must return the first visit's id.
        Assert.Equal(visit.Id, again.Id);
    }

    [Fact]
    public async Task Clinic_sample_data_is_removed_with_its_products_customers_and_supplier()
    {
        await using var h = await ModuleHost.StartAsync();
        // Seeds the clinic demo data, then removes it.
        await ClinicDemoData.SeedAsync(h.Db, arabian: false);

        await ClinicDemoData.RemoveAsync(h.Db);

        // Demo rows are found by their DEMO- code prefix; none may remain in any of the four
        // tables.
        Assert.False(await h.Db.Products.AnyAsync(p => p.Code.StartsWith("DEMO-")));
        Assert.False(await h.Db.Categories.AnyAsync(c => c.Code.StartsWith("DEMO-")));
        Assert.False(await h.Db.Customers.AnyAsync(c => c.Code.StartsWith("DEMO-")));
        Assert.False(await h.Db.Suppliers.AnyAsync(s => s.Code.StartsWith("DEMO-")));
    }

    [Fact]
    public async Task Lab_order_results_are_flagged_against_the_ranges()
    {
        await using var h = await ModuleHost.StartAsync();
        var lab = h.Get<ILabService>();
        // The range passed here runs 12 to 16 with 7 and 20 as outer bounds; the results below
        // fall between those numbers.
        var testId = await lab.SaveTestAsync(new UpsertLabTestDto(0, "", "Haemoglobin", null, null, "Haematology",
            "Blood", "g/dL", "Numeric", 1, 24, 300m, null, 0m, true,
            [new LabRangeDto("Unknown", 0m, null, 12m, 16m, 7m, 20m, "", "")], await ZeroTaxAsync(h)), h.UserId);
        // Saving the lab test links it to a clinic service item, and that item's id is what a
        // visit bills.
        var serviceId = await h.Db.LabTests.Where(t => t.Id == testId).Select(t => t.ClinicServiceItemId).FirstAsync();
        var clinic = h.Get<IClinicService>();
        var patient = await clinic.SavePatientAsync(new UpsertClinicPatientDto(0, "Omar", null, 40, "Male",
            null, null, null, null, null, null, null, null));
        // Billing the lab service on a visit with no doctor creates the lab order read below.
        await clinic.CreateVisitAsync(new CreateClinicVisitDto("lab-1", patient, null, await h.OpenShiftAsync(),
            h.UserId, "", "", [new ClinicVisitLineInputDto(serviceId, 1m, 300m)], 0m, "Cash"));
        // SingleAsync also checks that the visit created exactly one order.
        var orderId = await h.Db.LabOrders.Select(o => o.Id).SingleAsync();

        // The sample is collected before any results are saved.
        await lab.CollectSampleAsync(orderId, h.UserId);
        var item = (await lab.GetOrderAsync(orderId)).Items.Single();
        // 10.5 is under 12 but above 7, and is expected to be flagged Low.
        var low = await lab.SaveResultsAsync(orderId, h.UserId, [new LabResultInputDto(item.Id, 10.5m, null, null)]);
        Assert.Equal("Low", low.Items.Single().Flag);
        // Saving again replaces the result; 21 is above 20 and is expected to be CriticalHigh.
        var critical = await lab.SaveResultsAsync(orderId, h.UserId, [new LabResultInputDto(item.Id, 21m, null, null)]);
        Assert.Equal("CriticalHigh", critical.Items.Single().Flag);
        // Verification moves the order to Verified.
        var verified = await lab.VerifyOrderAsync(orderId, h.UserId);
        Assert.Equal("Verified", verified.Status);
    }

    [Fact]
    public async Task Catering_event_is_quoted_paid_in_part_and_settled()
    {
        await using var h = await ModuleHost.StartAsync();
        var catering = h.Get<ICateringService>();
        var client = await catering.AddClientAsync("Hassan Family", "03001234567", null);
        var day = DateTime.Today.AddDays(10);
        // 100 guests priced PerHead at 10 each.
        var saved = await catering.SaveEventAsync(new SaveCateringEventDto(0, "evt-1", client.Id, "Walima", "Wedding",
            day, "Dinner", day.AddHours(19), day.AddHours(23), null, "Garden", null, null, 100, null, null, null,
            "PerHead", 1, 10m, 0m, 0m, null, null, []), h.UserId);
        // Quote, advance of 400 and confirmation happen in this order before the final bill.
        await catering.MarkQuotedAsync(saved.Id);
        await catering.ReceivePaymentAsync(new ReceiveCateringPaymentDto(saved.Id, 400m, "Cash", null, null, h.TerminalId), h.UserId);
        await catering.SetStatusAsync(saved.Id, "Confirmed", h.UserId);

        // The final bill raises a sales invoice, needing an open shift.
        var billed = await catering.CreateFinalBillAsync(saved.Id, h.UserId, await h.OpenShiftAsync());
        Assert.NotNull(billed.SalesInvoiceId);
        var open = await catering.GetAccountAsync(saved.Id);
        // 100 guests at 10 a head, billed with the catering tax, less the 400 advance.
        Assert.True(open.Billed >= 1000m);
        // What remains due is the billed amount less the 400 advance.
        Assert.Equal(open.Billed - 400m, open.Due);
        // Paying exactly the remaining due settles the account.
        await catering.ReceivePaymentAsync(new ReceiveCateringPaymentDto(saved.Id, open.Due, "Cash", null, null, h.TerminalId), h.UserId);

        var account = await catering.GetAccountAsync(saved.Id);
        Assert.Equal("Settled", account.Status);
        Assert.Equal(0m, account.Due);
        // A settled event cannot be billed a second time.
        await Assert.ThrowsAsync<InvalidOperationException>(() => catering.CreateFinalBillAsync(saved.Id, h.UserId, 1));
    }

    [Fact]
    public async Task Catering_item_out_at_another_event_that_day_is_not_issued_again()
    {
        await using var h = await ModuleHost.StartAsync();
        var catering = h.Get<ICateringService>();
        var client = await catering.AddClientAsync("Hassan Family", "03001234567", null);
        var day = DateTime.Today.AddDays(10);
        // Both events fall on the same day and differ only in key and slot.
        async Task<int> EventAsync(string key, string slot) => (await catering.SaveEventAsync(new SaveCateringEventDto(0, key,
            client.Id, "Walima", "Wedding", day, slot, day.AddHours(12), day.AddHours(15), null, "Garden", null, null, 100,
            null, null, null, "PerHead", 1, 10m, 0m, 0m, null, null, []), h.UserId)).Id;
        // The hire item is created with a quantity of 10.
        var item = await catering.SaveHireItemAsync(new UpsertCateringHireItemDto(0, "", "Chair", null, null, 10m, 0m));
        var lunch = await EventAsync("evt-l", "Lunch");
        var dinner = await EventAsync("evt-d", "Dinner");
        // Plans 8 chairs for lunch and issues them.
        await catering.IssueItemAsync(await catering.PlanItemAsync(new PlanCateringItemDto(lunch, item, 8m)), null);

        // Planning 5 more for dinner succeeds; only the issue is checked against availability.
        var row = await catering.PlanItemAsync(new PlanCateringItemDto(dinner, item, 5m));

        // 8 of the 10 chairs are out at lunch the same day.
        await Assert.ThrowsAsync<InvalidOperationException>(() => catering.IssueItemAsync(row, null));
    }

    [Fact]
    public async Task Restaurant_table_order_goes_to_the_kitchen_and_is_billed()
    {
        await using var h = await ModuleHost.StartAsync();
        // Priced at 15; ten units are then received so the sale has stock.
        var karahi = await h.AddProductAsync("Chicken karahi", 15m);
        await h.ReceiveAsync(karahi, 10m);
        // Uses the lowest-id restaurant table from the host's data.
        var table = await h.Db.RestaurantTables.OrderBy(t => t.Id).FirstAsync();
        var orders = h.Get<IRestaurantOrderService>();
        var order = await orders.OpenOrderAsync(new OpenRestaurantOrderDto(table.Id, await h.OpenShiftAsync(), h.UserId, 2));
        // Two units with a kitchen note.
        await orders.AddLineAsync(order.Id, new AddRestaurantOrderLineDto(karahi.Id, h.UnitId, 2m, "less spicy"));

        // Sending the kitchen order ticket marks every line as printed.
        var sent = await orders.SendKotAsync(order.Id);
        Assert.All(sent, l => Assert.True(l.KotPrinted));
        // Settling bills 2 × 15 = 30 in cash.
        var invoice = await orders.SettleOrderAsync(new SettleRestaurantOrderDto(order.Id, "Cash", 30m, 0m, null));

        Assert.Equal(30m, invoice.NetTotal);
        // A settled order is no longer the table's open order.
        Assert.Null(await orders.GetOpenOrderForTableAsync(table.Id));
    }

    [Fact]
    public async Task Production_order_consumes_its_bill_of_materials()
    {
        await using var h = await ModuleHost.StartAsync();
        var flour = await h.AddProductAsync("Flour", 2m, 1m);
        var yeast = await h.AddProductAsync("Yeast", 1m, 0.5m);
        var bread = await h.AddProductAsync("Bread", 5m);
        await h.ReceiveAsync(flour, 100m);
        await h.ReceiveAsync(yeast, 50m);
        var production = h.Get<IProductionService>();
        // The bill of materials makes 1 bread from 2 flour and 1 yeast.
        var bom = await production.CreateBomAsync(new CreateBomDto(bread.Id, "Bread loaf", 1m, h.UnitId, null,
            [new BomLineInputDto(flour.Id, 2m, h.UnitId), new BomLineInputDto(yeast.Id, 1m, h.UnitId)]));
        // An order for 5 loaves in the host warehouse.
        var order = await production.CreateProductionOrderAsync(new CreateProductionOrderDto(bom.Id, 5m, h.WarehouseId, DateTime.Today, null));

        var done = await production.CompleteProductionOrderAsync(order.Id);

        var stock = h.Get<IStockService>();
        Assert.Equal("Completed", done.Status);
        // Flour 100 − 5 × 2 = 90, yeast 50 − 5 × 1 = 45, and 5 loaves produced.
        Assert.Equal(90m, await stock.GetCurrentStockAsync(flour.Id, h.WarehouseId));
        Assert.Equal(45m, await stock.GetCurrentStockAsync(yeast.Id, h.WarehouseId));
        Assert.Equal(5m, await stock.GetCurrentStockAsync(bread.Id, h.WarehouseId));
        // Completing the order a second time must be refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => production.CompleteProductionOrderAsync(order.Id));
    }

    [Fact]
    public async Task Booked_order_is_approved_and_delivered()
    {
        await using var h = await ModuleHost.StartAsync();
        var soap = await h.AddProductAsync("Soap", 20m, 12m);
        await h.ReceiveAsync(soap, 10m);
        // Outlet and employees are added straight through the context and saved so their ids
        // exist.
        var outlet = new Customer { Code = "OUT-1", Name = "Corner Store" };
        var booker = new Employee { Code = "E-1", FullName = "Bilal", IsOrderBooker = true, DateOfJoining = DateTime.Today };
        var driver = new Employee { Code = "E-2", FullName = "Kamran", IsDeliveryDriver = true, DateOfJoining = DateTime.Today };
        h.Db.AddRange(outlet, booker, driver);
        await h.Db.SaveChangesAsync();
        var distribution = h.Get<IDistributionService>();
        // Booked for 3 soaps at 20 each.
        var bookedId = await distribution.CreateBookedOrderAsync(new CreateBookedOrderDto(outlet.Id, booker.Id, DateTime.Now,
            [new BookedOrderLineInputDto(soap.Id, 3m, h.UnitId, 20m)]));

        // Approval raises a sales invoice in the given warehouse and shift.
        var approved = await distribution.ApproveBookedOrderAsync(bookedId, h.WarehouseId, await h.OpenShiftAsync());
        Assert.Equal("Approved", approved.Status);
        var deliveries = h.Get<IDeliveryService>();
        // The delivery is assigned against the approved order's invoice.
        var delivery = await deliveries.AssignDeliveryAsync(approved.SalesInvoiceId!.Value, driver.Id);
        await deliveries.StartDeliveryAsync(delivery.Id);
        // Collects 3 × 20 = 60 in cash on delivery.
        var delivered = await deliveries.CompleteDeliveryAsync(new CompleteDeliveryDto(delivery.Id, 60m, "Cash", null));

        Assert.Equal("Delivered", delivered.Status);
        Assert.Equal(60m, delivered.AmountCollected);
        // Ten received less three delivered leaves 7.
        Assert.Equal(7m, await h.Get<IStockService>().GetCurrentStockAsync(soap.Id, h.WarehouseId));
        // An already approved booked order cannot be approved again.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            distribution.ApproveBookedOrderAsync(bookedId, h.WarehouseId, 1));
    }

    [Fact]
    public async Task Interaction_import_adds_the_new_generics_it_names()
    {
        await using var h = await ModuleHost.StartAsync();
        var pharmacy = h.Get<IPharmacyService>();
        // A header line and one data row, as UTF-8 bytes from the u8 literal.
        var csv = "GenericA,GenericB,Severity,Description\nWarfarin,Aspirin,Major,Bleeding risk\n"u8.ToArray();

        var result = await pharmacy.ImportInteractionsAsync(csv, "interactions.csv");

        // The one data row is created and nothing is skipped.
        Assert.Equal((1, 0), (result.Created, result.Skipped));
        var row = Assert.Single(await pharmacy.GetInteractionsAsync());
        // The stored interaction keeps both generics and the severity from the row.
        Assert.Equal(("Warfarin", "Aspirin", "Major"), (row.GenericA, row.GenericB, row.Severity));
    }
}
