// Stand-in for the RetailPOS REST API that the HTTP clients of RetailPOS.Client.Core call; it listens on 127.0.0.1 only.
// Usage: RetailPosApi [sqlite file] [url]; defaults: retailpos-api.db beside the program, http://127.0.0.1:5280.
using RetailPosApi;

var database = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "retailpos-api.db");
var url = args.Length > 1 ? args[1] : "http://127.0.0.1:5280";
await using var app = await RetailPosApiServer.StartAsync(database, url);
Console.WriteLine($"RetailPOS API stand-in listening on {url} with {database}");
await app.WaitForShutdownAsync();
