/*
 * Checks how the panel is translated: explicit language buttons, Auto mode following the game's
 * language value, a .lang file beside the plugin overriding the embedded text, every language file
 * holding every key used in the source, and normalization of raw language names, codes and
 * numbers.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace Needolin.Tests;

public class LanguageTests
{
    [Fact]
    public void ALanguageButtonSwitchesThePanelAtOnceAndIsKeptAfterARestart()
    {
        using var game = new TestGame();
        // The header changes as soon as a language is chosen, and the choice is saved as Language
        // = ja.
        game.Start().Run("click SETTINGS", "click 日本語");
        Assert.Contains("[置き換え オン]", game.Screen());
        Assert.Contains("Language = ja", File.ReadAllText(game.ConfigFile));

        // After the restart the tab label is itself translated, so the test clicks it by that
        // text.
        game.Restart().Run("click 設定");
        Assert.Contains("言語\nインターフェース言語\n日本語", game.Screen());
        // gamelang changes the game's language value; Auto then follows it at once and is saved as
        // Auto.
        game.Run("gamelang 37", "click 自動");
        Assert.Contains("[ERSATZ AN]", game.Screen());
        Assert.Contains("Language = Auto", File.ReadAllText(game.ConfigFile));
    }

    [Fact]
    public void AutoFollowsTheGamesLanguageAndFallsBackToEnglishWithOneWarning()
    {
        using var game = new TestGame();
        game.Start().Run("wait 2");
        Assert.Contains("[REPLACE ON]", game.Screen());
        // While the game's language is unknown, English is used and the warning is logged a single
        // time, even over 2 s.
        Assert.Single(Regex.Matches(game.Log, "Could not detect Silksong language"));

        // The waits give Auto time to notice the change; 82 and 199 give French and Chinese, which
        // matches the normalization cases below.
        game.Run("gamelang 82", "wait 1.3");
        Assert.Contains("[REMPL. ACTIVÉ]", game.Screen());
        game.Run("gamelang 199", "wait 1.3");
        Assert.Contains("[替换 开]", game.Screen());
    }

    [Fact]
    public void ALanguageFileBesideThePluginOverridesTheEmbeddedText()
    {
        using var game = new TestGame();
        Directory.CreateDirectory(Path.Combine(game.Folder, "BepInEx", "plugins", "Needolin", "languages"));
        // A .lang line is a source-text key, a tab and the translation; only this key changes, and
        // the others keep their embedded text.
        File.WriteAllText(Path.Combine(game.Folder, "BepInEx", "plugins", "Needolin", "languages", "en.lang"), "Обновить\tReload now\n");
        game.Start();
        string screen = game.Screen();
        Assert.Contains("[Reload now]", screen);
        Assert.Contains("[Open Tracks]", screen);
    }

    [Fact]
    public void EveryKeyGivenToTStandsInEveryLanguageFile()
    {
        string root = AppContext.BaseDirectory;
        // Walks up from the test output folder until it finds the folder that holds src/Languages.
        while (!Directory.Exists(Path.Combine(root, "src", "Languages")))
            root = Path.GetDirectoryName(root)!;
        string code = string.Concat(Directory.GetFiles(Path.Combine(root, "src"), "*.cs").Select(File.ReadAllText));
        // Collects every string literal passed directly to T, from top-level src files only, plus
        // the AllTracksPlaylistName value, which is also a key but is never written as a T
        // literal.
        var keys = Regex.Matches(code, "\\bT\\(\"([^\"]*)\"\\)").Select(m => m.Groups[1].Value)
            .Append(Regex.Match(code, "AllTracksPlaylistName = \"([^\"]*)\"").Groups[1].Value).Distinct().ToArray();
        // The lower bound makes the test fail if the pattern stops matching, instead of passing
        // with no keys.
        Assert.True(keys.Length > 150);
        string[] files = Directory.GetFiles(Path.Combine(root, "src", "Languages"), "*.lang");
        Assert.Equal(11, files.Length);
        foreach (string file in files)
        {
            // ToDictionary throws on a repeated key, and p[1] throws on a line without a tab, so
            // malformed files also fail here.
            var lines = File.ReadAllLines(file).Select(l => l.Split('\t')).ToDictionary(p => p[0], p => p[1]);
            Assert.All(keys, key => Assert.True(lines.ContainsKey(key), Path.GetFileName(file) + " lacks «" + key + "»"));
            // Every translation of the Auto label must keep the {0} placeholder.
            Assert.Contains("{0}", lines["Авто · язык игры: {0}"]);
        }
    }

    [Theory]
    [InlineData("Chinese Traditional", "zhtw")]
    [InlineData("zh_TW", "zhtw")]
    [InlineData("ZH-hant", "zhtw")]
    [InlineData("Chinese", "zh")]
    [InlineData("zh-CN", "zh")]
    [InlineData("199", "zh")]
    [InlineData("French", "fr")]
    [InlineData("82", "fr")]
    [InlineData("pt_BR", "pt")]
    [InlineData("Klingon", null)]
    [InlineData("  ", null)]
    public void LanguageNamesCodesAndNumbersAreNormalized(string raw, string? expected)
    {
        // The normalizer is private and static, so it is reached by reflection; unknown or blank
        // input gives null.
        MethodInfo normalize = typeof(NeedolinPlugin).GetMethod("TryNormalizeLanguageCode", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(expected, normalize.Invoke(null, new object[] { raw }));
    }
}
