/*
 * Checks the language switch: Chinese config keys and sections, following the game's locale, and
 * the order in which a saved value is found when a file holds it under several keys. Results are
 * read from the config text, the drawn texts and the count of built menus.
 */
using System.Linq;
using Xunit;

namespace AlwaysMap.Tests;

public class LanguageTests
{
    [Fact]
    public void Choosing_chinese_rekeys_and_saves_the_config_switches_the_texts_and_rebuilds_an_open_menu()
    {
        Game game = new("[1.General]\nShow map = true\n\n[5.Window]\nMap size = 400\n");
        game.Run("menu", "wait 0.2");
        // The build counter is cleared so that only the rebuild caused by the language change is
        // counted.
        REPOConfig.ConfigMenu.Built = 0;
        Lang.Cur.Value = "中文";
        Assert.Contains("[1.常规]", game.Config);
        Assert.Contains("地图大小 = 400", game.Config);
        Assert.DoesNotContain("Show map", game.Config);
        game.Run("wait 0.1");
        // The menu is not rebuilt on the first frame after the switch, but on the one after it.
        Assert.Equal(0, REPOConfig.ConfigMenu.Built);
        game.Run("wait 0.1");
        Assert.Equal(1, REPOConfig.ConfigMenu.Built);
        Assert.Contains("地图 · F5 编辑 · F4 隐藏", Game.Texts);
    }

    [Fact]
    public void Auto_follows_the_games_locale()
    {
        Game game = new();
        game.Run("locale zh-CN", "wait 1.1");
        Assert.Contains("显示地图 = true", game.Config);
        Assert.Contains("地图 · F5 编辑 · F4 隐藏", Game.Texts);
    }

    [Theory]
    [InlineData("[1.General]\nShow map = true\n[General]\nVisible = false\n", "Show map = true")]
    [InlineData("[General]\nVisible = false\n[1.常规]\n显示地图 = true\n", "Show map = false")]
    public void A_saved_value_is_looked_up_under_the_current_key_then_the_legacy_key_then_the_other_language(string file, string expected)
    {
        Assert.Contains(expected, new Game(file).Config);
    }

    [Fact]
    public void A_saved_value_that_does_not_parse_is_logged_and_the_default_kept()
    {
        // A value that cannot be parsed as a bool leaves the default in place and is written back
        // as true.
        Game game = new("[1.General]\nShow map = maybe\n");
        Assert.True(Game.Logged("Could not restore 1.General.Show map"));
        Assert.Contains("Show map = true", game.Config);
    }
}
