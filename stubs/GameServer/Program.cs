// Stand-in for the game server (the host) that loads gardeVik: NOT part of the product.
// A real game server starts the core in its root folder, ticks it once a frame on its main thread
// and raises hooks; this program does the same for a root folder given on the command line,
// ticking about every 100 ms and reading lines from stdin: "HookName arg…" calls a hook,
// "/command arg…" runs a command as the console, "@id" stands for a player, "quit" shuts down.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using gardeVik;
using GameServer;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: GameServer <serverRoot>");
    return 1;
}

Interface.Initialize(args[0], isTesting: true);

// stdin is read on a background thread; the lines are handled on the main thread between ticks
BlockingCollection<string> lines = new BlockingCollection<string>();
new Thread(() =>
{
    string read;
    while ((read = Console.ReadLine()) != null)
    {
        lines.Add(read);
    }

    lines.CompleteAdding();
}) { IsBackground = true }.Start();

Stopwatch clock = Stopwatch.StartNew();
long nextTick = 0;
while (!lines.IsCompleted)
{
    if (clock.ElapsedMilliseconds >= nextTick)
    {
        Interface.Tick();
        nextTick = clock.ElapsedMilliseconds + 100;
    }

    if (!lines.TryTake(out string line, (int)Math.Max(0, nextTick - clock.ElapsedMilliseconds)))
    {
        continue;
    }

    line = line.Trim();
    if (line == "quit")
    {
        break;
    }

    // "HookName arg…" calls a hook, "/command arg…" runs a command as the console; "@id" stands
    // for a player with that id; what the call returns is printed
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length > 0)
    {
        object[] arguments = words.Skip(1).Select(x => x.StartsWith("@") ? new StandInPlayer(x.Substring(1)) : (object)x).ToArray();
        object result = words[0].StartsWith("/") ? Interface.CallCommand(words[0].Substring(1), null, arguments) : Interface.CallHook(words[0], arguments);
        Console.WriteLine($"{words[0]} returned {result ?? "null"}");
    }
}

Interface.Shutdown();
return 0;
