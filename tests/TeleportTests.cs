/*
 * Checks teleporting from the full map: selecting a marker or a place row, then triggering it with
 * the button or the Return key. Success is judged by moving the controller, its rigidbody and the
 * player's network position together. Refusals are judged by a message on screen and the
 * controller staying at the origin.
 */
using UnityEngine;
using Xunit;

namespace AlwaysMap.Tests;

public class TeleportTests
{
    [Fact]
    public void A_click_selects_a_marker_and_teleport_moves_the_player_beside_it()
    {
        Game game = new(Game.ValuableLabels);
        game.Open();
        game.Click("click", Game.Marker("$250"));
        game.Run("wait 0.1");
        Assert.Contains("Valuable · 10m", Game.Texts);
        game.Click("Teleport (Enter)");
        // The expected spot is the vase at (-8, 0, 6) raised by 0.2. All three position sources
        // must agree, and the camera must be told exactly once.
        Vector3 expected = new(-8f, 0.2f, 6f);
        Game.Near(expected, game.Level.Controller.transform.position);
        Game.Near(expected, game.Level.Controller.rb.position);
        Game.Near(expected, game.Level.Player.clientPositionCurrent);
        Assert.Equal(1, game.Level.Player.localCamera.teleports);
        game.Run("wait 0.1");
        // After a teleport the selection is cleared, so the button is gone.
        Assert.DoesNotContain("Teleport (Enter)", Game.Texts);
    }

    [Fact]
    public void A_place_is_reached_at_the_stand_spot_beside_it_facing_it()
    {
        Game game = new();
        game.Open();
        game.Click("click", Game.Marker("Truck (spawn)"));
        // Clicking empty map space clears the selection made on the truck.
        game.Click("click", new Vector2(1500f, 900f));
        game.Run("wait 0.1");
        Assert.DoesNotContain("Teleport (Enter)", Game.Texts);
        game.Click("Extraction 1 (current)  21m");
        // Return teleports to the selected row just as the button does.
        game.Run("key Return");
        Assert.True(Game.Logged("Teleport to Extraction 1 (current): front +0.0m at (-18.00, 0.00, 12.70)"));
        Game.Near(new Vector3(-18f, 0f, 12.7f), game.Level.Controller.transform.position);
        // The player ends up facing (0, 0, -1), towards the place.
        Game.Near(new Vector3(0f, 0f, -1f), game.Level.Controller.transform.forward);
    }

    [Theory]
    [InlineData("disabled", "Teleport is disabled in the config.")]
    [InlineData("dead", "Cannot teleport while dead or disabled.")]
    [InlineData("gone", "That target no longer exists.")]
    public void Teleport_is_refused_when_disabled_dead_or_gone(string why, string message)
    {
        // Only the disabled case adds the config line that turns teleport off.
        Game game = new(Game.ValuableLabels + (why == "disabled" ? "[3.Map]\nAllow teleport from full map = false\n" : ""));
        game.Open();
        game.Click("click", Game.Marker("$250"));
        if (why == "dead") game.Level.Player.deadSet = true;
        if (why == "gone") Object.Destroy(game.Level.Vase.gameObject);
        game.Run("wait 0.1", "key Return", "wait 0.1");
        Assert.Contains(message, Game.Texts);
        // A refused teleport leaves the controller at the origin.
        Assert.Equal(Vector3.zero, game.Level.Controller.transform.position);
    }
}
