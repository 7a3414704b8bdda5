// Stand-in for the Anthropic Messages API (document reading): runs until stopped; --urls sets where it listens, --api-key the key it accepts.
var app = DocumentReader.LocalDocumentReader.Create(args);
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Document reader stand-in at " + string.Join(", ", app.Urls)));
await app.RunAsync();
