/*
 * Checks the full map: opening and closing it, switching floors, panning, zooming, the first fit
 * and skipping absent floors. Each test opens the map with Open, drives input through Run and
 * Click, and judges the result by drawn texts, marker positions from Game.Marker and lines in the
 * log. The cursor state and the input-disabled time show whether game input is held off while the
 * map is up.
 */
using UnityEngine;
using Xunit;

namespace AlwaysMap.Tests;

public class FullMapTests
{
    /// <summary>
    /// This title is drawn only while the full map is open, so its presence in the drawn texts is
    /// the test for open or closed.
    /// </summary>
    const string Title = "FULL MAP · drag to pan · wheel to zoom · hold right mouse: waypoint · M / Esc close";

    [Fact]
    public void The_full_map_opens_locks_the_game_input_and_closes_by_key_escape_and_close()
    {
        Game game = new();
        game.Open();
        Assert.Contains(Title, Game.Texts);
        Assert.True(Game.Logged("Map layers (viewing floor 0): [0: 2 meshes"));
        Assert.True(Game.Logged("| floors: 0,1"));
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(PlayerController.instance.inputDisabledUntil > Time.time);
        // Each of the three ways of closing is tried in turn, and the map is reopened afterwards
        // so the next way starts from an open map.
        foreach (string close in new[] { "key M", "key Escape", "close" })
        {
            if (close == "close") game.Click("Close");
            else game.Run(close);
            game.Run("wait 0.1");
            Assert.DoesNotContain(Title, Game.Texts);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            game.Open();
        }
    }

    [Fact]
    public void Floors_change_by_button_and_page_keys_and_show_the_floors_next_to_them()
    {
        // Valuable labels are turned on so valuables can be found by their price text.
        Game game = new(Game.ValuableLabels);
        game.Open();
        Assert.Contains("Floor 0 (you)", Game.Texts);
        Assert.Contains("↑ $40", Game.Texts);
        game.Click("Floor 1");
        game.Run("wait 0.1");
        Assert.Contains("↓ Bob", Game.Texts);
        Assert.True(Game.Logged("viewing floor 1"));
        game.Run("key PageDown", "wait 0.1");
        Assert.Contains("Bob", Game.Texts);
        game.Run("key PageUp", "wait 0.1");
        game.Click("My floor");
        game.Run("wait 0.1");
        Assert.Contains("$250", Game.Texts);
    }

    [Fact]
    public void Drag_pans_and_the_wheel_zooms_about_the_cursor()
    {
        Game game = new();
        game.Open();
        Vector2 bob = Game.Marker("Bob"), truck = Game.Marker("Truck (spawn)");
        game.Run($"drag 900 700 950 650", "wait 0.1");
        // Dragging by (+50, -50) must move every marker by the same offset.
        Assert.True((bob + new Vector2(50f, -50f) - Game.Marker("Bob")).magnitude < 0.01f);
        bob = Game.Marker("Bob");
        game.Run($"wheel {bob.x} {bob.y} -1", "wait 0.1");
        Assert.True((bob - Game.Marker("Bob")).magnitude < 0.01f);
        // Zooming about Bob's own position leaves Bob in place, while the truck, away from the
        // cursor, moves by more than 5 px from its panned position.
        Assert.True((truck + new Vector2(50f, -50f) - Game.Marker("Truck (spawn)")).magnitude > 5f);
    }

    [Fact]
    public void Fit_frames_the_floor_as_its_comment_says()
    {
        Game game = new();
        // The screen width is set so the map area is 800 px wide starting at x 156, as the
        // expected value below assumes.
        Screen.SetResolution(800 + 156 + 214, 600, true);
        // Moving the Storage room's parent widens the floor's bounds, which sets the zoom the
        // assertion works out.
        System.Array.Find(game.Level.Map.GetComponentsInChildren<MapObject>(), m => m.parent.name == "Storage").parent.position = new Vector3(-60f, 0f, -40f);
        game.Open();
        // Bounds 60 x 40 about (-30, -20) give zoom 800 / 74 (about 10.8): Bob at x 6 is 36 units right of the map's middle.
        Assert.Equal(156f + 400f + 36f * 800f / 74f, Game.Marker("Bob").x, 2);
    }

    [Fact]
    public void Page_keys_skip_missing_floors()
    {
        Game game = new();
        // Floor 1 becomes 2 and a cellar is added at -1, so the floors are -1, 0 and 2: PageUp
        // from 0 must jump to 2, and the later two PageDowns pass 0 and reach -1.
        game.Level.Layers[1].layer = 2;
        game.Level.Room("Cellar", -1, new Vector3(0f, 0f, 0f), 10f, 10f);
        game.Open();
        game.Run("wait 1", "key PageUp", "wait 0.1");
        Assert.True(Game.Logged("viewing floor 2"));
        game.Run("key PageUp", "key PageDown", "key PageDown", "wait 0.1");
        Assert.True(Game.Logged("viewing floor -1"));
    }
}
