/*
 * Sends SMS through the SMS service to a local gateway that checks a username and password and
 * records what it receives. Each test first saves settings pointing at the gateway's own host and
 * port through SmsAsync. The tests cover a reminder reaching its number, recovery after the stored
 * password cannot be read, and a refused password.
 */
using RetailPOS.Application.Services;
using RetailPOS.Tests.Modules;
using SmsGateway;

namespace RetailPOS.Tests.Messaging;

/// <summary>SMS through SmsService to the local gateway phone, as the receivables screen sends its reminders.</summary>
public sealed class SmsTests : IAsyncLifetime
{
    private LocalSmsGateway _phone = null!;
    private ModuleHost _host = null!;

    public async Task InitializeAsync()
    {
        _phone = await LocalSmsGateway.StartAsync("pos", "s3cret");
        _host = await ModuleHost.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _phone.DisposeAsync();
    }

    private async Task<ISmsService> SmsAsync(string password)
    {
        var sms = _host.Get<ISmsService>();
        // Host and port come from the running gateway's endpoint, so the service dials wherever
        // that gateway is listening.
        await sms.SaveSettingsAsync(new SmsSettingsDto(true, _phone.Endpoint.Host, _phone.Endpoint.Port, "pos", password, "Test Mart"));
        return sms;
    }

    [Fact]
    public async Task A_receivables_reminder_is_sent_to_the_customer_number()
    {
        var sms = await SmsAsync("s3cret");
        var message = SmsMessageComposer.DueBalanceReminder((await sms.GetSettingsAsync())!.SenderLabel ?? "", "Ali Traders", 1250m);

        // A null return means the send succeeded; failures come back as a message string.
        Assert.Null(await sms.SendTextMessageAsync("0300-1234567", message));

        var sent = Assert.Single(_phone.Messages);
        // "0300-1234567" goes out as "+923001234567": the dash is dropped and the leading 0
        // becomes the +92 prefix.
        Assert.Equal(new[] { "+923001234567" }, sent.PhoneNumbers);
        Assert.Equal(message, sent.Text);
        Assert.Contains("Ali Traders", sent.Text);
    }

    [Fact]
    public async Task A_password_entered_again_after_an_unreadable_one_is_used()
    {
        var sms = await SmsAsync("s3cret");
        // Overwrites the stored password with a value the service cannot read back, which the
        // connection test then reports.
        await _host.Get<ISystemSettingsService>().SetValueAsync("Sms.Password", "dpapi:AAAA");
        Assert.Contains("cannot be read", await sms.TestConnectionAsync());

        // Saving the settings again with the password typed in replaces the unreadable value,
        // after which the connection test succeeds.
        await sms.SaveSettingsAsync((await sms.GetSettingsAsync())! with { Password = "s3cret" });

        Assert.Null(await sms.TestConnectionAsync());
    }

    [Fact]
    public async Task A_wrong_password_is_refused_and_nothing_is_sent()
    {
        var sms = await SmsAsync("wrong");

        Assert.Contains("rejected", await sms.TestConnectionAsync());
        // The refused password makes the send return an error string rather than throw, and the
        // gateway records no message.
        Assert.StartsWith("SMS send failed", await sms.SendTextMessageAsync("03001234567", "Balance due"));
        Assert.Empty(_phone.Messages);
    }
}
