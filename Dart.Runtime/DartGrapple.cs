// Grapple rope recolor + widen.
// Each entity's SimpleLineRendererManager line renderer is recolored with a
// cached flat-color material and its width multiplier scaled while the entity
// has a character in the predicted-else-verified frame. Originals
// (sharedMaterials, start/end colors, widthMultiplier) are snapshotted once
// and restored when the effect no longer applies.
using System.Collections.Generic;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Grapple rope effect: visibility mirror to SaveData + cord recolor + width.
    /// All members static; called on the main thread from DartGrappleApplier.
    /// </summary>
    internal static class DartGrapple
    {
        // ─── Settings keys ────────────────────────────────────────────────
        public const string K_ColorOn = "vis_grapple_color_on";
        /// <summary>
        /// Read by Detailed and copied into the save data on every Tick, before and regardless of
        /// the color master switch.
        /// </summary>
        public const string K_Detailed = "vis_grapple_detailed";
        public const string K_SelfOn = "vis_grapple_self_on";
        public const string K_SelfHex = "vis_grapple_self_hex";
        /// <summary>
        /// Opacity keys hold an integer percent string; ReadPct clamps it to 0..100 and ParseColor
        /// divides it by 100 to get the alpha channel.
        /// </summary>
        public const string K_SelfOpacity = "vis_grapple_self_opacity";
        /// <summary>
        /// Width keys are a percent of the snapshotted original widthMultiplier, clamped to
        /// WidthMin..WidthMax, so 100 leaves the rope at its original width.
        /// </summary>
        public const string K_SelfWidth = "vis_grapple_self_width";
        public const string K_OthersOn = "vis_grapple_others_on";
        public const string K_OthersHex = "vis_grapple_others_hex";
        public const string K_OthersOpacity = "vis_grapple_others_opacity";
        public const string K_OthersWidth = "vis_grapple_others_width";

        /// <summary>
        /// Default hex values carry no '#'; ParseColor adds the prefix before parsing.
        /// </summary>
        public const string DefaultSelfHex = "39C6FF";
        public const string DefaultOthersHex = "FF5A3C";
        public const int WidthDefault = 100;
        /// <summary>
        /// With these bounds a rope can be drawn from one fifth to four times its original width;
        /// for example 250 turns an original multiplier of 0.4 into 1.0.
        /// </summary>
        public const int WidthMin = 20;
        public const int WidthMax = 400;
        public const int OpacityDefault = 100;

        // ─── Backups (snapshot ONCE before first touch, restore byte-exact) ─
        // LineRenderer originals: sharedMaterials + startColor/endColor.
        private static readonly Dictionary<LineRenderer, Cap> s_caps =
            new Dictionary<LineRenderer, Cap>();
        // Renderers applied during the current Tick pass.
        private static readonly HashSet<LineRenderer> s_touched =
            new HashSet<LineRenderer>();
        /// <summary>
        /// Reused scratch list of cap keys, so the cleanup loop in Tick can remove entries from
        /// s_caps without changing the dictionary while enumerating it.
        /// </summary>
        private static readonly List<LineRenderer> s_tmp = new List<LineRenderer>();

        // ─── Cached flat materials (instance-owned, hideFlags) ────────────
        // Slot 0 = self, slot 1 = others. Built once with safe fallback chain:
        // Sprites/Default -> URP/Unlit -> URP/Particles/Unlit -> Unlit/Color
        // -> Hidden/Internal-Colored.
        private static readonly Material[] s_flatMats = new Material[2];
        /// <summary>
        /// Last color written to each slot's material, compared in FlatMat so material properties
        /// are only rewritten when the color changes.
        /// </summary>
        private static readonly Color[] s_flatCols = new Color[2];
        /// <summary>
        /// False until a color has been written to the slot's current material instance, which
        /// forces the first write even if the cached color already matches.
        /// </summary>
        private static readonly bool[] s_flatSet = new bool[2];

        /// <summary>
        /// Per-renderer snapshot taken the first time ApplyOne touches a renderer; Width is the
        /// base that the width percent scales, so widening does not compound across ticks.
        /// </summary>
        private struct Cap
        {
            public Material[] Mats;
            public Color Start;
            public Color End;
            public float Width;
        }

        /// <summary>True when the "Color Effect" master is on.</summary>
        public static bool ColorOn
        {
            get {
                // A failure while reading a setting falls back to the same default used for a
                // missing key; the other toggles follow the same pattern.
                try { return DartSettings.GetBool(K_ColorOn, false); }
                catch { return false; }
            }
        }

        /// <summary>True when "Rope Detail" is on. Mirrored as a visibility
        /// preference to SaveData.
        /// </summary>
        public static bool Detailed
        {
            get {
                try { return DartSettings.GetBool(K_Detailed, false); }
                catch { return false; }
            }
        }

        /// <summary>True when "Self" is on.</summary>
        public static bool SelfOn
        {
            get {
                // Self defaults to on, so turning on the color master alone recolors the local
                // player's rope.
                try { return DartSettings.GetBool(K_SelfOn, true); }
                catch { return true; }
            }
        }

        /// <summary>True when "Others" is on.</summary>
        public static bool OthersOn
        {
            get {
                try { return DartSettings.GetBool(K_OthersOn, false); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Keeps def when the value is missing, is not an integer or the read throws, then clamps
        /// the result; with bounds 20..400, "650" yields 400 and "abc" yields def.
        /// </summary>
        private static int ReadPct(string key, int def, int min, int max)
        {
            int v = def;
            try {
                int parsed;
                if (int.TryParse(DartSettings.GetString(key, def.ToString()), out parsed)) v = parsed;
            }
            catch { }
            return Mathf.Clamp(v, min, max);
        }

        /// <summary>Parse a 6-hex "#RRGGBB" string into a color, setting the
        /// A channel to opacity percent (0..100). Falls back to the given
        /// default hex, then to a fixed color, on a malformed value.
        /// </summary>
        private static Color ParseColor(string key, string def, int opacityPct)
        {
            string s = null;
            try { s = DartSettings.GetString(key, "#" + def); } catch { }
            // An empty value falls back to the default hex, and a bare "RRGGBB" gets a '#' prefix
            // so the HTML color parser accepts it.
            if (string.IsNullOrEmpty(s)) s = "#" + def;
            if (s[0] != '#') s = "#" + s;
            Color c;
            // If both the stored value and the default fail to parse, a fixed color is used
            // instead.
            if (!ColorUtility.TryParseHtmlString(s, out c)
                && !ColorUtility.TryParseHtmlString("#" + def, out c))
            {
                c = new Color(0.224f, 0.776f, 1f, 1f);
            }
            // The alpha always comes from the opacity and replaces any parsed alpha; opacity 50
            // gives alpha 0.5.
            c.a = Mathf.Clamp01(opacityPct / 100f);
            return c;
        }

        /// <summary>Cached flat material for slot (0=self,1=others), lazily
        /// built once with a safe render pipeline shader fallback chain.
        /// </summary>
        private static Material FlatMat(int slot, Color c)
        {
            // One material is built per slot and shared by every renderer in that category, so a
            // color change updates all of those ropes together.
            if (s_flatMats[slot] == null)
            {
                Shader sh = null;
                string[] names = new string[]
                {
                    "Sprites/Default", "Universal Render Pipeline/Unlit",
                    "Universal Render Pipeline/Particles/Unlit", "Unlit/Color",
                    "Hidden/Internal-Colored",
                };
                // The first shader that Shader.Find resolves is used; the loop stops as soon as sh
                // is non-null.
                for (int i = 0; i < names.Length && sh == null; i++)
                {
                    try { sh = Shader.Find(names[i]); }
                    catch { }
                }
                if (sh == null)
                {
                    try { sh = Shader.Find("Sprites/Default"); }
                    catch { }
                }
                s_flatMats[slot] = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
                s_flatSet[slot] = false; // force color set for the new instance
            }
            // If the color is unchanged and already set on this instance, no material properties
            // are written.
            if (!s_flatSet[slot] || s_flatCols[slot] != c)
            {
                s_flatCols[slot] = c;
                s_flatSet[slot] = true;
                var m = s_flatMats[slot];
                try { m.color = c; }
                catch { }
                // The color goes to every common tint property, because the fallback chain leaves
                // it open which shader is in use; HasProperty skips properties the shader lacks.
                TrySetColor(m, "_BaseColor", c);
                TrySetColor(m, "_Color", c);
                TrySetColor(m, "_TintColor", c);
                TrySetColor(m, "_UnlitColor", c);
            }
            return s_flatMats[slot];
        }

        private static void TrySetColor(Material m, string prop, Color c)
        {
            try { if (m != null && m.HasProperty(prop)) m.SetColor(prop, c); }
            catch { }
        }

        /// <summary>Main-thread Tick. Mirror the detailed-rope setting into
        /// SaveData, then walk the entities' line renderers: snapshot and
        /// recolor/widen those of local / remote characters when their
        /// category is enabled, else restore cached originals. Master off or
        /// both categories off -> skip the scan and only restore anything still
        /// cached. Every step guarded.
        /// </summary>
        public static void Tick()
        {
            // The save data follows the Rope Detail toggle even while the color effect is off, and
            // it is only written when the value differs.
            try {
                var gm = GameManager.Instance;
                var sm = gm != null ? gm.SaveManager : null;
                SaveData data = sm != null ? sm.Data : null;
                if (data != null) {
                    bool want = Detailed;
                    if (data.IsDetailedRopeEffectEnabled != want)
                        data.IsDetailedRopeEffectEnabled = want;
                }
            } catch { }

            bool selfOn = SelfOn, othersOn = OthersOn;
            // With nothing to apply, no scan runs; cached renderers are restored once, and the
            // emptied cap table makes later ticks return here at once.
            if (!ColorOn || (!selfOn && !othersOn)) {
                if (s_caps.Count > 0) RestoreAll();
                return;
            }

            // Colors and widths are read once per tick and shared by every renderer in the pass.
            Color selfCol = ParseColor(K_SelfHex, DefaultSelfHex,
                ReadPct(K_SelfOpacity, OpacityDefault, 0, 100));
            Color otherCol = ParseColor(K_OthersHex, DefaultOthersHex,
                ReadPct(K_OthersOpacity, OpacityDefault, 0, 100));
            int selfW = ReadPct(K_SelfWidth, WidthDefault, WidthMin, WidthMax);
            int otherW = ReadPct(K_OthersWidth, WidthDefault, WidthMin, WidthMax);

            // The predicted frame is preferred and the verified frame is the fallback; with no
            // frame, no entity counts as grappling, so the cleanup below restores every cached
            // renderer.
            StellarSimulationSystem sys = null;
            Quantum.Frame f = null;
            try {
                var gm = GameManager.Instance;
                sys = (gm != null && gm.SimulationManager != null)
                    ? gm.SimulationManager.StellarSystem : null;
                if (sys != null) f = sys.PredictedFrame ?? sys.VerifiedFrame;
            } catch { }

            s_touched.Clear();
            GameEntityManager[] ents;
            // If the scene scan throws, the tick ends before cleanup, and cached renderers keep
            // their applied look until a later tick.
            try { ents = DartSceneScan.FindAll<GameEntityManager>(); }
            catch { return; }
            for (int e = 0; e < ents.Length; e++) {
                var gem = ents[e];
                if (gem == null) continue;
                var sm = gem.SimpleLineRendererManager;
                if (sm == null) continue;
                var lr = sm.LineRenderer;
                if (lr == null) continue;

                // Here grappling only means the entity exists in the frame and has a
                // SpeedRunnersCharacter component.
                bool grappling = false;
                bool localPlayer = false;
                try {
                    EntityView ev = gem.Entity;
                    if (ev != null && f != null) {
                        Quantum.EntityRef er = ev.EntityRef;
                        if (f.Exists(er)) {
                            Quantum.SpeedRunnersCharacter ch;
                            if (f.TryGet(er, out ch)) {
                                grappling = true;
                                if (sys != null) {
                                    // Local versus remote picks the slot, color and width; if this
                                    // lookup throws, the character is treated as another player.
                                    try { localPlayer = sys.IsLocalPlayer(sys.GetCharacter(er).PlayerRef); }
                                    catch { }
                                }
                            }
                        }
                    }
                } catch { }

                // Entities without a character are skipped here; a cached one is restored by the
                // cleanup loop because it is not in s_touched.
                if (grappling) {
                    bool enabledCat = localPlayer ? selfOn : othersOn;
                    if (enabledCat) {
                        ApplyOne(lr, localPlayer ? selfCol : otherCol,
                                 localPlayer ? selfW : otherW,
                                 localPlayer ? 0 : 1);
                        s_touched.Add(lr);
                    } else if (s_caps.ContainsKey(lr)) {
                        RestoreOne(lr);
                    }
                }
            }
            // Restore cached renderers not touched in this pass; drop
            // destroyed ones.
            if (s_caps.Count > 0) {
                // Keys are copied first because RestoreOne and Remove modify s_caps.
                s_tmp.Clear();
                foreach (var kv in s_caps) s_tmp.Add(kv.Key);
                for (int i = 0; i < s_tmp.Count; i++) {
                    var l = s_tmp[i];
                    // Destroyed renderers compare equal to null through Unity's overloaded
                    // operator and are dropped without a restore.
                    if (l == null) { s_caps.Remove(l); continue; }
                    if (!s_touched.Contains(l)) RestoreOne(l);
                }
            }
        }

        /// <summary>Snapshot the LineRenderer originals once, assign the cached
        /// per-slot flat color material, write white start/end colors (single
        /// flat tint must not multiply vertex gradients) and set widthMultiplier
        /// to original * width/100.
        /// </summary>
        private static void ApplyOne(LineRenderer lr, Color col, int widthPct, int slot)
        {
            Cap c;
            // The snapshot is taken only on first touch, so later ticks never overwrite the
            // originals with values that are already recolored.
            if (!s_caps.TryGetValue(lr, out c)) {
                c = new Cap {
                    Mats = SafeSharedMats(lr),
                    Start = SafeStart(lr),
                    End = SafeEnd(lr),
                    Width = SafeWidth(lr),
                };
                s_caps[lr] = c;
            }
            var mat = FlatMat(slot, col);
            try {
                // Assigning sharedMaterial replaces the renderer's whole materials array with the
                // one flat material; the originals stay in the Cap for restore.
                if (lr.sharedMaterial != mat) lr.sharedMaterial = mat;
            } catch { }
            try { lr.startColor = Color.white; lr.endColor = Color.white; }
            catch { }
            // The width comes from the snapshot, not the current multiplier: an original of 0.5 at
            // 150% gives 0.75 on every tick. The write is skipped when the difference is within
            // 0.0001.
            float w = c.Width * (widthPct / 100f);
            try {
                if (Mathf.Abs(lr.widthMultiplier - w) > 0.0001f) lr.widthMultiplier = w;
            } catch { }
        }

        /// <summary>Restore one captured renderer to its snapshotted originals
        /// and drop it from the cap table.
        /// </summary>
        private static void RestoreOne(LineRenderer lr)
        {
            Cap c;
            // Null materials from a failed snapshot leave the current materials in place; the
            // entry is removed whether or not a restore happened.
            if (lr != null && s_caps.TryGetValue(lr, out c)) {
                try {
                    if (c.Mats != null) lr.sharedMaterials = c.Mats;
                } catch { }
                try { lr.startColor = c.Start; lr.endColor = c.End; }
                catch { }
                try { lr.widthMultiplier = c.Width; }
                catch { }
            }
            s_caps.Remove(lr);
        }

        /// <summary>Restore every captured renderer byte-exact and clear the
        /// cap table.
        /// </summary>
        public static void RestoreAll()
        {
            // Destroyed renderers are skipped, and the table is cleared afterwards, so the next
            // ApplyOne takes a fresh snapshot.
            foreach (var kv in s_caps) {
                var lr = kv.Key;
                if (lr == null) continue;
                var c = kv.Value;
                try {
                    if (c.Mats != null) lr.sharedMaterials = c.Mats;
                } catch { }
                try { lr.startColor = c.Start; lr.endColor = c.End; }
                catch { }
                try { lr.widthMultiplier = c.Width; }
                catch { }
            }
            s_caps.Clear();
        }

        /// <summary>
        /// Fallbacks for when reading an original throws: null materials leave materials untouched
        /// on restore, while white colors and width 1 become the restored values.
        /// </summary>
        private static Material[] SafeSharedMats(LineRenderer lr)
        {
            try { return lr.sharedMaterials; } catch { return null; }
        }
        private static Color SafeStart(LineRenderer lr)
        {
            try { return lr.startColor; } catch { return Color.white; }
        }
        private static Color SafeEnd(LineRenderer lr)
        {
            try { return lr.endColor; } catch { return Color.white; }
        }
        private static float SafeWidth(LineRenderer lr)
        {
            try { return lr.widthMultiplier; } catch { return 1f; }
        }
    }
}
