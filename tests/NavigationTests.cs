/*
 * Drives right-click navigation through the Game harness and checks three visible results: panel
 * texts, a blue route line drawn on both maps, and blue dot objects in the level. Each test builds
 * a fresh Game with valuable labels, opens the map and right-clicks the "$250" marker. It then
 * runs frames with "wait" before asserting, because the route and dots show up only in later
 * updates. The helpers read scene objects through Unity searches and draw calls from the recorded
 * Engine.Drawn list.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace AlwaysMap.Tests;

public class NavigationTests
{
    /// <summary>
    /// Level dots are told apart only by object name and by the name of their shared material, so
    /// white and blue dots can be counted separately.
    /// </summary>
    static Transform[] Dots(string material) => Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)
        .Where(r => r.name == "AlwaysMap.NavDot" && r.sharedMaterial.name == material).Select(r => r.transform).ToArray();

    /// <summary>
    /// The route line is recognised as any texture draw 5 px wide with this red and green, compared
    /// exactly, so a change to its width or colour breaks the check.
    /// </summary>
    static bool BlueRoute => Engine.Drawn.Any(d => d.Kind == "texture" && d.Rect.width == 5f && d.Color.r == 0.25f && d.Color.g == 0.55f);

    [Fact]
    public void A_right_click_navigates_with_a_blue_route_on_both_maps_and_dots_in_the_level()
    {
        Game game = new(Game.ValuableLabels);
        // White dots are expected before any navigation starts.
        Assert.NotEmpty(Dots("AlwaysMap.DotWhite"));
        game.Open();
        game.Click("rclick", Game.Marker("$250"));
        game.Run("wait 0.1");
        Assert.Contains("Navigating to $250", Game.Texts);
        Assert.Contains("Stop navigation", Game.Texts);
        Assert.True(BlueRoute);
        Assert.NotEmpty(Dots("AlwaysMap.DotBlue"));
        // After "key M" the route must still be drawn on the other map, which also shows the
        // target's distance as "$250 10m".
        game.Run("key M", "wait 0.2");
        Assert.True(BlueRoute);
        Assert.Contains("$250 10m", Game.Texts);
        // A second right-click on the marker already being navigated to cancels navigation instead
        // of restarting it.
        game.Open();
        game.Click("rclick", Game.Marker("$250"));
        game.Run("wait 0.1");
        Assert.Contains("Navigation cancelled.", Game.Texts);
        Assert.False(BlueRoute);
        Assert.Empty(Dots("AlwaysMap.DotBlue"));
        Assert.DoesNotContain("Stop navigation", Game.Texts);
    }

    [Fact]
    public void Stop_ends_navigation_and_a_target_that_is_gone_drops_itself()
    {
        Game game = new(Game.ValuableLabels);
        game.Open();
        game.Click("rclick", Game.Marker("$250"));
        game.Run("wait 0.1");
        game.Click("Stop navigation");
        game.Run("wait 0.1");
        Assert.Contains("Navigation cancelled.", Game.Texts);
        game.Click("rclick", Game.Marker("$250"));
        // The vase is destroyed after the click, so navigation must notice within the following
        // frames that its target is gone and end.
        Object.Destroy(game.Level.Vase.gameObject);
        game.Run("wait 0.1");
        Assert.DoesNotContain("Stop navigation", Game.Texts);
        Assert.False(BlueRoute);
    }

    /// <summary>
    /// Dots are lowered by 0.2 so that distances are measured on the route itself. Phase is the
    /// offset of the nearest dot from the target, which advances 2.4 units per second and wraps
    /// every 1.4. For example, at 1 s it is 2.4 % 1.4 = 1.0.
    /// </summary>
    static Vector3 FirstDot => Dots("AlwaysMap.DotBlue").First(t => t.gameObject.activeSelf).position - Vector3.up * 0.2f;
    static float Phase => Time.unscaledTime * 2.4f % 1.4f;

    [Fact]
    public void The_route_is_recalculated_only_after_a_move_over_a_unit_or_0_3_seconds()
    {
        Game game = new(Game.ValuableLabels);
        game.Open();
        game.Click("rclick", Game.Marker("$250"));
        game.Run("wait 0.03");
        Transform vase = game.Level.Vase.transform;
        // A 0.5 unit move is under the one-unit threshold, so 0.03 s later the first dot is still
        // measured from the old target at (-8, 0, 6).
        vase.position += new Vector3(0.5f, 0f, 0f);
        game.Run("wait 0.03");
        Assert.Equal(Phase, Vector3.Distance(FirstDot, new Vector3(-8f, 0f, 6f)), 3);
        // Once 0.3 s has passed, the route is rebuilt to the moved target at (-7.5, 0, 6).
        game.Run("wait 0.3");
        Assert.Equal(Phase, Vector3.Distance(FirstDot, new Vector3(-7.5f, 0f, 6f)), 3);
        // A further 1.5 unit move is over one unit, so the route follows within 0.03 s to (-6, 0,
        // 6).
        vase.position += new Vector3(1.5f, 0f, 0f);
        game.Run("wait 0.03");
        Assert.Equal(Phase, Vector3.Distance(FirstDot, new Vector3(-6f, 0f, 6f)), 3);
    }

    [Fact]
    public void Level_dots_lie_every_1_4_units_from_the_target_and_hide_when_switched_off()
    {
        Game game = new(Game.ValuableLabels);
        game.Open();
        game.Click("rclick", Game.Marker("$250"));
        game.Run("wait 0.03");
        Vector3[] dots = Dots("AlwaysMap.DotBlue").Where(t => t.gameObject.activeSelf).Select(t => t.position - Vector3.up * 0.2f).ToArray();
        Vector3 target = new(-8f, 0f, 6f);
        float phase = Time.unscaledTime * 2.4f % 1.4f;
        Assert.Equal(phase, Vector3.Distance(dots[0], target), 3);
        for (int i = 1; i < dots.Length; i++) Assert.Equal(1.4f, Vector3.Distance(dots[i - 1], dots[i]), 3);
        // The route from the player at the origin is 10 units long.
        Assert.Equal((int)System.Math.Ceiling((10f - phase) / 1.4f), dots.Length);
        // Switching this toggle off must deactivate both blue and white level dots.
        game.Click("Navigation in level: ON");
        game.Run("wait 0.1");
        Assert.DoesNotContain(Dots("AlwaysMap.DotBlue").Concat(Dots("AlwaysMap.DotWhite")), t => t.gameObject.activeSelf);
    }
}
