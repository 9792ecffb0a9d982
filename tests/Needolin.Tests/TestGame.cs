using System;
using System.IO;
using System.Linq;
using Game;
using NAudio.Wave;
using Xunit;

// The plugin keeps static state (its instance, the Harmony patches), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Needolin.Tests;

/// <summary>A game folder of its own, with the game stand-in started on it the way a player starts it.</summary>
public sealed class TestGame : IDisposable
{
    GameHost? _host;

    public TestGame()
    {
        Folder = Path.Combine(Path.GetTempPath(), "needolin-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
    }

    public string Folder { get; }
    public string Tracks => Path.Combine(Folder, "BepInEx", "plugins", "Needolin", "Tracks");
    public string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "org.pharloom.needolin.cfg");
    public string PlaylistsFile => Path.Combine(Folder, "BepInEx", "config", "Needolin", "playlists.json");
    public string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
    string LogFile => Path.Combine(Folder, "BepInEx", "LogOutput.log");

    public TestGame Start()
    {
        _host = new GameHost(Folder);
        _host.Start();
        return this;
    }

    /// <summary>The game closes and starts again on the same folder.</summary>
    public TestGame Restart()
    {
        _host?.Dispose();
        return Start();
    }

    public string Run(params string[] commands) => string.Join("\n", commands.Select(c => _host!.Execute(c)));

    public string Screen() => Run("screen");

    /// <summary>The line of "sources" for the source on this object.</summary>
    public string Source(string objectPath) => Run("sources").Split('\n').Single(l => l.StartsWith(objectPath + " |"));

    public string Music => Source("Needolin_PersistentMusicSource");

    /// <summary>A 16-bit stereo WAV of a quiet tone, written into Tracks.</summary>
    public string AddWav(string relativePath, double seconds = 2)
    {
        string path = Path.Combine(Tracks, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new WaveFileWriter(path, new WaveFormat(22050, 16, 2));
        var samples = Enumerable.Range(0, (int)(seconds * 22050) * 2).Select(i => (float)(0.1 * Math.Sin(i * 0.05))).ToArray();
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    /// <summary>Sets a saved setting, in a config file that need not exist yet.</summary>
    public void SetConfig(string key, string value, string section = "Playback")
    {
        if (!File.Exists(ConfigFile))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
            File.WriteAllText(ConfigFile, "[" + section + "]\n" + key + " = " + value + "\n");
            return;
        }
        var lines = File.ReadAllLines(ConfigFile).Select(l => l.StartsWith(key + " = ") ? key + " = " + value : l);
        File.WriteAllLines(ConfigFile, lines);
    }

    /// <summary>The MP3 kept under Data/, copied into Tracks.</summary>
    public string AddMp3(string relativePath)
    {
        string path = Path.Combine(Tracks, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "tone.mp3"), path);
        return path;
    }

    public void Dispose()
    {
        _host?.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
