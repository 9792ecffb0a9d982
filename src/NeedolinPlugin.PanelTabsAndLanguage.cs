/*
 * Draws two panel tabs and the status footer with Unity IMGUI, and runs the interface localization
 * that every drawn string passes through. The dual-playlist tab lists the saved playlists on the
 * left. On the right it edits the chosen playlist's world or combat track list and sets the combat
 * detection mode. The settings tab changes config entries and calls SaveConfigNow right away, so
 * changes persist without a separate save step. Language flows from settings buttons, or from
 * PollGameLanguage in Auto mode, through ApplyUiLanguage and LoadLocalization into the shared
 * _localizedText dictionary that T reads. _activeUiLanguage records which code is loaded, so
 * repeated polls do no work.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace Needolin
{
    public sealed partial class NeedolinPlugin : BaseUnityPlugin
    {
        private void DrawDualPlaylistsTab()
        {
            GUILayout.BeginHorizontal();
            // The text field is redrawn from _newDualPlaylistName each GUI event, so the typed
            // name survives between frames only because it is written back here.
            _newDualPlaylistName = GUILayout.TextField(_newDualPlaylistName, _uiTextFieldStyle, GUILayout.Height(29));
            if (GUILayout.Button("+", _uiAccentButtonStyle, GUILayout.Width(38), GUILayout.Height(29)))
            {
                // After creating, the name box is emptied and the list scroll jumps to the top.
                CreateDualPlaylist(_newDualPlaylistName);
                _newDualPlaylistName = "";
                _dualPlaylistNamesScrollPosition = Vector2.zero;
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(_uiCardStyle, GUILayout.Width(178), GUILayout.ExpandHeight(true));
            GUILayout.Label(T("ДВОЙНЫЕ"), _uiSectionStyle, GUILayout.Height(22));
            string[] dualNames = GetDualPlaylistNames();
            // Every Begin call in this tab has a matching End call further down. IMGUI layout
            // reports errors if a group is left open, so new controls must keep this pairing.
            _dualPlaylistNamesScrollPosition = BeginVerticalOnlyScrollView(_dualPlaylistNamesScrollPosition, GUILayout.ExpandHeight(true));
            foreach (string dualName in dualNames)
            {
                DualPlaylistDefinition item = FindDualPlaylist(dualName);
                // A missing playlist or a null side counts as zero. For example, 3 world tracks
                // and a null combat list show "· 3".
                int trackCount = item == null ? 0 : (item.ExplorationTracks == null ? 0 : item.ExplorationTracks.Count) + (item.CombatTracks == null ? 0 : item.CombatTracks.Count);
                bool selected = string.Equals(dualName, _activeDualPlaylistName, StringComparison.OrdinalIgnoreCase);
                if (GUILayout.Button(GetPlaylistDisplayName(dualName) + " · " + trackCount, selected ? _uiActiveTabStyle : _uiButtonStyle, GUILayout.Height(34), GUILayout.ExpandWidth(true)))
                {
                    SetActiveDualPlaylist(dualName);
                    // Picking another playlist resets the track scroll so the new list starts at
                    // its top.
                    _dualTracksScrollPosition = Vector2.zero;
                }
            }
            GUILayout.EndScrollView();
            if (GUILayout.Button(T("Обычный режим"), _uiButtonStyle, GUILayout.Height(28)))
            {
                DisableDualPlaylistMode();
            }
            GUILayout.EndVertical();

            GUILayout.BeginVertical(_uiCardStyle, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            // The right card depends only on _activeDualPlaylistName. If no playlist has that
            // name, a placeholder prompt is shown instead of the editor.
            DualPlaylistDefinition active = FindDualPlaylist(_activeDualPlaylistName);
            if (active == null)
            {
                GUILayout.FlexibleSpace();
                GUILayout.Label(T("Создай двойной плейлист"), _uiSectionStyle);
                GUILayout.Label(T("Мир и бои будут использовать разные наборы аудиотреков."), _uiMutedStyle);
                GUILayout.FlexibleSpace();
            }
            else
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(active.Name, _uiSectionStyle);
                GUILayout.FlexibleSpace();
                GUILayout.Label(_dualPlaylistEnabled.Value ? T("АКТИВЕН") : T("ВЫКЛ"), _uiBadgeStyle);
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                // The two side tabs are mutually exclusive: _dualEditCombatTracks false highlights
                // the world tab and true highlights the combat tab. Both are changed only through
                // SetDualEditingSide.
                if (GUILayout.Button(T("МИР"), _dualEditCombatTracks ? _uiTabStyle : _uiActiveTabStyle, GUILayout.Height(30), GUILayout.ExpandWidth(true)))
                {
                    SetDualEditingSide(false);
                }
                if (GUILayout.Button(T("БОЙ"), _dualEditCombatTracks ? _uiActiveTabStyle : _uiTabStyle, GUILayout.Height(30), GUILayout.ExpandWidth(true)))
                {
                    SetDualEditingSide(true);
                }
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.Label(_dualPlaylistEnabled.Value ? T("Автопереключение ВКЛ") : T("Автопереключение ВЫКЛ"), _uiMutedStyle);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button(_dualPlaylistEnabled.Value ? T("Выкл") : T("Вкл"), _dualPlaylistEnabled.Value ? _uiButtonStyle : _uiAccentButtonStyle, GUILayout.Width(56), GUILayout.Height(26)))
                {
                    // The toggle turns dual mode off through DisableDualPlaylistMode. It turns
                    // dual mode on by passing the shown playlist to SetActiveDualPlaylist.
                    if (_dualPlaylistEnabled.Value)
                    {
                        DisableDualPlaylistMode();
                    }
                    else
                    {
                        SetActiveDualPlaylist(active.Name);
                    }
                }
                GUILayout.EndHorizontal();

                bool dualShuffle = GUILayout.Toggle(_dualShufflePlayback.Value, T("Случайный порядок двойного плейлиста (отдельный цикл для Мира и Боя)"), _uiToggleStyle, GUILayout.Height(22f));
                // The setting is written and saved only when the toggle actually changed, so
                // redrawing does not rewrite the config on every event.
                if (dualShuffle != _dualShufflePlayback.Value)
                {
                    _dualShufflePlayback.Value = dualShuffle;
                    SaveConfigNow();
                }

                GUILayout.BeginHorizontal();
                GUILayout.Label(T("Сейчас: ") + (_isCombatContext ? T("БОЙ") : T("МИР")), _uiBadgeStyle);
                GUILayout.FlexibleSpace();
                // The detection mode is stored as one of the literal strings "Auto", "World" or
                // "Combat", and the highlighted button is found by exact comparison. Each button
                // saves the mode and then calls UpdateDualCombatContext so the context is
                // re-evaluated at once.
                if (GUILayout.Button(T("Авто"), _combatDetectionMode.Value == "Auto" ? _uiActiveTabStyle : _uiButtonStyle, GUILayout.Width(54), GUILayout.Height(25)))
                {
                    _combatDetectionMode.Value = "Auto";
                    SaveConfigNow();
                    UpdateDualCombatContext(true, false);
                }
                if (GUILayout.Button(T("Мир"), _combatDetectionMode.Value == "World" ? _uiActiveTabStyle : _uiButtonStyle, GUILayout.Width(54), GUILayout.Height(25)))
                {
                    _combatDetectionMode.Value = "World";
                    SaveConfigNow();
                    UpdateDualCombatContext(true, false);
                }
                if (GUILayout.Button(T("Бой"), _combatDetectionMode.Value == "Combat" ? _uiActiveTabStyle : _uiButtonStyle, GUILayout.Width(54), GUILayout.Height(25)))
                {
                    _combatDetectionMode.Value = "Combat";
                    SaveConfigNow();
                    UpdateDualCombatContext(true, false);
                }
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                _renameDualPlaylistName = GUILayout.TextField(_renameDualPlaylistName, _uiTextFieldStyle, GUILayout.Height(26));
                if (GUILayout.Button(T("Имя"), _uiButtonStyle, GUILayout.Width(48), GUILayout.Height(26)))
                {
                    RenameActiveDualPlaylist(_renameDualPlaylistName);
                }
                if (GUILayout.Button("×", _uiDangerButtonStyle, GUILayout.Width(30), GUILayout.Height(26)))
                {
                    DeleteActiveDualPlaylist();
                }
                GUILayout.EndHorizontal();

                // The list returned for the chosen side drives both the count in the heading and
                // the rows below.
                List<string> editingTracks = GetDualEditingTracks();
                GUILayout.Label((_dualEditCombatTracks ? T("БОЙ") : T("МИР")) + " · " + T("Треков в выбранной стороне: ") + editingTracks.Count, _uiSectionStyle);
                _dualTracksScrollPosition = BeginVerticalOnlyScrollView(_dualTracksScrollPosition, GUILayout.ExpandHeight(true));
                if (editingTracks.Count == 0)
                {
                    GUILayout.Label(T("Пока пусто · добавляй треки во вкладке «Треки»."), _uiMutedStyle);
                }
                else
                {
                    foreach (string track in editingTracks)
                    {
                        DrawDualTrackRow(track);
                    }
                }
                GUILayout.EndScrollView();
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }
        private void DrawDualTrackRow(string track)
        {
            // A row is highlighted when its path matches the selected track setting, ignoring
            // case.
            bool selectedTrack = string.Equals(track, _selectedTrack.Value, StringComparison.OrdinalIgnoreCase);
            // Reserves a 32-pixel-high row in the layout. The play button and label are then
            // placed by hand inside that rectangle.
            Rect rect = GUILayoutUtility.GetRect(1, 32, GUILayout.ExpandWidth(true));
            GUI.Box(rect, GUIContent.none, selectedTrack ? _uiSelectedTrackStyle : _uiTrackStyle);

            Event evt = Event.current;
            // A right mouse press or a context click inside the row removes the track. evt.Use
            // consumes the event so no other control reacts to it. The method returns at once, so
            // the row's button and label are not drawn for that event.
            if (evt != null && ((evt.type == EventType.MouseDown && evt.button == 1) || evt.type == EventType.ContextClick) && rect.Contains(evt.mousePosition))
            {
                evt.Use();
                RemoveTrackFromActivePlaylist(track);
                return;
            }

            if (GUI.Button(new Rect(rect.x + 2, rect.y + 2, 28, 28), "▶", _uiPlayButtonStyle))
            {
                SelectTrackFromFolder(track);
            }

            // The label starts 36 pixels in, past the 28-pixel play button and its margin. Its
            // width never drops below 20 pixels on a narrow panel.
            Rect labelRect = new Rect(rect.x + 36, rect.y + 2, Mathf.Max(20f, rect.width - 42f), 28f);
            GUIStyle labelStyle = selectedTrack ? _uiSelectedTrackStyle : _uiBodyStyle;
            // Only the file name without its extension is shown. The tooltip carries the
            // right-click hint.
            GUI.Label(labelRect, new GUIContent(Path.GetFileNameWithoutExtension(track), T("ПКМ — убрать аудиофайл из этой стороны двойного плейлиста (файл останется на диске)")), labelStyle);
            GUILayout.Space(2);
        }

        private void DrawSettingsTab()
        {
            GUILayout.Label(T("ЛОКАЛИЗАЦИЯ"), _uiSectionStyle);
            GUILayout.BeginVertical(_uiCardStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Язык интерфейса"), _uiBodyStyle, GUILayout.Width(132));
            GUILayout.Label(GetUiLanguageDisplayName(), _uiSectionStyle, GUILayout.ExpandWidth(true), GUILayout.Height(27));
            GUILayout.EndHorizontal();
            // Lays out four language buttons per row. With 12 options the rows hold 4, 4 and 4.
            for (int row = 0; row < UiLanguageOptions.Length; row += 4)
            {
                GUILayout.BeginHorizontal();
                int end = Math.Min(row + 4, UiLanguageOptions.Length);
                for (int index = row; index < end; index++)
                {
                    string language = UiLanguageOptions[index];
                    // A null language setting is treated as "Auto". The "&& !selected" check on
                    // the button means clicking the current choice does nothing.
                    bool selected = string.Equals(_uiLanguage == null ? "Auto" : _uiLanguage.Value, language, StringComparison.OrdinalIgnoreCase);
                    if (GUILayout.Button(language == "Auto" ? T("Авто") : GetLanguageNativeName(language), selected ? _uiActiveTabStyle : _uiButtonStyle, GUILayout.ExpandWidth(true), GUILayout.Height(27)) && !selected)
                    {
                        SetUiLanguage(language);
                    }
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Label(T("Автоматический режим использует язык Silksong. Ручной выбор меняет только язык Needolin."), _uiMutedStyle, GUILayout.Height(30));
            GUILayout.EndVertical();
            GUILayout.Space(5);

            GUILayout.Label(T("ВОСПРОИЗВЕДЕНИЕ"), _uiSectionStyle);
            GUILayout.BeginVertical(_uiCardStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Громкость"), _uiBodyStyle, GUILayout.Width(90));
            if (GUILayout.Button("−", _uiButtonStyle, GUILayout.Width(34), GUILayout.Height(27)))
            {
                // Volume moves in steps of 0.05 clamped to the range 0 to 1, so 0.98 + 0.05 gives
                // 1.0. The playing source is updated at once when it exists.
                _volume.Value = Mathf.Clamp01(_volume.Value - 0.05f);
                if (_musicSource != null) _musicSource.volume = _volume.Value;
                SaveConfigNow();
            }
            GUILayout.FlexibleSpace();
            // Shown as a rounded percentage, for example 0.35 becomes "35%".
            GUILayout.Label(Mathf.RoundToInt(_volume.Value * 100f) + "%", _uiSectionStyle, GUILayout.Width(48));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("+", _uiButtonStyle, GUILayout.Width(34), GUILayout.Height(27)))
            {
                _volume.Value = Mathf.Clamp01(_volume.Value + 0.05f);
                if (_musicSource != null) _musicSource.volume = _volume.Value;
                SaveConfigNow();
            }
            GUILayout.EndHorizontal();
            bool loop = GUILayout.Toggle(_loop.Value, T("Повтор трека"), _uiToggleStyle, GUILayout.Height(22f));
            if (loop != _loop.Value)
            {
                _loop.Value = loop;
                if (_musicSource != null)
                {
                    // The source's own looping stays off whenever IsShufflePlaybackActive reports
                    // true, even with track repeat enabled.
                    _musicSource.loop = loop && !IsShufflePlaybackActive();
                }
                SaveConfigNow();
            }
            bool shuffle = GUILayout.Toggle(_shufflePlayback.Value, T("Случайный порядок обычных плейлистов"), _uiToggleStyle, GUILayout.Height(22f));
            if (shuffle != _shufflePlayback.Value)
            {
                _shufflePlayback.Value = shuffle;
                SaveConfigNow();
            }
            bool randomStart = GUILayout.Toggle(_randomFromFolder.Value, T("Случайный трек при запуске"), _uiToggleStyle, GUILayout.Height(22f));
            if (randomStart != _randomFromFolder.Value)
            {
                _randomFromFolder.Value = randomStart;
                SaveConfigNow();
                // Turning random start on also acts immediately. It refreshes the track list first
                // so the pick sees the current files, then plays a random track or reports that
                // the active playlist has no audio files.
                if (randomStart)
                {
                    RefreshTrackList();
                    string randomTrack = PickRandomTrack();
                    if (!string.IsNullOrEmpty(randomTrack)) SelectTrackFromFolder(randomTrack);
                    else _status = T("В активном плейлисте нет аудиофайлов.");
                }
            }
            GUILayout.EndVertical();
            GUILayout.Space(5);

            GUILayout.Label(T("УПРАВЛЕНИЕ"), _uiSectionStyle);
            GUILayout.BeginVertical(_uiCardStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Открыть панель"), _uiBodyStyle);
            GUILayout.FlexibleSpace();
            // When the key config entries are null, the default labels F5 and F6 are only
            // displayed here; nothing is bound.
            GUILayout.Label(_openMenuKey == null ? "F5" : _openMenuKey.Value.ToString(), _uiBadgeStyle, GUILayout.Width(82));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Замена музыки"), _uiBodyStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label(_toggleReplacementKey == null ? "F6" : _toggleReplacementKey.Value.ToString(), _uiBadgeStyle, GUILayout.Width(82));
            if (GUILayout.Button(T("Открыть Tracks"), _uiButtonStyle, GUILayout.Width(90), GUILayout.Height(26)))
            {
                OpenFolder(TracksFolder);
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(T("Клавиши можно изменить в Configuration Manager → Controls."), _uiMutedStyle, GUILayout.Height(17));
            GUILayout.EndVertical();
            GUILayout.Space(5);

            GUILayout.Label(T("ДВОЙНЫЕ ПЛЕЙЛИСТЫ"), _uiSectionStyle);
            GUILayout.BeginVertical(_uiCardStyle);
            GUILayout.Label(T("Автоопределение боя по сценам и PlayMaker FSM."), _uiBodyStyle, GUILayout.Height(18));
            GUILayout.Label(T("Токены доступны в Configuration Manager → Dual playlists."), _uiMutedStyle, GUILayout.Height(16));
            GUILayout.EndVertical();
        }
        private void DrawFooter()
        {
            GUILayout.BeginHorizontal();
            // A playlist save error takes priority over the normal status. A null status shows the
            // translated ready text.
            string status = string.IsNullOrEmpty(_playlistSaveError) ? (_status ?? T("Готово")) : (T("Ошибка сохранения: ") + _playlistSaveError);
            // Long messages are cut to 127 characters plus an ellipsis. A 200-character status
            // therefore shows as 128 characters.
            if (status.Length > 130) status = status.Substring(0, 127) + "…";
            GUILayout.Label(status, _uiStatusStyle, GUILayout.ExpandWidth(true), GUILayout.Height(25));
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Opens a folder in the system file browser: explorer on the Windows player, open on the
        /// macOS player, and xdg-open on every other platform. The path is quoted so spaces
        /// survive. Any failure to start the process is ignored, so the panel keeps drawing.
        /// </summary>
        private static void OpenFolder(string path)
        {
            try
            {
                if (Application.platform == RuntimePlatform.WindowsPlayer)
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
                }
                else if (Application.platform == RuntimePlatform.OSXPlayer)
                {
                    Process.Start("open", "\"" + path + "\"");
                }
                else
                {
                    Process.Start("xdg-open", "\"" + path + "\"");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the table and loads English first, then overlays the requested language. Keys the
        /// target language lacks keep their English values. Keys missing from both fall back to the
        /// key text through T. For "en" the English file is loaded only once.
        /// </summary>
        private void LoadLocalization(string code)
        {
            _localizedText.Clear();
            LoadLanguageFile("en");
            if (!string.Equals(code, "en", StringComparison.OrdinalIgnoreCase))
            {
                LoadLanguageFile(code);
            }
        }

        /// <summary>
        /// Reads the embedded resource "Needolin.Languages.&lt;code&gt;.lang" and then an external
        /// "&lt;code&gt;.lang" in LanguagesFolder. The external file is read second and
        /// AddLocalizationLine overwrites existing keys, so its lines override embedded ones. A
        /// null code is treated as "en". A read error from either source is logged and loading
        /// continues with the other.
        /// </summary>
        private void LoadLanguageFile(string code)
        {
            string normalizedCode = (code ?? "en").ToLowerInvariant();
            string resourceName = "Needolin.Languages." + normalizedCode + ".lang";
            int embeddedLoaded = 0;
            int externalLoaded = 0;

            try
            {
                using (Stream stream = typeof(NeedolinPlugin).Assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        // The reader is created with UTF-8 and byte-order-mark detection turned
                        // on.
                        using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8, true))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                embeddedLoaded += AddLocalizationLine(line);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not read embedded localization '" + resourceName + "': " + ex.Message);
            }

            string languageFile = Path.Combine(LanguagesFolder, normalizedCode + ".lang");
            if (File.Exists(languageFile))
            {
                try
                {
                    foreach (string rawLine in File.ReadAllLines(languageFile, System.Text.Encoding.UTF8))
                    {
                        externalLoaded += AddLocalizationLine(rawLine);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Could not read localization file '" + languageFile + "': " + ex.Message);
                }
            }

            // The counts only steer logging. When nothing was loaded, a warning is logged for
            // codes other than "en", and whatever earlier calls stored, such as English, stays in
            // effect.
            if (embeddedLoaded + externalLoaded == 0)
            {
                if (normalizedCode != "en")
                {
                    Logger.LogWarning("Localization not found (embedded or file): " + normalizedCode + ". English fallback will be used.");
                }
                return;
            }

            string source = embeddedLoaded > 0 && externalLoaded > 0 ? "embedded+file" : (embeddedLoaded > 0 ? "embedded" : "file");
            Logger.LogInfo("Localization loaded: " + normalizedCode + ", embedded=" + embeddedLoaded + ", external=" + externalLoaded + ", source=" + source + ".");
        }

        /// <summary>
        /// Parses one "key&lt;TAB&gt;value" line and returns 1 when it stored an entry, which the
        /// caller adds up. Leading byte-order-mark characters are stripped. Blank lines, lines
        /// starting with "#", lines with no tab and lines starting with a tab are skipped. Only the
        /// first tab splits, so "Play\tA\tB" stores key "Play" with value "A\tB". A repeated key
        /// keeps its last value.
        /// </summary>
        private int AddLocalizationLine(string rawLine)
        {
            string line = (rawLine ?? "").TrimStart('\uFEFF');
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) return 0;
            int split = line.IndexOf('\t');
            if (split <= 0) return 0;
            string key = line.Substring(0, split);
            string value = line.Substring(split + 1);
            _localizedText[key] = value;
            return 1;
        }
        /// <summary>
        /// Returns the loaded translation for a key, or the key itself when none exists, so the key
        /// text also serves as the displayed fallback. A null key gives an empty string.
        /// </summary>
        string T(string key)
        {
            string value;
            if (key != null && _localizedText != null && _localizedText.TryGetValue(key, out value)) return value;
            return key ?? "";
        }

        /// <summary>
        /// Chooses the code from the setting: Auto uses the detected game language, and anything
        /// else is normalized, with unknown values becoming "en". Without force, nothing reloads
        /// when the code equals the one already active, which keeps the once-per-poll calls cheap.
        /// With force, the files are reread even for the same code.
        /// </summary>
        private void ApplyUiLanguage(bool force)
        {
            string preference = _uiLanguage == null ? "Auto" : _uiLanguage.Value;
            string desired = string.Equals(preference, "Auto", StringComparison.OrdinalIgnoreCase)
                ? DetectGameLanguageCode()
                : NormalizeLanguageCode(preference);
            if (string.IsNullOrEmpty(desired)) desired = "en";

            if (!force && string.Equals(desired, _activeUiLanguage, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _activeUiLanguage = desired;
            LoadLocalization(_activeUiLanguage);
            Logger.LogInfo("Needolin interface language: " + _activeUiLanguage + " (preference=" + preference + ", loadedKeys=" + _localizedText.Count + ").");
        }

        private void PollGameLanguage()
        {
            // Polls at most once every 1.25 seconds of unscaled time, so pausing or time scaling
            // does not stop it. It only does anything in Auto mode.
            if (Time.unscaledTime < _nextLanguagePollTime) return;
            _nextLanguagePollTime = Time.unscaledTime + 1.25f;
            if (_uiLanguage != null && string.Equals(_uiLanguage.Value, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                ApplyUiLanguage(false);
            }
        }

        /// <summary>
        /// Tries three sources in order and returns the first that normalizes to a known code.
        /// First is the game's language type found by name through reflection, reading its static
        /// _currentLanguage field or, if that is null, calling its parameterless CurrentLanguage
        /// method. Second is the integer PlayerPrefs key "GameLang". Last is "en". Exceptions at
        /// each stage are swallowed so the next source is tried. The fallback warning is logged
        /// only once per session through _languageFallbackLogged.
        /// </summary>
        private string DetectGameLanguageCode()
        {
            try
            {
                Type languageType = AccessTools.TypeByName("TeamCherry.Localization.Language");
                if (languageType != null)
                {
                    FieldInfo current = AccessTools.Field(languageType, "_currentLanguage");
                    object rawValue = current != null ? current.GetValue(null) : null;
                    if (rawValue == null)
                    {
                        MethodInfo method = AccessTools.Method(languageType, "CurrentLanguage", Type.EmptyTypes);
                        if (method != null) rawValue = method.Invoke(null, null);
                    }

                    // The value is converted with ToString, so an enum arrives by name and is
                    // matched by TryNormalizeLanguageCode's name checks.
                    string enumCode = rawValue == null ? null : TryNormalizeLanguageCode(rawValue.ToString());
                    if (!string.IsNullOrEmpty(enumCode)) return enumCode;
                }
            }
            catch
            {
            }

            try
            {
                if (PlayerPrefs.HasKey("GameLang"))
                {
                    string prefsCode = TryNormalizeLanguageCode(PlayerPrefs.GetInt("GameLang").ToString(System.Globalization.CultureInfo.InvariantCulture));
                    if (!string.IsNullOrEmpty(prefsCode)) return prefsCode;
                }
            }
            catch
            {
            }

            if (!_languageFallbackLogged)
            {
                Logger.LogWarning("Could not detect Silksong language; using English fallback.");
                _languageFallbackLogged = true;
            }
            return "en";
        }

        /// <summary>
        /// Unlike TryNormalizeLanguageCode, this never returns null: unrecognized input becomes
        /// "en".
        /// </summary>
        private static string NormalizeLanguageCode(string raw)
        {
            string normalized = TryNormalizeLanguageCode(raw);
            return string.IsNullOrEmpty(normalized) ? "en" : normalized;
        }

        /// <summary>
        /// Maps free-form language names, codes or numeric strings to the plugin's codes, or
        /// returns null when nothing matches so callers can try another source. Input is trimmed,
        /// lowercased and has underscores turned into hyphens, so "Zh_TW " becomes "zh-tw" and
        /// yields "zhtw". Order matters: traditional Chinese is checked before the general Chinese
        /// test, so "chinese traditional" gives "zhtw" rather than "zh". Numeric strings must match
        /// a listed value exactly.
        /// </summary>
        private static string TryNormalizeLanguageCode(string raw)
        {
            string value = (raw ?? "").Trim().Replace("_", "-").ToLowerInvariant();
            if (value.Length == 0) return null;

            if (value.Contains("traditional") || value.Contains("hant") || value == "zh-tw" || value == "zhtw") return "zhtw";
            if (value == "199" || value.Contains("simplified") || value.Contains("hans") || value == "zh" || value == "zh-cn" || value == "zh-sg" || value.Contains("chinese")) return "zh";
            if (value == "37" || value.Contains("german") || value == "de") return "de";
            if (value == "44" || value.Contains("english") || value == "en") return "en";
            // Regional forms such as "es-mx" or "pt-br" are accepted by prefix for Spanish and
            // Portuguese only.
            if (value == "57" || value.Contains("spanish") || value == "es" || value.StartsWith("es-", StringComparison.Ordinal)) return "es";
            if (value == "82" || value.Contains("french") || value == "fr") return "fr";
            if (value == "105" || value.Contains("italian") || value == "it") return "it";
            if (value == "109" || value.Contains("japanese") || value == "ja") return "ja";
            if (value == "117" || value.Contains("korean") || value == "ko") return "ko";
            if (value == "147" || value.Contains("portuguese") || value == "pt" || value.StartsWith("pt-", StringComparison.Ordinal)) return "pt";
            if (value == "154" || value.Contains("russian") || value == "ru") return "ru";
            return null;
        }

        /// <summary>
        /// Does nothing when the config entry is missing. Otherwise it saves the choice, forces a
        /// reload and sets the status after reloading, so the status message appears in the new
        /// language.
        /// </summary>
        private void SetUiLanguage(string language)
        {
            if (_uiLanguage == null) return;
            _uiLanguage.Value = language ?? "Auto";
            SaveConfigNow();
            ApplyUiLanguage(true);
            _status = T("Язык интерфейса изменён.");
        }

        /// <summary>
        /// Steps through UiLanguageOptions with wraparound. An unknown current value counts as
        /// index 0. For example, with direction -1 and length N, index 0 becomes (0 - 1 + N) % N =
        /// N - 1. Adding the length keeps the result non-negative for directions down to minus the
        /// length.
        /// </summary>
        private void CycleUiLanguage(int direction)
        {
            if (_uiLanguage == null) return;
            int index = Array.IndexOf<string>(UiLanguageOptions, _uiLanguage.Value);
            if (index < 0) index = 0;
            index = (index + direction + UiLanguageOptions.Length) % UiLanguageOptions.Length;
            SetUiLanguage(UiLanguageOptions[index]);
        }

        /// <summary>
        /// In Auto mode the label shows the detected language through a translated format string
        /// with a {0} placeholder. Otherwise it shows only the active language's own name.
        /// </summary>
        private string GetUiLanguageDisplayName()
        {
            if (_uiLanguage == null || string.Equals(_uiLanguage.Value, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, T("Авто · язык игры: {0}"), GetLanguageNativeName(_activeUiLanguage));
            }
            return GetLanguageNativeName(_activeUiLanguage);
        }

        /// <summary>
        /// A null or unrecognized code, including "en", shows as "English".
        /// </summary>
        private static string GetLanguageNativeName(string code)
        {
            switch ((code ?? "en").ToLowerInvariant())
            {
                case "fr": return "Français";
                case "de": return "Deutsch";
                case "es": return "Español";
                case "it": return "Italiano";
                case "ja": return "日本語";
                case "ko": return "한국어";
                case "pt": return "Português (Brasil)";
                case "ru": return "Русский";
                case "zh": return "简体中文";
                case "zhtw": return "繁體中文";
                default: return "English";
            }
        }
    }
}
