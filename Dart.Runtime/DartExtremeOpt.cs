/*
 * Hides or tints backdrop scenery and turns selected rendering work off, recording every change so
 * that switching an option off undoes exactly what was changed and nothing else. Backdrop handling
 * has two steps: RebuildCosmeticCache classifies every active renderer through
 * IsBackgroundRendererByName into s_cosmeticCache, then ApplyCosmeticKill disables those renderers
 * or ApplyCosmeticFade swaps in one shared translucent material. Apply is the general entry point:
 * it snapshots quality and pipeline values once, sets LOD and pipeline features, then sweeps
 * behaviours, renderers and cameras. Each Flip helper there adds the objects it changed to a
 * touched set and, when its option goes off, restores only members of that set. The user's kill
 * patterns and keep names are loaded lazily from DartSettings as semicolon-joined strings and
 * written back after every edit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Dart.Runtime
{
    /// <summary>
    /// Every field is static, so state is shared by all callers for the whole session. No locking
    /// is done, so calls are expected on Unity's main thread, as the Unity APIs used here require.
    /// </summary>
    internal static class DartExtremeOpt
    {
        /// <summary>
        /// Setting names read and written through DartSettings. Changing a value changes which
        /// stored setting is read, so a user's saved choice under the old name would no longer
        /// apply.
        /// </summary>
        public const string K_HalfRes = "opt_x_half_res";
        public const string K_LowLod = "opt_x_low_lod";
        public const string K_NoDepthPrepass = "opt_x_no_depth_prepass";
        /// <summary>
        /// This key uses a different prefix from its neighbours. Only the string value matters when
        /// it is looked up, so it has to stay exactly as written.
        /// </summary>
        public const string K_NoSsao = "opt_no_ssao";
        /// <summary>
        /// Read only at the start of Apply: when it is true, every Animator's culling mode is reset
        /// and the setting is then stored as false, so the reset runs at most once per true value.
        /// </summary>
        public const string K_AnimatorCull = "opt_x_animator_cull";
        public const string K_LowSkin = "opt_x_low_skin";
        public const string K_NoUiFx = "opt_x_no_ui_fx";
        public const string K_NoParticles = "opt_x_no_particles";
        public const string K_NoVfx = "opt_x_no_vfx";
        public const string K_NoHdr = "opt_x_no_hdr";
        /// <summary>
        /// Whenever OnFocusChanged or ApplyUnfocusedCap finds this setting true, they write it back
        /// as false, so it never stays on across those calls.
        /// </summary>
        public const string K_LowFpsUnfocused = "opt_x_low_fps_unfocused";
        public const string K_BlackBackground = "opt_x_black_bg";
        public const string K_FadeBackground = "opt_x_fade_bg";
        /// <summary>
        /// Parsed by TryParseHex6, which accepts six hex digits with or without a leading '#'. If
        /// parsing fails, the colour in K_FadeBgHexDefault is used instead.
        /// </summary>
        public const string K_FadeBgHex = "opt_x_fade_bg_hex";
        public const string K_FadeBgHexDefault = "6E7A8A";
        /// <summary>
        /// Stored as a whole-number percentage string. GetOrUpdateFadeMaterial clamps it to 0..100
        /// and divides by 100 to get the fade material's alpha.
        /// </summary>
        public const string K_FadeBgAlpha = "opt_x_fade_bg_alpha";
        public const string K_LabelBgDebug = "opt_x_label_bg_debug";
        public const string K_DbgPickerEnabled = "dbg_picker_enabled";
        public const string K_DbgOutlineMul = "dbg_outline_mul";
        public const string K_DbgOutlineForceOpaque = "dbg_outline_force_opaque";
        public const string K_DbgOutlineOpacity = "dbg_outline_opacity";
        public const string K_FullGlow = "vis_full_glow";
        public const string K_FullGlowAllChars = "vis_full_glow_all_chars";
        public const string K_FullGlowOthersOnly = "vis_full_glow_others_only";
        public const string K_NoOthersTrails = "vis_no_others_trails";
        public const string K_DbgBoundsViz = "dbg_bounds_viz";
        public const string K_DbgDimAlpha = "dbg_dim_alpha";
        public const string K_DbgDimDistance = "dbg_dim_distance";
        public const string K_BgDimEnabled = "vis_bg_dim_enabled";
        public const string K_BgDimColorHex = "vis_bg_dim_hex";
        public const string K_CustomOutlines = "vis_outline_ontop";
        public const string K_OutlineWidthSelf = "vis_outline_w_self";
        public const string K_OutlineWidthOthers = "vis_outline_w_others";
        public const string K_CineMenuCam = "vis_cine_menucam";
        public const string K_NoHookVfx = "opt_x_no_hook_vfx";
        public const string K_NoHookHitVfx = "opt_x_no_hook_hit_vfx";
        public const string K_NoHookLaunchVfx = "opt_x_no_hook_launch_vfx";
        public const string K_NoGoldenHookVfx = "opt_x_no_golden_hook_vfx";
        public const string K_NoHookMissVfx = "opt_x_no_hook_miss_vfx";
        public const string K_NoJumpVfx = "opt_x_no_jump_vfx";
        public const string K_DbgLogHookVfx = "dbg_log_hook_vfx";  // default-off
        /// <summary>
        /// Read by GetBgClearColor. Only the first six characters are parsed, and a value shorter
        /// than six characters falls back to K_BgClearDefault.
        /// </summary>
        public const string K_BgClearHex = "opt_x_bg_clear";
        public const string K_BgClearDefault = "282C35";

        // ---- user custom patterns: NAME GLOBS matched against the renderer's gameobject or
        //      an ancestor name. Case-insensitive. `*` = wildcard. ----
        public const string K_UserKillPatterns = "opt_x_user_kill_patterns";
        /// <summary>
        /// Set to true before parsing starts, so a load that throws is never retried and leaves
        /// whatever entries were added before the exception.
        /// </summary>
        static bool s_userPatternsLoaded;
        /// <summary>
        /// Ordered list of user kill entries, with no exact (case-sensitive) duplicates. Entries
        /// without '*' also act as exact names in IsExplicitUserKill and in the leaf check of
        /// IsBackgroundRendererByName.
        /// </summary>
        private static readonly List<string> s_userPatterns = new List<string>();
        /// <summary>
        /// Own names of renderers that a user pattern caused to be classified as backdrop. Filled
        /// as a side effect of classification and cleared whenever the pattern list changes, so a
        /// GUI listing never shows matches from a pattern that no longer exists.
        /// </summary>
        private static readonly HashSet<string> s_userMatchedNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public const string K_UserKeepNames = "opt_x_user_keep_names";
        /// <summary>
        /// Load-once flag for the keep list, set before parsing, with the same no-retry behaviour
        /// as s_userPatternsLoaded.
        /// </summary>
        static bool s_userKeepLoaded;
        /// <summary>
        /// Names the user has asked to keep visible. The comparer is case-insensitive, so "Rock"
        /// and "rock" are one entry. A match on a renderer or any of its three nearest ancestors
        /// stops every heuristic except an exact user kill.
        /// </summary>
        private static readonly HashSet<string> s_userKeepNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards Init so the focus handler is subscribed only once, however many times Init is
        /// called.
        /// </summary>
        private static bool s_initialized;
        /// <summary>
        /// Guards SnapshotOnce so the original quality and pipeline values are captured only on the
        /// first Apply, before any change is made to them.
        /// </summary>
        private static bool s_snapped;
        static void EnsureUserKeepLoaded()
        {
            // Every public reader calls this first, so the stored string is parsed on the first
            // use and never again. Later edits change the in-memory set and then write it back
            // through SaveUserKeep.
            if (s_userKeepLoaded) return;
            s_userKeepLoaded = true;
            try
            {
                string blob = DartSettings.GetString(K_UserKeepNames, "");
                s_userKeepNames.Clear();
                if (!string.IsNullOrEmpty(blob))
                {
                    // The stored form is names joined by ';'. Each piece is trimmed and empty
                    // pieces are dropped, so "a; b ;;c" loads as the three names a, b and c.
                    string[] parts = blob.Split(';');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        string p = parts[i] == null ? "" : parts[i].Trim();
                        if (p.Length > 0) s_userKeepNames.Add(p);
                    }
                }
            }
            catch {}
        }
        static void SaveUserKeep()
        {
            try
            {
                // The set has no index, so it is copied into an array for string.Join. The saved
                // order is whatever order the HashSet enumerates in, and nothing here depends on
                // that order.
                var arr = new string[s_userKeepNames.Count];
                int i = 0;
                foreach (var s in s_userKeepNames) arr[i++] = s;
                DartSettings.SetString(K_UserKeepNames, string.Join(";", arr));
            }
            catch {}
        }
        /// <summary>
        /// Forces the lazy load so the count reflects stored names even before any classification
        /// has run.
        /// </summary>
        public static int UserKeepCount() { EnsureUserKeepLoaded(); return s_userKeepNames.Count; }
        public static bool IsUserKeptName(string n)
        {
            // A null or empty name is never treated as kept, and returning early also skips the
            // lazy load.
            if (string.IsNullOrEmpty(n)) return false;
            EnsureUserKeepLoaded();
            return s_userKeepNames.Contains(n);
        }
        public static void RefreshKillState()
        {
            // Each step is wrapped separately so a failure in one still lets the rest run. Hidden
            // renderers are re-enabled and faded ones get their original materials back before the
            // rebuild. Without this, a renderer the user has just moved to the keep list would
            // stay hidden, because the apply methods skip anything already recorded.
            try { RestoreCosmetics(); } catch {}
            try { RestoreCosmeticsFade(); } catch {}
            s_userMatchedNames.Clear();
            // Reclassifies every active renderer against the current patterns and keep names.
            try { RebuildCosmeticCache(); } catch {}
            try
            {
                bool kill = DartSettings.GetBool(K_BlackBackground, false);
                bool fade = DartSettings.GetBool(K_FadeBackground, false);
                // When both options are set, the kill wins and no fade is applied. The same order
                // is used in ApplySceneSweep.
                if (kill) ApplyCosmeticKill();
                else if (fade) ApplyCosmeticFade();
            }
            catch {}
        }
        private static bool IsExplicitUserKill(string name)
        {
            // Only pattern entries that contain no '*' or '?' count here, compared without regard
            // to case. So "Tree_01" matches an object named "tree_01", while "Tree_*" is skipped
            // and handled later by the glob walk.
            if (string.IsNullOrEmpty(name)) return false;
            EnsureUserPatternsLoaded();
            for (int i = 0; i < s_userPatterns.Count; i++)
            {
                string p = s_userPatterns[i];
                if (string.IsNullOrEmpty(p) || p.IndexOf('*') >= 0 || p.IndexOf('?') >= 0) continue;
                if (string.Equals(p, name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        public static void ToggleNameKill(string goName, bool currentlyKilled)
        {
            // A null or empty name is ignored entirely: no lists change and no refresh happens.
            if (string.IsNullOrEmpty(goName)) return;
            EnsureUserKeepLoaded();
            EnsureUserPatternsLoaded();
            // currentlyKilled means the caller sees the object as hidden. The toggle therefore
            // moves the name to the keep list and removes it from the kill list; otherwise it does
            // the opposite. Both lists are saved before the refresh so the stored settings match
            // what is shown.
            if (currentlyKilled)
            {
                s_userKeepNames.Add(goName);
                SaveUserKeep();
                // The loop runs backwards so that RemoveAt does not shift entries that have not
                // been checked yet. Every entry equal to the name, ignoring case, is removed,
                // including variants that differ only in case.
                for (int i = s_userPatterns.Count - 1; i >= 0; i--)
                    if (string.Equals(s_userPatterns[i], goName, StringComparison.OrdinalIgnoreCase)) s_userPatterns.RemoveAt(i);
                SaveUserPatterns();
            }
            else
            {
                s_userKeepNames.Remove(goName);
                SaveUserKeep();
                // A name is added to the kill list as a plain entry with no wildcard, which makes
                // it an exact-name kill in IsExplicitUserKill.
                if (!s_userPatterns.Contains(goName)) { s_userPatterns.Add(goName); SaveUserPatterns(); }
            }
            s_userMatchedNames.Clear();
            // Rebuilds the cache and reapplies kill or fade right away, so the click takes effect
            // without waiting for the next Apply.
            RefreshKillState();
        }
        private static void EnsureUserPatternsLoaded()
        {
            // Same lazy-load pattern as EnsureUserKeepLoaded. In addition, repeated entries in the
            // stored string are dropped on load, using case-sensitive comparison.
            if (s_userPatternsLoaded) return;
            s_userPatternsLoaded = true;
            try
            {
                string blob = DartSettings.GetString(K_UserKillPatterns, "");
                s_userPatterns.Clear();
                if (!string.IsNullOrEmpty(blob))
                {
                    string[] parts = blob.Split(';');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        string p = parts[i] == null ? "" : parts[i].Trim();
                        if (p.Length > 0 && !s_userPatterns.Contains(p)) s_userPatterns.Add(p);
                    }
                }
            }
            catch {}
        }
        private static void SaveUserPatterns()
        {
            // Written back in list order, joined by ';'. Any failure is swallowed, so the
            // in-memory list can differ from what is stored.
            try { DartSettings.SetString(K_UserKillPatterns, string.Join(";", s_userPatterns.ToArray())); }
            catch {}
        }
        /// List the persisted patterns (for GUI render).
        public static List<string> GetUserPatterns()
        {
            EnsureUserPatternsLoaded();
            // Returns a copy so that callers, such as a GUI enumerating while the user edits,
            // cannot change the live list.
            return new List<string>(s_userPatterns);
        }
        public static int UserPatternsCount()
        {
            EnsureUserPatternsLoaded();
            return s_userPatterns.Count;
        }
        /// Add a glob pattern from GUI/console (case-insensitive, supports '*').
        public static bool AddUserPattern(string p)
        {
            // Loading happens before validation, so even a rejected call makes sure the list is
            // read from settings.
            EnsureUserPatternsLoaded();
            if (string.IsNullOrEmpty(p)) return false;
            p = p.Trim();
            if (p.Length == 0) return false;
            // ';' is the storage separator, so it is replaced with '_' to stop one pattern being
            // split into two when it is reloaded. For example, "a;b" is stored as "a_b".
            p = p.Replace(';', '_');
            // The duplicate check is case-sensitive, so "Tree*" and "tree*" can both be present.
            // They match the same names because GlobMatch ignores case.
            if (s_userPatterns.Contains(p)) return false;
            // Only the list and the stored setting change here. Renderers are reclassified and
            // hidden on the next RefreshKillState or Apply, not by this call.
            s_userPatterns.Add(p); SaveUserPatterns();
            s_userMatchedNames.Clear();
            return true;
        }
        public static bool RemoveUserPattern(string p)
        {
            EnsureUserPatternsLoaded();
            if (string.IsNullOrEmpty(p)) return false;
            // Removal needs the exact stored string: the argument is not trimmed and its case must
            // match.
            bool removed = s_userPatterns.Remove(p);
            if (removed) { SaveUserPatterns(); s_userMatchedNames.Clear(); }
            return removed;
        }
        /// Leaf GameObject names the user's patterns currently hide.
        public static List<string> GetUserMatchedNames()
        {
            // Returns a sorted copy, ignoring case, so the order shown is stable between calls
            // while the set itself has no order.
            var r = new List<string>(s_userMatchedNames);
            r.Sort(StringComparer.OrdinalIgnoreCase);
            return r;
        }
        /// <summary>
        /// Counts names collected since the last clear. It is zero until a classification pass has
        /// run with at least one pattern matching.
        /// </summary>
        public static int UserMatchedCount() { return s_userMatchedNames.Count; }
        public static void ClearUserMatched() { s_userMatchedNames.Clear(); }

        /// Case-insensitive wildcard match: '*' = any run, supports multiple '*'.
        private static bool GlobMatch(string pattern, string name)
        {
            // An empty pattern never matches anything, and an empty object name never matches any
            // pattern, so an unnamed object is never hidden by a glob.
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(name)) return false;
            // Without '*' the pattern is compared whole, ignoring case. '?' has no special meaning
            // and is compared as a literal character.
            if (pattern.IndexOf('*') < 0)
                return string.Equals(pattern, name, StringComparison.OrdinalIgnoreCase);
            // Greedy match with backtracking. star holds the position of the last '*' seen and
            // match holds the name index that '*' began to absorb. On a mismatch, the '*' swallows
            // one more name character and matching resumes just after it.
            int p = 0, n = 0, star = -1, match = -1;
            int pl = pattern.Length, nl = name.Length;
            while (n < nl)
            {
                // Trace of "a*c" against "ABBC": 'a' matches 'A' (p=1, n=1); '*' sets star=1,
                // match=1, p=2; 'c' against 'B' fails, so match=2 and n=2; fails again, so match=3
                // and n=3; 'c' matches 'C', giving p=3 and n=4. The name is used up and p equals
                // the pattern length, so the result is true.
                if (p < pl && pattern[p] == '*') { star = p; match = n; p++; }
                else if (p < pl && char.ToLowerInvariant(pattern[p]) == char.ToLowerInvariant(name[n])) { p++; n++; }
                else if (star >= 0) { p = star + 1; match++; n = match; }
                else return false;
            }
            while (p < pl && pattern[p] == '*') p++;
            // Trailing '*'s may match nothing, so "tree*" matches "Tree". Any other pattern
            // character left over means the name was too short, so the match fails.
            return p == pl;
        }
        /// Walk self + up to 3 ancestors, return true if any name matches any pattern.
        private static bool IsUserKillNameWalk(Renderer r)
        {
            // An empty pattern list returns before any transform is touched. This keeps the
            // per-renderer cost low for users with no patterns.
            EnsureUserPatternsLoaded();
            if (s_userPatterns.Count == 0) return false;
            try
            {
                Transform t = r.transform;
                // Checks the renderer's own object and up to three ancestors, so four names in
                // total. The first pattern to match any of them decides the result.
                for (int d = 0; t != null && d < 4; t = t.parent, d++)
                {
                    string nm = t.name;
                    if (string.IsNullOrEmpty(nm)) continue;
                    for (int i = 0; i < s_userPatterns.Count; i++)
                    {
                        // Records the renderer's own object name, not the ancestor that matched.
                        // For example, pattern "Tower*" matching parent "Tower_B" records child
                        // "Mesh01", so the GUI lists the objects that are actually hidden.
                        if (GlobMatch(s_userPatterns[i], nm)) { try { s_userMatchedNames.Add(r.gameObject.name); } catch {} return true; }
                    }
                }
            }
            catch {}
            return false;
        }
        // ---- black fill (opt_x_black_bg): the main camera clears to a solid colour instead of the sky. ----
        public static UnityEngine.Color GetBgClearColor()
        {
            // An empty or too-short value uses K_BgClearDefault. Characters after the first six
            // are ignored.
            string hex = DartSettings.GetString(K_BgClearHex, K_BgClearDefault);
            if (string.IsNullOrEmpty(hex) || hex.Length < 6) hex = K_BgClearDefault;
            try
            {
                byte rr = Convert.ToByte(hex.Substring(0, 2), 16);
                byte gg = Convert.ToByte(hex.Substring(2, 2), 16);
                byte bb = Convert.ToByte(hex.Substring(4, 2), 16);
                // Hex pairs map to 0..255 and are divided by 255, so the pair "FF" gives a channel
                // of 1.0. Alpha is always opaque.
                return new UnityEngine.Color(rr / 255f, gg / 255f, bb / 255f, 1f);
            }
            catch { return new UnityEngine.Color(0.05f, 0.05f, 0.07f, 1f); }
        }
        /// <summary>
        /// Recolours only cameras that FlipBgCam switched to a solid clear, so it has no visible
        /// effect while the black fill is off. A destroyed camera compares equal to null and is
        /// skipped.
        /// </summary>
        public static void RefreshBgClearColor()
        {
            UnityEngine.Color c = GetBgClearColor();
            try
            {
                foreach (var cam in s_bgCamTouched.Keys)
                {
                    if (cam == null) continue;
                    try { cam.backgroundColor = c; } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Renderers that the last RebuildCosmeticCache classified as backdrop. Both
        /// ApplyCosmeticKill and ApplyCosmeticFade work only on this list, so scenery spawned after
        /// the rebuild is missed until the next rebuild.
        /// </summary>
        private static readonly List<Renderer> s_cosmeticCache = new List<Renderer>(2048);
        /// <summary>
        /// Renderers that ApplyCosmeticKill actually disabled. RestoreCosmetics re-enables only
        /// these, so renderers that were already off before stay off.
        /// </summary>
        private static readonly HashSet<Renderer> s_cosmeticTouched = new HashSet<Renderer>();
        /// Leaf names that are never treated as background.
        private static readonly HashSet<string> s_builtinKeepLeaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LabEnv_Geo_FG_B_MainGeoDesert.001",
            "SR_ENV_Metro_Section05_Building_Mesh"
        };
        /// <summary>
        /// Lookups pass the name lowercased and the comparer is case-sensitive, so entries only
        /// match when stored in lowercase. The initializer calls Add for each entry, and
        /// HashSet.Add ignores a repeated entry without throwing, so repeats in this list do no
        /// harm.
        /// </summary>
        private static readonly HashSet<string> s_exactBgLeaves = new HashSet<string>(StringComparer.Ordinal)
        {
            "chimney_01_mesh.001","chimney_01_mesh.002","chimney_01_mesh.003","chimney_01_mesh.004",
            "floor00_mesh","floor01_mesh","floor02_mesh","floor03_mesh","floor04_mesh","floor05_mesh","floor06_mesh",
            "floor_01","floor_02","floor_03","floor_04","floor_05","floor_mesh","frontlightbands_01","plane.003","plane.004","plane.005","plane.009","plane.045",
            "platformbases_01","platformbases_02","platformbase_01","platformpart_01","platformpart_02","platformpart_03","platformpart_04","platformpart_05","platformshadow_01","platformshadow_02","platformsigns_01","platform_01","platform_02","stairs_01","stairs_02","stairs_03","stairs_04","stairs_mesh",
            "windowbase_01","windowbase_02","window_01_mesh","archs_mesh","backarch_01","backglass_mesh","backwall_mesh","banners_mesh","boxes_mesh",
            "clumns_mesh","frame_13","glass_01","glass_02","glass_03","leftrailing_01_mesh","mainwindowframe","pillarl_mesh","pillarr_mesh","s04_floorplatform","s04_s02_subb_backdoor","s04_s02_subb_floor","s04_s02_subb_statue_bigmama","s04_s02_subb_statue_tablet_01","s04_statuebase_03","table_mesh",
            "foreground_mesh.001","s04_floorsubforeground",
            "bushes_01_mesh","bushes_02_mesh","bushes_03_mesh","cube","cube (1)","cube (3)","cube (4)","cube (5)","cube (6)","cube (7)","cube (8)","cube (9)","cube (10)","cube (11)","cube (12)","cube (13)","cube (14)","cube (15)","cube (16)","cube (17)","cube (18)","cube (19)","cube (20)","cube (21)","cube (22)",
            "fg_a_maingeolab",
            "labenv_geo_brokenglass01","labenv_geo_brokenglass01_001","labenv_geo_brokenglass01_002",
            "labenv_geo_brokenglass02","labenv_geo_brokenglass02_001",
            "labenv_geo_brokenglass03","labenv_geo_brokenglass03_001",
            "labenv_geo_brokenglass04","labenv_geo_brokenglass04_001","labenv_geo_brokenlabtube","labenv_geo_brokenlabtube_002",
            "labenv_geo_corebase","labenv_geo_corebase_001","labenv_geo_corebase_002",
            "labenv_geo_coremed","labenv_geo_coremed_001","labenv_geo_coremed_002",
            "labenv_geo_coretop","labenv_geo_coretop_001","labenv_geo_coretop_002","labenv_geo_coretop_003","labenv_geo_coretop_004","labenv_geo_coretop_006",
            "labenv_geo_corewires_026","labenv_geo_corewires_027","labenv_geo_corewires_028",
            "labenv_geo_elevator01_beams","labenv_geo_elevator01_structure","labenv_geo_elevator01_tube",
            "labenv_geo_elevator02_beams","labenv_geo_elevator02_structure","labenv_geo_elevator02_tube",
            "labenv_geo_elevatorceiling","labenv_geo_elevatorcontrols","labenv_geo_elevatorfloor",
            "labenv_geo_elevatorlightplane","labenv_geo_elevatorlightplane_001","labenv_geo_elevatorlightplane_002","labenv_geo_elevatorlightplane_003","labenv_geo_elevatorlightplane_004","labenv_geo_elevatorlightplane_005","labenv_geo_elevatorlightplane_006",
            "labenv_geo_elevatorlightplane_01","labenv_geo_elevatorlightplane_02","labenv_geo_elevatorlightplane_03","labenv_geo_elevatorlightplane_04","labenv_geo_elevatorlightplane_05","labenv_geo_elevatorlightplane_06","labenv_geo_elevatorlightplane_07","labenv_geo_elevatorlightplane_08","labenv_geo_elevatorlightplane_09","labenv_geo_elevatorlightplane_10","labenv_geo_elevatorlightplane_11","labenv_geo_elevatorlightplane_12","labenv_geo_elevatorlightplane_13","labenv_geo_elevatorlightplane_14","labenv_geo_elevatorlightplane_15","labenv_geo_elevatorlightplane_16",
            "labenv_geo_elevatorplanters","labenv_geo_elevatorrailing01_a","labenv_geo_elevatorrailing02_018","labenv_geo_elevatorrailings","labenv_geo_elevatorrug",
            "labenv_geo_elevatorsairvent_a","labenv_geo_elevatorsfillercorner_a","labenv_geo_elevatorshadowplane","labenv_geo_elevatorslights",
            "labenv_geo_elevatorstairrailings","labenv_geo_elevatorstairs","labenv_geo_elevatortop","labenv_geo_elevatorwalls",
            "labenv_geo_elevatorwall_01","labenv_geo_elevatorwall_03","labenv_geo_elevatorwall_06",
            "labenv_geo_energycoreback","labenv_geo_energycorebigwallpanel_01","labenv_geo_energycorebigwallpanel_03",
            "labenv_geo_energycoreceilingbeams_01","labenv_geo_energycoreceilingbeams_02","labenv_geo_energycoreceilingbeams_03",
            "labenv_geo_energycoreceilingdetails","labenv_geo_energycoreceilingdetails2","labenv_geo_energycoreceilinggrids",
            "labenv_geo_energycoreceiling_001","labenv_geo_energycoreceiling_002","labenv_geo_energycoreceiling_003","labenv_geo_energycoreceiling_004","labenv_geo_energycoreceiling_005","labenv_geo_energycoreceiling_006",
            "labenv_geo_energycorefloor","labenv_geo_energycorelightligthrays",
            "labenv_geo_energycorelightligthrays_001","labenv_geo_energycorelightligthrays_002","labenv_geo_energycorelightligthrays_003","labenv_geo_energycorelightligthrays_004","labenv_geo_energycorelightligthrays_005",
            "labenv_geo_energycorelights","labenv_geo_energycorelight_down02_01","labenv_geo_energycorelight_down02_02","labenv_geo_energycorelight_down02_03","labenv_geo_energycorelight_down_01","labenv_geo_energycorelight_down_02","labenv_geo_energycorelight_down_03","labenv_geo_energycorelight_up_01","labenv_geo_energycorelight_up_02","labenv_geo_energycorelight_up_03",
            "labenv_geo_energycoreplatform","labenv_geo_energycoreplatformbeams_01","labenv_geo_energycoreplatformbeams_02",
            "labenv_geo_energycoreplatformcenter","labenv_geo_energycoreplatformcenter_001","labenv_geo_energycoreplatformcenter_01","labenv_geo_energycoreplatformcenter_02","labenv_geo_energycoreplatformcenter_03",
            "labenv_geo_energycoreplatform_01","labenv_geo_energycoreplatform_038",
            "labenv_geo_energycorescables","labenv_geo_energycorescables02","labenv_geo_energycorescables02_001","labenv_geo_energycorescables02_002","labenv_geo_energycorescables_001","labenv_geo_energycorescables_002",
            "labenv_geo_energycoresdistortion","labenv_geo_energycoresdistortion_001","labenv_geo_energycoresdistortion_002",
            "labenv_geo_energycoresfloor_back","labenv_geo_energycoreslightcylinder01","labenv_geo_energycoreslightcylinder01_001","labenv_geo_energycoreslightcylinder01_002","labenv_geo_energycoreslightcylinder01_003","labenv_geo_energycoreslightcylinder01_004","labenv_geo_energycoreslightcylinder01_005","labenv_geo_energycoreslightcylinder01_006","labenv_geo_energycoreslightcylinder01_007","labenv_geo_energycoreslightcylinder01_008","labenv_geo_energycoreslightcylinder01_009","labenv_geo_energycoreslightcylinder01_010","labenv_geo_energycoreslightcylinder01_011","labenv_geo_energycoreslightcylinder01_012","labenv_geo_energycoreslightcylinder02","labenv_geo_energycoreslightcylinder02_001","labenv_geo_energycoreslightcylinder02_002","labenv_geo_energycoreslightcylinder02_003","labenv_geo_energycoreslightcylinder02_004","labenv_geo_energycoreslightcylinder02_005","labenv_geo_energycoreslightcylinder02_006","labenv_geo_energycoreslightcylinder02_007","labenv_geo_energycoreslightcylinder02_008","labenv_geo_energycoreslightcylinder02_009","labenv_geo_energycoreslightcylinder02_010","labenv_geo_energycoreslightcylinder02_011","labenv_geo_energycoreslightcylinder02_012",
            "labenv_geo_energycoresplaneshadow01","labenv_geo_energycoresplaneshadow01_001","labenv_geo_energycoresplaneshadow01_002","labenv_geo_energycoresplaneshadow01_003","labenv_geo_energycoresplaneshadow01_004","labenv_geo_energycoresplaneshadow01_005","labenv_geo_energycoresplaneshadow01_006","labenv_geo_energycoresplaneshadow01_007","labenv_geo_energycoresplaneshadow01_008","labenv_geo_energycoresplaneshadow01_009",
            "labenv_geo_energycoresrailing_01","labenv_geo_energycoresrailing_02","labenv_geo_energycoresrailing_03","labenv_geo_energycoresrailing_04","labenv_geo_energycoresrailing_05",
            "labenv_geo_energycorestairs","labenv_geo_energycorestairsback","labenv_geo_energycorestairsback_01","labenv_geo_energycorestairsback_02","labenv_geo_energycorestairsback_1","labenv_geo_energycorestairsrail","labenv_geo_energycorestairsrail01","labenv_geo_energycorestairsrailcenter01_01","labenv_geo_energycorestairsrailcenter_01","labenv_geo_energycorestairsrailcenter_02","labenv_geo_energycorestairsrail_01","labenv_geo_energycorestairsrail_02","labenv_geo_energycorestairs_01","labenv_geo_energycorestairs_02","labenv_geo_energycorestairs_023",
            "labenv_geo_energycoreswallseparators_01","labenv_geo_energycoreswalltubes1",
            "labenv_geo_energycoreswires_back","labenv_geo_energycoreswires_left","labenv_geo_energycoreswires_leftfloor","labenv_geo_energycoreswires_right","labenv_geo_energycoreswires_rightfloor",
            "labenv_geo_energycorewall","labenv_geo_energycorewalldetail_01","labenv_geo_energycorewalldetail_02","labenv_geo_energycorewalldetail_03",
            "labenv_geo_energycorewallpanel_03","labenv_geo_energycorewallshelf_001","labenv_geo_energycorewallshelf_002","labenv_geo_energycorewallshelf_01","labenv_geo_energycorewallshelf_02","labenv_geo_energycorewallshelf_03",
            "labenv_geo_flatfloor","labenv_geo_foglayer_desertplane_01","labenv_geo_foglayer_labtplane_01",
            "labenv_geo_foregroundabigtubes","labenv_geo_foregroundacircles","labenv_geo_foregroundapieces","labenv_geo_foregroundatubes","labenv_geo_foregrtoundadetails",
            "labenv_geo_frameelevatorshadowplane","labenv_geo_frameelevatorshadowplane_001","labenv_geo_frameelevatorshadowplane_002","labenv_geo_frameelevatorshadowplane_003","labenv_geo_frameelevatorshadowplane_004","labenv_geo_frameelevatorshadowplane_005",
            "labenv_geo_hangarbeam01_002","labenv_geo_hangarbeam02_001","labenv_geo_hangarbeam03_001","labenv_geo_hangardoor01","labenv_geo_hangardoor_back",
            "labenv_geo_hangarflatfloor_001","labenv_geo_hangarfloortile","labenv_geo_hangarhangarceiling","labenv_geo_hangarlamps",
            "labenv_geo_hangarlightplane","labenv_geo_hangarlightplane_001","labenv_geo_hangarlightplane_002","labenv_geo_hangarlightplane_003","labenv_geo_hangarlightplane_004","labenv_geo_hangarlightplane_005","labenv_geo_hangarlightplane_006","labenv_geo_hangarlightplane_007","labenv_geo_hangarlightplane_008","labenv_geo_hangarlightplane_009","labenv_geo_hangarlightplane_010","labenv_geo_hangarlightplane_011","labenv_geo_hangarlightplane_012","labenv_geo_hangarlightplane_013","labenv_geo_hangarlightplane_014","labenv_geo_hangarlightplane_015","labenv_geo_hangarlightplane_016","labenv_geo_hangarlightplane_017","labenv_geo_hangarlightplane_018","labenv_geo_hangarlightplane_019","labenv_geo_hangarlightplane_020","labenv_geo_hangarlightplane_021","labenv_geo_hangarlightplane_022","labenv_geo_hangarlightplane_023","labenv_geo_hangarlightplane_024","labenv_geo_hangarlightplane_025","labenv_geo_hangarlightplane_026","labenv_geo_hangarlightplane_027","labenv_geo_hangarlightplane_028","labenv_geo_hangarlightplane_029",
            "labenv_geo_hangarplaneshadow01","labenv_geo_hangarplaneshadow01_001","labenv_geo_hangarplaneshadow01_002","labenv_geo_hangarplaneshadow01_003","labenv_geo_hangarplaneshadow01_004","labenv_geo_hangarplaneshadow01_005",
            "labenv_geo_hangarplatformbeams_01","labenv_geo_hangarplatformbeams_02","labenv_geo_hangarplatformbeams_03",
            "labenv_geo_hangarplatform_01","labenv_geo_hangarplatform_02","labenv_geo_hangarplatform_03","labenv_geo_hangarplatform_04","labenv_geo_hangarplatform_05","labenv_geo_hangarplatform_06","labenv_geo_hangarplatform_07","labenv_geo_hangarplatform_08","labenv_geo_hangarplatform_09",
            "labenv_geo_hangarsideceiling","labenv_geo_hangarspaceshipbase","labenv_geo_hangarspaceshipbiginside","labenv_geo_hangarspaceshipdetails","labenv_geo_hangarspaceshipfeet","labenv_geo_hangarspaceshipglass","labenv_geo_hangarspaceshipmetal",
            "labenv_geo_hangarspaceshiporangepiece01","labenv_geo_hangarspaceshiproundpiece","labenv_geo_hangarspaceshiproundpiece01","labenv_geo_hangarspaceshipshadow","labenv_geo_hangarspaceshipshadow_001","labenv_geo_hangarspaceshipsmallinside",
            "labenv_geo_hangarstairsback_01","labenv_geo_hangarstairsback_02","labenv_geo_hangarstairsback_03","labenv_geo_hangarstairsback_04","labenv_geo_hangarstairsback_05","labenv_geo_hangarstairsback_06","labenv_geo_hangarstairsback_07",
            "labenv_geo_hangarstairsrail_01","labenv_geo_hangarstairsrail_02","labenv_geo_hangarstairsrail_03","labenv_geo_hangarstairsrail_04","labenv_geo_hangarstairsrail_05","labenv_geo_hangarstairsrail_06","labenv_geo_hangarstairsrail_07","labenv_geo_hangarstairsrail_08",
            "labenv_geo_hangarstairsrail_hang_01","labenv_geo_hangarstairsrail_hang_02","labenv_geo_hangarstairsrail_hang_03","labenv_geo_hangarstairsrail_hang_04",
            "labenv_geo_hangarstairs_007","labenv_geo_hangarstairs_008","labenv_geo_hangarstairs_01","labenv_geo_hangarstairs_02","labenv_geo_hangarstairs_03","labenv_geo_hangarstairs_04","labenv_geo_hangarstairs_06",
            "labenv_geo_hangarwall01","labenv_geo_hangarwallbeams_left","labenv_geo_hangarwallbeams_right","labenv_geo_hangarwalldivider","labenv_geo_hangarwall_back","labenv_geo_hangarwall_left","labenv_geo_hangarwall_right",
            "labenv_geo_hexfloor","labenv_geo_informationpanel_001","labenv_geo_labtubebase","labenv_geo_labtubeframe","labenv_geo_labtubeinside","labenv_geo_labtube_002","labenv_geo_labtube_003",
            "labenv_geo_lobbyairventflap","labenv_geo_lobbybackwallframe","labenv_geo_lobbybackwallframe05_001","labenv_geo_lobbybackwallglass","labenv_geo_lobbybackwall_001",
            "labenv_geo_lobbyclock_001","labenv_geo_lobbyclock_002","labenv_geo_lobbyfloorrug","labenv_geo_lobbyfolliage_001","labenv_geo_lobbyfolliage_002","labenv_geo_lobbyframe","labenv_geo_lobbylamp",
            "labenv_geo_lobbyplanters_001","labenv_geo_lobbyplanters_small","labenv_geo_lobbyrailing02_006","labenv_geo_lobbyrailing_001","labenv_geo_lobbyrampborder_001","labenv_geo_lobbystairs","labenv_geo_lobbystairsside","labenv_geo_statue",
            "labenv_geo_tubelabfloorliquid","labenv_geo_tubelabplaneshadow01_006","labenv_geo_tubelabplaneshadow01_007","labenv_geo_tubelabplaneshadow01_008","labenv_geo_tubelabplaneshadow01_009","labenv_geo_tubelabplaneshadow01_010","labenv_geo_tubelabplaneshadow01_011",
            "labenv_geo_tubelabstairs","labenv_geo_tubelabstairs_001","labenv_geo_tubelabtube","labenv_geo_tubelabtube_002","labenv_geo_tubelabwallsceiling","labenv_geo_tubes_01","labenv_geo_uppertubes_002",
            "labenv_geo_wires","labenv_geo_wires_02","labenv_geo_wires_03",
            "lobbychairframes","lobbychairs","lobbyfolliage_001","lobbyfolliage_002",
            "lobbylightplanes_01","lobbylightplanes_01_001","lobbylightplanes_02","lobbylightplanes_02_001","lobbylightplanes_02_002","lobbylightplanes_03","lobbylightplanes_04","lobbylightplanes_04_001","lobbylightplanes_05","lobbylightplanes_05_001","lobbylightplanes_05_002",
            "lobbyshadowplane01","lobbyshadowplane01_001","lobbyshadowplane01_002","lobbyshadowplane01_003","lobbyshadowplane01_004",
            "lobbyshadowplane02","lobbyshadowplane02_002","lobbyshadowplane02_003","lobbyshadowplane02_004","lobbystatueshadow",
            "lobbytableshadowplanes_01","lobbytableshadowplanes_02","lobbytableshadowplanes_03","lobbytableshadowplanes_04","mainbuilding_mesh","mine_assets01_mesh","mine_planelight01_mesh","mine_rocks_mesh","passage_mesh","road_mesh",
            "sanddunes_gaststation_mesh","sandplane_mesh","sand_01_mesh","sand_02_mesh","sand_03_mesh","sand_04_mesh","scatteredrocks_01_mesh","scatteredrock_02_mesh","scatteredrock_03_mesh","smoke","smoke_001","smoke_002","smoke_003","smoke_004","smoke_005","smoke_006","smoke_007","smoke_008","smoke_009","smoke_010","smoke_011","smoke_012","smoke_013","smoke_014","smoke_015","smoke_016","smoke_017","smoke_018","smoke_019","smoke_020","smoke_021","smoke_022","smoke_023","smoke_024","smoke_025","smoke_026","smoke_027","smoke_028","smoke_029","smoke_030","smoke_031","smoke_032","smoke_033","smoke_034","smoke_035","smoke_036","smoke_037","smoke_038","smoke_039","smoke_040","smoke_041","smoke_042","smoke_043","smoke_044","smoke_045","smoke_046","smoke_047","smoke_048","smoke_049","smoke_050","smoke_051","smoke_052","smoke_053","smoke_054","smoke_055","smoke_056","smoke_057","smoke_058","smoke_059","smoke_060","smoke_061","smoke_062","smoke_063","smoke_064","smoke_065","smoke_066","smoke_067","smoke_068","smoke_069","smoke_070","smoke_071",
            "sr_env_secretlab_foliageback_b","sr_env_secretlab_waterfall01_b","waterfall_01_vfx","waterfall_02_vfx","waterfall_03_vfx","waterfall_base_vfx",
            "basiclightflare_66","bg_01_trim01_c","bg_01_trim01_d",
            "big_rocks_01","big_rocks_02","big_rocks_03","big_rocks_04","big_rocks_05","big_rocks_06","big_rocks_07","block_01","block_02","block_03","block_04","block_05","block_06","block_07","block_08",
            "bossfrozenv1","bossfrozenwall","box.009","box.010","box.011",
            "chairs_deckfront_001","chairs_deckfront_002","chairs_deckfront_003","chairs_deckfront_004","chairs_deckfront_deck","circle.005","circle.006","circle.007","circle.008","circle.010","circle.011","circle.013","circle.014",
            "crystalcolors","crystalcolors.001","crystalcolors.002","crystalcolors.003","crystalcolors.004","crystalcolors.005","crystalcolors.006","crystalcolors.007","crystalcolors.008","crystalcolors.009","crystalcolors.010","crystalcolors.011","crystalcolors.012",
            "floor","floor.001","floor.003","floor.004","floorroofdetail","flooricedetail","flooricedetail.001",
            "greyrocks.005","greyrocks.006","greyrocks.007",
            "icefloorrocks","icefloorrocks.001","icefloorrocks.002","icefloorrocks.003","icefloorrocks.004","icefloorrocks.006","icefloorrocks.007","icefloorrocks.008",
            "icepillars.001","icepillars.002","icepillars.003","icepillars.004","icepillars.006","icepillars.008",
            "icewall","icewall.001","icewall.002","icewall.003","icewall.004","icewall.005","icewall.006","icewall.007","icewall.008","icewall.009","icewall.010","icewall.011","icewall.012","icewall.013","icewall.014","icewall.015","icewall.016","icewall.017","icewall.018","icewall.019","icewall.020","icewall.021","icewall.022","icewall.023","icewall.024","icewall.025","icewall.026","icewall.027","icewall.028","icewall.029","icewall.030","icewall.031",
            "icewalldetail","icewalldetail.001","icewalldetail.002","icewalldetail.003","icewalldetail.004","icewalldetail.005","icewalldetail.006","icewalldetail.007","icewalldetail.008","icewalldetail.009",
            "icewalldetailcorners","icewalldetailcorners.001","icewalldetailcorners.002","icewalldetailcorners.003","icewalldetailcorners.004",
            "icewallroofs","icewallroofs.001","icewallroofs.002","icewallroofs.003","icewallroofs.004","icewallroofs.005","icewallroofs.006","icewallroofs.007","icewallroofs.008","icewallroofs.009","icewallroofs.010","icewallroofs.011","icewallroofs.012","icewallroofs.013",
            "icycles","icycles.001","icycles.002","icycles.003","icycles.004","icycles.005","icycles.006","icycles.007","plane.020","plane.021","rocks_01","rocks_02","rocks_03","rocks_group_01",
            "sr_env_swiftpeaks_building_01","sr_env_swiftpeaks_building_02","sr_env_swiftpeaks_building_03","sr_env_swiftpeaks_building_center","sr_env_swiftpeaks_building_center_windows",
            "sr_env_swiftypeaks_s01_chair (8)","sr_env_swiftypeaks_s01_chair (9)","sr_env_swiftypeaks_s01_chair (10)","sr_env_swiftypeaks_s01_chair (11)","sr_env_swiftypeaks_s01_chair (12)","sr_env_swiftypeaks_s01_chair (13)","sr_env_swiftypeaks_s01_chair (14)","sr_env_swiftypeaks_s01_chair (15)","sr_env_swiftypeaks_s01_chair (16)","sr_env_swiftypeaks_s01_chair (17)",
            "sr_env_swiftypeaks_sc02_grayrock","sr_env_swiftypeaks_sc02_grayrock2","stairice","stairice.001","stairice.002","stairice.003","stairice.004","stairice.005",
            "stairs","stairs.001","stairsside","sr_env_metro_park_floor_mesh","sr_env_metro_section05_buildingglass_mesh","sr_env_metro_section05_props_mesh","station_mopi_frame_mesh","station_mopi_glass_mesh","foreground01_mesh","foreground_mesh","roof_mesh","sr_env_secretlab_waterfall01","quad","jost","jost02","holefix","a_frame_fill_mesh","a_glass_mesh","a_screen_01_mesh","b_bannerbottompiece_mesh","b_escalatorglass_01_mesh","b_frame_mesh","b_glass_mesh","b_sofas_mesh","bench_01_mesh","bush_deco_mesh","central_mesh","city_mesh","column_01_mesh","column_03_mesh","cube.009","cube.009 (1)","cube.014","cube.014 (1)","cube.015","cube.015 (1)","cube.016","cube.016 (1)","drop_shadow_01","drop_shadow_01 (1)","drop_shadow_01 (2)","drop_shadow_01 (3)","drop_shadow_01 (4)","drop_shadow_01 (5)","drop_shadow_01 (6)","flag_01","flag_02","flag_03","foglayer_plane_01","informationbooth_mesh","lamp_01_mesh","lounge_glass_mesh","lounge_mesh","metro2_mesh","metro_mesh","penthouse_glass_mesh","penthouse_mesh","penthouse_vines_mesh","planelightglow_mesh_mesh","plants_mesh","railing_mesh","restaurant_mesh","resturant_glass_mesh","rush_mesh","sr_env_animated_banner_v1","sr_env_animated_banner_v2","sr_env_common_cara","sr_env_common_carb","sr_env_metro_bg_park_filll","sr_env_metro_bg_park_fillr","sr_env_metro_bg_sc01_a_bannerbottompiece_mesh","sr_env_metro_bg_sc01_a_donut_lamp_02_mesh","sr_env_metro_bg_sc01_a_donut_lamp_03_mesh","sr_env_metro_bg_sc01_backroof_mesh","sr_env_metro_bg_sc01_bannercilinder_mesh","sr_env_metro_bg_sc01_building_01_bench_01_mesh","sr_env_metro_bg_sc01_building_01_bench_02_mesh","sr_env_metro_bg_sc01_building_01_bench_03_mesh","sr_env_metro_bg_sc01_building_01_glass_mesh","sr_env_metro_bg_sc01_building_01_largeplanter_01_mesh","sr_env_metro_bg_sc01_building_01_largeplanter_02_mesh","sr_env_metro_bg_sc01_building_01_largeplanter_03_mesh","sr_env_metro_bg_sc01_building_01_largeplanter_04_mesh","sr_env_metro_bg_sc01_building_01_largeplanter_05_mesh","sr_env_metro_bg_sc01_building_01_largeplanter_06_mesh","sr_env_metro_bg_sc01_building_01_largeplanter_07_mesh","sr_env_metro_bg_sc01_building_01_largeplanter_08_mesh","sr_env_metro_bg_sc01_building_01_mesh","sr_env_metro_bg_sc01_building_02_bench_01_mesh","sr_env_metro_bg_sc01_building_02_bench_02_mesh","sr_env_metro_bg_sc01_building_02_glass_mesh","sr_env_metro_bg_sc01_building_02_largeplanter_01_mesh","sr_env_metro_bg_sc01_building_02_largeplanter_02_mesh","sr_env_metro_bg_sc01_building_02_largeplanter_03_mesh","sr_env_metro_bg_sc01_building_02_largeplanter_04_mesh","sr_env_metro_bg_sc01_building_02_mesh","sr_env_metro_bg_sc01_frame_mesh","sr_env_metro_bg_sc01_lamp_01_mesh","sr_env_metro_bg_sc01_lamp_02_mesh","sr_env_metro_bg_sc01_lamp_03_mesh","sr_env_metro_bg_sc01_lamp_04_mesh","sr_env_metro_bg_sc01_lamp_05_mesh","sr_env_metro_bg_sc01_lamp_06_mesh","sr_env_metro_bg_sc01_lamp_07_mesh","sr_env_metro_bg_sc01_planelightglow_mesh","sr_env_metro_bg_sc01_plants_mesh","sr_env_metro_bg_sc01_roundlightglow_blue_mesh","sr_env_metro_bg_sc01_roundlightglow_yellow_mesh","sr_env_metro_bg_sc01_screen_01_mesh","sr_env_metro_bg_sc01_screen_02_mesh","sr_env_metro_bg_sc01_screen_02_mesh.001","sr_env_metro_bg_sc01_screen_02_mesh.002","sr_env_metro_bg_sc01_sidecolumn_01_mesh","sr_env_metro_bg_sc01_sidecolumn_02_mesh","sr_env_metro_bg_sc01_traindust_mesh","sr_env_metro_bg_sc01_traintracklights_mesh","sr_env_metro_bg_sc01_traintunnel_01_mesh","sr_env_metro_bg_sc01_traintunnel_02_mesh","sr_env_metro_bg_sc03_a_donut_lamp_mesh","sr_env_metro_bg_sc03_advertising_01_mesh","sr_env_metro_bg_sc03_advertising_02_mesh","sr_env_metro_bg_sc03_building_01_mesh","sr_env_metro_bg_sc03_building_02_mesh","sr_env_metro_bg_sc03_building_glass_mesh","sr_env_metro_bg_sc03_carstand_mesh","sr_env_metro_bg_sc03_column_01_mesh","sr_env_metro_bg_sc03_column_02_mesh","sr_env_metro_bg_sc03_column_03_mesh","sr_env_metro_bg_sc03_column_04_mesh","sr_env_metro_bg_sc03_column_05_mesh","sr_env_metro_bg_sc03_column_06_mesh","sr_env_metro_bg_sc03_column_07_mesh","sr_env_metro_bg_sc03_column_08_mesh","sr_env_metro_bg_sc03_column_09_mesh","sr_env_metro_bg_sc03_flagpoles_mesh","sr_env_metro_bg_sc03_floor_mesh","sr_env_metro_bg_sc03_floorbeam_01_mesh","sr_env_metro_bg_sc03_floorbeam_02_mesh","sr_env_metro_bg_sc03_floorbeam_03_mesh","sr_env_metro_bg_sc03_lamp_01_mesh","sr_env_metro_bg_sc03_lamp_02_mesh","sr_env_metro_bg_sc03_masseter_01_mesh","sr_env_metro_bg_sc03_masseter_02_mesh","sr_env_metro_bg_sc03_masseter_03_mesh","sr_env_metro_bg_sc03_masseter_04_mesh","sr_env_metro_bg_sc03_masseter_05_mesh","sr_env_metro_bg_sc03_masseter_06_mesh","sr_env_metro_bg_sc03_masseter_07_mesh","sr_env_metro_bg_sc03_masseter_08_mesh","sr_env_metro_bg_sc03_masseter_09_mesh","sr_env_metro_bg_sc03_planelightglow_mesh","sr_env_metro_bg_sc03_plants_mesh","sr_env_metro_bg_sc03_roof_beam_01_mesh","sr_env_metro_bg_sc03_roof_beam_02_mesh","sr_env_metro_bg_sc03_roof_beam_03_mesh","sr_env_metro_bg_sc03_roof_beam_04_mesh","sr_env_metro_bg_sc03_roof_beam_05_mesh","sr_env_metro_bg_sc03_roof_beam_06_mesh","sr_env_metro_bg_sc03_roof_beam_07_mesh","sr_env_metro_bg_sc03_roof_mesh","sr_env_metro_bg_sc03_rooffill","sr_env_metro_bg_sc03_roundlightglow_yellow_mesh","sr_env_metro_bg_sc03_traindust_mesh","sr_env_metro_bg_sc03_traintunel_mesh","sr_env_metro_bg_sc04_roomfill","sr_env_metro_bg_sc08_a_donut_lamp_mesh","sr_env_metro_bg_train_railbases_mesh","sr_env_metro_bg_trainrail_glass_mesh","sr_env_metro_bg_trainrail_mesh","sr_env_metro_building_deco_mesh","sr_env_metro_bush_01","sr_env_metro_bush_02","sr_env_metro_bush_03","sr_env_metro_elevator_02_mesh","sr_env_metro_elevator_entrance","sr_env_metro_elevator_mesh","sr_env_metro_environmentlightcards_01_mesh","sr_env_metro_environmentlightcards_02_mesh","sr_env_metro_environmentlightcards_03_mesh","sr_env_metro_environmentlightcards_04_mesh","sr_env_metro_environmentlightcards_05_mesh","sr_env_metro_environmentlightcards_06_mesh","sr_env_metro_environmentlightcards_07_mesh","sr_env_metro_environmentlightcards_08_mesh","sr_env_metro_environmentlightcards_09_mesh","sr_env_metro_hall_mesh","sr_env_metro_hall_mesh.001","sr_env_metro_lobby_shafta_mesh","sr_env_metro_loungeskylight_mesh","sr_env_metro_park_bgtrees_mesh","sr_env_metro_park_floor_mesh","sr_env_metro_park_foregroundtrees_mesh","sr_env_metro_park_glassrailing_mesh","sr_env_metro_park_ground_mesh","sr_env_metro_park_lobby_mesh","sr_env_metro_park_middlegroundtrees_mesh","sr_env_metro_park_props_mesh","sr_env_metro_park_statue_mesh","sr_env_metro_park_trees_mesh","sr_env_metro_section05_buildingglass_mesh","sr_env_metro_section05_glass_mesh","sr_env_metro_section05_props_mesh","sr_env_metro_section06_building","sr_env_metro_section06_glass","sr_env_metro_skyplane_01_mesh","sr_env_metro_tree_01","sr_env_metro_tree_02","sr_env_metro_vegetation_01_01","sr_env_metro_vegetation_01_02","sr_env_metro_vegetation_01_03","sr_env_metro_vegetation_01_04","stars","station_mesh","station_mopi_frame_mesh","station_mopi_glass_mesh","trees_deco_mesh",
            "basiclightflare_01","basiclightflare_02","basiclightflare_03","basiclightflare_04","basiclightflare_05","basiclightflare_06","basiclightflare_07","basiclightflare_08","basiclightflare_09","basiclightflare_10","basiclightflare_11","basiclightflare_12","basiclightflare_13","basiclightflare_14","basiclightflare_15","basiclightflare_16","basiclightflare_17","basiclightflare_18","basiclightflare_19","basiclightflare_20","basiclightflare_21","basiclightflare_22","basiclightflare_23","basiclightflare_24","basiclightflare_25","basiclightflare_26","basiclightflare_27","basiclightflare_28","basiclightflare_29","basiclightflare_30","basiclightflare_31","basiclightflare_32","basiclightflare_33","basiclightflare_34","basiclightflare_35","basiclightflare_36","basiclightflare_37","basiclightflare_38","basiclightflare_39","basiclightflare_40","basiclightflare_41","basiclightflare_42","basiclightflare_43","basiclightflare_44","basiclightflare_45","basiclightflare_46","basiclightflare_47","basiclightflare_48","basiclightflare_49","basiclightflare_50","basiclightflare_51","basiclightflare_52","basiclightflare_53","basiclightflare_54","basiclightflare_55","basiclightflare_56","basiclightflare_57","basiclightflare_58","basiclightflare_59","basiclightflare_60","basiclightflare_61","basiclightflare_62","basiclightflare_63","basiclightflare_64","basiclightflare_65","basiclightflare_66","basiclightflare_67","basiclightflare_68","basiclightflare_69","basiclightflare_70","basiclightflare_71","basiclightflare_72","basiclightflare_73","basiclightflare_74",
            "bg_01_trim01_a","bg_01_trim01_b","bg_01_trim01_c","bg_01_trim01_d","bg_01_trim01_d.001","bg_02_mountains01","bg_03_mountains02","bg_04_mountains03","bg_color01","bg_color01_blue","bg_stars01","big_rocks_01","big_rocks_02","big_rocks_03","big_rocks_04","big_rocks_05","big_rocks_06","block_01","block_02","block_03","block_04","block_05","block_06","block_07","block_08","bossfrozenv1","bossfrozenwall","box.009","box.010","box.011","chairlift_base_01","chairlift_base_02","chairlift_base_03","chairlift_base_04","chairlift_cable_01","chairlift_cable_02","chairs_deckfront_001","chairs_deckfront_002","chairs_deckfront_003","chairs_deckfront_004","chairs_deckfront_deck","circle.001","circle.002","circle.003","circle.004","circle.005","circle.006","circle.007","circle.008","circle.009","circle.010","circle.011","circle.012","circle.013","circle.014","crystalclutter1","crystalclutter2","crystalclutter3","crystalcolors","crystalcolors.001","crystalcolors.002","crystalcolors.003","crystalcolors.004","crystalcolors.005","crystalcolors.006","crystalcolors.007","crystalcolors.008","crystalcolors.009","crystalcolors.010","crystalcolors.011","crystalcolors.012","floor","floor.001","floor.003","floor.004","flooricedetail","flooricedetail.001","greyrocks.005","greyrocks.006","greyrocks.007","ground_mountains_01","ground_mountains_02","ground_mountains_03","ground_mountains_04","ground_mountains_05","ground_mountains_06","house_01","house_02","house_03","house_04","house_05","house_06","house_07","house_08","house_09","house_10","icefloorrocks","icefloorrocks.001","icefloorrocks.002","icefloorrocks.003","icefloorrocks.004","icefloorrocks.005","icefloorrocks.006","icefloorrocks.007","icefloorrocks.008","icewall","icewall.001","icewall.002","icewall.003","icewall.004","icewall.005","icewall.006","icewall.007","icewall.008","icewall.009","icewall.010","icewall.011","icewall.012","icewall.013","icewall.014","icewall.015","icewall.016","icewall.017","icewall.018","icewall.019","icewall.020","icewall.021","icewall.022","icewall.023","icewall.024","icewall.025","icewall.026","icewall.027","icewall.028","icewall.029","icewall.030","icewall.031","icewalldetail","icewalldetail.001","icewalldetail.002","icewalldetail.003","icewalldetail.004","icewalldetail.005","icewalldetail.006","icewalldetail.007","icewalldetail.008","icewalldetail.009","icewalldetailcorners","icewalldetailcorners.001","icewalldetailcorners.002","icewalldetailcorners.003","icewalldetailcorners.004","icewallroofs","icewallroofs.001","icewallroofs.003","icewallroofs.004","icewallroofs.005","icewallroofs.006","icewallroofs.007","icewallroofs.008","icewallroofs.009","icewallroofs.010","icewallroofs.012","icewallroofs.013","icewallroofs.045","icewallroofs.046","icewallroofs.049","icewallroofs.050","icewallroofs.051","icycles","icycles.001","icycles.002","icycles.003","icycles.004","icycles.005","icycles.006","icycles.007","lightplane01","lightplane02","lightplane03","lightplane_lightblue_01","lightplane_lightblue_02","lightplane_lightblue_03","lightplane_lightblue_04","lightplane_lightblue_05","lightplane_lightblue_06","lightplane_lightblue_07","lightplane_yellow_01","lightplane_yellow_02","lightplane_yellow_03","lightplane_yellow_04","lightplane_yellow_05","lightplane_yellow_06","lightplane_yellow_07","rocks_01","rocks_02","rocks_03","rocks_04","rocks_05","rocks_06","rocks_07","rocks_group_01","rocks_group_02","shadowcube_01","shadowcube_02","shadowcube_03","shadowcube_04","shadowcube_05","shadowcube_06","sr_env_lightplane_01","sr_env_swiftpeaks_building_01","sr_env_swiftpeaks_building_02","sr_env_swiftpeaks_building_03","sr_env_swiftpeaks_building_center","sr_env_swiftpeaks_building_center_windows","sr_env_swiftypeaks_bgaurora","sr_env_swiftypeaks_b_superboostbg","sr_env_swiftypeaks_bg","sr_env_swiftypeaks_basiclightflares","sr_env_swiftypeaks_buildings","sr_env_swiftypeaks_chairlift","sr_env_swiftypeaks_fg_b","sr_env_swiftypeaks_floormountains","sr_env_swiftypeaks_houses","sr_env_swiftypeaks_lightblock_structures","sr_env_swiftypeaks_lightplane_lightblue","sr_env_swiftypeaks_lightplanes_yellow","sr_env_swiftypeaks_rocks","sr_env_swiftypeaks_sc02_b_backplanelight","sr_env_swiftypeaks_sc02_grayrock","sr_env_swiftypeaks_sc02_grayrock2","sr_env_swiftypeaks_shadowcubes","sr_env_swiftypeaks_superboostbg_01","sr_env_swiftypeaks_trees","sr_env_swiftypeaks_vfxlayout","stairice","stairice.001","stairice.002","stairice.003","stairice.004","stairice.005","stairs","stairs.001","stairsside","swiftypeaks_floor","trees_group_01","trees_group_02","trees_group_03","trees_group_04","trees_group_05","trees_group_06","trees_group_07","trees_group_08","trees_group_09","trees_group_10","trees_group_11","trees_group_12","trees_group_13","trees_group_14","trees_group_15","trees_group_16","trees_group_17","vfx_swiftypeaks_coldmist02","vfx_swiftypeaks_coldmistfloor","vfx_swiftypeaks_coldmistlocal","vfx_swiftypeaks_coldmistwall","vfx_swiftypeaks_snowfall","vfx_swiftypeaks_sparkle",
            "drop_shadow_02","labshadowplane","labshadowplane (1)","labshadowplane (2)","sr_env_museum_environmentlightcards_01_mesh","sr_env_museum_environmentlightcards_02_mesh","sr_env_museum_environmentlightcards_03_mesh","sr_ssr_env_geo_fillergeo_01_s01","sr_ssr_env_geo_fillergeo_02_s01","sr_ssr_env_geo_fillergeo_01_s03","sr_ssr_env_geo_fillergeo_01_s05","sr_ssr_env_geo_fillergeo_02_s05","sr_ssr_env_geo_shadowplane_01_s02","sr_ssr_env_geo_shadowplane_02_s02","sr_ssr_env_geo_s04holefix","bg_01_trim01_c.001","bg_01_trim01_d.001 (1)","sr_env_museum_environmentlightcards_04_mesh","decorationumbrella_03_mesh"
        };
        public static bool IsRendererKilled(Renderer r)
        {
            // Only the kill set is checked. A renderer that was faded rather than disabled reports
            // false.
            if (r == null) return false;
            try { return s_cosmeticTouched.Contains(r); } catch { return false; }
        }
        public static int CosmeticKilledCount()
        {
            // Returns -1 only if reading the set throws, so callers can tell a failure apart from
            // an empty set.
            try { return s_cosmeticTouched.Count; } catch { return -1; }
        }
        /// Copy of the cached renderer list (for the in-game BG debug GUI). Cheap snapshot.
        public static List<Renderer> SnapshotCosmeticCache()
        {
            // Entries may compare equal to null if their objects were destroyed after the last
            // rebuild, because the cache is not pruned. Callers should check for null, as the
            // loops in this class do.
            try { return new List<Renderer>(s_cosmeticCache); } catch { return new List<Renderer>(); }
        }
        /// <summary>
        /// Classifies a single object name. Only names that have an ancestor walk apply this test
        /// to up to four levels of the hierarchy. The checks are applied in order and the first hit
        /// returns true. Example: "SR_ENV_Metro_BG_SC01_Lamp" is lowercased, contains "_bg_", and
        /// matches at that check.
        /// </summary>
        private static bool IsBgName(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            // Lowercased once so that every rule below can be written in lowercase and still match
            // names of any case.
            string s = n.ToLowerInvariant();
            if (s_exactBgLeaves.Contains(s)) return true;
            if (s.StartsWith("fan")) return true; // fan, fanbuilding, fandome, fanframe, fancap
            if (s.StartsWith("chimney_")) return true;
            if (s.StartsWith("bg_")) return true;
            if (s.EndsWith("_bg")) return true;
            if (s.Contains("_bg_")) return true;
            if (s.Contains("_bg.")) return true;
            if (s.Contains("bgplanelayer")) return true;
            if (s.Contains("superboostbg")) return true;
            if (s.Contains("backdrop")) return true;
            if (s.Contains("parallax")) return true;
            if (s.Contains("skydome")) return true;
            if (s.Contains("skybox")) return true;
            if (s.StartsWith("sky_")) return true;
            if (s.EndsWith("_sky")) return true;
            // Whole-name checks. Names that only contain these words are handled by the broader
            // rules nearby, for example "mountain" anywhere in the name.
            if (s == "sky" || s == "mountains" || s == "stars") return true;
            if (s.Contains("aurora")) return true;
            if (s.Contains("mountain")) return true;
            if (s.StartsWith("ground_mountains")) return true;
            if (s.Contains("lightflare")) return true;
            if (s.StartsWith("basiclightflare")) return true;
            if (s.StartsWith("lightplane")) return true;
            if (s.Contains("lobbylightplanes")) return true;
            if (s.StartsWith("shadowcube")) return true;
            if (s.StartsWith("trees_group")) return true;
            if (s.Contains("bg_stars")) return true;
            if (s.Contains("background_far") || s.Contains("backgroundfar")) return true;
            if (s.Contains("setdress")) return true;
            if (s.Contains("atmos")) return true;
            if (s.Contains("foglayer")) return true;
            if (s.StartsWith("fog_")) return true;
            if (s.Contains("cloud")) return true;
            if (s.Contains("_mist")) return true;
            // Bare "smoke" and names with "smoke_" match, but a name such as "smokestack" does
            // not, because it has neither form.
            if (s.Contains("smoke_") || s == "smoke") return true;
            if (s.StartsWith("decoration")) return true;
            if (s.Contains("trainingbackground")) return true;
            if (s.StartsWith("edificio")) return true;
            if (s.StartsWith("buildinga")) return true;
            if (s.StartsWith("building_")) return true;
            if (s.StartsWith("house_")) return true;
            if (s.StartsWith("street_")) return true;
            if (s.StartsWith("baranda")) return true;
            if (s.StartsWith("railing_")) return true;
            if (s.StartsWith("lamppart")) return true;
            if (s.StartsWith("lamp_post") || s.Contains("lamp_post_env")) return true;
            if (s.StartsWith("vegetation_")) return true;
            if (s.StartsWith("vegetation_stands")) return true;
            if (s.StartsWith("chairlift")) return true;
            if (s.Contains("ferriswheel")) return true;
            if (s.Contains("columntop")) return true;
            if (s.StartsWith("crystal")) return true;
            if (s.StartsWith("rocks")) return true;
            if (s.StartsWith("circle")) return true;
            if (s.StartsWith("sr_env_mainmenu")) return true;
            if (s.StartsWith("motionlines")) return true;
            if (s.Contains("environmentlightcards")) return true;
            if (s.Contains("loungeskylight")) return true;
            if (s.Contains("skyplane")) return true;
            if (s.Contains("sky_background")) return true;
            if (s.Contains("trees_deco")) return true;
            if (s.StartsWith("billboard")) return true;
            if (s.Contains("traincabin")) return true;
            if (s.Contains("trainsupport")) return true;
            if (s.Contains("trainduct")) return true;
            if (s.Contains("traintunnel") || s.Contains("traintunel")) return true;
            if (s.Contains("traintracklights")) return true;
            if (s.Contains("trainrail")) return true;
            if (s.StartsWith("proxytrain")) return true;
            if (s.StartsWith("train_") && s.Contains("_mover")) return true;
            if (s.Contains("bgfloor")) return true;
            if (s.StartsWith("flag_")) return true;
            if (s.Contains("sr_env_common_car")) return true;
            if (s.Contains("_carstand")) return true;
            if (s.Contains("animated_banner")) return true;
            if (s.StartsWith("bannercilinder") || s.Contains("bannercilinder")) return true;
            if (s.Contains("bannerbottompiece")) return true;
            if (s.StartsWith("fillercube")) return true;
            if (s.StartsWith("drop_shadow")) return true;
            if (s.Contains("flagpoles")) return true;
            if (s.Contains("rooffill")) return true;
            if (s.EndsWith("_trees_mesh")) return true;
            if (s.EndsWith("_foregroundtrees_mesh")) return true;
            if (s.EndsWith("_middlegroundtrees_mesh")) return true;
            if (s.EndsWith("_bgtrees_mesh")) return true;
            if (s.EndsWith("_statue_mesh")) return true;
            if (s.EndsWith("_lobby_mesh")) return true;
            if (s.EndsWith("_props_mesh")) return true;
            if (s.EndsWith("_glassrailing_mesh")) return true;
            if (s.EndsWith("_glass_railing_mesh")) return true;
            if (s.Contains("_advertising")) return true;
            if (s.Contains("_advert_")) return true;
            if (s.Contains("heatplane")) return true;
            if (s.Contains("vfxlayout")) return true;
            if (s.Contains("lightplanes")) return true;
            if (s.Contains("lightsadow") || s.Contains("lightshadow")) return true;
            if (s == "chairanimation" || s.Contains("chair_animation")) return true;
            if (s.Contains("elevator_entrance")) return true;
            if (s.EndsWith("_banner_v1") || s.EndsWith("_banner_v2")) return true;
            if (s.Contains("metro_section0")) return true;
            if (s.StartsWith("penthouse")) return true;
            if (s.StartsWith("lounge_")) return true;
            if (s.EndsWith("_hall_mesh") || s.Contains("_hall_mesh.")) return true;
            if (s.Contains("_lobby_shaft")) return true;
            if (s.Contains("elevator")) return true;
            if (s.EndsWith("_deco_mesh")) return true;
            if (s.EndsWith("_plants_mesh") || s.EndsWith("plants_mesh")) return true;
            if (s.StartsWith("redglow")) return true;
            if (s.StartsWith("shadow_")) return true;
            if (s.StartsWith("trainsupport")) return true;
            // A name starting with "building" counts only if it also has '_' or '('. For example,
            // "Building (2)" and "building_05" match, while a bare "Building" does not.
            // "BuildingB" is still caught by a later prefix rule.
            if (s.StartsWith("building")) { if (s.Contains("_") || s.Contains("(")) return true; }
            // SR_SSR_ENV_GEO_* scenery, except the FG_ foreground meshes.
            if (s.StartsWith("sr_ssr_env_geo_") && !s.StartsWith("sr_ssr_env_geo_fg_")) return true;
            if (s.Contains("_envmesh") || s.Contains("envmesh_")) return true;
            if (s.StartsWith("lensflare")) return true;
            if (s.StartsWith("sr_env_casino_geo_")) return true;
            if (s.Contains("lightshadowplanes")) return true;
            if (s.Length >= 4 && s[0] == 's' && s[1] == '0' && s[2] >= '1' && s[2] <= '9' && s[3] == '_') return true;  // s01_*..s09_*
            if (s.StartsWith("fanbuilding") || s.StartsWith("fandome") || s.StartsWith("fanframe") || s.StartsWith("fancap")) return true;
            if (s.StartsWith("leftbuilding") || s.StartsWith("leftarches")) return true;
            if (s.StartsWith("glassdome")) return true;
            if (s.Contains("smallglassstructure")) return true;
            if (s.StartsWith("rooftubes")) return true;
            if (s.StartsWith("roofbattery")) return true;
            if (s.StartsWith("lightpost")) return true;
            if (s.StartsWith("roofbg")) return true;
            if (s.StartsWith("rooflights")) return true;
            if (s.StartsWith("roofrailing")) return true;
            if (s.StartsWith("roofpart")) return true;
            if (s.Contains("doublesmallglass")) return true;
            if (s.StartsWith("lampflare")) return true;
            if (s.StartsWith("lampbase")) return true;
            if (s.StartsWith("cable_")) return true;
            if (s.StartsWith("frontfightcards")) return true;
            if (s.StartsWith("archwindow")) return true;
            if (s.StartsWith("sidearch")) return true;
            if (s.StartsWith("columnbase")) return true;
            if (s.StartsWith("windowbase")) return true;
            if (s.StartsWith("showcase")) return true;
            if (s.StartsWith("setdress")) return true;
            if (s.StartsWith("ovaldistressed")) return true;
            if (s.StartsWith("trex")) return true;
            if (s.StartsWith("sauropod")) return true;
            if (s.StartsWith("pteranodon")) return true;
            if (s.StartsWith("buildinga")) return true;
            if (s.StartsWith("buildingb")) return true;
            if (s.Contains("glassstructure")) return true;
            if (s.StartsWith("circlewindow")) return true;
            if (s.Contains("roofglass")) return true;
            if (s.Contains("roof_glass")) return true;
            if (s.Contains("roof_b")) return true;
            if (s.StartsWith("frame_")) return true;
            if (s.StartsWith("columntop")) return true;
            if (s.StartsWith("backarch")) return true;
            if (s.StartsWith("mainarch")) return true;
            if (s.Contains("archesback")) return true;
            if (s.Contains("vegetation")) return true;
            if (s.Contains("stonewall")) return true;
            if (s.Contains("rockwall")) return true;
            if (s.Contains("_painting")) return true;
            if (s.Contains("polysurface")) return true;
            if (s.StartsWith("statuobase")) return true;
            if (s.StartsWith("statuebase")) return true;
            if (s.Contains("domemass")) return true;
            if (s.Contains("artwork")) return true;
            if (s.Contains("_lamp_")) return true; // per-scene numbered lamps (sc01_lamp_xx etc); 'lamp' bare keeps electrical lamp01 visible
            if (s.Contains("_statue_")) return true;
            if (s.Contains("_column_")) return true; // numbered support columns (sc01_column_xx...)
            if (s.Contains("_wallblock")) return true; // numbered wall variants (sc01_wallblock_01..)
            if (s.Contains("backrailing")) return true;
            if (s.Contains("_bridge_")) return true; // numbered bridge segments (sc01_bridge_01_sector03)
            return false;
        }
        /// <summary>
        /// Tested against up to sixteen levels of ancestors in IsBackgroundRendererByName, so one
        /// container match hides a whole subtree. That walk runs only after the physics and
        /// force-keep checks have passed. Example: "Metro_Background" contains "_background" and
        /// matches.
        /// </summary>
        private static bool IsBgContainerName(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            string s = n.ToLowerInvariant();
            if (s.Contains("_background")) return true; // covers scene prefixes like Swiftypeaks/Portal/Museum/Metro
            if (s == "background" || s == "newbackground" || s == "backgroundbuildings") return true;
            if (s == "train") return true; // top-level Train group (TrainSupport_* rails, CabinWall, etc.)
            if (s == "fillergeometry" || s == "boostfillers" || s.StartsWith("boostfiller ")) return true; // adventure-map filler meshes (s01_*..s09_*)
            if (s.StartsWith("foglayer_")) return true; // FogLayer_Plane_* (foggy_forest)
            if (s.Contains("fillermesh")) return true; // fillergeo_01_s01..s09
            if (s == "props" || s.StartsWith("props (")) return true; // adventure-map generic Props / Props (01) on s01/s04/s08
            if (s == "flags") return true; // s01 roman-flags tree
            if (s == "lightplanes" || s == "otherlightplanes") return true; // ProxyTrain/other train light planes
            if (s == "trainanimation") return true; // SR_SSR_ENV_GEO_Train (+ B) cinematic train root
            if (s.Contains("vfxlayout")) return true; // SR_SSR_ENV_GEO_VFXLayout (s01/s04/s08)
            if (s.Contains("lightsadow_planes") || s.Contains("lightshadow_planes")) return true; // SR_SSR_ENV_LightsAdow_Planes (s02/s05/s07) decorative light planes
            return false;
        }
        /// Names kept visible even under a background container: gameplay furniture, grab hook,
        /// section building glass and foreground meshes.
        private static bool IsForceKeepName(string n)
        {
            // Applied to the renderer and its three nearest ancestors before the container walk. A
            // match here keeps an object visible even when it sits under a backdrop container.
            if (string.IsNullOrEmpty(n)) return false;
            string s = n.ToLowerInvariant();
            if (s.Contains("_gp_")) return true; // gameplay_gp_* scene furniture (gym/lobby)
            // Underscores are removed so that "Grab_Hook" and "GrabHook" are judged alike. A name
            // whose compacted form also contains "hookvfx" is not kept by this rule.
            string snorm = s.Replace("_", "");
            if (snorm.Contains("grabhook") && !snorm.Contains("hookvfx")) return true; // GrabHook* / Grab_Hook* fist mesh — NOT HookVFX sparks
            if (s.Contains("_section") && s.EndsWith("_buildingglass_mesh")) return true; // SR_ENV_Metro_Section01..05_BuildingGlass_Mesh
            if (s.Contains("sr_env_museum_foreground")) return true;
            // A broad keep for anything containing "foreground", with the exclusions listed. For
            // example, "..._ForegroundTrees_Mesh" is not kept here and is later matched by
            // IsBgName's "_foregroundtrees_mesh" suffix.
            if (s.Contains("foreground") && !s.Contains("foregroundtrees") && !s.Contains("foreground_far") && !s.Contains("foregroundwall") && !s.Contains("foregroundglass") && !s.Contains("sp_env_museum_foreground")) return true;
            return false;
        }

        /// True if t or any ancestor (up to 8 levels) has a Rigidbody / Collider / CharacterController component.
        /// Those are part of a physically active prop/character.
        private static bool HasPhysicsAncestor(Transform t)
        {
            // Walks the object itself and up to seven ancestors. Components are matched by their
            // type name, so every type whose name contains "Collider" counts, such as BoxCollider
            // or MeshCollider, as well as any other type with that word in its name.
            for (int d = 0; t != null && d < 8; t = t.parent, d++)
            {
                try
                {
                    Component[] cs = t.GetComponents<Component>();
                    for (int i = 0; i < cs.Length; i++)
                    {
                        Component c = cs[i];
                        // Unity returns null for a component whose script could not be loaded, so
                        // those entries are skipped instead of throwing on GetType.
                        if (c == null) continue;
                        string cn = c.GetType().Name;
                        if (cn == "Rigidbody" || cn == "Rigidbody2D" || cn == "CharacterController") return true;
                        if (cn.IndexOf("Collider", StringComparison.Ordinal) >= 0) return true;
                    }
                    // Also check immediate children (e.g. floor mesh is child of a body anchor). Structural
                    // meshes carry colliders on a child anchor, not always on the VisualMesh object itself.
                    if (d <= 1)
                    {
                        // Runs only at the first two levels, so it also inspects the renderer's
                        // own children and its siblings, which are the parent's children. A
                        // collider sitting on a sibling therefore keeps the mesh visible.
                        for (int ci = 0; ci < t.childCount; ci++)
                        {
                            Transform ch = t.GetChild(ci);
                            if (ch == null) continue;
                            Component[] cc = ch.GetComponents<Component>();
                            for (int k = 0; k < cc.Length; k++)
                            {
                                Component c = cc[k];
                                if (c == null) continue;
                                string cn = c.GetType().Name;
                                if (cn == "Rigidbody" || cn == "Rigidbody2D" || cn == "CharacterController") return true;
                                if (cn.IndexOf("Collider", StringComparison.Ordinal) >= 0) return true;
                            }
                        }
                    }
                } catch { }
            }
            return false;
        }
        public static bool IsBackgroundRendererByName(Renderer r)
        {
            // Decides whether one renderer is backdrop. The order of the checks sets the
            // precedence: exact user kill first, then ownership and keep rules, exact leaf names
            // and user patterns, physics, force-keep names, containers, and finally name
            // heuristics. Example: a mesh under "Props" with no collider nearby is hidden by the
            // container check, but the same mesh with a BoxCollider on its parent is kept by the
            // physics check.
            if (r == null) return false;
            try
            {
                // Checked first, so an exact name the user chose to hide wins over every keep rule
                // below, including the keep list and the physics check.
                if (IsExplicitUserKill(r.gameObject != null ? r.gameObject.name : null)) return true;
                // Renderers that DartCustomTiles or DartSuperBoostOverlay report as theirs are
                // never classified as backdrop, unless the user named them exactly.
                if (DartCustomTiles.Owns(r)) return false;
                if (DartSuperBoostOverlay.OwnsBg(r)) return false;
                string ownLeaf = r.gameObject != null ? r.gameObject.name : null;
                // Built-in keep names are compared by the renderer's own name only, ignoring case.
                // Ancestors are not checked.
                if (!string.IsNullOrEmpty(ownLeaf) && s_builtinKeepLeaves.Contains(ownLeaf)) return false;
                if (!string.IsNullOrEmpty(ownLeaf) && DartCustomTiles.IsColorTarget(ownLeaf)) return false;
                // Anything under a Canvas is UI and is never hidden by this classification.
                if (r.GetComponentInParent<Canvas>() != null) return false;
                // Explicit user keep (opt_x_user_keep_names) on self or an ancestor wins over every heuristic.
                EnsureUserKeepLoaded();
                // The walk is skipped when no keep names exist. Otherwise it checks self and three
                // ancestors, ignoring case.
                if (s_userKeepNames.Count > 0)
                {
                    Transform tk = r.transform;
                    for (int d = 0; tk != null && d < 4; tk = tk.parent, d++)
                    {
                        if (s_userKeepNames.Contains(tk.name)) return false;
                    }
                }
                string rnm = r.gameObject.name;
                // Leaf-name match runs BEFORE HasPhysicsAncestor: exact leaf names are intentional scene culls.
                if (!string.IsNullOrEmpty(rnm))
                {
                    string rlow = rnm.ToLowerInvariant();
                    // The lookup uses the lowercase form because the set is case-sensitive and its
                    // entries are lowercase.
                    if (s_exactBgLeaves.Contains(rlow)) return true;
                    EnsureUserPatternsLoaded();
                    // Repeats the exact-name test from IsExplicitUserKill, and additionally
                    // records the name so it appears in GetUserMatchedNames.
                    for (int i = 0; i < s_userPatterns.Count; i++)
                    {
                        string p = s_userPatterns[i];
                        if (string.IsNullOrEmpty(p)) continue;
                        if (p.IndexOf('*') < 0 && string.Equals(p, rnm, StringComparison.OrdinalIgnoreCase))
                        { try { s_userMatchedNames.Add(rnm); } catch {} return true; }
                    }
                }
                if (IsUserKillNameWalk(r)) return true;
                // Anything near a Rigidbody, Collider or CharacterController is treated as a
                // physically active prop or character and kept. Only the exact leaf and
                // user-pattern checks above can override this.
                if (HasPhysicsAncestor(r.transform)) return false;
                // Force-keep: check self + ancestors before the container walk.
                {
                    Transform ft = r.transform;
                    for (int d = 0; ft != null && d < 4; ft = ft.parent, d++)
                    {
                        if (IsForceKeepName(ft.name)) return false;
                    }
                }
                {
                    Transform t2 = r.transform;
                    for (int d = 0; t2 != null && d < 16; t2 = t2.parent, d++)
                    {
                        // Up to sixteen levels, so deeply nested scenery under a single backdrop
                        // root is still caught.
                        if (IsBgContainerName(t2.name)) return true;
                    }
                }
                Transform t = r.transform;
                for (int d = 0; t != null && d < 4; t = t.parent, d++)
                {
                    // The name heuristics look only at self and three ancestors. This is narrower
                    // than the container walk because these rules match on parts of names.
                    if (IsBgName(t.name)) return true;
                }
            }
            catch { return false; }
            return false;
        }
        public static void RebuildCosmeticCache()
        {
            // Cleared before the scan so destroyed or reclassified renderers from earlier scenes
            // do not linger in the cache.
            s_cosmeticCache.Clear();
            try
            {
                // FindObjectsOfType returns only objects on active GameObjects, so scenery that is
                // inactive during the rebuild is not cached even if it is activated later.
                Renderer[] all = UnityEngine.Object.FindObjectsOfType<Renderer>();
                for (int i = 0; i < all.Length; i++)
                {
                    Renderer r = all[i];
                    if (IsBackgroundRendererByName(r)) s_cosmeticCache.Add(r);
                }
                // Logs the cached count against the total, for example "BG cache: 120/900
                // renderers", as a quick check on how much was classified.
                Debug.Log("[DartExtremeOpt] BG cache: " + s_cosmeticCache.Count + "/" + all.Length + " renderers");
            }
            catch (Exception e) { Debug.LogWarning("[DartExtremeOpt] cosmetic cache: " + e); }
        }
        /// Hide cached backdrop renderers that are still enabled. Use RefreshKillState() to rebuild the
        /// cache first instead of calling this directly.
        public static void ApplyCosmeticKill()
        {
            for (int i = 0; i < s_cosmeticCache.Count; i++)
            {
                Renderer r = s_cosmeticCache[i];
                if (r == null) continue;
                // Already recorded renderers are skipped, so calling this again does not add them
                // twice.
                if (s_cosmeticTouched.Contains(r)) continue;
                // A renderer that is already disabled is never recorded, so a later restore will
                // not turn on something the game itself had switched off.
                if (!r.enabled) continue;
                try { r.enabled = false; s_cosmeticTouched.Add(r); } catch { }
            }
        }
        /// Restore cosmetics we hid. Safe to call anytime you want to release every soft hide.
        public static void RestoreCosmetics()
        {
            // Turns on every renderer in the set, even one the game may have toggled off
            // meanwhile. The set is then cleared so a second call does nothing.
            foreach (Renderer r in s_cosmeticTouched)
            {
                if (r == null) continue;
                try { r.enabled = true; } catch { }
            }
            s_cosmeticTouched.Clear();
        }

        /// Release one renderer from the kill set and the cache, re-enabling it if we were the one who hid it.
        public static void ForgetCosmetic(Renderer r)
        {
            if (r == null) return;
            try
            {
                bool wasCosmetic = s_cosmeticTouched.Remove(r);
                s_cosmeticCache.Remove(r);  // stop ApplyCosmeticKill re-hiding it
                // Re-enabled only if this class had hidden it. A renderer the game disabled on its
                // own stays off.
                if (wasCosmetic && !r.enabled) r.enabled = true;
            }
            catch { }
        }
        // ---- BG FADE (opt_x_fade_bg): swap cached backdrop materials for one translucent colour. ----
        private static Material s_fadeMat;
        /// <summary>
        /// Hex string and alpha that s_fadeMat was last built or updated with. Together they act as
        /// a cache key, so the material is only touched again when a setting has changed.
        /// </summary>
        private static string s_fadeMatHex;
        /// <summary>
        /// Starts at -1, a value the clamped alpha can never take, so the first call always builds
        /// the material.
        /// </summary>
        private static float s_fadeMatAlpha = -1f;
        /// <summary>
        /// Original sharedMaterials for each renderer that was faded. RestoreCosmeticsFade puts
        /// these back, and having an entry is also what marks a renderer as already faded.
        /// </summary>
        private static readonly Dictionary<Renderer, Material[]> s_cosmeticFadeOrig = new Dictionary<Renderer, Material[]>();
        private static Material BuildFadeMaterial(UnityEngine.Color c)
        {
            // Tries shaders in order until one is found, so a colour material is still produced on
            // pipelines that lack the first choice. The last entry is a shader Unity always
            // includes.
            Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (sh == null) sh = Shader.Find("Unlit/Color");
            if (sh == null) sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Hidden/InternalErrorShader");
            Material m = new Material(sh);
            m.name = "DART_BgFade";
            // Colour properties are set only when the chosen shader has them. URP Unlit uses
            // _BaseColor and the built-in shaders use _Color.
            try { if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c); } catch { }
            try { if (m.HasProperty("_Color")) m.SetColor("_Color", c); } catch { }
            try
            {
                // In URP's Unlit shader, _Surface 1 selects a transparent surface. Together with
                // alpha blending, no depth writes and the transparent queue, this lets the
                // backdrop show through the fade colour at the configured alpha.
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
                if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
                if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
                m.SetOverrideTag("RenderType", "Transparent");
                m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.DisableKeyword("_ALPHATEST_ON");
            }
            catch { }
            // The material is a Unity object, so it is marked to survive scene loads and the same
            // one can be reused in every scene.
            UnityEngine.Object.DontDestroyOnLoad(m);
            return m;
        }
        private static Material GetOrUpdateFadeMaterial()
        {
            string hex = DartSettings.GetString(K_FadeBgHex, K_FadeBgHexDefault);
            // Defaults to 90 percent. int.TryParse sets its output to 0 when parsing fails, so a
            // non-numeric stored value gives a fully transparent fade rather than 90.
            int a = 90;
            try { int.TryParse(DartSettings.GetString(K_FadeBgAlpha, "90"), out a); } catch { }
            // Clamped so stored values outside 0..100 still produce a valid alpha. For example,
            // "150" gives 1.0 and "45" gives 0.45.
            a = Mathf.Clamp(a, 0, 100);
            float fa = a / 100f;
            // Returns the existing material when neither the colour nor the alpha has changed, so
            // calling this every sweep costs no allocation.
            if (s_fadeMat != null && s_fadeMatHex == hex && Mathf.Approximately(s_fadeMatAlpha, fa)) return s_fadeMat;
            byte r, g, b;
            // A bad stored hex falls back to the default colour rather than leaving the outputs at
            // zero.
            if (!TryParseHex6(hex, out r, out g, out b)) TryParseHex6(K_FadeBgHexDefault, out r, out g, out b);
            UnityEngine.Color c = new UnityEngine.Color(r / 255f, g / 255f, b / 255f, fa);
            // Only one fade material ever exists. Later changes recolour it in place, and every
            // faded renderer shares it, so the new colour shows at once without reassigning
            // materials.
            if (s_fadeMat == null) s_fadeMat = BuildFadeMaterial(c);
            else
            {
                try { if (s_fadeMat.HasProperty("_BaseColor")) s_fadeMat.SetColor("_BaseColor", c); } catch { }
                try { if (s_fadeMat.HasProperty("_Color")) s_fadeMat.SetColor("_Color", c); } catch { }
            }
            s_fadeMatHex = hex; s_fadeMatAlpha = fa;
            return s_fadeMat;
        }
        private static bool TryParseHex6(string s, out byte r, out byte g, out byte b)
        {
            r = g = b = 0;
            if (string.IsNullOrEmpty(s)) return false;
            // Accepts "RRGGBB" or "#RRGGBB". Any other length returns false with all outputs zero.
            if (s.Length == 7 && s[0] == '#') s = s.Substring(1);
            if (s.Length != 6) return false;
            try
            {
                r = Convert.ToByte(s.Substring(0, 2), 16);
                g = Convert.ToByte(s.Substring(2, 2), 16);
                b = Convert.ToByte(s.Substring(4, 2), 16);
                return true;
            }
            catch { return false; }
        }
        public static void ApplyCosmeticFade()
        {
            // The material is fetched first, so the current colour and alpha settings apply before
            // any renderer is changed.
            Material fm = GetOrUpdateFadeMaterial();
            if (fm == null) return;
            for (int i = 0; i < s_cosmeticCache.Count; i++)
            {
                Renderer r = s_cosmeticCache[i];
                if (r == null) continue;
                // Already faded renderers are skipped. Otherwise their fade materials would be
                // recorded as the originals, and restoring would give back the fade.
                if (s_cosmeticFadeOrig.ContainsKey(r)) continue;
                try
                {
                    // The originals are recorded before the swap, so if the assignment below
                    // throws, a restore puts back exactly what was there.
                    Material[] orig = r.sharedMaterials;
                    s_cosmeticFadeOrig[r] = orig;
                    // One fade slot is used for each original material slot, so every submesh
                    // draws in the fade colour. A null material array gets a single slot.
                    Material[] fadeMats = new Material[orig != null ? orig.Length : 1];
                    for (int j = 0; j < fadeMats.Length; j++) fadeMats[j] = fm;
                    r.sharedMaterials = fadeMats;
                }
                catch { }
            }
        }
        public static void RestoreCosmeticsFade()
        {
            // Writes each original array back and then clears the record, so a second call does
            // nothing. Destroyed renderers are skipped.
            foreach (var kv in s_cosmeticFadeOrig)
            {
                Renderer r = kv.Key;
                if (r == null) continue;
                try { r.sharedMaterials = kv.Value; } catch { }
            }
            s_cosmeticFadeOrig.Clear();
        }
        public static void OnFadeAppearanceChanged()
        {
            // Only the shared material needs updating, because every faded renderer already points
            // at it.
            GetOrUpdateFadeMaterial();
        }
        public static void Init()
        {
            if (s_initialized) return;
            s_initialized = true;
            // Adding the handler only once matters because each subscription would otherwise run
            // OnFocusChanged again on every focus change.
            try { Application.focusChanged += (Action<bool>)OnFocusChanged; } catch { }
        }
        private static void OnFocusChanged(bool focused)
        {
            // Runs only when the window loses focus. Gaining focus does nothing here.
            if (focused) return;
            try
            {
                if (DartSettings.GetBool(K_LowFpsUnfocused, false))
                    DartSettings.SetBool(K_LowFpsUnfocused, false);
                // targetFrameRate is read through reflection, and t stays -1 if that fails, so the
                // condition below is not met.
                int t = -1;
                try
                {
                    PropertyInfo p = typeof(Application).GetProperty("targetFrameRate");
                    if (p != null && p.CanRead) t = (int)p.GetValue(null, null);
                }
                catch { }
                // A frame cap between 1 and 29 at the moment focus is lost causes
                // DartOptimizations.Apply to run. Higher values, and the -1 meaning no cap, leave
                // things as they are.
                if (t > 0 && t < 30) DartOptimizations.Apply();
            }
            catch { }
        }

        /// <summary>
        /// Render scale read from the pipeline asset by SnapshotOnce. The default of 1 stays if no
        /// pipeline asset is active or the property is missing.
        /// </summary>
        private static float o_renderScale = 1f;

        private static object GetCurrentRP()
        {
            try
            {
                // Looks for the type in Unity's split module assembly first and then in the
                // combined one, so the lookup works with either layout. A null result means
                // neither was found.
                Type gs = Type.GetType("UnityEngine.Rendering.GraphicsSettings, UnityEngine.CoreModule")
                          ?? Type.GetType("UnityEngine.Rendering.GraphicsSettings, UnityEngine");
                if (gs == null) return null;
                PropertyInfo pi = gs.GetProperty("currentRenderPipeline", BindingFlags.Public | BindingFlags.Static);
                if (pi == null) return null;
                // Unity returns null here when the built-in render pipeline is in use, and every
                // caller then skips its pipeline work.
                return pi.GetValue(null, null);
            }
            catch { return null; }
        }

        private static void SetQSFloat(string name, float v)
        {
            try
            {
                // The property is resolved by name at run time. A missing property is skipped
                // silently, and a property of another type throws inside the try and is swallowed.
                PropertyInfo p = typeof(QualitySettings).GetProperty(name);
                if (p != null) p.SetValue(null, v, null);
            }
            catch { }
        }
        private static float GetQSFloat(string name, float fallback)
        {
            try
            {
                PropertyInfo p = typeof(QualitySettings).GetProperty(name);
                // The unboxing cast requires a float property. Any other type throws, is caught,
                // and the fallback is returned.
                if (p != null) return (float)p.GetValue(null, null);
            }
            catch { }
            return fallback;
        }
        /// <summary>
        /// Reads sortingLayerName through reflection and returns null on any failure, so callers
        /// treat an unreadable layer as no layer.
        /// </summary>
        private static string GetSortingLayerName(Renderer r)
        {
            try
            {
                PropertyInfo pi = typeof(Renderer).GetProperty("sortingLayerName");
                if (pi == null) return null;
                object v = pi.GetValue(r, null);
                return v as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Baselines restored when the LOD options are off. The values here are only defaults, used
        /// if SnapshotOnce cannot read the real ones.
        /// </summary>
        private static float o_lodBias = 1f;
        private static int o_maxLod = 0;
        private static int o_msaaSamples = 1;
        private static float o_shadowDistURP = 50f;
        private static int o_addLightMode = 2;

        /// <summary>
        /// Pipeline renderer-feature objects disabled by ApplyDepthPrepassToggle. The set is typed
        /// as object because those types are reached only through reflection.
        /// </summary>
        private static readonly HashSet<object> s_dnTouched = new HashSet<object>();
        /// <summary>
        /// Features disabled by the SSAO toggle, kept apart from the depth set so that each toggle
        /// restores only its own features.
        /// </summary>
        private static readonly HashSet<object> s_ssaoTouched = new HashSet<object>();

        /// <summary>
        /// Each of these sets holds objects a Flip method changed. A restore acts only on members,
        /// so the code never turns on something it did not turn off.
        /// </summary>
        private static readonly HashSet<SkinnedMeshRenderer> s_skinTouched = new HashSet<SkinnedMeshRenderer>();
        private static readonly HashSet<Behaviour> s_uifxTouched = new HashSet<Behaviour>();
        private static readonly HashSet<Renderer> s_partTouched = new HashSet<Renderer>();
        private static readonly HashSet<ParticleSystem> s_partSysPaused = new HashSet<ParticleSystem>();
        private static readonly HashSet<Behaviour> s_vfxTouched = new HashSet<Behaviour>();
        /// <summary>
        /// Animators in this set are re-enabled by the behaviour sweep.
        /// </summary>
        private static readonly HashSet<Behaviour> s_bgAnimTouched = new HashSet<Behaviour>();
        private static readonly HashSet<Camera> s_hdrTouched = new HashSet<Camera>();
        private static readonly HashSet<Camera> s_depthTouched = new HashSet<Camera>();
        /// <summary>
        /// Renderers FlipBgRend disabled. The renderer sweep calls FlipBgRend with false for each
        /// one still present, re-enabling it and removing it from the set.
        /// </summary>
        private static readonly HashSet<Renderer> s_bgRendTouched = new HashSet<Renderer>();
        /// Hook / grapple VFX renderers (HookVFX, GrappleVFX, FGABlueVFX / FGBBlueVFX). Cosmetic only.
        private static readonly HashSet<Renderer> s_hookVfxTouched = new HashSet<Renderer>();
        /// Hook hit / attach / impact bursts (HookHit, ClawHit, ...).
        private static readonly HashSet<Renderer> s_hookHitTouched = new HashSet<Renderer>();
        /// 'HookLaunch' slash.
        private static readonly HashSet<Renderer> s_hookLaunchTouched = new HashSet<Renderer>();
        /// 'GoldenClaw' burst.
        private static readonly HashSet<Renderer> s_goldenHookTouched = new HashSet<Renderer>();
        /// 'ClawFail' puff off a miss.
        private static readonly HashSet<Renderer> s_hookMissTouched = new HashSet<Renderer>();
        /// <summary>
        /// Renderers recorded as hidden jump effects. ApplyJumpVfxKill re-enables every non-null
        /// one and clears the set when the option goes off.
        /// </summary>
        private static readonly HashSet<Renderer> s_jumpVfxTouched = new HashSet<Renderer>();
        /// <summary>
        /// Particle systems ApplyJumpVfxKill stopped. Their emission and renderers are turned back
        /// on when the option goes off.
        /// </summary>
        private static readonly HashSet<ParticleSystem> s_jumpPs = new HashSet<ParticleSystem>();
        /// Diagnostic dedupe — log each hook-ish parent chain once per session without spamming every frame.
        private static readonly HashSet<string> s_hookVfxDbgLogged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Original clear flags, colour, culling mask and far clip of each camera switched to a
        /// solid clear. RefreshBgClearColor also uses its keys as the list of cameras to recolour.
        /// </summary>
        private static readonly Dictionary<Camera, BgCamSnap> s_bgCamTouched = new Dictionary<Camera, BgCamSnap>();
        /// <summary>
        /// Original skinning settings for each renderer changed by FlipSkin. The entry is removed
        /// together with the s_skinTouched membership.
        /// </summary>
        private static readonly Dictionary<SkinnedMeshRenderer, SkinSnap> s_skinOrig = new Dictionary<SkinnedMeshRenderer, SkinSnap>();
        /// <summary>
        /// Original allowHDR for each camera FlipHdr changed.
        /// </summary>
        private static readonly Dictionary<Camera, bool> s_hdrOrig = new Dictionary<Camera, bool>();
        /// <summary>
        /// Original depthTextureMode for each camera, stored as an int and cast back on restore.
        /// </summary>
        private static readonly Dictionary<Camera, int> s_depthModeOrig = new Dictionary<Camera, int>();
        /// <summary>
        /// FlipVcamFarClip reads the original far clip plane from here when restoring a virtual
        /// camera's lens.
        /// </summary>
        private static readonly Dictionary<Behaviour, VcamFarSnap> s_vcamTouched = new Dictionary<Behaviour, VcamFarSnap>();

        /// <summary>
        /// Compared with the component's short type name, without namespace and case-sensitive, so
        /// a renamed or namespaced subclass with a different Name is not matched.
        /// </summary>
        private static readonly HashSet<string> s_uifxNames = new HashSet<string>
        {
            "UIEffect", "UIShiny", "UIDissolve", "UIGradient", "UIShadow", "UIShinyEffect",
            "UISyncEffect", "UIHsvModifier", "UITransitionEffect", "UIFlip", "UIOutline",
            "SoftMask", "SoftMaskable", "SoftMaskInverter", "UIParticle", "UIParticleAttractor"
        };

        /// <summary>
        /// Lowercase parts of names, searched within the lowercased names of a renderer and its
        /// ancestors by LooksLikeBackground.
        /// </summary>
        private static readonly string[] s_bgNameMarkers = new string[]
        {
            "background", "backdrop", "bg_", "_bg", "skybox", "sky_", "parallax",
            "farplane", "midplane", "back_layer", "scenery"
        };
        /// <summary>
        /// Sorting layer names compared without regard to case. A renderer on any of these layers
        /// counts as background in IsBackgroundRenderer before any name is checked.
        /// </summary>
        private static readonly HashSet<string> s_bgSortLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Background", "BG", "Backdrop", "FarBG", "Sky", "Parallax"
        };

        /// <summary>
        /// Snapshot of camera fields, captured before the first change and written back in full on
        /// restore.
        /// </summary>
        private struct BgCamSnap { public CameraClearFlags clearFlags; public UnityEngine.Color color; public int cullingMask; public float farClip; }
        /// <summary>
        /// Quality is stored as an int and cast back to SkinQuality when restored.
        /// </summary>
        private struct SkinSnap { public int quality; public bool updateOff; public bool motion; }
        /// <summary>
        /// lensBox is typed as object, since the lens type is reached only through reflection. orig
        /// is the far clip value to restore.
        /// </summary>
        private struct VcamFarSnap { public object lensBox; public float orig; }

        /// <summary>
        /// Physics types are looked up by name in the split module first and then in the combined
        /// assembly. The result is null if physics is not present.
        /// </summary>
        private static readonly System.Type T_Collider2D =
            System.Type.GetType("UnityEngine.Collider2D, UnityEngine.Physics2DModule") ??
            System.Type.GetType("UnityEngine.Collider2D, UnityEngine");
        private static readonly System.Type T_Collider =
            System.Type.GetType("UnityEngine.Collider, UnityEngine.PhysicsModule") ??
            System.Type.GetType("UnityEngine.Collider, UnityEngine");
        private static readonly System.Type T_Rigidbody2D =
            System.Type.GetType("UnityEngine.Rigidbody2D, UnityEngine.Physics2DModule") ??
            System.Type.GetType("UnityEngine.Rigidbody2D, UnityEngine");
        private static readonly System.Type T_Rigidbody =
            System.Type.GetType("UnityEngine.Rigidbody, UnityEngine.PhysicsModule") ??
            System.Type.GetType("UnityEngine.Rigidbody, UnityEngine");

        /// <summary>
        /// Keys grouped as one list. Only the keys named here are included.
        /// </summary>
        public static readonly string[] AllKeys = new string[]
        {
            K_HalfRes, K_LowLod, K_NoDepthPrepass, K_LowSkin, K_NoUiFx, K_NoParticles, K_NoVfx,
            K_NoHdr, K_LowFpsUnfocused, K_BlackBackground, K_FadeBackground, K_NoHookVfx, K_CustomOutlines, K_OutlineWidthSelf, K_OutlineWidthOthers
            , K_NoSsao
            , K_NoHookHitVfx, K_NoHookLaunchVfx, K_NoGoldenHookVfx, K_NoHookMissVfx
            , K_NoJumpVfx
        };

        /// <summary>
        /// Hook effect bursts that can be hidden separately, each with its own setting and touched
        /// set. None means the renderer is not a burst.
        /// </summary>
        private enum HookBurstCat
        {
            /// <summary>
            /// A renderer classified as None is taken out of any burst set it was left in.
            /// </summary>
            None = 0,
            /// Hit / attach / impact chain.
            Hit = 1,
            /// Launch slash.
            Launch = 2,
            /// Golden claw burst.
            Golden = 3,
            /// Claw fail puff on a miss.
            Miss = 4
        }

        private static void SnapshotOnce()
        {
            // Runs once per session. Values are read before any option changes them, so restores
            // return to the state before the first Apply.
            if (s_snapped) return;
            s_snapped = true;
            try
            {
                o_lodBias = GetQSFloat("lodBias", 1f);
                PropertyInfo ml = typeof(QualitySettings).GetProperty("maximumLODLevel");
                // The property is read through reflection and cast to int. If the read fails, the
                // default 0 stays as the baseline.
                if (ml != null) o_maxLod = (int)ml.GetValue(null, null);
            }
            catch { }
            try
            {
                // Renderer scale, MSAA, shadow distance and additional-light mode are read from
                // the active pipeline asset through reflection, with each read skipped if its
                // property is missing.
                object rp = GetCurrentRP();
                if (rp != null)
                {
                    PropertyInfo rs = rp.GetType().GetProperty("renderScale");
                    if (rs != null) o_renderScale = (float)rs.GetValue(rp, null);
                    PropertyInfo msaa = rp.GetType().GetProperty("msaaSampleCount");
                    if (msaa != null) o_msaaSamples = (int)msaa.GetValue(rp, null);
                    PropertyInfo sd = rp.GetType().GetProperty("shadowDistance");
                    if (sd != null) o_shadowDistURP = (float)sd.GetValue(rp, null);
                    PropertyInfo al = rp.GetType().GetProperty("additionalLightsRenderingMode");
                    if (al != null)
                    {
                        // Read in its own try because this property is an enum and the unboxing
                        // cast to int can throw. A failure here still keeps the values read above.
                        try { o_addLightMode = (int)al.GetValue(rp, null); } catch { }
                    }
                }
            }
            catch { }
        }

        public static void Apply()
        {
            try
            {
                // When this setting is found true, every Animator's culling mode is reset and the
                // setting is stored as false, so this block runs at most once for a given setting
                // value.
                if (DartSettings.GetBool(K_AnimatorCull, false))
                {
                    foreach (Behaviour b in UnityEngine.Object.FindObjectsOfType<Behaviour>())
                    {
                        // Matched by exact type name, so only components whose type is named
                        // Animator are changed.
                        if (b == null || b.GetType().Name != "Animator") continue;
                        PropertyInfo cm = b.GetType().GetProperty("cullingMode");
                        if (cm != null) cm.SetValue(b, Enum.ToObject(cm.PropertyType, 0), null); // AlwaysAnimate
                    }
                    DartSettings.SetBool(K_AnimatorCull, false);
                    Debug.Log("[DartExtremeOpt] migrated: cleared legacy K_AnimatorCull + restored Animator culling modes");
                }
            }
            catch (Exception e) { Debug.LogWarning("[DartExtremeOpt] anim cull migration: " + e.Message); }
            // The snapshot must come before ApplyQualityAndPipeline, otherwise the baselines would
            // record already-changed values and restoring could never return to the originals.
            SnapshotOnce();
            // Settings are applied in order: quality and pipeline first, then the per-object
            // sweep, then the frame-cap cleanup. Each step reads current settings, so Apply can be
            // called again after any option changes.
            ApplyQualityAndPipeline();
            ApplySceneSweep();
            ApplyUnfocusedCap();
        }

        private static void ApplyQualityAndPipeline()
        {
            float lodBias;
            int maxLod;
            // Three levels. Low LOD sets a bias of 0.3 and a maximum LOD level of 1. Mild LOD sets
            // a bias of 0.7 and keeps the original maximum. Otherwise both snapshot values are
            // restored. Low LOD wins if both options are set.
            if (DartSettings.GetBool(K_LowLod, false)) { lodBias = 0.3f; maxLod = 1; }
            else if (DartSettings.GetBool("opt_mild_lod", false)) { lodBias = 0.7f; maxLod = o_maxLod; }
            else { lodBias = o_lodBias; maxLod = o_maxLod; }
            SetQSFloat("lodBias", lodBias);
            try
            {
                PropertyInfo ml = typeof(QualitySettings).GetProperty("maximumLODLevel");
                // Written through reflection as a boxed int. Setting the property with the value
                // it already has leaves things as they are.
                if (ml != null) ml.SetValue(null, maxLod, null);
            }
            catch { }
            // Resolution scaling is handed to DartResScale, and any failure there is swallowed so
            // the depth and SSAO toggles still run.
            try { DartResScale.Apply(); } catch { }
            ApplyDepthPrepassToggle(DartSettings.GetBool(K_NoDepthPrepass, false));
            // Features match if their type name contains HBAO, HorizonBased or
            // ScreenSpaceAmbientOcclusion (ignoring case), or is exactly SSAO. Only features this
            // toggle disabled are re-enabled when it goes off.
            ApplyRendererFeatureToggle(DartSettings.GetBool(K_NoSsao, false), s_ssaoTouched, tn =>
                tn.IndexOf("HBAO", StringComparison.OrdinalIgnoreCase) >= 0
                || tn.IndexOf("HorizonBased", StringComparison.OrdinalIgnoreCase) >= 0
                || tn.IndexOf("ScreenSpaceAmbientOcclusion", StringComparison.OrdinalIgnoreCase) >= 0
                || tn.Equals("SSAO", StringComparison.OrdinalIgnoreCase));
        }

        private static void ApplyDepthPrepassToggle(bool disable)
        {
            try
            {
                object rp = GetCurrentRP();
                if (rp == null) return;
                // Renderer data is reached through a private field of the pipeline asset. If the
                // field or list is missing the method returns quietly, so pipelines without it are
                // left unchanged.
                FieldInfo listField = rp.GetType().GetField("m_RendererDataList", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (listField == null) return;
                IList dataList = listField.GetValue(rp) as IList;
                if (dataList == null) return;
                foreach (object data in dataList)
                {
                    if (data == null) continue;
                    PropertyInfo featuresProp = data.GetType().GetProperty("rendererFeatures", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (featuresProp == null) continue;
                    IList features = featuresProp.GetValue(data, null) as IList;
                    if (features == null) continue;
                    foreach (object feature in features)
                    {
                        if (feature == null) continue;
                        string tn = feature.GetType().Name;
                        // Only these three exact feature type names are affected. Features of any
                        // other type are left alone by this toggle.
                        if (tn != "DepthNormalsFeature" && tn != "DepthOnlyPassFeature" && tn != "DepthNormalPrepassFeature") continue;
                        MethodInfo setActive = feature.GetType().GetMethod("SetActive", BindingFlags.Instance | BindingFlags.Public);
                        if (disable)
                        {
                            // Every matching feature is recorded when disabling, including one
                            // that was already inactive or has no SetActive method. Turning the
                            // option off then activates it.
                            if (setActive != null) setActive.Invoke(feature, new object[] { false });
                            s_dnTouched.Add(feature);
                        }
                        else if (s_dnTouched.Contains(feature))
                        {
                            // Only features this class recorded are turned back on, so a feature
                            // disabled elsewhere in the pipeline stays off.
                            if (setActive != null) setActive.Invoke(feature, new object[] { true });
                            s_dnTouched.Remove(feature);
                        }
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("[DartExtremeOpt] depth prepass: " + e); }
        }

        /// <summary>
        /// Same walk as ApplyDepthPrepassToggle, with the type-name test and the touched set passed
        /// in, so each toggle that uses it tracks and restores its own features.
        /// </summary>
        private static void ApplyRendererFeatureToggle(bool disable, HashSet<object> touched, Func<string, bool> match)
        {
            try
            {
                object rp = GetCurrentRP();
                if (rp == null) return;
                FieldInfo listField = rp.GetType().GetField("m_RendererDataList", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (listField == null) return;
                IList dataList = listField.GetValue(rp) as IList;
                if (dataList == null) return;
                foreach (object data in dataList)
                {
                    if (data == null) continue;
                    PropertyInfo featuresProp = data.GetType().GetProperty("rendererFeatures", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (featuresProp == null) continue;
                    IList features = featuresProp.GetValue(data, null) as IList;
                    if (features == null) continue;
                    foreach (object feature in features)
                    {
                        // The match delegate receives only the short type name, so a subclass is
                        // matched by its own name, not by the name of its base type.
                        if (feature == null || !match(feature.GetType().Name)) continue;
                        MethodInfo setActive = feature.GetType().GetMethod("SetActive", BindingFlags.Instance | BindingFlags.Public);
                        if (disable)
                        {
                            if (setActive != null) setActive.Invoke(feature, new object[] { false });
                            touched.Add(feature);
                        }
                        else if (touched.Contains(feature))
                        {
                            if (setActive != null) setActive.Invoke(feature, new object[] { true });
                            touched.Remove(feature);
                        }
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("[DartExtremeOpt] renderer-feature toggle: " + e); }
        }

        private static void ApplySceneSweep()
        {
            bool lowSkin = DartSettings.GetBool(K_LowSkin, false);
            bool noUiFx = DartSettings.GetBool(K_NoUiFx, false);
            bool noParticles = DartSettings.GetBool(K_NoParticles, false);
            bool noVfx = DartSettings.GetBool(K_NoVfx, false);
            bool noHdr = DartSettings.GetBool(K_NoHdr, false);
            bool noDepth = DartSettings.GetBool(K_NoDepthPrepass, false);
            bool killBg = DartSettings.GetBool(K_BlackBackground, false);
            bool fadeBg = DartSettings.GetBool(K_FadeBackground, false);
            bool noHook = DartSettings.GetBool(K_NoHookVfx, false);
            bool noHookHit = DartSettings.GetBool(K_NoHookHitVfx, false);
            bool noHookLaunch = DartSettings.GetBool(K_NoHookLaunchVfx, false);
            bool noGoldenHook = DartSettings.GetBool(K_NoGoldenHookVfx, false);
            bool noHookMiss = DartSettings.GetBool(K_NoHookMissVfx, false);
            bool dbgHook = DartSettings.GetBool(K_DbgLogHookVfx, false);
            // Nothing is scanned when no option is on and nothing is recorded as changed, which
            // avoids three full scene scans on every Apply for users with these options off.
            bool anyOn = lowSkin | noUiFx | noParticles | noVfx | noHdr | noDepth | killBg | fadeBg
                         | noHook | noHookHit | noHookLaunch | noGoldenHook | noHookMiss | dbgHook;
            // Summed counts across the touched sets. Any leftover change makes the sweep run so it
            // can be undone.
            bool anyTouched = s_skinTouched.Count + s_uifxTouched.Count + s_partTouched.Count + s_vfxTouched.Count
                              + s_hdrTouched.Count + s_depthTouched.Count + s_bgRendTouched.Count + s_bgCamTouched.Count
                              + s_hookVfxTouched.Count + s_cosmeticFadeOrig.Count + s_hookHitTouched.Count
                              + s_hookLaunchTouched.Count + s_goldenHookTouched.Count + s_hookMissTouched.Count
                              + s_cosmeticTouched.Count > 0;
            if (!anyOn && !anyTouched) return;

            try
            {
                // Behaviours are matched by exact type name, so no compile-time reference to the
                // visual effect, UI effect or camera libraries is needed.
                foreach (Behaviour b in DartSceneScan.FindAll<Behaviour>())
                {
                    if (b == null) continue;
                    string tn = b.GetType().Name;
                    if (tn == "Animator")
                    {
                        // Animators are only ever restored here. This sweep never disables one.
                        if (s_bgAnimTouched.Contains(b)) FlipBeh(b, false, s_bgAnimTouched);
                    }
                    else if (tn == "VisualEffect") FlipBeh(b, noVfx, s_vfxTouched);
                    else if (s_uifxNames.Contains(tn)) FlipBeh(b, noUiFx, s_uifxTouched);
                    else if (tn == "CinemachineVirtualCamera" || tn == "CinemachineFreeLook" || tn == "CinemachineBlendListCamera"
                             || tn == "CinemachineMixingCamera" || tn == "CinemachineClearShot" || tn == "CinemachineStateDrivenCamera")
                    {
                        // Virtual cameras only have their recorded far clip plane restored. Their
                        // lenses are never changed by this sweep.
                        if (s_vcamTouched.ContainsKey(b)) FlipVcamFarClip(b, false);
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("[DartExtremeOpt] beh sweep: " + e); }

            try
            {
                // All renderers returned by DartSceneScan are visited once, with each option
                // applied or undone on each renderer in the same pass.
                foreach (Renderer r in DartSceneScan.Renderers(0.05f))
                {
                    if (r == null) continue;
                    SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                    if (smr != null) FlipSkin(smr, lowSkin);
                    // Particle renderers are matched by type name, so both hiding and restoring go
                    // through FlipPart and its touched set.
                    if (r.GetType().Name == "ParticleSystemRenderer") FlipPart(r, noParticles);
                    // Renderers hidden earlier by FlipBgRend are re-enabled here whenever they are
                    // found.
                    if (s_bgRendTouched.Contains(r)) FlipBgRend(r, false);

                    bool isHook = IsHookVfxName(r.gameObject != null ? r.gameObject.name : null);
                    bool tilesColorHook = false;
                    // When DartCustomTiles reports that it colours hook effects, those renderers
                    // are restored instead of hidden, so the colouring stays visible.
                    try { tilesColorHook = DartCustomTiles.ColorsHookVfx(); } catch { }
                    if (isHook && !tilesColorHook) FlipHookVfx(r, noHook);
                    else if (s_hookVfxTouched.Contains(r)) FlipHookVfx(r, false);

                    if (dbgHook) DbgLogHookRenderer(r);

                    // Each renderer gets one burst category. A renderer whose names no longer
                    // match any category is released from every burst set it was in.
                    switch (ClassifyHookBurst(r))
                    {
                        case HookBurstCat.Hit: FlipHookBurst(r, noHookHit, s_hookHitTouched); break;
                        case HookBurstCat.Launch: FlipHookBurst(r, noHookLaunch, s_hookLaunchTouched); break;
                        case HookBurstCat.Golden: FlipHookBurst(r, noGoldenHook, s_goldenHookTouched); break;
                        case HookBurstCat.Miss: FlipHookBurst(r, noHookMiss, s_hookMissTouched); break;
                        default:
                            if (s_hookHitTouched.Contains(r)) FlipHookBurst(r, false, s_hookHitTouched);
                            if (s_hookLaunchTouched.Contains(r)) FlipHookBurst(r, false, s_hookLaunchTouched);
                            if (s_goldenHookTouched.Contains(r)) FlipHookBurst(r, false, s_goldenHookTouched);
                            if (s_hookMissTouched.Contains(r)) FlipHookBurst(r, false, s_hookMissTouched);
                            break;
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("[DartExtremeOpt] rend sweep: " + e); }

            try
            {
                if (killBg)
                {
                    // The fade is undone before killing, so renderers get their original materials
                    // back before being disabled, and a later restore leaves no fade material
                    // behind.
                    if (s_cosmeticFadeOrig.Count > 0) RestoreCosmeticsFade();
                    if (s_cosmeticTouched.Count > 0) RestoreCosmetics();
                    // The cache is rebuilt on every sweep so scenery loaded since the last Apply
                    // is classified before hiding or fading.
                    RebuildCosmeticCache();
                    ApplyCosmeticKill();
                }
                else if (fadeBg)
                {
                    // Killed renderers are re-enabled before fading so they are visible again with
                    // the fade material.
                    if (s_cosmeticTouched.Count > 0) RestoreCosmetics();
                    RebuildCosmeticCache();
                    ApplyCosmeticFade();
                }
                else
                {
                    // With both options off, every hidden or faded renderer is returned to normal.
                    if (s_cosmeticTouched.Count > 0) RestoreCosmetics();
                    if (s_cosmeticFadeOrig.Count > 0) RestoreCosmeticsFade();
                }
            }
            catch (Exception e) { Debug.LogWarning("[DartExtremeOpt] cosmetic kill/fade: " + e); }

            try
            {
                foreach (Camera cam in DartSceneScan.FindAll<Camera>())
                {
                    if (cam == null) continue;
                    FlipHdr(cam, noHdr);
                    FlipDepthMode(cam, noDepth);
                    // FlipBgCam only acts on the main backdrop camera when turning on, but with
                    // the option off it restores any camera it had changed.
                    FlipBgCam(cam, killBg);
                }
            }
            catch (Exception e) { Debug.LogWarning("[DartExtremeOpt] cam sweep: " + e); }
        }

        private static void FlipBeh(Behaviour b, bool off, HashSet<Behaviour> touched)
        {
            if (off)
            {
                // Only a behaviour that was enabled is disabled and recorded. One the game had
                // already turned off is never turned on later.
                if (b.enabled) { b.enabled = false; touched.Add(b); }
            }
            else if (touched.Contains(b))
            {
                b.enabled = true;
                touched.Remove(b);
            }
        }

        private static void FlipSkin(SkinnedMeshRenderer smr, bool off)
        {
            if (off)
            {
                // Already changed renderers are skipped so the snapshot keeps the original
                // settings, not the lowered ones.
                if (s_skinTouched.Contains(smr)) return;
                try
                {
                    s_skinOrig[smr] = new SkinSnap { quality = (int)smr.quality, updateOff = smr.updateWhenOffscreen, motion = smr.skinnedMotionVectors };
                    // Skinning uses one bone per vertex, meshes are not updated while off-screen,
                    // and skinned motion vectors are off.
                    smr.quality = SkinQuality.Bone1;
                    smr.updateWhenOffscreen = false;
                    smr.skinnedMotionVectors = false;
                    s_skinTouched.Add(smr);
                }
                catch { }
            }
            else if (s_skinTouched.Contains(smr))
            {
                try
                {
                    SkinSnap snap;
                    if (s_skinOrig.TryGetValue(smr, out snap))
                    {
                        smr.quality = (SkinQuality)snap.quality;
                        smr.updateWhenOffscreen = snap.updateOff;
                        smr.skinnedMotionVectors = snap.motion;
                    }
                }
                catch { }
                // Removed from both collections even if the restore threw, so a failed restore is
                // not retried on every sweep.
                s_skinTouched.Remove(smr);
                s_skinOrig.Remove(smr);
            }
        }

        private static void FlipPart(Renderer r, bool off)
        {
            if (off)
            {
                // The renderer is recorded only if it was enabled. Pause(true) also pauses child
                // particle systems, and Play(true) later resumes them.
                if (r.enabled) { r.enabled = false; s_partTouched.Add(r); }
                try
                {
                    ParticleSystem ps = r.GetComponent<ParticleSystem>();
                    if (ps != null && ps.isPlaying) { ps.Pause(true); s_partSysPaused.Add(ps); }
                }
                catch { }
            }
            else if (s_partTouched.Contains(r))
            {
                // Only systems this code paused are resumed, so a system stopped by the game stays
                // stopped.
                r.enabled = true;
                s_partTouched.Remove(r);
                try
                {
                    ParticleSystem ps = r.GetComponent<ParticleSystem>();
                    if (ps != null && s_partSysPaused.Contains(ps)) { ps.Play(true); s_partSysPaused.Remove(ps); }
                }
                catch { }
            }
        }

        private static void FlipHdr(Camera c, bool off)
        {
            if (off)
            {
                // Already changed cameras are skipped so a second sweep does not record the
                // lowered value as the original.
                if (s_hdrTouched.Contains(c)) return;
                try
                {
                    s_hdrOrig[c] = c.allowHDR;
                    c.allowHDR = false;
                    s_hdrTouched.Add(c);
                }
                catch { }
            }
            else if (s_hdrTouched.Contains(c))
            {
                try
                {
                    bool orig;
                    if (s_hdrOrig.TryGetValue(c, out orig)) c.allowHDR = orig;
                }
                catch { }
                s_hdrTouched.Remove(c);
                s_hdrOrig.Remove(c);
            }
        }

        private static void FlipDepthMode(Camera c, bool off)
        {
            if (off)
            {
                if (s_depthTouched.Contains(c)) return;
                try
                {
                    // Stored as an int and restored with a cast, so combined flags such as Depth |
                    // MotionVectors come back exactly.
                    s_depthModeOrig[c] = (int)c.depthTextureMode;
                    c.depthTextureMode = DepthTextureMode.None;
                    s_depthTouched.Add(c);
                }
                catch { }
            }
            else if (s_depthTouched.Contains(c))
            {
                try
                {
                    int orig;
                    if (s_depthModeOrig.TryGetValue(c, out orig)) c.depthTextureMode = (DepthTextureMode)orig;
                }
                catch { }
                s_depthTouched.Remove(c);
                s_depthModeOrig.Remove(c);
            }
        }

        private static bool IsBackgroundRenderer(Renderer r)
        {
            if (r == null) return false;
            // UI under a Canvas is never background by this test. Otherwise a renderer counts if
            // its sorting layer is in s_bgSortLayers or one of six levels of names carries a
            // marker.
            if (r.GetComponentInParent<Canvas>() != null) return false;
            try
            {
                string layer = GetSortingLayerName(r);
                if (!string.IsNullOrEmpty(layer) && s_bgSortLayers.Contains(layer)) return true;
            }
            catch { }
            return LooksLikeBackground(r.transform);
        }

        private static bool LooksLikeBackground(Transform t)
        {
            // Walks the renderer and up to five ancestors. A marker anywhere in any name matches,
            // so "bg_" also matches names such as "fog_bg_layer".
            for (int d = 0; t != null && d < 6; t = t.parent, d++)
            {
                string nm = t.name;
                if (string.IsNullOrEmpty(nm)) continue;
                string s = nm.ToLowerInvariant();
                for (int i = 0; i < s_bgNameMarkers.Length; i++)
                {
                    if (s.IndexOf(s_bgNameMarkers[i], StringComparison.Ordinal) >= 0) return true;
                }
            }
            return false;
        }

        private static void FlipBgRend(Renderer r, bool off)
        {
            if (off)
            {
                // Already recorded renderers are skipped. An already disabled renderer is not
                // recorded, so a restore never turns it on.
                if (s_bgRendTouched.Contains(r)) return;
                if (r.enabled) { r.enabled = false; s_bgRendTouched.Add(r); }
            }
            else if (s_bgRendTouched.Contains(r))
            {
                r.enabled = true;
                s_bgRendTouched.Remove(r);
            }
        }

        public static bool IsHookVfxName(string nm)
        {
            if (string.IsNullOrEmpty(nm)) return false;
            // Lowercased with underscores removed, so "Hook_VFX" and "HookVFX" are the same.
            string s = nm.ToLowerInvariant().Replace("_", "");
            if (s.IndexOf("hookvfx", StringComparison.Ordinal) >= 0) return true;
            if (s.IndexOf("grapplevfx", StringComparison.Ordinal) >= 0) return true;
            int dot = s.IndexOf('.');
            // Anything after the first '.' is dropped. For example, "FGABlue_VFX.001" becomes
            // "fgabluevfx.001", its stem is "fgabluevfx", and it matches.
            string stem = dot >= 0 ? s.Substring(0, dot) : s;
            return stem == "fgabluevfx" || stem == "fgbbluevfx";
        }

        private static void FlipHookVfx(Renderer r, bool off)
        {
            if (r == null) return;
            if (off)
            {
                // An already hidden renderer is left as it is, and a disabled one is not recorded,
                // so restoring never turns on something the game had hidden.
                if (s_hookVfxTouched.Contains(r)) return;
                if (r.enabled) { r.enabled = false; s_hookVfxTouched.Add(r); }
            }
            else if (s_hookVfxTouched.Contains(r))
            {
                try { r.enabled = true; } catch { }
                s_hookVfxTouched.Remove(r);
            }
        }

        private static HookBurstCat ClassifyHookBurst(Renderer r)
        {
            if (r == null) return HookBurstCat.None;
            // Walks self and three ancestors, lowercased with spaces and underscores removed. The
            // nearest name with a match decides. Within one name the tests run in order, so
            // "Golden_Claw_Hit" becomes "goldenclawhit" and is Golden, not Hit.
            Transform t = r.transform;
            for (int d = 0; t != null && d < 4; d++, t = t.parent)
            {
                string nm = t.name;
                if (string.IsNullOrEmpty(nm)) continue;
                string s = nm.ToLowerInvariant().Replace("_", "").Replace(" ", "");
                if (s.IndexOf("clawfail", StringComparison.Ordinal) >= 0) return HookBurstCat.Miss;
                if (s.IndexOf("goldenclaw", StringComparison.Ordinal) >= 0) return HookBurstCat.Golden;
                if (s.IndexOf("hooklaunch", StringComparison.Ordinal) >= 0) return HookBurstCat.Launch;
                if (s.IndexOf("hookhit", StringComparison.Ordinal) >= 0) return HookBurstCat.Hit;
                if (s.IndexOf("clawhit", StringComparison.Ordinal) >= 0) return HookBurstCat.Hit;
                if (s.IndexOf("hookattach", StringComparison.Ordinal) >= 0) return HookBurstCat.Hit;
                if (s.IndexOf("hookconnect", StringComparison.Ordinal) >= 0) return HookBurstCat.Hit;
                if (s.IndexOf("hookimpact", StringComparison.Ordinal) >= 0) return HookBurstCat.Hit;
                if (s.IndexOf("grabhookhit", StringComparison.Ordinal) >= 0) return HookBurstCat.Hit;
            }
            return HookBurstCat.None;
        }

        internal static bool IsJumpVfxName(Renderer r)
        {
            if (r == null) return false;
            // A single name must contain both "vfx" and "jump", ignoring case. A parent named
            // "Jump" with a child named "VFX" does not match.
            Transform t = r.transform;
            for (int d = 0; t != null && d < 4; d++, t = t.parent)
            {
                string nm = t.name;
                if (!string.IsNullOrEmpty(nm)
                    && nm.IndexOf("vfx", StringComparison.OrdinalIgnoreCase) >= 0
                    && nm.IndexOf("jump", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        public static void ApplyJumpVfxKill(bool on)
        {
            // Off: emission and renderers of recorded systems are turned back on and the set is
            // cleared. Playback is not restarted, so effects reappear the next time the game plays
            // them.
            if (!on)
            {
                if (s_jumpPs.Count > 0)
                {
                    foreach (ParticleSystem ps in s_jumpPs)
                    {
                        if (ps == null) continue;
                        try { ParticleSystem.EmissionModule em = ps.emission; em.enabled = true; } catch { }
                        try
                        {
                            ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
                            if (pr != null) pr.enabled = true;
                        }
                        catch { }
                    }
                    s_jumpPs.Clear();
                }
                if (s_jumpVfxTouched.Count > 0)
                {
                    foreach (Renderer r in s_jumpVfxTouched)
                    {
                        if (r != null) { try { r.enabled = true; } catch { } }
                    }
                    s_jumpVfxTouched.Clear();
                }
                return;
            }
            ParticleSystem[] all;
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets that are not in
            // a scene, so systems that have not been spawned yet are affected as well.
            try { all = Resources.FindObjectsOfTypeAll<ParticleSystem>(); }
            catch { return; }
            if (all == null) return;
            for (int i = 0; i < all.Length; i++)
            {
                ParticleSystem ps = all[i];
                if (ps == null) continue;
                ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
                if (pr == null || !IsJumpVfxName(pr)) continue;
                // Emission is turned off, the renderer disabled, and live particles stopped and
                // cleared, so nothing from a jump burst stays on screen.
                try { ParticleSystem.EmissionModule em = ps.emission; if (em.enabled) em.enabled = false; } catch { }
                try { if (pr.enabled) pr.enabled = false; } catch { }
                try { if (ps.isPlaying) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); } catch { }
                // Every matching system is recorded, including one that was already off, so
                // restoring may enable emission that had been off before.
                s_jumpPs.Add(ps);
            }
        }

        private static void FlipHookBurst(Renderer r, bool off, HashSet<Renderer> bucket)
        {
            if (r == null) return;
            if (off)
            {
                // The renderer is recorded only if it was enabled or its system was playing. A
                // burst that was idle when the option turned on is checked again on the next
                // sweep.
                if (bucket.Contains(r)) return;
                bool changed = false;
                try
                {
                    if (r.enabled) { r.enabled = false; changed = true; }
                }
                catch { }
                try
                {
                    ParticleSystemRenderer pr = r as ParticleSystemRenderer;
                    if (pr != null)
                    {
                        ParticleSystem ps = pr.GetComponent<ParticleSystem>();
                        if (ps != null && ps.isPlaying)
                        {
                            // Stops emitting and clears existing particles, including those of
                            // child systems, so a burst that is already running disappears at
                            // once.
                            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                            changed = true;
                        }
                    }
                }
                catch { }
                if (changed) bucket.Add(r);
            }
            else if (bucket.Contains(r))
            {
                // Restoring only re-enables the renderer. A stopped system shows again the next
                // time the game plays it.
                try { r.enabled = true; } catch { }
                bucket.Remove(r);
            }
        }

        private static void DbgLogHookRenderer(Renderer r)
        {
            if (r == null) return;
            Transform t = r.transform;
            StringBuilder sb = new StringBuilder(96);
            // Builds "self < parent < grandparent < great-grandparent", which holds the renderer's
            // own name and up to three ancestors.
            for (int d = 0; t != null && d < 4; d++, t = t.parent)
            {
                if (sb.Length > 0) sb.Append(" < ");
                sb.Append(t.name);
            }
            string chain = sb.ToString();
            string low = chain.ToLowerInvariant();
            if (low.IndexOf("hook", StringComparison.Ordinal) < 0
                && low.IndexOf("claw", StringComparison.Ordinal) < 0
                && low.IndexOf("grapple", StringComparison.Ordinal) < 0) return;
            // HashSet.Add returns false for a chain already logged, so each distinct chain is
            // logged once per session.
            if (!s_hookVfxDbgLogged.Add(chain)) return;
            HookBurstCat cat = ClassifyHookBurst(r);
            Debug.Log("[DartExtremeOpt] hook-vfx renderer: " + r.GetType().Name + " chain=[" + chain + "] cat=" + cat);
        }

        private static Camera FindBgMainCamera()
        {
            try
            {
                // Camera.main, the camera tagged as main, is tried first. Otherwise the
                // lowest-depth camera that clears colour or sky is chosen. For example, from a
                // skybox camera at depth 0, a depth-only camera at -1 and a solid-colour camera at
                // 2, the skybox camera is picked.
                Camera main = Camera.main;
                if (main != null) return main;
                Camera[] cams = UnityEngine.Object.FindObjectsOfType<Camera>();
                Camera best = null;
                float bestDepth = float.MaxValue;
                for (int i = 0; i < cams.Length; i++)
                {
                    Camera c = cams[i];
                    if (c == null) continue;
                    CameraClearFlags cf = c.clearFlags;
                    if (cf != CameraClearFlags.Depth && cf != CameraClearFlags.Nothing && c.depth < bestDepth)
                    {
                        bestDepth = c.depth;
                        best = c;
                    }
                }
                return best;
            }
            catch { return null; }
        }

        private static void FlipBgCam(Camera c, bool off)
        {
            if (off)
            {
                // Only the chosen main camera gets the solid clear. Overlay cameras that clear
                // only depth keep drawing on top of it.
                if (c != FindBgMainCamera()) return;
                UnityEngine.Color clear = GetBgClearColor();
                // A camera already changed keeps its first snapshot. Only its colour is refreshed,
                // so colour edits take effect without losing the original values.
                if (s_bgCamTouched.ContainsKey(c))
                {
                    try { c.backgroundColor = clear; } catch { }
                    return;
                }
                try
                {
                    s_bgCamTouched[c] = new BgCamSnap { clearFlags = c.clearFlags, color = c.backgroundColor, cullingMask = c.cullingMask, farClip = c.farClipPlane };
                    c.clearFlags = CameraClearFlags.SolidColor;
                    c.backgroundColor = clear;
                }
                catch { }
            }
            else
            {
                BgCamSnap snap;
                if (s_bgCamTouched.TryGetValue(c, out snap))
                {
                    try
                    {
                        // All four snapshot fields are written back together, then the entry is
                        // dropped so the camera counts as untouched.
                        c.clearFlags = snap.clearFlags;
                        c.backgroundColor = snap.color;
                        c.cullingMask = snap.cullingMask;
                        c.farClipPlane = snap.farClip;
                    }
                    catch { }
                    s_bgCamTouched.Remove(c);
                }
            }
        }

        private static void FlipVcamFarClip(Behaviour vcam, bool off)
        {
            // Only restoring is done here, so a call with off set to true has no effect.
            if (off) return;
            try
            {
                FieldInfo lensField = vcam.GetType().GetField("m_Lens", BindingFlags.Instance | BindingFlags.Public);
                if (lensField == null) return;
                // The lens is a struct, so GetValue returns a boxed copy. Setting the field on
                // that box changes only the copy, which is why the box is written back into the
                // camera below.
                object lens = lensField.GetValue(vcam);
                if (lens == null) return;
                FieldInfo farField = lens.GetType().GetField("FarClipPlane", BindingFlags.Instance | BindingFlags.Public);
                if (farField == null) return;
                VcamFarSnap snap;
                if (s_vcamTouched.TryGetValue(vcam, out snap))
                {
                    farField.SetValue(lens, snap.orig);
                    lensField.SetValue(vcam, lens);
                    s_vcamTouched.Remove(vcam);
                }
            }
            catch { }
        }

        private static void ApplyUnfocusedCap()
        {
            try
            {
                // Runs each Apply and stores this setting as false whenever it is found true.
                if (DartSettings.GetBool(K_LowFpsUnfocused, false))
                    DartSettings.SetBool(K_LowFpsUnfocused, false);
            }
            catch { }
        }

        public static void SetAll(bool on)
        {
            // Turning everything on applies the preset named "Extreme", and turning it off applies
            // the vanilla preset. What either preset sets is decided in DartPresets.
            if (on) { DartPresets.Apply("Extreme"); return; }
            DartPresets.ApplyVanilla();
        }
    }
}
