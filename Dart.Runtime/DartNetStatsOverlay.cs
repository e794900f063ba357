/*
 * Draws a small network panel from the Photon client of the current room: round-trip time, its
 * variance, a smoothed rate of resent reliable commands and the cloud region, plus a third line
 * when that region differs from the game's own region label. Peer and region values are read by
 * reflection, with the lookups done once and cached in static fields. They are sampled at most
 * every 0.25 s during Repaint into three cached strings that every later event draws. The on/off
 * state persists through DartSettings, and the overlay layout's edit mode keeps the panel visible
 * even when disabled or offline so it can be positioned.
 */
using System;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Meant to exist once: Awake keeps the first instance in Instance and destroys any later copy
    /// of the component.
    /// </summary>
    internal sealed class DartNetStatsOverlay : MonoBehaviour
    {
        public static DartNetStatsOverlay Instance { get; private set; }

        /// <summary>
        /// Settings key for the persisted on/off state; Awake reads it with a false default and
        /// Toggle writes it.
        /// </summary>
        private const string K_Enabled = "DART_HUD_ShowNetStats";

        /// <summary>
        /// Set by EnsureReflection before its lookups run, so they are tried once per process; a
        /// failed lookup leaves the matching PropertyInfo null and that value then reads as
        /// unavailable.
        /// </summary>
        private static bool _reflected;
        private static PropertyInfo _piLbcPeer, _piRtt, _piRttVar, _piResent, _piRegion;
        /// <summary>
        /// CurrentOnlineRegion is looked up as a field first and only then as a property;
        /// _curRegionReflected makes that a one-time search against the type of the first non-null
        /// StellarSystem seen.
        /// </summary>
        private static FieldInfo _fiCurRegion;
        private static PropertyInfo _piCurRegion;
        private static bool _curRegionReflected;

        public static bool Enabled { get; private set; }

        public static void Toggle()
        {
            // The flag flips in memory before the settings write, so a write that throws still
            // changes the visible state for this session.
            Enabled = !Enabled;
            try { DartSettings.SetBool(K_Enabled, Enabled); } catch { }
            Debug.Log("[DartNetStatsOverlay] Enabled=" + Enabled);
        }

        private void Awake()
        {
            // Destroy(this) removes only the duplicate component, not its GameObject.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            // A settings read that throws leaves Enabled at its current value.
            try { Enabled = DartSettings.GetBool(K_Enabled, false); } catch { }
        }

        private void OnGUI()
        {
            // Edit mode overrides both the disabled flag and the missing-room check below, so the
            // panel can be dragged while nothing is live.
            if (!Enabled && !DartOverlayLayout.EditMode) return;
            // Settings panel open - don't show our panel as well.
            if (KeybindPanel.IsOpen && !DartOverlayLayout.EditMode) return;
            Event ev = Event.current;
            if (ev == null) return;
            LoadBalancingClient lbc = DartLobbyEvents.TryGetLoadBalancingClient();
            if (lbc == null || lbc.CurrentRoom == null)
            {
                // Without a room the panel is hidden, except in edit mode, where Rebuild gets
                // whatever client was found and a null one yields the offline text.
                if (!DartOverlayLayout.EditMode) return;
            }

            if (ev.type == EventType.Repaint)
            {
                EnsureStyles();
                // Rebuild runs only on Repaint and at most every 0.25 s of unscaled time, so a
                // zero timeScale does not freeze it; other events reuse the cached strings.
                if (Time.unscaledTime >= _nextRefresh)
                {
                    _nextRefresh = Time.unscaledTime + 0.25f;
                    Rebuild(lbc);
                }
            }

            // The rect size follows whether the last Rebuild produced a mismatch line: 230x76 with
            // it, 180x56 without; this is passed to the layout helper as the default rect.
            bool hasLine3 = !string.IsNullOrEmpty(_line3);
            float w = hasLine3 ? 230f : 180f;
            float h = hasLine3 ? 76f : 56f;
            var defaultRect = new Rect(14f, 78f, w, h);
            Rect r = DartOverlayLayout.BeginOverlay("netstats", defaultRect, "Net");
            // Layout and input events stop after BeginOverlay; labels are drawn only during
            // Repaint.
            if (ev.type != EventType.Repaint) return;

            DartOverlayStyle.DrawBg(r);
            GUI.Label(new Rect(r.x + 10f, r.y + 4f, r.width - 20f, 24f), _header, _styHeader);
            GUI.Label(new Rect(r.x + 10f, r.y + 28f, r.width - 20f, 22f), _body, _styBody);
            if (hasLine3)
                GUI.Label(new Rect(r.x + 10f, r.y + 50f, r.width - 20f, 22f), _line3, _styBody);

            DartOverlayLayout.EndOverlay();
        }

        /// <summary>
        /// _nextRefresh throttles Rebuild; _lastResent, _lastSampleAt and _resentPerSec carry the
        /// resend-rate average between samples.
        /// </summary>
        private float _nextRefresh;
        private int _lastResent;
        private float _lastSampleAt;
        private float _resentPerSec;
        /// <summary>
        /// Cached display strings; the header and third line carry rich-text color tags.
        /// </summary>
        private string _header = "PING  —";
        private string _body = "";
        private string _line3 = "";

        /// <summary>
        /// Takes the client as object because all reads go through reflection. Each stat starts at
        /// -1 or null meaning unavailable, and an exception while reading leaves the values not yet
        /// read at those defaults.
        /// </summary>
        private void Rebuild(object lbc)
        {
            EnsureReflection();
            if (lbc == null)
            {
                _header = "PING  —";
                _body = "offline";
                _line3 = "";
                return;
            }
            int rtt = -1, rttVar = -1, resent = -1;
            string cloudRegion = null;
            try
            {
                object peer = _piLbcPeer != null ? _piLbcPeer.GetValue(lbc, null) : null;
                if (peer != null)
                {
                    // The (int) casts expect int-typed properties; any other type throws and is
                    // swallowed by the catch below.
                    if (_piRtt != null) rtt = (int)_piRtt.GetValue(peer, null);
                    if (_piRttVar != null) rttVar = (int)_piRttVar.GetValue(peer, null);
                    if (_piResent != null) resent = (int)_piResent.GetValue(peer, null);
                }
                if (_piRegion != null) cloudRegion = _piRegion.GetValue(lbc, null) as string;
            }
            catch { }

            // Resend rate is an exponential average over samples at least 0.5 s apart: with a rate
            // of 0 and the counter going from 10 to 14 in 0.5 s, delta/dt is 8 and the new rate is
            // 0*0.6 + 8*0.4 = 3.2/s; a later sample with no new resends decays it to 1.92/s.
            if (resent >= 0)
            {
                float nowSec = Time.unscaledTime;
                // _lastSampleAt of 0 means no baseline yet, so the first reading only seeds the
                // counter and time.
                if (_lastSampleAt > 0f)
                {
                    float dt = Mathf.Max(0.001f, nowSec - _lastSampleAt);
                    if (dt >= 0.5f)
                    {
                        // Clamping at 0 keeps a counter that dropped from producing a negative
                        // rate; the lower counter then becomes the new baseline.
                        int delta = Mathf.Max(0, resent - _lastResent);
                        _resentPerSec = _resentPerSec * 0.6f + (delta / dt) * 0.4f;
                        _lastResent = resent;
                        _lastSampleAt = nowSec;
                    }
                }
                else
                {
                    _lastResent = resent;
                    _lastSampleAt = nowSec;
                }
            }

            // Grey for unknown (-1), then one colour each for under 60 ms, 60 to 119 ms and 120 ms
            // or more; 85 ms takes the third branch.
            string col = rtt < 0 ? "#888" : rtt < 60 ? "#9be36b" : rtt < 120 ? "#ffd566" : "#ff7373";
            string pingText = rtt < 0 ? "—" : rtt + " ms";
            _header = "<color=" + col + ">PING  " + pingText + "</color>";

            // Rates up to 0.05/s are shown as a flat 0.0/s.
            string lossText = _resentPerSec > 0.05f
                ? "loss " + _resentPerSec.ToString("0.0") + "/s"
                : "loss 0.0/s";
            // A variance of 0 or an unavailable -1 drops the jitter part entirely.
            string jitter = rttVar > 0 ? "  ±" + rttVar + "ms" : "";
            string cloud = string.IsNullOrEmpty(cloudRegion) ? "" : "  [" + cloudRegion + "]";
            _body = lossText + jitter + cloud;

            // Surface a cluster/label mismatch on a THIRD line. cloudRegion is the
            // Photon cluster the local client landed on; CurrentOnlineRegion is the
            // region label the game uses. Shows only when the two differ; silent
            // otherwise.
            string currentOnline = TryGetCurrentOnlineRegion();
            // Both values must be present, and the comparison ignores case, so eu against EU adds
            // no line.
            if (!string.IsNullOrEmpty(cloudRegion) &&
                !string.IsNullOrEmpty(currentOnline) &&
                !string.Equals(cloudRegion, currentOnline, StringComparison.OrdinalIgnoreCase))
            {
                _line3 = "<color=#ff9a4a>cluster " + cloudRegion + "  label " + currentOnline + "</color>";
            }
            else
            {
                _line3 = "";
            }
        }

        /// <summary>
        /// Walks GameManager, OnlineManager and StellarSystem, returning null if any link is
        /// missing, the member is absent, the value is not a string, or anything throws.
        /// </summary>
        private static string TryGetCurrentOnlineRegion()
        {
            try
            {
                var gm = GameManager.Instance;
                var om = gm != null ? gm.OnlineManager : null;
                var sys = om != null ? om.StellarSystem : null;
                if (sys == null) return null;
                if (!_curRegionReflected)
                {
                    _curRegionReflected = true;
                    Type t = sys.GetType();
                    _fiCurRegion = t.GetField("CurrentOnlineRegion",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_fiCurRegion == null)
                        _piCurRegion = t.GetProperty("CurrentOnlineRegion",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
                object v = _fiCurRegion != null ? _fiCurRegion.GetValue(sys)
                    : (_piCurRegion != null ? _piCurRegion.GetValue(sys, null) : null);
                return v as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Resolves LoadBalancingPeer and CloudRegion on the client type, then the three peer
        /// counters on the declared type of the peer property, including non-public members.
        /// </summary>
        private static void EnsureReflection()
        {
            if (_reflected) return;
            _reflected = true;
            try
            {
                Type lbcType = typeof(LoadBalancingClient);
                _piLbcPeer = lbcType.GetProperty("LoadBalancingPeer",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _piRegion = lbcType.GetProperty("CloudRegion",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (_piLbcPeer != null)
                {
                    Type peerType = _piLbcPeer.PropertyType;
                    _piRtt = peerType.GetProperty("RoundTripTime",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    _piRttVar = peerType.GetProperty("RoundTripTimeVariance",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    _piResent = peerType.GetProperty("ResentReliableCommands",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets rich-text support through the private m_RichText field of GUIStyle, writing 1 or 0;
        /// if the field is absent the style is left unchanged.
        /// </summary>
        private static void SetRichText(GUIStyle s, bool on)
        {
            try
            {
                FieldInfo f = typeof(GUIStyle).GetField("m_RichText",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (f != null) f.SetValue(s, on ? 1 : 0);
            }
            catch { }
        }

        private Texture2D _bg;
        private GUIStyle _styHeader, _styBody;

        /// <summary>
        /// Each style and texture is built once and only rebuilt while null; called during Repaint,
        /// when GUI.skin can be read.
        /// </summary>
        private void EnsureStyles()
        {
            if (_bg == null)
            {
                _bg = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _bg.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.6f));
                _bg.Apply();
                _bg.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_styHeader == null)
            {
                _styHeader = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _styHeader.fontSize = 16;
                _styHeader.alignment = TextAnchor.MiddleLeft;
                SetRichText(_styHeader, true);    // <color=#ffd566>47 ms</color> highlights
                _styHeader.normal.textColor = new Color(0.85f, 0.95f, 1f, 1f);
                try
                {
                    // Bold is applied the same way, as an int written to the private m_FontStyle
                    // field.
                    FieldInfo f = typeof(GUIStyle).GetField("m_FontStyle",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (f != null) f.SetValue(_styHeader, (int)FontStyle.Bold);
                }
                catch { }
            }
            if (_styBody == null)
            {
                _styBody = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _styBody.fontSize = 13;
                _styBody.alignment = TextAnchor.MiddleLeft;
                _styBody.normal.textColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            }
        }
    }
}
