// Stand-in for the ZATCA (Fatoora) gateway: runs the local gateway until stopped; --urls sets where it listens.
var app = ZatcaGateway.Gateway.Create(args);
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("ZATCA gateway stand-in at " + string.Join(", ", app.Urls)));
await app.RunAsync();
