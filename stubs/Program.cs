// The stand-in server for the outside services (see StandIn.cs), run by hand:
//   dotnet run --project stubs -- <port> [data folder]
using Stubs;

int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
using var standIn = StandIn.Start(port, args.Length > 1 ? args[1] : null);
Console.WriteLine($"Stand-ins listening on {standIn.BaseUrl} (Ctrl+C stops)");
Console.WriteLine($"  PINEAPPLE_UPDATE_URL={standIn.BaseUrl}/pineapple/update.json");
Console.WriteLine($"  DYNAMICISLAND_LRCLIB_URL={standIn.BaseUrl}");
Console.WriteLine($"  DYNAMICISLAND_RADIO_URL={standIn.BaseUrl}");
Console.WriteLine($"  DYNAMICISLAND_TRANSLATE_URL={standIn.BaseUrl}");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
