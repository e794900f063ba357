/*
 * Maps preset names onto the boolean settings listed in Managed. Built-in presets are fixed
 * on-sets, Vanilla turns everything off except the FPS uncap, and custom presets are on-sets the
 * player saved as ";"-joined strings in string prefs. Apply and TryApplyCustom write every Managed
 * key (customs also write the CustomExtras keys) through DartSettings, then run
 * DartOptimizations.Apply once. Current works the other way, comparing live settings against each
 * preset to name the one in effect. SaveCurrentAs, DeleteCustom and GetCustomNames keep the
 * ordered names list and the per-name key strings in step.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Dart.Runtime
{
    // Named presets that flip the existing "managed" booleans (Options Category A +
    // the Perf Visual Suppression toggles). INTENTIONALLY LIGHTER than the earlier
    // all-on default: that was the proven FPS-drop root cause (heavy CPU/GC work).
    // Only virtually-invisible GPU/draw savings are included.
    internal static class DartPresets
    {
        public const string DartSet = "DART";
        public const string Basic = "Basic";
        public const string Extreme = "Extreme";
        public const string Vanilla = "Vanilla";
        public const string Custom = "Custom";   // display-only, returned by Current() on drift

        /// <summary>
        /// Each set holds the keys a preset turns on, and every Managed key absent from the set is
        /// written false on apply. For example, opt_no_char_trails is in no set, so every built-in
        /// turns it off.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> s_on = new Dictionary<string, HashSet<string>>()
        {
            // DART — hand-curated balanced set. Excludes soft particles, post FX
            // and the individual hook VFX toggles.
            { DartSet, new HashSet<string>() {
                "opt_uncap_fps", "opt_no_msaa", "opt_no_shadows", "opt_no_pixel_lights",
                "opt_half_textures", "opt_no_aniso", "opt_no_realtime_refl", "opt_no_dynamic_bone",
                "opt_no_parallax", "opt_no_heavy_visualizers", "opt_low_shadows", "opt_no_ssao",
                "opt_no_refl_probes", "opt_mild_lod", "opt_x_no_depth_prepass", "opt_x_no_ui_fx",
                "opt_x_no_particles", "opt_x_no_vfx", "vis_no_cam_shake",
                "vis_no_explosion_text", "opt_x_no_jump_vfx", "opt_high_priority"
            } },

            // Basic — GPU draw savings, virtually invisible.
            { Basic, new HashSet<string>() {
                "opt_uncap_fps", "opt_no_msaa", "opt_no_aniso", "opt_no_soft_particles",
                "opt_no_realtime_refl", "opt_no_refl_probes", "opt_no_dynamic_bone",
                "opt_no_heavy_visualizers", "opt_low_shadows", "opt_mild_lod",
                "opt_no_ssao", "vis_no_cam_shake"
            } },

            // Extreme = Basic + a few more draw savings (no dumb scene-readability cuts).
            { Extreme, new HashSet<string>() {
                "opt_uncap_fps", "opt_no_msaa", "opt_no_shadows", "opt_no_pixel_lights",
                "opt_half_textures", "opt_no_aniso", "opt_no_soft_particles",
                "opt_no_realtime_refl", "opt_disable_post_fx", "opt_no_dynamic_bone",
                "opt_no_parallax", "opt_no_heavy_visualizers", "opt_low_shadows", "opt_mild_lod",
                "opt_no_refl_probes", "opt_x_half_res", "opt_x_low_lod", "opt_x_no_depth_prepass",
                "opt_x_low_skin", "opt_x_no_ui_fx", "opt_x_no_particles", "opt_x_no_vfx",
                "opt_x_no_hdr", "opt_no_ssao", "opt_x_no_hook_hit_vfx", "opt_x_no_hook_launch_vfx",
                "opt_x_no_golden_hook_vfx", "opt_x_no_hook_miss_vfx", "opt_x_no_jump_vfx",
                "opt_high_priority", "vis_no_cam_shake", "vis_no_explosion_text",
                // Drops the explosion effects in modded matches.
                "xopt_no_explosions"
            } }
        };

        // UI display order of the built-ins (custom entries come from GetCustomNames).
        // Order is READ-ONLY (never a write target) — these are pure presets, not
        // writable slots. Custom presets live in the reserved "dart_custom_preset:*"
        // string-pref namespace and are enumerated separately by GetCustomNames().
        public static readonly string[] Order = new string[] { DartSet, Basic, Extreme };

        // Every key any preset writes. Apply() sets each to its target value
        // (checked → true, else explicit false), so switching presets first clears
        // whatever the previous preset had on.
        public static readonly string[] Managed = new string[]
        {
            // Category A managed
            "opt_uncap_fps", "opt_no_msaa", "opt_no_shadows", "opt_no_pixel_lights",
            "opt_half_textures", "opt_no_aniso", "opt_no_soft_particles",
            "opt_no_realtime_refl", "opt_disable_post_fx", "opt_no_dynamic_bone",
            "opt_no_char_trails", "opt_no_parallax", "opt_no_heavy_visualizers",
            "opt_low_shadows", "opt_mild_lod",
            "opt_no_refl_probes", "opt_x_half_res", "opt_x_low_lod", "opt_x_no_depth_prepass",
            "opt_x_low_skin", "opt_x_no_ui_fx", "opt_x_no_particles", "opt_x_no_vfx",
            "opt_x_no_hdr", "opt_no_ssao", "opt_x_no_hook_hit_vfx", "opt_x_no_hook_launch_vfx",
            "opt_x_no_golden_hook_vfx", "opt_x_no_hook_miss_vfx", "opt_x_no_jump_vfx",
            "opt_high_priority",
            // Visual-suppression toggles
            "vis_no_cam_shake", "vis_no_explosion_text",
            // Arena-only optimizations (inside modded matches)
            "xopt_no_explosions"
        };

        // Preset-only keys (not in the UI toggle list) that custom presets may include.
        // They default to on when unset.
        public static readonly string[] CustomExtras = new string[]
        {
            "practice_show_timer", "practice_show_bottom_hud", "practice_show_player_hud"
        };

        /// <summary>
        /// Vanilla is routed first because it is not a key in s_on. Lookup is case-sensitive, so
        /// "basic" is not the Basic preset and is tried as a custom name instead; a name matching
        /// nothing changes nothing and logs nothing.
        /// </summary>
        public static void Apply(string presetName)
        {
            if (presetName == Vanilla) { ApplyVanilla(); return; }

            HashSet<string> on;
            if (s_on.TryGetValue(presetName, out on))
            {
                // Writing false for keys outside the set is what clears the previous preset's
                // choices, and built-ins leave CustomExtras untouched.
                for (int i = 0; i < Managed.Length; i++)
                    DartSettings.SetBool(Managed[i], on.Contains(Managed[i]));
                // DartOptimizations.Apply runs once after all writes rather than once per key, and
                // its exceptions are logged, not rethrown.
                SafeApply();
                UnityEngine.Debug.Log("[DartPresets] applied '" + presetName + "'");
                return;
            }

            // Not a built-in — maybe a saved custom preset.
            if (TryApplyCustom(presetName))
                UnityEngine.Debug.Log("[DartPresets] applied custom '" + presetName + "'");
        }

        public static void ApplyVanilla()
        {
            // Unlike the built-ins, Vanilla writes no true values, and it leaves CustomExtras as
            // they are.
            for (int i = 0; i < Managed.Length; i++)
            {
                // FPS uncap is the exception: it is left as it is.
                if (Managed[i] == "opt_uncap_fps") continue;
                DartSettings.SetBool(Managed[i], false);
            }
            SafeApply();
            UnityEngine.Debug.Log("[DartPresets] applied 'Vanilla' (reset all, kept uncap fps)");
        }

        // Which preset the current toggle state equals exactly, else "Custom".
        // Checks built-ins first (Basic/Extreme overlap), then saved custom presets,
        // else "Custom" when some dart opt is on but no preset matches.
        public static string Current()
        {
            // The first match in Order wins, so a state equal to several built-ins is named by the
            // earliest one; built-ins are compared on Managed keys only, ignoring CustomExtras.
            for (int i = 0; i < Order.Length; i++)
                if (StateMatches(s_on[Order[i]]))
                    return Order[i];

            // Saved custom presets — exact match per Category A booleans.
            // Use the same extras set as TryApplyCustom so a preset with practice flags detects correctly.
            var customs = GetCustomNames();
            // Each call re-reads every stored custom list from prefs, which SaveCurrentAs keeps at
            // no more than eight names.
            for (int i = 0; i < customs.Count; i++)
            {
                var keys = LoadCustomKeys(customs[i]);
                // A custom preset must also match the CustomExtras, which read as true when unset,
                // so a saved list without them matches only when those keys were explicitly turned
                // off.
                if (keys != null && StateMatches(keys, includeExtras: true))
                    return customs[i];
            }

            // Any dart opt on → Custom (the ON set matches no preset).
            for (int i = 0; i < Managed.Length; i++)
                if (Managed[i] != "opt_uncap_fps" && DartSettings.GetBool(Managed[i], false))
                    return Custom;

            // Everything off except the uncap FPS → Vanilla.
            return Vanilla;
        }

        private static bool StateMatches(HashSet<string> on, bool includeExtras = false)
        {
            // The comparison is exact in both directions: a key that is on but absent from the set
            // fails, and a key in the set that is off fails. Example: with only opt_uncap_fps and
            // opt_no_msaa on, Basic fails at opt_no_aniso.
            for (int i = 0; i < Managed.Length; i++)
                if (DartSettings.GetBool(Managed[i], false) != on.Contains(Managed[i]))
                    return false;
            // Extras default to true here, the same way SaveCurrentAs reads them.
            if (includeExtras)
                for (int i = 0; i < CustomExtras.Length; i++)
                    if (DartSettings.GetBool(CustomExtras[i], true) != on.Contains(CustomExtras[i]))
                        return false;
            return true;
        }

        private static void SafeApply()
        {
            try { DartOptimizations.Apply(); } catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[DartPresets] Apply: " + ex.Message);
            }
        }

        // ── Custom presets ─────────────────────────────────────────────────
        // Persisted entirely with string prefs (the native key-value store) —
        // the int-pref path crashes on PC. Reserved, never-written namespace:
        //   dart_custom_preset_names        -> ";"-joined custom preset names
        //   dart_custom_preset:<lowername>  -> ";"-joined CHECKED checklist keys
        private const string K_CustomNames = "dart_custom_preset_names";
        private const string K_CustomPrefix = "dart_custom_preset:";
        private const int MaxNameLen = 32;
        private const int MaxCustomCount = 8;

        public static List<string> GetCustomNames()
        {
            // Names are stored ";"-joined and each segment is trimmed, with empty segments
            // dropped, so "a;;b;" yields the list a, b.
            string raw = DartSettings.GetString(K_CustomNames, "") ?? "";
            var list = new List<string>();
            if (raw.Length == 0) return list;
            string[] parts = raw.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                string n = (parts[i] ?? "").Trim();
                if (n.Length > 0) list.Add(n);
            }
            return list;
        }

        // Illegal characters REPLACED with a space (no truncate), trimmed, collapsed,
        // capped at MaxNameLen. ';' and ':' are reserved by the pref serialization.
        public static string SanitizeName(string s)
        {
            // Trace: " a;b::c" followed by a newline becomes "a b  c" after replacing and
            // trimming, then "a b c" once the double spaces collapse.
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace(';', ' ').Replace(':', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            // The cut counts UTF-16 characters and happens after collapsing, so a 33-character
            // name keeps its first 32, less any space left at the end of the cut.
            if (s.Length > MaxNameLen) s = s.Substring(0, MaxNameLen).TrimEnd();
            return s;
        }

        // True when name matches a built-in preset or the Vanilla/Custom display-only names.
        // Used so custom presets can never collide with built-ins.
        public static bool IsBuiltinName(string name)
        {
            // Comparison ignores case, so "vanilla" or "BASIC" are refused as custom names just as
            // the exact spellings are.
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < Order.Length; i++)
                if (string.Equals(Order[i], name, StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals(name, Vanilla, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, Custom, StringComparison.OrdinalIgnoreCase);
        }

        // Sanitizes, optimistically PERSISTS the current Category-A checks, upserts the
        // name into the ordered list (replacing a same-name existing custom, else evicting
        // the oldest over MaxCustomCount). Returns the final name, or null for an empty
        // name, or a built-in preset/special name (IsBuiltinName) — never shadowed.
        public static string SaveCurrentAs(string rawName)
        {
            // Sanitizing before the built-in check means " Basic; " is refused too, since it
            // becomes "Basic".
            string final = SanitizeName(rawName);
            if (final.Length == 0) return null;
            if (IsBuiltinName(final)) return null;

            // Serialize every CHECKED Category-A key in Managed order.
            var sb = new StringBuilder();
            // Example: with only opt_no_msaa and opt_no_ssao on and the practice keys unset, the
            // stored value is
            // opt_no_msaa;opt_no_ssao;practice_show_timer;practice_show_bottom_hud;practice_show_player_hud,
            // because unset extras count as on.
            for (int i = 0; i < Managed.Length; i++)
            {
                if (DartSettings.GetBool(Managed[i], false))
                {
                    if (sb.Length > 0) sb.Append(';');
                    sb.Append(Managed[i]);
                }
            }
            for (int i = 0; i < CustomExtras.Length; i++)
            {
                if (DartSettings.GetBool(CustomExtras[i], true))
                {
                    if (sb.Length > 0) sb.Append(';');
                    sb.Append(CustomExtras[i]);
                }
            }
            // The storage key uses the lowercased name, so names that differ only in case share
            // one stored list.
            DartSettings.SetString(K_CustomPrefix + final.ToLowerInvariant(), sb.ToString());

            var names = GetCustomNames();
            int existing = -1;
            for (int i = 0; i < names.Count; i++)
                if (string.Equals(names[i], final, StringComparison.OrdinalIgnoreCase)) { existing = i; break; }
            if (existing >= 0)
            {
                // A case-only change keeps the slot's position and takes the new spelling, as when
                // "Fast" is saved over "fast".
                names[existing] = final; // replace in place
            }
            else
            {
                // With eight names already stored, adding a ninth grows the list to nine and then
                // removes index 0, the earliest-added name still present.
                names.Add(final);
                while (names.Count > MaxCustomCount) names.RemoveAt(0); // evict oldest
            }
            DartSettings.SetString(K_CustomNames, string.Join(";", names.ToArray()));

            UnityEngine.Debug.Log("[DartPresets] saved custom '" + final + "' (" + sb.Length + " chars)");
            return final;
        }

        public static void DeleteCustom(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            // String prefs can't be removed via the native API — an empty string
            // value reads back as absent everywhere (GetString/HasKey both).
            DartSettings.SetString(K_CustomPrefix + name.ToLowerInvariant(), "");
            var names = GetCustomNames();
            // Walks backwards so RemoveAt does not skip entries, and removes every
            // case-insensitive match, not just the first.
            for (int i = names.Count - 1; i >= 0; i--)
                if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase)) names.RemoveAt(i);
            DartSettings.SetString(K_CustomNames, string.Join(";", names.ToArray()));
            UnityEngine.Debug.Log("[DartPresets] deleted custom '" + name + "'");
        }

        // Stored checked-key list for a custom preset, or null if unknown.
        private static HashSet<string> LoadCustomKeys(string name)
        {
            // Returns null only for an empty name or when GetString yields null; an empty stored
            // string gives an empty set, which applies as everything off.
            if (string.IsNullOrEmpty(name)) return null;
            string raw = DartSettings.GetString(K_CustomPrefix + name.ToLowerInvariant(), null);
            if (raw == null) return null;
            // Comparison is ordinal, so a stored key takes effect only when it matches a Managed
            // or CustomExtras spelling exactly; any other key is kept in the set but never read.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            if (raw.Length == 0) return keys;
            string[] parts = raw.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                string k = (parts[i] ?? "").Trim();
                if (k.Length > 0) keys.Add(k);
            }
            return keys;
        }

        // Writes every Category-A key = stored list contains key, then calls SafeApply.
        public static bool TryApplyCustom(string name)
        {
            // Absent extras are written false here. Because Current then reads back those explicit
            // values, a freshly applied custom preset still matches itself.
            var keys = LoadCustomKeys(name);
            if (keys == null) return false;
            for (int i = 0; i < Managed.Length; i++)
                DartSettings.SetBool(Managed[i], keys.Contains(Managed[i]));
            // Preset-only soft keys (e.g. practice preview) — default to false when absent
            for (int i = 0; i < CustomExtras.Length; i++)
                DartSettings.SetBool(CustomExtras[i], keys.Contains(CustomExtras[i]));
            // Runs once after all Managed and extra keys are written, the same as the built-in
            // path.
            SafeApply();
            return true;
        }
    }
}
