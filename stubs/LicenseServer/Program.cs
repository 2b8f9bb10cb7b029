// Stand-in for the EldeTia licence server: starts RefusingLicenseServer on 127.0.0.1 (port from
// the first argument, 5480 by default) and refuses every request until Ctrl+C.
using LicenseServer;

var port = args.Length > 0 ? int.Parse(args[0]) : 5480;
using var server = new RefusingLicenseServer(port);
server.Start();
Console.WriteLine($"Refusing licence server stand-in listening on {server.Url} (Ctrl+C to stop)");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
