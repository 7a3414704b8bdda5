// Stand-in for the sync cloud: runs until stopped; --urls sets where it listens, --admin-secret the secret the desktop's admin calls carry.
var app = SyncCloud.LocalSyncCloud.Create(args);
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Sync cloud stand-in at " + string.Join(", ", app.Urls)));
await app.RunAsync();
