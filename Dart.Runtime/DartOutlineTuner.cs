/*
 * Each frame, LateUpdate reads the outline settings. When any setting differs from neutral, it
 * periodically rescans scene renderers for character outline materials and records each property's
 * value at first sight. It then scales widths, forces outline colors and depth flags, or raises
 * occluder render queues. The scan fills the shared lists _widths, _colors, _flags,
 * _occluderOrigQueue and _outlineWidthTargets, and both the apply steps and the restore methods
 * walk them. Restore writes the recorded originals back, so anything that clears those lists must
 * restore first and rescan after. Per-slot width factors go through a MaterialPropertyBlock, split
 * by whether the renderer lies under the local player's root. That root comes from the static
 * FindSelfRoot, which uses the simulation's player list or an optional reflection scan and caches
 * hits and misses for different lengths of time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dart.Runtime
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after components with a lower order, so
    /// its material writes land after theirs in the same frame.
    /// </summary>
    [DefaultExecutionOrder(19000)]
    internal sealed class DartOutlineTuner : MonoBehaviour
    {
        /// <summary>
        /// NaN means no global width multiplier has been applied yet, and the width branch in
        /// LateUpdate treats NaN as needing a write.
        /// </summary>
        private float _lastAppliedMul = float.NaN;
        /// <summary>
        /// The -1 and int.MinValue values in these trackers mean "never applied", so the first
        /// comparison with a real 0 or 1 state always differs.
        /// </summary>
        private int _lastAppliedForceOpaque = -1;
        private int _lastAppliedOnTop = -1;
        private int _lastAppliedZTest = int.MinValue;
        /// <summary>
        /// Last occluder queue written and the occluder count at that time; the on-top branch
        /// rewrites render queues only when either one changes.
        /// </summary>
        private int _lastOccQ = int.MinValue;
        private int _lastOccCount = -1;
        /// <summary>
        /// Last scan scope used; a change from a non-sentinel value forces a full restore, a clear
        /// and a rescan.
        /// </summary>
        private int _lastAppliedAllChars = -1;
        private int _lastAppliedOthersOnly = -1;
        /// <summary>
        /// Counts and factors from the last logged width apply; ApplyOutlineWidths logs only when
        /// one of them changes, so steady frames stay quiet.
        /// </summary>
        private int _owLastTargets = -1, _owLastSelf = -1, _owLastOther = -1, _owLastClaimed = -1;
        private float _owLastSelfF = float.NaN, _owLastOthF = float.NaN;
        /// <summary>
        /// Realtime at which the next periodic rescan is due; zero makes the next active frame
        /// rescan if the heavy-work gate allows.
        /// </summary>
        private float _nextRefind;
        private bool _onTopDbgLogged;
        /// <summary>
        /// Local player's root as resolved at the last Refind; candidate filtering and the Self
        /// flag of width targets compare against it.
        /// </summary>
        private Transform _selfRoot;
        /// <summary>
        /// Signature of the last scan's counts and modes, so the scan summary prints only when it
        /// changes.
        /// </summary>
        private string _lastScanLogSig;
        /// <summary>
        /// Becomes true only when Subscribe reports success, so subscription is retried on every
        /// active frame until it does.
        /// </summary>
        private bool _evtSubscribed;
        /// <summary>
        /// Rescan period in seconds; a character spawn cuts it short by zeroing _nextRefind.
        /// </summary>
        private const float RefindSec = 300f;

        /// <summary>
        /// Last settings string and its parsed value. The string is compared by reference, so
        /// parsing runs only when the settings store hands back a different string instance.
        /// </summary>
        private static string s_mulStr;
        private static float s_mulParsed = 1f;
        private static string s_opacityStr;
        private static float s_opacityParsed = 1f;

        /// <summary>
        /// Returns the global width multiplier clamped to 0..5, so "2.5" gives 2.5 and "9" gives 5.
        /// Empty or unparsable text gives 1, and any exception also yields 1.
        /// </summary>
        private static float ReadMul()
        {
            try
            {
                string s = DartSettings.GetString("dbg_outline_mul", "1.00");
                if (ReferenceEquals(s, s_mulStr)) return s_mulParsed;
                s_mulStr = s;
                if (string.IsNullOrEmpty(s)) return s_mulParsed = 1f;
                // Invariant culture makes "1.50" parse the same way under a locale that uses a
                // decimal comma.
                if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    return s_mulParsed = Mathf.Clamp(v, 0f, 5f);
                return s_mulParsed = 1f;
            }
            catch { }
            return 1f;
        }

        /// <summary>
        /// Any one of the three flags turns on opaque mode, so full glow, or full glow for all
        /// characters, forces opacity even when the debug flag is off.
        /// </summary>
        private static bool ReadForceOpaque()
        {
            try
            {
                if (DartSettings.GetBool("dbg_outline_force_opaque", false)) return true;
                if (DartSettings.GetBool("vis_full_glow", false)) return true;
                if (DartSettings.GetBool("vis_full_glow_all_chars", false)) return true;
            }
            catch { }
            return false;
        }

        private static bool ReadAllChars()
        {
            try { return DartSettings.GetBool("vis_full_glow_all_chars", false); }
            catch { return false; }
        }

        private static bool ReadOthersOnly()
        {
            try { return DartSettings.GetBool("vis_full_glow_others_only", false); }
            catch { return false; }
        }

        /// <summary>
        /// The on-top setting; LateUpdate makes it imply all-characters scanning and turns off
        /// others-only while it is set.
        /// </summary>
        private static bool ReadCustomOutlines()
        {
            try { return DartSettings.GetBool("vis_outline_ontop", false); }
            catch { return false; }
        }

        /// <summary>
        /// Reads an integer percentage, clamps it to 0..300 and returns it as a factor, so "150"
        /// gives 1.5, "500" gives 3.0 and text that is no integer gives 1.0.
        /// </summary>
        private static float ReadWidthFactor(string key)
        {
            try
            {
                int v;
                if (!int.TryParse(DartSettings.GetString(key, "100"), out v)) v = 100;
                return Mathf.Clamp(v, 0, 300) / 100f;
            }
            catch { return 1f; }
        }

        /// <summary>
        /// Converts an integer percent to 0..1 using the same reference-equality cache as ReadMul,
        /// so "80" gives 0.8, "-5" gives 0 and unparsable text gives 1.
        /// </summary>
        private static float ReadOpacity01()
        {
            try
            {
                string s = DartSettings.GetString("dbg_outline_opacity", "100");
                if (ReferenceEquals(s, s_opacityStr)) return s_opacityParsed;
                s_opacityStr = s;
                if (int.TryParse(s, out int v)) return s_opacityParsed = Mathf.Clamp01(v * 0.01f);
                return s_opacityParsed = 1f;
            }
            catch { }
            return 1f;
        }

        /// <summary>
        /// Float properties recorded on every newly seen material of a scanned renderer that has
        /// them, whether or not that material is an outline candidate; all of them are scaled by
        /// the global multiplier.
        /// </summary>
        private static readonly string[] KnownWidthProps = new string[]
        {
            "_OutlineWidth", "_OutlineThickness", "_OutlineScale", "_Outline_Width",
            "_Outline_Thickness", "_OutlineSize", "_RimPower", "_OutlineExtrude",
            "_OutlineSize2", "_OutlineGain", "_Thickness",
        };
        /// <summary>
        /// Color properties captured only on outline-candidate materials and recolored while opaque
        /// mode is on.
        /// </summary>
        private static readonly string[] KnownColorProps = new string[]
        {
            "_OutlineColor", "_OutlineColour", "_Outline_Color", "_Outline_Colour",
            "_Outline_Color_Default", "_Outline_Color_Damage", "_RimColor", "_RimColour",
            "_EdgeColor", "_FresnelColor",
        };
        /// <summary>
        /// Looped over exactly like KnownColorProps; with no entries it adds nothing to _colors.
        /// </summary>
        private static readonly string[] LightingKillerColorProps = new string[]
        {
        };

        /// <summary>
        /// One recorded material float: the shared material, the property name and its value at
        /// first scan. That value is both the base for scaling and what restore writes back.
        /// </summary>
        private sealed class FloatEntry
        {
            public Material Mat;
            public string Prop;
            public float Original;
        }

        /// <summary>
        /// In opaque mode an entry with LightingKiller set is written as white with the chosen
        /// alpha; any other entry keeps its recorded RGB.
        /// </summary>
        private sealed class ColorEntry
        {
            public Material Mat;
            public string Prop;
            public Color Original;
            public bool LightingKiller;
        }

        /// <summary>
        /// A render-state float, holding the scanned value for restore and the value forced while
        /// opaque mode is on.
        /// </summary>
        private sealed class FlagEntry
        {
            public Material Mat;
            public string Prop;
            public float Original;
            public float Forced;
        }

        private readonly List<FloatEntry> _widths = new List<FloatEntry>();
        private readonly List<ColorEntry> _colors = new List<ColorEntry>();
        private readonly List<FlagEntry> _flags = new List<FlagEntry>();
        /// <summary>
        /// Materials already processed. A shared material seen on several renderers has its
        /// properties recorded only once, so originals are never captured twice.
        /// </summary>
        private readonly HashSet<Material> _scanned = new HashSet<Material>();
        /// <summary>
        /// Occluder materials mapped to their render queue at first sight; on-top mode moves them
        /// above the outline queue, and restore writes these values back.
        /// </summary>
        private readonly Dictionary<Material, int> _occluderOrigQueue = new Dictionary<Material, int>();
        /// <summary>
        /// Highest positive render queue seen on any outline material, starting from 2000;
        /// occluders are placed OccluderMargin above it.
        /// </summary>
        private int _outlineNativeQ = 2000;

        /// <summary>
        /// A renderer and material slot whose material exposes the thickness multiplier, with its
        /// native multiplier, min and max and whether it lies under the local root. Widths are
        /// written to the slot through a property block and never into the shared material.
        /// </summary>
        private sealed class WidthTarget
        {
            public Renderer R;
            public int Idx;
            public float NativeMult;
            public float NativeMin;
            public float NativeMax;
            public bool Self;
        }

        private readonly List<WidthTarget> _outlineWidthTargets = new List<WidthTarget>();
        private MaterialPropertyBlock _owMpb;
        /// <summary>
        /// True once non-neutral factors have been written, so a later return to neutral factors
        /// restores the native values only once.
        /// </summary>
        private bool _widthsDirty;

        /// <summary>
        /// Maps entries to the renderer they were found on; used only to print hierarchy paths in
        /// the scan dump.
        /// </summary>
        private readonly Dictionary<ColorEntry, Renderer> _entryRenderer = new Dictionary<ColorEntry, Renderer>();
        private readonly Dictionary<FloatEntry, Renderer> _widthRenderer = new Dictionary<FloatEntry, Renderer>();
        /// <summary>
        /// Shaders already dumped, so each shader's property list is printed only once per
        /// component.
        /// </summary>
        private readonly HashSet<Shader> _dumpedShaders = new HashSet<Shader>();

        /// <summary>
        /// Process-wide self-root cache on unscaled time: a found root is reused for 8 seconds, and
        /// a miss is searched again after 1 second.
        /// </summary>
        private static Transform s_selfRootCache;
        private static float s_selfRootCacheAt = -999f;
        private const float SelfRootFoundSec = 8f;
        private const float SelfRootMissSec = 1f;

        /// <summary>
        /// Per-slot thickness properties, driven through property blocks rather than through
        /// material writes.
        /// </summary>
        private const string OutlineMultProp = "_OutlineThicknessMultiplier";
        private const string OutlineMinProp = "_MinOutlineThickness";
        private const string OutlineMaxProp = "_MaxOutlineThickness";
        private const int OnTopZWrite = 1;
        private const int OnTopZTest = 0;
        private const int OnTopCull = 1;
        /// <summary>
        /// Occluders are placed this many queue steps above the outline queue, so an outline queue
        /// of 2450 gives an occluder queue of 2455.
        /// </summary>
        private const int OccluderMargin = 5;

        /// <summary>
        /// Turning the component off writes every recorded original back. The lists are kept, so
        /// turning it on again can reapply from them.
        /// </summary>
        private void OnDisable() { RestoreAll(); }

        /// <summary>
        /// Spawn callback: zeroing the deadline makes the next active LateUpdate rescan, so a newly
        /// spawned character's renderers are picked up.
        /// </summary>
        private void OnCharacterSpawn()
        {
            _nextRefind = 0f;
        }

        /// <summary>
        /// The order of steps matters. A scope change resets state before the rescan, and the
        /// rescan runs before the width write so new entries get scaled. The opaque and on-top
        /// restore runs before the on-top branch, so moving from opaque to on-top starts from the
        /// originals.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                float mul = ReadMul();
                bool forceOpaque = ReadForceOpaque();
                bool customOnTop = ReadCustomOutlines();

                // && binds tighter than ||, so this reads as "all settings neutral" or the global
                // bypass. A multiplier of 1.003 counts as neutral because the tolerance is 0.005.
                if (Mathf.Abs(mul - 1f) < 0.005f && !forceOpaque && !customOnTop || DartPerfProbe.BypassAll)
                {
                    // Restores only if something non-neutral was actually applied, so idle frames
                    // cost nothing. It then records the neutral state so the next idle frame does
                    // not restore again.
                    if (!float.IsNaN(_lastAppliedMul) && Mathf.Abs(_lastAppliedMul - 1f) > 0.005f
                        || _lastAppliedForceOpaque == 1 || _lastAppliedOnTop == 1)
                        RestoreAll();
                    _lastAppliedMul = 1f;
                    _lastAppliedForceOpaque = 0;
                    _lastAppliedOnTop = 0;
                    return;
                }

                // Subscription waits until some feature is active.
                if (!_evtSubscribed) _evtSubscribed = DartCharacterEvents.Subscribe(this, OnCharacterSpawn);

                float now = Time.realtimeSinceStartup;
                // On-top mode always scans every skinned character; others-only applies only to
                // all-characters full glow when on-top is off.
                bool wantAllChars = ReadAllChars() || customOnTop;
                bool wantOthersOnly = !customOnTop && ReadAllChars() && ReadOthersOnly();
                int wantAll = wantAllChars ? 1 : 0;
                int wantOthers = wantOthersOnly ? 1 : 0;
                // A change in scan scope makes every recorded entry invalid. Originals are
                // restored first, while the lists still hold them, then everything is cleared and
                // a rescan forced. The -1 sentinel skips this on the first active frame.
                if ((_lastAppliedAllChars != -1 && _lastAppliedAllChars != wantAll)
                    || (_lastAppliedOthersOnly != -1 && _lastAppliedOthersOnly != wantOthers))
                {
                    RestoreAll();
                    _widths.Clear(); _colors.Clear(); _flags.Clear(); _scanned.Clear();
                    _entryRenderer.Clear();
                    _occluderOrigQueue.Clear(); _outlineWidthTargets.Clear(); _outlineNativeQ = 2000;
                    _nextRefind = 0f;
                }

                bool refoundThisFrame = false;
                // Also rescans whenever nothing has been found yet, so a scene with no outline
                // materials is tried again every frame. If the heavy-work gate refuses, the
                // deadline stays unchanged and the next frame tries again.
                if (now >= _nextRefind || (_widths.Count == 0 && _colors.Count == 0))
                {
                    if (DartDirector.TryBeginHeavy("Outline"))
                    {
                        Refind(wantAllChars, wantOthersOnly);
                        DartDirector.EndHeavy();
                        _nextRefind = now + RefindSec;
                        refoundThisFrame = true;
                    }
                }

                // Widths are rewritten only after a rescan or when the multiplier moves by more
                // than 0.001. Each write is Original times mul, so repeated writes never compound:
                // an original of 0.02 with mul 2 stays 0.04.
                if (refoundThisFrame || float.IsNaN(_lastAppliedMul) || Mathf.Abs(mul - _lastAppliedMul) > 0.001f)
                {
                    for (int i = 0; i < _widths.Count; i++)
                    {
                        FloatEntry e = _widths[i];
                        if (e == null || e.Mat == null) continue;
                        try { e.Mat.SetFloat(e.Prop, e.Original * mul); } catch { }
                    }
                    _lastAppliedMul = mul;
                }

                // Leaving opaque or on-top mode restores colors, flags, queues and slot widths. It
                // also clears the log flag and queue caches, so entering the mode again reapplies
                // everything and logs again.
                if ((_lastAppliedForceOpaque == 1 && !forceOpaque)
                    || (_lastAppliedOnTop == 1 && !customOnTop))
                {
                    RestoreColorsAndFlags();
                    RestoreOutlineWidths();
                    _onTopDbgLogged = false;
                }

                // Opaque values are written on every frame while the mode is on, not only when
                // something changes.
                if (forceOpaque)
                {
                    float opa = ReadOpacity01();
                    for (int i = 0; i < _colors.Count; i++)
                    {
                        ColorEntry e = _colors[i];
                        if (e == null || e.Mat == null) continue;
                        try
                        {
                            // Every color entry the scan creates has LightingKiller set, so
                            // outline colors become white with the chosen alpha; opacity 80 gives
                            // (1,1,1,0.8).
                            Color c = e.LightingKiller
                                ? new Color(1f, 1f, 1f, opa)
                                : new Color(e.Original.r, e.Original.g, e.Original.b, opa);
                            e.Mat.SetColor(e.Prop, c);
                        }
                        catch { }
                    }
                    for (int i = 0; i < _flags.Count; i++)
                    {
                        FlagEntry e = _flags[i];
                        if (e == null || e.Mat == null) continue;
                        try { e.Mat.SetFloat(e.Prop, e.Forced); } catch { }
                    }
                    // Also aligns the alpha of each outline material's main color, writing only
                    // when it differs by more than 0.001. A material with several color entries is
                    // visited once per entry.
                    for (int i = 0; i < _colors.Count; i++)
                    {
                        Material m = _colors[i] != null ? _colors[i].Mat : null;
                        if (m == null) continue;
                        try
                        {
                            Color c = m.color;
                            if (Mathf.Abs(c.a - opa) > 0.001f) { c.a = opa; m.color = c; }
                        }
                        catch { }
                    }
                }

                // On-top applies only while opaque mode is off, because opaque mode writes the
                // flags' Forced values and the two would conflict.
                if (customOnTop && !forceOpaque)
                {
                    ApplyOutlineWidths();
                    // Depth flags are written after a rescan, when on-top mode turns on or when
                    // opaque mode's restore has just undone them, and only for _ZWrite, _ZTest and
                    // _Cull; recorded _Surface entries are left as they are.
                    if (refoundThisFrame || _lastAppliedOnTop != 1 || _lastAppliedForceOpaque == 1)
                    {
                        for (int i = 0; i < _flags.Count; i++)
                        {
                            FlagEntry e = _flags[i];
                            if (e == null || e.Mat == null) continue;
                            try
                            {
                                switch (e.Prop)
                                {
                                    case "_ZWrite": e.Mat.SetFloat("_ZWrite", OnTopZWrite); break;
                                    case "_ZTest":  e.Mat.SetFloat("_ZTest",  OnTopZTest);  break;
                                    case "_Cull":   e.Mat.SetFloat("_Cull",   OnTopCull);   break;
                                }
                            }
                            catch { }
                        }
                    }
                    // Queues are rewritten only when the target queue or the occluder count
                    // changes, so a rescan that raises _outlineNativeQ or adds occluders moves
                    // them all again.
                    int occQ = _outlineNativeQ + OccluderMargin;
                    if (occQ != _lastOccQ || _occluderOrigQueue.Count != _lastOccCount)
                    {
                        foreach (KeyValuePair<Material, int> kv in _occluderOrigQueue)
                        {
                            Material m = kv.Key;
                            if (m == null) continue;
                            try
                            {
                                if (m.renderQueue != occQ) m.renderQueue = occQ;
                            }
                            catch { }
                        }
                        _lastOccQ = occQ;
                        _lastOccCount = _occluderOrigQueue.Count;
                    }
                    // Logs once per activation; the restore paths clear the flag.
                    if (!_onTopDbgLogged)
                    {
                        _onTopDbgLogged = true;
                        Debug.Log("[DartOutlineTuner] outline-on-top applied: flag-sets=" + _flags.Count
                            + " zwrite=" + OnTopZWrite + " ztest=" + OnTopZTest + " cull=" + OnTopCull
                            + " outlineQ=" + _outlineNativeQ
                            + " occluders(inc. char mesh)=" + _occluderOrigQueue.Count
                            + " -> occQ=" + occQ);
                    }
                }

                // The trackers are updated at the end, so an exception earlier in the frame leaves
                // the previous state and the next frame retries the same transitions.
                _lastAppliedForceOpaque = forceOpaque ? 1 : 0;
                _lastAppliedOnTop = customOnTop ? 1 : 0;
                _lastAppliedAllChars = wantAll;
                _lastAppliedOthersOnly = wantOthers;
            }
            catch (Exception ex) { Debug.LogWarning("[DartOutlineTuner] " + ex.Message); }
        }

        /// <summary>
        /// Walks up at most 40 levels, starting with t itself. It returns false when no self root
        /// is known, so every target then counts as "others".
        /// </summary>
        private bool IsUnderSelfRoot(Transform t)
        {
            if (_selfRoot == null) return false;
            int g = 0;
            while (t != null && g++ < 40)
            {
                if (t == _selfRoot) return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Scales each slot's native multiplier, min and max by the self or others factor, so
        /// native 0.1/0.07/0.2 with a factor of 1.5 becomes 0.15/0.105/0.3.
        /// </summary>
        private void ApplyOutlineWidths()
        {
            if (_outlineWidthTargets.Count == 0) return;
            float fSelf = ReadWidthFactor("vis_outline_w_self");
            float fOthers = ReadWidthFactor("vis_outline_w_others");
            // When both factors are neutral, native values are restored only if an earlier frame
            // wrote scaled ones.
            if (Mathf.Abs(fSelf - 1f) < 0.005f && Mathf.Abs(fOthers - 1f) < 0.005f)
            {
                if (_widthsDirty)
                {
                    RestoreOutlineWidths();
                    _widthsDirty = false;
                }
                return;
            }
            _widthsDirty = true;
            if (_owMpb == null) _owMpb = new MaterialPropertyBlock();
            int pMul = Shader.PropertyToID(OutlineMultProp);
            int pMin = Shader.PropertyToID(OutlineMinProp);
            int pMax = Shader.PropertyToID(OutlineMaxProp);
            int selfN = 0, othersN = 0, wrote = 0, skippedClaimed = 0;
            string sample = null;
            float sampleMul = 0f;
            bool sampleSelf = false;

            for (int i = 0; i < _outlineWidthTargets.Count; i++)
            {
                WidthTarget t = _outlineWidthTargets[i];
                if (t == null || t.R == null) continue;
                // Renderers whose outline the user-skin code has claimed are left alone here and
                // in restore, and are counted separately for the log.
                if (DartUserSkin.IsOutlineRendererClaimed(t.R) || DartUserSkin.OutlineOwnedByActiveSkin(t.R))
                {
                    skippedClaimed++;
                    continue;
                }
                if (t.Self) selfN++; else othersN++;
                float f = t.Self ? fSelf : fOthers;
                float mul = t.NativeMult * f;
                try
                {
                    // GetPropertyBlock fills the shared block with this slot's current overrides,
                    // so reusing one block for every target keeps each slot's other properties and
                    // carries nothing over between targets.
                    t.R.GetPropertyBlock(_owMpb, t.Idx);
                    _owMpb.SetFloat(pMul, mul);
                    _owMpb.SetFloat(pMin, t.NativeMin * f);
                    _owMpb.SetFloat(pMax, t.NativeMax * f);
                    t.R.SetPropertyBlock(_owMpb, t.Idx);
                    wrote++;
                    if (sample == null) { sample = t.R.name; sampleMul = mul; sampleSelf = t.Self; }
                }
                catch { }
            }
            // The summary is logged only when the counts, the claimed total or a factor changes.
            if (_outlineWidthTargets.Count != _owLastTargets || selfN != _owLastSelf || othersN != _owLastOther
                || skippedClaimed != _owLastClaimed
                || Mathf.Abs(fSelf - _owLastSelfF) > 0.005f || Mathf.Abs(fOthers - _owLastOthF) > 0.005f)
            {
                _owLastTargets = _outlineWidthTargets.Count;
                _owLastSelf = selfN;
                _owLastOther = othersN;
                _owLastClaimed = skippedClaimed;
                _owLastSelfF = fSelf;
                _owLastOthF = fOthers;
                Debug.Log("[DartOutlineTuner] outline-width apply: targets=" + _outlineWidthTargets.Count
                    + " self=" + selfN + " others=" + othersN
                    + " claimedSkipped=" + skippedClaimed
                    + " wrote=" + wrote
                    + " selfF=" + fSelf.ToString("0.00") + " othF=" + fOthers.ToString("0.00")
                    + " selfRoot=" + (_selfRoot != null ? _selfRoot.name : "<null>")
                    + " sample='" + (sample ?? "<none>") + "' (self=" + sampleSelf
                    + ") -> mult=" + sampleMul.ToString("0.000"));
            }
        }

        /// <summary>
        /// Writes the native values back into each slot's block rather than clearing it, so the
        /// slot keeps explicit overrides equal to the scanned values. Claimed renderers are
        /// skipped, just as in the apply step.
        /// </summary>
        private void RestoreOutlineWidths()
        {
            if (_outlineWidthTargets.Count == 0) return;
            if (_owMpb == null) _owMpb = new MaterialPropertyBlock();
            int pMul = Shader.PropertyToID(OutlineMultProp);
            int pMin = Shader.PropertyToID(OutlineMinProp);
            int pMax = Shader.PropertyToID(OutlineMaxProp);
            for (int i = 0; i < _outlineWidthTargets.Count; i++)
            {
                WidthTarget t = _outlineWidthTargets[i];
                if (t == null || t.R == null) continue;
                if (DartUserSkin.IsOutlineRendererClaimed(t.R) || DartUserSkin.OutlineOwnedByActiveSkin(t.R)) continue;
                try
                {
                    t.R.GetPropertyBlock(_owMpb, t.Idx);
                    _owMpb.SetFloat(pMul, t.NativeMult);
                    _owMpb.SetFloat(pMin, t.NativeMin);
                    _owMpb.SetFloat(pMax, t.NativeMax);
                    t.R.SetPropertyBlock(_owMpb, t.Idx);
                }
                catch { }
            }
            _widthsDirty = false;
        }

        /// <summary>
        /// Builds a root-first path separated by slashes, such as Root/Body/Mesh. It stops climbing
        /// once the text passes 512 characters, so a very deep tree gives a path without its
        /// topmost ancestors.
        /// </summary>
        private static string PathOf(Transform t)
        {
            if (t == null) return "<null>";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            while (t != null)
            {
                if (sb.Length > 0) sb.Insert(0, '/');
                sb.Insert(0, t.name);
                t = t.parent;
                if (sb.Length > 512) break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// A material qualifies when its shader or material name contains "Outline" in any case and
        /// it is not prefixed DART_. Its renderer must also pass the scope test. In all-characters
        /// mode that means any skinned mesh, narrowed by othersOnly to renderers under selfRoot,
        /// which passes none when selfRoot is null. Otherwise some ancestor within 16 levels must
        /// have a name that matches a catalog character.
        /// </summary>
        private static bool LooksLikeOutlineCandidate(Material mat, Renderer r, bool allChars, bool othersOnly, Transform selfRoot)
        {
            if (mat == null) return false;
            if (mat.name != null && mat.name.StartsWith("DART_", StringComparison.Ordinal)) return false;
            bool outlineMat = (mat.shader != null
                               && mat.shader.name.IndexOf("Outline", StringComparison.OrdinalIgnoreCase) >= 0)
                              || (mat.name != null
                                  && mat.name.IndexOf("Outline", StringComparison.OrdinalIgnoreCase) >= 0);
            if (!outlineMat) return false;
            if (r == null || r.transform == null) return false;

            if (allChars)
            {
                if (!(r is SkinnedMeshRenderer)) return false;
                if (othersOnly)
                {
                    if (selfRoot == null) return false;
                    Transform p = r.transform;
                    int guard = 0;
                    while (p != null && guard++ < 32)
                    {
                        if (p == selfRoot) return true;
                        p = p.parent;
                    }
                    return false;
                }
                return true;
            }

            Transform t = r.transform;
            int depth = 0;
            while (t != null && depth++ < 16)
            {
                if (NameIsAnyCharacter(t.name)) return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive substring match against every catalog entry's Name and TokenName, so a
        /// short catalog name matches any transform name that contains it.
        /// </summary>
        private static bool NameIsAnyCharacter(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            var all = DartSkinCatalog.All;
            for (int i = 0; i < all.Length; i++)
            {
                DartSkinCatalog.Character c = all[i];
                if (c == null) continue;
                if (!string.IsNullOrEmpty(c.Name)
                    && n.IndexOf(c.Name, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (!string.IsNullOrEmpty(c.TokenName)
                    && n.IndexOf(c.TokenName, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Cached lookup shared by every caller. After a miss at time 10 the next real search
        /// happens at 11; after a hit at 10 it happens at 18. The cached value is the search result
        /// lifted by LiftToRendererRoot.
        /// </summary>
        internal static Transform FindSelfRoot()
        {
            float ttl = s_selfRootCache != null ? SelfRootFoundSec : SelfRootMissSec;
            if (Time.unscaledTime - s_selfRootCacheAt < ttl) return s_selfRootCache;
            s_selfRootCacheAt = Time.unscaledTime;
            s_selfRootCache = LiftToRendererRoot(FindSelfRootUncached());
            return s_selfRootCache;
        }

        /// <summary>
        /// Climbs at most five levels from t. It stops before any ancestor whose subtree holds more
        /// than one character manager, so the result never spans two characters. It also stops at
        /// the first level whose subtree has a skinned mesh with 8 or more bones. It returns the
        /// last level accepted, which is t itself when t already fails.
        /// </summary>
        private static Transform LiftToRendererRoot(Transform t)
        {
            if (t == null) return null;
            Transform a = t;
            Transform below = t;
            for (int g = 0; a != null && g < 5; a = a.parent, g++)
            {
                int mgrs = 0;
                bool hasRig = false;
                try
                {
                    // Includes inactive children; the bone check runs only when the level holds at
                    // most one manager, and an exception ends the climb at the previous level.
                    StellarCharacterManager[] ms = a.GetComponentsInChildren<StellarCharacterManager>(true);
                    mgrs = ms != null ? ms.Length : 0;
                    if (mgrs <= 1)
                    {
                        SkinnedMeshRenderer[] srs = a.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                        if (srs != null)
                            for (int i = 0; i < srs.Length; i++)
                            {
                                SkinnedMeshRenderer sr = srs[i];
                                if (sr == null) continue;
                                int bn = 0;
                                try { bn = sr.bones != null ? sr.bones.Length : 0; }
                                catch { }
                                if (bn >= 8) { hasRig = true; break; }
                            }
                    }
                }
                catch { break; }
                if (mgrs > 1) break;
                below = a;
                if (hasRig) break;
            }
            return below;
        }

        /// <summary>
        /// Reflection results for the legacy scan. Probing happens once per process, even when some
        /// types are never found.
        /// </summary>
        private static bool s_selfTypesProbed;
        private static Type s_tCharIndicator;
        private static Type s_tCharManager;
        private static Type s_tCmBase;
        /// <summary>
        /// Earliest unscaled time for the next not-found diagnostic, which keeps them 30 seconds
        /// apart.
        /// </summary>
        private static float s_nullDiagNext;

        /// <summary>
        /// Searches only assemblies whose names start with Assembly-CSharp or contain Cinemachine,
        /// matching types by simple name and requiring a MonoBehaviour subtype; the first match per
        /// name wins. An assembly whose GetTypes throws is skipped entirely.
        /// </summary>
        private static void ProbeSelfRootTypes()
        {
            if (s_selfTypesProbed) return;
            s_selfTypesProbed = true;
            try
            {
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < asms.Length; i++)
                {
                    string an = null;
                    try { an = asms[i].GetName().Name; } catch { }
                    if (string.IsNullOrEmpty(an)) continue;
                    bool isGame = an.StartsWith("Assembly-CSharp", StringComparison.Ordinal)
                        || an.IndexOf("Cinemachine", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!isGame) continue;
                    Type[] types;
                    try { types = asms[i].GetTypes(); }
                    catch { continue; }
                    for (int k = 0; k < types.Length; k++)
                    {
                        Type t = types[k];
                        if (t == null) continue;
                        string n = t.Name;
                        if (n == "CharacterIndicator")
                        {
                            if (s_tCharIndicator == null && typeof(MonoBehaviour).IsAssignableFrom(t)) s_tCharIndicator = t;
                        }
                        else if (n == "SpeedRunnersCharacterManager")
                        {
                            if (s_tCharManager == null && typeof(MonoBehaviour).IsAssignableFrom(t)) s_tCharManager = t;
                        }
                        else if (n == "CinemachineVirtualCameraBase")
                        {
                            if (s_tCmBase == null && typeof(MonoBehaviour).IsAssignableFrom(t)) s_tCmBase = t;
                        }
                    }
                }
            }
            catch { }
            Debug.Log("[DartOutlineTuner] self-root types: indicator=" + (s_tCharIndicator != null)
                + " manager=" + (s_tCharManager != null) + " cinemachine=" + (s_tCmBase != null));
        }

        /// <summary>
        /// Finds live objects of the type, inactive ones included, cast to MonoBehaviour; elements
        /// that are not MonoBehaviours become null, and callers skip them. A null type or a failure
        /// gives an empty array.
        /// </summary>
        private static MonoBehaviour[] FindAllOf(Type t)
        {
            if (t == null) return Array.Empty<MonoBehaviour>();
            try
            {
                UnityEngine.Object[] objs = UnityEngine.Object.FindObjectsByType(t, FindObjectsInactive.Include, FindObjectsSortMode.None);
                if (objs == null) return Array.Empty<MonoBehaviour>();
                var arr = new MonoBehaviour[objs.Length];
                for (int i = 0; i < objs.Length; i++) arr[i] = objs[i] as MonoBehaviour;
                return arr;
            }
            catch { return Array.Empty<MonoBehaviour>(); }
        }

        private static bool s_loggedSimRoot;

        /// <summary>
        /// Prefers the simulation registry. If the simulation has players but no local character,
        /// it returns null without falling back to a scene scan. The legacy scan runs only when the
        /// simulation is not live and selfroot_legacy_scan is on. The perf probe closes on every
        /// exit path.
        /// </summary>
        private static Transform FindSelfRootUncached()
        {
            long t0 = DartPerfProbe.Begin();
            try
            {
                bool simLive;
                Transform simRoot = SelfRootFromSimulation(out simLive);
                if (simRoot != null)
                {
                    if (DartBuildInfo.IsTestRealm && !s_loggedSimRoot)
                    {
                        s_loggedSimRoot = true;
                        Console.WriteLine("[DartOutlineTuner] self root from simulation registry: '"
                            + simRoot.name + "'");
                    }
                    return simRoot;
                }
                if (simLive)
                {
                    if (DartBuildInfo.IsTestRealm && Time.unscaledTime >= s_nullDiagNext)
                    {
                        s_nullDiagNext = Time.unscaledTime + 30f;
                        Console.WriteLine("[DartOutlineTuner] simulation live but no LOCAL character registered (spectator / not spawned yet) — self-scoped features idle");
                    }
                    return null;
                }

                bool legacyScan = false;
                try { legacyScan = DartSettings.GetBool("selfroot_legacy_scan", false); }
                catch { }
                return legacyScan ? FindSelfRootUncachedCore() : null;
            }
            finally { DartPerfProbe.End(t0, "SelfRoot"); }
        }

        /// <summary>
        /// simLive becomes true as soon as the player list is non-empty, even if no local character
        /// is found afterwards. For a local player it tries each character's view transform, then
        /// its manager's transform. An inactive root is skipped while later characters remain, so
        /// the last character is returned even when inactive.
        /// </summary>
        private static Transform SelfRootFromSimulation(out bool simLive)
        {
            simLive = false;
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null) return null;
                SimulationManager sim = gm.SimulationManager;
                if (sim == null) return null;
                StellarSimulationSystem sys = sim.StellarSystem;
                if (sys == null) return null;
                List<PlayerSimulationData> players = sys.CurrentPlayers;
                if (players == null || players.Count == 0) return null;
                simLive = true;
                for (int pi = 0; pi < players.Count; pi++)
                {
                    PlayerSimulationData pl = players[pi];
                    if (!pl.LocalPlayer || pl.Characters == null) continue;
                    for (int ci = 0; ci < pl.Characters.Count; ci++)
                    {
                        StellarCharacterData ch = pl.Characters[ci];
                        Transform root = null;
                        try
                        {
                            EntityView ev = ch.EntityView;
                            if (ev != null) root = ev.transform;
                        }
                        catch { }
                        if (root == null)
                        {
                            try
                            {
                                StellarCharacterManager mgr = ch.StellarCharacterManager;
                                if (mgr != null) root = mgr.transform;
                            }
                            catch { }
                        }
                        if (root == null) continue;
                        bool active = true;
                        try { active = root.gameObject.activeInHierarchy; }
                        catch { }
                        if (!active && ci + 1 < pl.Characters.Count) continue;
                        return root;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries three strategies in order. First, an initialized character indicator's follow
        /// point, climbed to a character-named or manager-bearing ancestor. Second, an active
        /// virtual camera's Follow target, climbed the same way. Third, a lone active in-scene
        /// manager. If any reflected type is missing, each strategy filters the full MonoBehaviour
        /// list by type name instead.
        /// </summary>
        private static Transform FindSelfRootUncachedCore()
        {
            try
            {
                ProbeSelfRootTypes();
                bool typed = s_tCharIndicator != null && s_tCharManager != null && s_tCmBase != null;
                MonoBehaviour[] scene = typed ? null : Resources.FindObjectsOfTypeAll<MonoBehaviour>();
                MonoBehaviour[] inds = typed ? FindAllOf(s_tCharIndicator) : scene;
                MonoBehaviour[] cams = typed ? FindAllOf(s_tCmBase) : scene;
                MonoBehaviour[] mgrs = typed ? FindAllOf(s_tCharManager) : scene;

                // The first indicator that reaches a follow point decides the result; the loop
                // returns inside and never tries a second indicator after that.
                for (int i = 0; i < inds.Length; i++)
                {
                    MonoBehaviour b = inds[i];
                    if (b == null) continue;
                    Type t = b.GetType();
                    if (t.Name != "CharacterIndicator") continue;
                    FieldInfo fi = t.GetField("Initialized");
                    if (fi == null) continue;
                    object iv = fi.GetValue(b);
                    if (!(iv is bool) || !(bool)iv) continue;
                    FieldInfo ff = t.GetField("UIWorldIndicator");
                    if (ff == null) continue;
                    Component uiw = ff.GetValue(b) as Component;
                    if (uiw == null) continue;
                    // followPoint is a non-public instance field, so it needs explicit binding
                    // flags.
                    FieldInfo fp = uiw.GetType().GetField("followPoint", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (fp == null) continue;
                    Transform fpt = fp.GetValue(uiw) as Transform;
                    if (fpt == null) continue;
                    Transform cur = fpt;
                    int guard = 0;
                    Transform top = fpt;
                    while (cur != null && guard++ < 32)
                    {
                        if (NameIsAnyCharacter(cur.name)) return cur;
                        MonoBehaviour[] mbs = cur.GetComponents<MonoBehaviour>();
                        for (int j = 0; j < mbs.Length; j++)
                        {
                            if (mbs[j] != null && mbs[j].GetType().Name == "SpeedRunnersCharacterManager")
                                return cur;
                        }
                        top = cur;
                        cur = cur.parent;
                    }
                    return top; // hard cap: indicator's own topmost ancestor
                }

                Transform followRoot = null;
                Transform anyFollow = null;
                for (int i = 0; i < cams.Length; i++)
                {
                    MonoBehaviour cam = cams[i];
                    if (cam == null) continue;
                    string cn = cam.GetType().Name;
                    // Only these camera type names are considered, and the Follow target is read
                    // through reflection.
                    if (cn != "CinemachineVirtualCamera" && cn != "CinemachineFreeLook"
                        && cn != "CinemachineBlendListCamera" && cn != "CinemachineStateDrivenCamera"
                        && cn != "CinemachineCamera" && cn != "CinemachineVirtualCameraBase") continue;
                    if (!cam.isActiveAndEnabled) continue;
                    PropertyInfo pf = cam.GetType().GetProperty("Follow");
                    if (pf == null) continue;
                    Transform fw = pf.GetValue(cam, null) as Transform;
                    if (fw == null) continue;
                    if (anyFollow == null) anyFollow = fw;
                    Transform cur = fw;
                    int guard = 0;
                    while (cur != null && guard++ < 32)
                    {
                        if (NameIsAnyCharacter(cur.name)) { followRoot = cur; break; }
                        MonoBehaviour[] mbs = cur.GetComponents<MonoBehaviour>();
                        for (int j = 0; j < mbs.Length; j++)
                        {
                            if (mbs[j] != null && mbs[j].GetType().Name == "SpeedRunnersCharacterManager")
                            { followRoot = cur; break; }
                        }
                        if (followRoot != null) break;
                        cur = cur.parent;
                    }
                    if (followRoot != null) break;
                }
                if (followRoot != null) return followRoot;

                // Accepted only when exactly one active in-scene manager exists. With two or more,
                // live exceeds 1 and the method falls through to return null.
                Transform managerRoot = null;
                int live = 0;
                for (int i = 0; i < mgrs.Length; i++)
                {
                    MonoBehaviour m = mgrs[i];
                    if (m == null || m.GetType().Name != "SpeedRunnersCharacterManager") continue;
                    GameObject go = m.gameObject;
                    if (go == null) continue;
                    if (!go.activeInHierarchy) continue;          // hidden isn't the camera target
                    if (!go.scene.IsValid()) continue;            // pooled/template
                    managerRoot = m.transform;
                    if (++live > 1) break;
                }
                if (live == 1 && managerRoot != null) return managerRoot;

                // In test builds with a stage loaded, this reports counts at most every 30
                // seconds. The manager count stops at 2 because of the early break above, which is
                // why a "+" follows it.
                if (followRoot == null && DartBuildInfo.IsTestRealm && Time.unscaledTime >= s_nullDiagNext)
                {
                    bool stageUp = false;
                    try { stageUp = DartBridge.IsStageLoaded(); }
                    catch { }
                    if (stageUp)
                    {
                        s_nullDiagNext = Time.unscaledTime + 30f;
                        int init = 0;
                        for (int i = 0; i < inds.Length; i++)
                        {
                            MonoBehaviour b = inds[i];
                            if (b == null || b.GetType().Name != "CharacterIndicator") continue;
                            try
                            {
                                FieldInfo fi = b.GetType().GetField("Initialized");
                                if (fi != null && fi.GetValue(b) is bool iv && iv) init++;
                            }
                            catch { }
                        }
                        Console.WriteLine("[DartOutlineTuner] self root NOT found in a loaded stage: indicators="
                            + inds.Length + " (initialized " + init + ") cameras=" + cams.Length
                            + " managers=" + live + "+ typed=" + typed
                            + " — Self/Others scopes, view smoothing, others-trails and sound scope are inactive until this resolves");
                    }
                }
                // followRoot is always null here, since a found value returned earlier.
                return followRoot;
            }
            catch { return null; }
        }

        /// <summary>
        /// Per-token preview-root cache, flushed all at once when more than a second has passed
        /// since the last flush. Null results are cached too, so a miss is not searched again
        /// within that second.
        /// </summary>
        private static float s_previewCacheAt = -999f;
        private static readonly Dictionary<string, Transform> s_previewCache =
            new Dictionary<string, Transform>(StringComparer.Ordinal);
        private const float PreviewCacheSec = 1f;

        /// <summary>
        /// A null token shares the key of the empty string.
        /// </summary>
        internal static Transform FindPreviewRoot(string equippedToken)
        {
            string key = equippedToken ?? "";
            float now = Time.unscaledTime;
            if (now - s_previewCacheAt > PreviewCacheSec)
            {
                s_previewCache.Clear();
                s_previewCacheAt = now;
            }
            Transform hit;
            if (s_previewCache.TryGetValue(key, out hit)) return hit;
            long tpv = DartPerfProbe.Begin();
            Transform root = FindPreviewRootUncached(equippedToken);
            DartPerfProbe.End(tpv, "PreviewRoot");
            s_previewCache[key] = root;
            return root;
        }

        /// <summary>
        /// Picks the first in-scene skinned mesh with at least 2000 vertices and 80 bones that sits
        /// under an ancestor whose name contains "Visuals Prefab", and returns that ancestor. When
        /// a token is given, one of the mesh's materials must also carry it.
        /// </summary>
        private static Transform FindPreviewRootUncached(string equippedToken)
        {
            try
            {
                SkinnedMeshRenderer[] all = DartSceneScan.FindAllIncludingInactive<SkinnedMeshRenderer>();
                if (all != null)
                    for (int i = 0; i < all.Length; i++)
                    {
                        SkinnedMeshRenderer r = all[i];
                        if (r == null) continue;
                        Mesh m = null;
                        try { m = r.sharedMesh; } catch { }
                        if (m == null) continue;
                        int verts = 0;
                        try { verts = m.vertexCount; } catch { }
                        if (verts < 2000) continue;
                        int bones = 0;
                        try { Transform[] bt = r.bones; bones = bt != null ? bt.Length : 0; }
                        catch { }
                        if (bones < 80) continue;
                        GameObject go = r.gameObject;
                        if (go == null) continue;
                        try { if (!go.scene.IsValid()) continue; }
                        catch { continue; }
                        Transform anchor = null;
                        Transform qt = r.transform;
                        int gq = 0;
                        while (qt != null && gq++ < 32)
                        {
                            string tqn = qt.name ?? "";
                            // Keeps overwriting the anchor while climbing, so the highest matching
                            // ancestor wins.
                            if (tqn.IndexOf("Visuals Prefab", StringComparison.OrdinalIgnoreCase) >= 0) anchor = qt;
                            qt = qt.parent;
                        }
                        if (anchor == null) continue;
                        if (!string.IsNullOrEmpty(equippedToken))
                        {
                            bool token = false;
                            Material[] mats = null;
                            try { mats = r.sharedMaterials; } catch { }
                            if (mats != null)
                                for (int k = 0; k < mats.Length; k++)
                                {
                                    Material mm = mats[k];
                                    if (mm != null && DartUserSkin.MaterialCarriesToken(mm, equippedToken)) { token = true; break; }
                                }
                            if (!token) continue;
                        }
                        return anchor;
                    }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Resolves the self root only when othersOnly scoping or non-neutral width factors need
        /// it, falling back to the preview root. Only the renderer map and the width targets are
        /// cleared here. Entries for materials already in _scanned persist, because _scanned
        /// prevents a second recording.
        /// </summary>
        private void Refind(bool allChars, bool othersOnly)
        {
            float fSelf = ReadWidthFactor("vis_outline_w_self");
            float fOthers = ReadWidthFactor("vis_outline_w_others");
            bool widthsAdjusted = Mathf.Abs(fSelf - 1f) >= 0.005f || Mathf.Abs(fOthers - 1f) >= 0.005f;
            _selfRoot = (allChars && othersOnly) || widthsAdjusted
                ? (FindSelfRoot() ?? FindPreviewRoot(null)) : null;
            _entryRenderer.Clear();
            _outlineWidthTargets.Clear();
            ScanRenderers(DartSceneScan.Renderers(0.05f), allChars, othersOnly);

            // A signature such as "12/8/16/10/1/0" built from the counts and modes; the summary
            // prints only when it changes.
            string sig = _widths.Count + "/" + _colors.Count + "/" + _flags.Count + "/" + _scanned.Count
                         + "/" + (allChars ? 1 : 0) + "/" + (othersOnly ? 1 : 0);
            if (sig != _lastScanLogSig)
            {
                _lastScanLogSig = sig;
                Console.WriteLine("[DartOutlineTuner] scan: width-props=" + _widths.Count
                    + " color-props=" + _colors.Count + " flag-props=" + _flags.Count
                    + " unique-mats=" + _scanned.Count + " allChars=" + allChars + " othersOnly=" + othersOnly
                    + " selfRoot=" + (_selfRoot != null ? _selfRoot.name : "<null>"));
                // Dumps up to 64 entries of each kind; null entries still count toward the limit.
                if (DartDebugOverlay.IsVisible)
                {
                    int n = 0;
                    for (int i = 0; i < _widths.Count && n < 64; i++, n++)
                    {
                        FloatEntry e = _widths[i];
                        if (e == null || e.Mat == null) continue;
                        string shaderName = e.Mat.shader != null ? e.Mat.shader.name : "<null>";
                        Renderer rr; _widthRenderer.TryGetValue(e, out rr);
                        string path = rr != null ? PathOf(rr.transform) : "<unknown>";
                        Console.WriteLine("[DartOutlineTuner]   W path='" + path + "' mat='" + e.Mat.name + "' shader='" + shaderName + "' prop='" + e.Prop + "' orig=" + e.Original.ToString("0.000"));
                    }
                    n = 0;
                    for (int i = 0; i < _colors.Count && n < 64; i++, n++)
                    {
                        ColorEntry e = _colors[i];
                        if (e == null || e.Mat == null) continue;
                        string shaderName = e.Mat.shader != null ? e.Mat.shader.name : "<null>";
                        Renderer rr; _entryRenderer.TryGetValue(e, out rr);
                        string path = rr != null ? PathOf(rr.transform) : "<unknown>";
                        Console.WriteLine("[DartOutlineTuner]   C path='" + path + "' mat='" + e.Mat.name + "' shader='" + shaderName + "' prop='" + e.Prop + "' lightKiller=" + e.LightingKiller);
                    }
                }
            }
        }

        /// <summary>
        /// For each renderer it adds one width target, then classifies every slot as an occluder or
        /// not, then records new materials' properties. Occluder queues are checked on every scan,
        /// but property entries are recorded only when a material is first seen.
        /// </summary>
        private void ScanRenderers(Renderer[] renderers, bool allChars, bool othersOnly)
        {
            if (renderers == null) return;
            for (int ri = 0; ri < renderers.Length; ri++)
            {
                Renderer r = renderers[ri];
                if (r == null) continue;
                Material[] mats;
                try { mats = r.sharedMaterials; } catch { continue; }
                if (mats == null) continue;
                // Custom tiles flagged as outline occluders register all their materials as
                // occluders.
                bool isOccluder = false;
                try { isOccluder = DartCustomTiles.IsOutlineOccluder(r.gameObject); } catch { }
                // True when any slot is an outline candidate; the renderer's other materials below
                // queue 2500 are then also registered as occluders.
                bool charOutline = false;
                for (int k = 0; k < mats.Length; k++)
                    if (mats[k] != null && LooksLikeOutlineCandidate(mats[k], r, allChars, othersOnly, _selfRoot))
                    { charOutline = true; break; }

                for (int mi = 0; mi < mats.Length; mi++)
                {
                    Material mat = mats[mi];
                    if (mat == null) continue;
                    if (!LooksLikeOutlineCandidate(mat, r, allChars, othersOnly, _selfRoot)) continue;

                    if (mat.HasProperty(OutlineMultProp))
                    {
                        // A missing or near-zero multiplier falls back to 0.1, so scaling always
                        // has a nonzero base; a missing min or max gets its default.
                        float mul = 0.1f;
                        try { mul = mat.GetFloat(OutlineMultProp); } catch { }
                        if (mul <= 0.0001f) mul = 0.1f;
                        float min = 0.07f;
                        if (mat.HasProperty(OutlineMinProp))
                        { try { min = mat.GetFloat(OutlineMinProp); } catch { } }
                        float max = 0.2f;
                        if (mat.HasProperty(OutlineMaxProp))
                        { try { max = mat.GetFloat(OutlineMaxProp); } catch { } }
                        _outlineWidthTargets.Add(new WidthTarget
                        {
                            R = r, Idx = mi,
                            NativeMult = mul, NativeMin = min, NativeMax = max,
                            Self = IsUnderSelfRoot(r.transform),
                        });
                        // Only the first qualifying slot becomes a width target, so each renderer
                        // has at most one.
                        break;
                    }
                }

                for (int mi = 0; mi < mats.Length; mi++)
                {
                    Material mat = mats[mi];
                    if (mat == null) continue;
                    // The first capture wins and is never overwritten, so a queue already raised
                    // by on-top mode is not mistaken for the original while the entry remains.
                    if (isOccluder && !_occluderOrigQueue.ContainsKey(mat))
                    {
                        try { _occluderOrigQueue[mat] = mat.renderQueue; }
                        catch { }
                    }
                    else if (charOutline && !_occluderOrigQueue.ContainsKey(mat))
                    {
                        try
                        {
                            bool isThis = LooksLikeOutlineCandidate(mat, r, allChars, othersOnly, _selfRoot);
                            bool isOdin = mat.name != null && mat.name.StartsWith("DART_", StringComparison.Ordinal);
                            // Excludes the outline material itself and DART_-prefixed materials,
                            // and only queues below 2500 are captured.
                            if (!isThis && !isOdin && mat.renderQueue < 2500)
                                _occluderOrigQueue[mat] = mat.renderQueue;
                        }
                        catch { }
                    }
                    // Everything below runs once per material until a scope change clears
                    // _scanned.
                    if (_scanned.Contains(mat)) continue;
                    _scanned.Add(mat);

                    bool outlineMat = LooksLikeOutlineCandidate(mat, r, allChars, othersOnly, _selfRoot);
                    if (outlineMat)
                    {
                        try
                        {
                            int q = mat.renderQueue;
                            // Tracks the highest outline queue, so occluders end up drawn after
                            // every outline material.
                            if (q > 0 && q > _outlineNativeQ) _outlineNativeQ = q;
                        }
                        catch { }
                    }

                    // Width properties are recorded for every newly seen material on this
                    // renderer, not only for outline candidates.
                    for (int p = 0; p < KnownWidthProps.Length; p++)
                    {
                        string prop = KnownWidthProps[p];
                        try
                        {
                            if (!mat.HasProperty(prop)) continue;
                            float v = mat.GetFloat(prop);
                            FloatEntry e = new FloatEntry { Mat = mat, Prop = prop, Original = v };
                            _widths.Add(e);
                            _widthRenderer[e] = r;
                        }
                        catch { }
                    }

                    // Runs for every new material; the dump method does its own filtering by
                    // shader name.
                    DumpShaderPropsIfRelevant(r, mat);

                    if (outlineMat)
                    {
                        for (int p = 0; p < KnownColorProps.Length; p++)
                        {
                            string prop = KnownColorProps[p];
                            try
                            {
                                if (!mat.HasProperty(prop)) continue;
                                Color c = mat.GetColor(prop);
                                ColorEntry e = new ColorEntry { Mat = mat, Prop = prop, Original = c, LightingKiller = true };
                                _colors.Add(e);
                                _entryRenderer[e] = r;
                            }
                            catch { }
                        }
                        for (int p = 0; p < LightingKillerColorProps.Length; p++)
                        {
                            string prop = LightingKillerColorProps[p];
                            try
                            {
                                if (!mat.HasProperty(prop)) continue;
                                Color c = mat.GetColor(prop);
                                ColorEntry e = new ColorEntry { Mat = mat, Prop = prop, Original = c, LightingKiller = true };
                                _colors.Add(e);
                                _entryRenderer[e] = r;
                            }
                            catch { }
                        }

                        // Forced values for opaque mode are _ZWrite 1, _Cull 0, _Surface 0 and
                        // _ZTest LessEqual; properties the material lacks are skipped.
                        TryAddFlag(mat, "_ZWrite", 1f);
                        TryAddFlag(mat, "_Cull",   0f);
                        TryAddFlag(mat, "_Surface", 0f);
                        TryAddFlag(mat, "_ZTest", (float)CompareFunction.LessEqual);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the material's current value as the original to restore; a property the material
        /// lacks, or a read that throws, adds nothing.
        /// </summary>
        private void TryAddFlag(Material mat, string prop, float forced)
        {
            try
            {
                if (!mat.HasProperty(prop)) return;
                float orig = mat.GetFloat(prop);
                _flags.Add(new FlagEntry { Mat = mat, Prop = prop, Original = orig, Forced = forced });
            }
            catch { }
        }

        /// <summary>
        /// Prints every property of each shader whose name contains Character, Frogman, _CH_ or
        /// Outline, once per shader, using the first material seen as the source of sample values.
        /// </summary>
        private void DumpShaderPropsIfRelevant(Renderer r, Material mat)
        {
            try
            {
                if (mat == null || mat.shader == null) return;
                Shader s = mat.shader;
                string name = s.name ?? "";
                bool relevant = name.IndexOf("Character", StringComparison.OrdinalIgnoreCase) >= 0
                             || name.IndexOf("Frogman", StringComparison.OrdinalIgnoreCase) >= 0
                             || name.IndexOf("_CH_", StringComparison.OrdinalIgnoreCase) >= 0
                             || name.IndexOf("Outline", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!relevant) return;
                if (_dumpedShaders.Contains(s)) return;
                _dumpedShaders.Add(s);

                int nProps = 0;
                try { nProps = s.GetPropertyCount(); } catch { nProps = 0; }
                string rpath = (r != null && r.transform != null) ? PathOf(r.transform) : "<?>";
                Console.WriteLine("[DartOutlineTuner][DUMP] shader='" + name + "' propCount=" + nProps
                    + " sampleMat='" + mat.name + "' samplePath='" + rpath + "'");
                for (int i = 0; i < nProps; i++)
                {
                    string pn = "?", pt = "?", val = "?";
                    try { pn = s.GetPropertyName(i); } catch { }
                    try { pt = s.GetPropertyType(i).ToString(); } catch { }
                    try
                    {
                        if (string.IsNullOrEmpty(pn)) { val = "<noname>"; }
                        else if (!mat.HasProperty(pn)) { val = "<not-on-mat>"; }
                        else
                        {
                            // Property types are matched by their enum names, so any type not
                            // listed prints "?".
                            switch (pt)
                            {
                                case "Float":
                                case "Range":
                                    val = mat.GetFloat(pn).ToString("0.000", CultureInfo.InvariantCulture); break;
                                case "Color":
                                    { Color c = mat.GetColor(pn);
                                      val = "rgba(" + c.r.ToString("0.00") + "," + c.g.ToString("0.00") + "," + c.b.ToString("0.00") + "," + c.a.ToString("0.00") + ")"; }
                                    break;
                                case "Vector":
                                    { Vector4 v = mat.GetVector(pn);
                                      val = "v(" + v.x.ToString("0.00") + "," + v.y.ToString("0.00") + "," + v.z.ToString("0.00") + "," + v.w.ToString("0.00") + ")"; }
                                    break;
                                case "Texture":
                                    { Texture t = mat.GetTexture(pn);
                                      val = t != null ? ("tex='" + t.name + "'") : "<null tex>"; }
                                    break;
                                case "Int":
                                    val = mat.GetInt(pn).ToString(); break;
                                default: val = "?"; break;
                            }
                        }
                    }
                    catch (Exception ex) { val = "<err:" + ex.GetType().Name + ">"; }
                    Console.WriteLine("[DartOutlineTuner][DUMP]   [" + i.ToString("00") + "] " + pt + " " + pn + " = " + val);
                }
            }
            catch (Exception ex) { Debug.LogWarning("[DartOutlineTuner][DUMP] " + ex.Message); }
        }

        /// <summary>
        /// Writes back colors, flags and occluder queues. Entries stay in the lists and the queue
        /// cache is cleared, so the mode can be reapplied without a rescan.
        /// </summary>
        private void RestoreColorsAndFlags()
        {
            for (int i = 0; i < _colors.Count; i++)
            {
                ColorEntry e = _colors[i];
                if (e == null || e.Mat == null) continue;
                try { e.Mat.SetColor(e.Prop, e.Original); } catch { }
            }
            for (int i = 0; i < _flags.Count; i++)
            {
                FlagEntry e = _flags[i];
                if (e == null || e.Mat == null) continue;
                try { e.Mat.SetFloat(e.Prop, e.Original); } catch { }
            }
            foreach (KeyValuePair<Material, int> kv in _occluderOrigQueue)
            {
                Material m = kv.Key;
                if (m == null) continue;
                try { if (m.renderQueue != kv.Value) m.renderQueue = kv.Value; }
                catch { }
            }
            _onTopDbgLogged = false;
            _lastOccQ = int.MinValue;
            _lastOccCount = -1;
        }

        /// <summary>
        /// Restores global widths to their originals, then colors, flags, queues and slot widths.
        /// It resets the multiplier, opaque and on-top trackers but leaves the scope trackers
        /// unchanged.
        /// </summary>
        private void RestoreAll()
        {
            for (int i = 0; i < _widths.Count; i++)
            {
                FloatEntry e = _widths[i];
                if (e == null || e.Mat == null) continue;
                try { e.Mat.SetFloat(e.Prop, e.Original); } catch { }
            }
            RestoreColorsAndFlags();
            RestoreOutlineWidths();
            _lastAppliedMul = 1f;
            _lastAppliedForceOpaque = 0;
            _lastAppliedOnTop = 0;
        }
    }
}
