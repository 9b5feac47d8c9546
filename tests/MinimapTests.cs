/*
 * Checks what the minimap draws and how the marker helpers in MapExtras choose names and
 * navigation targets. Rendering tests start a Game, wait a few frames and inspect drawn texts,
 * textures and log lines. The name and target tests call MapExtras directly and change the example
 * level's objects between calls to walk through each fallback in turn.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace AlwaysMap.Tests;

public class MinimapTests
{
    /// <summary>
    /// Adds enemy and item labels to the valuable labels so those markers can be found by their
    /// text.
    /// </summary>
    const string Labels = Game.ValuableLabels + "Label: enemies = true\nLabel: items = true\n";

    [Fact]
    public void The_minimap_renders_the_floor_and_draws_its_markers()
    {
        Game game = new(Labels);
        game.Run("wait 0.5");
        Assert.True(Game.Logged("sourceRenderers=3 proxies=2"));
        string[] texts = Game.Texts;
        foreach (string text in new[] { "YOU", "Bob", "$250", "Head", "Grenade", "C.A.R.T.", "E", "Extraction point 21m" }) Assert.Contains(text, texts);
        // The $40 valuable lies on the other floor (the full-map test shows it as "↑ $40"), so the
        // minimap leaves it out.
        Assert.DoesNotContain("$40", texts);
        Assert.Contains(Engine.Drawn, d => d.Kind == "texture" && d.Rect.width == 17f && d.Color.b == 1f && d.Color.r > 0.7f);
        Assert.Contains(Engine.Drawn, d => d.Kind == "texture" && d.Text == "AlwaysMap.TransparentMap");
    }

    [Fact]
    public void A_valuable_under_the_minimum_or_committed_to_extraction_is_not_drawn()
    {
        Game game = new(Labels + "Minimum item value = 300\n");
        game.Run("wait 0.2");
        Assert.DoesNotContain("$250", Game.Texts);
        game = new(Labels);
        // A second Game without the minimum shows that marking the vase committed to extraction
        // alone is enough to hide its $250 marker.
        game.Level.Vase.committedToExtraction = true;
        game.Run("wait 0.2");
        Assert.DoesNotContain("$250", Game.Texts);
    }

    [Fact]
    public void Another_floors_target_gets_its_floor_arrow()
    {
        Game game = new();
        // Pointing the current extraction point at the one on the other floor must add the floor
        // arrow " ↑1" to its label.
        RoundDirector.instance.extractionPointCurrent = game.Level.Other;
        game.Run("wait 1.2");
        Assert.Contains(Game.Texts, t => t.StartsWith("Extraction point ") && t.EndsWith(" ↑1"));
    }

    [Fact]
    public void Enemy_names_come_from_the_locale_then_the_chinese_table_then_the_own_name()
    {
        Game game = new();
        EnemyParent enemy = game.Level.Enemy;
        Assert.Equal("Head", MapExtras.EnemyName(enemy, false));
        Assert.Equal("大头", MapExtras.EnemyName(enemy, true));
        // A Chinese text set in the enemy's localized name takes precedence over the built-in
        // Chinese table.
        enemy.enemyNameLocalized.SetText("zh-CN", "头头");
        game.Run("wait 1.1");
        Assert.Equal("头头", MapExtras.EnemyName(enemy, true));
        enemy.enemyName = "Nobody";
        // With no localized name left, even the Chinese lookup falls back to the enemy's own name.
        enemy.enemyNameLocalized = null;
        Assert.Equal("Nobody", MapExtras.EnemyName(enemy, true));
    }

    [Fact]
    public void Item_names_come_from_the_locale_then_the_item_then_the_attributes()
    {
        Game game = new();
        ItemAttributes item = game.Level.Item;
        string Name(bool chinese) => MapExtras.Items(chinese).Single(m => m.Source == item.transform).Label;
        Assert.Equal("手雷", Name(true));
        Assert.Equal("Grenade", Name(false));
        item.itemName = "Frag";
        // The item's own name is blanked, so the label falls back to the attributes' name "Frag".
        item.item.itemName = "";
        game.Run("wait 1.1");
        Assert.Equal("Frag", Name(false));
    }

    [Fact]
    public void Navigation_takes_the_current_point_then_the_first_active_one_then_the_truck()
    {
        Game game = new();
        Vector3 Target() => MapExtras.Navigation(false).Single().Position;
        Assert.Equal(game.Level.Current.transform.position, Target());
        game.Level.Current.currentState = ExtractionPoint.State.Completed;
        // With the current point completed and no other one active, there is no navigation target
        // at all.
        Assert.Empty(MapExtras.Navigation(false));
        game.Level.Other.currentState = ExtractionPoint.State.Active;
        Assert.Equal(game.Level.Other.transform.position, Target());
        RoundDirector.instance.allExtractionPointsCompleted = true;
        // Once every point is completed, navigation leads to the truck, at (2, 0, -12) in the
        // example level.
        Assert.Equal(new Vector3(2f, 0f, -12f), Target());
    }
}
