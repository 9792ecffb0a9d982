// Stand-in for the game (see README). It lays out a BepInEx folder, creates the game's own input
// handler and UI event system, loads the plugin the way BepInEx's loader does, then runs frames at
// 60 a second of game time and takes typed commands: keys, clicks, scenes and the game's music.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Game;

public sealed class GameHost : IDisposable
{
    static readonly string[] PluginAssemblies = { "Needolin" };
    readonly string _gameFolder;
    InputHandler? _inputHandler;
    EventSystem? _eventSystem;

    public GameHost(string gameFolder) => _gameFolder = Path.GetFullPath(gameFolder);

    public void Start()
    {
        PlayerLoop.Reset();
        Paths.BepInExRootPath = Path.Combine(_gameFolder, "BepInEx");
        Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
        Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
        Directory.CreateDirectory(Paths.PluginPath);
        Directory.CreateDirectory(Paths.ConfigPath);
        SceneManager.LoadScene("Menu_Title");
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        _inputHandler = KeptObject("_GameManager").AddComponent<InputHandler>();
        _eventSystem = KeptObject("EventSystem").AddComponent<EventSystem>();

        // As BepInEx's loader: one kept manager object gets every plugin component, and a plugin's
        // config file is written out the first time the plugin loads.
        GameObject manager = KeptObject("BepInEx_Manager");
        foreach (Type type in PluginAssemblies.SelectMany(name => Assembly.Load(name).GetTypes())
                     .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
        {
            var plugin = (BaseUnityPlugin)manager.AddComponent(type);
            if (!File.Exists(plugin.Config.ConfigFilePath))
                plugin.Config.Save();
        }
    }

    static GameObject KeptObject(string name)
    {
        var gameObject = new GameObject(name);
        Object.DontDestroyOnLoad(gameObject);
        return gameObject;
    }

    public void RunFrames(int count)
    {
        for (int i = 0; i < count; i++)
            PlayerLoop.RunFrame();
    }

    /// <summary>Runs one command, at least one frame, and gives back what it prints.</summary>
    public string Execute(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = words.Length > 1 ? line.Trim().Substring(words[0].Length).Trim() : "";
        try
        {
            switch (words[0])
            {
                case "wait":
                    float seconds = float.Parse(rest, CultureInfo.InvariantCulture);
                    RunFrames(Math.Max(1, (int)Math.Round(seconds / PlayerLoop.FrameSeconds)));
                    return "waited " + rest + " s";
                case "play":
                    return Play(words);
                case "sources":
                    RunFrames(1);
                    return string.Join(Environment.NewLine, Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Select(DescribeSource));
                case "key":
                    var key = (KeyCode)Enum.Parse(typeof(KeyCode), rest, true);
                    Input.Press(key);
                    RunFrames(1);
                    return key + " pressed";
                case "screen":
                    RunFrames(1);
                    return GuiHost.Drawn.Count == 0 ? "(nothing drawn)" : Screen();
                case "click":
                    return Click(words, rest);
                case "type":
                    int field = int.Parse(words[1], CultureInfo.InvariantCulture);
                    string text = rest.Substring(words[1].Length).TrimStart();
                    GuiHost.Type(field, text);
                    RunFrames(1);
                    return "field " + field + " holds \"" + text + "\"";
                case "rclick":
                    bool rowDrawn = GuiHost.Drawn.Any(c => c.Kind == GuiControlKind.Label && c.Rect != null && c.Text == rest);
                    GuiHost.RightClick(rest);
                    RunFrames(1);
                    return rowDrawn ? "right-clicked " + rest : "no row " + rest + " was drawn";
                case "state":
                    RunFrames(1);
                    return "scene=" + SceneManager.GetActiveScene().name +
                           " cursor.visible=" + Cursor.visible + " cursor.lockState=" + Cursor.lockState +
                           " inputHandler.updates=" + _inputHandler!.UpdateCount + " eventSystem.updates=" + _eventSystem!.UpdateCount +
                           " frame=" + Time.frameCount + " time=" + Time.unscaledTime.ToString("0.00", CultureInfo.InvariantCulture);
                case "scene":
                    SceneManager.LoadScene(rest);
                    RunFrames(1);
                    return "scene " + rest + " loaded";
                case "fsm":
                    var fsm = new GameObject(words[1]).AddComponent<PlayMakerFSM>();
                    fsm.FsmName = words[2];
                    fsm.ActiveStateName = words[3];
                    RunFrames(1);
                    return "fsm " + words[2] + " on " + words[1] + " in state " + words[3];
                case "gamelang":
                    PlayerPrefs.SetInt("GameLang", int.Parse(rest, CultureInfo.InvariantCulture));
                    RunFrames(1);
                    return "game language " + rest;
                default:
                    RunFrames(1);
                    return "unknown command: " + words[0];
            }
        }
        catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException || ex is OverflowException)
        {
            RunFrames(1);
            return "bad command: " + line.Trim() + " (" + ex.Message + ")";
        }
    }

    // play NAME [mixer=GROUP] [path=A/B/C] [loop] [seconds=S] [channels=C]
    string Play(string[] words)
    {
        string name = words[1];
        string Option(string option, string fallback) => words.Skip(2).Where(w => w.StartsWith(option + "=")).Select(w => w.Substring(option.Length + 1)).DefaultIfEmpty(fallback).First();
        Transform? parent = null;
        GameObject? target = null;
        foreach (string part in Option("path", name).Split('/'))
        {
            target = new GameObject(part);
            target.transform.parent = parent;
            parent = target.transform;
        }
        var source = target!.AddComponent<AudioSource>();
        int channels = int.Parse(Option("channels", "2"), CultureInfo.InvariantCulture);
        float seconds = float.Parse(Option("seconds", "60"), CultureInfo.InvariantCulture);
        source.clip = AudioClip.Create(name, (int)(seconds * 44100), channels, 44100, false);
        source.loop = words.Contains("loop");
        string mixer = Option("mixer", "");
        if (mixer.Length > 0)
            source.outputAudioMixerGroup = new AudioMixerGroup(mixer);
        source.Play();
        RunFrames(1);
        return name + ": " + (source.isPlaying ? "playing" : "stopped");
    }

    static string DescribeSource(AudioSource source)
    {
        string path = source.name;
        for (Transform? parent = source.transform.parent; parent != null; parent = parent.parent)
            path = parent.name + "/" + path;
        AudioClip? clip = source.clip;
        string clipText = clip == null ? "(no clip)"
            : FormattableString.Invariant($"{clip.name} ({clip.length:0.00} s, {clip.samples} samples, {clip.channels} ch, {clip.frequency} Hz)");
        return path + " | " + clipText + " | " + (source.isPlaying ? "playing" : "stopped") +
               FormattableString.Invariant($" | time={source.time:0.00} | volume={source.volume:0.00} | loop={source.loop}");
    }

    string Screen()
    {
        var sb = new StringBuilder();
        int field = 0;
        foreach (GuiControl control in GuiHost.Drawn)
            sb.AppendLine(control.Kind == GuiControlKind.TextField ? "[field " + ++field + "] " + control.Text : control.ToString());
        return sb.ToString().TrimEnd();
    }

    // click TEXT [N]; a text that was drawn whole, such as "Mix · 2", takes no N.
    string Click(string[] words, string rest)
    {
        int number = 1;
        string text = rest;
        if (words.Length > 2 && int.TryParse(words[^1], NumberStyles.None, CultureInfo.InvariantCulture, out int n) &&
            !GuiHost.Drawn.Any(c => c.Text == rest))
        {
            number = n;
            text = rest.Substring(0, rest.Length - words[^1].Length).TrimEnd();
        }
        int drawn = GuiHost.Drawn.Count(c => (c.Kind == GuiControlKind.Button || c.Kind == GuiControlKind.Toggle) && c.Text == text);
        GuiHost.Click(text, number);
        RunFrames(1);
        return drawn >= number ? "clicked " + text : "no control " + text + (number > 1 ? " #" + number : "") + " was drawn";
    }

    /// <summary>The game closes: its objects and the process's patches are gone.</summary>
    public void Dispose()
    {
        PlayerLoop.Reset();
        new Harmony("game.host").UnpatchAll();
    }
}
