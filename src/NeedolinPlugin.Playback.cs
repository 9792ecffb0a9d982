/*
 * Loads WAV or MP3 files from the Tracks folder into an AudioClip through UnityWebRequest, plays
 * it on the plugin's own AudioSource, and stops the other music sources while replacement is on.
 * LoadTrackRoutine and the shuffle advance routine both decode through DecodeAudioClipRoutine.
 * Each then moves the new clip into _loadedClip, destroys the clip it replaced, and arms a check
 * five frames later that VerifyPlayback runs from Update. Update compares config values with the
 * values it last saw, so hotkeys, shuffle flags and the enabled flag are each acted on once per
 * change. OnGUI and SetMenuVisible draw a modal window that swallows input and saves and restores
 * the cursor state.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Needolin
{
    public sealed partial class NeedolinPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Plays the next shuffle track when the current clip ends, decoding it ahead of time so
        /// the switch is immediate. The work is abandoned whenever _playbackGeneration changes,
        /// shuffle or replacement is switched off, or the source is playing a different clip. The
        /// preload window is half the remaining time, clamped to 1–15 s. For 20 s left, the window
        /// is min(15, max(1, 10)) = 10, so decoding starts 10 s before the end. For 60 s left the
        /// window is 15 s. For 1 s left the window is 1 s, so decoding starts at once.
        /// </summary>
        private IEnumerator ShuffleAdvanceRoutine(AudioClip playingClip, int generation, float remainingSeconds)
        {
            float deadline = Time.realtimeSinceStartup + remainingSeconds;
            float preloadWindow = Mathf.Min(15f, Mathf.Max(1f, remainingSeconds * 0.5f));
            float preloadAt = deadline - preloadWindow;
 
            while (Time.realtimeSinceStartup < preloadAt)
            {
                if (generation != _playbackGeneration || !IsShufflePlaybackActive() || !_enabled.Value || _musicSource == null || _musicSource.clip != playingClip)
                    yield break;
                // While the listener is paused, the deadline is pushed back by each real frame's
                // length, so paused time does not count toward the end of the track.
                if (AudioListener.pause) deadline += Time.unscaledDeltaTime;
                yield return null;
            }

            if (generation != _playbackGeneration || !IsShufflePlaybackActive() || !_enabled.Value || _musicSource == null || _musicSource.clip != playingClip)
                yield break;

            // An empty result means no track is available, so the routine clears its own handle
            // and stops instead of re-arming.
            string nextTrack = PickNextShuffleTrack();
            if (string.IsNullOrEmpty(nextTrack))
            {
                _status = T("Случайный плейлист завершён: в Tracks нет доступных треков.");
                _shuffleAdvanceCoroutine = null;
                yield break;
            }

            AudioClip nextClip = null;
            string decodeError = null;
            // Decoding runs across frames while the current clip keeps playing; the callback
            // copies the clip and error into these locals.
            yield return DecodeAudioClipRoutine(nextTrack, GetAudioTypeForPath(nextTrack), (clip, error) =>
            {
                nextClip = clip;
                decodeError = error;
            });

            // Decoding yielded for several frames, so the state is checked again. A clip preloaded
            // for playback that has since moved on belongs to no one, so it is destroyed here.
            if (generation != _playbackGeneration || !IsShufflePlaybackActive() || !_enabled.Value || _musicSource == null || _musicSource.clip != playingClip)
            {
                if (nextClip != null) Destroy(nextClip);
                yield break;
            }

            // Waits out the rest of the current track with the same abort checks. Any abort
            // destroys the preloaded clip.
            while (Time.realtimeSinceStartup < deadline)
            {
                if (generation != _playbackGeneration || !IsShufflePlaybackActive() || !_enabled.Value || _musicSource == null || _musicSource.clip != playingClip)
                {
                    if (nextClip != null) Destroy(nextClip);
                    yield break;
                }
 
                if (AudioListener.pause) deadline += Time.unscaledDeltaTime;
                yield return null;
            }

            // The handle is cleared before the handoff, so the timer slot no longer points at this
            // finishing coroutine.
            _shuffleAdvanceCoroutine = null;
            // If preloading failed, the normal load path is used instead; it decodes the file
            // again and sets its own status on failure.
            if (!IsUsableClip(nextClip))
            {
                if (nextClip != null) Destroy(nextClip);
                Logger.LogWarning("Could not preload next shuffle track; falling back to regular loading: " + nextTrack + " | " + (decodeError ?? "empty AudioClip"));
                StartCoroutine(LoadTrackRoutine(nextTrack));
                yield break;
            }

            nextClip.name = "Needolin_UserTrack_" + Path.GetFileName(nextTrack);
            // The old clip is kept until the new one is on the source, and is destroyed only at
            // the end, so the source never holds a destroyed clip.
            AudioClip oldClip = _loadedClip;
            _loadedClip = nextClip;
            _musicSource.Stop();
            _musicSource.clip = nextClip;
            // Looping stays off in shuffle, because the next advance timer replaces the clip when
            // it ends.
            _musicSource.loop = false;
            _musicSource.volume = _volume.Value;
            _musicSource.time = 0f;
            _musicSource.Play(0);
            _selectedTrack.Value = nextTrack;
            _randomFromFolder.Value = false;
            SaveConfigNow();
            // VerifyPlayback, called from Update, checks five frames later that the source
            // actually started.
            _verifyPlaybackAtFrame = Time.frameCount + 5;
            Logger.LogInfo("Shuffle track preloaded and started: " + nextTrack + " | length=" + nextClip.length + "s");

            if (oldClip != null && oldClip != nextClip)
                Destroy(oldClip);
            // Re-arms the advance for the new clip, so shuffle continues track after track.
            StartShuffleAdvanceTimer(nextClip, false);
        }


        /// <summary>
        /// The extension comparison ignores case, so "song.WAV" matches as well as "song.wav".
        /// </summary>
        private static bool IsWavFile(string path)
        {
            return string.Equals(Path.GetExtension(path), ".wav", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMp3File(string path)
        {
            return string.Equals(Path.GetExtension(path), ".mp3", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSupportedFile(string path)
        {
            return IsWavFile(path) || IsMp3File(path);
        }

        /// <summary>
        /// Any path that is not .mp3 is decoded as WAV.
        /// </summary>
        private static AudioType GetAudioTypeForPath(string path)
        {
            return IsMp3File(path) ? AudioType.MPEG : AudioType.WAV;
        }

        private static string GetAudioFormatLabel(string path)
        {
            return IsMp3File(path) ? "MP3" : "WAV PCM";
        }

        /// <summary>
        /// A clip counts as playable only when its data is fully loaded and samples, channels,
        /// frequency and length are all positive. Null is rejected.
        /// </summary>
        private static bool IsUsableClip(AudioClip clip)
        {
            return clip != null &&
                   clip.loadState == AudioDataLoadState.Loaded &&
                   clip.samples > 0 &&
                   clip.channels > 0 &&
                   clip.frequency > 0 &&
                   clip.length > 0f;
        }

        /// <summary>
        /// A C# iterator cannot yield inside a try that has a catch, so this wrapper steps the
        /// implementation by hand and catches exceptions from each MoveNext. On failure it clears
        /// _loading so the guard in the implementation does not block every later load. Yielded
        /// values, including the nested decode routine, are passed on to Unity unchanged.
        /// </summary>
        private IEnumerator LoadTrackRoutine(string requestedPath)
        {
            IEnumerator implementation = LoadTrackRoutineImpl(requestedPath);
            while (true)
            {
                object yielded = null;
                bool moveNext = false;
                Exception failure = null;
                try
                {
                    moveNext = implementation.MoveNext();
                    if (moveNext)
                    {
                        yielded = implementation.Current;
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }

                if (failure != null)
                {
                    _loading = false;
                    _status = T("Ошибка загрузки аудио: ") + failure.GetType().Name + ": " + failure.Message;
                    Logger.LogError(_status + "\n" + failure.StackTrace);
                    yield break;
                }

                if (!moveNext)
                {
                    yield break;
                }

                yield return yielded;
            }
        }

        private IEnumerator LoadTrackRoutineImpl(string requestedPath)
        {
            // Only one load runs at a time. A request made while another is in flight is dropped
            // without a status change.
            if (_loading)
            {
                yield break;
            }
 
            _loading = true;
 
            // The advance timer is stopped first, so a pending shuffle swap cannot replace the
            // clip during this load.
            StopShuffleAdvanceTimer();
            _status = T("Загрузка аудио…");
 
            string path;
            try
            {
                // Surrounding whitespace and then double quotes are removed, so a pasted value
                // such as  "song.wav"  becomes song.wav before it is resolved to a full path.
                // Invalid path characters throw here and are reported as status.
                path = Path.GetFullPath(requestedPath.Trim().Trim('"'));
            }
            catch (Exception ex)
            {
                _status = T("Неверный путь: ") + ex.Message;
                _loading = false;
                yield break;
            }
 
            if (!File.Exists(path))
            {
                _status = T("Аудиофайл не найден: ") + path;
                _loading = false;
                yield break;
            }
 
            // Only files under the Tracks folder are accepted, whatever path was typed in.
            if (!IsPathInsideTracks(path))
            {
                _status = T("Выберите WAV- или MP3-файл из папки Tracks.");
                Logger.LogWarning("Rejected audio file outside Tracks folder: " + path);
                _loading = false;
                yield break;
            }
 
            if (!IsSupportedFile(path))
            {
                _status = T("Поддерживаются WAV (PCM) и MP3.");
                Logger.LogWarning("Rejected unsupported audio file: " + path);
                _loading = false;
                yield break;
            }
 
            AudioClip newClip = null;
            string decodeError = null;
 
            yield return DecodeAudioClipRoutine(path, GetAudioTypeForPath(path), (clip, error) =>
            {
                newClip = clip;
                decodeError = error;
            });
 
            // An unusable clip is destroyed. The status picks a message by format and appends the
            // decode error, or a fallback text when there is none.
            if (!IsUsableClip(newClip))
            {
                if (newClip != null)
                    Destroy(newClip);
 
                _status = ((IsMp3File(path)) ? T("Не удалось декодировать MP3. Проверьте файл и попробуйте другой MP3. ") : T("Не удалось декодировать WAV. Нужен обычный WAV PCM (16-bit или 24-bit). ")) + (decodeError ?? T("AudioClip пустой."));
                Logger.LogError(_status + " | Source=" + path);
                _loading = false;
                yield break;
            }
 
            newClip.name = "Needolin_UserTrack_" + Path.GetFileName(path);
            AudioClip oldClip = _loadedClip;
            _loadedClip = newClip;
 
            _musicObject.SetActive(true);
            _musicSource.enabled = true;
            _musicSource.mute = false;
            _musicSource.Stop();
            _musicSource.clip = null;
            _musicSource.clip = newClip;
            // Looping follows the setting except during shuffle, where the advance timer moves to
            // the next track instead.
            _musicSource.loop = _loop.Value && !IsShufflePlaybackActive();
            _musicSource.volume = _volume.Value;
            // Priority 0 is Unity's highest priority, and a spatialBlend of 0 makes the sound
            // fully 2D so it does not fade with distance.
            _musicSource.priority = 0;
            _musicSource.spatialBlend = 0f;
            // _customReady lets Update and the suppression scan treat the custom clip as available
            // even while replacement is disabled.
            _customReady = true;
            _selectedTrack.Value = path;
            _randomFromFolder.Value = false;
            SaveConfigNow();
 
            // When replacement is off, the clip stays loaded but silent; Update starts it when the
            // enabled flag flips on.
            if (_enabled.Value)
            {
                _musicSource.time = 0f;
                _musicSource.Play();
                StartShuffleAdvanceTimer(newClip, false);
                _verifyPlaybackAtFrame = Time.frameCount + 5;
            }
            else
            {
                _status = T("Аудиофайл загружен. Замена музыки выключена.");
            }
 
            // The previous clip is destroyed only after the source has been given the new one.
            if (oldClip != null && oldClip != newClip)
            {
                Destroy(oldClip);
            }
 
            // This status is temporary; VerifyPlayback replaces it once it confirms the source is
            // playing.
            if (_enabled.Value)
            {
                _status = T("Аудиофайл загружен, проверяю воспроизведение…");
            }
            Logger.LogInfo("Loaded " + GetAudioFormatLabel(path) + ": " + path + " | length=" + newClip.length + "s | frequency=" + newClip.frequency + " | channels=" + newClip.channels + " | samples=" + newClip.samples + " | loadState=" + newClip.loadState + " | loadType=" + newClip.loadType);
            _loading = false;
        }


        /// <summary>
        /// Decodes one file into an AudioClip and reports the result through the completed
        /// callback. The clip can be non-null yet unusable with an error set, so callers check
        /// IsUsableClip and destroy rejected clips themselves.
        /// </summary>
        private IEnumerator DecodeAudioClipRoutine(string inputPath, AudioType audioType, Action<AudioClip, string> completed)
        {
            AudioClip clip = null;
            string error = null;
 
            string uri;
            try
            {
                // UnityWebRequest reads local files through a file: URI, which is built from the
                // absolute path.
                uri = new Uri(Path.GetFullPath(inputPath), UriKind.Absolute).AbsoluteUri;
            }
            catch (Exception ex)
            {
                completed(null, T("Неверный URL файла: ") + ex.Message);
                yield break;
            }

            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(uri, audioType))
            {
                // The request times out after 120 seconds.
                request.timeout = 120;
                DownloadHandlerAudioClip audioClipHandler = request.downloadHandler as DownloadHandlerAudioClip;
                if (audioClipHandler != null)
                {
                    // With compression and streaming off, the whole file is decoded into memory,
                    // so length and samples are known once loading finishes.
                    audioClipHandler.compressed = false;
                    audioClipHandler.streamAudio = false;
                }
 
                yield return request.SendWebRequest();
 
                ulong downloadedBytes = request.downloadedBytes;
                if (request.result != UnityWebRequest.Result.Success)
                {
                    error = "UnityWebRequest: " + request.error + " (bytes=" + downloadedBytes + ")";
                }
                else
                {
                try
                {
                    // Reads the clip from the handler first and falls back to
                    // DownloadHandlerAudioClip.GetContent if that returns null.
                    clip = audioClipHandler != null ? audioClipHandler.audioClip : null;
                    if (clip == null)
                    {
                        clip = DownloadHandlerAudioClip.GetContent(request);
                    }
                }
                catch (Exception ex)
                {
                    error = T("Не удалось получить AudioClip: ") + ex.GetType().Name + ": " + ex.Message;
                }

                if (clip != null)
                {
                    try
                    {
                        if (clip.loadState == AudioDataLoadState.Unloaded)
                        {
                            clip.LoadAudioData();
                        }
                    }
                    catch (Exception ex)
                    {
                        error = "LoadAudioData: " + ex.GetType().Name + ": " + ex.Message;
                    }

                    // Waits up to 900 frames while the clip is loading, then up to 120 frames for
                    // samples to appear. Both loops share one counter. If loading took 50 frames,
                    // the counter is 50 and the second loop can run for only 70 more frames; if
                    // loading took 120 or more, the second loop does not run.
                    int waitFrames = 0;
                    while (clip.loadState == AudioDataLoadState.Loading && waitFrames++ < 900)
                    {
                        yield return null;
                    }

                    while (clip.samples <= 0 && clip.loadState != AudioDataLoadState.Failed && waitFrames++ < 120)
                    {
                        yield return null;
                    }

                    // Records why the clip is unusable but still returns it, so the caller can log
                    // the details and destroy it.
                    if (!IsUsableClip(clip))
                    {
                        error = T("Пустой AudioClip: bytes=") + downloadedBytes + ", samples=" + clip.samples + ", channels=" + clip.channels + ", frequency=" + clip.frequency + ", length=" + clip.length + ", loadState=" + clip.loadState;
                    }
                    else
                    {
                        Logger.LogInfo("Decoded audio: " + Path.GetFileName(inputPath) + " | bytes=" + downloadedBytes + " | length=" + clip.length + "s | samples=" + clip.samples + " | channels=" + clip.channels + " | frequency=" + clip.frequency + " | loadState=" + clip.loadState + " | loadType=" + clip.loadType);
                    }
                }
                else if (string.IsNullOrEmpty(error))
                {
                    error = T("DownloadHandlerAudioClip вернул null (bytes=") + downloadedBytes + ").";
                }
                }
            }
 
            completed(clip, error);
        }

        /// <summary>
        /// Runs once per frame. The order matters: the hotkey can flip _enabled, and the
        /// enabled-state check further down acts on that change in the same frame.
        /// </summary>
        private void Update()
        {
            PollGameLanguage();
 
            VerifyPlayback();
            // Saves the config once the debounce deadline has passed.
            if (_configSavePending && Time.unscaledTime >= _configSaveDeadline)
            {
                SaveConfigNow();
            }
 
            if (_toggleReplacementKey != null && _toggleReplacementKey.Value.IsDown())
            {
                _enabled.Value = !_enabled.Value;
                SaveConfigNow();
                _status = _enabled.Value ? T("Замена фоновой музыки включена.") : T("Замена фоновой музыки выключена.");
                Logger.LogInfo("Music replacement toggled by hotkey: " + (_enabled.Value ? "ON" : "OFF"));
            }
            if (_openMenuKey != null && _openMenuKey.Value.IsDown())
            {
                SetMenuVisible(!_showWindow);
            }
 
            if (_showWindow)
            {
                // If the window is showing without a saved cursor state, it is centred and the
                // cursor state is saved once, just as SetMenuVisible does.
                if (!_cursorCaptured)
                {
                    _window.x = Mathf.Max(0f, (Screen.width - _window.width) * 0.5f);
                    _window.y = Mathf.Max(0f, (Screen.height - _window.height) * 0.5f);
                    _previousCursorLock = Cursor.lockState;
                    _previousCursorVisible = Cursor.visible;
                    _cursorCaptured = true;
                }
                // Input axes are reset and the cursor is unlocked every frame, so the game cannot
                // move or grab the cursor while the menu is open.
                Input.ResetInputAxes();
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
 
            UpdateDualCombatContext(false, false);
            // A change to the shuffle setting, from the menu or the config file, is handled once
            // here. In dual playlist mode this branch only saves, and the dual toggle is handled
            // below.
            if (_lastShufflePlaybackState != _shufflePlayback.Value)
            {
                _lastShufflePlaybackState = _shufflePlayback.Value;
                SaveConfigNow();
                if (!IsDualPlaylistModeActive())
                {
                    // Clearing the bag and its signature makes the next pick build a fresh cycle.
                    _shuffleBag.Clear();
                    _shuffleBagSignature = "";
                    if (_shufflePlayback.Value)
                    {
                        _lastShuffleTrack = _selectedTrack.Value;
                        _status = T("Случайный плейлист включён: треки идут в случайном порядке без повторов до конца цикла.");
                    }
                    else
                    {
                        _status = T("Случайный плейлист выключен.");
                    }
                    // If a clip is already playing, the advance timer is armed for it; if shuffle
                    // is off, the timer stops and looping returns to the setting.
                    if (IsShufflePlaybackActive() && _musicSource != null && _musicSource.isPlaying && _loadedClip != null)
                        StartShuffleAdvanceTimer(_loadedClip, true);
                    else if (!IsShufflePlaybackActive())
                    {
                        StopShuffleAdvanceTimer();
                        if (_musicSource != null) _musicSource.loop = _loop.Value;
                    }
                }
            }
 
            // In dual playlist mode, turning shuffle on switches to a new random track
            // immediately.
            if (_lastDualShufflePlaybackState != _dualShufflePlayback.Value)
            {
                _lastDualShufflePlaybackState = _dualShufflePlayback.Value;
                SaveConfigNow();
                if (IsDualPlaylistModeActive())
                {
                    ResetShuffleBag();
                    if (_dualShufflePlayback.Value)
                    {
                        string nextTrack = PickNextShuffleTrack();
                        if (!string.IsNullOrEmpty(nextTrack))
                        {
                            SelectTrackFromFolder(nextTrack);
                        }
                        _status = T("Случайный порядок двойного плейлиста включён.");
                    }
                    else
                    {
                        StopShuffleAdvanceTimer();
                        if (_musicSource != null) _musicSource.loop = _loop.Value;
                        _status = T("Случайный порядок двойного плейлиста выключен.");
                    }
                }
            }

            // Volume and loop are re-applied every frame, so changes take effect at once; loop is
            // forced off while shuffle is active.
            if (_musicSource != null)
            {
                _musicSource.volume = _volume.Value;
                _musicSource.loop = _loop.Value && !IsShufflePlaybackActive();
            }

            // Acts once per change of the enabled flag. Turning it off stops the custom source and
            // restarts the game's music sources. Turning it on restarts the loaded clip and its
            // shuffle timer.
            if (_lastEnabledState != _enabled.Value)
            {
                _lastEnabledState = _enabled.Value;
                if (!_enabled.Value)
                {
                    StopShuffleAdvanceTimer();
                    if (_musicSource != null)
                        _musicSource.Stop();
 
                    ResumeVanillaMusicSources();
                }
                else if (_customReady && _musicSource != null)
                {
                    _musicSource.Stop();
                    _musicSource.Play();
                    StartShuffleAdvanceTimer(_loadedClip, false);
                }
            }

            // Scene audio sources are rescanned every 0.5 s of unscaled time rather than every
            // frame.
            if (Time.unscaledTime >= _nextSuppressScanTime)
            {
                _nextSuppressScanTime = Time.unscaledTime + 0.5f;
                SuppressAlreadyPlayingMusicSources();
            }
        }

        /// <summary>
        /// Runs once when the frame armed by a load is reached, then disarms itself by setting -1.
        /// If the source is not playing, it retries Play once before reporting failure.
        /// </summary>
        private void VerifyPlayback()
        {
            if (_verifyPlaybackAtFrame < 0 || Time.frameCount < _verifyPlaybackAtFrame)
            {
                return;
            }
 
            _verifyPlaybackAtFrame = -1;
 
            if (!_enabled.Value || !_customReady || _musicSource == null || _loadedClip == null)
            {
                return;
            }
 
            if (!_musicSource.isPlaying)
            {
                _musicSource.Play();
                if (!_musicSource.isPlaying)
                {
                    _status = T("Файл загружен, но Unity не запустила AudioSource. Проверьте формат/кодек и LogOutput.log.");
                    Logger.LogError(_status + " Clip=" + _loadedClip.name + ", length=" + _loadedClip.length + ", samples=" + _loadedClip.samples + ", channels=" + _loadedClip.channels + ", loadState=" + _loadedClip.loadState);
                    return;
                }
            }
 
            _status = T("Играет: ") + Path.GetFileName(_selectedTrack.Value);
            Logger.LogInfo("Custom music playback verified. Clip=" + _loadedClip.name + ", length=" + _loadedClip.length + "s, channels=" + _loadedClip.channels);
        }

        /// <summary>
        /// Restarts every scene source that IsMusicSource accepts and that has a clip, skipping the
        /// plugin's own source. A failure on one source does not stop the others.
        /// </summary>
        private void ResumeVanillaMusicSources()
        {
            AudioSource[] sources;
            try
            {
                sources = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
            }
            catch
            {
                return;
            }
 
            foreach (AudioSource src in sources)
            {
                if (src == null || src == _musicSource || src.clip == null)
                    continue;
 
                try
                {
                    if (IsMusicSource(src))
                    {
                        src.Play();
                    }
                }
                catch
                {
                    // Keep restoring any remaining sources.
                }
            }
        }
 
        /// <summary>
        /// Scans only while replacement is on and a custom clip is ready or loading, so game music
        /// is silenced during a load too. Matching sources are stopped and recorded in _lastMatch,
        /// and other playing sources are logged as candidates.
        /// </summary>
        private void SuppressAlreadyPlayingMusicSources()
        {
            if (!_enabled.Value || (!_customReady && !_loading))
            {
                return;
            }

            AudioSource[] sources;
            try
            {
                sources = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
            }
            catch
            {
                return;
            }

            foreach (AudioSource src in sources)
            {
                if (src == null || src == _musicSource || !src.isPlaying)
                    continue;

                try
                {
                    if (IsMusicSource(src))
                    {
                        LogSource(src, "STOPPED_BY_SCAN");
                        _lastMatch = DescribeSource(src);
                        src.Stop();
                    }
                    else
                    {
                        LogSource(src, "CANDIDATE");
                    }
                }
                catch
                {
                    // Ignore objects that disappear while Unity is moving between scenes.
                }
            }
        }

        /// <summary>
        /// Clamps the window to the screen before drawing. On a 1920×1080 screen, width stays
        /// within 480–740. On a 400×300 screen, width becomes 380 and height 360, and y is clamped
        /// to 0 because the window is taller than the screen.
        /// </summary>
        private void OnGUI()
        {
            if (!_showWindow)
            {
                return;
            }

            EnsureUiStyles();
            float maxWindowWidth = Mathf.Max(320f, Screen.width - 20f);
            float maxWindowHeight = Mathf.Max(360f, Screen.height - 20f);
            float minWindowWidth = Mathf.Min(480f, maxWindowWidth);
            float minWindowHeight = Mathf.Min(560f, maxWindowHeight);
            _window.width = Mathf.Clamp(_window.width, minWindowWidth, Mathf.Min(740f, maxWindowWidth));
            _window.height = Mathf.Clamp(_window.height, minWindowHeight, Mathf.Min(740f, maxWindowHeight));
            _window.x = Mathf.Clamp(_window.x, 0f, Mathf.Max(0f, Screen.width - _window.width));
            _window.y = Mathf.Clamp(_window.y, 0f, Mathf.Max(0f, Screen.height - _window.height));

            Color previousGuiColor = GUI.color;
            // Darkens the whole screen with a 48% black overlay behind the window.
            GUI.color = new Color(0f, 0f, 0f, 0.48f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = previousGuiColor;

            _window = GUI.Window(17521, _window, DrawWindow, GUIContent.none, _uiWindowStyle);
            // Input events left over after the window has drawn are consumed, so they do not reach
            // other IMGUI code in the same frame.
            Event current = Event.current;
            if (current != null)
            {
                switch (current.type)
                {
                    case EventType.MouseDown:
                    case EventType.MouseUp:
                    case EventType.MouseMove:
                    case EventType.MouseDrag:
                    case EventType.KeyDown:
                    case EventType.KeyUp:
                    case EventType.ScrollWheel:
                    case EventType.DragUpdated:
                    case EventType.DragPerform:
                    case EventType.ContextClick:
                        current.Use();
                        break;
                }
            }
        }

        /// <summary>
        /// Does nothing if the visibility is unchanged, so the saved cursor state is never
        /// overwritten by the unlocked state the menu itself set.
        /// </summary>
        private void SetMenuVisible(bool visible)
        {
            if (_showWindow == visible)
            {
                return;
            }

            _showWindow = visible;
            if (visible)
            {
                _window.x = Mathf.Max(0f, (Screen.width - _window.width) * 0.5f);
                _window.y = Mathf.Max(0f, (Screen.height - _window.height) * 0.5f);
                _previousCursorLock = Cursor.lockState;
                _previousCursorVisible = Cursor.visible;
                _cursorCaptured = true;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                RestoreCursorState();
                GUI.FocusControl(null);
            }
        }

        /// <summary>
        /// Restores the cursor only if it was captured. The flag is cleared even when restoring
        /// throws, so the saved state is not applied twice.
        /// </summary>
        private void RestoreCursorState()
        {
            if (!_cursorCaptured)
            {
                return;
            }

            try
            {
                Cursor.lockState = _previousCursorLock;
                Cursor.visible = _previousCursorVisible;
            }
            catch
            {
                // Best effort only.
            }
            _cursorCaptured = false;
        }
    }
}
