/*
 * Applies performance tweaks to global Unity quality and application settings and to matching
 * scene components, driven by boolean flags read through DartSettings. Init hooks scene loads
 * once. On its first run, Apply snapshots the starting quality values. Each Apply then sets every
 * setting to either a reduced value or that snapshot, so clearing a flag restores the setting.
 * Scene components are found by their runtime type name; each one this class disables is recorded
 * in a per-category set, and only recorded ones are re-enabled later. All settings go through
 * reflection with silent fallbacks, and muting other players' trails depends on resolving the
 * local character's manager, retried by a coroutine after scene loads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SceneManager = UnityEngine.SceneManagement.SceneManager;
using LoadSceneMode = UnityEngine.SceneManagement.LoadSceneMode;

namespace Dart.Runtime
{
    /// <summary>
    /// Runtime performance optimizer driven by Settings flags.
    /// Snapshots vanilla values once then applies/reverts from the toggles, re-applying after every scene
    /// load (state is global, so it works from the main menu).
    /// </summary>
    internal static class DartOptimizations
    {
        // ---- flags (mirror Settings constants) ----
        public const string K_HighPriority = "opt_high_priority";
        public const string K_UncapFps = "opt_uncap_fps";
        public const string K_NoMsaa = "opt_no_msaa";
        public const string K_NoShadows = "opt_no_shadows";
        public const string K_NoPixelLights = "opt_no_pixel_lights";
        public const string K_HalfTextures = "opt_half_textures";
        public const string K_NoAniso = "opt_no_aniso";
        public const string K_NoSoftParticles = "opt_no_soft_particles";
        public const string K_NoRealtimeRefl = "opt_no_realtime_refl";
        public const string K_DisablePostFx = "opt_disable_post_fx";
        public const string K_LowShadows = "opt_low_shadows";
        public const string K_MildLod = "opt_mild_lod";
        public const string K_NoReflProbes = "opt_no_refl_probes";
        public const string K_FpsCapEnabled = "opt_fps_cap_enabled";
        public const string K_FpsCapValue = "opt_fps_cap_value";
        public const string K_NoDynamicBone = "opt_no_dynamic_bone";
        public const string K_NoCharTrails = "opt_no_char_trails";
        public const string K_NoParallax = "opt_no_parallax";
        public const string K_NoHeavyVis = "opt_no_heavy_visualizers";
        /// <summary>
        /// Holds the listed boolean toggle keys; the priority flag and the two FPS cap keys are not
        /// in this array.
        /// </summary>
        public static readonly string[] AllKeys = new[]
        {
            K_UncapFps, K_NoMsaa, K_NoShadows, K_NoPixelLights, K_HalfTextures, K_NoAniso, K_NoSoftParticles,
            K_NoRealtimeRefl, K_DisablePostFx, K_NoDynamicBone, K_NoCharTrails, K_NoParallax,
            K_NoHeavyVis, K_LowShadows, K_MildLod, K_NoReflProbes
        };

        // ---- vanilla snapshots ----
        private static bool s_snapped;
        /// <summary>
        /// Starting values captured once by SnapshotOnce and used as the "toggle off" value for
        /// each setting; enum-typed settings are stored as their integer value.
        /// </summary>
        private static int o_vSync, o_targetFps, o_msaa, o_pixLights, o_mipLimit, o_aniso, o_shadows;
        private static float o_shadowDist;
        private static int o_shadowRes, o_shadowCascades;
        private static bool o_softParticles, o_realtimeRefl;

        /// <summary>
        /// Guards Init so the sceneLoaded handler is attached only once, however often Init is
        /// called.
        /// </summary>
        private static bool s_initialized;

        // components we disabled (to restore) + local-owner cache
        private static readonly HashSet<UnityEngine.Behaviour> s_dbTouched = new HashSet<UnityEngine.Behaviour>();
        /// <summary>
        /// Each set holds only components this class itself disabled, so a component the game had
        /// already disabled never enters a set and is never re-enabled here.
        /// </summary>
        private static readonly HashSet<UnityEngine.Behaviour> s_trailTouched = new HashSet<UnityEngine.Behaviour>();
        private static readonly HashSet<UnityEngine.Behaviour> s_paraTouched = new HashSet<UnityEngine.Behaviour>();
        private static readonly HashSet<UnityEngine.Behaviour> s_visTouched = new HashSet<UnityEngine.Behaviour>();
        private static readonly HashSet<UnityEngine.Behaviour> s_reflTouched = new HashSet<UnityEngine.Behaviour>();
        /// <summary>
        /// Trail GameObjects deactivated as a whole, kept separately from the component sets
        /// because restoring them means SetActive rather than enabled.
        /// </summary>
        private static readonly HashSet<UnityEngine.GameObject> s_trailGO = new HashSet<UnityEngine.GameObject>();
        /// <summary>
        /// Compared against the exact runtime type name without namespace, so any type with one of
        /// these names matches.
        /// </summary>
        private static readonly HashSet<string> s_visNames = new HashSet<string>
        {
            "BlastzoneVisualizer", "CheckpointDirectionVisualizer", "DynamicStageElementVisualizer",
            "MinimapVisualizer", "ShapesCollisionVisualizer", "StageCollisionsVisualizer",
            "StageHazardSpawnAreaVisualizer", "TriggerVisualizer", "CollectorsTreasureSpawnAreaVisualizer",
            "ShapesDebugger"
        };
        /// <summary>
        /// Original per-light shadow mode, recorded only for lights that cast shadows when "no
        /// shadows" took effect.
        /// </summary>
        private static readonly Dictionary<UnityEngine.Light, UnityEngine.LightShadows> s_lightShadowOrig
            = new Dictionary<UnityEngine.Light, UnityEngine.LightShadows>();
        /// <summary>
        /// Starts far in the past so the one-second cache window in ResolveLocalManager is already
        /// expired at startup.
        /// </summary>
        private static float s_localMgrAt = -999f;
        /// <summary>
        /// Reused buffer so entries can be collected while iterating s_trailGO and removed
        /// afterwards, since a HashSet cannot be modified during enumeration.
        /// </summary>
        private static readonly List<UnityEngine.GameObject> s_restoreScratch = new List<UnityEngine.GameObject>();

        public static void Init()
        {
            if (s_initialized) return;
            s_initialized = true;
            // If subscribing fails, the exception is swallowed and settings are applied only when
            // Apply is called directly.
            try { SceneManager.sceneLoaded += OnSceneLoaded; } catch { }
            // DartExtremeOpt is initialised before the first Apply because Apply ends by calling
            // DartExtremeOpt.Apply.
            try { DartExtremeOpt.Init(); } catch { }
            try { Apply(); } catch (Exception e) { UnityEngine.Debug.LogWarning("[DartOpt] init apply: " + e); }
        }

        // Re-apply after each scene load. If Others' trails are muted, also poll until the local
        // character shows up, since it can appear a few frames after the scene is loaded.
        private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene s, LoadSceneMode m)
        {
            try { Apply(); } catch (Exception e) { UnityEngine.Debug.LogWarning("[DartOpt] scene apply: " + e); }
            // Only schedules the retry when other players' trails are muted, since only that case
            // depends on finding the local player.
            if (DartSettings.GetBool("vis_no_others_trails", false)) ScheduleDelayedOthersTrailRefresh();
        }

        // Prefer DartNet.Instance as the coroutine host; fall back to any live MonoBehaviour.
        private static UnityEngine.MonoBehaviour FindCoroutineHost()
        {
            var n = DartNet.Instance;
            if (n != null) return n;
            // Falls back to an arbitrary active MonoBehaviour; the coroutine then lives only as
            // long as that object stays active.
            try { return UnityEngine.Object.FindObjectOfType<UnityEngine.MonoBehaviour>(); } catch { }
            return null;
        }

        // Poll briefly until the local player's root shows up, then re-apply once.
        private static void ScheduleDelayedOthersTrailRefresh()
        {
            var host = FindCoroutineHost();
            // With no host the retry is skipped, and the scene keeps whatever the immediate Apply
            // achieved.
            if (host == null) return;
            try { host.StartCoroutine(DelayedOthersTrailRefresh()); } catch { }
        }

        /// <summary>
        /// Checks every 0.5 s for at most 60 rounds, so 60 × 0.5 = 30 s; it stops early when the
        /// flag is cleared or once a root is found and Apply has run once.
        /// </summary>
        private static System.Collections.IEnumerator DelayedOthersTrailRefresh()
        {
            // Up to ~30s total (60 x 0.5s).
            for (int i = 0; i < 60; i++)
            {
                yield return new UnityEngine.WaitForSeconds(0.5f);
                if (!DartSettings.GetBool("vis_no_others_trails", false)) yield break;
                UnityEngine.Transform root = null;
                try { root = DartOutlineTuner.FindSelfRoot(); } catch { }
                // Apply ends the loop even if it throws, so a root that exists but keeps failing
                // does not cause repeated applies.
                if (root != null) { try { Apply(); } catch { } yield break; }
            }
        }

        // ---- reflective getters/setters on the static settings classes (the DLL may lack some members) ----
        private static int GetIntProp(Type t, string name, int fallback)
        {
            // Reads a public static property of t; a missing property or any failure returns the
            // fallback, e.g. vSyncCount falls back to 1 in the snapshot.
            try { var p = t.GetProperty(name); if (p != null) return (int)p.GetValue(null, null); } catch { }
            return fallback;
        }
        private static void SetIntProp(Type t, string name, int value)
        {
            // A missing property or a type mismatch is ignored silently, leaving that setting
            // unchanged.
            try { var p = t.GetProperty(name); if (p != null) p.SetValue(null, value, null); } catch { }
        }
        private static int GetEnumIntProp(string name)
        {
            // Reads an enum-typed QualitySettings property as its integer value, or 0 when it is
            // absent or unreadable.
            try { var p = typeof(UnityEngine.QualitySettings).GetProperty(name); if (p != null) return (int)p.GetValue(null, null); } catch { }
            return 0;
        }
        private static void SetEnumIntProp(string name, int value)
        {
            try
            {
                var p = typeof(UnityEngine.QualitySettings).GetProperty(name); if (p == null) return;
                // Converts the integer into the property's own enum type before setting it, so the
                // same helper works for any QualitySettings enum.
                object o = Enum.ToObject(p.PropertyType, value);
                p.SetValue(null, o, null);
            }
            catch { }
        }
        private static float GetFloatProp(string name, float fallback)
        {
            // Same pattern as GetIntProp, but fixed to QualitySettings and float values.
            try { var p = typeof(UnityEngine.QualitySettings).GetProperty(name); if (p != null) return (float)p.GetValue(null, null); } catch { }
            return fallback;
        }
        private static void SetFloatProp(string name, float value)
        {
            try { var p = typeof(UnityEngine.QualitySettings).GetProperty(name); if (p != null) p.SetValue(null, value, null); } catch { }
        }
        private static bool GetBoolProp(string name, bool fallback)
        {
            // Same pattern for bool QualitySettings properties, returning the fallback on any
            // failure.
            try { var p = typeof(UnityEngine.QualitySettings).GetProperty(name); if (p != null) return (bool)p.GetValue(null, null); } catch { }
            return fallback;
        }
        private static void SetBoolProp(string name, bool value)
        {
            try { var p = typeof(UnityEngine.QualitySettings).GetProperty(name); if (p != null) p.SetValue(null, value, null); } catch { }
        }

        /// <summary>
        /// Parses the stored cap and clamps it to 30..360: "500" gives 360, "20" gives 30, and
        /// unparsable text such as "abc" or any exception gives 144.
        /// </summary>
        private static int ReadFpsCap()
        {
            try
            {
                int v;
                if (int.TryParse(DartSettings.GetString(K_FpsCapValue, "144"), out v))
                    return UnityEngine.Mathf.Clamp(v, 30, 360);
            }
            catch { }
            return 144;
        }

        /// <summary>
        /// Runs its body once per process, so whatever values exist at the first Apply become the
        /// baseline; later changes made elsewhere are overwritten by these values whenever a toggle
        /// is off.
        /// </summary>
        private static void SnapshotOnce()
        {
            if (s_snapped) return;
            s_snapped = true;
            o_vSync = GetIntProp(typeof(UnityEngine.QualitySettings), "vSyncCount", 1);
            // The fallback -1 is Unity's "platform default" frame rate.
            o_targetFps = GetIntProp(typeof(UnityEngine.Application), "targetFrameRate", -1);
            o_msaa = GetIntProp(typeof(UnityEngine.QualitySettings), "antiAliasing", 0);
            o_pixLights = GetIntProp(typeof(UnityEngine.QualitySettings), "pixelLightCount", 0);
            o_mipLimit = GetMipLimit();
            o_aniso = GetEnumIntProp("anisotropicFiltering");
            o_shadows = GetEnumIntProp("shadows");                // Disable(0) < HardOnly(1) < All(2)
            o_shadowDist = GetFloatProp("shadowDistance", 0f);
            o_shadowRes = GetEnumIntProp("shadowResolution");     // Low < Medium < High < VeryHigh
            o_shadowCascades = GetIntProp(typeof(UnityEngine.QualitySettings), "shadowCascades", 1);
            o_softParticles = GetBoolProp("softParticles", false);
            o_realtimeRefl = GetBoolProp("realtimeReflectionProbes", false);
        }

        /// <summary>
        /// Tries the newer property name first and the older one second; 0 when neither can be
        /// read.
        /// </summary>
        private static int GetMipLimit()
        {
            try
            {
                var t = typeof(UnityEngine.QualitySettings);
                var p = t.GetProperty("globalTextureMipmapLimit");
                if (p != null) return (int)p.GetValue(null, null);
                p = t.GetProperty("masterTextureLimit");       // older Unity
                if (p != null) return (int)p.GetValue(null, null);
            }
            catch { }
            return 0;
        }

        private static void SetMipLimit(int v)
        {
            try
            {
                var t = typeof(UnityEngine.QualitySettings);
                var p = t.GetProperty("globalTextureMipmapLimit");
                // Returns after the first property found, so only one of the two names is ever
                // written.
                if (p != null) { p.SetValue(null, v, null); return; }
                p = t.GetProperty("masterTextureLimit");
                if (p != null) p.SetValue(null, v, null);
            }
            catch { }
        }

        // ---- apply from flags ----
        public static void Apply()
        {
            // Must run before any write below; otherwise reduced values would be captured as the
            // originals and turning toggles off could not restore them.
            SnapshotOnce();
            // Process priority and runInBackground are handled first and do not depend on the
            // quality settings.
            ApplyProcessPriority();

            // FPS
            if (DartSettings.GetBool(K_UncapFps, false))
            {
                SetIntProp(typeof(UnityEngine.QualitySettings), "vSyncCount", 0);
                SetIntProp(typeof(UnityEngine.Application), "targetFrameRate", -1);
            }
            else if (DartSettings.GetBool(K_FpsCapEnabled, false))
            {
                SetIntProp(typeof(UnityEngine.QualitySettings), "vSyncCount", 0);
                // Example: cap enabled with stored value "120" gives vSyncCount 0 and
                // targetFrameRate 120.
                SetIntProp(typeof(UnityEngine.Application), "targetFrameRate", ReadFpsCap());
            }
            else
            {
                // With neither flag set, both values return to the snapshot.
                SetIntProp(typeof(UnityEngine.QualitySettings), "vSyncCount", o_vSync);
                SetIntProp(typeof(UnityEngine.Application), "targetFrameRate", o_targetFps);
            }

            // quality
            SetIntProp(typeof(UnityEngine.QualitySettings), "antiAliasing", DartSettings.GetBool(K_NoMsaa, false) ? 0 : o_msaa);
            // "No shadows" takes precedence over "low shadows"; if neither is set, all four shadow
            // settings return to the snapshot.
            if (DartSettings.GetBool(K_NoShadows, false))
            {
                // "No shadows" also turns off per-light shadows (see ApplyRealShadows).
                SetEnumIntProp("shadows", 0);
                SetFloatProp("shadowDistance", 0f);
            }
            else if (DartSettings.GetBool(K_LowShadows, false))
            {
                SetEnumIntProp("shadows", 1);   // HardOnly
                SetEnumIntProp("shadowResolution", 0);
                SetIntProp(typeof(UnityEngine.QualitySettings), "shadowCascades", 1);
                // Halves the original distance with a floor of 1: an original of 150 gives 75, and
                // an original of 0 gives 1.
                SetFloatProp("shadowDistance", UnityEngine.Mathf.Max(1f, o_shadowDist * 0.5f));
            }
            else
            {
                SetEnumIntProp("shadows", o_shadows);
                SetEnumIntProp("shadowResolution", o_shadowRes);
                SetIntProp(typeof(UnityEngine.QualitySettings), "shadowCascades", o_shadowCascades);
                SetFloatProp("shadowDistance", o_shadowDist);
            }
            // Called on every Apply with the same flag, so per-light shadows are cut or restored
            // in step with the global setting.
            ApplyRealShadows(DartSettings.GetBool(K_NoShadows, false));
            SetIntProp(typeof(UnityEngine.QualitySettings), "pixelLightCount", DartSettings.GetBool(K_NoPixelLights, false) ? 0 : o_pixLights);
            // Makes sure at least one mip level is dropped without ever raising resolution:
            // original 0 gives 1, original 2 stays 2.
            SetMipLimit(DartSettings.GetBool(K_HalfTextures, false) ? Math.Max(o_mipLimit, 1) : o_mipLimit);
            SetEnumIntProp("anisotropicFiltering", DartSettings.GetBool(K_NoAniso, false) ? 0 : o_aniso);
            SetBoolProp("softParticles", DartSettings.GetBool(K_NoSoftParticles, false) ? false : o_softParticles);
            SetBoolProp("realtimeReflectionProbes", DartSettings.GetBool(K_NoRealtimeRefl, false) ? false : o_realtimeRefl);
            // Post effects are handled per component, not through QualitySettings.
            ApplyPostFxToggle(DartSettings.GetBool(K_DisablePostFx, false));

            // Scene components are handled after the global settings, then DartExtremeOpt runs
            // last, with its failures logged and not propagated.
            ApplySceneComponentToggles();
            try { DartExtremeOpt.Apply(); } catch (Exception e) { UnityEngine.Debug.LogWarning("[DartOpt] extreme apply: " + e); }
        }

        // ---- per-scene component toggles: bones, trails, parallax, visualizers, probes ----
        private static void ApplySceneComponentToggles()
        {
            // Each flag selects one component category; noOthers below is read separately inside
            // its own try.
            bool dyn = DartSettings.GetBool(K_NoDynamicBone, false);
            bool trails = DartSettings.GetBool(K_NoCharTrails, false);
            bool paras = DartSettings.GetBool(K_NoParallax, false);
            bool vis = DartSettings.GetBool(K_NoHeavyVis, false);
            bool refl = DartSettings.GetBool(K_NoReflProbes, false);
            bool noOthers = false;
            try { noOthers = DartSettings.GetBool("vis_no_others_trails", false); } catch { }
            // Skips the full scene scan only when every flag is off and no category still has
            // components waiting to be restored.
            if (!dyn && !trails && !paras && !vis && !noOthers && !refl && s_dbTouched.Count == 0 && s_trailTouched.Count == 0
                && s_paraTouched.Count == 0 && s_visTouched.Count == 0 && s_reflTouched.Count == 0 && s_trailGO.Count == 0)
                return; // nothing to enforce, nothing outstanding

            UnityEngine.Component localMgr = null;
            if (noOthers)
            {
                // Only resolved when other players' trails are muted; null here means no local
                // player was found.
                try { localMgr = ResolveLocalManager(); } catch { localMgr = null; }
            }

            // First: bring back any outstanding trail-GameObject we previously hid that should now be visible.
            if (s_trailGO.Count > 0)
            {
                // Restore pass for hidden trail objects: entries that were destroyed (Unity null)
                // are also collected, so they drop out of the set.
                s_restoreScratch.Clear();
                foreach (var go in s_trailGO)
                {
                    if (go == null) { s_restoreScratch.Add(go); continue; }
                    bool off = trails;
                    if (!off && noOthers)
                    {
                        UnityEngine.Component owner = null;
                        try { owner = OwningManager(go.transform); } catch { }
                        // An object stays hidden only when both the local manager and its owner
                        // are known and differ; if either is unknown, it is restored.
                        off = localMgr != null && owner != null && !SameObj(owner, localMgr);
                    }
                    if (!off) s_restoreScratch.Add(go);
                }
                for (int i = 0; i < s_restoreScratch.Count; i++)
                {
                    var go = s_restoreScratch[i];
                    if (go != null) { try { go.SetActive(true); } catch { } }
                    s_trailGO.Remove(go);
                }
            }

            try
            {
                // Scans every Behaviour and dispatches on the runtime type name, so the game's
                // types are matched without a compile-time reference.
                foreach (var b in DartSceneScan.FindAll<UnityEngine.Behaviour>())
                {
                    if (b == null) continue;
                    string tn = b.GetType().Name;
                    switch (tn)
                    {
                        case "DynamicBone":
                            FlipIfRequested(b, dyn, s_dbTouched);
                            continue;
                        case "SpeedRunnersCharacterTrailManager":
                        case "SpeedRunnersCharacterTrail":
                        {
                            // "No trails" -> all. With noOthers only owners who aren't the local player get muted.
                            bool off = trails;
                            // Without global "no trails", a trail is muted only when TrailIsSelf
                            // positively returns false.
                            if (!off && noOthers)
                            {
                                var ownerIsSelf = TrailIsSelf(b, localMgr);
                                // ownerIsSelf == null: owner unknown, so the trail stays visible.
                                off = ownerIsSelf == false;
                            }
                            // A trail deactivates its whole GameObject, while the trail manager
                            // only has its component disabled.
                            if (tn == "SpeedRunnersCharacterTrail")
                                SetTrailGoActive(b.gameObject, off);
                            else
                                FlipIfRequested(b, off, s_trailTouched);
                            continue;
                        }
                        case "InfiniteParallax":
                            FlipIfRequested(b, paras, s_paraTouched);
                            continue;
                        case "ReflectionProbe":
                            FlipIfRequested(b, refl, s_reflTouched);
                            continue;
                        default:
                            // Visualizer names are checked only in the default branch, so a name
                            // listed above is never treated as a visualizer.
                            if (s_visNames.Contains(tn)) FlipIfRequested(b, vis, s_visTouched);
                            break;
                    }
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[DartOpt] scene comps: " + e); }
        }

        // ---- real shadows: drive Light.shadows directly, since QualitySettings.shadows alone may not cover every light.
        private static void ApplyRealShadows(bool noShadows)
        {
            try
            {
                // A light is recorded only the first time it is seen with shadows, so repeated
                // Apply calls keep the true original; lights in newly loaded scenes are picked up
                // on the next Apply.
                if (noShadows)
                {
                    foreach (var l in UnityEngine.Object.FindObjectsOfType<UnityEngine.Light>())
                    {
                        if (l == null) continue;
                        if (l.shadows != UnityEngine.LightShadows.None && !s_lightShadowOrig.ContainsKey(l))
                        {
                            s_lightShadowOrig[l] = l.shadows;
                            try { l.shadows = UnityEngine.LightShadows.None; } catch { }
                        }
                    }
                }
                else if (s_lightShadowOrig.Count > 0)
                {
                    // Lights that were destroyed are skipped; the map is cleared afterwards, so
                    // the next "no shadows" records fresh originals.
                    foreach (var kv in s_lightShadowOrig)
                        if (kv.Key != null) { try { kv.Key.shadows = kv.Value; } catch { } }
                    s_lightShadowOrig.Clear();
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[DartOpt] real shadows: " + e); }
        }

        /// <summary>
        /// True when root is t itself or one of t's first 32 ancestors; the guard bounds the walk.
        /// </summary>
        private static bool IsUnderRoot(UnityEngine.Transform t, UnityEngine.Transform root)
        {
            int guard = 0;
            while (t != null && guard++ < 32)
            {
                if (t == root) return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Uses Unity's object equality, which compares identity and treats destroyed objects as
        /// null.
        /// </summary>
        private static bool SameObj(UnityEngine.Component a, UnityEngine.Component b) { return a == b; }

        // Local player's SpeedRunnersCharacterManager, cached for ~1s to avoid repeated hierarchy hops.
        private static UnityEngine.Component ResolveLocalManager()
        {
            // Cache hits require a non-null cached manager less than 1 s old, so a missing player
            // is never served from the cache and is looked up again on each call.
            if (s_localMgrCache != null && UnityEngine.Time.unscaledTime - s_localMgrAt < 1.0f) return s_localMgrCache;
            s_localMgrAt = UnityEngine.Time.unscaledTime;
            UnityEngine.Component m = null;
            try
            {
                var root = DartOutlineTuner.FindSelfRoot();
                if (root != null) m = ManagerInHierarchy(root);
            }
            catch { }
            s_localMgrCache = m;
            return m;
        }

        private static UnityEngine.Component s_localMgrCache;

        // Find the SpeedRunnersCharacterManager for this hierarchy: on self first, then search downward from the
        // root (in case the manager is a sibling/child rather than on the root object itself), then up the parent
        // chain as a last resort.
        private static UnityEngine.Component ManagerInHierarchy(UnityEngine.Transform t)
        {
            // Search order: components on t itself, then all descendants including inactive ones,
            // then up to 8 parents; the first match wins.
            var onSelf = ManagerOn(t);
            if (onSelf != null) return onSelf;

            try
            {
                // The true argument includes inactive children, so a manager on a disabled child
                // is still found.
                var children = t.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true);
                for (int i = 0; i < children.Length; i++)
                    if (children[i] != null && children[i].GetType().Name == "SpeedRunnersCharacterManager")
                        return children[i];
            }
            catch { }

            var cur = t.parent;
            int guard = 0;
            while (cur != null && guard++ < 8)
            {
                var up = ManagerOn(cur);
                if (up != null) return up;
                cur = cur.parent;
            }
            return null;
        }

        private static UnityEngine.Component ManagerOn(UnityEngine.Transform t)
        {
            var comps = t.GetComponents<UnityEngine.MonoBehaviour>();
            for (int i = 0; i < comps.Length; i++)
                if (comps[i] != null && comps[i].GetType().Name == "SpeedRunnersCharacterManager")
                    return comps[i];
            return null;
        }

        /// <summary>
        /// Walks from t up through at most 32 ancestors and returns the nearest manager, which ties
        /// a trail to the closest character above it.
        /// </summary>
        private static UnityEngine.Component OwningManager(UnityEngine.Transform t)
        {
            int guard = 0;
            while (t != null && guard++ < 32)
            {
                var m = ManagerOn(t);
                if (m != null) return m;
                t = t.parent;
            }
            return null;
        }

        /// <summary>
        /// Reads a public instance field named CharacterManager by reflection; returns null if the
        /// field is absent, fails to read, or is not a Component.
        /// </summary>
        private static UnityEngine.Component TrailOwner(UnityEngine.Behaviour trailMgr)
        {
            try
            {
                var f = trailMgr.GetType().GetField("CharacterManager");
                if (f != null) return f.GetValue(trailMgr) as UnityEngine.Component;
            }
            catch { }
            return null;
        }

        // true = this trail cluster belongs to the local player (keep visible);
        // false = someone else's (mute); null = unknown owner or no local manager (left visible).
        private static bool? TrailIsSelf(UnityEngine.Behaviour b, UnityEngine.Component localMgr)
        {
            // Example: a trail manager whose CharacterManager field matches localMgr gives true; a
            // trail whose nearest ancestor manager is another player gives false; a trail with no
            // manager found gives null.
            if (localMgr == null || b == null) return null;
            UnityEngine.Component owner = null;
            // SpeedRunnersCharacterTrailManager has .CharacterManager; SpeedRunnersCharacterTrail does not.
            if (b.GetType().Name == "SpeedRunnersCharacterTrailManager") owner = TrailOwner(b);
            if (owner == null)
            {
                try { owner = OwningManager(b.transform); } catch { }
            }
            if (owner == null) return null;
            return SameObj(owner, localMgr);
        }

        // Activate/deactivate a trail emitter GameObject, tracking which ones we disabled so we can restore.
        private static void SetTrailGoActive(UnityEngine.GameObject go, bool kill)
        {
            // Records an object only when it was active at the time, so objects the game hid
            // itself are never reactivated here.
            if (go == null) return;
            if (kill)
            {
                if (go.activeSelf)
                {
                    go.SetActive(false);
                    s_trailGO.Add(go);
                }
            }
            else if (s_trailGO.Contains(go))
            {
                try { go.SetActive(true); } catch { }
                s_trailGO.Remove(go);
            }
        }

        /// <summary>
        /// Disables b and records it in touched when off is set; re-enables it only if it is in
        /// touched, leaving other disabled components alone.
        /// </summary>
        private static void FlipIfRequested(UnityEngine.Behaviour b, bool off, HashSet<UnityEngine.Behaviour> touched)
        {
            if (off)
            {
                if (b.enabled) { b.enabled = false; touched.Add(b); }
            }
            else if (touched.Contains(b))
            {
                b.enabled = true; touched.Remove(b);
            }
        }

        private static readonly HashSet<UnityEngine.Behaviour> s_postFxTouched = new HashSet<UnityEngine.Behaviour>();
        /// <summary>
        /// Matches three post-processing component type names by string and follows the same
        /// record-and-restore rule as FlipIfRequested.
        /// </summary>
        private static void ApplyPostFxToggle(bool disable)
        {
            try
            {
                foreach (var b in DartSceneScan.FindAll<UnityEngine.Behaviour>())
                {
                    if (b == null) continue;
                    string tn = b.GetType().Name;
                    if (tn != "PostProcessLayer" && tn != "PostProcessVolume" && tn != "Volume") continue;
                    if (disable)
                    {
                        if (b.enabled) { b.enabled = false; s_postFxTouched.Add(b); }
                    }
                    else if (s_postFxTouched.Contains(b))
                    {
                        b.enabled = true; s_postFxTouched.Remove(b);
                    }
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[DartOpt] postfx: " + e); }
        }

        // Keeps runInBackground on and sets the process priority class; Process is resolved by reflection
        // because the type may be stripped from the build.
        private static void ApplyProcessPriority()
        {
            // runInBackground is forced on at every Apply, whatever the flag says.
            bool high = DartSettings.GetBool(K_HighPriority, false);
            try
            {
                var runProp = typeof(UnityEngine.Application).GetProperty("runInBackground", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (runProp != null && runProp.CanWrite) runProp.SetValue(null, true, null);
            }
            catch { }

            // Priority changes only on transitions: with the flag off and no earlier boost, the
            // Process type is never touched.
            if (high == s_priorityBoostActive) return;

            try
            {
                // Tries two assembly names because Process can live in either, depending on the
                // runtime profile.
                Type procType = Type.GetType("System.Diagnostics.Process, System")
                              ?? Type.GetType("System.Diagnostics.Process, System.Diagnostics.Process");
                if (procType == null)
                {
                    UnityEngine.Debug.LogWarning("[DartOpt] priority: System.Diagnostics.Process type not found (stripped?)");
                    return;
                }

                object proc = procType.GetMethod("GetCurrentProcess",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.Invoke(null, null);
                if (proc == null) return;

                var priProp = procType.GetProperty("PriorityClass");
                if (priProp == null) return;

                // High (128) to go; Normal (32) to restore
                int target = high ? 128 : 32;
                // Uses the ProcessPriorityClass values 128 (High) and 32 (Normal), converted into
                // the property's enum type.
                object value = Enum.ToObject(priProp.PropertyType, target);
                priProp.SetValue(proc, value, null);
                // The state flag is updated only after a successful set, so a failed attempt is
                // retried on the next Apply.
                s_priorityBoostActive = high;
                UnityEngine.Debug.Log("[DartOpt] process priority -> " + (high ? "High" : "Normal"));
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[DartOpt] priority set failed: " + e.Message);
            }
        }

        /// <summary>
        /// Delegates to DartPresets, "Basic" when on and the vanilla preset when off, and does not
        /// touch this class's fields directly.
        /// </summary>
        public static void SetAll(bool on)
        {
            if (on) DartPresets.Apply("Basic");
            else    DartPresets.ApplyVanilla();
        }

        /// <summary>
        /// True while this class has set the process to High; it compares against the flag to
        /// detect transitions.
        /// </summary>
        private static bool s_priorityBoostActive;
    }
}
