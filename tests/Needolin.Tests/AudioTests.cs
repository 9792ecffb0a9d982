/*
 * Runs the plugin's audio path end to end through a scripted TestGame. Each test places track
 * files, may edit the config, starts the game and drives it with text commands such as wait, play,
 * key and click. It then checks the log, the status line of the persistent music source, the state
 * of individual sources, the panel text and the saved config file. Together the tests cover
 * decoding, muting of the game's own music, the F6 toggle, shuffle and loop order, and files that
 * cannot be decoded.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Needolin.Tests;

public class AudioTests
{
    [Fact]
    public void AnMp3InASubfolderIsDecodedAndPlaysOnThePersistentSource()
    {
        using var game = new TestGame();
        game.AddMp3("Sub/tone.mp3");
        game.Start().Run("wait 0.2");

        // The user clip name is the file name with a fixed prefix, and the file's subfolder does
        // not appear in it.
        Assert.Contains("Custom music playback verified. Clip=Needolin_UserTrack_tone.mp3", game.Log);
        // The status line reads source | clip (length, samples, channels, rate) | state; the
        // length is samples over rate, 25344 / 16000 = 1.584, shown as 1.58 s.
        Assert.StartsWith("Needolin_PersistentMusicSource | Needolin_UserTrack_tone.mp3 (1.58 s, 25344 samples, 1 ch, 16000 Hz) | playing", game.Music);
    }

    [Fact]
    public void GameMusicIsSilencedAndSoundEffectsPlay()
    {
        using var game = new TestGame();
        game.AddWav("a.wav");
        // Turns on the long-looping-stereo rule that the Wind, Rain and Drone cases below depend
        // on.
        game.SetConfig("MatchLongLoopingStereoClips", "true", "MusicDetection");
        game.Start();

        // A source counts as music by its clip name, by a Music_Master mixer or by a
        // BGM_Music_Root step in its object path; matched sources end up stopped and others keep
        // playing.
        Assert.Equal("Title_Music: stopped", game.Run("play Title_Music"));
        Assert.Equal("Theme: stopped", game.Run("play Theme mixer=Music_Master"));
        Assert.Equal("Theme2: stopped", game.Run("play Theme2 path=World/BGM_Music_Root/Source"));
        Assert.Equal("Sword: playing", game.Run("play Sword"));
        // An 80 s stereo loop is stopped, while a 60 s loop stays under the long-loop limit in use
        // and a mono 80 s loop fails the stereo condition, so both keep playing.
        Assert.Equal("Wind: stopped", game.Run("play Wind loop seconds=80"));
        Assert.Equal("Rain: playing", game.Run("play Rain loop seconds=60"));
        Assert.Equal("Drone: playing", game.Run("play Drone loop seconds=80 channels=1"));
        Assert.Contains("[AudioSource MUTED] Title_Music | clip=Title_Music", game.Log);
        // The logged path lists the leaf object first and the root last.
        Assert.Contains("[AudioSource MUTED] Source/BGM_Music_Root/World | clip=Theme2", game.Log);
    }

    [Fact]
    public void F6TurnsReplacementOffAndOn()
    {
        using var game = new TestGame();
        game.AddWav("a.wav", 30);
        game.Start().Run("wait 0.2", "play Title_Music");

        // Turning replacement off stops the custom source, lets the game's own source resume and
        // saves Enabled = false.
        game.Run("key F6", "wait 0.1");
        Assert.Contains("| stopped |", game.Music);
        Assert.Contains("| playing |", game.Source("Title_Music"));
        Assert.Contains("Enabled = false", File.ReadAllText(game.ConfigFile));

        // The longer wait gives the scan time to find and stop the game's source, which it logs as
        // STOPPED_BY_SCAN.
        game.Run("key F6", "wait 0.6");
        Assert.Contains("| playing |", game.Music);
        Assert.Contains("| stopped |", game.Source("Title_Music"));
        Assert.Contains("[AudioSource STOPPED_BY_SCAN] Title_Music", game.Log);
        // Carriage returns are stripped so that the check holds with either line ending; the
        // section header, a blank line and a ## description come before the key.
        Assert.Contains("[Playback]\n\n## Enable background music replacement.\nEnabled = true", File.ReadAllText(game.ConfigFile).Replace("\r", ""));
    }

    [Fact]
    public void ShufflePlaysEveryTrackOnceBeforeAnyRepeats()
    {
        using var game = new TestGame();
        foreach (string name in new[] { "a.wav", "b.wav", "c.wav" })
            game.AddWav(name, 0.5);
        game.SetConfig("ShufflePlayback", "true");
        game.Start().Run("wait 4");

        // Captures the one-letter file name from either the first-load log line or a preload line,
        // in the order the tracks started.
        string[] played = Regex.Matches(game.Log, @"(?:Loaded WAV PCM|Shuffle track preloaded and started): \S+/(\w\.wav)").Select(m => m.Groups[1].Value).ToArray();
        // With 0.5 s tracks and a 4 s wait, at least six starts are expected, which makes two full
        // shuffle cycles.
        Assert.True(played.Length >= 6, string.Join(",", played));
        // Three distinct names in each block of three show that every track plays before any track
        // repeats.
        Assert.Equal(3, played.Take(3).Distinct().Count());
        Assert.Equal(3, played.Skip(3).Take(3).Distinct().Count());
        // Shuffle runs with looping off, so each track ends and hands over to the next one.
        Assert.Contains("loop=False", game.Music);
    }

    [Fact]
    public void WithLoopOnAndShuffleOffTheTrackLoops()
    {
        using var game = new TestGame();
        game.AddWav("a.wav", 0.5);
        game.AddWav("b.wav", 0.5);
        game.Start().Run("wait 2");

        // 11025 samples at 22050 Hz is 0.50 s; after 2 s, a is still the clip, so it loops instead
        // of moving on to b.
        Assert.Contains("Needolin_UserTrack_a.wav (0.50 s, 11025 samples, 2 ch, 22050 Hz) | playing", game.Music);
        Assert.Contains("loop=True", game.Music);
    }

    [Fact]
    public void UndecodableFilesGiveTheDecodeStatusAndAGoodTrackStillLoads()
    {
        using var game = new TestGame();
        Directory.CreateDirectory(game.Tracks);
        File.WriteAllText(Path.Combine(game.Tracks, "bad.mp3"), "not an mp3 at all");
        File.WriteAllText(Path.Combine(game.Tracks, "bad.wav"), "not audio");
        game.AddWav("good.wav", 5);
        // The library lists bad.mp3, bad.wav and good.wav in that order, and the start leaves the
        // MP3 decode error on screen.
        game.Start().Run("wait 0.2", "key F5", "click TRACKS");
        Assert.Contains("Could not decode MP3.", game.Screen());

        game.Run("click ▶ 2", "wait 0.2");
        Assert.Contains("Could not decode WAV.", game.Screen());
        // After a failed decode, no source is left playing.
        Assert.DoesNotContain(game.Run("sources").Split('\n'), l => l.Contains("| playing |"));

        game.Run("click ▶ 3", "wait 0.2");
        Assert.Contains("Playing: good.wav", game.Screen());
        Assert.Contains("Needolin_UserTrack_good.wav", game.Music);
    }
}
