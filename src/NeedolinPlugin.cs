/*
 * Replaces the game's background music with WAV or MP3 tracks played from one persistent
 * AudioSource that survives scene loads. Awake binds the settings, loads playlists and the track
 * list, picks a start track and installs a Harmony prefix on AudioSource.PlayHelper. That prefix
 * asks IsMusicSource whether a vanilla source is music, using case-insensitive tokens in clip,
 * mixer group and object names. If it is, the prefix stops the source and skips the original call.
 * Two more prefixes skip the game's input and UI event updates while the panel is open. Setting
 * changes rebuild the parsed token arrays and schedule a debounced config save, and several caches
 * are rebuilt lazily from their inputs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace Needolin;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed partial class NeedolinPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony instance id in InstallHarmonyPatch.
    /// </summary>
    public const string PluginGuid = "org.pharloom.needolin";
    public const string PluginName = "Needolin";
    public const string PluginVersion = "0.9.2";

    /// <summary>
    /// Static so that Harmony's static prefixes can reach the live plugin. Awake sets it once, and
    /// any later instance destroys itself instead of replacing it.
    /// </summary>
    private static NeedolinPlugin? _instance;
    /// <summary>
    /// Bound in Awake. The null! initialisers only silence nullable warnings, so nothing may read
    /// these entries before Awake has run.
    /// </summary>
    private ConfigEntry<bool> _enabled = null!;
    private ConfigEntry<string> _selectedTrack = null!;
    private ConfigEntry<bool> _randomFromFolder = null!;
    private ConfigEntry<float> _volume = null!;
    private ConfigEntry<bool> _loop = null!;
    private ConfigEntry<bool> _shufflePlayback = null!;
    private ConfigEntry<KeyboardShortcut> _openMenuKey = null!;
    private ConfigEntry<KeyboardShortcut> _toggleReplacementKey = null!;
    private ConfigEntry<string> _mixerTokens = null!;
    private ConfigEntry<string> _objectTokens = null!;
    private ConfigEntry<string> _clipTokens = null!;
    private ConfigEntry<bool> _longLoopFallback = null!;
    private ConfigEntry<float> _longLoopMinSeconds = null!;
    private ConfigEntry<bool> _debugLog = null!;
    private ConfigEntry<string> _uiLanguage = null!;
    private ConfigEntry<bool> _dualPlaylistEnabled = null!;
    private ConfigEntry<bool> _dualShufflePlayback = null!;
    private ConfigEntry<string> _combatDetectionMode = null!;
    private ConfigEntry<string> _combatSceneTokens = null!;
    private ConfigEntry<string> _combatObjectTokens = null!;
    private ConfigEntry<string> _combatFsmTokens = null!;
    private GameObject? _musicObject;
    private AudioSource? _musicSource;
    private AudioClip? _loadedClip;
    /// <summary>
    /// PlayHelperPrefix intercepts vanilla music when either of these flags is true, so game music
    /// is already suppressed while a custom clip is still loading.
    /// </summary>
    private bool _loading;
    private bool _customReady;
    private bool _showWindow;
    private bool _lastEnabledState;
    private bool _lastShufflePlaybackState;
    private string? _lastShuffleTrack;
    private const string AllTracksPlaylistName = "Все треки";
    private PlaylistStore _playlistStore = new();
    private Vector2 _tracksScrollPosition;
    private Vector2 _playlistNamesScrollPosition;
    private Vector2 _playlistTracksScrollPosition;
    private Coroutine? _shuffleAdvanceCoroutine;
    private int _playbackGeneration;

    // Dual playlist mode
    private bool _dualEditCombatTracks;
    private bool _editingDualPlaylist;
    private bool _isCombatContext;
    private float _nextCombatScanTime;
    private bool _lastDualPlaylistEnabledState;
    private bool _lastDualShufflePlaybackState;
    private string? _lastDualExplorationTrack;
    private string? _lastDualCombatTrack;
    private Vector2 _dualPlaylistNamesScrollPosition;
    private Vector2 _dualTracksScrollPosition;
    private bool _inputHandlerUpdatePatched;
    private bool _eventSystemUpdatePatched;
    private bool _cursorCaptured;
    private bool _previousCursorVisible;
    private CursorLockMode _previousCursorLock;
    private PanelTab _activePanelTab = PanelTab.Playback;
    private bool _uiStylesReady;
    private GUIStyle? _uiWindowStyle;
    private GUIStyle? _uiPanelStyle;
    private GUIStyle? _uiCardStyle;
    private GUIStyle? _uiTitleStyle;
    private GUIStyle? _uiSubtitleStyle;
    private GUIStyle? _uiSectionStyle;
    private GUIStyle? _uiBodyStyle;
    private GUIStyle? _uiMutedStyle;
    private GUIStyle? _uiButtonStyle;
    private GUIStyle? _uiAccentButtonStyle;
    private GUIStyle? _uiDangerButtonStyle;
    private GUIStyle? _uiTabStyle;
    private GUIStyle? _uiActiveTabStyle;
    private GUIStyle? _uiTextFieldStyle;
    private GUIStyle? _uiToggleStyle;
    private GUIStyle? _uiTrackStyle;
    private GUIStyle? _uiSelectedTrackStyle;
    private GUIStyle? _uiPlayButtonStyle;
    private GUIStyle? _uiBadgeStyle;
    private GUIStyle? _uiStatusStyle;
    private GUIStyle? _uiDividerStyle;
    private Texture2D? _uiWindowTexture;
    private Texture2D? _uiPanelTexture;
    private Texture2D? _uiCardTexture;
    private Texture2D? _uiButtonTexture;
    private Texture2D? _uiButtonHoverTexture;
    private Texture2D? _uiAccentTexture;
    private Texture2D? _uiAccentHoverTexture;
    private Texture2D? _uiDangerTexture;
    private Texture2D? _uiTabTexture;
    private Texture2D? _uiTabActiveTexture;
    private Texture2D? _uiSelectedTrackTexture;
    private Texture2D? _uiBadgeTexture;
    private Texture2D? _uiDividerTexture;

    /// <summary>
    /// Tracks and language files live under the BepInEx plugins folder, while playlist data lives
    /// under the BepInEx config folder. With the default names the playlists file is
    /// config/Needolin/playlists.json, and its backup sits beside it as playlists.json.bak.
    /// </summary>
    private string RootFolder => Path.Combine(Paths.PluginPath, PluginName);
    private string TracksFolder => Path.Combine(RootFolder, "Tracks");
    private string LanguagesFolder => Path.Combine(RootFolder, "languages");
    private string PlaylistDataFolder => Path.Combine(Paths.ConfigPath, PluginName);
    private string PlaylistsFile => Path.Combine(PlaylistDataFolder, "playlists.json");
    private string PlaylistsBackupFile => PlaylistsFile + ".bak";

    private string? _visibleTrackCacheQuery;
    private List<string>? _activeAssignedTracksSource;
    private HashSet<string>? _activeAssignedTrackSet;
    private string[]? _playlistNamesCache;
    private bool _playMakerFsmTypeResolved;
    private Type? _playMakerFsmType;

    // Whole-file config writes are debounced.
    private bool _configSavePending;
    /// <summary>
    /// Compared against Time.unscaledTime, so the deadline keeps counting while the game's time
    /// scale is zero.
    /// </summary>
    private float _configSaveDeadline;
    private float _nextSuppressScanTime;
    private const float TrackListRefreshSeconds = 10f;
    private const float ConfigSaveDebounceSeconds = 0.85f;
    private const float LibraryRowHeight = 52f;
    /// <summary>
    /// Upper bound on SeenAudioSignatures in LogSource. Reaching it clears the whole set instead of
    /// evicting single entries.
    /// </summary>
    private const int MaxRememberedAudioLogSignatures = 4096;
    private float _nextLanguagePollTime;
    private bool _languageFallbackLogged;

    private void Awake()
    {
        // Harmony statics are plugin-wide. If the file is replaced in plugins while a
        // process still runs, only one Needolin instance may install the patch.
        if (_instance != null && _instance != this)
        {
            // Destroy(this) removes only this component. The first instance keeps running and
            // keeps _instance.
            Destroy(this);
            return;
        }
        _instance = this;

        // Settings are saved on a debounce instead of after every single change.
        Config.SaveOnConfigSet = false;
        // The handler rebuilds token caches for detection sections and arms the save debounce for
        // every change.
        Config.SettingChanged += OnConfigSettingChanged;

        Directory.CreateDirectory(RootFolder);
        Directory.CreateDirectory(TracksFolder);
        Directory.CreateDirectory(LanguagesFolder);
        // English strings are loaded before any Bind because every config description goes through
        // T(). ApplyUiLanguage can then switch languages before the remaining descriptions are
        // built.
        LoadLocalization("en");
        _uiLanguage = Config.Bind("Localization", "Language", "Auto", new ConfigDescription(
            T("Выберите язык интерфейса Needolin. Авто использует текущий язык Silksong."),
            new AcceptableValueList<string>("Auto", "en", "fr", "de", "es", "it", "ja", "ko", "pt", "ru", "zh", "zhtw")));
        ApplyUiLanguage(force: true);

        _status = T("Добавьте WAV- или MP3-файлы в папку Tracks.");
        _enabled = Config.Bind("Playback", "Enabled", true,
            T("Включить замену фоновой музыки."));
        _selectedTrack = Config.Bind("Playback", "SelectedTrack", "",
            T("Выбранный трек внутри папки Needolin/Tracks."));
        _randomFromFolder = Config.Bind("Playback", "RandomFromTracksFolder", false,
            T("Случайный трек из BepInEx/plugins/Needolin/Tracks при старте."));
        _volume = Config.Bind("Playback", "Volume", 0.75f,
            new ConfigDescription(T("Громкость пользовательской музыки."), new AcceptableValueRange<float>(0f, 1f)));
        _loop = Config.Bind("Playback", "Loop", true,
            T("Зацикливать пользовательский трек, когда случайный плейлист выключен."));
        _shufflePlayback = Config.Bind("Playback", "ShufflePlayback", false,
            T("Автоматически проигрывать случайные треки из Tracks по очереди; все треки проходят до повтора."));
        _openMenuKey = Config.Bind("Controls", "OpenMenuKey", new KeyboardShortcut(KeyCode.F5),
            T("Горячая клавиша открытия/закрытия панели Needolin. Настраивается в Configuration Manager."));
        _toggleReplacementKey = Config.Bind("Controls", "ToggleReplacementKey", new KeyboardShortcut(KeyCode.F6),
            T("Горячая клавиша включения/выключения замены музыки. Настраивается в Configuration Manager."));
        _mixerTokens = Config.Bind("MusicDetection", "MixerGroupTokens", "music",
            T("Слова в названии AudioMixerGroup, по которым источник считается музыкой. Разделитель: запятая."));
        _objectTokens = Config.Bind("MusicDetection", "ObjectNameTokens", "music",
            T("Слова в имени AudioSource/родителей, по которым источник считается музыкой. Разделитель: запятая."));
        _clipTokens = Config.Bind("MusicDetection", "ClipNameTokens", "music",
            T("Слова в имени AudioClip, по которым источник считается музыкой. Разделитель: запятая."));
        _longLoopFallback = Config.Bind("MusicDetection", "MatchLongLoopingStereoClips", false,
            T("Дополнительная эвристика. Может ошибочно заглушить длинные зацикленные звуки окружения."));
        _longLoopMinSeconds = Config.Bind("MusicDetection", "LongLoopMinimumSeconds", 75f,
            new ConfigDescription(T("Минимальная длительность для дополнительной эвристики."), new AcceptableValueRange<float>(15f, 600f)));
        _debugLog = Config.Bind("Diagnostics", "LogAudioSourceCandidates", true,
            T("Записывать в BepInEx LogOutput.log сведения об обнаруженных игровых AudioSource."));
        _dualPlaylistEnabled = Config.Bind("Dual playlists", "Enabled", false,
            T("Автоматически переключать музыку между плейлистом мира и плейлистом боссов/сражений."));
        _dualShufflePlayback = Config.Bind("Dual playlists", "ShuffleTracks", true,
            T("Случайно проигрывать треки активной стороны двойного плейлиста без повторов до завершения её цикла. Для обычных плейлистов используется отдельная настройка Playback/ShufflePlayback."));
        _combatDetectionMode = Config.Bind("Dual playlists", "CombatDetectionMode", "Auto",
            new ConfigDescription(T("Авто — определение по сцене и PlayMaker FSM; остальные режимы принудительно задают сторону."),
                new AcceptableValueList<string>("Auto", "World", "Combat")));
        // Maps three non-English stored values of the mode onto Auto, World and Combat, so the
        // entry ends up with a value the AcceptableValueList accepts. Assigning Value raises
        // SettingChanged, which also arms the debounced save.
        if (_combatDetectionMode.Value == "Авто") _combatDetectionMode.Value = "Auto";
        else if (_combatDetectionMode.Value == "Всегда остальное") _combatDetectionMode.Value = "World";
        else if (_combatDetectionMode.Value == "Всегда босс/бой") _combatDetectionMode.Value = "Combat";
        _combatSceneTokens = Config.Bind("Dual playlists", "CombatSceneTokens", "boss,battle,arena,memory_ant_queen",
            T("Слова в имени сцены, обозначающие босс-файт или арену. Разделитель: запятая."));
        _combatObjectTokens = Config.Bind("Dual playlists", "CombatObjectTokens", "boss scene,boss arena,battle scene,start_battle_entry",
            T("Имена активных объектов с PlayMaker FSM, обозначающие бой. Разделитель: запятая."));
        _combatFsmTokens = Config.Bind("Dual playlists", "CombatFsmTokens", "boss,battle,combat",
            T("Слова в имени PlayMaker FSM для определения боя. Разделитель: запятая."));

        // IsMusicSource runs on vanilla Play calls and reads only these parsed arrays, not the raw
        // strings. Later edits refresh the arrays through OnConfigSettingChanged.
        RebuildTokenCaches();
        LoadPlaylistStore();
        RefreshTrackList();
        _isCombatContext = false;
        _lastDualPlaylistEnabledState = _dualPlaylistEnabled.Value;
        _lastDualShufflePlaybackState = _dualShufflePlayback.Value;
        // The panel opens on startup only when no track files were found.
        _showWindow = _trackFiles.Length == 0;

        _lastEnabledState = _enabled.Value;
        _lastShufflePlaybackState = _shufflePlayback.Value;
        // Created before the patch is installed, so _musicSource already exists when IsMusicSource
        // compares against it to exclude the plugin's own player.
        CreatePersistentAudioSource();
        InstallHarmonyPatch();

        string? startTrack = null;
        // Start track priority: a shuffle pick or random pick first, then the saved track if it is
        // still valid, then the first track of the active playlist.
        if (IsShufflePlaybackActive())
        {
            // A saved track that still exists inside Tracks and belongs to the active playlist is
            // registered as the last shuffle track for that playlist before the next one is
            // picked.
            if (IsPathInsideTracks(_selectedTrack.Value) && File.Exists(_selectedTrack.Value) &&
                GetActivePlaylistTracks().Contains(_selectedTrack.Value, StringComparer.OrdinalIgnoreCase))
                SetLastShuffleTrackForActivePlaylist(_selectedTrack.Value);
            startTrack = PickNextShuffleTrack();
        }
        else if (_randomFromFolder.Value)
        {
            startTrack = PickRandomTrack();
        }

        // Example: with shuffle and random both off and SelectedTrack pointing at a deleted file,
        // File.Exists fails and the first track of the active playlist is used instead. An empty
        // playlist leaves startTrack empty and the else branch sets the status hint.
        if (string.IsNullOrEmpty(startTrack) &&
            !string.IsNullOrWhiteSpace(_selectedTrack.Value) &&
            IsPathInsideTracks(_selectedTrack.Value) &&
            File.Exists(_selectedTrack.Value) &&
            GetActivePlaylistTracks().Contains(_selectedTrack.Value, StringComparer.OrdinalIgnoreCase))
            startTrack = _selectedTrack.Value;
        else if (string.IsNullOrEmpty(startTrack))
        {
            var playlistTracks = GetActivePlaylistTracks();
            if (playlistTracks.Count > 0)
                startTrack = playlistTracks[0];
        }

        if (!string.IsNullOrEmpty(startTrack))
        {
            // Writing the value marks the config for the debounced save, so the chosen track is
            // remembered.
            _selectedTrack.Value = startTrack;
            // Loading runs as a coroutine across frames. Until it finishes, _customReady is not
            // yet set by this path.
            StartCoroutine(LoadTrackRoutine(startTrack));
        }
        else
            _status = T("Добавьте WAV- или MP3-файлы в Tracks и выберите плейлист.");

        Logger.LogInfo($"{PluginName} {PluginVersion} loaded. Press {_openMenuKey.Value} to open/close the panel; {_toggleReplacementKey.Value} toggles music replacement.");
        Logger.LogInfo($"Track source folder: {TracksFolder}");
        Logger.LogInfo($"Active playlist: {GetActivePlaylistDisplayName()} | available audio tracks={GetActivePlaylistTracks().Count}");
        Logger.LogInfo($"Track formats: WAV PCM and MP3 (MPEG). Dual playlist mode={(_dualPlaylistEnabled.Value ? "ON" : "OFF")}");
        Logger.LogInfo($"Dual playlist shuffle: {(_dualShufflePlayback.Value ? "ON" : "OFF")} | independent no-repeat cycles for World and Combat.");
        Logger.LogInfo("Music detection uses AudioMixerGroup/object/clip-name tokens. See the README for tuning and limitations.");
    }

    private void CreatePersistentAudioSource()
    {
        // GameObject.Find matches only active objects with this exact name. A leftover player is
        // destroyed so it does not play alongside the new one.
        var existing = GameObject.Find("Needolin_PersistentMusicSource");
        if (existing != null) Destroy(existing);

        _musicObject = new GameObject("Needolin_PersistentMusicSource");
        // Keeps the player alive across scene loads, which would otherwise destroy it along with
        // the scene's music sources.
        DontDestroyOnLoad(_musicObject);

        _musicSource = _musicObject.AddComponent<AudioSource>();
        _musicSource.playOnAwake = false;
        // Looping stays off while shuffle playback is active, even when Loop is true.
        _musicSource.loop = _loop.Value && !IsShufflePlaybackActive();
        _musicSource.volume = _volume.Value;
        // spatialBlend 0 makes the source 2D, and priority 0 is Unity's highest voice priority, so
        // other sounds cannot steal its voice.
        _musicSource.spatialBlend = 0f;
        _musicSource.priority = 0;
        _musicSource.mute = false;
        _musicSource.dopplerLevel = 0f;
        _musicSource.pitch = 1f;

        // Keep our stream free of effects, listener effects and reverb zones.
        _musicSource.bypassEffects = true;
        _musicSource.bypassListenerEffects = true;
        _musicSource.bypassReverbZones = true;
        // With false, the player pauses whenever AudioListener.pause is set, like other game
        // audio.
        _musicSource.ignoreListenerPause = false;
    }

    private void InstallHarmonyPatch()
    {
        // Resolved by name and exact parameter types through reflection, because this method is
        // not public.
        var target = AccessTools.Method(typeof(AudioSource), "PlayHelper",
            new[] { typeof(AudioSource), typeof(ulong) });

        if (target == null)
        {
            Logger.LogError("Could not find UnityEngine.AudioSource.PlayHelper(AudioSource, UInt64). Vanilla music will NOT be intercepted by this build.");
            _status = T("ОШИБКА: не найден AudioSource.PlayHelper.");
            // Returning here also skips InstallMenuInputGuards, so without this patch the open
            // panel does not block game input through Harmony.
            return;
        }

        var prefix = typeof(NeedolinPlugin).GetMethod(nameof(PlayHelperPrefix), BindingFlags.NonPublic | BindingFlags.Static);
        var harmony = new Harmony(PluginGuid);
        harmony.Patch(target, prefix: new HarmonyMethod(prefix));
        Logger.LogInfo("Harmony patch installed: UnityEngine.AudioSource.PlayHelper.");
        InstallMenuInputGuards(harmony);
    }

    private void InstallMenuInputGuards(Harmony harmony)
    {
        // Prevent game input, while keeping IMGUI authority over its own window events.
        _inputHandlerUpdatePatched = PatchInputHandlerUpdate(harmony);
        // The two guards are independent. A failure of one only produces a warning below and
        // leaves the other in place.
        _eventSystemUpdatePatched = PatchMenuInputGuard(harmony, "UnityEngine.EventSystems.EventSystem", "Update", "underlying UI input");

        if (!_inputHandlerUpdatePatched)
            Logger.LogWarning("Could not patch InputHandler.Update; relying on IMGUI event consumption to block gameplay input while the Needolin panel is open.");
        if (!_eventSystemUpdatePatched)
            Logger.LogWarning("Could not patch EventSystem.Update; clicks on underlying Unity UI may depend on game UI state.");
    }

    private bool PatchInputHandlerUpdate(Harmony harmony)
    {
        try
        {
            // The game type is looked up by name at runtime. A missing type or method returns
            // false, and any reflection or patch exception is caught and turned into false.
            var type = AccessTools.TypeByName("InputHandler");
            var target = type == null ? null : AccessTools.Method(type, "Update", Type.EmptyTypes);
            var prefix = typeof(NeedolinPlugin).GetMethod(nameof(InputHandlerUpdatePrefix), BindingFlags.NonPublic | BindingFlags.Static);
            if (target == null || prefix == null)
                return false;

            harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            Logger.LogInfo("InputHandler.Update guard installed; game input processing is skipped only while the Needolin panel is open and restored automatically after close.");
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Could not install InputHandler.Update guard: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returning false makes Harmony skip the original InputHandler.Update. Game input therefore
    /// freezes only while _showWindow is true, and with no live instance the original always runs.
    /// </summary>
    private static bool InputHandlerUpdatePrefix(object __instance)
    {
        var instance = _instance;
        return instance == null || !instance._showWindow;
    }

    private bool PatchMenuInputGuard(Harmony harmony, string typeName, string methodName, string description)
    {
        try
        {
            var type = AccessTools.TypeByName(typeName);
            var target = type == null ? null : AccessTools.Method(type, methodName, Type.EmptyTypes);
            var prefix = typeof(NeedolinPlugin).GetMethod(nameof(MenuInputUpdatePrefix), BindingFlags.NonPublic | BindingFlags.Static);
            if (target == null || prefix == null)
                return false;

            harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            Logger.LogInfo($"Modal UI input guard installed for {description} ({typeName}.{methodName}).");
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Could not install modal UI input guard for {typeName}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Same rule as InputHandlerUpdatePrefix, applied to the patched EventSystem.Update.
    /// </summary>
    private static bool MenuInputUpdatePrefix()
    {
        var instance = _instance;
        return instance == null || !instance._showWindow;
    }

    private static bool PlayHelperPrefix(AudioSource source, ulong delay)
    {
        var instance = _instance;
        // Interception happens only when replacement is enabled and a custom clip is ready or
        // loading. Otherwise the vanilla Play call proceeds untouched.
        if (instance == null || !instance._enabled.Value || (!instance._customReady && !instance._loading))
            return true;

        try
        {
            if (!instance.IsMusicSource(source))
                return true;

            instance.LogSource(source, "MUTED");
            // Keeps a readable description of the most recent muted source in _lastMatch.
            instance._lastMatch = instance.DescribeSource(source);

            // Stop the vanilla source so its internal loop/source state cannot continue
            // behind our persistent player.
            if (source != null)
                source.Stop();

            // False tells Harmony to skip the original PlayHelper, so the vanilla music never
            // starts playing.
            return false;
        }
        catch (Exception ex)
        {
            // Any exception during detection falls back to letting the vanilla audio play, and
            // only logs a warning.
            instance.Logger.LogWarning($"Music source detection failed; allowing original audio: {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// Checks run in order: clip name, mixer group name, object hierarchy, then the optional
    /// long-loop heuristic. The first hit returns true. The plugin's own _musicSource and clipless
    /// sources are never treated as music.
    /// </summary>
    private bool IsMusicSource(AudioSource? source)
    {
        if (source == null || source == _musicSource || source.clip == null)
            return false;

        if (ContainsAnyToken(source.clip.name ?? "", _clipTokenList))
            return true;

        var mixer = source.outputAudioMixerGroup;
        if (mixer != null && ContainsAnyToken(mixer.name, _mixerTokenList))
            return true;

        if (ContainsAnyTokenInHierarchy(source.transform, _objectTokenList))
            return true;

        // Example with the default 75 s minimum: a looping stereo clip of 90 s counts as music,
        // while a looping mono clip of 120 s or a non-looping stereo clip of 90 s does not.
        if (_longLoopFallback.Value && source.loop && source.clip.channels >= 2 &&
            source.clip.length >= _longLoopMinSeconds.Value)
            return true;

        return false;
    }

    /// <summary>
    /// Builds the path leaf-first. A source named Music under Audio under Root gives
    /// "Music/Audio/Root", not the usual root-first order.
    /// </summary>
    private static string BuildObjectPath(Transform transform)
    {
        if (transform == null)
            return "";

        var names = new List<string>();
        var current = transform;
        int guard = 0;
        // The guard stops after seven names: the transform itself plus up to six ancestors.
        while (current != null && guard++ < 7)
        {
            names.Add(current.name ?? "");
            current = current.parent;
        }
        return string.Join("/", names);
    }

    private string DescribeSource(AudioSource source)
    {
        if (source == null)
            return "(null)";

        var mixerName = source.outputAudioMixerGroup != null ? source.outputAudioMixerGroup.name : "(no mixer group)";
        var clipName = source.clip != null ? source.clip.name : "(no clip)";
        var length = source.clip != null ? source.clip.length : 0f;
        // Example result: "Music/Audio | clip=Theme | mixer=BGM | 92.5s | loop=True"; a missing
        // mixer group or clip prints a placeholder instead.
        return $"{BuildObjectPath(source.transform)} | clip={clipName} | mixer={mixerName} | {length:0.0}s | loop={source.loop}";
    }

    private void LogSource(AudioSource source, string verdict)
    {
        // Logging is skipped when diagnostics are off or the source has no clip, so clipless
        // sources are never recorded.
        if (!_debugLog.Value || source == null || source.clip == null)
            return;

        // Clearing everything bounds memory, but sources seen before the clear are logged again on
        // their next Play.
        if (SeenAudioSignatures.Count >= MaxRememberedAudioLogSignatures)
            SeenAudioSignatures.Clear();

        // One log line per combination of source, clip and verdict. The same source logs again if
        // it plays a different clip.
        var signature = new AudioSourceLogSignature(source.GetInstanceID(), source.clip.GetInstanceID(), verdict);
        if (SeenAudioSignatures.Add(signature))
            Logger.LogInfo($"[AudioSource {verdict}] {DescribeSource(source)}");
    }

    /// <summary>
    /// Splits on commas, trims, and drops blanks. For example " music, ,Boss " gives ["music",
    /// "Boss"]. The Where step is needed because " " survives RemoveEmptyEntries and only becomes
    /// empty after Trim.
    /// </summary>
    private static string[] ParseTokens(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
            return Array.Empty<string>();
        return csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(token => token.Trim())
            .Where(token => token.Length > 0)
            .ToArray();
    }

    /// <summary>
    /// Case-insensitive substring match, so the token "music" matches a mixer group named
    /// "BGMusic". An empty haystack or an empty token list always returns false.
    /// </summary>
    private static bool ContainsAnyToken(string? haystack, string[]? tokens)
    {
        if (string.IsNullOrEmpty(haystack) || tokens == null || tokens.Length == 0)
            return false;
        for (int i = 0; i < tokens.Length; i++)
        {
            var token = tokens[i];
            if (!string.IsNullOrEmpty(token) &&
                haystack!.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Walks the same seven-level window as BuildObjectPath, so a token on a grandparent such as
    /// "MusicManager" also marks a child source as music.
    /// </summary>
    private static bool ContainsAnyTokenInHierarchy(Transform? transform, string[] tokens)
    {
        int guard = 0;
        while (transform != null && guard++ < 7)
        {
            if (ContainsAnyToken(transform.name, tokens))
                return true;
            transform = transform.parent;
        }
        return false;
    }

    /// <summary>
    /// The null-conditional reads turn an entry that is not yet bound into an empty token array
    /// instead of throwing.
    /// </summary>
    private void RebuildTokenCaches()
    {
        _mixerTokenList = ParseTokens(_mixerTokens?.Value);
        _objectTokenList = ParseTokens(_objectTokens?.Value);
        _clipTokenList = ParseTokens(_clipTokens?.Value);
        _combatSceneTokenList = ParseTokens(_combatSceneTokens?.Value);
        _combatObjectTokenList = ParseTokens(_combatObjectTokens?.Value);
        _combatFsmTokenList = ParseTokens(_combatFsmTokens?.Value);
    }

    private void OnConfigSettingChanged(object? sender, SettingChangedEventArgs e)
    {
        if (e?.ChangedSetting != null)
        {
            // Only MusicDetection and Dual playlists settings feed the token arrays. Changes in
            // other sections skip the rebuild but still schedule a save.
            var section = e.ChangedSetting.Definition.Section;
            if (string.Equals(section, "MusicDetection", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(section, "Dual playlists", StringComparison.OrdinalIgnoreCase))
                RebuildTokenCaches();
        }

        _configSavePending = true;
        // Each change pushes the deadline back. Changes at 10.0 s and 10.5 s give a deadline of
        // 11.35 s, so a burst of edits produces one deadline after the last edit.
        _configSaveDeadline = Time.unscaledTime + ConfigSaveDebounceSeconds;
    }

    private void SaveConfigNow()
    {
        // The pending flag is cleared before saving, so a failed save is only logged and not
        // marked pending again here.
        _configSavePending = false;
        try { Config.Save(); }
        catch (Exception ex) { Logger.LogWarning($"Could not save BepInEx configuration: {ex.Message}"); }
    }

    /// <summary>
    /// Drops every playlist-derived cache. It must be called after playlists or tracks change,
    /// because the lookups that fill these caches do not check their sources for changes.
    /// </summary>
    private void InvalidatePlaylistCaches()
    {
        _normalTracksCache.Clear();
        _dualWorldTracksCache.Clear();
        _dualCombatTracksCache.Clear();
        _resolvedTrackPathCache.Clear();
        _activeAssignedTracksSource = null;
        _activeAssignedTrackSet = null;
        _playlistNamesCache = null;
    }

    /// <summary>
    /// The cache is keyed by list reference, not content. Passing a different list rebuilds the
    /// set, but changing the same list in place needs InvalidatePlaylistCaches first.
    /// </summary>
    private HashSet<string> GetActiveAssignedTrackSet(List<string> tracks)
    {
        if (!ReferenceEquals(tracks, _activeAssignedTracksSource) || _activeAssignedTrackSet == null)
        {
            _activeAssignedTracksSource = tracks;
            // Case-insensitive like the other track path comparisons, so paths differing only in
            // letter case count as the same track.
            _activeAssignedTrackSet = new HashSet<string>(tracks ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        }
        return _activeAssignedTrackSet;
    }

    private List<string> GetVisibleTrackCache()
    {
        // The query is trimmed before comparing, so " boss " and "boss" reuse the same cached
        // result.
        var query = (_librarySearch ?? string.Empty).Trim();
        // The cache is keyed only on the query text, so it shows _trackFiles as they were when it
        // was built until _visibleTrackCache or _visibleTrackCacheQuery is reset.
        if (string.Equals(query, _visibleTrackCacheQuery, StringComparison.Ordinal) && _visibleTrackCache != null)
            return _visibleTrackCache;

        IEnumerable<string> files = _trackFiles ?? Array.Empty<string>();
        if (query.Length > 0)
            files = files.Where(path => Path.GetFileName(path).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);

        _visibleTrackCache = files.ToList();
        _visibleTrackCacheQuery = query;
        return _visibleTrackCache;
    }
}
