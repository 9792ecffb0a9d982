/*
 * Stores the plugin's normal and dual playlists (dual ones hold separate exploration and combat
 * track lists) as hand-built JSON, and turns their relative track references into playable file
 * paths. Saving serializes the store, parses that text back with MiniJsonReader and compares it
 * entry by entry before writing a temp file, swapping it in with a backup, then reading and
 * comparing the file on disk again. Loading tries the main file, then the backup, then cleans
 * names, restores the active selections and saves straight away. Track lists and resolved paths
 * are cached in dictionaries keyed by playlist name or relative path, and SavePlaylistStore calls
 * InvalidatePlaylistCaches first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace Needolin
{
    public sealed partial class NeedolinPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Writes keys in a fixed order: Version, ActivePlaylist, Playlists, ActiveDualPlaylist,
        /// ActiveDualSide, DualPlaylists. A null list entry is written as JSON null, but
        /// DeserializePlaylistStore skips nulls. So the lists must hold no nulls when saving, as
        /// LoadPlaylistStore ensures, or the count check in ValidatePlaylistStoreRoundTrip throws.
        /// </summary>
        private static string SerializePlaylistStore(PlaylistStore store)
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.Append('{');
            // Invariant culture keeps the integer free of locale-specific formatting, so
            // MiniJsonReader reads the same number back.
            sb.Append("\"Version\":").Append(store.Version.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"ActivePlaylist\":");
            // These fallbacks match the defaults DeserializePlaylistStore uses when a key is
            // missing, so a null here reads back as the same default.
            AppendJsonString(sb, store.ActivePlaylist ?? AllTracksPlaylistName);
            sb.Append(",\"Playlists\":[");
            for (int i = 0; i < store.Playlists.Count; i++)
            {
                if (i > 0) sb.Append(',');
                PlaylistDefinition p = store.Playlists[i];
                if (p == null) { sb.Append("null"); continue; }
                sb.Append('{');
                sb.Append("\"Name\":"); AppendJsonString(sb, p.Name ?? "");
                sb.Append(",\"Tracks\":"); AppendJsonStringArray(sb, p.Tracks);
                sb.Append('}');
            }
            sb.Append(']');
            sb.Append(",\"ActiveDualPlaylist\":");
            AppendJsonString(sb, store.ActiveDualPlaylist ?? "");
            sb.Append(",\"ActiveDualSide\":");
            // Only "Combat" is treated specially on load; any other side string, including this
            // default, means the exploration list.
            AppendJsonString(sb, store.ActiveDualSide ?? "Exploration");
            sb.Append(",\"DualPlaylists\":[");
            for (int j = 0; j < store.DualPlaylists.Count; j++)
            {
                if (j > 0) sb.Append(',');
                DualPlaylistDefinition p = store.DualPlaylists[j];
                if (p == null) { sb.Append("null"); continue; }
                sb.Append('{');
                sb.Append("\"Name\":"); AppendJsonString(sb, p.Name ?? "");
                sb.Append(",\"ExplorationTracks\":"); AppendJsonStringArray(sb, p.ExplorationTracks);
                sb.Append(",\"CombatTracks\":"); AppendJsonStringArray(sb, p.CombatTracks);
                sb.Append('}');
            }
            sb.Append(']');
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// A null list is written as [], which reads back as an empty list. A null element is
        /// written as "", so it reads back as an empty string and not as null.
        /// </summary>
        private static void AppendJsonStringArray(StringBuilder sb, List<string> values)
        {
            sb.Append('[');
            if (values != null)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    AppendJsonString(sb, values[i] ?? "");
                }
            }
            sb.Append(']');
        }

        private static void AppendJsonString(StringBuilder sb, string value)
        {
            sb.Append('"');
            if (value != null)
            {
                for (int i = 0; i < value.Length; i++)
                {
                    char c = value[i];
                    switch (c)
                    {
                        case '"': sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\b': sb.Append("\\b"); break;
                        case '\f': sb.Append("\\f"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\r': sb.Append("\\r"); break;
                        case '\t': sb.Append("\\t"); break;
                        default:
                            // Characters from 0x20 upward, including quotes already handled above,
                            // need no escape in a JSON string.
                            if (c < 0x20)
                                sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                            else
                                sb.Append(c);
                            break;
                    }
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// The code expects Parse to return JSON objects as Dictionary&lt;string, object&gt; and
        /// arrays as List&lt;object&gt;. Any other shape at the root or in a collection throws
        /// InvalidDataException, which makes LoadPlaylistStore try the next candidate file and
        /// makes a save fail.
        /// </summary>
        private static PlaylistStore DeserializePlaylistStore(string json)
        {
            object root = new MiniJsonReader(json).Parse();
            Dictionary<string, object> obj = root as Dictionary<string, object>;
            if (obj == null) throw new InvalidDataException("Playlist JSON root must be an object.");

            bool hasPlaylists = obj.ContainsKey("Playlists");
            bool hasDualPlaylists = obj.ContainsKey("DualPlaylists");
            // Rejects any object holding neither collection, so an unrelated JSON object is not
            // read as an empty store. Only one key is needed; the missing collection becomes an
            // empty list.
            if (!hasPlaylists && !hasDualPlaylists) throw new InvalidDataException("JSON does not contain playlist collections.");

            PlaylistStore result = new PlaylistStore();
            // A document without Version reads as version 1, while SavePlaylistStore always writes
            // 3.
            result.Version = ReadJsonInt(obj, "Version", 1);
            result.ActivePlaylist = ReadJsonString(obj, "ActivePlaylist", AllTracksPlaylistName);
            result.ActiveDualPlaylist = ReadJsonString(obj, "ActiveDualPlaylist", "");
            result.ActiveDualSide = ReadJsonString(obj, "ActiveDualSide", "Exploration");
            result.Playlists = new List<PlaylistDefinition>();
            result.DualPlaylists = new List<DualPlaylistDefinition>();

            object normalRaw;
            if (obj.TryGetValue("Playlists", out normalRaw))
            {
                List<object> list = normalRaw as List<object>;
                if (list == null) throw new InvalidDataException("Playlists must be a JSON array.");
                foreach (object entry in list)
                {
                    // Null entries are dropped quietly, but a string or number entry rejects the
                    // whole document.
                    if (entry == null) continue;
                    Dictionary<string, object> item = entry as Dictionary<string, object>;
                    if (item == null) throw new InvalidDataException("Playlist entry must be a JSON object.");
                    result.Playlists.Add(new PlaylistDefinition
                    {
                        Name = ReadJsonString(item, "Name", ""),
                        Tracks = ReadJsonStringArray(item, "Tracks")
                    });
                }
            }

            object dualRaw;
            if (obj.TryGetValue("DualPlaylists", out dualRaw))
            {
                List<object> list = dualRaw as List<object>;
                if (list == null) throw new InvalidDataException("DualPlaylists must be a JSON array.");
                foreach (object entry in list)
                {
                    if (entry == null) continue;
                    Dictionary<string, object> item = entry as Dictionary<string, object>;
                    if (item == null) throw new InvalidDataException("Dual playlist entry must be a JSON object.");
                    result.DualPlaylists.Add(new DualPlaylistDefinition
                    {
                        Name = ReadJsonString(item, "Name", ""),
                        ExplorationTracks = ReadJsonStringArray(item, "ExplorationTracks"),
                        CombatTracks = ReadJsonStringArray(item, "CombatTracks")
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Only a real string is returned. A missing key, a null or a non-string value such as a
        /// number all give the fallback.
        /// </summary>
        private static string ReadJsonString(Dictionary<string, object> map, string key, string fallback)
        {
            object value;
            if (!map.TryGetValue(key, out value) || !(value is string text)) return fallback;
            return text;
        }

        /// <summary>
        /// Accepts anything Convert.ToInt32 can convert, such as a number or a numeric string. A
        /// fractional value is rounded by Convert (3.7 gives 4). A null, an unparsable value or one
        /// beyond the Int32 range gives the fallback.
        /// </summary>
        private static int ReadJsonInt(Dictionary<string, object> map, string key, int fallback)
        {
            object value;
            if (!map.TryGetValue(key, out value) || value == null) return fallback;
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        /// <summary>
        /// A missing or null key gives an empty list, and a non-array value throws. Non-string
        /// elements are dropped silently, so ["a", 5, null, "b"] gives ["a", "b"].
        /// </summary>
        private static List<string> ReadJsonStringArray(Dictionary<string, object> map, string key)
        {
            List<string> result = new List<string>();
            object raw;
            if (!map.TryGetValue(key, out raw) || raw == null) return result;
            List<object> list = raw as List<object>;
            if (list == null) throw new InvalidDataException(key + " must be a JSON array.");
            foreach (object item in list)
                if (item is string text) result.Add(text);
            return result;
        }

        /// <summary>
        /// Compares the two stores by collection counts, then each entry's name and track lists in
        /// order, all case-sensitive. A null track list counts as empty, and a null entry on either
        /// side fails. Version and the active-selection fields are not compared. Any mismatch
        /// throws, which SavePlaylistStore relies on to abandon the write.
        /// </summary>
        private static void ValidatePlaylistStoreRoundTrip(PlaylistStore expected, PlaylistStore actual)
        {
            if (actual == null || actual.Playlists == null || actual.DualPlaylists == null ||
                actual.Playlists.Count != expected.Playlists.Count ||
                actual.DualPlaylists.Count != expected.DualPlaylists.Count)
            {
                throw new InvalidDataException("Playlist JSON round-trip validation failed: collection counts differ.");
            }
            for (int i = 0; i < expected.Playlists.Count; i++)
            {
                PlaylistDefinition a = expected.Playlists[i];
                PlaylistDefinition b = actual.Playlists[i];
                if (a == null || b == null || !string.Equals(a.Name, b.Name, StringComparison.Ordinal) ||
                    !(a.Tracks ?? new List<string>()).SequenceEqual(b.Tracks ?? new List<string>(), StringComparer.Ordinal))
                {
                    throw new InvalidDataException("Playlist JSON round-trip validation failed at normal playlist " + i + ".");
                }
            }
            for (int i = 0; i < expected.DualPlaylists.Count; i++)
            {
                DualPlaylistDefinition a = expected.DualPlaylists[i];
                DualPlaylistDefinition b = actual.DualPlaylists[i];
                if (a == null || b == null || !string.Equals(a.Name, b.Name, StringComparison.Ordinal) ||
                    !(a.ExplorationTracks ?? new List<string>()).SequenceEqual(b.ExplorationTracks ?? new List<string>(), StringComparer.Ordinal) ||
                    !(a.CombatTracks ?? new List<string>()).SequenceEqual(b.CombatTracks ?? new List<string>(), StringComparer.Ordinal))
                {
                    throw new InvalidDataException("Playlist JSON round-trip validation failed at dual playlist " + i + ".");
                }
            }
        }

        /// <summary>
        /// Takes the first of the main and backup files that parses, stores it in _playlistStore,
        /// then cleans it and rebuilds the active selections. The closing save writes the cleaned
        /// result back to disk.
        /// </summary>
        private void LoadPlaylistStore()
        {
            string loadedFrom = "(новый файл)";
            try
            {
                // The main file comes first, so the backup is used only when the main file is
                // missing or fails to parse.
                foreach (string candidate in new string[] { PlaylistsFile, PlaylistsBackupFile })
                {
                    if (!File.Exists(candidate)) continue;
                    try
                    {
                        PlaylistStore loaded = DeserializePlaylistStore(File.ReadAllText(candidate));
                        if (loaded == null) throw new InvalidDataException("JSON does not contain playlist collections.");
                        _playlistStore = loaded;
                        loadedFrom = candidate;
                        break;
                    }
                    catch (Exception candidateEx)
                    {
                        // A failing candidate is only logged, so the loop moves on to the backup.
                        Logger.LogWarning("Could not load playlist data from " + candidate + ": " + candidateEx.Message);
                    }
                }
                // A main file that exists but was not loaded is moved aside under a dated name.
                // The save below would otherwise move it to the backup, and the save after that
                // would delete it.
                if (loadedFrom != PlaylistsFile && File.Exists(PlaylistsFile))
                    File.Move(PlaylistsFile, PlaylistsFile + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".unreadable");
            }
            catch (Exception ex) { Logger.LogError("Could not read playlist data: " + ex); }

            // When no file loaded, this gives an empty store, and the save at the end creates the
            // file.
            if (_playlistStore == null) _playlistStore = new PlaylistStore();
            if (_playlistStore.Playlists == null) _playlistStore.Playlists = new List<PlaylistDefinition>();
            if (_playlistStore.DualPlaylists == null) _playlistStore.DualPlaylists = new List<DualPlaylistDefinition>();

            // Normal playlists keep trimmed names, and blank names are dropped. A name equal to
            // AllTracksPlaylistName (any case) is dropped because that name stands for the
            // built-in every-track list. Case-insensitive duplicates keep only the first, so "
            // Boss " and "boss" leave one playlist named "Boss".
            List<PlaylistDefinition> sanitized = new List<PlaylistDefinition>();
            HashSet<string> known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PlaylistDefinition item in _playlistStore.Playlists)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Name)) continue;
                string n = item.Name.Trim();
                if (string.Equals(n, AllTracksPlaylistName, StringComparison.OrdinalIgnoreCase)) continue;
                if (!known.Add(n)) continue;
                if (item.Tracks == null) item.Tracks = new List<string>();
                item.Name = n;
                sanitized.Add(item);
            }
            _playlistStore.Playlists = sanitized;

            List<DualPlaylistDefinition> sanitizedDual = new List<DualPlaylistDefinition>();
            HashSet<string> knownDual = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DualPlaylistDefinition item in _playlistStore.DualPlaylists)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Name)) continue;
                string n = item.Name.Trim();
                // A dual playlist is also dropped if its name matches any normal playlist. Each
                // name therefore points to one kind of playlist, and name lookups stay
                // unambiguous.
                if (string.Equals(n, AllTracksPlaylistName, StringComparison.OrdinalIgnoreCase) || known.Contains(n) || !knownDual.Add(n)) continue;
                if (item.ExplorationTracks == null) item.ExplorationTracks = new List<string>();
                if (item.CombatTracks == null) item.CombatTracks = new List<string>();
                item.Name = n;
                sanitizedDual.Add(item);
            }
            _playlistStore.DualPlaylists = sanitizedDual;
            // If the saved active dual playlist no longer exists, the first remaining one is
            // chosen, or "" when there are none.
            _activeDualPlaylistName = string.IsNullOrWhiteSpace(_playlistStore.ActiveDualPlaylist) ? "" : _playlistStore.ActiveDualPlaylist.Trim();
            _dualEditCombatTracks = string.Equals(_playlistStore.ActiveDualSide, "Combat", StringComparison.OrdinalIgnoreCase);
            if (FindDualPlaylist(_activeDualPlaylistName) == null)
                _activeDualPlaylistName = sanitizedDual.Count > 0 ? sanitizedDual[0].Name : "";
            _renameDualPlaylistName = _activeDualPlaylistName;
            // Dual editing starts only when the dual option exists, is switched on, and the chosen
            // dual playlist was found.
            _editingDualPlaylist = _dualPlaylistEnabled != null && _dualPlaylistEnabled.Value && FindDualPlaylist(_activeDualPlaylistName) != null;

            _activePlaylistName = string.IsNullOrWhiteSpace(_playlistStore.ActivePlaylist) ? AllTracksPlaylistName : _playlistStore.ActivePlaylist.Trim();
            // An unknown saved name falls back to the all-tracks list, so _activePlaylistName
            // always names something IsPlaylistNameKnown accepts.
            if (!IsPlaylistNameKnown(_activePlaylistName)) _activePlaylistName = AllTracksPlaylistName;
            _renamePlaylistName = _activePlaylistName;
            Logger.LogInfo("Playlist data loaded from: " + loadedFrom);
            Logger.LogInfo("Playlist data will be saved to: " + PlaylistsFile);

            // Saving straight away writes the cleaned lists and the current version to disk. If a
            // main file already exists, its previous contents become the backup.
            SavePlaylistStore();
        }

        /// <summary>
        /// Copies the active selections into the store, then serializes it and checks the text
        /// before anything touches the disk. The temp file is swapped in with a backup, and the
        /// file on disk is re-read and compared. Any failure is reported through _playlistSaveError
        /// and _status and does not throw.
        /// </summary>
        private void SavePlaylistStore()
        {
            // Runs before the null check, so the caches are cleared even when there is nothing to
            // save.
            InvalidatePlaylistCaches();
            if (_playlistStore == null) return;
            if (_playlistStore.Playlists == null) _playlistStore.Playlists = new List<PlaylistDefinition>();
            if (_playlistStore.DualPlaylists == null) _playlistStore.DualPlaylists = new List<DualPlaylistDefinition>();
            _playlistStore.ActivePlaylist = _activePlaylistName;
            _playlistStore.ActiveDualPlaylist = _activeDualPlaylistName;
            _playlistStore.ActiveDualSide = _dualEditCombatTracks ? "Combat" : "Exploration";
            _playlistStore.Version = 3;

            string tempFile = PlaylistsFile + ".tmp";
            try
            {
                Directory.CreateDirectory(PlaylistDataFolder);
                string json = SerializePlaylistStore(_playlistStore);
                // A quick structural check on the serializer output, before the full round-trip
                // comparison below.
                if (string.IsNullOrWhiteSpace(json) ||
                    !json.Contains("\"Playlists\"") || !json.Contains("\"DualPlaylists\""))
                {
                    throw new InvalidDataException("Custom JSON serializer returned an incomplete playlist document.");
                }

                // Parses our own output before writing. If the comparison fails here, the existing
                // main and backup files stay untouched.
                PlaylistStore readBack = DeserializePlaylistStore(json);
                ValidatePlaylistStoreRoundTrip(_playlistStore, readBack);
                // FileShare.None keeps other openers out during the write. Flush(true) pushes the
                // data to disk before the temp file replaces the main file.
                using (FileStream stream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.Write(json);
                    writer.Flush();
                    stream.Flush(true);
                }

                if (File.Exists(PlaylistsFile))
                {
                    try
                    {
                        // The old backup is deleted first. File.Replace then moves the current
                        // main file into the backup slot and the temp file into the main slot.
                        if (File.Exists(PlaylistsBackupFile)) File.Delete(PlaylistsBackupFile);
                        File.Replace(tempFile, PlaylistsFile, PlaylistsBackupFile);
                    }
                    catch (Exception replaceEx)
                    {
                        // Mono/BepInEx filesystems can occasionally reject replace depending
                        // on permissions. Copy-with-delete is still verified before success.
                        if (File.Exists(tempFile))
                        {
                            // When replacing fails, this repeats the same steps by hand: the
                            // current main file is copied to the backup, the temp file is copied
                            // over main, then the temp file is removed.
                            if (File.Exists(PlaylistsFile)) File.Copy(PlaylistsFile, PlaylistsBackupFile, true);
                            File.Copy(tempFile, PlaylistsFile, true);
                            File.Delete(tempFile);
                            Logger.LogWarning("Atomic playlist replace unavailable; used verified copy fallback: " + replaceEx.Message);
                        }
                        else if (!File.Exists(PlaylistsFile))
                        {
                            throw;
                        }
                    }
                }
                else
                {
                    // With no existing main file there is nothing to back up, so a plain move is
                    // enough.
                    File.Move(tempFile, PlaylistsFile);
                }

                // Re-reads what actually reached the disk. Only a matching read-back clears
                // _playlistSaveError.
                PlaylistStore savedBack = DeserializePlaylistStore(File.ReadAllText(PlaylistsFile));
                ValidatePlaylistStoreRoundTrip(_playlistStore, savedBack);
                _playlistSaveError = "";
                Logger.LogInfo("Playlist data saved and verified: " + PlaylistsFile +
                               " | normal=" + _playlistStore.Playlists.Count +
                               " | dual=" + _playlistStore.DualPlaylists.Count);
            }
            catch (Exception ex)
            {
                // The message stays in _playlistSaveError and is shown in _status. Removing the
                // leftover temp file is best effort, and its errors are ignored.
                _playlistSaveError = ex.Message;
                Logger.LogError("Could not save playlist data to " + PlaylistsFile + ": " + ex);
                _status = T("Ошибка сохранения плейлистов: ") + ex.Message;
                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
            }
        }

        /// <summary>
        /// Name checks here are case-insensitive, matching how duplicates were removed on load. The
        /// all-tracks name always counts as known even though it is never stored.
        /// </summary>
        private bool IsPlaylistNameKnown(string name)
        {
            if (string.Equals(name, AllTracksPlaylistName, StringComparison.OrdinalIgnoreCase)) return true;
            return _playlistStore != null && _playlistStore.Playlists != null &&
                   _playlistStore.Playlists.Any(p => p != null && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private PlaylistDefinition FindPlaylist(string name)
        {
            if (_playlistStore == null || _playlistStore.Playlists == null) return null;
            return _playlistStore.Playlists.FirstOrDefault(p => p != null && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private DualPlaylistDefinition FindDualPlaylist(string name)
        {
            // A blank name gives null, so an empty _activeDualPlaylistName always means dual mode
            // is off.
            if (string.IsNullOrWhiteSpace(name) || _playlistStore == null || _playlistStore.DualPlaylists == null) return null;
            return _playlistStore.DualPlaylists.FirstOrDefault(p => p != null && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private string[] GetDualPlaylistNames()
        {
            if (_playlistStore == null || _playlistStore.DualPlaylists == null) return Array.Empty<string>();
            return _playlistStore.DualPlaylists.Where(p => p != null).Select(p => p.Name).ToArray();
        }

        /// <summary>
        /// Resolves each reference on the chosen side through ResolvePlaylistTrack. Unresolvable
        /// entries are dropped, and duplicate full paths (case-insensitive) keep their first
        /// position. The result is cached per side by playlist name and returned as that same list
        /// instance, so it is reused until the caches are cleared.
        /// </summary>
        private List<string> ResolveDualPlaylistTracks(DualPlaylistDefinition playlist, bool combat)
        {
            if (playlist == null) return new List<string>();
            Dictionary<string, List<string>> cache = combat ? _dualCombatTracksCache : _dualWorldTracksCache;
            List<string> cached;
            if (cache.TryGetValue(playlist.Name ?? string.Empty, out cached)) return cached;
            List<string> refs = combat ? playlist.CombatTracks : playlist.ExplorationTracks;
            List<string> result = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (refs != null)
            {
                foreach (string item in refs)
                {
                    string path = ResolvePlaylistTrack(item);
                    if (path != null && seen.Add(path)) result.Add(path);
                }
            }
            cache[playlist.Name ?? string.Empty] = result;
            return result;
        }

        private string GetActivePlaylistDisplayName()
        {
            // Uses _isCombatContext, the side that is actually playing, while
            // GetEditingTargetDisplayName uses the side chosen for editing.
            if (_dualPlaylistEnabled != null && _dualPlaylistEnabled.Value && FindDualPlaylist(_activeDualPlaylistName) != null)
                return _activeDualPlaylistName + (_isCombatContext ? T(" · Боссы и бои") : T(" · Остальное"));
            return GetPlaylistDisplayName(_activePlaylistName);
        }

        private string GetEditingTargetDisplayName()
        {
            if (_editingDualPlaylist && FindDualPlaylist(_activeDualPlaylistName) != null)
                return _activeDualPlaylistName + (_dualEditCombatTracks ? T(" · Боссы и бои") : T(" · Остальное"));
            return GetPlaylistDisplayName(_activePlaylistName);
        }

        private string GetPlaylistDisplayName(string name)
        {
            if (!string.Equals(name, AllTracksPlaylistName, StringComparison.OrdinalIgnoreCase)) return name;
            // The all-tracks entry is shown translated through T, while user playlist names are
            // shown unchanged.
            return T(AllTracksPlaylistName);
        }

        private List<string> GetDualEditingTracks()
        {
            return ResolveDualPlaylistTracks(FindDualPlaylist(_activeDualPlaylistName), _dualEditCombatTracks);
        }

        /// <summary>
        /// Dual mode identities carry the playlist name and the side, such as "DUAL:Main:COMBAT" or
        /// "DUAL:Main:REST", so switching sides gives a different identity. In normal mode the
        /// identity is just the playlist name.
        /// </summary>
        private string GetActivePlaylistIdentity()
        {
            if (_dualPlaylistEnabled != null && _dualPlaylistEnabled.Value && FindDualPlaylist(_activeDualPlaylistName) != null)
                return "DUAL:" + _activeDualPlaylistName + (_isCombatContext ? ":COMBAT" : ":REST");
            return _activePlaylistName;
        }

        private string[] GetPlaylistNames()
        {
            // The all-tracks name always comes first, then stored names in list order. The array
            // is cached until something clears _playlistNamesCache.
            if (_playlistNamesCache != null) return _playlistNamesCache;
            List<string> names = new List<string> { AllTracksPlaylistName };
            if (_playlistStore != null && _playlistStore.Playlists != null)
                names.AddRange(_playlistStore.Playlists.Where(p => p != null).Select(p => p.Name));
            _playlistNamesCache = names.ToArray();
            return _playlistNamesCache;
        }

        /// <summary>
        /// The root gets exactly one trailing separator, so a sibling folder whose name starts the
        /// same way does not pass the prefix test. For a root of Tracks and a file Tracks/sub/a.ogg
        /// the result is "sub/a.ogg". A path outside the root gives null.
        /// </summary>
        private string GetRelativeTrackPath(string absolutePath)
        {
            string root = Path.GetFullPath(TracksFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(absolutePath);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
            return full.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');
        }

        /// <summary>
        /// Both slash styles are turned into the platform separator to form the cache key. The path
        /// must stay inside the tracks folder, exist and be a supported file. Path errors give
        /// null. Misses are cached as null too, so a file added later resolves only after the cache
        /// is cleared.
        /// </summary>
        private string ResolvePlaylistTrack(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return null;
            string key = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            string cached;
            if (_resolvedTrackPathCache.TryGetValue(key, out cached)) return cached;
            string resolved = null;
            try
            {
                string combined = Path.GetFullPath(Path.Combine(TracksFolder, key));
                if (IsPathInsideTracks(combined) && File.Exists(combined) && IsSupportedFile(combined)) resolved = combined;
            }
            catch { }
            _resolvedTrackPathCache[key] = resolved;
            return resolved;
        }

        /// <summary>
        /// Cached under the active playlist name. All-tracks copies _trackFiles. A named playlist
        /// resolves and de-duplicates its references the same way as the dual lists.
        /// </summary>
        private List<string> GetNormalPlaylistTracks()
        {
            List<string> cached;
            if (_normalTracksCache.TryGetValue(_activePlaylistName ?? string.Empty, out cached)) return cached;
            List<string> result;
            if (string.Equals(_activePlaylistName, AllTracksPlaylistName, StringComparison.OrdinalIgnoreCase))
            {
                result = _trackFiles != null ? _trackFiles.ToList() : new List<string>();
            }
            else
            {
                result = new List<string>();
                PlaylistDefinition playlist = FindPlaylist(_activePlaylistName);
                if (playlist != null && playlist.Tracks != null)
                {
                    HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string item in playlist.Tracks)
                    {
                        string path = ResolvePlaylistTrack(item);
                        if (path != null && seen.Add(path)) result.Add(path);
                    }
                }
            }
            _normalTracksCache[_activePlaylistName ?? string.Empty] = result;
            return result;
        }

        private bool IsDualPlaylistModeActive()
        {
            return _dualPlaylistEnabled != null && _dualPlaylistEnabled.Value && FindDualPlaylist(_activeDualPlaylistName) != null;
        }

        /// <summary>
        /// Dual mode has its own shuffle setting, separate from the normal one.
        /// </summary>
        private bool IsShufflePlaybackActive()
        {
            if (IsDualPlaylistModeActive()) return _dualShufflePlayback != null && _dualShufflePlayback.Value;
            return _shufflePlayback != null && _shufflePlayback.Value;
        }

        private List<string> GetActivePlaylistTracks()
        {
            if (IsDualPlaylistModeActive())
            {
                DualPlaylistDefinition dual = FindDualPlaylist(_activeDualPlaylistName);
                if (dual != null) return ResolveDualPlaylistTracks(dual, _isCombatContext);
            }
            return GetNormalPlaylistTracks();
        }

        /// <summary>
        /// Records the track as last played for the current mode and side, and removes it from that
        /// shuffle bag (case-insensitive) so it is not drawn again from the current bag.
        /// </summary>
        private void SetLastShuffleTrackForActivePlaylist(string path)
        {
            if (IsDualPlaylistModeActive())
            {
                List<string> bag = _isCombatContext ? _dualCombatShuffleBag : _dualExplorationShuffleBag;
                bag.RemoveAll(item => string.Equals(item, path, StringComparison.OrdinalIgnoreCase));
                if (_isCombatContext) _lastDualCombatTrack = path;
                else _lastDualExplorationTrack = path;
            }
            else
            {
                _lastShuffleTrack = path;
                _shuffleBag.RemoveAll(item => string.Equals(item, path, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Empties every shuffle bag and clears their signatures. In dual mode the selected track,
        /// if it is in the current list, is marked as just played. The advance timer is stopped,
        /// then restarted only if shuffle is on, the plugin is enabled and ready, and a loaded clip
        /// is playing.
        /// </summary>
        private void ResetShuffleBag()
        {
            _shuffleBag.Clear();
            _shuffleBagSignature = "";
            _dualExplorationShuffleBag.Clear();
            _dualCombatShuffleBag.Clear();
            _dualExplorationShuffleBagSignature = "";
            _dualCombatShuffleBagSignature = "";
            if (IsDualPlaylistModeActive() && !string.IsNullOrEmpty(_selectedTrack != null ? _selectedTrack.Value : null) &&
                GetActivePlaylistTracks().Contains(_selectedTrack.Value, StringComparer.OrdinalIgnoreCase))
            {
                SetLastShuffleTrackForActivePlaylist(_selectedTrack.Value);
            }
            StopShuffleAdvanceTimer();
            if (IsShufflePlaybackActive() && _enabled != null && _enabled.Value && _customReady && _musicSource != null && _musicSource.isPlaying && _loadedClip != null)
                StartShuffleAdvanceTimer(_loadedClip, true);
        }
    }
}
