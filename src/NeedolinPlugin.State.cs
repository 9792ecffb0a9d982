using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Needolin;

public sealed partial class NeedolinPlugin : BaseUnityPlugin
{
    private static readonly HashSet<AudioSourceLogSignature> SeenAudioSignatures = new();
    private static readonly Dictionary<Type, Dictionary<string, MemberInfo>> ReflectionMemberCache = new();
    // Words of a PlayMaker state name that mean the fight is not running.
    private static readonly string[] InactiveStateTokens = { "idle", "inactive", "dormant", "sleep", "disabled", "dead" };
    private static readonly string[] UiLanguageOptions = { "Auto", "en", "fr", "de", "es", "it", "ja", "ko", "pt", "ru", "zh", "zhtw" };

    private string _status = "";
    private string _lastMatch = "";
    private string[] _trackFiles = Array.Empty<string>();
    private string[] _mixerTokenList = Array.Empty<string>();
    private string[] _objectTokenList = Array.Empty<string>();
    private string[] _clipTokenList = Array.Empty<string>();
    private string[] _combatSceneTokenList = Array.Empty<string>();
    private string[] _combatObjectTokenList = Array.Empty<string>();
    private string[] _combatFsmTokenList = Array.Empty<string>();
    // Playlist name to its resolved track paths.
    private readonly Dictionary<string, List<string>> _normalTracksCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<string>> _dualWorldTracksCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<string>> _dualCombatTracksCache = new(StringComparer.OrdinalIgnoreCase);
    // Relative track path to full path, or null for a miss.
    private readonly Dictionary<string, string?> _resolvedTrackPathCache = new(StringComparer.Ordinal);
    private List<string>? _visibleTrackCache;
    private string _librarySearch = "";
    private string _newPlaylistName = "";
    private string _newDualPlaylistName = "";
    private string _renamePlaylistName = "";
    private string _renameDualPlaylistName = "";
    private string _activePlaylistName = AllTracksPlaylistName;
    private string _activeDualPlaylistName = "";
    private string _playlistSaveError = "";
    private readonly List<string> _shuffleBag = new();
    private readonly List<string> _dualExplorationShuffleBag = new();
    private readonly List<string> _dualCombatShuffleBag = new();
    private string _shuffleBagSignature = "";
    private string _dualExplorationShuffleBagSignature = "";
    private string _dualCombatShuffleBagSignature = "";
    private float _lastTrackScanTime;
    // -1 means no playback check is pending.
    private int _verifyPlaybackAtFrame = -1;
    private Rect _window = new(0f, 0f, 640f, 680f);
    private readonly Dictionary<string, string> _localizedText = new(StringComparer.Ordinal);
    private string _activeUiLanguage = "";

    private enum PanelTab
    {
        Playback,
        Tracks,
        Playlists,
        DualPlaylists,
        Settings
    }

    private record struct AudioSourceLogSignature(int SourceId, int ClipId, string Verdict);

    private sealed class PlaylistStore
    {
        public int Version { get; set; } = 1;
        public string ActivePlaylist { get; set; } = AllTracksPlaylistName;
        public List<PlaylistDefinition> Playlists { get; set; } = new();
        public string ActiveDualPlaylist { get; set; } = "";
        public string ActiveDualSide { get; set; } = "Exploration";
        public List<DualPlaylistDefinition> DualPlaylists { get; set; } = new();
    }

    private sealed class PlaylistDefinition
    {
        public string Name { get; set; } = "";
        public List<string> Tracks { get; set; } = new();
    }

    private sealed class DualPlaylistDefinition
    {
        public string Name { get; set; } = "";
        public List<string> ExplorationTracks { get; set; } = new();
        public List<string> CombatTracks { get; set; } = new();
    }
}
