/*
 * Drives the minimap's toggle and edit keys through the test host and checks what is drawn and
 * what is written to the config file. Each test starts a fresh Game, feeds it input lines such as
 * key, drag, wheel and wait, and reads settings back through Saved or a plain text search of the
 * config.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace AlwaysMap.Tests;

public class EditTests
{
    /// <summary>
    /// Takes the text after "key = " on its own line of the config and parses it with the invariant
    /// culture, so a decimal point reads the same under any locale.
    /// </summary>
    static float Saved(Game game, string key) =>
        float.Parse(Regex.Match(game.Config, "^" + key + " = (.*)$", RegexOptions.Multiline).Groups[1].Value, CultureInfo.InvariantCulture);

    [Fact]
    public void The_toggle_key_hides_the_minimap_and_saves_it()
    {
        Game game = new();
        game.Run("key F4");
        Assert.Contains("Show map = false", game.Config);
        game.Run("wait 0.1");
        Assert.DoesNotContain("MAP · F5 edit · F4 hide", Game.Texts);
    }

    [Fact]
    public void Edit_mode_moves_resizes_pans_and_zooms_the_minimap_and_saves_it()
    {
        Game game = new();
        game.Run("key F5", "wait 0.1");
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(InputManager.instance.disabledUntil > Time.time);
        Rect window = Game.Find("MAP EDIT · drag / scroll to zoom").Rect;
        game.Run($"drag {window.x + 100} {window.y + 100} {window.x} {window.y + 150}");
        Assert.InRange(Saved(game, "Horizontal position"), 0.67f, 0.68f);
        float bob = Game.Find("Bob").Rect.x;
        // A right-button drag of 40 px pans the map, so Bob's label must shift by the same 40 px.
        game.Run($"drag {window.x} {window.y + 200} {window.x + 40} {window.y + 200} right", "wait 0.1");
        Assert.Equal(bob + 40f, Game.Find("Bob").Rect.x, 1);
        window = Game.Find("MAP EDIT · drag / scroll to zoom").Rect;
        game.Run($"wheel {window.x + 100} {window.y + 100} -1");
        // The resize handle is found as the last 10 px wide texture drawn with full green and no
        // red; the next drag pulls it to set the map size.
        Drawn frame = Engine.Drawn.FindLast(d => d.Kind == "texture" && d.Rect.width == 10f && d.Color.g == 1f && d.Color.r == 0f);
        game.Run($"drag {frame.Rect.x + 5} {frame.Rect.y + 5} {frame.Rect.x + 900} {frame.Rect.y + 5}");
        Assert.Equal(900f, Saved(game, "Map size"));
        game.Run("key Escape");
        Assert.Equal(5.6f, Saved(game, "Zoom"), 3);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void Reset_Follow_and_Save_act()
    {
        // The starting config changes the zoom from its default, so Reset has something to undo:
        // Zoom goes from 8 back to 5.
        Game game = new("[5.Window]\nMap size = 240\n[3.Map]\nZoom = 8\nRotate map with view = false\n");
        game.Run("key F5", "wait 0.1");
        game.Click("Reset");
        game.Click("Centre on you: ON");
        game.Click("Save / Exit F5");
        Assert.Contains("Zoom = 5", game.Config);
        Assert.Contains("Follow player = false", game.Config);
        game.Run("wait 0.1");
        Assert.Contains("MAP · F5 edit · F4 hide", Game.Texts);
    }
}
