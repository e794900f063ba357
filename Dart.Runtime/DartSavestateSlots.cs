/*
 * Multi-slot savestates on top of the game's single savestate. The patched CheatsManager keeps one
 * savestate in its SR2_* statics: bind 2 captures the local character into them and bind 3 applies
 * them. This class reaches those statics by reflection, turns them into a small blob and back, and
 * keeps one blob per slot per map. The statics always hold the active slot's state: switching
 * slots primes them from the new slot, so the next bind 3 loads it. Sync notices a capture made
 * since the last look (the statics no longer match what was last written or read) and stores it
 * in the active slot, or in the active file entry when that entry is writable. Besides the slots,
 * the current map's named entries from DartSavestateStorage can be made active (file mode); the
 * cycle bind walks the unlocked slots, then those entries. A challenge can prime the statics with
 * its own blob; RestoreStaticsToActiveSlot puts the active slot's state back afterwards.
 *
 * Blob layout (little-endian, 60 bytes): "DSS1", entity index and version (int32 each), position
 * X/Y, velocity X/Y and boost as raw FP values (int64 each, 16 fractional bits), facing direction
 * and item hash (int32 each).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Photon.Deterministic;
using Quantum;
using UnityEngine;

namespace Dart.Runtime
{
    internal static class DartSavestateSlots
    {
        const string K_Unlocked = "DART.savestate.unlocked";
        const int BlobLength = 60;
        static readonly byte[] Magic = { (byte)'D', (byte)'S', (byte)'S', (byte)'1' };

        // The SR2_* statics the patcher adds to CheatsManager; looked up once.
        static bool s_reflResolved;
        static FieldInfo s_fHas, s_fEntity, s_fPos, s_fVel, s_fBoost, s_fDir, s_fItem;

        /// <summary>
        /// Slot blobs per map key; a null entry is an empty slot.
        /// </summary>
        static readonly Dictionary<string, byte[][]> s_slots = new Dictionary<string, byte[][]>(StringComparer.Ordinal);
        static int s_active;
        static bool s_inFile;
        static int s_fileIdx;
        /// <summary>
        /// The map seen by the last Sync; a change primes the statics from the new map's active slot.
        /// </summary>
        static string s_syncedMap;
        /// <summary>
        /// What the statics held after the last write or read here (null = no state); a different
        /// value means the game captured a new state in between.
        /// </summary>
        static byte[] s_live;

        /// <summary>Decoded content of a savestate blob.</summary>
        internal struct State
        {
            public int EntityIndex, EntityVersion;
            public long PosX, PosY, VelX, VelY, Boost;
            public int Direction, ItemHash;
        }

        // ───────────── public state ─────────────

        public static int ActiveSlot { get { return s_active; } }
        public static bool InFileMode { get { return s_inFile; } }
        public static int ActiveFileIndex { get { return s_inFile ? s_fileIdx : -1; } }

        public static string CurrentMapKey
        {
            get
            {
                string k = null;
                try { k = DartScoreTracker.TryGetCurrentMapName(); } catch { }
                return k ?? "";
            }
        }

        public static int CurrentMapFileCount
        {
            get
            {
                string map = CurrentMapKey;
                if (map.Length == 0) return 0;
                try { return DartSavestateStorage.GetForMap(map).Count; } catch { return 0; }
            }
        }

        /// <summary>
        /// Number of slots in the cycle and on the badge, from the setting DartDefaults seeds with 2;
        /// using a slot beyond it by its own bind unlocks up to that slot.
        /// </summary>
        public static int UnlockedCount
        {
            get
            {
                int n = 2;
                try { int.TryParse(DartSettings.GetString(K_Unlocked, "2"), out n); } catch { }
                return Mathf.Clamp(n, 1, DartKeyBinds.MaxSlotCount);
            }
        }

        public static bool HasState(int slot)
        {
            if (slot < 0 || slot >= DartKeyBinds.MaxSlotCount) return false;
            Sync();
            return SlotsFor(s_syncedMap)[slot] != null;
        }

        // ───────────── slot actions (binds 10, 18-47) ─────────────

        /// <summary>Bind 10: next unlocked slot, then the map's file entries, then back to slot 1.</summary>
        public static void CycleSlot()
        {
            Sync();
            int files = FileEntries().Count;
            if (!s_inFile && s_active + 1 < UnlockedCount) s_active++;
            else if (!s_inFile && files > 0) { s_inFile = true; s_fileIdx = 0; }
            else if (s_inFile && s_fileIdx + 1 < files) s_fileIdx++;
            else { s_inFile = false; s_active = 0; }
            PrimeFromActive();
            Toast(s_inFile ? "Savestate: " + FileEntries()[s_fileIdx].Name : "Savestate slot " + (s_active + 1));
        }

        /// <summary>Binds 18-27: make a slot active, so the next load applies it.</summary>
        public static void SwitchTo(int slot)
        {
            if (slot < 0 || slot >= DartKeyBinds.MaxSlotCount) return;
            Sync();
            if (slot >= UnlockedCount)
            {
                try { DartSettings.SetString(K_Unlocked, (slot + 1).ToString()); } catch { }
            }
            s_inFile = false;
            s_active = slot;
            PrimeFromActive();
            Toast("Savestate slot " + (slot + 1));
        }

        /// <summary>Binds 28-37: switch to the slot and capture into it (the patched bind 2).</summary>
        public static void SaveTo(int slot)
        {
            if (slot < 0 || slot >= DartKeyBinds.MaxSlotCount) return;
            SwitchTo(slot);
            DartKeyBinds.RequestForceFireOnce(DartKeyBinds.Bind_SaveState, 3);
        }

        /// <summary>Binds 38-47: switch to the slot and apply it (the patched bind 3).</summary>
        public static void LoadFrom(int slot)
        {
            if (slot < 0 || slot >= DartKeyBinds.MaxSlotCount) return;
            SwitchTo(slot);
            if (SlotsFor(s_syncedMap)[slot] == null) { Toast("Savestate slot " + (slot + 1) + " is empty"); return; }
            DartKeyBinds.RequestForceFireOnce(DartKeyBinds.Bind_LoadState, 6);
        }

        // ───────────── statics <-> blob ─────────────

        /// <summary>The state the statics hold now, as a blob; false when there is none.</summary>
        public static bool TrySerializeActive(out byte[] blob)
        {
            blob = ReadStatics();
            return blob != null;
        }

        /// <summary>
        /// Writes a blob into the statics for a following bind 3. The entity is the local player's
        /// when it can be found (a blob may come from another session), else the blob's own. The
        /// active slot keeps its state; RestoreStaticsToActiveSlot puts it back.
        /// </summary>
        public static bool PrimeStaticsFromBlob(byte[] blob)
        {
            if (!TryReadBlob(blob, out State s)) return false;
            Sync();
            if (TryGetLocalPlayerEntityRef(out int idx, out int ver)) { s.EntityIndex = idx; s.EntityVersion = ver; }
            return WriteStatics(s);
        }

        public static void RestoreStaticsToActiveSlot()
        {
            Sync();
            PrimeFromActive();
        }

        /// <summary>
        /// The local player's character entity (the first character when none is marked local).
        /// </summary>
        public static bool TryGetLocalPlayerEntityRef(out int index, out int version)
        {
            index = 0; version = 0;
            try
            {
                GameManager gm = GameManager.Instance;
                StellarSimulationSystem sim = gm != null && gm.SimulationManager != null ? gm.SimulationManager.StellarSystem : null;
                if (sim == null) return false;
                Frame f = sim.PredictedFrame ?? sim.VerifiedFrame;
                if (f == null || !DartSuperBoostOverlay.ResolveLocalEntity(f, sim, out EntityRef er)) return false;
                index = er.Index; version = er.Version;
                return true;
            }
            catch { return false; }
        }

        // ───────────── blob format ─────────────

        internal static byte[] WriteBlob(State s)
        {
            var ms = new MemoryStream(BlobLength);
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Magic);
                w.Write(s.EntityIndex); w.Write(s.EntityVersion);
                w.Write(s.PosX); w.Write(s.PosY);
                w.Write(s.VelX); w.Write(s.VelY);
                w.Write(s.Boost);
                w.Write(s.Direction); w.Write(s.ItemHash);
            }
            return ms.ToArray();
        }

        internal static bool TryReadBlob(byte[] blob, out State s)
        {
            s = default(State);
            if (blob == null || blob.Length != BlobLength) return false;
            for (int i = 0; i < Magic.Length; i++) if (blob[i] != Magic[i]) return false;
            using (var r = new BinaryReader(new MemoryStream(blob, Magic.Length, BlobLength - Magic.Length)))
            {
                s.EntityIndex = r.ReadInt32(); s.EntityVersion = r.ReadInt32();
                s.PosX = r.ReadInt64(); s.PosY = r.ReadInt64();
                s.VelX = r.ReadInt64(); s.VelY = r.ReadInt64();
                s.Boost = r.ReadInt64();
                s.Direction = r.ReadInt32(); s.ItemHash = r.ReadInt32();
            }
            return true;
        }

        // ───────────── internals ─────────────

        /// <summary>
        /// Stores a capture the game made since the last look into the current map's active slot,
        /// or into the active file entry unless it is read-only.
        /// </summary>
        static void Sync()
        {
            string map = CurrentMapKey;
            bool mapChanged = s_syncedMap != null && s_syncedMap != map;
            if (s_syncedMap != map)
            {
                s_syncedMap = map;
                if (s_inFile) { s_inFile = false; s_active = 0; }
            }
            byte[] cur = ReadStatics();
            if (cur == null || (s_live != null && DartSaveGuard.SameBytes(cur, s_live)))
            {
                // No capture since the last look: on a new map the statics follow its active slot.
                if (mapChanged) PrimeFromActive();
                return;
            }
            s_live = cur;
            if (!s_inFile) { SlotsFor(map)[s_active] = cur; return; }
            var files = FileEntries();
            if (s_fileIdx < files.Count && !DartSavestateStorage.IsReadOnly(files[s_fileIdx].Name))
                DartSavestateStorage.SetBlob(files[s_fileIdx], cur);
        }

        /// <summary>Statics := the active slot's or file entry's state, or no state.</summary>
        static void PrimeFromActive()
        {
            byte[] blob = null;
            if (s_inFile)
            {
                var files = FileEntries();
                if (s_fileIdx < files.Count) blob = files[s_fileIdx].Blob;
            }
            else blob = SlotsFor(s_syncedMap ?? CurrentMapKey)[s_active];
            if (blob != null && TryReadBlob(blob, out State s)) { WriteStatics(s); return; }
            if (EnsureReflected() && s_fHas != null)
            {
                try { s_fHas.SetValue(null, false); } catch { }
            }
            s_live = null;
        }

        static IList<DartSavestateStorage.Entry> FileEntries()
        {
            string map = s_syncedMap ?? CurrentMapKey;
            if (map.Length == 0) return new List<DartSavestateStorage.Entry>();
            try { return DartSavestateStorage.GetForMap(map); }
            catch { return new List<DartSavestateStorage.Entry>(); }
        }

        static byte[][] SlotsFor(string map)
        {
            map = map ?? "";
            if (!s_slots.TryGetValue(map, out var arr))
            {
                arr = new byte[DartKeyBinds.MaxSlotCount][];
                s_slots[map] = arr;
            }
            return arr;
        }

        static bool EnsureReflected()
        {
            if (!s_reflResolved)
            {
                s_reflResolved = true;
                try
                {
                    const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                    Type t = typeof(CheatsManager);
                    s_fHas = t.GetField("SR2_HasSavedState", flags);
                    s_fEntity = t.GetField("SR2_SavedEntity", flags);
                    s_fPos = t.GetField("SR2_SavedPosition", flags);
                    s_fVel = t.GetField("SR2_SavedVelocity", flags);
                    s_fBoost = t.GetField("SR2_SavedBoost", flags);
                    s_fDir = t.GetField("SR2_SavedDirection", flags);
                    s_fItem = t.GetField("SR2_SavedItemHash", flags);
                    if (s_fHas == null || s_fPos == null)
                        Debug.LogWarning("[DartSavestateSlots] CheatsManager.SR2_* savestate fields missing — is the game patched?");
                }
                catch (Exception ex) { Debug.LogWarning("[DartSavestateSlots] reflect: " + ex.Message); }
            }
            return s_fHas != null && s_fEntity != null && s_fPos != null && s_fVel != null
                && s_fBoost != null && s_fDir != null && s_fItem != null;
        }

        static byte[] ReadStatics()
        {
            if (!EnsureReflected()) return null;
            try
            {
                if (!(s_fHas.GetValue(null) is bool has) || !has) return null;
                var e = (EntityRef)s_fEntity.GetValue(null);
                var pos = (FPVector2)s_fPos.GetValue(null);
                var vel = (FPVector2)s_fVel.GetValue(null);
                var boost = (FP)s_fBoost.GetValue(null);
                return WriteBlob(new State
                {
                    EntityIndex = e.Index, EntityVersion = e.Version,
                    PosX = pos.X.RawValue, PosY = pos.Y.RawValue,
                    VelX = vel.X.RawValue, VelY = vel.Y.RawValue,
                    Boost = boost.RawValue,
                    Direction = (int)s_fDir.GetValue(null),
                    ItemHash = (int)s_fItem.GetValue(null),
                });
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartSavestateSlots] read statics: " + ex.Message);
                return null;
            }
        }

        /// <summary>Writes every field, HasSavedState last, and records what the statics now hold.</summary>
        static bool WriteStatics(State s)
        {
            if (!EnsureReflected()) return false;
            try
            {
                s_fEntity.SetValue(null, new EntityRef { Index = s.EntityIndex, Version = s.EntityVersion });
                s_fPos.SetValue(null, new FPVector2 { X = Raw(s.PosX), Y = Raw(s.PosY) });
                s_fVel.SetValue(null, new FPVector2 { X = Raw(s.VelX), Y = Raw(s.VelY) });
                s_fBoost.SetValue(null, Raw(s.Boost));
                s_fDir.SetValue(null, s.Direction);
                s_fItem.SetValue(null, s.ItemHash);
                s_fHas.SetValue(null, true);
                s_live = WriteBlob(s);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartSavestateSlots] write statics: " + ex.Message);
                return false;
            }
        }

        static FP Raw(long raw)
        {
            FP v = default(FP);
            v.RawValue = raw;
            return v;
        }

        static void Toast(string msg)
        {
            try { DartDebugOverlay.Log(msg); } catch { }
        }
    }
}
