// Stand-in for the SMS gateway phone app's Local Server: runs until stopped; --urls sets where it listens, --username and --password the credentials it accepts.
var app = SmsGateway.LocalSmsGateway.Create(args);
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("SMS gateway stand-in at " + string.Join(", ", app.Urls)));
await app.RunAsync();
