// Stand-in for the WhatsApp Business Cloud API: runs until stopped; --urls sets where it listens, --token the access token it accepts.
var app = WhatsAppCloud.LocalGraphApi.Create(args);
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("WhatsApp Cloud API stand-in at " + string.Join(", ", app.Urls)));
await app.RunAsync();
