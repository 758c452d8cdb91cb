// Stand-in of the maker's update server (see UpdateServer.cs).
// Usage: dotnet run --project stubs/update-server -- <installer> <version> [port]
using SimpleStart.Stubs;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/update-server -- <installer> <version> [port]");
    return 1;
}

var port = args.Length > 2 ? int.Parse(args[2]) : 5080;
using var server = UpdateServer.Start(args[0], args[1], port);
Console.WriteLine($"Serving {args[0]} as version {args[1]}.");
Console.WriteLine($"Point the program at it with SIMPLESTART_UPDATE_URL={server.VersionUrl}");
Console.WriteLine("Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
