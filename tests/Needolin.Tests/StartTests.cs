/*
 * Checks startup and what it saves. A fresh folder gets the languages folder, a full config with
 * ## descriptions and a playlists file at version 3, and the plugin picks the only track to start.
 * A changed setting is read back and its value normalized on the next start. Escaped playlist
 * names round-trip unchanged. A damaged playlists file falls back to the .bak, or is kept when no
 * backup exists. Loading drops blank, reserved and duplicate names.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Needolin.Tests;

public class StartTests
{
    [Fact]
    public void FreshGameFolderStartsThePluginAndChoosesTheStartTrack()
    {
        using var game = new TestGame();
        game.AddWav("Boss/theme.wav");
        game.Start().Run("wait 1");

        Assert.True(Directory.Exists(Path.Combine(game.Folder, "BepInEx", "plugins", "Needolin", "languages")));
        // The load message names F5 and F6, and the Harmony line shows the patch went in.
        Assert.Contains("Needolin 0.9.2 loaded. Press F5 to open/close the panel; F6 toggles music replacement.", game.Log);
        Assert.Contains("Harmony patch installed", game.Log);
        string config = File.ReadAllText(game.ConfigFile);
        // Each key must start a line and be followed by " = ", so a key that only appears inside a
        // comment does not count.
        foreach (string key in new[] { "Language", "Enabled", "SelectedTrack", "RandomFromTracksFolder", "Volume", "Loop", "ShufflePlayback",
                     "OpenMenuKey", "ToggleReplacementKey", "MixerGroupTokens", "ObjectNameTokens", "ClipNameTokens", "MatchLongLoopingStereoClips",
                     "LongLoopMinimumSeconds", "LogAudioSourceCandidates", "ShuffleTracks", "CombatDetectionMode", "CombatSceneTokens",
                     "CombatObjectTokens", "CombatFsmTokens" })
            Assert.Contains("\n" + key + " = ", config);
        Assert.Contains("## Volume of the custom music.", config);
        // SelectedTrack holds the absolute path of the only file, which is in a subfolder.
        Assert.Contains("SelectedTrack = " + Path.Combine(game.Tracks, "Boss", "theme.wav"), config);
        Assert.Equal(3, JsonDocument.Parse(File.ReadAllText(game.PlaylistsFile)).RootElement.GetProperty("Version").GetInt32());
        Assert.Contains("| playing |", game.Music);
    }

    [Fact]
    public void AChangedSettingIsReadBackOnTheNextStart()
    {
        using var game = new TestGame();
        game.Start().Run("wait 0.1");
        game.SetConfig("Volume", "0.4");
        // The mode is given as a translated display value and is saved back as Combat after the
        // restart.
        game.SetConfig("CombatDetectionMode", "Всегда босс/бой");
        game.Restart().Run("wait 1");

        Assert.Contains("volume=0.40", game.Music);
        string config = File.ReadAllText(game.ConfigFile).Replace("\r", "");
        Assert.Contains("Volume = 0.4\n", config);
        Assert.Contains("CombatDetectionMode = Combat\n", config);
    }

    [Fact]
    public void PlaylistNamesWithEscapesSurviveTheRoundTrip()
    {
        using var game = new TestGame();
        Directory.CreateDirectory(Path.GetDirectoryName(game.PlaylistsFile)!);
        File.WriteAllText(game.PlaylistsFile,
            "{\"Version\":3,\"ActivePlaylist\":\"Q \\\"x\\\" \\\\ \\u00e9\\/\",\"Playlists\":[{\"Name\":\"Q \\\"x\\\" \\\\ \\u00e9\\/\",\"Tracks\":[\"a\\tb.wav\",\"Sub/c.mp3\"]}],\"DualPlaylists\":[]}");
        game.Start().Run("wait 0.1");

        JsonElement saved = JsonDocument.Parse(File.ReadAllText(game.PlaylistsFile)).RootElement;
        JsonElement playlist = saved.GetProperty("Playlists")[0];
        Assert.Equal("Q \"x\" \\ é/", playlist.GetProperty("Name").GetString());
        Assert.Equal(new[] { "a\tb.wav", "Sub/c.mp3" }, playlist.GetProperty("Tracks").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal("Q \"x\" \\ é/", saved.GetProperty("ActivePlaylist").GetString());
    }

    /// <summary>
    /// Trailing text, an unclosed object and a file without Playlists each count as damaged.
    /// </summary>
    [Theory]
    [InlineData("{\"Playlists\":[{\"Name\":\"Main\",\"Tracks\":[]}]} trailing")]
    [InlineData("{\"Playlists\":[{\"Name\":\"Main\",\"Tracks\":[]}]")]
    [InlineData("{\"Version\":3}")]
    public void ADamagedPlaylistFileFallsBackToTheBackup(string damaged)
    {
        using var game = new TestGame();
        Directory.CreateDirectory(Path.GetDirectoryName(game.PlaylistsFile)!);
        File.WriteAllText(game.PlaylistsFile, damaged);
        File.WriteAllText(game.PlaylistsFile + ".bak", "{\"Playlists\":[{\"Name\":\"From backup\",\"Tracks\":[]}],\"DualPlaylists\":[]}");
        game.Start().Run("wait 0.1");

        Assert.Contains("Playlist data loaded from: " + game.PlaylistsFile + ".bak", game.Log);
        // The backup's content is written back over the main file.
        Assert.Contains("\"Name\":\"From backup\"", File.ReadAllText(game.PlaylistsFile));
    }

    [Fact]
    public void ADamagedPlaylistFileWithNoBackupIsKeptThroughLaterSaves()
    {
        using var game = new TestGame();
        Directory.CreateDirectory(Path.GetDirectoryName(game.PlaylistsFile)!);
        // This file is damaged and there is no backup.
        File.WriteAllText(game.PlaylistsFile, "{\"Playlists\":[{\"Name\":\"Keep me\",\"Tracks\":[]}]");
        game.Start().Run("wait 0.2", "click PLAYLISTS", "type 1 New", "click +");

        Assert.Contains("\"Name\":\"New\"", File.ReadAllText(game.PlaylistsFile));
        // After the save, some file in the folder still holds the damaged content, so it is not
        // lost.
        Assert.Contains(Directory.GetFiles(Path.GetDirectoryName(game.PlaylistsFile)!), f => File.ReadAllText(f).Contains("Keep me"));
    }

    [Fact]
    public void LoadingDropsBlankReservedAndDuplicateNames()
    {
        using var game = new TestGame();
        Directory.CreateDirectory(Path.GetDirectoryName(game.PlaylistsFile)!);
        // " Mix " is trimmed and kept; blank, reserved, null, "mix" and the dual "MIX" entries are
        // dropped, and "duo" clashes with Duo. Solo has no Tracks and is still kept.
        File.WriteAllText(game.PlaylistsFile, "{\"ActivePlaylist\":\"gone\",\"Playlists\":[{\"Name\":\"  \",\"Tracks\":[]},{\"Name\":\"все треки\",\"Tracks\":[]}," +
            "{\"Name\":\" Mix \",\"Tracks\":[\"a.wav\"]},{\"Name\":\"mix\",\"Tracks\":[]},null,{\"Name\":\"Solo\"}]," +
            "\"DualPlaylists\":[{\"Name\":\"MIX\",\"ExplorationTracks\":[],\"CombatTracks\":[]},{\"Name\":\"Duo\"},{\"Name\":\"duo\"}]}");
        game.Start().Run("wait 0.1");

        JsonElement saved = JsonDocument.Parse(File.ReadAllText(game.PlaylistsFile)).RootElement;
        Assert.Equal(new[] { "Mix", "Solo" }, saved.GetProperty("Playlists").EnumerateArray().Select(p => p.GetProperty("Name").GetString()));
        Assert.Equal(new[] { "a.wav" }, saved.GetProperty("Playlists")[0].GetProperty("Tracks").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal(new[] { "Duo" }, saved.GetProperty("DualPlaylists").EnumerateArray().Select(p => p.GetProperty("Name").GetString()));
        // The unknown "gone" falls back to the all-tracks playlist, saved with a capital first
        // letter.
        Assert.Equal("Все треки", saved.GetProperty("ActivePlaylist").GetString());
        // With no active dual playlist given, the only surviving one, Duo, becomes active.
        Assert.Equal("Duo", saved.GetProperty("ActiveDualPlaylist").GetString());
    }
}
