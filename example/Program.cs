// The start: loads the plug-in into the stand-in game and reads the player's input from standard input.
// Usage: dotnet run --project example [config folder] < example/demo.txt
using System;
using System.IO;
using AlwaysMap.Example;

Host host = new(args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"), Console.Out);
for (string line; (line = Console.ReadLine()) != null;) host.Run(line);
