/*
 * Drives the WhatsApp service against a local Graph API that checks the access token and records
 * messages. Setup redirects the base URL setting to that API before any service call. One test
 * forces the monthly automation run and expects the report PDF sent as a document to the owner's
 * number. The other expects a wrong token to be refused with nothing recorded.
 */
using System.Text;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Services;
using RetailPOS.Tests.Modules;
using WhatsAppCloud;

namespace RetailPOS.Tests.Messaging;

/// <summary>WhatsApp through WhatsAppService to the local Cloud API, pointed there by its base URL setting.</summary>
public sealed class WhatsAppTests : IAsyncLifetime
{
    private LocalGraphApi _graph = null!;
    private ModuleHost _host = null!;

    public async Task InitializeAsync()
    {
        _graph = await LocalGraphApi.StartAsync("wa-token");
        _host = await ModuleHost.StartAsync();
        await _host.Get<ISystemSettingsService>().SetValueAsync(WhatsAppService.ApiBaseUrlSettingKey, _graph.BaseUri);
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _graph.DisposeAsync();
    }

    private Task SaveAsync(string token) => _host.Get<IWhatsAppService>()
        .SaveSettingsAsync(new WhatsAppSettingsDto(true, "1055", token, "+966 50 000 0000"));

    [Fact]
    public async Task The_monthly_report_package_goes_to_the_owner_as_a_document()
    {
        await SaveAsync("wa-token");
        // The owner number is stored with a plus, spaces and a dash; the recipient is expected as
        // digits only, 966501234567.
        await _host.Get<ISystemSettingsService>().SetValueAsync("Automation.OwnerWhatsAppNumber", "+966 50-123 4567");

        var run = await _host.Get<IAutomationService>().RunMonthlyAutomationAsync(force: true);

        Assert.Contains("Monthly report sent to owner.", run.Details);
        var sent = Assert.Single(_graph.Messages, m => m.Type == "document");
        // The report is for the previous month, so the expected file name uses today minus one
        // month in yyyy-MM form.
        var month = DateTime.Today.AddMonths(-1);
        Assert.Equal("966501234567", sent.To);
        Assert.Equal($"Monthly-Report-{month:yyyy-MM}.pdf", sent.FileName);
        Assert.Equal("application/pdf", sent.Document!.MimeType);
        // The first four bytes of the attached content must be the PDF file signature.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(sent.Document.Content, 0, 4));
    }

    [Fact]
    public async Task A_wrong_access_token_is_refused()
    {
        await SaveAsync("expired");

        var error = await _host.Get<IWhatsAppService>().SendTextMessageAsync("966501234567", "Hello");

        // The API's error text is passed back in the return value after the "Send failed: "
        // prefix.
        Assert.StartsWith("Send failed: Invalid OAuth access token", error);
        Assert.Empty(_graph.Messages);
    }
}
