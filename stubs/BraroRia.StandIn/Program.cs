// Stand-in for miner hardware, for tests and tries: it plays one miner a loopback address on the
// ports the program calls (HTTP 80, HTTPS 443, TCP 4028) and keeps each miner's state, so pools written are
// read back and a restart or factory reset shows. It is no firmware. Brands by position:
// Antminer, Avalon, Goldshell, IceRiver, WhatsMiner, NerdQaxe, iBeLink, iPollo; "Brand=address" picks one,
// and "Brand=address=path" adds the lines of that log file to its log.
using BraroRia.StandIn;

var miners = StandIn.Assign(args.Length > 0 ? args : Enumerable.Range(11, 8).Select(i => "127.0.0." + i));
await using var running = await StandIn.StartAsync(miners);
foreach (var m in miners) Console.WriteLine($"{m.Brand} on {m.Ip}");
Console.WriteLine("Press Ctrl+C (or send SIGTERM) to stop.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
using var terminate = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, e => { e.Cancel = true; stop.TrySetResult(); });
await stop.Task;
