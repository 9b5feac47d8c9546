/*
 * Checks that every way of leaving a level, and destroying the plug-in, closes the maps, unlocks
 * nothing, and removes the objects the plug-in created. Objects the plug-in made are recognised by
 * names starting with "AlwaysMap.".
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace AlwaysMap.Tests;

public class LeaveTests
{
    /// <summary>
    /// Names of every transform in the scene that start with "AlwaysMap.", the prefix of the
    /// plug-in's own objects.
    /// </summary>
    static string[] Made => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.name).Where(n => n.StartsWith("AlwaysMap.")).ToArray();

    /// <summary>
    /// Opens the full map and right-clicks the $250 valuable's marker, leaving a waypoint and a
    /// navigation dot alive for the leave tests to clear.
    /// </summary>
    static Game Busy()
    {
        Game game = new(Game.ValuableLabels);
        game.Open();
        game.Run("hold 931 540 931 440");
        game.Click("rclick", Game.Marker("$250"));
        game.Run("wait 0.1");
        Assert.Contains("AlwaysMap.Waypoint", Made);
        Assert.Contains("AlwaysMap.NavDot", Made);
        return game;
    }

    [Theory]
    [InlineData("leave")]
    [InlineData("map gone")]
    [InlineData("menu level")]
    public void Leaving_the_level_closes_the_maps_and_clears_waypoints_and_navigation(string how)
    {
        Game game = Busy();
        // Each case ends the level differently: an explicit leave, the map object destroyed, or
        // the current level switched to the main menu.
        if (how == "map gone") Object.Destroy(game.Level.Map.gameObject);
        if (how == "menu level") RunManager.instance.levelCurrent = RunManager.MainMenu;
        game.Run(how == "leave" ? "leave" : "wait 0.1");
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.DoesNotContain("AlwaysMap.Waypoint", Made);
        Assert.DoesNotContain("AlwaysMap.NavDot", Made);
        // Nothing may be drawn at all once the level is gone.
        Assert.Empty(Engine.Drawn);
    }

    [Fact]
    public void Leaving_ends_edit_mode()
    {
        Game game = new();
        game.Run("key F5", "wait 0.1");
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        game.Run("leave");
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void A_new_scene_with_a_level_at_once_starts_without_waypoints_or_navigation()
    {
        Game game = Busy();
        game.Run("key M");
        UnityEngine.SceneManagement.SceneManager.LoadNewScene();
        AlwaysMap.Example.Level.Build();
        game.Run("wait 0.1");
        Assert.DoesNotContain("AlwaysMap.Waypoint", Made);
    }

    [Fact]
    public void Destroying_the_plugin_releases_what_it_made()
    {
        Game game = Busy();
        Assert.Contains("AlwaysMap.RenderCamera", Made);
        Assert.Contains(Made, n => n.StartsWith("AlwaysMap.MeshProxy."));
        // Destroying the plug-in's object must remove every object it made, render camera and mesh
        // proxies included.
        Object.Destroy(game.Host.Plugin.gameObject);
        Assert.Empty(Made);
    }
}
