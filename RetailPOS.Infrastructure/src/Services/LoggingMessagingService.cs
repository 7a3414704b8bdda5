/*
 * Sends messages without any network call: each send appends a timestamped line to a log file
 * under the app's base directory and saves a MessageLog row marked successful. The receipt and
 * reminder helpers build templated text with a currency symbol from system settings and route it
 * through SendAsync, so every path ends in the same file write and database save.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Stub IMessagingService implementation.
/// Writes every "message" to an append-only log file instead of sending it
/// over any network.
/// </summary>
public class LoggingMessagingService : IMessagingService
{
    private readonly RetailPosDbContext _db;
    private readonly ISystemSettingsService _settings;
    private readonly string _logPath;

    public LoggingMessagingService(RetailPosDbContext db, ISystemSettingsService settings)
    {
        _db = db;
        _settings = settings;
        _logPath = Path.Combine(AppContext.BaseDirectory, "logs", "messaging-stub.log");
        // The folder is created up front so later appends do not fail on a missing directory; this
        // call does nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
    }

    /// <summary>
    /// Falls back to "SAR" when the setting returns null.
    /// </summary>
    private async Task<string> GetCurrencySymbolAsync(CancellationToken ct) =>
        await _settings.GetValueAsync("General.CurrencySymbol", ct) ?? "SAR";

    public async Task<SendMessageResult> SendAsync(SendMessageRequest request, CancellationToken ct = default)
    {
        // The media suffix is added only when MediaUrl is non-null.
        var logLine = $"[{DateTime.UtcNow:u}] STUB SEND ({request.Channel}) to {request.PhoneNumber}: {request.Message}"
            + (request.MediaUrl != null ? $" [media: {request.MediaUrl}]" : "");
        // The file is written before the database save, so if SaveChangesAsync throws, the log
        // line remains but no result is returned.
        await File.AppendAllTextAsync(_logPath, logLine + Environment.NewLine, ct);

        // The "N" format gives 32 hex digits without hyphens; the same id is stored in the row and
        // returned to the caller.
        var providerMessageId = $"stub-{Guid.NewGuid():N}";
        _db.MessageLogs.Add(new MessageLog
        {
            Channel = request.Channel.ToString(),
            PhoneNumber = request.PhoneNumber,
            MessageBody = request.Message,
            Success = true,
            ProviderMessageId = providerMessageId
        });
        await _db.SaveChangesAsync(ct);

        return new SendMessageResult(Success: true, ProviderMessageId: providerMessageId, ErrorMessage: null);
    }

    public async Task<SendMessageResult> SendInvoiceReceiptAsync(
        MessageChannel channel,
        string phoneNumber,
        string invoiceNo,
        decimal netTotal,
        DateTime invoiceDate,
        string businessName,
        CancellationToken ct = default)
    {
        var currency = await GetCurrencySymbolAsync(ct);
        // N2 uses the current culture, so 1234.5 shows as "1,234.50" under en-US.
        var message = $"{businessName}\n" +
                      $"Invoice: {invoiceNo}\n" +
                      $"Date: {invoiceDate:dd MMM yyyy}\n" +
                      $"Amount: {currency} {netTotal:N2}\n" +
                      $"Thank you for your purchase!";
        return await SendAsync(new SendMessageRequest(channel, phoneNumber, message, null), ct);
    }

    public async Task<SendMessageResult> SendBalanceReminderAsync(
        MessageChannel channel,
        string phoneNumber,
        string customerName,
        decimal outstandingBalance,
        string businessName,
        CancellationToken ct = default)
    {
        var currency = await GetCurrencySymbolAsync(ct);
        var message = $"{businessName}\n" +
                      $"Dear {customerName}, your outstanding balance is {currency} {outstandingBalance:N2}. " +
                      $"Kindly clear your dues at your earliest convenience. Thank you.";
        return await SendAsync(new SendMessageRequest(channel, phoneNumber, message, null), ct);
    }
}
