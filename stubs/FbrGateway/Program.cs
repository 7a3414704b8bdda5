// Stand-in for FBR's Digital Invoicing gateway: runs until stopped; --urls sets where it listens, --token the security token and --posid the POS id it accepts.
var app = FbrGateway.LocalFbrGateway.Create(args);
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("FBR gateway stand-in at " + string.Join(", ", app.Urls)));
await app.RunAsync();
