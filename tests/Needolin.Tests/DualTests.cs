/*
 * Covers dual playlists, which keep separate World and Fight track lists and switch between them
 * based on the scene, state machine states or a forced mode. A helper writes the playlist JSON and
 * the config directly, so a test starts with a dual playlist already active. Playing reads the
 * current track name from the music status. The tests cover editing through the panel, automatic
 * and forced switching, shuffle order on each side, and an empty side.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Needolin.Tests;

public class DualTests
{
    /// <summary>
    /// Takes comma-separated names without extensions and makes a WAV of the given length for each.
    /// An empty list adds nothing because of RemoveEmptyEntries; for example, world "w1,w2" with
    /// combat "" gives ExplorationTracks ["w1.wav","w2.wav"] and CombatTracks []. The game is not
    /// started, and the caller disposes it.
    /// </summary>
    static TestGame GameWithDualPlaylist(string world, string combat, bool shuffle, double seconds = 30)
    {
        var game = new TestGame();
        foreach (string name in (world + "," + combat).Split(',', System.StringSplitOptions.RemoveEmptyEntries))
            game.AddWav(name + ".wav", seconds);
        // Turns "w1,w2" into the JSON array items "w1.wav","w2.wav".
        string List(string names) => string.Join(",", names.Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(n => "\"" + n + ".wav\""));
        Directory.CreateDirectory(Path.GetDirectoryName(game.PlaylistsFile)!);
        File.WriteAllText(game.PlaylistsFile, "{\"Playlists\":[],\"ActiveDualPlaylist\":\"Duo\",\"DualPlaylists\":[{\"Name\":\"Duo\",\"ExplorationTracks\":[" +
            List(world) + "],\"CombatTracks\":[" + List(combat) + "]}]}");
        // This config holds only the dual section, so every other setting keeps its default.
        File.WriteAllText(game.ConfigFile, "[Dual playlists]\nEnabled = true\nShuffleTracks = " + (shuffle ? "true" : "false") + "\n");
        return game;
    }

    /// <summary>
    /// Returns the stem of the playing user track, or an empty string when the music status names
    /// no user WAV.
    /// </summary>
    static string Playing(TestGame game) => Regex.Match(game.Music, @"Needolin_UserTrack_(\w+)\.wav").Groups[1].Value;

    [Fact]
    public void DualTabCreatesFillsSwitchesRenamesAndDeletesAndKeepsItAfterARestart()
    {
        using var game = new TestGame();
        foreach (string name in new[] { "c1", "w1", "w2" })
            game.AddWav(name + ".wav", 30);
        // A dual playlist named "taken" is refused because a normal playlist "Taken" exists, so
        // the name check ignores case and spans both kinds.
        game.Start().Run("wait 0.2", "key F5", "click PLAYLISTS", "type 1 Taken", "click +", "click DUAL", "type 1 taken", "click +");
        Assert.EndsWith("A playlist with this name already exists.", game.Screen());

        // These clicks leave w1 and w2 on the World side and c1 on Fight, so the count shows 3,
        // the total of both sides.
        game.Run("type 1 Duo", "click +", "click TRACKS", "click + 2", "click + 2", "click DUAL", "click FIGHT", "click TRACKS", "click +", "click DUAL");
        string screen = game.Screen();
        Assert.Contains("[Duo · 3]", screen);
        Assert.Contains("ACTIVE", screen);
        Assert.Contains("FIGHT · Tracks on the selected side: 1\n[▶]\nc1", screen);

        // Right-clicking w2 removes it from the World side; forcing Fight plays c1 and saves the
        // mode as Combat.
        game.Run("click WORLD", "rclick w2", "click Fight", "wait 0.2");
        Assert.Contains("WORLD · Tracks on the selected side: 1\n[▶]\nw1", game.Screen());
        Assert.Equal("c1", Playing(game));
        Assert.Contains("CombatDetectionMode = Combat", File.ReadAllText(game.ConfigFile));

        // Turns dual shuffle off, renames the playlist through the second text field and switches
        // auto-switching off.
        game.Run("click Dual playlist shuffle (separate cycles for World and Fight)", "type 2 Pair", "click Name", "click Off");
        Assert.Contains("Auto-switch OFF", game.Screen());
        Assert.Contains("ShuffleTracks = false", File.ReadAllText(game.ConfigFile));

        // After the restart, the new name, the count of 2 and the cleared shuffle box all come
        // back from disk.
        game.Restart().Run("key F5", "click DUAL");
        screen = game.Screen();
        Assert.Contains("[Pair · 2]", screen);
        Assert.Contains("[ ] Dual playlist shuffle", screen);
        game.Run("click On", "wait 0.2");
        Assert.Contains("Auto-switch ON", game.Screen());
        // The saved Combat mode still picks the Fight side once auto-switching is back on.
        Assert.Equal("c1", Playing(game));
        game.Run("click Normal mode", "click × 2");
        Assert.Contains("Dual playlist «Pair» deleted.", game.Screen());
        // Deleting the only dual playlist leaves an empty DualPlaylists array in the saved file.
        Assert.Empty(JsonDocument.Parse(File.ReadAllText(game.PlaylistsFile)).RootElement.GetProperty("DualPlaylists").EnumerateArray());
    }

    [Fact]
    public void CombatScenesAndStateMachinesSwitchSides()
    {
        using var game = GameWithDualPlaylist("w1", "c1", shuffle: false);
        game.Start().Run("wait 0.2");
        Assert.Equal("w1", Playing(game));

        // A boss scene name moves playback to the Fight side, and a town scene moves it back.
        game.Run("scene Boss_Arena", "wait 1");
        Assert.Equal("c1", Playing(game));
        game.Run("scene Town", "wait 1");
        Assert.Equal("w1", Playing(game));

        // A BossControl machine in Idle does not count as combat, while Start_Battle_Entry
        // reaching Fight does.
        game.Run("fsm Gate BossControl Idle", "wait 1");
        Assert.Equal("w1", Playing(game));
        game.Run("fsm Start_Battle_Entry Control Fight", "wait 1");
        Assert.Equal("c1", Playing(game));
        // A Battle_Director in Attack holds the Fight side even in a town scene.
        game.Run("scene Town", "fsm Gate Battle_Director Attack", "wait 1");
        Assert.Equal("c1", Playing(game));
    }

    [Fact]
    public void WorldAndFightForceASideWhateverTheScene()
    {
        using var game = GameWithDualPlaylist("w1", "c1", shuffle: false);
        // A forced side overrides the scene both ways; Auto then goes back to detection, and
        // Boss_Arena gives c1.
        game.Start().Run("wait 0.2", "key F5", "click DUAL", "click Fight", "wait 1");
        Assert.Equal("c1", Playing(game));
        game.Run("scene Boss_Arena", "click World", "wait 1");
        Assert.Equal("w1", Playing(game));
        game.Run("click Auto", "wait 1");
        Assert.Equal("c1", Playing(game));
    }

    [Fact]
    public void EachSideShufflesThroughAllItsTracksAndKeepsItsOrderAcrossASwitch()
    {
        // Long enough that the switches come before the next track is preloaded.
        using var game = GameWithDualPlaylist("w1,w2,w3", "c1", shuffle: true, seconds: 20);
        game.Start().Run("wait 0.2");
        string first = Playing(game);
        game.Run("scene Boss_Arena", "wait 1");
        Assert.Equal("c1", Playing(game));
        // Coming back from Fight continues the World shuffle, so the second World track differs
        // from the first.
        game.Run("scene Town", "wait 0.5");
        string second = Playing(game);
        // 21 s is longer than one 20 s track, so the third World track has started by then.
        game.Run("wait 21");
        string third = Playing(game);

        Assert.Equal(new[] { "w1", "w2", "w3" }, new[] { first, second, third }.OrderBy(n => n));
    }

    [Fact]
    public void AnEmptySideLeavesTheCurrentTrackPlaying()
    {
        // With no Fight tracks, entering a boss scene keeps w1 playing and the panel explains why.
        using var game = GameWithDualPlaylist("w1", "", shuffle: true);
        game.Start().Run("wait 0.2", "scene Boss_Arena", "wait 1", "key F5");
        Assert.Equal("w1", Playing(game));
        Assert.Contains("| playing |", game.Music);
        Assert.EndsWith("Side «Bosses and fights» is empty. The current track keeps playing.", game.Screen());
    }
}
