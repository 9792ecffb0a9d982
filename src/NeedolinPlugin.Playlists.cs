/*
 * Manages ordinary playlists and dual playlists, whose exploration and combat sides are held in
 * _playlistStore. Each edit validates names, keeps the active, rename and editing fields in step,
 * and persists through SavePlaylistStore and, where dual mode changes, SaveConfigNow. Tracks are
 * chosen from shuffle bags built over GetActivePlaylistTracks, with the Tracks folder rescanned
 * when its listing is stale. For dual playlists, UpdateDualCombatContext polls
 * DetectCombatContext, which checks the configured mode, the scene name or active PlayMakerFSM
 * components read by reflection, and switches side when the result changes. Track changes cancel
 * the shuffle advance coroutine by bumping _playbackGeneration, and each new timer receives the
 * generation current when it starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Needolin
{
    public sealed partial class NeedolinPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Null input becomes an empty string and is trimmed into name. The rules are checked in
        /// this order and the first failure sets a translated error: not empty, at most 48
        /// characters, no invalid file-name characters or slashes, and not the reserved all-tracks
        /// name in any letter case. For example, "  Boss  " yields name "Boss" and returns true.
        /// </summary>
        bool TryValidatePlaylistName(string rawName,out string name,out string error)
        {
            name=(rawName??"").Trim();error=null;
            if(name.Length==0){error=T("Введите название плейлиста.");return false;}
            if(name.Length>48){error=T("Название должно быть не длиннее 48 символов.");return false;}
            // The invalid-character set differs between platforms, so both slash kinds are
            // rejected explicitly on every platform.
            if(name.IndexOfAny(Path.GetInvalidFileNameChars())>=0||name.Contains("/")||name.Contains("\\")){error=T("Название содержит недопустимые символы.");return false;}
            if(string.Equals(name,AllTracksPlaylistName,StringComparison.OrdinalIgnoreCase)){error=T("Это зарезервированное название.");return false;}
            return true;
        }
        /// <summary>
        /// Adds an empty ordinary playlist, makes it active and turns dual mode off so that the new
        /// list is the one actually used.
        /// </summary>
        void CreatePlaylist(string rawName)
        {string name,error;
            if(!TryValidatePlaylistName(rawName,out name,out error)){_status=error;return;}
            // The name is rejected if either kind of playlist already uses it, so that one name
            // never refers to both kinds.
            if(IsPlaylistNameKnown(name)||FindDualPlaylist(name)!=null){_status=T("Плейлист с таким названием уже существует.");return;}
            _playlistStore.Playlists.Add(new PlaylistDefinition{Name=name,Tracks=new List<string>()});
            _dualPlaylistEnabled.Value=false;
            _editingDualPlaylist=false;
            SaveConfigNow();
            _activePlaylistName=name;
            _renamePlaylistName=name;
            SavePlaylistStore();
            ResetShuffleBag();
            _status=T("Создан плейлист «")+name+T("». Добавьте в него треки из библиотеки ниже.");
        }
        /// <summary>
        /// The all-tracks list cannot be renamed. If the active name matches no stored playlist,
        /// the method returns without setting a status.
        /// </summary>
        void RenameActivePlaylist(string rawName)
        {
            if(string.Equals(_activePlaylistName,AllTracksPlaylistName,StringComparison.OrdinalIgnoreCase)){_status=T("Системный плейлист «Все треки» нельзя переименовать.");return;}
            string name,error;
            if(!TryValidatePlaylistName(rawName,out name,out error)){_status=error;return;}
            PlaylistDefinition playlist=FindPlaylist(_activePlaylistName);
            if(playlist==null){return;}
            PlaylistDefinition existing=FindPlaylist(name);
            // A match that is the playlist itself is allowed, so saving the same name again passes
            // the check.
            if((existing!=null&&existing!=playlist)||FindDualPlaylist(name)!=null){_status=T("Плейлист с таким названием уже существует.");return;}
            playlist.Name=name;
            _activePlaylistName=name;
            _renamePlaylistName=name;
            SavePlaylistStore();
            _status=T("Плейлист переименован в «")+name+"».";
        }
        /// <summary>
        /// Removes only the definition, never audio files, and falls back to the all-tracks list as
        /// the active and rename selection.
        /// </summary>
        void DeleteActivePlaylist()
        {
            if(string.Equals(_activePlaylistName,AllTracksPlaylistName,StringComparison.OrdinalIgnoreCase)){_status=T("Системный плейлист «Все треки» нельзя удалить.");return;}
            PlaylistDefinition playlist=FindPlaylist(_activePlaylistName);
            if(playlist==null){return;}
            string removedName=playlist.Name;
            _playlistStore.Playlists.Remove(playlist);
            _activePlaylistName=AllTracksPlaylistName;
            _renamePlaylistName=AllTracksPlaylistName;
            SavePlaylistStore();
            ResetShuffleBag();
            _status=T("Плейлист «")+removedName+T("» удалён. Аудиофайлы не удалялись.");
        }
        /// <summary>
        /// The scroll position resets even when the selection is then ignored, for example for an
        /// unknown name.
        /// </summary>
        void SetActivePlaylist(string name)
        {
            _playlistTracksScrollPosition=Vector2.zero;
            // Re-selecting the current name is a no-op only when dual mode and dual editing are
            // both off. Picking the same name while dual mode is on still runs the switch below
            // and leaves dual mode.
            bool ordinaryUnchanged=string.Equals(_activePlaylistName,name,StringComparison.OrdinalIgnoreCase)&&(_dualPlaylistEnabled==null||!_dualPlaylistEnabled.Value)&&!_editingDualPlaylist;
            if(!IsPlaylistNameKnown(name)||ordinaryUnchanged){return;}
            // Explicit playlist selection always means "use this playlist". If the separate
            // combat mode was enabled earlier in the list, keeping it enabled makes the
            // selected-but-normal playlist look ignored.
            _dualPlaylistEnabled.Value=false;
            _editingDualPlaylist=false;
            SaveConfigNow();
            _activePlaylistName=name;
            _renamePlaylistName=name;
            SavePlaylistStore();
            ResetShuffleBag();
            // The shuffle bag has just been reset, so the following pick comes from a bag rebuilt
            // for the new list.
            List<string> newTracks=GetActivePlaylistTracks();
            if(newTracks.Count==0){_status=T("Плейлист «")+GetPlaylistDisplayName(name)+T("» пуст. Добавьте треки из библиотеки.");return;}

            if(_shufflePlayback.Value)
            {
                string next=PickNextShuffleTrack();
                if(!string.IsNullOrEmpty(next)){SelectTrackFromFolder(next);return;}
            }
            else
            {
                // Without shuffle, a loaded track that also belongs to the new list keeps playing.
                // Otherwise the list's first track starts.
                if(!_customReady||!newTracks.Contains(_selectedTrack.Value,StringComparer.OrdinalIgnoreCase))
                {SelectTrackFromFolder(newTracks[0]);return;}

                _status=T("Выбран плейлист «")+GetPlaylistDisplayName(name)+T("». Текущий трек продолжает играть.");
            }
        }
        /// <summary>
        /// Only an existing supported file under Tracks can be added. It is stored as a path
        /// relative to Tracks, and a duplicate, compared ignoring case, is not added twice.
        /// </summary>
        void AddTrackToActivePlaylist(string path)
        {
            if(!IsPathInsideTracks(path)||!File.Exists(path)||!IsSupportedFile(path)){_status=T("Добавлять можно только WAV- или MP3-файлы из Tracks.");return;}
            string relative=GetRelativeTrackPath(path);
            if(string.IsNullOrEmpty(relative)){return;}
            // While a dual playlist is being edited, the track goes to the side chosen by
            // _dualEditCombatTracks rather than to the ordinary active playlist.
            if(_editingDualPlaylist&&FindDualPlaylist(_activeDualPlaylistName)!=null)
            {
                DualPlaylistDefinition dual=FindDualPlaylist(_activeDualPlaylistName);
                List<string> target=_dualEditCombatTracks?dual.CombatTracks:dual.ExplorationTracks;
                if(!target.Contains(relative,StringComparer.OrdinalIgnoreCase)){target.Add(relative);}
                SavePlaylistStore();
                ResetShuffleBag();
                _status=T("Добавлено в «")+dual.Name+" · "+(_dualEditCombatTracks?T("Боссы и бои"):T("Остальное"))+"».";
                // The new track starts only when dual mode is on and the edited side equals the
                // current context, and nothing is loaded or the current track is not on that side.
                // Example: editing the combat side during combat while an exploration track plays
                // starts the added track.
                if(_dualPlaylistEnabled.Value&&_dualEditCombatTracks==_isCombatContext&&(!_customReady||!GetActivePlaylistTracks().Contains(_selectedTrack.Value,StringComparer.OrdinalIgnoreCase))){SelectTrackFromFolder(path);}
                return;
            }
            // The all-tracks list is built from the folder contents, so manual additions to it are
            // refused.
            if(string.Equals(_activePlaylistName,AllTracksPlaylistName,StringComparison.OrdinalIgnoreCase)){_status=T("В «Все треки» добавлять вручную не нужно: туда входят все поддерживаемые аудиофайлы из Tracks.");return;}
            PlaylistDefinition active=FindPlaylist(_activePlaylistName);
            if(active==null){return;}
            if(!active.Tracks.Contains(relative,StringComparer.OrdinalIgnoreCase)){active.Tracks.Add(relative);}
            SavePlaylistStore();
            ResetShuffleBag();
            _status=T("Добавлено в «")+active.Name+"»: "+Path.GetFileName(path);
        }
        /// <summary>
        /// Unlike adding, there is no file-existence check, so an entry whose file has since been
        /// deleted can still be removed.
        /// </summary>
        void RemoveTrackFromActivePlaylist(string path)
        {
            string relative=GetRelativeTrackPath(path);
            if(string.IsNullOrEmpty(relative)){return;}
            if(_editingDualPlaylist&&FindDualPlaylist(_activeDualPlaylistName)!=null)
            {
                DualPlaylistDefinition dual=FindDualPlaylist(_activeDualPlaylistName);
                (_dualEditCombatTracks?dual.CombatTracks:dual.ExplorationTracks).RemoveAll(item=>string.Equals(item,relative,StringComparison.OrdinalIgnoreCase));
                SavePlaylistStore();ResetShuffleBag();
                _status=T("Трек убран из двойного плейлиста. Аудиофайл сохранён.");
                return;
            }
            PlaylistDefinition active=FindPlaylist(_activePlaylistName);
            if(active==null){return;}
            active.Tracks.RemoveAll(item=>string.Equals(item,relative,StringComparison.OrdinalIgnoreCase));
            SavePlaylistStore();
            ResetShuffleBag();
            _status=T("Трек удалён из плейлиста. Сам аудиофайл не удалён.");
        }
        /// <summary>
        /// Always targets the ordinary active playlist, even while a dual playlist is open for
        /// editing.
        /// </summary>
        void RemoveTrackFromNormalPlaylist(string path)
        {
            PlaylistDefinition active=FindPlaylist(_activePlaylistName);
            if(active==null)return;
            string relative=GetRelativeTrackPath(path);
            if(string.IsNullOrEmpty(relative))return;
            active.Tracks.RemoveAll(item=>string.Equals(item,relative,StringComparison.OrdinalIgnoreCase));
            SavePlaylistStore();ResetShuffleBag();
            _status=T("Трек удалён из обычного плейлиста. Аудиофайл не удалён.");
        }
        /// <summary>
        /// Uses the same name rules and uniqueness check as ordinary playlists. The new dual
        /// playlist becomes active and is opened on its exploration side with dual mode on.
        /// </summary>
        void CreateDualPlaylist(string rawName)
        {
            string name,error;
            if(!TryValidatePlaylistName(rawName,out name,out error)){_status=error;return;}
            if(IsPlaylistNameKnown(name)||FindDualPlaylist(name)!=null){_status=T("Плейлист с таким названием уже существует.");return;}
            _playlistStore.DualPlaylists.Add(new DualPlaylistDefinition{Name=name,ExplorationTracks=new List<string>(),CombatTracks=new List<string>()});
            _activeDualPlaylistName=name;_editingDualPlaylist=true;_renameDualPlaylistName=name;_dualEditCombatTracks=false;
            _dualPlaylistEnabled.Value=true;SavePlaylistStore();SaveConfigNow();ResetShuffleBag();
            // A forced scan picks the side for the current context straight away instead of
            // waiting for the next poll.
            UpdateDualCombatContext(true);
            _status=T("Создан двойной плейлист «")+name+T("». Заполни обе стороны.");
        }
        /// <summary>
        /// An unknown name is ignored after the scroll reset. forceRandomPick makes the scan choose
        /// a track even when the context has not changed.
        /// </summary>
        void SetActiveDualPlaylist(string name)
        {_dualTracksScrollPosition=Vector2.zero;DualPlaylistDefinition p=FindDualPlaylist(name);if(p==null)return;
            _activeDualPlaylistName=p.Name;_editingDualPlaylist=true;_renameDualPlaylistName=p.Name;
            _dualPlaylistEnabled.Value=true;SavePlaylistStore();SaveConfigNow();ResetShuffleBag();
            UpdateDualCombatContext(true,true);
            // The scan has already run, so this count reflects the list that the current context
            // resolves to.
            if(GetActivePlaylistTracks().Count==0){_status=T("В выбранной стороне двойного плейлиста пока нет аудиотреков.");return;}
            _status=T("Активен двойной плейлист «")+p.Name+"».";
        }
        /// <summary>
        /// Rejects a name taken by any ordinary playlist or by another dual playlist. Keeping its
        /// own name is allowed.
        /// </summary>
        void RenameActiveDualPlaylist(string rawName)
        {DualPlaylistDefinition p=FindDualPlaylist(_activeDualPlaylistName);if(p==null)return;string n,e;if(!TryValidatePlaylistName(rawName,out n,out e)){_status=e;return;}
            if(FindPlaylist(n)!=null||(FindDualPlaylist(n)!=null&&FindDualPlaylist(n)!=p)){_status=T("Плейлист с таким названием уже существует.");return;}
            p.Name=n;_activeDualPlaylistName=n;_renameDualPlaylistName=n;SavePlaylistStore();ResetShuffleBag();
            _status=T("Двойной плейлист переименован.");
        }
        void DeleteActiveDualPlaylist()
        {DualPlaylistDefinition p=FindDualPlaylist(_activeDualPlaylistName);if(p==null)return;string n=p.Name;
            // The first remaining dual playlist becomes the active one, or the empty string if
            // none remain.
            _playlistStore.DualPlaylists.Remove(p);_activeDualPlaylistName=_playlistStore.DualPlaylists.Count>0?_playlistStore.DualPlaylists[0].Name:"";_renameDualPlaylistName=_activeDualPlaylistName;
            // Dual mode is switched off so playback returns to the ordinary playlist.
            _editingDualPlaylist=false;_dualPlaylistEnabled.Value=false;SavePlaylistStore();SaveConfigNow();ResetShuffleBag();
            _status=T("Двойной плейлист «")+n+T("» удалён. Файлы не удалялись.");
        }
        /// <summary>
        /// Choosing the side already being edited does nothing. Otherwise the list scroll resets
        /// for the other side.
        /// </summary>
        void SetDualEditingSide(bool combat)
        {if(_dualEditCombatTracks==combat)return;_dualEditCombatTracks=combat;_dualTracksScrollPosition=Vector2.zero;SavePlaylistStore();}
        /// <summary>
        /// Does nothing if dual mode is already off.
        /// </summary>
        void DisableDualPlaylistMode()
        {if(!_dualPlaylistEnabled.Value)return;_dualPlaylistEnabled.Value=false;SaveConfigNow();ResetShuffleBag();
            List<string> tracks=GetActivePlaylistTracks();
            // If the current track is not in the ordinary list, or nothing is loaded, the first
            // ordinary track starts. An empty ordinary list leaves playback as it is.
            if(tracks.Count>0&&(!_customReady||!tracks.Contains(_selectedTrack.Value,StringComparer.OrdinalIgnoreCase))){SelectTrackFromFolder(tracks[0]);}
            _status=T("Двойной режим выключен. Используется обычный плейлист.");
        }
        /// <summary>
        /// Looks up an instance property first, then a field, public or not. Results are cached per
        /// type and name, and a miss is cached as null so the same failed lookup is not repeated.
        /// Any exception, including one from a getter, yields null.
        /// </summary>
        static object ReadObjectMember(object instance,string memberName)
        {
            if(instance==null||string.IsNullOrEmpty(memberName))return null;
            try{Type type=instance.GetType();
                if(!ReflectionMemberCache.TryGetValue(type,out Dictionary<string,System.Reflection.MemberInfo> memberMap)){memberMap=new Dictionary<string,System.Reflection.MemberInfo>(StringComparer.Ordinal);ReflectionMemberCache[type]=memberMap;}
                if(!memberMap.TryGetValue(memberName,out System.Reflection.MemberInfo member)){
                    member=(System.Reflection.MemberInfo)type.GetProperty(memberName,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic)??type.GetField(memberName,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);memberMap[memberName]=member;}
                if(member is System.Reflection.PropertyInfo property)return property.GetValue(instance,null);
                if(member is System.Reflection.FieldInfo field)return field.GetValue(instance);
            }catch{}
            return null;
        }
        /// <summary>
        /// Returns an empty string, never null, for a missing member, a null value or a failed
        /// conversion, so token checks can use the result directly.
        /// </summary>
        static string ReadStringMember(object instance,string memberName){object value=ReadObjectMember(instance,memberName);if(value==null)return "";try{return Convert.ToString(value)??"";}catch{return "";}}
        /// <summary>
        /// A null config entry counts as "Auto". "World" always means exploration and "Combat"
        /// always means combat; any other value runs the automatic checks below.
        /// </summary>
        bool DetectCombatContext()
        {string mode=_combatDetectionMode==null?"Auto":_combatDetectionMode.Value;if(mode=="World")return false;if(mode=="Combat")return true;
            // A scene name containing any combat scene token is enough to decide combat without
            // scanning objects.
            Scene scene=SceneManager.GetActiveScene();if(ContainsAnyToken(scene.name??"",_combatSceneTokenList))return true;
            // The type is looked up once. The resolved flag also remembers a failed lookup, in
            // which case automatic detection stops after the scene check.
            if(!_playMakerFsmTypeResolved){_playMakerFsmType=AccessTools.TypeByName("PlayMakerFSM");_playMakerFsmTypeResolved=true;}if(_playMakerFsmType==null)return false;UnityEngine.Object[] objects;
            // If the object search throws, the context is treated as not combat.
            try{objects=UnityEngine.Object.FindObjectsByType(_playMakerFsmType,FindObjectsSortMode.None);}catch{return false;}
            // Behaviours that are not active and enabled are skipped. The GameObject name is
            // tested against the combat object tokens first.
            foreach(UnityEngine.Object obj in objects){MonoBehaviour behaviour=obj as MonoBehaviour;if(behaviour==null||!behaviour.isActiveAndEnabled)continue;GameObject gameObject=behaviour.gameObject;bool likelyCombat=gameObject!=null&&ContainsAnyToken(gameObject.name,_combatObjectTokenList);
                object fsm=null;bool fsmNameMatches=false;
                // FSM names are read only when the object name did not match: first the
                // behaviour's "FsmName", then the "Name" of its "Fsm" object.
                if(!likelyCombat){fsmNameMatches=ContainsAnyToken(ReadStringMember(behaviour,"FsmName"),_combatFsmTokenList);if(!fsmNameMatches){fsm=ReadObjectMember(behaviour,"Fsm");fsmNameMatches=ContainsAnyToken(ReadStringMember(fsm,"Name"),_combatFsmTokenList);}}
                // The state name comes from the first non-empty of: the behaviour's
                // ActiveStateName, Fsm.ActiveStateName, Fsm.ActiveState.Name, then
                // ActiveState.ToString(). A matching FSM counts as combat only if that state is
                // not blank and contains none of InactiveStateTokens. Otherwise the scan moves on
                // to the next object.
                if(likelyCombat||fsmNameMatches){string state=ReadStringMember(behaviour,"ActiveStateName");if(string.IsNullOrEmpty(state)){if(fsm==null)fsm=ReadObjectMember(behaviour,"Fsm");state=ReadStringMember(fsm,"ActiveStateName");if(string.IsNullOrEmpty(state)){object activeState=ReadObjectMember(fsm,"ActiveState");state=ReadStringMember(activeState,"Name");if(string.IsNullOrEmpty(state)&&activeState!=null)state=activeState.ToString();}}if(!string.IsNullOrWhiteSpace(state)&&!ContainsAnyToken(state,InactiveStateTokens))return true;}}
            return false;
        }
        void UpdateDualCombatContext(bool forceScan=false,bool forceRandomPick=false)
        {
            // Without forceScan, detection runs at most once every 0.8 seconds of unscaled time,
            // so pausing or slow motion do not delay it.
            if(!forceScan&&Time.unscaledTime<_nextCombatScanTime)return;
            _nextCombatScanTime=Time.unscaledTime+0.8f;
            // Clearing the remembered state while dual mode is off makes the next enabled pass
            // count as entering dual mode.
            if(_dualPlaylistEnabled==null||!_dualPlaylistEnabled.Value||FindDualPlaylist(_activeDualPlaylistName)==null){_lastDualPlaylistEnabledState=false;return;}
            bool enteringDualOnFrame=!_lastDualPlaylistEnabledState;_lastDualPlaylistEnabledState=true;
            bool combat=DetectCombatContext();bool changed=combat!=_isCombatContext;
            // Nothing changes when the context is unchanged, the scan was not forced and dual mode
            // was already on.
            if(!changed&&!forceScan&&!enteringDualOnFrame)return;
            _isCombatContext=combat;
            StopShuffleAdvanceTimer();
            // The ordinary bag is cleared so that leaving dual mode later rebuilds it for the
            // ordinary list.
            _shuffleBag.Clear();_shuffleBagSignature="";
            List<string> tracks=GetActivePlaylistTracks();
            // An empty side leaves the current track playing. If shuffle is on and music plays,
            // the advance timer is re-armed from the current position.
            if(tracks.Count==0){_status=T("Сторона «")+(_isCombatContext?T("Боссы и бои"):T("Остальное"))+T("» пуста. Текущий трек не прерван.");if(_customReady&&_musicSource!=null&&_musicSource.isPlaying&&IsShufflePlaybackActive())StartShuffleAdvanceTimer(_loadedClip,true);Logger.LogInfo("Dual playlist context changed to "+(_isCombatContext?"COMBAT":"EXPLORATION")+", but this side has no supported audio tracks.");return;}
            // The current selection counts only if it appears on the newly active side, compared
            // ignoring case.
            bool selectedBelongsToActiveSide=!string.IsNullOrEmpty(_selectedTrack.Value)&&tracks.Contains(_selectedTrack.Value,StringComparer.OrdinalIgnoreCase);
            // On a side change or forced pick with shuffle, the current track is recorded as last
            // so the new bag does not start with it. A playing track already on the side is kept
            // when nothing forced a change. Otherwise the start track is a shuffle pick, the
            // current track, or the side's first track, and it is loaded unless it is already the
            // loaded track and nothing changed.
            if(selectedBelongsToActiveSide&&IsShufflePlaybackActive()&&(changed||forceRandomPick))SetLastShuffleTrackForActivePlaylist(_selectedTrack.Value);if(selectedBelongsToActiveSide&&_customReady&&_musicSource!=null&&_musicSource.isPlaying&&!changed&&!forceRandomPick){if(IsShufflePlaybackActive())StartShuffleAdvanceTimer(_loadedClip,true);}else{string startTrack=IsShufflePlaybackActive()?PickNextShuffleTrack():(selectedBelongsToActiveSide&&_customReady?_selectedTrack.Value:tracks[0]);if(!string.IsNullOrEmpty(startTrack)&&(!string.Equals(startTrack,_selectedTrack.Value,StringComparison.OrdinalIgnoreCase)||!_customReady||changed||forceRandomPick))SelectTrackFromFolder(startTrack);}
            _status=T("Режим: ")+(_isCombatContext?T("Боссы и сражения"):T("Остальной мир"));
            Logger.LogInfo("Dual playlist switched to "+(_isCombatContext?"COMBAT":"EXPLORATION")+" | profile="+_activeDualPlaylistName+" | tracks="+tracks.Count);
        }
        /// <summary>
        /// Scans Tracks and its subfolders, creating the folder if needed, and sorts supported
        /// files ignoring case so the order is stable.
        /// </summary>
        void RefreshTrackList()
        {
            try {
                Directory.CreateDirectory(TracksFolder);
                _trackFiles = Directory.GetFiles(TracksFolder, "*.*", SearchOption.AllDirectories)
                    .Where(IsSupportedFile)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                Logger.LogInfo("Tracks folder scan: " + _trackFiles.Length + " supported audio file(s) found in " + TracksFolder);
            } catch (Exception ex) {
                // On failure the list is empty rather than left at a stale value.
                _trackFiles = Array.Empty<string>();
                Logger.LogError("Could not scan Tracks folder: " + ex);
            }
            // The timestamp is set even after a failed scan, so the stale check waits a full
            // interval before retrying.
            _lastTrackScanTime=Time.realtimeSinceStartup;
            InvalidatePlaylistCaches();
            _visibleTrackCacheQuery=null;
        }
        /// <summary>
        /// Rescans only when the last scan is at least maxAgeSeconds old by realtime since startup.
        /// </summary>
        void RefreshTrackListIfStale(float maxAgeSeconds = TrackListRefreshSeconds)
        {if(Time.realtimeSinceStartup-_lastTrackScanTime>=maxAgeSeconds)RefreshTrackList();}
        /// <summary>
        /// A separator is appended to the root so that a sibling folder sharing the prefix, such as
        /// "Tracks2", does not count as inside. Any path error returns false.
        /// </summary>
        bool IsPathInsideTracks(string path)
        {try{string root=Path.GetFullPath(TracksFolder).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;return Path.GetFullPath(path).StartsWith(root,StringComparison.OrdinalIgnoreCase);}catch{return false;}}
        /// <summary>
        /// Validates the path, cancels any pending shuffle advance, turns off random-from-folder,
        /// records the track as last played, saves it to config and starts loading it in a
        /// coroutine.
        /// </summary>
        void SelectTrackFromFolder(string path)
        {if(!IsPathInsideTracks(path)||!File.Exists(path)){_status=T("Трек должен находиться внутри папки Tracks.");return;}if(!IsSupportedFile(path)){_status=T("Поддерживаются WAV (PCM) и MP3.");return;}StopShuffleAdvanceTimer();_randomFromFolder.Value=false;SetLastShuffleTrackForActivePlaylist(path);_selectedTrack.Value=path;SaveConfigNow();StartCoroutine(LoadTrackRoutine(path));}
        /// <summary>
        /// Picks uniformly and independently on each call, so repeats are possible. The integer
        /// Random.Range excludes its upper bound, so every index is valid. Returns null for an
        /// empty list or any exception.
        /// </summary>
        string PickRandomTrack()
        {try{RefreshTrackListIfStale();List<string> tracks=GetActivePlaylistTracks();return tracks.Count==0?null:tracks[UnityEngine.Random.Range(0,tracks.Count)];}catch(Exception ex){Logger.LogError("Could not scan Tracks folder: "+ex.Message);return null;}}
        /// <summary>
        /// Deals tracks from a shuffled bag so each one plays once before any repeats. The bag is
        /// rebuilt when it is empty or when the identity string, made of the playlist identity and
        /// all track paths, differs. Example: for A, B and C, three calls return all three, and the
        /// fourth call reshuffles.
        /// </summary>
        string PickNextShuffleTrack()
        {RefreshTrackListIfStale();if(IsDualPlaylistModeActive())return PickNextDualShuffleTrack();List<string> tracks=GetActivePlaylistTracks();
            if(tracks.Count==0)return null;
            string identity=GetActivePlaylistIdentity()+"\n"+string.Join("\n",tracks);
            if(_shuffleBag.Count==0||!string.Equals(identity,_shuffleBagSignature,StringComparison.Ordinal)){_shuffleBag.Clear();_shuffleBag.AddRange(tracks);_shuffleBagSignature=identity;ShuffleList(_shuffleBag);AvoidImmediateRepeat(_shuffleBag,_lastShuffleTrack);}
            if(_shuffleBag.Count==0)return null;string track=_shuffleBag[0];_shuffleBag.RemoveAt(0);_lastShuffleTrack=track;return track;
        }
        /// <summary>
        /// Keeps a separate bag, signature and last track for each side, so switching sides neither
        /// drains nor repeats the other side's order.
        /// </summary>
        string PickNextDualShuffleTrack()
        {DualPlaylistDefinition profile=FindDualPlaylist(_activeDualPlaylistName);List<string> tracks=GetActivePlaylistTracks();if(profile==null||tracks.Count==0)return null;
            List<string> bag=_isCombatContext?_dualCombatShuffleBag:_dualExplorationShuffleBag;string identity=GetActivePlaylistIdentity()+"\n"+string.Join("\n",tracks);string sign=_isCombatContext?_dualCombatShuffleBagSignature:_dualExplorationShuffleBagSignature;string last=_isCombatContext?_lastDualCombatTrack:_lastDualExplorationTrack;
            if(bag.Count==0||!string.Equals(identity,sign,StringComparison.Ordinal)){bag.Clear();bag.AddRange(tracks);ShuffleList(bag);AvoidImmediateRepeat(bag,last);if(_isCombatContext)_dualCombatShuffleBagSignature=identity;else _dualExplorationShuffleBagSignature=identity;}
            if(bag.Count==0)return null;string track=bag[0];bag.RemoveAt(0);if(_isCombatContext)_lastDualCombatTrack=track;else _lastDualExplorationTrack=track;return track;
        }
        /// <summary>
        /// Fisher–Yates shuffle. The integer Random.Range(0, i+1) gives j from 0 to i inclusive.
        /// </summary>
        static void ShuffleList(List<string> items)
        {for(int i=items.Count-1;i>0;i--){int j=UnityEngine.Random.Range(0,i+1);string value=items[i];items[i]=items[j];items[j]=value;}}
        /// <summary>
        /// If a rebuilt bag would start with the track that just played, the first item is swapped
        /// with one at a random index from 1 to Count-1. Example: [A,B,C] with last A becomes
        /// [B,A,C] or [C,B,A]. Lists of one item are left unchanged.
        /// </summary>
        static void AvoidImmediateRepeat(List<string> items,string lastTrack)
        {if(items==null||items.Count<=1||string.IsNullOrEmpty(lastTrack)||!string.Equals(items[0],lastTrack,StringComparison.OrdinalIgnoreCase))return;
            int swapIndex=UnityEngine.Random.Range(1,items.Count);string first=items[0];items[0]=items[swapIndex];items[swapIndex]=first;}
        /// <summary>
        /// Incrementing the generation before stopping the coroutine marks any timer still running
        /// as outdated.
        /// </summary>
        void StopShuffleAdvanceTimer()
        {_playbackGeneration++;if(_shuffleAdvanceCoroutine!=null){StopCoroutine(_shuffleAdvanceCoroutine);_shuffleAdvanceCoroutine=null;}}

        void StartShuffleAdvanceTimer(AudioClip clip, bool useCurrentPosition = false)
        {
            StopShuffleAdvanceTimer();
            // The earlier stop means an existing timer is cancelled even when no new one is
            // started here.
            if(!IsShufflePlaybackActive()||!_enabled.Value||clip==null||_musicSource==null)return;

            // The pitch is taken as an absolute value and clamped to at least 0.01 to avoid
            // dividing by zero.
            float pitch=Mathf.Max(0.01f,Mathf.Abs(_musicSource.pitch));
            float position=useCurrentPosition?Mathf.Max(0f,_musicSource.time):0f;
            // Time left is (length − position) / pitch plus 0.08 s, with a minimum of 0.05 s.
            // Example: a 180 s clip at 60 s with pitch 1.5 gives 120 / 1.5 + 0.08 = 80.08 s.
            float remaining=Mathf.Max(.05f,(clip.length-position)/pitch+0.08f);
            int generation=_playbackGeneration;
            _shuffleAdvanceCoroutine=StartCoroutine(ShuffleAdvanceRoutine(clip,generation,remaining));
        }
    }
}
