/*
 * Builds and draws the plugin's IMGUI panel. EnsureUiStyles turns hex colours into one-pixel
 * textures and derives every GUIStyle from the current GUI.skin, and the drawing methods use those
 * _ui* fields, so it has to have run before them. DrawWindow is the window callback: it lays out
 * the header, the now-playing card, the action row, the tab strip, the body of whichever
 * _activePanelTab is selected, and the footer. State kept between frames (scroll positions, search
 * and name fields, the active tab) lives in fields, and the enabled switch and selected track are
 * config entries read and written here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Needolin;

public sealed partial class NeedolinPlugin : BaseUnityPlugin
{
    private void EnsureUiStyles()
    {
        // Returns without setting the flag when there is no skin, so a later call tries again.
        // Once built, the flag stops textures from being created again on every call.
        if (_uiStylesReady || GUI.skin == null)
        {
            return;
        }

        // Each colour goes through UiColor, so a hex string that fails to parse turns into white
        // rather than throwing.
        Color windowColor = UiColor("171B26");
        Color panelColor = UiColor("202635");
        Color cardColor = UiColor("283244");
        Color buttonColor = UiColor("303B4F");
        Color buttonHoverColor = UiColor("3A4961");
        Color accentColor = UiColor("347F78");
        Color accentHoverColor = UiColor("40988F");
        Color dangerColor = UiColor("713C49");
        Color tabColor = UiColor("252E3D");
        Color selectedTrackColor = UiColor("244B4B");
        Color badgeColor = UiColor("245C56");
        Color textColor = UiColor("F2F5F8");
        Color mutedColor = UiColor("A8B2C2");

        // Each texture is one pixel of solid colour that a style stretches over its rect. The
        // active tab reuses the accent colour but gets its own texture.
        _uiWindowTexture = UiTexture(windowColor);
        _uiPanelTexture = UiTexture(panelColor);
        _uiCardTexture = UiTexture(cardColor);
        _uiButtonTexture = UiTexture(buttonColor);
        _uiButtonHoverTexture = UiTexture(buttonHoverColor);
        _uiAccentTexture = UiTexture(accentColor);
        _uiAccentHoverTexture = UiTexture(accentHoverColor);
        _uiDangerTexture = UiTexture(dangerColor);
        _uiTabTexture = UiTexture(tabColor);
        _uiTabActiveTexture = UiTexture(accentColor);
        _uiSelectedTrackTexture = UiTexture(selectedTrackColor);
        _uiBadgeTexture = UiTexture(badgeColor);
        _uiDividerTexture = UiTexture(UiColor("394456"));

        // The window style copies the skin's window and replaces both normal and onNormal
        // backgrounds, so it looks the same whether or not the window is focused.
        _uiWindowStyle = new GUIStyle(GUI.skin.window);
        _uiWindowStyle.normal.background = _uiWindowTexture;
        _uiWindowStyle.onNormal.background = _uiWindowTexture;
        _uiWindowStyle.border = new RectOffset(1, 1, 1, 1);
        _uiWindowStyle.padding = new RectOffset(14, 14, 12, 12);
        _uiWindowStyle.margin = new RectOffset(0, 0, 0, 0);

        // Box styles differ only in texture and padding: 10 for the outer tab panel, 9 for the
        // cards inside it.
        _uiPanelStyle = UiBoxStyle(_uiPanelTexture, 10);
        _uiCardStyle = UiBoxStyle(_uiCardTexture, 9);
        _uiTitleStyle = UiLabelStyle(textColor, 19, FontStyle.Bold, TextAnchor.MiddleLeft);
        _uiSubtitleStyle = UiLabelStyle(mutedColor, 11, FontStyle.Normal, TextAnchor.MiddleLeft);
        _uiSectionStyle = UiLabelStyle(textColor, 14, FontStyle.Bold, TextAnchor.MiddleLeft);
        _uiBodyStyle = UiLabelStyle(textColor, 12, FontStyle.Normal, TextAnchor.MiddleLeft);
        _uiMutedStyle = UiLabelStyle(mutedColor, 11, FontStyle.Normal, TextAnchor.MiddleLeft);
        _uiButtonStyle = UiButtonStyle(_uiButtonTexture, _uiButtonHoverTexture, textColor, 11);
        _uiAccentButtonStyle = UiButtonStyle(_uiAccentTexture, _uiAccentHoverTexture, textColor, 11);
        // The danger button passes the same texture for normal and hover, so it does not change
        // when hovered.
        _uiDangerButtonStyle = UiButtonStyle(_uiDangerTexture, _uiDangerTexture, textColor, 11);
        _uiTabStyle = UiButtonStyle(_uiTabTexture, _uiButtonHoverTexture, mutedColor, 11);
        _uiActiveTabStyle = UiButtonStyle(_uiTabActiveTexture, _uiAccentHoverTexture, textColor, 11);

        // The text field keeps the button texture at rest and switches to the card texture while
        // it has keyboard focus.
        _uiTextFieldStyle = new GUIStyle(GUI.skin.textField)
        {
            fontSize = 12,
            padding = new RectOffset(9, 9, 6, 6)
        };
        _uiTextFieldStyle.normal.textColor = textColor;
        _uiTextFieldStyle.focused.textColor = textColor;
        _uiTextFieldStyle.normal.background = _uiButtonTexture;
        _uiTextFieldStyle.focused.background = _uiCardTexture;
        _uiTextFieldStyle.border = new RectOffset(5, 5, 5, 5);

        // Only text colours and padding are changed on the toggle, so the skin's checkbox images
        // stay in use.
        _uiToggleStyle = new GUIStyle(GUI.skin.toggle)
        {
            fontSize = 12
        };
        _uiToggleStyle.normal.textColor = textColor;
        _uiToggleStyle.onNormal.textColor = textColor;
        _uiToggleStyle.hover.textColor = textColor;
        _uiToggleStyle.onHover.textColor = textColor;
        _uiToggleStyle.padding = new RectOffset(4, 4, 4, 4);

        // Track labels clip instead of wrapping, so a long file name stays on one line inside its
        // row.
        _uiTrackStyle = UiLabelStyle(textColor, 12, FontStyle.Normal, TextAnchor.MiddleLeft);
        _uiTrackStyle.padding = new RectOffset(8, 4, 3, 3);
        _uiTrackStyle.clipping = TextClipping.Clip;

        // The copy constructor carries over the track style's padding and clipping, and only the
        // normal background and text colour are overridden.
        _uiSelectedTrackStyle = new GUIStyle(_uiTrackStyle)
        {
            normal = { background = _uiSelectedTrackTexture, textColor = UiColor("9DE5D9") }
        };

        _uiPlayButtonStyle = UiButtonStyle(_uiAccentTexture, _uiAccentHoverTexture, textColor, 13);

        // The badge style is a label with its own background, used for the small status tags in
        // the card and rows.
        _uiBadgeStyle = UiLabelStyle(UiColor("A8F0E3"), 10, FontStyle.Bold, TextAnchor.MiddleCenter);
        _uiBadgeStyle.normal.background = _uiBadgeTexture;
        _uiBadgeStyle.padding = new RectOffset(7, 7, 3, 3);

        _uiStatusStyle = UiLabelStyle(mutedColor, 10, FontStyle.Normal, TextAnchor.MiddleLeft);
        _uiStatusStyle.padding = new RectOffset(8, 8, 4, 4);
        _uiStatusStyle.normal.background = _uiCardTexture;

        // The divider is drawn as a Box with this style at 1 pixel high, so the texture shows as a
        // thin line.
        _uiDividerStyle = new GUIStyle(GUI.skin.box);
        _uiDividerStyle.normal.background = _uiDividerTexture;
        _uiDividerStyle.margin = new RectOffset(0, 0, 5, 5);
        _uiDividerStyle.padding = new RectOffset(0, 0, 0, 0);

        // Set last, only after every texture and style has been assigned.
        _uiStylesReady = true;
    }

    private static Color UiColor(string hex)
    {
        // TryParseHtmlString wants a leading '#', which is added here. For example "FF0000"
        // becomes "#FF0000". Any string it rejects gives Color.white.
        return ColorUtility.TryParseHtmlString("#" + hex, out Color color) ? color : Color.white;
    }

    private static Texture2D UiTexture(Color color)
    {
        // HideAndDontSave keeps the texture out of the hierarchy and stops it being saved or
        // unloaded with the scene. Mipmaps are off because it is a single pixel.
        Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        texture.SetPixel(0, 0, color);
        // SetPixel only changes the CPU-side copy. Apply uploads it, and without that call the
        // style would draw the texture's initial contents.
        texture.Apply();
        return texture;
    }

    private static GUIStyle UiBoxStyle(Texture2D texture, int padding)
    {
        // An 8-pixel border with equal padding on all sides. The vertical margin of 3 puts a small
        // gap between stacked boxes.
        return new GUIStyle(GUI.skin.box)
        {
            normal = { background = texture },
            border = new RectOffset(8, 8, 8, 8),
            padding = new RectOffset(padding, padding, padding, padding),
            margin = new RectOffset(0, 0, 3, 3)
        };
    }

    private static GUIStyle UiLabelStyle(Color color, int size, FontStyle fontStyle, TextAnchor anchor)
    {
        // Word wrap is turned off on purpose, so text that does not fit stays on one line instead
        // of pushing the layout taller.
        return new GUIStyle(GUI.skin.label)
        {
            fontSize = size,
            fontStyle = fontStyle,
            alignment = anchor,
            normal = { textColor = color },
            wordWrap = false
        };
    }

    private static GUIStyle UiButtonStyle(Texture2D normal, Texture2D hover, Color text, int size)
    {
        // Pressed (active) reuses the hover texture and focused reuses the normal one. The on*
        // states are left as copied from the skin.
        GUIStyle style = new GUIStyle(GUI.skin.button)
        {
            fontSize = size,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };
        style.normal.background = normal;
        style.hover.background = hover;
        style.active.background = hover;
        style.focused.background = normal;
        style.normal.textColor = text;
        style.hover.textColor = text;
        style.active.textColor = text;
        style.padding = new RectOffset(10, 10, 7, 7);
        style.margin = new RectOffset(2, 2, 2, 2);
        style.border = new RectOffset(7, 7, 7, 7);
        return style;
    }

    /// <summary>
    /// The order of calls here is the top-to-bottom order on screen, because each GUILayout call
    /// takes the next slot in the outer vertical group.
    /// </summary>
    private void DrawWindow(int id)
    {
        GUILayout.BeginVertical();
        DrawHeader();

        GUILayout.Space(8);
        DrawNowPlayingCard();

        GUILayout.Space(8);
        DrawTopActions();

        GUILayout.Space(8);
        DrawTabs();

        GUILayout.Space(6);
        // The tab body expands in height, so it takes up whatever space is left and the footer
        // stays at the bottom of the window.
        GUILayout.BeginVertical(_uiPanelStyle, GUILayout.ExpandHeight(true));
        // There is no default case. A tab value not listed here leaves the panel empty.
        switch (_activePanelTab)
        {
            case PanelTab.Tracks:
                DrawTracksTab();
                break;
            case PanelTab.Playlists:
                DrawPlaylistsTab();
                break;
            case PanelTab.DualPlaylists:
                DrawDualPlaylistsTab();
                break;
            case PanelTab.Settings:
                DrawSettingsTab();
                break;
        }
        GUILayout.EndVertical();

        GUILayout.Space(7);
        DrawFooter();
        GUILayout.EndVertical();
        // DragWindow is called after every other control, so buttons in the header get clicks
        // first. Dragging is limited to the top 390 by 46 strip, which covers the header.
        GUI.DragWindow(new Rect(0f, 0f, 390f, 46f));
    }

    private void DrawHeader()
    {
        GUILayout.BeginHorizontal();

        GUILayout.BeginVertical();
        GUILayout.Label("NEEDOLIN", _uiTitleStyle, GUILayout.Height(25f));
        GUILayout.Label("HOLLOW KNIGHT: SILKSONG", _uiSubtitleStyle, GUILayout.Height(15f));
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();

        // The button label and style both follow the config value, and a click flips it and saves
        // the config at once.
        string toggleText = _enabled.Value ? T("ЗАМЕНА ВКЛ") : T("ЗАМЕНА ВЫКЛ");
        GUIStyle toggleStyle = _enabled.Value ? _uiAccentButtonStyle : _uiButtonStyle;
        if (GUILayout.Button(toggleText, toggleStyle, GUILayout.Width(112f), GUILayout.Height(31f)))
        {
            _enabled.Value = !_enabled.Value;
            SaveConfigNow();
        }

        // The close button only asks SetMenuVisible to hide the panel, and then the rest of the
        // header is drawn as usual.
        if (GUILayout.Button("×", _uiButtonStyle, GUILayout.Width(30f), GUILayout.Height(31f)))
        {
            SetMenuVisible(false);
        }

        GUILayout.EndHorizontal();
    }

    private void DrawNowPlayingCard()
    {
        GUILayout.BeginVertical(_uiCardStyle);
        GUILayout.BeginHorizontal();

        GUILayout.Label("♫", _uiTitleStyle, GUILayout.Width(28f), GUILayout.Height(34f));

        GUILayout.BeginVertical();
        // The title is the file name without folder or extension, so "Tracks/a/song.wav" shows as
        // "song". An empty or whitespace value shows the placeholder text instead.
        string trackTitle = !string.IsNullOrWhiteSpace(_selectedTrack.Value)
            ? Path.GetFileNameWithoutExtension(_selectedTrack.Value)
            : T("Трек не выбран");
        GUILayout.Label(trackTitle, _uiSectionStyle, GUILayout.Height(20f));
        // The subtitle joins the active playlist's display name with the number of tracks
        // GetActivePlaylistTracks returns.
        GUILayout.Label(GetActivePlaylistDisplayName() + "  ·  " + T("Аудиотреков: ") + GetActivePlaylistTracks().Count, _uiMutedStyle, GUILayout.Height(15f));
        GUILayout.EndVertical();

        GUILayout.FlexibleSpace();

        // The playing badge needs all three: _customReady set, a music source, and that source
        // playing.
        if (_customReady && _musicSource != null && _musicSource.isPlaying)
        {
            GUILayout.Label(T("ИГРАЕТ"), _uiBadgeStyle, GUILayout.Width(68f), GUILayout.Height(22f));
        }

        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
    }

    private void DrawTopActions()
    {
        GUILayout.BeginHorizontal();

        if (GUILayout.Button(T("Открыть Tracks"), _uiButtonStyle, GUILayout.Height(31f)))
        {
            OpenFolder(TracksFolder);
        }

        // Refresh scans the folder again and resets the shuffle bag and library scroll. The old
        // scroll offset could point past the end of a shorter list.
        if (GUILayout.Button(T("Обновить"), _uiButtonStyle, GUILayout.Height(31f)))
        {
            RefreshTrackList();
            ResetShuffleBag();
            _tracksScrollPosition = Vector2.zero;
            _status = T("Библиотека обновлена · ") + _trackFiles.Length + T(" файлов");
        }

        GUILayout.EndHorizontal();
    }

    private void DrawTabs()
    {
        GUILayout.BeginHorizontal();
        DrawTabButton(T("ТРЕКИ"), PanelTab.Tracks);
        DrawTabButton(T("ПЛЕЙЛИСТЫ"), PanelTab.Playlists);
        DrawTabButton(T("ДВОЙНЫЕ"), PanelTab.DualPlaylists);
        DrawTabButton(T("НАСТРОЙКИ"), PanelTab.Settings);
        GUILayout.EndHorizontal();
    }

    private void DrawTabButton(string label, PanelTab tab)
    {
        // A tab is drawn highlighted when it matches _activePanelTab. A click only changes that
        // field, and the next repaint draws the new tab body.
        GUIStyle style = _activePanelTab == tab ? _uiActiveTabStyle : _uiTabStyle;
        if (GUILayout.Button(label, style, GUILayout.Height(34f), GUILayout.ExpandWidth(true)))
        {
            _activePanelTab = tab;
        }
    }

    // GUILayout.BeginScrollView defaults to both axes even when only a vertical scrollbar is
    // configured. Keep X pinned through the next layout pass to avoid control/layout mismatches.
    private Vector2 BeginVerticalOnlyScrollView(Vector2 position, params GUILayoutOption[] options)
    {
        // Passing GUIStyle.none as the horizontal scrollbar style means no horizontal bar is
        // drawn, and alwaysShowVertical keeps the vertical bar visible even when the content fits.
        // With no skin, the vertical bar also falls back to GUIStyle.none.
        position.x = 0f;
        GUIStyle scrollbar = GUI.skin != null ? GUI.skin.verticalScrollbar : GUIStyle.none;
        Vector2 updated = GUILayout.BeginScrollView(
            position,
            false,
            true,
            GUIStyle.none,
            scrollbar,
            options);
        updated.x = 0f;
        return updated;
    }

    private void DrawTracksTab()
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(T("БИБЛИОТЕКА"), _uiSectionStyle);
        GUILayout.FlexibleSpace();
        // A null _trackFiles is counted as 0 here, so the header still draws before the library
        // has been scanned.
        GUILayout.Label(T("Аудиофайлов: ") + (_trackFiles == null ? 0 : _trackFiles.Length), _uiMutedStyle);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        // Any edit to the text, including a change of case under the ordinal comparison, clears
        // _visibleTrackCacheQuery before GetVisibleTrackCache is called further down.
        string previousSearch = _librarySearch;
        _librarySearch = GUILayout.TextField(_librarySearch, _uiTextFieldStyle, GUILayout.Height(29f));
        if (!string.Equals(previousSearch, _librarySearch, StringComparison.Ordinal))
        {
            _visibleTrackCacheQuery = null;
        }
        // Clearing the search also resets the scroll, because the full list is longer and the old
        // offset would land somewhere arbitrary.
        if (GUILayout.Button("×", _uiButtonStyle, GUILayout.Width(32f), GUILayout.Height(29f)))
        {
            _librarySearch = "";
            _visibleTrackCacheQuery = null;
            _tracksScrollPosition = Vector2.zero;
        }
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label(T("Цель:"), _uiMutedStyle, GUILayout.Width(38f));
        GUILayout.Label(GetEditingTargetDisplayName(), _uiBadgeStyle);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        // The dual-playlist track list is used only while editing a dual playlist that
        // FindDualPlaylist can still find. Otherwise the active normal playlist is the target.
        List<string> targetTracks = _editingDualPlaylist && FindDualPlaylist(_activeDualPlaylistName) != null
            ? GetDualEditingTracks()
            : GetActivePlaylistTracks();
        // The assigned set is built once per draw from the target list, so each row's membership
        // check is a lookup rather than a scan of the list.
        HashSet<string> assignedTracks = GetActiveAssignedTrackSet(targetTracks);

        List<string> visibleTracks = GetVisibleTrackCache();
        GUILayout.BeginVertical(_uiCardStyle, GUILayout.ExpandHeight(true));
        _tracksScrollPosition = BeginVerticalOnlyScrollView(_tracksScrollPosition, GUILayout.ExpandHeight(true));

        // An empty filtered list means either no files at all or no search match, and the first
        // label picks its message on that basis.
        if (visibleTracks.Count == 0)
        {
            GUILayout.Space(18);
            GUILayout.Label(_trackFiles == null || _trackFiles.Length == 0 ? T("Папка Tracks пуста") : T("Ничего не найдено"), _uiSectionStyle);
            GUILayout.Label(T("Добавь WAV PCM или MP3 в Tracks и нажми ↻."), _uiMutedStyle);
        }
        else
        {
            // Only the rows inside the viewport are drawn, and spacers above and below stand in
            // for the rest so the scroll height stays right. With LibraryRowHeight 52, scroll y 520
            // gives first = 10. Clamping to Count makes visibleCount 0 if the list shrank below the
            // scroll position.
            int first = Mathf.Clamp(Mathf.FloorToInt(_tracksScrollPosition.y / LibraryRowHeight), 0, visibleTracks.Count);
            float viewportHeight = Mathf.Max(220f, _window.height - 170f);
            // Viewport height is the window height minus 170, but never below 220. A 600-high
            // window gives 430, which is 9 rows of 52 plus 2 extra for the rows cut off at the top
            // and bottom edges.
            int visibleCount = Mathf.Min(visibleTracks.Count - first, Mathf.CeilToInt(viewportHeight / LibraryRowHeight) + 2);
            // The spacer above stands in for rows first times LibraryRowHeight, so the visible
            // rows sit where the scroll offset expects them.
            if (first > 0)
            {
                GUILayout.Space(first * LibraryRowHeight);
            }

            int last = first + visibleCount;
            for (int i = first; i < last; i++)
            {
                // Each row is forced to LibraryRowHeight so its real height matches the spacer
                // maths. Without that, spacers and rows would drift apart as you scroll.
                GUILayout.BeginVertical(GUILayout.Height(LibraryRowHeight));
                DrawLibraryTrackRow(visibleTracks[i], assignedTracks.Contains(visibleTracks[i]));
                GUILayout.EndVertical();
            }

            // Example: with 100 tracks, first 10 and visibleCount 11, last is 21 and the spacer
            // below covers 79 rows, or 4108 pixels.
            int remainingCount = visibleTracks.Count - last;
            if (remainingCount > 0)
            {
                GUILayout.Space(remainingCount * LibraryRowHeight);
            }
        }
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
    }

    private void DrawLibraryTrackRow(string track, bool isInPlaylist)
    {
        // A row counts as selected when its path matches the selected track, ignoring case.
        bool selected = string.Equals(track, _selectedTrack.Value, StringComparison.OrdinalIgnoreCase);
        GUILayout.BeginHorizontal(selected ? _uiCardStyle : _uiPanelStyle, GUILayout.Height(42f));

        // The play button sends the full path to SelectTrackFromFolder.
        if (GUILayout.Button("▶", _uiPlayButtonStyle, GUILayout.Width(36f), GUILayout.Height(30f)))
        {
            SelectTrackFromFolder(track);
        }

        GUILayout.BeginVertical();
        GUILayout.FlexibleSpace();
        // The tooltip holds the track's path relative to the library from GetRelativeTrackPath,
        // and the visible label shows only the bare file name.
        GUILayout.Label(new GUIContent(Path.GetFileNameWithoutExtension(track), GetRelativeTrackPath(track)), selected ? _uiSelectedTrackStyle : _uiTrackStyle, GUILayout.ExpandWidth(true), GUILayout.Height(19f));
        // The format tag is the extension without its dot, in upper case. For example "song.mp3"
        // shows "MP3", and a file with no extension shows an empty label.
        GUILayout.Label(Path.GetExtension(track).TrimStart('.').ToUpperInvariant(), _uiMutedStyle, GUILayout.Height(13f));
        GUILayout.FlexibleSpace();
        GUILayout.EndVertical();

        GUILayout.FlexibleSpace();

        // Only one right-hand element is shown, checked in this order: the playing badge, the
        // whole-library note when the all-tracks playlist is the target, the in-list badge, and
        // otherwise a "+" button that adds the track.
        if (selected)
        {
            GUILayout.Label(T("ИГРАЕТ"), _uiBadgeStyle, GUILayout.Width(65f), GUILayout.Height(22f));
        }
        else if (!_editingDualPlaylist && string.Equals(_activePlaylistName, AllTracksPlaylistName, StringComparison.OrdinalIgnoreCase))
        {
            GUILayout.Label(T("ВСЯ БИБЛИОТЕКА"), _uiMutedStyle, GUILayout.Width(94f));
        }
        else if (isInPlaylist)
        {
            GUILayout.Label(T("✓ В СПИСКЕ"), _uiBadgeStyle, GUILayout.Width(78f), GUILayout.Height(22f));
        }
        else if (GUILayout.Button("+", _uiButtonStyle, GUILayout.Width(34f), GUILayout.Height(30f)))
        {
            AddTrackToActivePlaylist(track);
        }

        GUILayout.EndHorizontal();
        GUILayout.Space(3f);
    }

    private void DrawPlaylistsTab()
    {
        // Names are read once per draw, and the same array feeds both the count in the header and
        // the list of buttons.
        string[] names = GetPlaylistNames();

        GUILayout.BeginHorizontal();
        GUILayout.Label(T("ПЛЕЙЛИСТЫ"), _uiSectionStyle);
        GUILayout.FlexibleSpace();
        GUILayout.Label(names.Length + T(" списков"), _uiMutedStyle);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        _newPlaylistName = GUILayout.TextField(_newPlaylistName, _uiTextFieldStyle, GUILayout.Height(29f));
        // The typed name goes to CreatePlaylist as it is. Then the field is cleared and the name
        // list scrolls back to the top.
        if (GUILayout.Button("+", _uiAccentButtonStyle, GUILayout.Width(38f), GUILayout.Height(29f)))
        {
            CreatePlaylist(_newPlaylistName);
            _newPlaylistName = "";
            _playlistNamesScrollPosition = Vector2.zero;
        }
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();

        GUILayout.BeginVertical(_uiCardStyle, GUILayout.Width(190f), GUILayout.ExpandHeight(true));
        _playlistNamesScrollPosition = BeginVerticalOnlyScrollView(_playlistNamesScrollPosition, GUILayout.ExpandHeight(true));
        foreach (string name in names)
        {
            PlaylistDefinition playlist = FindPlaylist(name);
            // The all-tracks entry shows the size of the library, since it has no stored track
            // list. Other playlists show their stored count, or 0 when the playlist or its list is
            // missing.
            int count = string.Equals(name, AllTracksPlaylistName, StringComparison.OrdinalIgnoreCase)
                ? (_trackFiles == null ? 0 : _trackFiles.Length)
                : (playlist != null && playlist.Tracks != null ? playlist.Tracks.Count : 0);
            bool active = string.Equals(name, _activePlaylistName, StringComparison.OrdinalIgnoreCase);
            if (GUILayout.Button(GetPlaylistDisplayName(name) + " · " + count, active ? _uiActiveTabStyle : _uiButtonStyle, GUILayout.Height(34f), GUILayout.ExpandWidth(true)))
            {
                // Switching playlists resets the track list's scroll, because the old offset
                // belongs to a different list.
                SetActivePlaylist(name);
                _playlistTracksScrollPosition = Vector2.zero;
            }
        }
        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        GUILayout.BeginVertical(_uiCardStyle, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        GUILayout.Label(GetPlaylistDisplayName(_activePlaylistName), _uiSectionStyle, GUILayout.Height(22f));
        List<string> normalPlaylistTracks = GetNormalPlaylistTracks();
        GUILayout.Label(T("Треков в плейлисте: ") + normalPlaylistTracks.Count + T(" · ПКМ по треку — убрать"), _uiMutedStyle, GUILayout.Height(15f));

        // Rename and delete are offered only for real playlists. The all-tracks entry gets a plain
        // label in their place.
        if (!string.Equals(_activePlaylistName, AllTracksPlaylistName, StringComparison.OrdinalIgnoreCase))
        {
            _renamePlaylistName = GUILayout.TextField(_renamePlaylistName, _uiTextFieldStyle, GUILayout.Height(27f));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(T("Имя"), _uiButtonStyle, GUILayout.Height(27f)))
            {
                RenameActivePlaylist(_renamePlaylistName);
            }
            if (GUILayout.Button(T("Удалить"), _uiDangerButtonStyle, GUILayout.Width(72f), GUILayout.Height(27f)))
            {
                DeleteActivePlaylist();
            }
            GUILayout.EndHorizontal();
        }
        else
        {
            GUILayout.Label(T("Вся библиотека"), _uiMutedStyle, GUILayout.Height(18f));
        }

        // An empty Box in the divider style, one pixel high and as wide as the card, draws the
        // line between the controls and the track list.
        GUILayout.Box("", _uiDividerStyle, GUILayout.Height(1f), GUILayout.ExpandWidth(true));
        _playlistTracksScrollPosition = BeginVerticalOnlyScrollView(_playlistTracksScrollPosition, GUILayout.ExpandHeight(true));

        if (normalPlaylistTracks.Count == 0)
        {
            GUILayout.Label(T("Плейлист пуст — добавь треки во вкладке «Треки»."), _uiMutedStyle);
        }
        else
        {
            foreach (string track in normalPlaylistTracks)
            {
                // Removal is allowed only outside the all-tracks playlist, where there is no
                // stored list to remove from.
                DrawPlaylistTrackRow(track, !string.Equals(_activePlaylistName, AllTracksPlaylistName, StringComparison.OrdinalIgnoreCase));
            }
        }

        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
    }

    private void DrawPlaylistTrackRow(string track, bool canRemove)
    {
        bool selected = string.Equals(track, _selectedTrack.Value, StringComparison.OrdinalIgnoreCase);
        // The row reserves a 32-pixel-high rect through layout, and then the box, button and label
        // are placed inside it with absolute GUI calls.
        Rect row = GUILayoutUtility.GetRect(1f, 32f, GUILayout.ExpandWidth(true));
        GUI.Box(row, GUIContent.none, selected ? _uiSelectedTrackStyle : _uiTrackStyle);

        Event current = Event.current;
        // Either a right mouse-down or a context-click event inside the row removes the track.
        // Use() consumes the event so nothing beneath reacts to it, and the early return skips the
        // rest of the row in that pass.
        if (canRemove && current != null && ((current.type == EventType.MouseDown && current.button == 1) || current.type == EventType.ContextClick) && row.Contains(current.mousePosition))
        {
            current.Use();
            RemoveTrackFromNormalPlaylist(track);
            return;
        }

        // The play button is a 28-pixel square inset by 2 pixels, which fits inside the 32-pixel
        // row.
        if (GUI.Button(new Rect(row.x + 2f, row.y + 2f, 28f, 28f), "▶", _uiPlayButtonStyle))
        {
            SelectTrackFromFolder(track);
        }

        // The label starts after the button and is never narrower than 20 pixels. For example, a
        // row 300 wide gives a label 258 wide.
        Rect labelRect = new Rect(row.x + 36f, row.y + 2f, Mathf.Max(20f, row.width - 42f), 28f);
        GUIStyle label = selected ? _uiSelectedTrackStyle : _uiBodyStyle;
        // The removal hint only appears as a tooltip when the row can actually be removed.
        GUI.Label(labelRect, new GUIContent(Path.GetFileNameWithoutExtension(track), canRemove ? T("ПКМ — убрать аудиофайл из этого плейлиста (файл останется на диске)") : ""), label);
        // Leaves a 2-pixel layout gap after each row so neighbouring rows do not touch.
        GUILayout.Space(2f);
    }
}
