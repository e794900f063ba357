/*
 * Seeds DART's settings once at load and runs the desync watchdog. SeedOnLaunch compares the
 * stored defaults version with Version to decide whether ApplyAll overwrites values or only fills
 * in missing ones. It then applies presets on a first run and runs the sentinel-gated one-time
 * resets, and only after that records the version and flushes. DartDesyncWatchdog polls the
 * Quantum session and turns stall duration into a readable health status. It logs each entry into
 * Desync to DartDebugOverlay and draws a banner.
 */
namespace Dart.Runtime {
  using System;
  using System.Diagnostics;
  using UnityEngine;
  // Seed DART's defaults into DartSettings at plugin load. When the stored defaults
  // version is older than Version, the defaults are re-applied once with overwrite;
  // otherwise missing keys are seeded only. A first run additionally applies the
  // "DART" presets, and a set of one-time sentinel-gated resets follows.
  internal static class DartDefaults {
    /// <summary>
    /// Raising this makes every install with a lower stored version re-apply all defaults, with
    /// overwrite, on its next launch.
    /// </summary>
    public const int Version = 9;
    private const string K_DefaultsVersion = "dart_defaults_version";

    public static void SeedOnLaunch() {
      int stored = 0;
      // A missing or unparsable value leaves stored at 0, which is treated as a first run.
      try { int.TryParse(DartSettings.GetString(K_DefaultsVersion, "0"), out stored); } catch {}
      // With Version 9, a stored 7 is an upgrade but not a first run, so ApplyAll overwrites and
      // the presets are skipped. A stored 9 only seeds missing keys, and a stored 0 overwrites and
      // applies the presets. A stored value above 9 counts as neither and is never rewritten.
      bool upgrade = stored < Version;
      bool firstRun = (stored == 0);
      // ApplyAll runs before the presets, so any key a preset sets overrides the plain default.
      // The one-time resets below run after both and override them.
      ApplyAll(upgrade);
      if (firstRun) {
        // First run: apply the "DART" gameplay and visual presets.
        try { DartPresets.Apply("DART"); } catch (Exception ex) { UnityEngine.Debug.LogWarning("[Dart.Runtime] DART preset seed failed: " + ex.Message); }
        try { DartVisualPresets.Apply("DART"); } catch (Exception ex) { UnityEngine.Debug.LogWarning("[Dart.Runtime] DART visual preset seed failed: " + ex.Message); }
      }
      // One-time reset of the render scale to the game default (sentinel-gated).
      try {
        // GetString with a null default tells an absent sentinel apart from a stored one. Once the
        // sentinel is written as "1", this block never runs again, even on later upgrades.
        if (DartSettings.GetString("dart_rs_reset_v1", null) == null) {
          DartSettings.SetString("opt_render_scale", "100");
          DartSettings.SetString("dart_rs_reset_v1", "1");
        }
      } catch {}
      // One-time: "Hide Other Players' Move Prompts" OFF, then respect the player's choice.
      try {
        if (DartSettings.GetString("dart_hideprompts_off_v1", null) == null) {
          DartSettings.SetBool("vis_hide_prompts", false);
          DartSettings.SetString("dart_hideprompts_off_v1", "1");
        }
      } catch {}
      // One-time: menu camera effect OFF by default.
      try {
        if (DartSettings.GetString("dart_cinemenucam_off_v1", null) == null) {
          DartSettings.SetBool("vis_cine_menucam", false);
          DartSettings.SetString("dart_cinemenucam_off_v1", "1");
        }
      } catch {}
      // One-time: outline-on-top pass OFF by default.
      try {
        if (DartSettings.GetString("dart_customoutlines_off_v1", null) == null) {
          DartSettings.SetBool("vis_outline_ontop", false);
          DartSettings.SetString("dart_customoutlines_off_v1", "1");
        }
      } catch {}
      // One-time: Auto Ready flags reset to false.
      try {
        if (DartSettings.GetString("dart_qol_autoready_off_v1", null) == null) {
          DartSettings.SetBool("auto_ready", false);
          DartSettings.SetBool("qol_auto_ready", false);
          DartSettings.SetString("dart_qol_autoready_off_v1", "1");
        }
      } catch {}
      // Written last, after the presets and resets, and only on an upgrade.
      if (upgrade) { try { DartSettings.SetString(K_DefaultsVersion, Version.ToString()); } catch {} }
      // One flush per launch, not per key.
      try { DartSettings.Flush(); } catch {}
    }

    /// <summary>
    /// With force, every listed bool is overwritten; without it, only absent keys are set. The two
    /// string keys at the end are seeded only when missing, whatever force is. It ends with its own
    /// flush, so any caller of it also persists the changes.
    /// </summary>
    public static void ApplyAll(bool force) {
      Set("opt_uncap_fps", true, force);
      Set("ss_restore_boxes", true, force);
      Set("ss_restore_gates", true, force);
      Set("DART_NET_PureRollback", true, force);
      Set("vis_no_others_trails", true, force);
      // Other players' move prompts visible by default.
      Set("vis_hide_prompts", false, force);
      Set("vis_cine_menucam", false, force);
      Set("vis_sd_solid", true, force);
      Set("vis_outline_ontop", false, force);
      Set("vis_simple_tiles", false, force);
      // Custom Tiles: every group on by default.
      for (int gi = 0; gi < 7; gi++)
        Set(DartCustomTiles.GroupEnableKeys[gi], true, force);
      Set("vis_sb_hitbox", true, force);
      Set("vis_grapple_self_on", true, force);
      Set("snd_self_scope", true, force);
      Set("auto_ready", false, force);
      Set("qol_auto_ready", false, force);
      // HUD: the minimal set is on by default; the information-rich items default OFF.
      Set("DART_HUD_ShowFps", true, force);
      Set("DART_HUD_ShowInput", true, force);
      Set("DART_HUD_ShowSlot", true, force);
      Set("DART_HUD_ShowStage", false, force);
      Set("DART_HUD_ShowStats", false, force);
      Set("DART_HUD_ShowVersion", false, force);
      Set("DART_HUD_ShowQueue", false, force);
      Set("DART_HUD_ShowNetStats", false, force);
      Set("DART_HUD_ShowSetScore", false, force);
      Set("DART_HUD_ShowLobby", false, force);
      Set("DART_HUD_ShowPb", false, force);
      Set("DART_HUD_ShowRollback", false, force);
      Set("practice_show_timer", true, force);
      Set("practice_show_bottom_hud", false, force);
      Set("practice_show_player_hud", true, force);
      Set("iv_bg", false, force);
      Set("iv_margins", false, force);
      // Seeded only when absent, even when force is true.
      DartSettings.SetStringIfMissing("DART.savestate.unlocked", "2");
      // Render scale: 100 = game default. Seeding-only, never overwrites a player's choice.
      DartSettings.SetStringIfMissing("opt_render_scale", "100");
      try { DartSettings.Flush(); } catch {}
    }

    // Seed-if-missing by default; force overwrites.
    private static void Set(string key, bool value, bool force) {
      if (force) DartSettings.SetBool(key, value);
      else DartSettings.SetBoolIfMissing(key, value);
    }
  }

  // Desync watchdog: a prominent red banner when a match stalls.
  // Polls DeterministicSession.IsStalling every 0.25 s while an online session exists
  // and folds it into one green/amber/red status; a stall lasting StallDesyncSec or
  // longer is reported as a desync, logged once to the debug overlay and shown as a banner.
  internal sealed class DartDesyncWatchdog : MonoBehaviour {
    /// <summary>
    /// Ok when idle or healthy, Warn while a stall is shorter than StallDesyncSec, and Desync once
    /// the stall reaches it.
    /// </summary>
    public enum Health { Ok, Warn, Desync }
    /// <summary>
    /// Set to the first instance that runs Awake; later instances remove themselves.
    /// </summary>
    public static DartDesyncWatchdog Instance { get; private set; }
    public static bool Enabled { get; private set; } = true;
    public static Health Status { get; private set; } = Health.Ok;
    /// <summary>
    /// Human-readable form of Status, rewritten on every poll and when the watchdog is disabled.
    /// </summary>
    public static string StatusText { get; private set; } = "—";
    private const string K_Enabled = "dart_rb_watchdog";
    private const float StallDesyncSec = 2f;   // IsStalling for this long => "desync" alert

    private float _pollNext;
    /// <summary>
    /// Unscaled time until which the banner stays up after entering Desync, even if the stall has
    /// already cleared.
    /// </summary>
    private float _alertUntil;
    private Health _lastStatus = Health.Ok;
    /// <summary>
    /// Unscaled time at which the current unbroken stall was first seen; -1 when not stalling.
    /// </summary>
    private float _stallStart = -1f;
    private GUIStyle _bannerSty;
    private Texture2D _bannerBg;

    /// <summary>
    /// Persists the choice and logs the change to the overlay. Turning it off forces an Ok status
    /// with "off" text, so readers don't keep a stale alert.
    /// </summary>
    public static void SetEnabled(bool on) { Enabled = on; try { DartSettings.SetBool(K_Enabled, on); } catch {} if (!on) { Status = Health.Ok; StatusText = "off"; } try { DartDebugOverlay.Log("Desync watchdog " + (on ? "ON" : "OFF")); } catch {} }
    public static void Toggle() { SetEnabled(!Enabled); }

    private void Awake() {
      // Destroy(this) removes only the duplicate component, not its GameObject.
      if (Instance != null && Instance != this) { Destroy(this); return; }
      Instance = this;
      // Defaults to on when nothing is stored or the read fails.
      try { Enabled = DartSettings.GetBool(K_Enabled, true); } catch {}
    }

    private void Update() {
      // While disabled, the status is reset every frame and no polling happens.
      if (!Enabled) { Status = Health.Ok; StatusText = "off"; return; }
      float now = Time.unscaledTime;
      if (now < _pollNext) return;
      // Polls at most every 0.25 s of unscaled time, so the timing does not depend on
      // Time.timeScale.
      _pollNext = now + 0.25f;

      bool online = false, stalling = false;
      try {
        QuantumRunner qr = QuantumRunner.Default;
        var sess = qr != null ? qr.Session : null;
        // Having a session on QuantumRunner.Default counts as online; any throw counts as offline.
        if (sess != null) { online = true; stalling = sess.IsStalling; }
      } catch { online = false; }

      // Leaving the match clears the stall timer and the last status, so the next desync is logged
      // again.
      if (!online) { _stallStart = -1f; Status = Health.Ok; StatusText = "idle (no online match)"; _lastStatus = Health.Ok; return; }

      if (stalling) { if (_stallStart < 0f) _stallStart = now; } else _stallStart = -1f;
      // If stalling is first seen at 10.0, the 11.75 poll gives a stallFor of 1.75 (Warn) and the
      // 12.0 poll gives 2.0 (Desync).
      float stallFor = _stallStart >= 0f ? now - _stallStart : 0f;

      if (stallFor >= StallDesyncSec) { Status = Health.Desync; StatusText = "DESYNC / stall " + stallFor.ToString("0.0") + "s"; }
      else if (stalling) { Status = Health.Warn; StatusText = "stalling…"; }
      else { Status = Health.Ok; StatusText = "healthy"; }

      // On the transition into Desync, show the banner for at least 5 s and log a line
      // to the overlay so there is a record in-game.
      if (Status == Health.Desync && _lastStatus != Health.Desync) {
        // If a stall enters Desync at 12.0 and clears at 12.5, the banner still shows until 17.0.
        _alertUntil = now + 5f;
        try { DartDebugOverlay.Log("[Watchdog] " + StatusText); } catch {}
      }
      // Remembering the status makes the log line fire once per entry into Desync instead of on
      // every poll.
      _lastStatus = Status;
    }

    private void OnGUI() {
      if (!Enabled) return;
      // The banner shows while in Desync or during the 5 s hold after entering it.
      if (Status != Health.Desync && Time.unscaledTime >= _alertUntil) return;
      Event e = Event.current; if (e == null || e.type != EventType.Repaint) return;
      EnsureStyles();
      float w = 440f, h = 40f;
      // Centred horizontally, 70 px from the top.
      var rect = new Rect((Screen.width - w) * 0.5f, 70f, w, h);
      GUI.DrawTexture(rect, _bannerBg);
      GUI.Label(rect, "⚠  DESYNC / NETCODE STALL DETECTED", _bannerSty);
    }

    /// <summary>
    /// Built lazily on the first draw, since GUI.skin can only be used inside OnGUI.
    /// </summary>
    private void EnsureStyles() {
      if (_bannerBg == null) {
        _bannerBg = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        _bannerBg.SetPixel(0, 0, new Color(0.7f, 0.1f, 0.1f, 0.85f));
        _bannerBg.Apply();
        _bannerBg.hideFlags = HideFlags.HideAndDontSave;
      }
      if (_bannerSty == null) {
        _bannerSty = new GUIStyle(GUI.skin != null ? GUI.skin.label : null) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
        _bannerSty.normal.textColor = Color.white;
        // Bold is set through the non-public m_FontStyle field when it exists. If it doesn't, or
        // setting it fails, the banner keeps the normal weight.
        try { var fp = typeof(GUIStyle).GetField("m_FontStyle", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance); if (fp != null) fp.SetValue(_bannerSty, (int)FontStyle.Bold); } catch {}
      }
    }
  }
}
