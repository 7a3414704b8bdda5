// Stand-in for Google's sign-in and Drive: runs until stopped; --urls sets where it listens, --account the e-mail signed in when the request names none.
var app = GoogleDrive.LocalGoogleDrive.Create(args);
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Google sign-in and Drive stand-in at " + string.Join(", ", app.Urls)));
await app.RunAsync();
