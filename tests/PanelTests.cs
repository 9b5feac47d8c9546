/*
 * Exercises the map's side panel: per-kind filter buttons that write their state into the config,
 * and the locate list that groups rows under headings and centres the map on a clicked row.
 * Assertions read rendered texts and Engine.Drawn after a short wait, so the next frame has drawn
 * the change.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace AlwaysMap.Tests;

public class PanelTests
{
    /// <summary>
    /// Finds a kind's label toggle as the last "Label" button drawn at the same y as that kind's
    /// filter button.
    /// </summary>
    static Drawn LabelButtonOf(string kind) => Engine.Drawn.Last(d => d.Text == "Label" && d.Rect.y == Game.Find(kind).Rect.y);

    [Fact]
    public void Filter_buttons_switch_and_save_each_kind_and_a_hidden_kind_drops_its_selection()
    {
        Game game = new();
        game.Open();
        Assert.Contains("targets: 8", Game.Texts);
        game.Click("click", Game.Marker("Bob"));
        Assert.Contains("Teleport (Enter)", Game.Texts);
        // Hiding Teammate markers only writes the config and keeps Bob selected. Turning off the
        // teammate label afterwards removes Bob, the selection and one of the 8 targets.
        game.Click("Teammate");
        Assert.Contains("Show players = false", game.Config);
        game.Run("wait 0.1");
        Assert.Contains("Teleport (Enter)", Game.Texts);
        game.Click("click", LabelButtonOf("Teammate").Rect.center);
        Assert.Contains("Label: teammates = false", game.Config);
        game.Run("wait 0.1");
        Assert.DoesNotContain("Teleport (Enter)", Game.Texts);
        Assert.DoesNotContain("Bob", Game.Texts);
        Assert.Contains("targets: 7", Game.Texts);
        game.Click("Navigation in level: ON");
        Assert.Contains("Navigation dots in the level = false", game.Config);
    }

    [Fact]
    public void The_locate_list_groups_its_rows_and_a_row_centres_and_selects()
    {
        Game game = new();
        game.Open();
        game.Run("hold 1100 700 1100 600", "wait 0.1");
        string[] texts = Game.Texts;
        // Order is checked by indexes into Game.Texts, which relies on texts being recorded in
        // draw order: each heading must come before its rows.
        int you = System.Array.IndexOf(texts, "YOU  [you]  0m");
        Assert.True(System.Array.IndexOf(texts, "Players") < you);
        Assert.True(you < System.Array.IndexOf(texts, "Bob  7m"));
        Assert.True(System.Array.IndexOf(texts, "Places") < System.Array.IndexOf(texts, "Extraction 2  27m"));
        Assert.True(System.Array.IndexOf(texts, "Waypoints") < System.Array.FindIndex(texts, t => t.StartsWith("Red · Alice")));
        game.Click("Extraction 2  27m");
        game.Run("wait 0.1");
        Assert.Contains("Place · 27m", Game.Texts);
        Assert.Contains("Floor 1", Game.Texts);
        // The 18 by 1.5 texture is taken as the selection frame. It should be centred on the view:
        // 156 + 775 - 9 = 922 across and 540 - 9 = 531 down, which shows that clicking the row
        // centred the map on the place.
        Rect frame = Engine.Drawn.First(d => d.Kind == "texture" && d.Rect.width == 18f && d.Rect.height == 1.5f).Rect;
        Assert.Equal(new Vector2(156f + 1550f / 2f - 9f, 540f - 9f), frame.position);
        // Del removes Alice's waypoint row. Hide collapses the list and "Locate +" brings it back.
        game.Click("Del");
        game.Run("wait 0.1");
        Assert.DoesNotContain(Game.Texts, t => t.StartsWith("Red · Alice"));
        game.Click("Hide");
        game.Run("wait 0.1");
        Assert.DoesNotContain("Players", Game.Texts);
        game.Click("Locate +");
        game.Run("wait 0.1");
        Assert.Contains("Players", Game.Texts);
    }
}
