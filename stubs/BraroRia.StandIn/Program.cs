// Stand-in for miner hardware, for tests and tries: it plays one miner a loopback address on the
// ports the program calls (HTTP 80, TCP 4028) and keeps each miner's state, so pools written are
// read back and a restart or factory reset shows. It is no firmware. Brands by position:
// Antminer, Goldshell, NerdQaxe, iBeLink.
using BraroRia.StandIn;

var miners = StandIn.Assign(args.Length > 0 ? args : ["127.0.0.11", "127.0.0.13", "127.0.0.16", "127.0.0.17"]);
await using var running = await StandIn.StartAsync(miners);
foreach (var m in miners) Console.WriteLine($"{m.Brand} on {m.Ip}");
Console.WriteLine("Press Ctrl+C to stop.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
