// Stand-in for the game server (the host) that loads gardeVik: NOT part of the product.
// A real game server starts the core in its root folder, ticks it once a frame on its main thread
// and raises hooks; this program does the same for a root folder given on the command line,
// ticking about every 100 ms and reading lines from stdin ("quit" shuts down).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using gardeVik;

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

    // Hook lines ("HookName arg…") and command lines ("/command arg…") go here
    if (line.Length > 0)
    {
        Console.WriteLine($"Unknown input: {line}");
    }
}

Interface.Shutdown();
return 0;
