// Test helper: a fresh host with the example level and its own config folder; the engine's state is shared,
// so the tests run one at a time.
using System;
using System.IO;
using System.Linq;
using AlwaysMap.Example;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlwaysMap.Tests;

public sealed class Game
{
    public readonly Host Host;
    public readonly StringWriter Output = new();
    public Level Level => Host.Level;

    /// <summary>Starts the plug-in; a config file text, when given, is on disk before it loads.</summary>
    public Game(string config = null)
    {
        string folder = Path.Combine(Path.GetTempPath(), "alwaysmap-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        if (config != null) File.WriteAllText(Path.Combine(folder, Plugin.Id + ".cfg"), config);
        Host = new Host(folder, Output);
    }

    public string Config => File.ReadAllText(Host.ConfigFile);
    public void Run(params string[] lines) { foreach (string line in lines) Host.Run(line); }
    public static string[] Texts => Engine.Drawn.Where(d => d.Kind != "texture").Select(d => d.Text).ToArray();
    public static Drawn Find(string text) => Engine.Drawn.Last(d => d.Text == text);
    public void Click(string text) { Rect r = Find(text).Rect; Run($"click {r.center.x} {r.center.y}"); }
    public static bool Logged(string part) => ManualLogSource.History.Any(l => l.Contains(part));
}
