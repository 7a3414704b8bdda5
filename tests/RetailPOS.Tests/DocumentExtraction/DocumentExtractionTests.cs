/*
 * Reads a receipt image through the document extraction service, which a setting points at a local
 * reader started with one accepted API key, and checks the fields it returns and what applying
 * them does. Each test starts its own reader and module host. ReadReceiptAsync writes the key
 * setting before every read, so one test can use the accepted key and another a refused one. A
 * successful reading leaves a log entry that ApplyAsExpenseAsync turns into an expense once, and a
 * refused key is reported as a failed result, not as an exception.
 */
using System.Globalization;
using DocumentReader;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Tests.Modules;

namespace RetailPOS.Tests.DocumentExtraction;

/// <summary>
/// The AI-assisted entry's reading of a receipt photo through DocumentExtractionService and its
/// provider, pointed by the DocumentExtraction.* settings at the document reader stand-in.
/// </summary>
public sealed class DocumentExtractionTests : IAsyncLifetime
{
    private LocalDocumentReader _reader = null!;
    private ModuleHost _host = null!;

    public async Task InitializeAsync()
    {
        _reader = await LocalDocumentReader.StartAsync("sk-test");
        _host = await ModuleHost.StartAsync();
        // Every extraction request goes to the local reader's address from here on.
        await _host.Get<ISystemSettingsService>().SetValueAsync("DocumentExtraction.ApiUrl", _reader.BaseUri);
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _reader.DisposeAsync();
    }

    private async Task<ExtractDocumentResultDto> ReadReceiptAsync(string apiKey)
    {
        await _host.Get<ISystemSettingsService>().SetValueAsync("DocumentExtraction.AnthropicApiKey", apiKey);
        // The image is read from a DocumentExtraction folder next to the test assembly.
        var png = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "DocumentExtraction", "receipt.png"));
        return await _host.Get<IDocumentExtractionService>().ExtractAsync(new ExtractDocumentRequestDto(png, "image/png", "ExpenseVoucher"));
    }

    [Fact]
    public async Task An_expense_receipt_is_read_into_the_entry_fields_and_applied_as_an_expense()
    {
        var result = await ReadReceiptAsync("sk-test");

        Assert.True(result.Success, result.ErrorMessage);
        var f = result.ExtractedFields!;
        Assert.Equal(("GREEN VALLEY HARDWARE", "Generator repair"), (f["paid_to"], f["expense_type"]));
        // NumberStyles.Number accepts thousands separators, so a value such as "1,250.00" parses
        // to 1250.
        var amount = decimal.Parse(f["amount"], NumberStyles.Number, CultureInfo.InvariantCulture);
        var date = DateTime.Parse(f["date"], CultureInfo.InvariantCulture);
        Assert.Equal((1250m, new DateTime(2026, 11, 12)), (amount, date));
        // The reader must report a confidence of at least 0.5 and no more than 1.
        Assert.InRange(result.ConfidenceScore!.Value, 0.5m, 1m);

        // The reviewed fields are applied as the screen's Apply does.
        var service = _host.Get<IDocumentExtractionService>();
        var category = await _host.Get<IExpenseService>().AddCategoryAsync("Repairs");
        await service.ApplyAsExpenseAsync(new ApplyExtractionAsExpenseDto(result.LogId, date, f["expense_type"], category.Id, f["paid_to"], amount, "Cash"));
        var log = await service.GetByIdAsync(result.LogId);
        Assert.Equal("Applied", log.Status);
        // The reference is "Expense#" followed by the expense id, so slicing past the prefix turns
        // "Expense#7" into 7.
        var expenseId = int.Parse(log.AppliedEntryReference!["Expense#".Length..]);
        Assert.Equal(1250m, (await _host.Get<IExpenseService>().GetForEditAsync(expenseId)).Amount);
        // Once applied, the reading no longer waits for review.
        Assert.Empty(await service.GetPendingReviewAsync());
    }

    [Fact]
    public async Task A_refused_key_comes_back_as_a_failed_reading()
    {
        var result = await ReadReceiptAsync("sk-wrong");

        Assert.False(result.Success);
        // The failure message carries the reader's 401 status.
        Assert.Contains("401", result.ErrorMessage);
        // A failed reading gives an empty field set, not null.
        Assert.Empty(result.ExtractedFields!);
    }

    [Fact]
    public async Task An_applied_reading_is_not_applied_a_second_time()
    {
        var result = await ReadReceiptAsync("sk-test");
        var service = _host.Get<IDocumentExtractionService>();
        var category = await _host.Get<IExpenseService>().AddCategoryAsync("Repairs");
        var apply = new ApplyExtractionAsExpenseDto(result.LogId, DateTime.Today, "Generator repair", category.Id, "GREEN VALLEY HARDWARE", 1250m, "Cash");

        await service.ApplyAsExpenseAsync(apply);

        // The second apply on the same log is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ApplyAsExpenseAsync(apply));
    }
}
