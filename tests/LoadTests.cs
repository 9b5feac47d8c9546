/*
 * Checks loading: the English config is written and a load line is logged, and values found under
 * a legacy or Chinese key are moved to the current English key with the old section dropped.
 */
using Xunit;

namespace AlwaysMap.Tests;

public class LoadTests
{
    [Fact]
    public void Awake_binds_the_english_config_and_logs_that_it_loaded()
    {
        Game game = new();
        Assert.Contains("[1.General]", game.Config);
        Assert.Contains("Show map = true", game.Config);
        Assert.True(Game.Logged("Always Map 1.5.3 loaded: F4 toggle, F5 edit."));
    }

    [Theory]
    [InlineData("[General]\nVisible = false\n", "[General]")]
    [InlineData("[1.常规]\n显示地图 = false\n", "[1.常规]")]
    public void A_value_under_a_legacy_or_chinese_key_comes_back_under_the_current_key(string file, string oldSection)
    {
        Game game = new(file);
        Assert.Contains("Show map = false", game.Config);
        Assert.DoesNotContain(oldSection, game.Config);
    }
}
