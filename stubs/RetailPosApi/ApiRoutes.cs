// Stand-in for the RetailPOS REST API: the routes the HTTP clients call and the service method behind each.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Services;

namespace RetailPosApi;

public static class ApiRoutes
{
    private record SettingValue(string Key, string? Value);
    private record SettingBody(string? Value);
    private record InvoiceReceiptBody(MessageChannel Channel, string PhoneNumber, string InvoiceNo, decimal NetTotal, DateTime InvoiceDate, string? BusinessName);
    private record BalanceReminderBody(MessageChannel Channel, string PhoneNumber, string CustomerName, decimal OutstandingBalance, string? BusinessName);
    private record CustomerPaymentBody(decimal Amount, string PaymentMode, string? Reference, DateTime PaymentDate, string? SlipNo, string? Notes, int? TerminalId, int? MoneyAccountId);
    private record VoidBody(int VoidedByUserId, string Reason);

    private static IResult FoundOr404<T>(T? value) => value is null ? Results.NotFound() : Results.Ok(value);

    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/api/auth/login", async (LoginRequestDto request, IAuthService auth, ApiSession session, CancellationToken ct) =>
        {
            var response = await auth.LoginAsync(request, ct);
            if (response.Success) session.UserId = response.UserId;
            return response;
        });

        app.MapGet("/api/brands", (IBrandService s, CancellationToken ct) => s.GetAllAsync(ct));
        app.MapPost("/api/brands", (UpsertBrandDto dto, IBrandService s, CancellationToken ct) => s.CreateAsync(dto, ct));
        app.MapPut("/api/brands/{id:int}", (int id, UpsertBrandDto dto, IBrandService s, CancellationToken ct) => s.UpdateAsync(id, dto, ct));
        app.MapDelete("/api/brands/{id:int}", (int id, IBrandService s, CancellationToken ct) => s.DeleteAsync(id, ct));

        app.MapGet("/api/categories", (ICategoryService s, CancellationToken ct) => s.GetAllAsync(ct));
        app.MapGet("/api/categories/{id:int}", async (int id, ICategoryService s, CancellationToken ct) => FoundOr404(await s.GetByIdAsync(id, ct)));
        app.MapPost("/api/categories", (UpsertCategoryDto dto, ICategoryService s, CancellationToken ct) => s.CreateAsync(dto, ct));
        app.MapPut("/api/categories/{id:int}", (int id, UpsertCategoryDto dto, ICategoryService s, CancellationToken ct) => s.UpdateAsync(id, dto, ct));
        app.MapDelete("/api/categories/{id:int}", (int id, ICategoryService s, CancellationToken ct) => s.DeleteAsync(id, ct));

        app.MapGet("/api/units", (IUnitService s, CancellationToken ct) => s.GetAllAsync(ct));
        app.MapPost("/api/units", (UpsertUnitDto dto, IUnitService s, CancellationToken ct) => s.CreateAsync(dto, ct));
        app.MapPut("/api/units/{id:int}", (int id, UpsertUnitDto dto, IUnitService s, CancellationToken ct) => s.UpdateAsync(id, dto, ct));
        app.MapDelete("/api/units/{id:int}", (int id, IUnitService s, CancellationToken ct) => s.DeleteAsync(id, ct));

        app.MapGet("/api/products", (string? search, int? categoryId, int? brandId, int? max, IProductService s, CancellationToken ct)
            => s.SearchAsync(search, categoryId, brandId, ct, max));
        app.MapGet("/api/products/page", (int page, int pageSize, bool activeOnly, string? search, int? categoryId, int? brandId, IProductService s, CancellationToken ct)
            => s.SearchPageAsync(search, categoryId, activeOnly, page, pageSize, brandId, ct));
        app.MapGet("/api/products/by-barcode/{barcode}", async (string barcode, IProductService s, CancellationToken ct) => FoundOr404(await s.GetByBarcodeAsync(barcode, ct)));
        app.MapGet("/api/products/{id:int}/available-batches", (int id, IProductService s, CancellationToken ct) => s.GetAvailableBatchesAsync(id, ct));
        app.MapGet("/api/products/{id:int}", async (int id, IProductService s, CancellationToken ct) => FoundOr404(await s.GetByIdAsync(id, ct)));
        app.MapPost("/api/products", (UpsertProductDto dto, IProductService s, ApiSession session, CancellationToken ct) => s.CreateAsync(dto, session.RequireUser(), ct));
        app.MapPut("/api/products/{id:int}", (int id, UpsertProductDto dto, IProductService s, CancellationToken ct) => s.UpdateAsync(id, dto, ct));
        app.MapDelete("/api/products/{id:int}", (int id, IProductService s, CancellationToken ct) => s.DeleteAsync(id, ct));

        app.MapGet("/api/settings", (ISystemSettingsService s, CancellationToken ct) => s.GetAllAsync(ct));
        app.MapGet("/api/settings/{key}", async (string key, ISystemSettingsService s, CancellationToken ct) => new SettingValue(key, await s.GetValueAsync(key, ct)));
        app.MapPut("/api/settings/{key}", (string key, SettingBody body, ISystemSettingsService s, CancellationToken ct) => s.SetValueAsync(key, body.Value!, ct));

        app.MapPost("/api/messaging/send-invoice-receipt", (InvoiceReceiptBody b, IMessagingService s, CancellationToken ct)
            => s.SendInvoiceReceiptAsync(b.Channel, b.PhoneNumber, b.InvoiceNo, b.NetTotal, b.InvoiceDate, b.BusinessName!, ct));
        app.MapPost("/api/messaging/send-balance-reminder", (BalanceReminderBody b, IMessagingService s, CancellationToken ct)
            => s.SendBalanceReminderAsync(b.Channel, b.PhoneNumber, b.CustomerName, b.OutstandingBalance, b.BusinessName!, ct));

        app.MapGet("/api/customers", (string? search, ICustomerService s, CancellationToken ct) => s.SearchAsync(search!, ct));
        app.MapGet("/api/customers/receivables", (ICustomerService s, CancellationToken ct) => s.GetReceivablesAsync(ct));
        app.MapGet("/api/customers/{id:int}", (int id, ICustomerService s, CancellationToken ct) => s.GetByIdAsync(id, ct));
        app.MapPost("/api/customers", (UpsertCustomerDto dto, ICustomerService s, CancellationToken ct) => s.CreateAsync(dto, ct));
        app.MapPut("/api/customers/{id:int}", (int id, UpsertCustomerDto dto, ICustomerService s, CancellationToken ct) => s.UpdateAsync(id, dto, ct));
        app.MapDelete("/api/customers/{id:int}", (int id, ICustomerService s, CancellationToken ct) => s.DeleteAsync(id, ct));
        app.MapGet("/api/customers/{id:int}/balance", (int id, ICustomerService s, CancellationToken ct) => s.GetCurrentBalanceAsync(id, ct));
        app.MapGet("/api/customers/{id:int}/ledger", (int id, ICustomerService s, CancellationToken ct) => s.GetLedgerAsync(id, ct));
        app.MapPost("/api/customers/{id:int}/payments", (int id, CustomerPaymentBody b, ICustomerService s, CancellationToken ct)
            => s.RecordPaymentAsync(id, b.Amount, b.PaymentMode, b.Reference!, b.PaymentDate, b.SlipNo!, b.Notes!, b.TerminalId, b.MoneyAccountId, ct));
        app.MapGet("/api/customers/{id:int}/payments", (int id, ICustomerService s, CancellationToken ct) => s.GetPaymentHistoryAsync(id, ct));
        app.MapPut("/api/customers/payments/{paymentId:int}", (int paymentId, UpdatePartyPaymentDto dto, ICustomerService s, CancellationToken ct) => s.UpdatePaymentAsync(paymentId, dto, ct));
        app.MapDelete("/api/customers/payments/{paymentId:int}", (int paymentId, ICustomerService s, CancellationToken ct) => s.DeletePaymentAsync(paymentId, ct));

        app.MapPost("/api/sales", (CreateSalesInvoiceDto dto, ISalesService s, CancellationToken ct) => s.CreateInvoiceAsync(dto, ct));
        app.MapGet("/api/sales/held", (ISalesService s, CancellationToken ct) => s.GetHeldOrdersAsync(ct));
        app.MapPost("/api/sales/held/{id:int}/resume", (int id, ISalesService s, CancellationToken ct) => s.ResumeHeldOrderAsync(id, ct));
        app.MapPost("/api/sales/held/{id:int}/complete", (int id, CreateSalesInvoiceDto dto, ISalesService s, CancellationToken ct) => s.CompleteHeldOrderAsync(id, dto, ct));
        app.MapDelete("/api/sales/held/{id:int}", (int id, ISalesService s, CancellationToken ct) => s.DeleteHeldOrderAsync(id, ct));
        app.MapGet("/api/sales/search", (DateTime? fromDate, DateTime? toDate, string? searchText, ISalesService s, CancellationToken ct) => s.SearchInvoicesAsync(fromDate, toDate, searchText, ct));
        app.MapGet("/api/sales/voided", (DateTime? fromDate, DateTime? toDate, ISalesService s, CancellationToken ct) => s.GetVoidedSalesAsync(fromDate, toDate, ct));
        app.MapPost("/api/sales/{id:int}/void", (int id, VoidBody b, ISalesService s, CancellationToken ct) => s.VoidInvoiceAsync(id, b.VoidedByUserId, b.Reason, ct));
        app.MapGet("/api/sales/{id:int}", (int id, ISalesService s, CancellationToken ct) => s.GetByIdAsync(id, ct));

        app.MapGet("/api/sales-returns/lookup-by-invoice/{invoiceNo}", async (string invoiceNo, ISalesReturnService s, CancellationToken ct) => FoundOr404(await s.LookupByInvoiceNoAsync(invoiceNo, ct)));
        app.MapGet("/api/sales-returns/lookup-by-barcode/{barcode}", async (string barcode, ISalesReturnService s, CancellationToken ct) => FoundOr404(await s.LookupByBarcodeAsync(barcode, ct)));
        app.MapPost("/api/sales-returns", (CreateSalesReturnDto dto, ISalesReturnService s, ApiSession session, CancellationToken ct) => s.CreateReturnAsync(dto, session.RequireUser(), ct));
        app.MapGet("/api/sales-returns/invoices", (DateTime from, DateTime to, string? q, ISalesReturnService s, CancellationToken ct) => s.SearchInvoicesAsync(from, to, q, ct));

        app.MapPost("/api/shifts/open", (OpenShiftRequest request, IShiftService s, CancellationToken ct) => s.OpenShiftAsync(request, ct));
        app.MapPost("/api/shifts/close", (CloseShiftRequest request, IShiftService s, CancellationToken ct) => s.CloseShiftAsync(request, ct));
        app.MapGet("/api/shifts/{id:int}/summary", (int id, IShiftService s, CancellationToken ct) => s.GetShiftSummaryAsync(id, ct));
        app.MapGet("/api/shifts/open-for-terminal/{terminalId:int}", (int terminalId, IShiftService s, CancellationToken ct) => s.GetOpenShiftIdForTerminalAsync(terminalId, ct));
        app.MapGet("/api/shifts/history", (DateTime? fromDate, DateTime? toDate, IShiftService s, CancellationToken ct) => s.GetShiftHistoryAsync(fromDate, toDate, ct));
        app.MapGet("/api/shifts/attendant-accountability", (DateTime fromDate, DateTime toDate, IShiftService s, CancellationToken ct) => s.GetAttendantAccountabilityAsync(fromDate, toDate, ct));
    }
}
