/*
 * Reads the local character's velocity and hook cooldown from the Quantum predicted frame (or the
 * verified frame if none) every 0.05 s and draws them as three rich-text rows in a movable overlay
 * box. Update calls Sample, which fills _speed, _vy, _cdSecs and _hasData. OnGUI turns those
 * values into strings at most every 0.1 s on Layout events and draws them on Repaint between
 * DartOverlayLayout.BeginOverlay and EndOverlay, which every path pairs. TryGetLocalSpeed repeats
 * the speed read for other callers with its own static entity cache, so it never disturbs the
 * instance cache.
 */
using System.Reflection;
using UnityEngine;
using Quantum;
using Photon.Deterministic;

namespace Dart.Runtime
{
    /// <summary>
    /// Speedo: small bottom-left HUD showing the local racer's current speed,
    /// vertical velocity, and grappling-hook cooldown. Draws while Enabled or
    /// while overlays are being laid out.
    /// </summary>
    internal sealed class DartSpeedoOverlay : MonoBehaviour
    {
        /// <summary>
        /// Singleton; Awake destroys any second component.
        /// </summary>
        public static DartSpeedoOverlay Instance { get; private set; }

        /// <summary>
        /// Loaded from DartSettings in Awake (default false). Toggle flips it and persists it; a
        /// failed write still leaves the in-memory value changed.
        /// </summary>
        public static bool Enabled { get; private set; }
        private const string K_Enabled = "DART_HUD_ShowSpeedo";

        public static void Toggle()
        {
            Enabled = !Enabled;
            try { DartSettings.SetBool(K_Enabled, Enabled); } catch { }
            Debug.Log("[DartSpeedoOverlay] Enabled=" + Enabled);
        }

        private GUIStyle _sty;
        /// <summary>
        /// One string per drawn row; rowCount in OnGUI must not exceed this length.
        /// </summary>
        private readonly string[] _lines = new string[3];
        private float _sampleNext;
        private float _textNext;
        private bool _hasData;
        private float _speed, _vy, _cdSecs;

        /// <summary>
        /// Cached local character, revalidated on every sample.
        /// </summary>
        private EntityRef _localEntity;
        private bool _haveEntity;

        // Separate cached entity for the static TryGetLocalSpeed reader.
        private static EntityRef s_extEntity;
        private static bool s_extHave;

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            try { Enabled = DartSettings.GetBool(K_Enabled, false); } catch { }
        }

        private void Update()
        {
            // Nothing is sampled while hidden unless overlay edit mode is on.
            if (!Enabled && !DartOverlayLayout.EditMode) return;
            float now = Time.unscaledTime;
            if (now < _sampleNext) return;
            _sampleNext = now + 0.05f;
            Sample();
        }

        private void Sample()
        {
            // Cleared first, so every early return below makes the rows show dashes.
            _hasData = false;
            try
            {
                GameManager gm = GameManager.Instance;
                StellarSimulationSystem sim = gm?.SimulationManager?.StellarSystem;
                if (sim == null) return;
                Frame f = sim.PredictedFrame ?? sim.VerifiedFrame;
                if (f == null) return;

                // Frame rate used to turn cooldown frames into seconds; unreadable or non-positive
                // values fall back to 60.
                int fps = 60;
                try { fps = f.SessionConfig.UpdateFPS; } catch { }
                if (fps <= 0) fps = 60;

                // Re-resolves when nothing is cached, the entity is gone, or it no longer has a
                // character component.
                if (!_haveEntity || !f.Exists(_localEntity) || !f.TryGet<SpeedRunnersCharacter>(_localEntity, out _))
                    _haveEntity = ResolveLocalEntity(f, sim, out _localEntity);
                if (!_haveEntity) return;

                SpeedRunnersCharacter ch;
                if (!f.TryGet<SpeedRunnersCharacter>(_localEntity, out ch)) return;

                FPVector2 vel = default;
                PhysicsBody pb;
                if (f.TryGet<PhysicsBody>(_localEntity, out pb))
                    vel = ReadVel(pb, f);

                FP cd = ch.HookCooldownFrames;
                float vx = vel.X.AsFloat;
                float vyF = vel.Y.AsFloat;
                // Speed is the velocity magnitude, e.g. vx 3 and vy 4 give 5.
                _speed = Mathf.Sqrt(vx * vx + vyF * vyF);
                _vy = vyF;
                // E.g. a 30-frame cooldown at 60 fps gives 0.5 s; negative frame counts clamp to
                // 0.
                _cdSecs = Mathf.Max(0f, cd.AsFloat) / fps;
                _hasData = true;
            }
            catch
            {
                _hasData = false;
            }
        }

        /// <summary>Public one-shot read of local speed.</summary>
        public static bool TryGetLocalSpeed(out float speed)
        {
            speed = 0f;
            try
            {
                GameManager gm = GameManager.Instance;
                StellarSimulationSystem sim = gm?.SimulationManager?.StellarSystem;
                if (sim == null) return false;
                Frame f = sim.PredictedFrame ?? sim.VerifiedFrame;
                if (f == null) return false;

                SpeedRunnersCharacter ch;
                // Same revalidation as Sample, but against the static cache.
                if (!s_extHave || !f.Exists(s_extEntity) || !f.TryGet<SpeedRunnersCharacter>(s_extEntity, out ch))
                    s_extHave = ResolveLocalEntity(f, sim, out s_extEntity);
                if (!s_extHave) return false;

                PhysicsBody pb;
                if (!f.TryGet<PhysicsBody>(s_extEntity, out pb)) return false;
                FPVector2 vel = ReadVel(pb, f);
                float vx = vel.X.AsFloat;
                float vy = vel.Y.AsFloat;
                speed = Mathf.Sqrt(vx * vx + vy * vy);
                return true;
            }
            catch
            {
                // Any failure drops the static cache so the next call resolves afresh.
                s_extHave = false;
                return false;
            }
        }

        /// <summary>
        /// Walks all characters and returns the first whose player the simulation reports as local.
        /// If none is local, or simObj is not a StellarSimulationSystem, it falls back to the first
        /// character seen, so it returns false only when the frame has no characters.
        /// </summary>
        private static bool ResolveLocalEntity(Frame frame, object simObj, out EntityRef entity)
        {
            entity = default;
            StellarSimulationSystem sim = simObj as StellarSimulationSystem;

            var filter = frame.Filter<SpeedRunnersCharacter>();
            EntityRef firstEnt = default;
            bool haveFirst = false;
            EntityRef er;
            SpeedRunnersCharacter ch;
            while (filter.Next(out er, out ch))
            {
                if (!haveFirst) { firstEnt = er; haveFirst = true; }

                bool isLocal = false;
                try
                {
                    if (sim != null)
                        isLocal = sim.IsLocalPlayer(sim.GetCharacter(er).PlayerRef);
                }
                catch { isLocal = false; }

                if (isLocal)
                {
                    entity = er;
                    return true;
                }
            }

            if (haveFirst) { entity = firstEnt; return true; }
            return false;
        }

        private static FPVector2 ReadVel(PhysicsBody pb, Frame frame)
        {
            // Prefers total velocity; if that call throws, the body's own Velocity field is used.
            try { return pb.GetTotalVelocity(frame); }
            catch { return pb.Velocity; }
        }

        private void OnGUI()
        {
            if (!Enabled && !DartOverlayLayout.EditMode) return;
            // Hidden while the keybind panel is open, except in edit mode.
            if (KeybindPanel.IsOpen && !DartOverlayLayout.EditMode) return;
            Event e = Event.current;
            if (e == null) return;

            // Styles are built on Layout, which comes before Repaint in each GUI pass.
            if (e.type == EventType.Layout)
                EnsureStyles();

            // Text changes only on Layout, so the Layout and Repaint of one pass draw the same
            // strings.
            if (e.type == EventType.Layout && Time.unscaledTime >= _textNext)
            {
                _textNext = Time.unscaledTime + 0.10f;
                RebuildText();
            }

            const float rowH = 24f;
            const int rowCount = 3;
            const float pad = 10f;
            const float defW = 240f;

            // 24 × 3 + 2 × 10 = 92 px high; the default box sits at x 14, with its bottom 200 px
            // above the screen bottom, and is 240 px wide.
            float defH = rowH * rowCount + 2f * pad;
            Rect def = new Rect(14f, Screen.height - defH - 200f, defW, defH);
            Rect bodyRect = DartOverlayLayout.BeginOverlay("speedo", def, "Speedo");
            // Non-repaint events still close the overlay so Begin and End stay paired.
            if (e.type != EventType.Repaint) { DartOverlayLayout.EndOverlay(); return; }

            DartOverlayStyle.DrawBg(bodyRect);
            float y = bodyRect.y + pad;
            for (int i = 0; i < rowCount; i++)
            {
                DartOverlayStyle.Label(
                    new Rect(bodyRect.x + pad, y, bodyRect.width - 2f * pad, rowH),
                    _lines[i], _sty);
                y += rowH;
            }
            DartOverlayLayout.EndOverlay();
        }

        private void RebuildText()
        {
            if (!_hasData)
            {
                _lines[0] = "Speed    —";
                _lines[1] = "Vert     —";
                _lines[2] = "Grapple  —";
                return;
            }
            _lines[0] = "Speed    " + _speed.ToString("0.00");
            // Dead zone of ±0.05: e.g. vy 0.03 gets no direction tag.
            string vDir = _vy > 0.05f ? " <color=#9be36b>up</color>"
                        : _vy < -0.05f ? " <color=#ff8a8a>dn</color>"
                        : "";
            // Section format: 1.5 gives "+1.50", -1.5 gives "-1.50", and zero gets a leading space
            // so the columns line up.
            _lines[1] = "Vert     " + _vy.ToString("+0.00;-0.00; 0.00") + vDir;
            // Values up to 0.005 would print as "0.00s", so they show as ready instead.
            _lines[2] = _cdSecs <= 0.005f ? "Grapple  <color=#9be36b>ready</color>"
                                          : "Grapple  " + _cdSecs.ToString("0.00") + "s";
        }

        private void EnsureStyles()
        {
            if (_sty == null)
            {
                // Copies the skin's label style when a skin exists.
                _sty = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _sty.fontSize = 16;
                _sty.normal.textColor = new Color(0.95f, 0.95f, 0.95f, 1f);
                _sty.alignment = TextAnchor.MiddleLeft;
                try
                {
                    // Sets the private rich-text field through reflection so the color tags
                    // render; on failure the setting copied from the skin stays.
                    FieldInfo rt = typeof(GUIStyle).GetField("m_RichText", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (rt != null) rt.SetValue(_sty, true);
                }
                catch { }
            }
        }
    }
}
