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
    /// <summary>A config that turns the valuables' labels on, so their markers can be found by price.</summary>
    public const string ValuableLabels = "[4.Markers]\nLabel: valuables = true\n";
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
    /// <summary>Opens the full map and lets it render.</summary>
    public void Open() => Run("key M", "wait 0.3");
    /// <summary>Where the full map drew the marker of a label (the label stands 8 px right of it and 9 px up).</summary>
    public static Vector2 Marker(string label) { Rect r = Find(label).Rect; return new Vector2(r.x - 8f, r.y + 9f); }
    public void Click(string command, Vector2 at) => Run($"{command} {at.x} {at.y}");
    public static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.001f, $"{expected} != {actual}");
    public static bool Logged(string part) => ManualLogSource.History.Any(l => l.Contains(part));
}
