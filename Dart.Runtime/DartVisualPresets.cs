/*
 * Writes fixed on/off bundles of the visual flag keys into DartSettings, then calls SafeApply so
 * the optimisation and custom-tile code pick up the change. Built-in bundles live in s_on. User
 * saves are stored as a ';'-joined list of ON keys under a prefixed, lower-cased name key, plus a
 * separate ordered list of names. Apply looks a name up as Vanilla, then built-in, then save.
 * Current does the reverse, comparing the live flags against each bundle. All state lives in
 * DartSettings, so Current only reflects flags that have already been written.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dart.Runtime
{
    // One-click named bundles of the Visual flags. Purely a convenience over
    // DartSettings: it writes into the SAME flag keys the advanced toggles use, so
    // every flag stays individually overridable afterwards.
    //
    // Each preset is a fully-specified bundle: every managed flag is written
    // explicitly on Apply, so the result never depends on whatever visuals the
    // player happened to have on before.
    internal static class DartVisualPresets
    {
        /// <summary>
        /// Key into s_on and the name that Apply and Current use for the built-in bundle;
        /// IsBuiltinName reserves it case-insensitively, so no save can take it.
        /// </summary>
        public const string DartSet = "DART";
        public const string Vanilla = "Vanilla";
        public const string Custom  = "Custom"; // display-only: flags are on but no preset matches

        // Display order. DART is the only named set.
        public static readonly string[] Order = { DartSet };

        // Every flag any preset touches. Apply() writes ALL of these, so a preset is
        // self-contained. Order does not matter.
        public static readonly string[] Managed =
        {
            "vis_sd_solid", "opt_x_black_bg", "vis_outline_ontop",
            "vis_simple_tiles", "vis_no_others_trails", "vis_hide_prompts",
            "vis_bg_dim_enabled", "opt_x_fade_bg",
            "vis_full_glow_all_chars",
            "vis_full_glow_others_only",
            "opt_x_no_hook_vfx", "vis_ct_color_hookvfx",
            "vis_sb_hitbox",
            // The seven custom-tile group toggles.
            DartCustomTiles.GroupEnableKeys[0], DartCustomTiles.GroupEnableKeys[1],
            DartCustomTiles.GroupEnableKeys[2], DartCustomTiles.GroupEnableKeys[3],
            DartCustomTiles.GroupEnableKeys[4], DartCustomTiles.GroupEnableKeys[5],
            DartCustomTiles.GroupEnableKeys[6],
        };

        // Per-preset ON set: everything in Managed NOT listed here is forced OFF.
        static readonly Dictionary<string, HashSet<string>> s_on =
            new Dictionary<string, HashSet<string>>
            {
                { DartSet, new HashSet<string> {
                    "vis_sd_solid", "vis_no_others_trails", "vis_sb_hitbox",
                    DartCustomTiles.GroupEnableKeys[0], DartCustomTiles.GroupEnableKeys[1], DartCustomTiles.GroupEnableKeys[2], DartCustomTiles.GroupEnableKeys[3], DartCustomTiles.GroupEnableKeys[4], DartCustomTiles.GroupEnableKeys[5], DartCustomTiles.GroupEnableKeys[6],
                } },
                // Vanilla = empty set (handled by ApplyVanilla).
            };

        /// <summary>
        /// Lookup is Vanilla, then s_on, then saved names; s_on uses the default ordinal comparer,
        /// so "dart" misses the built-in and falls through to the saves, where SaveCurrentAs never
        /// stores that name; an unknown name returns with no change and no log.
        /// </summary>
        public static void Apply(string presetName)
        {
            if (presetName == Vanilla) { ApplyVanilla(); return; }

            HashSet<string> on;
            if (s_on.TryGetValue(presetName, out on))
            {
                for (int i = 0; i < Managed.Length; i++)
                    DartSettings.SetBool(Managed[i], on.Contains(Managed[i]));

                // Runs only after every flag is written, so the consumers see the complete bundle
                // rather than a half-written one.
                SafeApply();
                Debug.Log("[DartVisualPresets] applied '" + presetName + "'");
                return;
            }

            // Not a built-in: try a user-saved layout under this display name.
            if (TryApplyCustom(presetName))
                Debug.Log("[DartVisualPresets] applied custom '" + presetName + "'");
        }

        public static void ApplyVanilla()
        {
            // Same result as an empty ON set: every managed key is written false, and flags
            // outside Managed are left untouched.
            for (int i = 0; i < Managed.Length; i++)
                DartSettings.SetBool(Managed[i], false);

            SafeApply();
            Debug.Log("[DartVisualPresets] applied 'Vanilla' (all visuals off)");
        }

        // Which named preset, if any, matches the CURRENT flag state exactly; else
        // "Custom"; else plain "Vanilla" when no managed flag is on at all. Built-ins
        // BEAT an equivalent custom save, so picking DART always reads as "DART"
        // even when a custom save happens to hold the same flags. Custom saves are
        // checked in saved order, so the first matching save wins.
        public static string Current()
        {
            for (int p = 0; p < Order.Length; p++)
            {
                // Every name in Order must have an s_on entry, or this indexer throws
                // KeyNotFoundException.
                var on = s_on[Order[p]];
                if (StateMatches(on)) return Order[p];
            }

            // Custom saves, in saved order.
            List<string> names = GetCustomNames();
            for (int k = 0; k < names.Count; k++)
            {
                // Each save is re-read from settings on every call; a name with no stored key
                // string yields null and is skipped.
                HashSet<string> cs = LoadCustomKeys(names[k]);
                if (cs != null && StateMatches(cs)) return names[k];
            }

            // Reached only when nothing matched. Any managed flag on gives Custom and all off
            // gives Vanilla; for example, only vis_sd_solid on with no save holding exactly that
            // key gives Custom. If a save holds no keys and everything is off, that save matched
            // above, so its name is returned instead of Vanilla.
            for (int i = 0; i < Managed.Length; i++)
                if (DartSettings.GetBool(Managed[i], false)) return Custom;

            return Vanilla;
        }

        // True when every managed flag's current value equals the given ON set.
        static bool StateMatches(HashSet<string> on)
        {
            // Only Managed keys are compared, so extra keys in the set that are not in Managed
            // don't prevent a match.
            for (int i = 0; i < Managed.Length; i++)
                if (DartSettings.GetBool(Managed[i], false) != on.Contains(Managed[i]))
                    return false;
            return true;
        }

        static void SafeApply()
        {
            // Each consumer has its own try, so a throw from DartOptimizations.Apply still lets
            // the tile reapply request run; the flags already written stay as written either way.
            try { DartOptimizations.Apply(); } catch (Exception e) { Debug.LogWarning("[DartVisualPresets] Apply: " + e.Message); }
            try { DartCustomTiles.RequestReapply(); } catch { }
        }

        // ---- User-saved presets ----

        const string K_CustomNames = "dart_vis_preset_names";        // ';'-separated, oldest first
        const string K_CustomPrefix = "dart_vis_preset:";            // + lowered-case name
        const int MaxNameLen = 32;
        const int MaxCustomCount = 8;

        // Custom saved-preset names in the order they were saved (oldest first).
        public static List<string> GetCustomNames()
        {
            // A missing or empty list gives an empty result; the ?? covers a null from GetString.
            string raw = DartSettings.GetString(K_CustomNames, "") ?? "";
            var list = new List<string>();
            if (raw.Length == 0) return list;
            // Empty and whitespace-only segments are dropped, so "a;;b;" gives [a, b].
            string[] parts = raw.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                string n = (parts[i] ?? "").Trim();
                if (n.Length > 0) list.Add(n);
            }
            return list;
        }

        // Name normalisation: keep meaning out of the storage format + bound the UI.
        public static string SanitizeName(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // ';' (the name-list separator), ':' (the character ending K_CustomPrefix) and line
            // breaks become spaces; the loop then collapses runs, e.g. "a ; b" becomes "a   b",
            // then "a  b", then "a b".
            s = s.Replace(';', ' ').Replace(':', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            // Cut after trimming, so a 40-character name keeps its first 32 characters, less any
            // space left at the end of the cut.
            if (s.Length > MaxNameLen) s = s.Substring(0, MaxNameLen).TrimEnd();
            return s;
        }

        public static bool IsBuiltinName(string name)
        {
            // Case-insensitive, so "dart", "VANILLA" and "custom" are all rejected by
            // SaveCurrentAs, even though Apply matches built-ins exactly.
            if (string.IsNullOrEmpty(name)) return false;
            for (int p = 0; p < Order.Length; p++)
                if (string.Equals(Order[p], name, StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals(name, Vanilla, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, Custom, StringComparison.OrdinalIgnoreCase);
        }

        // Snapshot the CURRENT flag state under `rawName`. Overwrites an existing
        // custom with that name (case-insensitive), keeping its position.
        // Returns the stored name, or null when the name is unusable / a built-in.
        public static string SaveCurrentAs(string rawName)
        {
            string name = SanitizeName(rawName);
            if (name.Length == 0) return null;
            if (IsBuiltinName(name)) return null; // built-ins always win over custom

            // Only ON flags are recorded, in Managed order; the DART bundle saves as
            // vis_sd_solid;vis_no_others_trails;vis_sb_hitbox followed by the seven group keys.
            // All off saves an empty string, which LoadCustomKeys reads as an existing all-off
            // save.
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < Managed.Length; i++)
            {
                if (!DartSettings.GetBool(Managed[i], false)) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(Managed[i]);
            }
            // The key uses the lowered name, so "Night" and "night" share one stored slot.
            DartSettings.SetString(K_CustomPrefix + name.ToLowerInvariant(), sb.ToString());

            var names = GetCustomNames();
            int existingIdx = -1;
            for (int i = 0; i < names.Count; i++)
                if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase))
                { existingIdx = i; break; }
            // An overwrite replaces the list entry in place, so the casing can change but the
            // position doesn't.
            if (existingIdx >= 0) names[existingIdx] = name;
            else
            {
                // A ninth distinct name pushes the count to 9, and index 0, the oldest, is dropped
                // from the list.
                names.Add(name);
                while (names.Count > MaxCustomCount) names.RemoveAt(0); // oldest out
            }
            DartSettings.SetString(K_CustomNames, string.Join(";", names.ToArray()));

            Debug.Log("[DartVisualPresets] saved custom '" + name + "' (" + sb.Length + " chars)");
            return name;
        }

        public static void DeleteCustom(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            // Hiding the save from GetCustomNames and Current depends on removing it from the name
            // list below.
            DartSettings.SetString(K_CustomPrefix + name.ToLowerInvariant(), "");
            var names = GetCustomNames();
            // Runs backwards so RemoveAt doesn't skip the next entry, and every case-variant of
            // the name is removed.
            for (int i = names.Count - 1; i >= 0; i--)
                if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase)) names.RemoveAt(i);
            DartSettings.SetString(K_CustomNames, string.Join(";", names.ToArray()));
            Debug.Log("[DartVisualPresets] deleted custom '" + name + "'");
        }

        // Keys SAVED under `name` = its own key list. `null` when no such save; an
        // EMPTY (non-null) set when the save exists but had no keys (legal: means
        // "everything off").
        static HashSet<string> LoadCustomKeys(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // A null default tells a missing save apart from an empty string, which means a save
            // with every flag off.
            string raw = DartSettings.GetString(K_CustomPrefix + name.ToLowerInvariant(), null);
            if (raw == null) return null; // no such save
            // Ordinal comparison, so a saved key must match the Managed spelling exactly to count
            // as ON.
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (raw.Length == 0) return set; // saved as "no flags"
            string[] parts = raw.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                string k = (parts[i] ?? "").Trim();
                if (k.Length > 0) set.Add(k);
            }
            return set;
        }

        // Apply a saved custom preset. Every Managed flag the save didn't name gets
        // forced OFF, making the result self-contained and reproducible.
        public static bool TryApplyCustom(string name)
        {
            HashSet<string> on = LoadCustomKeys(name);
            // No save means no flag is touched and Apply stays silent.
            if (on == null) return false;

            for (int i = 0; i < Managed.Length; i++)
                DartSettings.SetBool(Managed[i], on.Contains(Managed[i]));

            SafeApply();
            return true;
        }
    }
}
