/*
 * Checks how waypoints are placed, drawn and kept. A right-button hold opens a colour wheel, and
 * the release direction picks the colour. A beam object with fixed children animates each
 * waypoint. The height of a point off the navmesh comes from a ray or from the floor height, and
 * own waypoints are limited in number. Each change is read back from the last event in
 * PhotonNetwork.Sent, whose slots 3 to 5 hold the first waypoint's position and whose slot 1 plus
 * each multiple of 5 holds an id.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace AlwaysMap.Tests;

public class WaypointTests
{
    static float[] LastSent => (float[])PhotonNetwork.Sent.Last().Content;

    [Theory]
    [InlineData(0f, -100f, "Red")]
    [InlineData(100f, 0f, "Green")]
    [InlineData(0f, 100f, "Blue")]
    [InlineData(-100f, 0f, "White")]
    public void Holding_the_right_button_opens_the_wheel_and_the_release_places_a_waypoint_of_that_colour(float dx, float dy, string colour)
    {
        Game game = new();
        game.Open();
        game.Run("hold 931 540 931 540");
        // Releasing where the press started only shows the wheel: four textures at least 168 px
        // wide are drawn, and nothing is sent.
        Assert.Equal(4, Engine.Drawn.Count(d => d.Kind == "texture" && d.Rect.width >= 168f));
        Assert.Empty(PhotonNetwork.Sent);
        game.Run($"hold 931 540 {931 + dx} {540 + dy}", "wait 0.1");
        Assert.Contains(Game.Texts, t => t.StartsWith(colour + " · Alice"));
        Assert.Contains("Alice", Game.Texts);
        // The waypoint is placed at the world point under the press, (-5, 0, -11), and sent with
        // that position.
        Game.Near(new Vector3(-5f, 0f, -11f), new Vector3(LastSent[3], LastSent[4], LastSent[5]));
        WaypointBeamFx beam = Object.FindObjectsByType<WaypointBeamFx>(FindObjectsSortMode.None).Single();
        // The beam's child order is fixed, and its particles start at once.
        Assert.Equal(new[] { "Halo", "Body", "Core", "Helix", "Ring0", "Ring1", "Pool", "Sparks" }, Enumerable.Range(0, beam.transform.childCount).Select(i => beam.transform.GetChild(i).name));
        Assert.True(beam.GetComponentInChildren<ParticleSystem>().isPlaying);
        Quaternion turn = beam.Helix.localRotation;
        game.Run("wait 0.1");
        // The helix keeps turning from frame to frame.
        Assert.NotEqual(turn.y, beam.Helix.localRotation.y);
        game.Run("key M", "wait 0.1");
        Assert.Contains("Alice", Game.Texts);
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(0)]
    public void A_beam_skips_the_ring_lines_left_null_or_missing(int lines)
    {
        Game game = new();
        WaypointBeamFx fx = new GameObject("Beam").AddComponent<WaypointBeamFx>();
        fx.Rings = new[] { new GameObject("Ring0").transform, new GameObject("Ring1").transform };
        // -1 leaves RingLines null and 0 gives an empty array. Either way the second ring must
        // still be scaled by the animation.
        fx.RingLines = lines < 0 ? null : new LineRenderer[lines];
        game.Run("wait 0.1");
        Assert.NotEqual(Vector3.one, fx.Rings[1].localScale);
    }

    [Theory]
    [InlineData(false, 4.1f)]
    [InlineData(true, 7.05f)]
    public void Off_the_navmesh_a_waypoint_stands_on_the_ground_a_ray_finds_else_at_the_floor_height(bool shelf, float height)
    {
        Game game = new();
        if (shelf)
        {
            BoxCollider box = new GameObject("Shelf").AddComponent<BoxCollider>();
            // The shelf top is 7 + 0.1 / 2 = 7.05, which the ray hits. Without the shelf the
            // waypoint falls back to the floor height of 4.1.
            box.transform.position = new Vector3(33.7f, 7f, 0f);
            box.size = new Vector3(2f, 0.1f, 2f);
        }
        game.Open();
        game.Click("Floor 1");
        game.Run("wait 0.1", "hold 1400 540 1400 440");
        Assert.Equal(height, LastSent[4], 3);
    }

    [Fact]
    public void A_right_click_deletes_an_own_waypoint_and_a_sixth_drops_the_oldest()
    {
        Game game = new();
        game.Open();
        // Right-clicking the waypoint just placed removes it, and the snapshot sent afterwards
        // holds only its leading value.
        game.Run("hold 931 540 931 440", "rclick 931 540", "wait 0.1");
        Assert.Contains("Waypoint removed.", Game.Texts);
        Assert.Equal(new[] { 0f }, LastSent);
        for (int i = 0; i < 6; i++) game.Run($"hold {700 + i * 60} 800 {700 + i * 60} 700");
        // The deleted waypoint was id 1, so the six new ones get ids 2 to 7. Only five are kept,
        // so the oldest, id 2, is dropped and ids 3 to 7 remain.
        Assert.Equal(new[] { 3f, 4f, 5f, 6f, 7f }, Enumerable.Range(0, 5).Select(i => LastSent[1 + i * 5]));
    }
}
