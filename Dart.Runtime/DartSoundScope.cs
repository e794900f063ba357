/*
 * Scales the volume of running FMOD events each frame by sound category and by who caused them,
 * and can replace your own grapple and jump sounds with files loaded from a folder on disk.
 * LateUpdate reads the toggles, rescans the scene now and then to learn your entity index and
 * every character's transform, and keeps the custom files loaded. An end-of-frame coroutine then
 * runs ApplyPass over the events the audio tool reports: it classifies each one by EventID,
 * resolves its owner and sets the instance volume. Both loops share _tool, _selfIdx, the character
 * lists and the slot state, so ApplyPass does nothing until a rescan has found the audio tool and
 * your character. A second class arms spectator joins from a setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using FMOD;
using FMODUnity;

namespace Dart.Runtime
{
    // Per-category sound volume, split between your own character and other players.
    // It also supports optional custom sound files that replace your own grapple and
    // jump sounds.
    //
    // Events are classified by their EventID. Each event is attributed to an owner by
    // its SourceID. When the SourceID is not a known character, the nearest character
    // within PosThreshold of the event's 3D position is used instead.
    // Your own character is found by walking up to its EntityView.
    internal sealed class DartSoundScope : MonoBehaviour
    {
        /// <summary>
        /// Defaults to true when the setting is missing. With it off, the per-frame pass still runs
        /// if either custom slot toggle is on.
        /// </summary>
        public const string K_Enabled = "snd_self_scope"; // volume sliders on/off
        /// <summary>
        /// ClearCustom writes false to "snd_cs_" + baseName; for the file bases "grapple" and
        /// "jump" that is these same keys, so clearing a file also turns its slot off.
        /// </summary>
        public const string K_CS_Grapple = "snd_cs_grapple"; // custom grapple sound on/off
        public const string K_CS_Jump = "snd_cs_jump";       // custom jump sound on/off
        /// <summary>
        /// The T_* values index TypeLabels, OKeys, SKeys, _oVol and _sVol, so all of these must
        /// keep the same order.
        /// </summary>
        public const int T_Grapple = 0, T_Walk = 1, T_Jump = 2, T_Item = 3,
                         T_Tackle = 4, T_Superboost = 5, T_Voice = 6,
                         T_UsingBoost = 7, T_ObtainBoost = 8, T_Taunt = 9, T_Rest = 10;
        /// <summary>
        /// Must equal the number of T_* constants, because the per-type volume arrays are sized
        /// from it.
        /// </summary>
        public const int TypeCount = 11;
        /// <summary>
        /// Used only to label types in the debug log written by Discover.
        /// </summary>
        public static readonly string[] TypeLabels = new string[]
        {
            "Grapple hook", "Walking", "Jump", "Item pickup", "Tackles",
            "Superboost momentum", "Voice", "Using boost", "Obtaining boost",
            "Taunting", "Everything else"
        };
        /// <summary>
        /// Other players' slider keys, read with OthersDefault. SKeys are your own, read with
        /// SelfDefault.
        /// </summary>
        public static readonly string[] OKeys = new string[]
        { "snd_o_grap","snd_o_walk","snd_o_jump","snd_o_item","snd_o_tack",
          "snd_o_sbst","snd_o_voice","snd_o_ubst","snd_o_obst","snd_o_taunt","snd_o_rest" };
        public static readonly string[] SKeys = new string[]
        { "snd_s_grap","snd_s_walk","snd_s_jump","snd_s_item","snd_s_tack",
          "snd_s_sbst","snd_s_voice","snd_s_ubst","snd_s_obst","snd_s_taunt","snd_s_rest" };
        /// <summary>
        /// ApplyPass never reads the "all" sliders. SetAll copies them into the per-type keys.
        /// </summary>
        public const string K_O_All = "snd_o_all";
        public const string K_S_All = "snd_s_all";
        /// <summary>
        /// With these defaults, events from other players play at 0.3 of their volume, while your
        /// own are not touched, because ApplyPass skips setVolume at exactly 100.
        /// </summary>
        public const int OthersDefault = 30;
        public const int SelfDefault = 100;

        // ---- Global: Triggers / Death-from-cam / Items ----
        // Global events are scaled by their own sliders, whoever caused them (100 = neutral).
        public const int G_Trig = 0, G_Death = 1, G_Items = 2, GlobalCount = 3;
        /// <summary>
        /// Classify reports a global event with these small G_* numbers in its idx output, so a
        /// global index can share a value with a T_* index. The global flag decides whether _gVol
        /// or the per-type arrays apply.
        /// </summary>
        public static readonly string[] GLabels = new string[] { "Triggers / Gates", "Death from cam", "Items" };
        public static readonly string[] GKeys = new string[] { "snd_g_trig", "snd_g_death", "snd_g_items" };
        public const int GlobalDefault = 100;

        private const float RescanSec = 300f; // heavy full scan; spawns and scene loads force one earlier
        /// <summary>
        /// Compared as a squared distance, so an event counts as near only within 36 square units.
        /// </summary>
        private const float PosThreshold = 6f; // nearest-character fallback, only when the id is unknown

        /// <summary>
        /// Found with FindObjectOfType on first use and dropped on every scene load.
        /// </summary>
        private StellarAudioSystem _sas;
        /// <summary>
        /// Stays null unless the system's AudioTool is an FMODAudioTool. Both loops do nothing
        /// while it is null.
        /// </summary>
        private FMODAudioTool _tool;
        /// <summary>
        /// Unscaled time of the next full rescan. Setting it to 0 forces a rescan on the next
        /// LateUpdate that gets heavy-work permission.
        /// </summary>
        private float _nextRescan;
        /// <summary>
        /// Set by ApplyPass, so that LateUpdate calls Restore only when volumes were actually
        /// changed.
        /// </summary>
        private bool _applied;
        /// <summary>
        /// Records whether the sceneLoaded handler was added, so OnDisable removes only what was
        /// added.
        /// </summary>
        private bool _sub;
        /// <summary>
        /// LateUpdate retries the subscription every frame until DartCharacterEvents.Subscribe
        /// returns true.
        /// </summary>
        private bool _evtSubscribed;
        private Coroutine _co;
        /// <summary>
        /// Entity indexes of all characters except your own, giving ResolveOwner a set lookup on
        /// SourceID.
        /// </summary>
        private readonly HashSet<int> _otherIdx = new HashSet<int>();
        /// <summary>
        /// Every character, your own included, so the position fallback can also give an event to
        /// you.
        /// </summary>
        private readonly List<CharPos> _chars = new List<CharPos>();
        /// <summary>
        /// Holds "scope|EventID" keys, so each pair is logged once for the life of the component.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>();
        /// <summary>
        /// Cached slider values, clamped to 0..200. They start at zero, but the first ApplyPass
        /// with the sliders on reads them at once, because _volNextRead starts at 0.
        /// </summary>
        private readonly int[] _oVol = new int[TypeCount];
        private readonly int[] _sVol = new int[TypeCount];
        private readonly int[] _gVol = new int[GlobalCount];
        private int _selfIdx = -1; // own entity index, -1 while unknown

        // ---- Classification cache ----
        // The verdict depends on the EventID string alone, so it is computed once per id.
        private static readonly Dictionary<string, int> s_classify = new Dictionary<string, int>();

        // Reused by the end-of-frame loop.
        private readonly WaitForEndOfFrame _eof = new WaitForEndOfFrame();
        // _volNextRead throttles the slider reads. _importVersion lets a replaced custom
        // file reload without waiting for the rescan.
        private float _volNextRead;
        /// <summary>
        /// LateUpdate compares this with s_importVersion and releases every slot when they differ.
        /// </summary>
        private int _lastImportVersion;
        /// <summary>
        /// Static because ImportCustom and ClearCustom are static and have no instance to notify.
        /// </summary>
        private static int s_importVersion;

        // ================= CUSTOM SOUNDS — per-event slots (e.g. GRAPPLE) =================
        // A slot mutes your own events of its type and plays its custom file once for
        // each new event instance handle whose EventID holds the slot's play marker.
        private const float MuteEps = 0.0005f; // volumes at or below this count as off
        /// <summary>
        /// Holds all state for one replaceable sound: the enable key, the file identity, the loaded
        /// FMOD Sound, and the bookkeeping that decides which event instances have already started
        /// playback.
        /// </summary>
        private sealed class Slot
        {
            public readonly string Key;           // DartSettings enable key
            public readonly string FileBase;      // file name without extension
            public readonly int Type;             // sound type index (T_*)
            public readonly string PlayTrigger;   // EventID substring marking a PLAY (e.g. "launch")
            public bool On;                       // enable toggle (set each pass)
            /// <summary>
            /// Valid only while Loaded is true. ReleaseSlot releases it and clears Loaded.
            /// </summary>
            public Sound Sound;
            public bool Loaded;
            /// <summary>
            /// Checked against the newest FindCustomFile result, so a file found under a different
            /// extension causes a reload.
            /// </summary>
            public string PathLoaded;
            /// <summary>
            /// Unscaled time of the next disk check for a loaded slot. 0 forces a check on the next
            /// call.
            /// </summary>
            public float NextLoadCheck;
            /// <summary>
            /// Triggered holds the handles already played for. CurHandles holds the handles with
            /// the play marker seen in this pass. After each pass, Triggered keeps only handles
            /// still current, so a live instance plays once, and a handle value that returns later
            /// plays again.
            /// </summary>
            public readonly HashSet<long> Triggered = new HashSet<long>();
            public readonly HashSet<long> CurHandles = new HashSet<long>();
            /// <summary>
            /// Custom playbacks still being tracked. UpdateSlotChannels changes their volume, and
            /// StopSlotChannels stops them.
            /// </summary>
            public readonly List<Channel> Channels = new List<Channel>();
            /// <summary>
            /// Built once per slot, so the per-frame RemoveWhere reuses one delegate.
            /// </summary>
            public readonly Predicate<long> PruneNotCurrent;

            public Slot(string key, string fileBase, int type, string trigger)
            {
                Key = key; FileBase = fileBase; Type = type; PlayTrigger = trigger;
                // The lambda reads this slot's own CurHandles at call time, so it always sees the
                // handles of the current pass.
                PruneNotCurrent = (long h) => !CurHandles.Contains(h);
            }
        }
        /// <summary>
        /// Pairs an entity index with a transform, so ResolveOwner can measure distances.
        /// </summary>
        private struct CharPos
        {
            public int Idx;
            public Transform Tf;
        }
        /// <summary>
        /// Example: the grapple slot mutes every event of yours classified T_Grapple, but starts
        /// its file only for those whose EventID contains "launch" in any case. The jump slot also
        /// mutes "land" events, which Classify puts in T_Jump, yet plays only for ids containing
        /// "jump".
        /// </summary>
        private readonly Slot[] _slots = new Slot[]
        {
            new Slot(K_CS_Grapple, "grapple", T_Grapple, "launch"),
            new Slot(K_CS_Jump, "jump", T_Jump, "jump")
        };
        /// <summary>
        /// PlaySlot fetches the master group the first time it is needed, and _masterOk stops
        /// repeat fetches.
        /// </summary>
        private FMOD.ChannelGroup _master;
        private bool _masterOk;
        /// <summary>
        /// Zeroing the timer makes the next LateUpdate rescan, so a newly spawned character is
        /// picked up without waiting RescanSec.
        /// </summary>
        private void OnCharacterSpawn() { _nextRescan = 0f; }

        // Folder the custom sounds are loaded from.
        public static string SoundsDir
        {
            get
            {
                // Returns null if DartPaths.Root or Path.Combine throws. Every caller treats null
                // or empty as "no folder".
                try { return Path.Combine(DartPaths.Root, "DART.sounds"); }
                catch { return null; }
            }
        }

        // File extensions looked for, in order.
        private static readonly string[] _sndExt = new string[]
        { ".wav", ".ogg", ".mp3", ".flac", ".aiff", ".aif", ".wma" };

        /// <summary>
        /// Returns the first existing file in _sndExt order, so grapple.wav wins over grapple.ogg.
        /// Returns null when the folder is missing or any I/O call throws.
        /// </summary>
        public static string FindCustomFile(string baseName)
        {
            try
            {
                string dir = SoundsDir;
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
                for (int i = 0; i < _sndExt.Length; i++)
                {
                    string c = Path.Combine(dir, baseName + _sndExt[i]);
                    if (File.Exists(c)) return c;
                }
            }
            catch { }
            return null;
        }

        // Status label: "no file — click Select" when nothing is on disk. Otherwise it shows
        // the imported file's original name, or the file name on disk.
        public static string CustomStatus(string baseName)
        {
            string p = FindCustomFile(baseName);
            if (string.IsNullOrEmpty(p)) return "no file — click Select";
            string preferred = null;
            // ImportCustom writes this key and ClearCustom empties it. An empty or unreadable
            // value falls back to the name on disk.
            try { preferred = DartSettings.GetString("snd_cs_" + baseName + "_name", ""); }
            catch { }
            if (!string.IsNullOrEmpty(preferred)) return "using  " + preferred;
            return "using  " + Path.GetFileName(p);
        }

        // Pick a file + swap it in. The custom file is normalized to "<base>.wav".
        public static bool ImportCustom(string baseName, out string err)
        {
            // err is set on every path that returns false.
            err = null;
            try
            {
                string dir = SoundsDir;
                if (string.IsNullOrEmpty(dir)) { err = "no folder"; return false; }
                Directory.CreateDirectory(dir);
                // An empty or null path from the picker is treated as a cancel.
                string src = DartFileDialog.PickSound("Pick a sound for '" + baseName + "'", dir);
                if (string.IsNullOrEmpty(src)) { err = "cancelled"; return false; }
                // Remove copies in other formats so a leftover doesn't shadow the new file.
                string destPath = Path.Combine(dir, baseName + ".wav");
                for (int e = 0; e < _sndExt.Length; e++)
                {
                    string p = Path.Combine(dir, baseName + _sndExt[e]);
                    // The .wav target itself is skipped here, because File.Copy below overwrites
                    // it.
                    if (!string.Equals(p, destPath, StringComparison.OrdinalIgnoreCase) && File.Exists(p) &&
                        !string.Equals(Path.GetFullPath(p), Path.GetFullPath(src), StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(p); } catch { }
                    }
                }
                // Remember the original file name for the status label.
                File.Copy(src, destPath, true);
                try { DartSettings.SetString("snd_cs_" + baseName + "_name", Path.GetFileName(src)); }
                catch { }
                s_importVersion++; // loaded slot invalidates -> reloads next frame
                UnityEngine.Debug.Log("[DartSoundScope] imported custom '" + baseName + "' from " + src);
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                UnityEngine.Debug.LogWarning("[DartSoundScope] import failed: " + ex.Message);
                return false;
            }
        }

        // Delete the custom file(s) for one slot and disable it (revert to vanilla).
        public static bool ClearCustom(string baseName, out string err)
        {
            // A failed delete does not stop the loop. The last error is kept, the settings are
            // still cleared, and the method returns false.
            err = null;
            try
            {
                string dir = SoundsDir;
                if (!string.IsNullOrEmpty(dir))
                {
                    for (int e = 0; e < _sndExt.Length; e++)
                    {
                        string p = Path.Combine(dir, baseName + _sndExt[e]);
                        if (File.Exists(p)) { try { File.Delete(p); } catch (Exception ex) { err = ex.Message; } }
                    }
                }
                try { DartSettings.SetString("snd_cs_" + baseName + "_name", ""); } catch { }
                // Turning the toggle off stops the slot, since ReadSlotToggles reads this key on
                // the next frame.
                try { DartSettings.SetBool("snd_cs_" + baseName, false); } catch { }
                s_importVersion++; // loaded slot invalidates -> releases
                UnityEngine.Debug.Log("[DartSoundScope] cleared custom '" + baseName + "'");
                return string.IsNullOrEmpty(err);
            }
            catch (Exception ex)
            {
                err = ex.Message;
                UnityEngine.Debug.LogWarning("[DartSoundScope] clear failed: " + ex.Message);
                return false;
            }
        }

        public static void OpenSoundsFolder()
        {
            try
            {
                string dir = SoundsDir;
                if (string.IsNullOrEmpty(dir)) return;
                Directory.CreateDirectory(dir);
                string url = "file:///" + dir.Replace('\\', '/').TrimStart('/');
                // Process.Start with UseShellExecute runs only if OpenURL throws.
                try { UnityEngine.Application.OpenURL(url); }
                catch
                {
                    // Fallback: let the shell open the folder.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = dir,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[DartSoundScope] open folder: " + e.Message); }
        }

        // Copies the "all" slider of one category onto each of its per-type sliders.
        public static void SetAll(bool self)
        {
            // ReadKey clamps the "all" value, so a stored 250 is written to every per-type key as
            // 200.
            int v = ReadKey(self ? K_S_All : K_O_All, self ? SelfDefault : OthersDefault);
            foreach (string key in self ? SKeys : OKeys) DartSettings.SetString(key, v.ToString());
        }

        // Puts one category, including its "all" slider, back to the default.
        public static void ResetCategory(bool self)
        {
            // The per-type keys and the "all" key all get the category default, for example 30 for
            // others.
            int v = self ? SelfDefault : OthersDefault;
            foreach (string key in self ? SKeys : OKeys) DartSettings.SetString(key, v.ToString());
            DartSettings.SetString(self ? K_S_All : K_O_All, v.ToString());
        }

        // Sets custom channels to vol. At or below MuteEps it stops them and drops them
        // from tracking instead.
        private void UpdateSlotChannels(Slot slot, float vol)
        {
            // Walks backwards so RemoveAt does not skip entries. Channels that have finished are
            // dropped whatever the volume.
            bool mute = vol <= MuteEps;
            for (int i = slot.Channels.Count - 1; i >= 0; i--)
            {
                bool playing = false;
                // A non-OK result, such as for a channel that has ended or been reused, counts as
                // not playing.
                try { if (slot.Channels[i].isPlaying(out playing) != RESULT.OK) playing = false; }
                catch { playing = false; }
                if (!playing) { slot.Channels.RemoveAt(i); continue; }
                if (mute)
                {
                    try { slot.Channels[i].stop(); } catch { }
                    slot.Channels.RemoveAt(i);
                }
                else
                {
                    try { slot.Channels[i].setVolume(vol); } catch { }
                }
            }
        }
        /// <summary>
        /// Also clears Triggered, so a handle still alive at the next pass counts as new and can
        /// start playback again.
        /// </summary>
        private void StopSlotChannels(Slot slot)
        {
            for (int i = 0; i < slot.Channels.Count; i++)
            {
                try { slot.Channels[i].stop(); } catch { }
            }
            slot.Channels.Clear();
            slot.Triggered.Clear();
        }
        /// <summary>
        /// Can be called on a slot that never loaded; it then only stops channels and resets the
        /// path.
        /// </summary>
        private void ReleaseSlot(Slot slot)
        {
            StopSlotChannels(slot);
            if (slot.Loaded) { try { slot.Sound.release(); } catch { } }
            slot.Loaded = false;
            slot.PathLoaded = null;
        }

        // ---------- owner resolution ----------
        // Returns the event's owner entity index. That is its SourceID when it names a known
        // character. Otherwise it is the nearest character within PosThreshold of the
        // event's 3D position, or -1 if there is none.
        private int ResolveOwner(FMODSFXEvent e)
        {
            // Example: SourceID 42 is unknown, character 7 is 5 units away and character 3 is 4
            // units away, so the result is 3. If every character is 7 units away, 49 is not below
            // 36 and the result is -1.
            int src = e.SourceID;
            if (src == _selfIdx) return _selfIdx;
            if (_otherIdx.Contains(src)) return src;
            if (_chars.Count == 0) return -1;
            try
            {
                ATTRIBUTES_3D a;
                // An event whose 3D attributes can't be read gets no owner.
                if (e.EventInstance.get3DAttributes(out a) != RESULT.OK) return -1;
                Vector3 p = new Vector3(a.position.x, a.position.y, a.position.z);
                float best = PosThreshold * PosThreshold;
                int idx = -1;
                for (int i = 0; i < _chars.Count; i++)
                {
                    CharPos c = _chars[i];
                    // Unity's null check also skips transforms whose objects were destroyed after
                    // the last rescan.
                    if (c.Tf == null) continue;
                    float d = (c.Tf.position - p).sqrMagnitude;
                    if (d < best) { best = d; idx = c.Idx; }
                }
                return idx;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Refreshes the audio tool, your entity index and the character lists. If your character
        /// is not found, the lists are emptied and _selfIdx stays -1, which keeps ApplyPass idle
        /// until a later rescan.
        /// </summary>
        private void Rescan()
        {
            if (_sas == null)
            {
                try { _sas = FindObjectOfType<StellarAudioSystem>(); }
                catch { _sas = null; }
            }
            // The as cast gives null when the audio tool is of another type.
            _tool = _sas != null ? _sas.AudioTool as FMODAudioTool : null;

            // Own character root.
            Transform self = null;
            try { self = DartOutlineTuner.FindSelfRoot(); }
            catch { }
            _selfIdx = self != null ? IndexOf(self) : -1;
            if (_selfIdx < 0)
            {
                _otherIdx.Clear(); _chars.Clear();
                return;
            }
            // The lists are rebuilt from scratch, so characters that have left disappear.
            _otherIdx.Clear(); _chars.Clear();

            // Every character by entity index; everything but your own counts as "other".
            EntityView[] all;
            // Unity's FindObjectsOfType returns only active objects, so hidden characters are not
            // counted.
            try { all = FindObjectsOfType<EntityView>(); }
            catch { return; }
            if (all == null) return;
            for (int i = 0; i < all.Length; i++)
            {
                EntityView v = all[i];
                if (v == null) continue;
                Transform tf = v.transform;
                // Filters out entity views that are not characters, such as props with simple
                // meshes.
                if (!LooksLikeCharacter(tf)) continue;
                Quantum.EntityRef er = v.EntityRef;
                if (!er.IsValid) continue;
                int idx = er.Index;
                _chars.Add(new CharPos { Idx = idx, Tf = tf });
                // Your own index goes into _chars but not _otherIdx, so ResolveOwner's set check
                // never sees you as another player.
                if (idx != _selfIdx) _otherIdx.Add(idx);
            }
        }

        // Classify() through the cache: bit 16 holds "global", the low bits the type, -1 = untouched.
        private static bool ClassifyCached(string id, out bool global, out int idx)
        {
            global = false; idx = T_Rest;
            if (string.IsNullOrEmpty(id)) return false;
            int code;
            if (!s_classify.TryGetValue(id, out code))
            {
                bool g; int i;
                // Example: a KO event gives global true and idx 1, stored as 0x10001. A footstep
                // gives 1, stored as 1. An announcer line gives -1.
                code = Classify(id, out g, out i) ? (i | (g ? 0x10000 : 0)) : -1;
                s_classify[id] = code;
            }
            if (code < 0) return false;
            global = (code & 0x10000) != 0;
            idx = code & 0xFFFF;
            return true;
        }

        /// <summary>
        /// Checks run in order and the first match wins. For example, "event:/sfx/items/itempickup"
        /// becomes T_Item and is attributed per player, because the pickup check comes before
        /// "/items/". An item sound containing "hook" becomes global Items, because "/items/" comes
        /// before "hook".
        /// </summary>
        private static bool Classify(string id, out bool global, out int idx)
        {
            global = false; idx = T_Rest;
            if (string.IsNullOrEmpty(id)) return false;
            // Lowercasing makes every substring test below case-insensitive.
            string s = id.ToLowerInvariant();

            // Global events: knockouts and gates/doors/levers.
            if (s.IndexOf("characterko") >= 0) { global = true; idx = G_Death; return true; }
            if (s.IndexOf("trapdoor") >= 0 || s.IndexOf("switchdoor") >= 0 ||
                s.IndexOf("gate") >= 0 || s.IndexOf("lever") >= 0 ||
                s.IndexOf("trigger") >= 0 || s.IndexOf("door") >= 0) { global = true; idx = G_Trig; return true; }

            // Left untouched: announcer, UI, music, ambience, sudden death, menu camera.
            if (s.IndexOf("/announcer/") >= 0 || s.IndexOf("/ui/") >= 0 ||
                s.IndexOf("/music/") >= 0 || s.IndexOf("/ambience/") >= 0 ||
                s.IndexOf("sudden death") >= 0 || s.IndexOf("menucam") >= 0) return false;

            if (s.IndexOf("itempickup") >= 0 || s.IndexOf("itemfull") >= 0 ||
                s.IndexOf("getitem") >= 0) { idx = T_Item; return true; }               // pickup / full-pocket cue
            if (s.IndexOf("/items/") >= 0) { global = true; idx = G_Items; return true; } // other item sounds -> Items
            // Later tests depend on this order. An id with both "kick" and "jump" becomes
            // T_Tackle, and one with "hook" and "footstep" becomes T_Grapple.
            if (s.IndexOf("hook") >= 0 || s.IndexOf("grapple") >= 0) { idx = T_Grapple; return true; }
            if (s.IndexOf("footstep") >= 0) { idx = T_Walk; return true; }
            if (s.IndexOf("superboost") >= 0) { idx = T_Superboost; return true; }
            if (s.IndexOf("superspeed") >= 0) { idx = T_UsingBoost; return true; }
            if (s.IndexOf("boostfill") >= 0) { idx = T_ObtainBoost; return true; }
            if (s.IndexOf("tackle") >= 0 || s.IndexOf("kick") >= 0) { idx = T_Tackle; return true; }
            if (s.IndexOf("jump") >= 0 || s.IndexOf("land") >= 0) { idx = T_Jump; return true; }
            if (s.IndexOf("taunt") >= 0 || s.IndexOf("emote") >= 0 ||
                s.IndexOf("catchphrase") >= 0 || s.IndexOf("cheer") >= 0) { idx = T_Taunt; return true; }
            if (s.IndexOf("/dialogue/") >= 0) { idx = T_Voice; return true; }            // any other voice line
            // Returning true means unmatched ids are scaled by the "Everything else" sliders
            // instead of being left alone.
            idx = T_Rest; return true; // Default: everything else
        }

        // Logs each distinct (scope, EventID) pair once while snd_scope_debug is on.
        private void Discover(FMODSFXEvent e, string scope, bool global, int type)
        {
            // _discover is refreshed only while the sliders are on, together with the slider
            // reads.
            if (!_discover) return;
            string id = e.EventID;
            if (string.IsNullOrEmpty(id)) return;
            // HashSet.Add returns false for a pair already logged, which stops the repeat.
            if (!_seen.Add(scope + "|" + id)) return;
            string label = global
                ? "G:" + (type < GLabels.Length ? GLabels[type] : "?")
                : (type < TypeLabels.Length ? TypeLabels[type] : "?");
            UnityEngine.Debug.Log("[DartSoundScope] event: scope=" + scope + " src=" + e.SourceID + " type=" + label + " id='" + id + "'");
        }

        // ---------- apply ----------
        // Per-frame pass over the active FMOD events. volOn = the volume sliders are in
        // use; the custom slots work either way.
        private bool _discover;
        /// <summary>
        /// Needs Rescan to have set _tool and _selfIdx. The order is fixed: refresh the sliders,
        /// clear this pass's handles, handle every event, then prune Triggered and update the
        /// custom channels. Pruning before the loop would drop handles that are still alive and
        /// replay them.
        /// </summary>
        private void ApplyPass(bool volOn)
        {
            if (_tool == null || _selfIdx < 0) return;
            List<FMODSFXEvent> list = null;
            // A failing call skips the whole pass for this frame.
            try { list = _tool.GetSFXEvents(); }
            catch { }
            if (list == null) return;

            // Re-read the volume sliders at most every 0.5 s.
            if (volOn && Time.unscaledTime >= _volNextRead)
            {
                _volNextRead = Time.unscaledTime + 0.5f;
                // ReadKey clamps every value to 0..200, so the arrays can be used directly as
                // percentages.
                for (int i = 0; i < TypeCount; i++) { _oVol[i] = ReadKey(OKeys[i], OthersDefault); _sVol[i] = ReadKey(SKeys[i], SelfDefault); }
                for (int i = 0; i < GlobalCount; i++) _gVol[i] = ReadKey(GKeys[i], GlobalDefault);
                // Reset before the read, so a failing read leaves debug logging off.
                _discover = false;
                try { _discover = DartSettings.GetBool("snd_scope_debug", false); } catch { }
            }

            // Handles seen this frame, per slot.
            for (int s = 0; s < _slots.Length; s++) _slots[s].CurHandles.Clear();

            for (int i = 0; i < list.Count; i++)
            {
                FMODSFXEvent ev = list[i];
                bool global; int type;
                // Untouched events never get setVolume here.
                if (!ClassifyCached(ev.EventID, out global, out type))
                {
                    if (volOn) Discover(ev, "untouched", global, type);
                    continue;
                }

                // ---- custom slot takeover ----
                // Your own events of a slot's type are muted. The custom file plays once
                // per new instance handle whose EventID holds the slot's play marker.
                if (!global)
                {
                    bool absorbed = false;
                    for (int s = 0; s < _slots.Length; s++)
                    {
                        Slot slot = _slots[s];
                        // Slots have different types, so at most one can match an event. The break
                        // below ends the search after the first.
                        if (!slot.On || !slot.Loaded || type != slot.Type) continue;
                        // Other players' events of this type skip the slot and fall through to
                        // normal slider scaling.
                        if (ResolveOwner(ev) != _selfIdx) continue; // only YOUR char mutes
                        // Muted on every pass, including events without the play marker, so only
                        // the custom file is heard for this type.
                        try { ev.EventInstance.setVolume(0f); } catch { }
                        if (ev.EventID != null && ev.EventID.IndexOf(slot.PlayTrigger, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // The native handle value identifies the event instance across frames.
                            long h = ev.EventInstance.handle.ToInt64();
                            slot.CurHandles.Add(h);
                            // Add returns true only the first time. For example, a launch event
                            // alive for 30 frames starts the custom sound once.
                            if (slot.Triggered.Add(h)) PlaySlot(slot, SlotVol(slot, volOn));
                        }
                        absorbed = true;
                        break;
                    }
                    if (absorbed)
                    {
                        // Absorbed events skip slider scaling and stay at volume 0.
                        continue;
                    }
                }
                // With the sliders off, only slot takeover happens, and the other events are left
                // as they are.
                if (!volOn) continue;
                int vol;
                if (global)
                {
                    // Global events use their own slider whoever caused them, so no owner lookup
                    // is made.
                    vol = _gVol[type];
                    if (_discover) Discover(ev, "global", global, type);
                }
                else
                {
                    // An owner of -1 is not you, so events with no known owner use the "others"
                    // sliders.
                    int who = ResolveOwner(ev);
                    bool mine = who == _selfIdx;
                    vol = mine ? _sVol[type] : _oVol[type];
                    if (_discover) Discover(ev, who >= 0 ? (mine ? "self" : "other") : "none", global, type);
                }
                // At exactly 100 no call is made. At 150 the instance gets setVolume(1.5).
                if (vol != 100)
                {
                    try { ev.EventInstance.setVolume(vol / 100f); } catch { }
                }
            }
            // Forget handles that are gone and keep custom channels at the current volume.
            for (int k = 0; k < _slots.Length; k++)
            {
                Slot slot = _slots[k];
                // The Count check skips the RemoveWhere pass when nothing has triggered.
                if (slot.Triggered.Count > 0) slot.Triggered.RemoveWhere(slot.PruneNotCurrent);
                // Custom channels follow slider changes while they play, and stop as soon as the
                // slider reaches 0.
                UpdateSlotChannels(slot, SlotVol(slot, volOn));
            }
            _applied = true;
        }

        // Custom sounds follow the self slider of their type while the sliders are on.
        private float SlotVol(Slot slot, bool volOn) => !volOn ? 1f : Mathf.Clamp(_sVol[slot.Type], 0, 200) / 100f;

        /// <summary>
        /// Sets every event the tool now lists back to volume 1, stops custom playback and forces a
        /// rescan on the next active frame. Loaded sounds stay in memory.
        /// </summary>
        private void Restore()
        {
            if (_tool != null)
            {
                try
                {
                    List<FMODSFXEvent> list = _tool.GetSFXEvents();
                    if (list != null)
                    {
                        for (int i = 0; i < list.Count; i++)
                        {
                            try { FMODSFXEvent ev = list[i]; ev.EventInstance.setVolume(1f); }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            for (int s = 0; s < _slots.Length; s++) StopSlotChannels(_slots[s]);
            _applied = false;
            _nextRescan = 0f;
        }

        // -- custom slot loaders & playback --
        private void EnsureSlotLoaded(Slot slot)
        {
            // A loaded slot is re-checked against the disk every 2 s.
            if (slot.Loaded && Time.unscaledTime < slot.NextLoadCheck) return;
            // While a slot is unloaded the method reaches the disk on every call. The 2 s throttle
            // holds only once a file is loaded.
            slot.NextLoadCheck = Time.unscaledTime + 2f;
            string path = FindCustomFile(slot.FileBase);
            // No file, no custom: the slot reverts to the vanilla sound.
            if (string.IsNullOrEmpty(path)) { ReleaseSlot(slot); return; }
            // The same file at the same path is kept without a reload.
            if (slot.Loaded && path == slot.PathLoaded) return;
            ReleaseSlot(slot);
            try
            {
                // Returning here leaves the slot unloaded, so the next call tries again.
                if (!RuntimeManager.IsInitialized) return;
                // MODE.DEFAULT loads the file as a non-looping 2D sound, so each playback ends by
                // itself and leaves Channels through UpdateSlotChannels.
                if (RuntimeManager.CoreSystem.createSound(path, MODE.DEFAULT, out slot.Sound) == RESULT.OK)
                {
                    slot.Loaded = true;
                    slot.PathLoaded = path;
                    UnityEngine.Debug.Log("[DartSoundScope] custom '" + slot.FileBase + "' loaded: " + path);
                }
                else
                {
                    UnityEngine.Debug.LogWarning("[DartSoundScope] createSound failed: " + path);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[DartSoundScope] load '" + slot.FileBase + "': " + e.Message);
            }
        }

        // Plays the slot's sound once on the master channel group at vol.
        private void PlaySlot(Slot slot, float vol)
        {
            if (!slot.Loaded) return;
            // Below this threshold no channel is started at all.
            if (vol <= MuteEps) return; // indistinguishable from off
            try
            {
                if (!RuntimeManager.IsInitialized) return;
                if (!_masterOk)
                {
                    // If this fails, _master stays at its default value and the lookup is tried
                    // again on the next play.
                    if (RuntimeManager.CoreSystem.getMasterChannelGroup(out _master) == RESULT.OK) _masterOk = true;
                }
                // The channel starts paused, so its volume is set before any sound is heard, and
                // is then unpaused.
                if (RuntimeManager.CoreSystem.playSound(slot.Sound, _master, true, out Channel ch) == RESULT.OK)
                {
                    try { ch.setVolume(vol); } catch { }
                    try { ch.setPaused(false); } catch { }
                    // Tracked so that later passes can change its volume or stop it.
                    slot.Channels.Add(ch);
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts the end-of-frame loop only if it is not already running, so a second OnEnable
        /// does not add another loop.
        /// </summary>
        private void OnEnable()
        {
            try { SceneManager.sceneLoaded += OnScene; _sub = true; } catch { }
            try { if (_co == null) _co = StartCoroutine(EndOfFrameLoop()); }
            catch { }
        }

        /// <summary>
        /// Unsubscribes, stops the loop, hands the volumes back and then frees the FMOD sounds, so
        /// nothing keeps playing or holds memory after the component is off.
        /// </summary>
        private void OnDisable()
        {
            if (_sub) { try { SceneManager.sceneLoaded -= OnScene; } catch { } _sub = false; }
            if (_co != null) { try { StopCoroutine(_co); } catch { } _co = null; }
            Restore();
            // No custom sound outlives the component.
            for (int i = 0; i < _slots.Length; i++) ReleaseSlot(_slots[i]);
        }

        /// <summary>
        /// Drops references to objects from the old scene and forces an immediate rescan. _applied
        /// is cleared, so Restore is not run against the new scene's events.
        /// </summary>
        private void OnScene(Scene s, LoadSceneMode m)
        {
            _otherIdx.Clear(); _chars.Clear();
            _sas = null; _tool = null; _selfIdx = -1; _nextRescan = 0f;
            _applied = false;
        }

        /// <summary>
        /// Runs before EndOfFrameLoop in the same frame, so the toggles, the rescan and the loaded
        /// sounds are current when ApplyPass runs.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                bool enabled = true;
                try { enabled = DartSettings.GetBool(K_Enabled, true); } catch { }
                bool slotOn = ReadSlotToggles();
                // ReadSlotToggles also sets each slot's On flag, which EnsureSlotLoaded below and
                // ApplyPass later rely on.
                if ((!enabled && !slotOn) || !DartBridge.IsStageLoaded() || DartPerfProbe.BypassAll)
                {
                    if (_applied) Restore();
                    return; // off or no stage: volumes handed back
                }
                if (!_evtSubscribed) _evtSubscribed = DartCharacterEvents.Subscribe(this, OnCharacterSpawn);
                // A swapped custom file must reload even if no rescan is about to fire.
                if (s_importVersion != _lastImportVersion)
                {
                    _lastImportVersion = s_importVersion;
                    for (int i = 0; i < _slots.Length; i++) { ReleaseSlot(_slots[i]); _slots[i].NextLoadCheck = 0f; }
                }
                // If heavy work is refused, _nextRescan is left unchanged, so the rescan is tried
                // again next frame. EndHeavy is called only after TryBeginHeavy succeeded.
                if (Time.unscaledTime >= _nextRescan && DartDirector.TryBeginHeavy("SoundRescan"))
                {
                    _nextRescan = Time.unscaledTime + RescanSec;
                    Rescan();
                    DartDirector.EndHeavy();
                }
                // Load (or reload) the files of enabled custom slots.
                for (int s = 0; s < _slots.Length; s++)
                    if (_slots[s].On)
                        EnsureSlotLoaded(_slots[s]);
            }
            catch { }
        }

        /// <summary>
        /// Checks the same conditions as LateUpdate again, since settings can change in between,
        /// and passes the slider toggle to ApplyPass as volOn.
        /// </summary>
        private IEnumerator EndOfFrameLoop()
        {
            while (true)
            {
                yield return _eof;
                try
                {
                    bool enabled = true;
                    try { enabled = DartSettings.GetBool(K_Enabled, true); } catch { }
                    bool slotOn = ReadSlotToggles();
                    if ((enabled || slotOn) && DartBridge.IsStageLoaded() && _tool != null && _selfIdx >= 0 && !DartPerfProbe.BypassAll)
                    {
                        long t0 = DartPerfProbe.Begin();
                        ApplyPass(enabled);
                        DartPerfProbe.End(t0, "Sound");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Each toggle defaults to false if its read fails. Returns true if any slot is on.
        /// </summary>
        private bool ReadSlotToggles()
        {
            bool any = false;
            for (int i = 0; i < _slots.Length; i++)
            {
                bool v = false;
                try { v = DartSettings.GetBool(_slots[i].Key, false); } catch { }
                _slots[i].On = v;
                any |= v;
            }
            return any;
        }
        // Sliders are 0..200; 100 = neutral (x1).
        private static int ReadKey(string key, int def)
        {
            int v = def;
            try { if (!int.TryParse(DartSettings.GetString(key, def.ToString()), out v)) v = def; }
            catch { v = def; }
            return Mathf.Clamp(v, 0, 200);
        }

        // Entity index of the EntityView on, under or above a character root; -1 if none.
        private static int IndexOf(Transform t)
        {
            try
            {
                EntityView v = t.GetComponent<EntityView>() ?? t.GetComponentInChildren<EntityView>() ?? t.GetComponentInParent<EntityView>();
                if (v != null && v.EntityRef.IsValid) return v.EntityRef.Index;
            }
            catch { }
            return -1;
        }

        // A character carries a skinned mesh with a full rig (80+ bones).
        private static bool LooksLikeCharacter(Transform root)
        {
            try
            {
                foreach (SkinnedMeshRenderer r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (r != null && r.bones != null && r.bones.Length >= 80) return true;
                }
            }
            catch { }
            return false;
        }
    }

    // ================= Spectator Mode (join without occupying a slot) =================
    // While on, the next join is made as a spectator. When already in a Photon room,
    // the local player is flagged as a spectator, and the spectating helper is kept
    // running. Every 0.5 s the mode applies on/off edges immediately and re-arms
    // while on.
    internal sealed class DartSpectatorMode : MonoBehaviour
    {
        /// <summary>
        /// Read through Enabled, which gives false if the setting is missing or the read fails.
        /// </summary>
        public const string K_Enabled = "spectator_mode";
        /// <summary>
        /// Unscaled time of the next poll, so polling keeps going while the game is paused.
        /// </summary>
        private float _next;
        /// <summary>
        /// Last state passed to Apply. It starts false, so an Enabled setting causes Apply(true) on
        /// the first poll, while one that is off at startup never calls Apply(false).
        /// </summary>
        private bool _applied;

        public static bool Enabled
        {
            get { try { return DartSettings.GetBool(K_Enabled, false); } catch { return false; } }
        }

        // Single edge path for toggling on and off.
        public static void Apply(bool on)
        {
            try
            {
                if (on)
                {
                    DartBridge.SetNextJoinAsSpectator(true);
                    try { if (!DartSpectatorReturnFix.Spectating) DartSpectatorReturnFix.BeginSpectating(null, null); } catch { }
                    try { if (DartBridge.IsInPhotonRoom()) DartBridge.SetLocalSpectator(true); } catch { }
                    UnityEngine.Debug.Log("[DartSpectatorMode] ON — spectator armed (pis=1)");
                }
                else
                {
                    // Stop spectating first, then clear the join flag and the room flag.
                    try { DartSpectatorReturnFix.StopSpectating(); } catch { }
                    // Clearing the join flag and the room flag undoes the two flags set in the on
                    // branch.
                    try { DartBridge.SetNextJoinAsSpectator(false); } catch { }
                    try { if (DartBridge.IsInPhotonRoom()) DartBridge.SetLocalSpectator(false); } catch { }
                    UnityEngine.Debug.Log("[DartSpectatorMode] OFF — spectator cleared (pis=0)");
                }
            }
            catch { }
        }

        /// <summary>
        /// An edge calls Apply and returns. Re-arming begins at the next poll, 0.5 s later.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            bool on = Enabled;
            // Edge fires immediately (responsive toggle).
            if (on != _applied) { _applied = on; Apply(on); return; }
            if (!on) return;
            // While ON: re-arm the spectator join and the spectating helper.
            try { DartBridge.SetNextJoinAsSpectator(true); } catch { }
            // Restarts the helper if something else stopped it while the mode is still on.
            try { if (!DartSpectatorReturnFix.Spectating) DartSpectatorReturnFix.BeginSpectating(null, null); } catch { }
        }
    }
}
