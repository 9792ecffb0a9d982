/*
 * Drives the in-game panel. F5 and × open and close it, and while it is open the game's cursor and
 * input updates are held. The header toggles replacement. The Tracks tab searches, plays, adds,
 * refreshes and opens the tracks folder, with a fake opener on PATH. The Playlists tab validates
 * names, edits playlists and keeps them across a restart, and the Settings tab sets volume and
 * toggles. Screen gives the panel text with buttons in brackets, or "(nothing drawn)" when the
 * panel is closed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Needolin.Tests;

public class PanelTests
{
    [Fact]
    public void F5AndCloseButtonOpenAndCloseThePanelAndHoldTheGamesInput()
    {
        using var game = new TestGame();
        game.Start();
        Assert.Contains("[REPLACE ON]", game.Screen());
        // The panel starts open, and while it is open the game's input handler and event system
        // have received no updates.
        Assert.StartsWith("scene=Menu_Title cursor.visible=True cursor.lockState=None inputHandler.updates=0 eventSystem.updates=0", game.Run("state"));
        Assert.Contains("InputHandler.Update guard installed", game.Log);

        game.Run("key F5");
        Assert.Equal("(nothing drawn)", game.Screen());
        // Once the panel closes, the cursor is hidden and locked again and the game's updates
        // start counting.
        Assert.StartsWith("scene=Menu_Title cursor.visible=False cursor.lockState=Locked inputHandler.updates=2 eventSystem.updates=2", game.Run("state"));

        game.Run("key F5");
        // After reopening, the counters reach only 3 and do not grow during the half-second wait,
        // so updates stay held while the panel is open.
        Assert.Contains("cursor.visible=True cursor.lockState=None inputHandler.updates=3 eventSystem.updates=3", game.Run("wait 0.5", "state"));
        game.Run("click ×");
        Assert.Equal("(nothing drawn)", game.Screen());
        Assert.Contains("cursor.visible=False cursor.lockState=Locked", game.Run("state"));
    }

    [Fact]
    public void HeaderButtonTogglesReplacementAndTheCardShowsTheTrack()
    {
        using var game = new TestGame();
        game.AddWav("Intro.wav", 30);
        game.Start().Run("wait 0.2", "key F5");
        string screen = game.Screen();
        // The card shows the track name without its extension, the playlist name and the number of
        // tracks.
        Assert.Contains("Intro\nAll tracks  ·  Audio tracks: 1\nPLAYING", screen);

        // The header button works like F6: it stops the custom source and saves Enabled = false.
        game.Run("click REPLACE ON");
        Assert.Contains("[REPLACE OFF]", game.Screen());
        Assert.Contains("| stopped |", game.Music);
        Assert.Contains("Enabled = false", File.ReadAllText(game.ConfigFile));

        game.Run("click REPLACE OFF");
        Assert.Contains("| playing |", game.Music);
    }

    [Fact]
    public void TracksTabSearchesPlaysAddsRefreshesAndOpensTheFolder()
    {
        using var game = new TestGame();
        game.AddWav("Alpha.wav", 30);
        game.AddWav("Boss/Beta.wav", 30);
        string opener = Path.Combine(game.Folder, "bin");
        Directory.CreateDirectory(opener);
        // A fake xdg-open script records the arguments it gets in the file named opened; it is
        // placed first on PATH and needs a Unix file mode.
        File.WriteAllText(Path.Combine(opener, "xdg-open"), "#!/bin/sh\necho \"$@\" > \"" + Path.Combine(game.Folder, "opened") + "\"\n");
        File.SetUnixFileMode(Path.Combine(opener, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", opener + ":" + path);
        try
        {
            game.Start().Run("wait 0.2", "key F5", "click TRACKS");
            // Beta sits in a subfolder but is listed by its name only; the playing row reads
            // PLAYING, and the others read WHOLE LIBRARY.
            Assert.Contains("[▶]\nAlpha\nWAV\nPLAYING\n[▶]\nBeta\nWAV\nWHOLE LIBRARY", game.Screen());

            // The search "bet" hides Alpha and still matches Beta.
            game.Run("type 1 bet");
            Assert.DoesNotContain("Alpha\nWAV", game.Screen());
            game.Run("click ▶", "wait 0.2");
            Assert.Contains("Needolin_UserTrack_Beta.wav", game.Music);

            // Typing an empty search brings back the full list, so + adds Alpha, the first row, to
            // the new playlist.
            game.Run("click PLAYLISTS", "type 1 Mine", "click +", "click TRACKS", "type 1 ", "click +");
            Assert.Contains("Added to «Mine»: Alpha.wav", game.Screen());
            // The playlist saves the file name relative to the tracks folder.
            Assert.Contains("\"Name\":\"Mine\",\"Tracks\":[\"Alpha.wav\"]", File.ReadAllText(game.PlaylistsFile));

            game.AddWav("Gamma.wav");
            game.Run("click Refresh");
            Assert.Contains("Library refreshed · 3 files", game.Screen());
            Assert.Contains("Gamma", game.Screen());

            game.Run("click Open Tracks");
            string opened = Path.Combine(game.Folder, "opened");
            // The opener runs outside the game loop, so the test polls for up to 10 s until the
            // file has content.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0, 10000));
            Assert.Equal(game.Tracks, File.ReadAllText(opened).Trim().Trim('"'));
        }
        finally
        {
            // PATH is restored even if an assertion fails, so later tests are not affected by it.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void PlaylistNamesAreValidated()
    {
        using var game = new TestGame();
        // Mine is created first so that the duplicate case has a name to collide with.
        game.Start().Run("click PLAYLISTS", "type 1 Mine", "click +");
        (string Name, string Status)[] cases =
        {
            ("   ", "Enter a playlist name."),
            (new string('x', 49), "The name must be 48 characters or fewer."),
            ("a/b", "The name contains invalid characters."),
            ("a\\b", "The name contains invalid characters."),
            ("все треки", "That name is reserved."),
            ("MINE", "A playlist with this name already exists."),
        };
        foreach ((string name, string status) in cases)
        {
            game.Run("type 1 " + name, "click +");
            Assert.EndsWith(status, game.Screen());
        }
        // No rejected name was created: only Mine appears on screen and in the file.
        Assert.Contains("[Mine · 0]\nMine", game.Screen());
        Assert.Single(JsonDocument.Parse(File.ReadAllText(game.PlaylistsFile)).RootElement.GetProperty("Playlists").EnumerateArray());
    }

    [Fact]
    public void PlaylistsTabSelectsRenamesRemovesAndDeletesAndKeepsItAfterARestart()
    {
        using var game = new TestGame();
        game.AddWav("a.wav", 30);
        game.AddWav("b.wav", 30);
        game.AddWav("c.wav", 30);
        // These clicks leave Mix holding b and c, while a keeps playing from All tracks.
        game.Start().Run("wait 0.2", "key F5", "click PLAYLISTS", "type 1 Empty", "click +", "type 1 Mix", "click +", "click TRACKS", "click +", "click +");
        Assert.Contains("| playing |", game.Music);

        game.Run("click PLAYLISTS", "click Empty · 0");
        Assert.EndsWith("Playlist «Empty» is empty. Add tracks from the library.", game.Screen());
        // a is not in Mix, so selecting Mix switches playback to b.
        game.Run("click Mix · 2", "wait 0.2");
        Assert.Contains("Needolin_UserTrack_b.wav", game.Music);

        game.Run("type 2 Boss Mix", "click Name");
        Assert.EndsWith("Playlist renamed to «Boss Mix».", game.Screen());
        // Right-clicking c removes it from the selected playlist, which leaves one track.
        game.Run("rclick c");
        Assert.Contains("[Boss Mix · 1]", game.Screen());
        game.Run("click Empty · 0", "click Delete");
        Assert.DoesNotContain("[Empty · 0]", game.Screen());

        game.Restart().Run("key F5", "click PLAYLISTS");
        string screen = game.Screen();
        // After the restart All tracks is listed first, Boss Mix keeps its name and track, and
        // Empty is gone.
        Assert.Contains("[All tracks · 3]\n[Boss Mix · 1]\nAll tracks", screen);
        game.Run("click Boss Mix · 1");
        Assert.Contains("[▶]\nb", game.Screen());
    }

    [Fact]
    public void SelectingAPlaylistKeepsAPlayingTrackThatBelongsToItUnlessShuffleIsOn()
    {
        using var game = new TestGame();
        game.AddWav("a.wav", 30);
        game.AddWav("b.wav", 30);
        // Both ends up holding a and b, and ▶ 2 leaves b playing before the playlists are
        // selected.
        game.Start().Run("wait 0.2", "key F5", "click PLAYLISTS", "type 1 Both", "click +", "click TRACKS", "click +", "click ▶ 2", "wait 0.2", "click +", "click PLAYLISTS");
        game.Run("click All tracks · 2");
        Assert.EndsWith("Selected playlist «All tracks». The current track keeps playing.", game.Screen());
        game.Run("click Both · 2");
        Assert.EndsWith("Selected playlist «Both». The current track keeps playing.", game.Screen());
        Assert.Contains("Needolin_UserTrack_b.wav", game.Music);

        // With shuffle on, selecting a playlist changes the track even though b belongs to it,
        // here to a and then back to b.
        game.Run("click SETTINGS", "click Shuffle normal playlists", "click PLAYLISTS", "click All tracks · 2", "wait 0.2");
        Assert.Contains("Needolin_UserTrack_a.wav", game.Music);
        game.Run("click Both · 2", "wait 0.2");
        Assert.Contains("Needolin_UserTrack_b.wav", game.Music);
    }

    [Fact]
    public void SettingsTabChangesVolumeAndTogglesAndKeepsThemAfterARestart()
    {
        using var game = new TestGame();
        // Two steps up and one step down end at 80%, which the source shows as volume=0.80.
        game.Start().Run("click SETTINGS", "click +", "click +", "click −");
        Assert.Contains("volume=0.80", game.Music);
        Assert.Contains("[−]\n80%\n[+]", game.Screen());
        Assert.Contains("Open panel\nF5\nMusic replacement\nF6", game.Screen());

        // Turns Repeat off and Shuffle and Random on; with no tracks, the status reports an empty
        // playlist.
        game.Run("click Repeat track", "click Shuffle normal playlists", "click Random track at start");
        Assert.EndsWith("The active playlist has no audio files.", game.Screen());
        Assert.Contains("loop=False", game.Music);
        string config = File.ReadAllText(game.ConfigFile);
        foreach (string line in new[] { "Volume = 0.8", "Loop = false", "ShufflePlayback = true", "RandomFromTracksFolder = true" })
            Assert.Contains(line, config);

        game.Restart().Run("click SETTINGS");
        // All three toggles and the volume come back from the config after the restart.
        Assert.Contains("[−]\n80%\n[+]\n[ ] Repeat track\n[x] Shuffle normal playlists\n[x] Random track at start", game.Screen());
        Assert.Contains("volume=0.80", game.Music);
    }
}
