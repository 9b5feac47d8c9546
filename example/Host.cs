// Plays the game's and BepInEx's part for the plug-in: builds the level, loads Plugin as BepInEx does, and
// turns each input line into engine events and frames.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlwaysMap.Example;

/// <summary>
/// Drives the example: each command queues engine input and advances fixed frames, and after every
/// frame the Photon events sent since the last print are written out. The engine, Photon and log
/// lists the constructor clears are static, so building a Host resets whatever an earlier one left
/// in them.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// Fixed frame length of 1/30 s; Wait turns seconds into frames with it, e.g. 0.3 s gives 9
    /// frames.
    /// </summary>
    public const float Step = 1f / 30f;
    public readonly Level Level;
    public readonly Plugin Plugin;
    readonly TextWriter output;
    /// <summary>
    /// Index into PhotonNetwork.Sent of the first event not yet printed; it starts at 0 because the
    /// constructor empties that list.
    /// </summary>
    int sent;
    /// <summary>
    /// Player position last reported; Run prints a new one only after a move of more than one unit
    /// from it.
    /// </summary>
    Vector3 lastPosition;

    public Host(string configFolder, TextWriter output)
    {
        this.output = output;
        Engine.Clear();
        PhotonNetwork.Sent.Clear();
        ManualLogSource.History.Clear();
        Level = Level.Build();
        // The game runs a second before the loader starts the plug-in.
        for (int i = 0; i < 30; i++) Engine.Frame(Step);
        // Must be set before AddComponent, because the plug-in's base constructor builds its
        // config file path from Paths.ConfigPath.
        Paths.ConfigPath = configFolder;
        GameObject manager = new("BepInEx_Manager");
        // Keeps the plug-in's object across scene loads such as the one the leave command starts.
        UnityEngine.Object.DontDestroyOnLoad(manager);
        Plugin = manager.AddComponent<Plugin>();
        // The baseline position is taken after this first frame, so any movement during start-up
        // is not reported as a move.
        Frame();
        lastPosition = Level.Controller.transform.position;
    }

    public string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg");

    public void Frame(int count = 1)
    {
        for (int i = 0; i < count; i++)
        {
            Engine.Frame(Step);
            // Prints every event queued since the previous print, once each; Frame(0) runs no
            // frames and prints nothing.
            for (; sent < PhotonNetwork.Sent.Count; sent++)
            {
                var e = PhotonNetwork.Sent[sent];
                // Float arrays print as space-separated numbers with at most two decimals, e.g.
                // {1.5f, 2f, 0.127f} gives "1.5 2 0.13"; other content uses ToString, and null
                // content prints as empty.
                string data = e.Content is float[] floats ? string.Join(" ", floats.Select(f => f.ToString("0.##", CultureInfo.InvariantCulture))) : e.Content?.ToString();
                output.WriteLine($"photon: sent event {e.Code} to {e.Options.Receivers}{(e.Send.Reliability ? ", reliable" : "")}: {data}");
            }
        }
    }

    /// <summary>
    /// Rounds to whole frames and runs at least one: wait 0.3 gives 9 frames, wait 0 gives 1 frame.
    /// </summary>
    void Wait(float seconds) => Frame(Math.Max(1, (int)Math.Round(seconds / Step)));

    static void Mouse(EventType type, float x, float y, int button, Vector2 delta = default) =>
        Engine.Queue(new UnityEngine.Event { type = type, mousePosition = new Vector2(x, y), button = button, delta = delta });

    /// <summary>Runs one command line; see README for the commands.</summary>
    public void Run(string line)
    {
        // A null separator array splits on any whitespace; blank lines and lines starting with #
        // return before being echoed.
        string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0 || w[0].StartsWith("#")) return;
        output.WriteLine("> " + line.Trim());
        // Reads word i as an invariant-culture float, so a missing or non-numeric word throws out
        // of Run.
        float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
        switch (w[0])
        {
            case "key":
                Engine.Press(Enum.Parse<KeyCode>(w[1], true));
                Frame();
                break;
            case "click":
            case "rclick":
                // click uses button 0 and rclick button 1; down and up are queued together and
                // handled in the same frame.
                Mouse(EventType.MouseDown, F(1), F(2), w[0] == "click" ? 0 : 1);
                Mouse(EventType.MouseUp, F(1), F(2), w[0] == "click" ? 0 : 1);
                Frame();
                break;
            case "drag":
                // A sixth word of right drags with button 1; anything else, or no sixth word, uses
                // button 0.
                int button = w.Length > 5 && w[5] == "right" ? 1 : 0;
                Mouse(EventType.MouseDown, F(1), F(2), button);
                Frame();
                Vector2 from = new(F(1), F(2)), to = new(F(3), F(4));
                for (int i = 1; i <= 5; i++)
                {
                    // Five equal steps, each drag event placed at its step's end with the step as
                    // delta: from (0,0) to (100,50) gives positions (20,10) through (100,50), each
                    // with delta (20,10).
                    Vector2 a = from + (to - from) * ((i - 1) / 5f), b = from + (to - from) * (i / 5f);
                    Mouse(EventType.MouseDrag, b.x, b.y, button, b - a);
                    Frame();
                }
                Mouse(EventType.MouseUp, to.x, to.y, button);
                Frame();
                break;
            case "hold":
                // The right button is held for about 0.3 s (9 frames) and released at the second
                // position.
                Mouse(EventType.MouseDown, F(1), F(2), 1);
                Wait(0.3f);
                Mouse(EventType.MouseUp, F(3), F(4), 1);
                Frame();
                break;
            case "wheel":
                Mouse(EventType.ScrollWheel, F(1), F(2), 0, new Vector2(0f, F(3)));
                Frame();
                break;
            case "wait":
                Wait(F(1));
                break;
            case "show":
                // Lists drawn items that are not textures, have text and are not pure black (r+g+b
                // above zero); textures are only counted.
                foreach (Drawn d in Engine.Drawn.Where(d => d.Kind != "texture" && d.Text.Length > 0 && (d.Color.r + d.Color.g + d.Color.b > 0f)))
                    output.WriteLine($"  {d.Kind,-6} {d.Rect,-26} {d.Text}");
                output.WriteLine($"  and {Engine.Drawn.Count(d => d.Kind == "texture")} textures (map, markers, route dots)");
                break;
            case "config":
                output.Write(File.ReadAllText(ConfigFile));
                break;
            case "locale":
                LocalizationManager.instance.localeCode = w[1];
                Frame();
                break;
            case "menu":
                REPOConfig.ConfigMenu.hasPopupMenuOpened = true;
                break;
            case "recv":
                // Delivers event code 176 from the actor number in word 1, with the remaining
                // words as a float array.
                PhotonNetwork.Deliver(int.Parse(w[1]), 176, w.Skip(2).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray());
                Frame();
                break;
            case "leave":
                SceneManager.LoadNewScene();
                Frame();
                break;
            default:
                output.WriteLine("unknown command: " + w[0]);
                break;
        }
        // Unity's bool check on the controller skips the position report once the controller is
        // destroyed.
        if (Level.Controller && (Level.Controller.transform.position - lastPosition).magnitude > 1f)
            output.WriteLine("player: now at " + (lastPosition = Level.Controller.transform.position));
    }
}
