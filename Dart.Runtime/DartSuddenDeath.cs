/*
 * Recolors the sudden-death blast-zone fire by rewriting the HUD's fire material and the tint of
 * its image. Update checks the setting each frame and, at a fixed cadence, finds the BlastzoneHUD
 * through RefreshHud. The first time a HUD is wired, CaptureStock records the stock material
 * values. ApplyFlat then swaps the effect textures for 1x1 solid ones and zeroes the effect
 * floats. While enabled, every frame pushes CurrentColor onto the image, scaled against the boost
 * written into the material colour, and a Canvas.willRenderCanvases hook widens the mask just
 * before rendering. Turning the setting or the component off runs Restore, which writes back the
 * captured textures, floats, colours and the pre-widening mask size.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Dart.Runtime
{
    internal sealed class DartSuddenDeath : MonoBehaviour
    {
        public const string K_Solid = "vis_sd_solid";        // SUDDEN DEATH SOLID
        public const string K_Cycle = "vis_sd_cycle";        // COLOR CYCLE
        public const string K_ColorA = "vis_sd_color_a";     // COLOR A
        public const string K_ColorB = "vis_sd_color_b";     // COLOR B
        /// <summary>
        /// Stored as a string and parsed in CurrentColor, then clamped to 1-100.
        /// </summary>
        public const string K_Speed = "vis_sd_speed";        // CYCLE SPEED (1-100)

        public const string DefaultA = "#FF000D";
        public const string DefaultB = "#1E5AFF";

        private const string DistortTex = "_Distortion";

        /// <summary>
        /// Holds the fallback until CaptureStock derives a value from the stock material colour.
        /// </summary>
        private float _opacityBoost = BoostFallback;
        private float _nextScan = DartScanPhase.Next(); // phase-offset scan-cadence anchor
        /// <summary>
        /// NaN means no base size is known yet, so the next ApplyMaskTrim takes the material's
        /// current value as the base.
        /// </summary>
        private float _lastMaskRaw = float.NaN;     // mask size before our trim, for restore
        private float _lastMaskApplied = float.NaN;

        /// <summary>
        /// Keyed by shader property name and filled only for properties the material has, so
        /// Restore writes back only what was read.
        /// </summary>
        private readonly Dictionary<string, Texture> _origTex = new Dictionary<string, Texture>();
        private readonly Dictionary<string, float> _origFloat = new Dictionary<string, float>();
        private Color _origColor = Color.white;
        private Color _origImgColor = Color.white;

        // Hex parse caches: re-parse only when the source string changes, so the
        // per-frame CurrentColor path allocates nothing.
        private Color _hexAVal = Color.white;
        private Color _hexBVal = Color.white;

        private void Update()
        {
            try
            {
                bool enabled = false;
                // A failed settings read leaves the feature off, and BypassAll forces it off.
                try { enabled = DartSettings.GetBool(K_Solid, false) && !DartPerfProbe.BypassAll; } catch { }

                // While enabled, look for the blast-zone HUD: every 0.5s once it is cached, every 2s while it is not
                // (and only when a stage is loaded).
                if (enabled && Time.unscaledTime >= _nextScan)
                {
                    bool hudCached = _hud != null && _mat != null && _img != null;
                    _nextScan = Time.unscaledTime + (hudCached ? 0.5f : 2f);
                    if (!hudCached)
                    {
                        try { if (DartBridge.IsStageLoaded()) RefreshHud(); } catch { }
                    }
                }
                // Nothing can be applied or restored until a fire material has been wired.
                if (_mat == null) return;

                if (enabled)
                {
                    // RefreshHud clears _applied when it wires a new material, so the flatten is
                    // redone on that material.
                    if (!_applied) ApplyFlat();
                    // Re-push the override colour every frame, divided by the material boost so the
                    // emitted colour matches the picked one.
                    if (_img != null)
                    {
                        Color c = CurrentColor();
                        // Worked example: with a boost of 2 and a picked colour of (1, 0, 0.05),
                        // the image gets (0.5, 0, 0.025). The material colour of (2, 2, 2) brings
                        // the output back to the pick. The 0.001 guard keeps the divisor from
                        // being zero.
                        float boost = _opacityBoost > 0.001f ? _opacityBoost : BoostFallback;
                        _img.color = new Color(c.r / boost, c.g / boost, c.b / boost, 1f);
                    }
                    _trim = 0.1f;  // mask widening applied in OnWillRenderCanvases
                }
                else if (_applied)
                {
                    // Restore runs only once after a disable, because it clears _applied.
                    Restore();
                }
            }
            catch { }
        }

        private void RefreshHud()
        {
            long t0 = DartPerfProbe.Begin();
            BlastzoneHUD hud = ResolveBlastzoneHud();
            DartPerfProbe.End(t0, "SuddenDeath");
            if (hud == null) return;
            // Already wired to this exact HUD: nothing to do.
            if (hud == _hud && _mat != null && _img != null) return;
            Material mat = hud.BlastzoneFireMaterial;
            if (mat == null) return;
            bool newMat = mat != _mat;
            _hud = hud;
            _mat = mat;
            _img = hud.BlastzoneImage;
            // Property presence is cached so that later writes skip properties this shader lacks.
            _hasColor = _mat.HasProperty("_Color");
            _hasMask = _mat.HasProperty(MaskSizeProp);
            // cache the fire image's authored tint so 'Restore' puts it back exactly
            _origImgColor = _img != null ? _img.color : Color.white;
            // Clearing the mask tracking makes the trim re-base on the new material's current
            // size.
            if (newMat) { _lastMaskRaw = float.NaN; _lastMaskApplied = float.NaN; }
            // capture the stock material state once
            if (!_stockCaptured)
            {
                // Stock values are captured only for the first material wired. Later RefreshHud
                // calls keep using those originals.
                CaptureStock();
                _stockCaptured = true;
                if (!_loggedShader) { _loggedShader = true; LogShader(_mat); LogValues(_mat); }
            }
            // Forces ApplyFlat on the next enabled Update.
            _applied = false;
        }

        // Look up the shared BlastzoneHUD: GameManager.Instance.UIManager.MatchHUD -> RaceMatchHUD.BlastzoneHUD.
        // Other match-HUD types fall back to a cached, name-based field lookup.
        private static readonly Dictionary<Type, FieldInfo> s_bzField = new Dictionary<Type, FieldInfo>();
        private static BlastzoneHUD ResolveBlastzoneHud()
        {
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null) return null;
                UIManager ui = gm.UIManager;
                if (ui == null) return null;
                SpeedRunnersMatchHUD hud = ui.MatchHUD;
                if (hud == null) return null;
                RaceMatchHUD rh = hud as RaceMatchHUD;
                // Race HUDs expose the field directly. Other types fall through to the reflection
                // lookup.
                if (rh != null) return rh.BlastzoneHUD;
                Type t = hud.GetType();
                FieldInfo f;
                // The FieldInfo is cached per type even when it is null, so a type without the
                // field is looked up only once.
                if (!s_bzField.TryGetValue(t, out f)) { f = t.GetField("BlastzoneHUD", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); s_bzField[t] = f; }
                return f != null ? f.GetValue(hud) as BlastzoneHUD : null;
            }
            catch { return null; }
        }

        private void CaptureStock()
        {
            _origTex.Clear(); _origFloat.Clear();
            // Records only what the material actually has, matching the set that ApplyFlat
            // overwrites.
            foreach (string p in FlattenWhiteTex) if (_mat.HasProperty(p)) _origTex[p] = _mat.GetTexture(p);
            if (_mat.HasProperty(DistortTex)) _origTex[DistortTex] = _mat.GetTexture(DistortTex);
            foreach (string p in ZeroFloats) if (_mat.HasProperty(p)) _origFloat[p] = _mat.GetFloat(p);
            if (_hasColor)
            {
                _origColor = _mat.color;
                // The boost is the stock colour's brightest channel, at least 1.
                float brightest = Mathf.Max(_origColor.r, Mathf.Max(_origColor.g, _origColor.b));
                // Worked example: a stock colour of (1.8, 0.9, 0.4) gives a boost of 1.8. A colour
                // of (0.6, 0.5, 0.2) gives 1, because of the floor.
                _opacityBoost = Mathf.Max(1f, brightest);
            }
            else _opacityBoost = BoostFallback;
        }

        private void ApplyFlat()
        {
            if (_mat == null) return;
            try
            {
                // structural flatten: make the noise / edge / vignette textures flat solid
                // textures and zero the listed floats, so the fire becomes a flat disc in any color.
                if (_white == null) _white = Solid(Color.white);
                if (_gray == null) _gray = Solid(new Color(0.5f, 0.5f, 0.5f, 1f));
                foreach (string p in FlattenWhiteTex) if (_mat.HasProperty(p)) _mat.SetTexture(p, _white);
                // The distortion slot gets mid-gray rather than the white used for the other
                // flattened textures.
                if (_mat.HasProperty(DistortTex)) _mat.SetTexture(DistortTex, _gray);
                foreach (string p in ZeroFloats) if (_mat.HasProperty(p)) _mat.SetFloat(p, 0f);
                // A gray at the boost level pairs with the image tint divided by that same boost
                // in Update.
                if (_hasColor) _mat.color = new Color(_opacityBoost, _opacityBoost, _opacityBoost, 1f);
                _applied = true;
                Debug.Log("[DartSuddenDeath] applied opaque-decoupled fill (img=" + (_img != null) + " boost=" + _opacityBoost.ToString("0.###") + ")");
            }
            catch { }
        }

        // Widen the mask size by _trim on top of the game's current value. A change by the game is detected
        // and taken as the new base size.
        private void ApplyMaskTrim()
        {
            if (_mat == null || !_hasMask) return;
            try
            {
                float cur = _mat.GetFloat(MaskSizeProp);
                // Worked example: the game size is 0.6 and the trim is 0.1, so 0.7 is written. The
                // next frame reads 0.7, which matches _lastMaskApplied, so the base stays 0.6 and
                // the trim never compounds. If the game sets 0.8, the mismatch makes 0.8 the new
                // base and 0.9 is written.
                if (float.IsNaN(_lastMaskApplied) || Mathf.Abs(cur - _lastMaskApplied) > 0.0005f) _lastMaskRaw = cur; // dart moved the stock size
                float desired = _lastMaskRaw + _trim;
                // Skips redundant material writes when the value already matches.
                if (Mathf.Abs(desired - cur) > 0.00001f) _mat.SetFloat(MaskSizeProp, desired);
                _lastMaskApplied = desired;
            }
            catch { }
        }

        private void Restore()
        {
            try
            {
                if (_mat != null)
                {
                    foreach (var kv in _origTex) if (_mat.HasProperty(kv.Key)) _mat.SetTexture(kv.Key, kv.Value);
                    foreach (var kv in _origFloat) if (_mat.HasProperty(kv.Key)) _mat.SetFloat(kv.Key, kv.Value);
                    if (_hasColor) _mat.color = _origColor;
                    // Puts back the game's own size, not the widened one.
                    if (_hasMask && !float.IsNaN(_lastMaskRaw)) _mat.SetFloat(MaskSizeProp, _lastMaskRaw); // restore pre-trim size
                }
                if (_img != null) _img.color = _origImgColor;
            }
            catch { }
            // These resets run even if writing back the material threw, so a later enable starts
            // from a clean mask base.
            _lastMaskRaw = float.NaN; _lastMaskApplied = float.NaN;
            _applied = false;
        }

        // Live color: the selected Color-A hex, or a time-cycle between the Color-A / Color-B
        // options when "color cycle" is on.
        private UnityEngine.Color CurrentColor()
        {
            // Without the cycle option, only Color A is read and parsed.
            UnityEngine.Color a = CachedHex(ref _hexASrc, ref _hexAVal, SafeGet(K_ColorA, DefaultA), DefaultA);
            bool cycle = false; try { cycle = DartSettings.GetBool(K_Cycle, false); } catch { }
            if (!cycle) return a;
            UnityEngine.Color b = CachedHex(ref _hexBSrc, ref _hexBVal, SafeGet(K_ColorB, DefaultB), DefaultB);
            // A non-numeric value makes TryParse leave 0, which the clamp below raises to 1.
            int speed = 60; try { int.TryParse(SafeGet(K_Speed, "60"), out speed); } catch { }
            speed = Mathf.Clamp(speed, 1, 100);
            // Worked example: a speed of 60 gives 0.05 + 1.45 * 0.6 = 0.92. PingPong then
            // completes an A-to-B-to-A round trip in about 2 / 0.92 ≈ 2.2 seconds.
            float period = Mathf.Lerp(0.05f, 1.5f, speed / 100f); // Hz: higher speed = faster
            float t = Mathf.PingPong(Time.unscaledTime * period, 1f);
            UnityEngine.Color.RGBToHSV(a, out float h1, out float s1, out float v1);
            UnityEngine.Color.RGBToHSV(b, out float h2, out float s2, out float v2);
            float dh = h2 - h1;
            // Worked example: for hues 0.9 and 0.1, dh is -0.8, which becomes +0.2, so the blend
            // passes through red. Repeat then wraps values above 1.
            if (dh > 0.5f) dh -= 1f; else if (dh < -0.5f) dh += 1f; // shortest hue path between the two colors
            float h = Mathf.Repeat(h1 + dh * t, 1f);
            // Saturation and value blend linearly. Only the hue takes the wrapped path.
            float s = Mathf.Lerp(s1, s2, t), v = Mathf.Lerp(v1, v2, t);
            return UnityEngine.Color.HSVToRGB(h, s, v);
        }

        private void OnEnable()
        {
            // The flag keeps OnEnable from adding a second subscription.
            if (!_canvasHooked) { Canvas.willRenderCanvases += OnWillRenderCanvases; _canvasHooked = true; }
        }
        private void OnDisable()
        {
            if (_canvasHooked) { Canvas.willRenderCanvases -= OnWillRenderCanvases; _canvasHooked = false; }
            // Disabling the component also puts the stock look back, not only turning off the
            // setting.
            if (_applied) Restore();
        }

        private void OnWillRenderCanvases()
        {
            // runs late in the frame, just before canvases render
            if (!_applied || _mat == null) return;
            // Widening here, right before canvases render, lets it apply after any change the game
            // made to the mask earlier in the frame.
            try { ApplyMaskTrim(); } catch { }
        }

        private static string SafeGet(string key, string fallback)
        {
            try
            {
                string v = DartSettings.GetString(key, fallback);
                // An empty or null stored value falls back too, so callers always get a non-empty
                // string.
                return string.IsNullOrEmpty(v) ? fallback : v;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// These strings must match the shader's property names exactly. Properties the material
        /// lacks are skipped everywhere.
        /// </summary>
        private static readonly string[] FlattenWhiteTex = { "_Noise", "_EdgeNoise_LeftRight", "_EdgeNoise_TopBottm", "_VignetteNoise" };
        private static readonly string[] ZeroFloats = { "_DistortionStrenght", "_VignetteIntensity", "_FlashTime", "_subtract" };

        // A 1x1 solid texture with point filtering.
        private static Texture2D Solid(Color c)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            // Apply(false, false) uploads without generating mipmaps and keeps the pixel data
            // readable.
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Point; t.SetPixel(0, 0, c); t.Apply(false, false);
            return t;
        }

        // --- Hex color helpers -------------------------------------------
        // CachedHex re-parses only when the source string changes (per-frame allocation-free path).
        private static Color CachedHex(ref string srcCache, ref Color valCache, string cur, string fallback)
        {
            // Compared ordinally against the last source. The cache starts null, so the first call
            // always parses.
            if (!string.Equals(cur, srcCache, StringComparison.Ordinal)) { srcCache = cur; valCache = ParseHex(cur, fallback); }
            return valCache;
        }

        private static Color ParseHex(string s, string fallback)
        {
            Color c;
            if (TryParseHex(s, out c)) return c;
            // If the fallback also fails to parse, c stays white, as set at the top of
            // TryParseHex.
            TryParseHex(fallback, out c);
            return c;
        }

        private static bool TryParseHex(string s, out Color c)
        {
            c = Color.white;
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Trim().TrimStart('#');
            // Only the first six hex digits are read, so a longer value such as one with alpha
            // digits has the extra digits ignored.
            if (s.Length < 6) return false;
            try
            {
                int r = Convert.ToInt32(s.Substring(0, 2), 16);
                int g = Convert.ToInt32(s.Substring(2, 2), 16);
                int b = Convert.ToInt32(s.Substring(4, 2), 16);
                // Worked example: "#1E5AFF" gives (30, 90, 255) / 255 with full alpha. A non-hex
                // digit makes Convert throw, which returns false.
                c = new Color(r / 255f, g / 255f, b / 255f, 1f);
                return true;
            }
            catch { return false; }
        }

        private static void LogShader(Material mat)
        {
            try
            {
                Shader sh = mat.shader;
                Debug.Log("[DartSuddenDeath] fire shader = " + (sh != null ? sh.name : "?") + "  hasColor=" + mat.HasProperty("_Color"));
            }
            catch { }
        }

        // Log the resolved fire material's parameter values.
        private static void LogValues(Material m)
        {
            // Runs only once, from RefreshHud behind _loggedShader, as a diagnostic of the stock
            // values.
            try
            {
                string[] fl = { "_MaskOffset", MaskSizeProp, "_MaskIntensity", "_subtract",
                                "_TopDown_Strenght", "_LeftRight_Strenght", "_DistortionStrenght",
                                "_VignetteSize", "_VignetteIntensity", "_FlashTime", "_LeghtScale", "_RadialScale" };
                var sb = new StringBuilder("[DartSuddenDeath] values: ");
                foreach (string p in fl) if (m.HasProperty(p)) sb.Append(p).Append('=').Append(m.GetFloat(p).ToString("0.###")).Append(' ');
                string[] cs = { "_Color", "_VignetteColor" };
                foreach (string p in cs) if (m.HasProperty(p)) sb.Append(p).Append('=').Append(m.GetColor(p)).Append(' ');
                Debug.Log(sb.ToString());
                string[] tx = { "_MainTex", "_Noise", "_EdgeNoise_LeftRight", "_EdgeNoise_TopBottm", "_VignetteNoise", DistortTex };
                var sb2 = new StringBuilder("[DartSuddenDeath] textures: ");
                foreach (string p in tx) if (m.HasProperty(p)) { Texture t = m.GetTexture(p); sb2.Append(p).Append('=').Append(t != null ? t.name : "<null>").Append(' '); }
                Debug.Log(sb2.ToString());
            }
            catch { }
        }

        // Cached so we can restore fully
        private bool _hasMask;
        /// <summary>
        /// Set to 0.1 while enabled and read by ApplyMaskTrim.
        /// </summary>
        private float _trim;              // additive mask-size widening
        private bool _canvasHooked;       // we subscribed to Canvas.willRenderCanvases
        private BlastzoneHUD _hud;
        private Material _mat;
        private Image _img;
        /// <summary>
        /// True between ApplyFlat and Restore. It gates the canvas hook and the restore paths.
        /// </summary>
        private bool _applied;
        private bool _stockCaptured;
        private bool _loggedShader;
        private Texture2D _white, _gray;
        private bool _hasColor;
        private string _hexASrc, _hexBSrc;
        /// <summary>
        /// Used when the material has no _Color, or when the computed boost is near zero.
        /// </summary>
        private const float BoostFallback = 2.27f;
        private const string MaskSizeProp = "_MaskSize"; // dissolve size; additively trimmed
        private const float MaxMaskTrim = 0.25f;
    }
}
