// The host example's console entry: loads the plugins, runs the player loop at 60 frames a second and
// reads input lines from standard input until `quit` or the input ends.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BepInEx;
using Host;

var plugins = GameHost.AllPlugins;
var at = Array.IndexOf(args, "--plugins");
if (at >= 0 && at + 1 < args.Length) plugins = args[at + 1].Split(',', StringSplitOptions.RemoveEmptyEntries);

Paths.SetGameRoot(Environment.CurrentDirectory);
var host = new GameHost();
host.Start(plugins);

// Lines are carried out between frames; `frames N` holds the next line back until N frames have run.
var lines = new BlockingCollection<string>();
var reader = new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true };
reader.Start();

var clock = Stopwatch.StartNew();
long frame = 0;
var waitUntil = 0L;
while (!host.Quit)
{
    while (frame >= waitUntil && lines.TryTake(out var line))
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.FirstOrDefault() == "frames")
        {
            waitUntil = frame + (words.Length > 1 ? int.Parse(words[1]) : 1);
            break;
        }
        var output = host.Do(line);
        if (output.Length > 0) Console.Write(output.EndsWith('\n') ? output : output + "\n");
    }
    if (lines.IsCompleted && frame >= waitUntil) break;
    host.Frames(1);
    frame++;
    var due = frame * 1000 / 60;
    var wait = due - clock.ElapsedMilliseconds;
    if (wait > 0) Thread.Sleep((int)wait);
}
