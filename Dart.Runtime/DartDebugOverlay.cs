/*
 * Draws a lower-right IMGUI debug panel and drives the test-realm perf tooling from one
 * MonoBehaviour. Any caller can use the static Log, which appends a timestamped line to a capped,
 * lock-guarded list and bumps a revision counter. OnGUI calls MaybeRefreshCaches, which rebuilds
 * the body string only when that revision has moved and the state line only when the 0.2 s refresh
 * is due. Update samples DartPerfProbe every frame, writes a periodic [DartPerf] console line, and
 * handles the overlay, pause and bypass hotkeys. Visibility, styles, textures, the log and the
 * paused-component list are static, so they outlast any one instance.
 */
using System;
using System.Collections.Generic;
using Photon.Deterministic;
using UnityEngine;

namespace Dart.Runtime {
  // Information panel in the lower-right corner. Three stacked rows: a live match-state
  // line (Main Menu / In Lobby / In Game), a perf line (FPS + frame time + mode), then a
  // scrollable log of everything DART reports through Log(). The log lives off the hot
  // path and the GUIStyles cache statically so they survive across DART instances.
  internal sealed class DartDebugOverlay : MonoBehaviour {
    /// <summary>
    /// Log capacity: when a 61st line arrives, Log drops the oldest one, so the body never holds
    /// more than 60 lines.
    /// </summary>
    private const int MaxLines = 60;
    private const int FontSize = 16;
    private const int StateFontSz = 22;
    private const float OverlayW = 460f;
    private const float MarginR = 14f;
    private const float MarginB = 14f;
    private const float Pad = 8f;
    private const float StateRowH = 32f;
    private const float PerfRowH = 22f;
    private const float ScrollBarW = 16f;
    /// <summary>
    /// Minimum seconds between recomputations of the state line, so it is rebuilt at most about
    /// five times per second.
    /// </summary>
    private const float RefreshSec = 0.2f;

    /// <summary>
    /// Log and MaybeRefreshCaches both take this lock around s_lines and s_rev, so an append can
    /// never interleave with a body rebuild.
    /// </summary>
    private static readonly object s_lock = new object();
    private static readonly LinkedList<string> s_lines = new LinkedList<string>();
    private static Texture2D s_bgTex;
    private static GUIStyle s_perfStyle;
    private static GUIStyle s_pauseStyle;
    private static Vector2 s_scroll;
    /// <summary>
    /// True while the view is pinned to the newest line. Scrolling up with the wheel or the
    /// scrollbar clears it, and coming back to within 2 px of the bottom sets it again.
    /// </summary>
    private static bool s_autoFollow = true;
    private static float s_nextRefresh;
    /// <summary>
    /// s_rev counts Log appends, and s_cachedRev is the value s_cachedBody was last built from; a
    /// mismatch means the body is stale.
    /// </summary>
    private static int s_cachedRev;
    private static int s_rev;
    private static string s_cachedState = "STATE: ?";
    private static Color s_cachedStateColor = new Color(1f, 0.25f, 0.25f, 1f);
    private static string s_cachedBody = "";
    // Default OFF; persisted as a user setting.
    private static bool s_visible = false;
    /// <summary>
    /// Set on the first read of IsVisible, so the stored setting is read only once. ToggleVisible
    /// also sets it, so a later read cannot overwrite the toggled value.
    /// </summary>
    private static bool s_visibleLoaded = false;

    private const string SettingsKey = "debug_overlay";

    public static bool IsVisible {
      get {
        // If the settings read fails, the default hidden state is kept.
        if (!s_visibleLoaded) { s_visibleLoaded = true; try { s_visible = DartSettings.GetBool(SettingsKey, false); } catch {} }
        return s_visible;
      }
    }

    // Flip visibility + persist.
    public static void ToggleVisible() {
      // Reads through IsVisible rather than s_visible, so a toggle that comes before any read
      // flips the stored value and not the default.
      s_visible = !IsVisible;
      s_visibleLoaded = true;
      try { DartSettings.SetBool(SettingsKey, s_visible); } catch {}
      Log("Overlay " + (s_visible ? "SHOWN" : "HIDDEN") + " (toggle)");
    }
    // True GC.CollectionCount via reflection (net35-safe); -1 if unavailable so the GC
    // column just hides.
    private static readonly object[] s_gcArg = new object[] { 0 };
    /// <summary>
    /// Resolved once by GcCount. If it is still null after probing, the method was not found and
    /// GcCount returns -1 from then on.
    /// </summary>
    private static System.Reflection.MethodInfo s_gcCountMi;
    private static bool s_gcProbed;
    /// <summary>
    /// Collection count at the previous [DartPerf] line. It stays -1 until the first sample, so the
    /// first delta is reported as +0.
    /// </summary>
    private int _lastGc = -1;
    /// <summary>
    /// Unscaled time at which the next [DartPerf] line is due. Starting at 0 makes the first Update
    /// in the test realm emit a line at once.
    /// </summary>
    private float _perfLogNext;

    /// <summary>
    /// Panel height is 45% of the screen, raised to at least 380 and then capped at screen height
    /// minus 60, so the cap wins. A 1080 px screen gives 486, a 720 px screen gives 324 raised to
    /// 380, and a 400 px screen gives 340.
    /// </summary>
    private static float CurrentHeight() {
      float maxH = Screen.height - 60f;
      float want = Screen.height * 0.45f;
      if (want < 380f) want = 380f;
      if (want > maxH) want = maxH;
      return want;
    }
    /// <summary>
    /// Calls GC.CollectionCount for generation 0 (the boxed 0 in s_gcArg) through cached
    /// reflection. Any lookup or invoke failure returns -1, which Update prints as "GC n/a".
    /// </summary>
    private static int GcCount() {
      if (!s_gcProbed) {
        s_gcProbed = true;
        try { s_gcCountMi = typeof(System.GC).GetMethod("CollectionCount", new Type[] { typeof(int) }); } catch {}
      }
      if (s_gcCountMi == null) return -1;
      try { return (int)s_gcCountMi.Invoke(null, s_gcArg); } catch { return -1; }
    }

    private bool _spikeDiagInstalled = false;
    // A/B toggle: pause every DART component on this object with Ctrl+Shift+F9 (test realm
    // only). Re-enables exactly the components WE disabled.
    public static bool DartPaused { get; private set; }
    /// <summary>
    /// Holds exactly the components TogglePauseAll disabled, so resuming never enables a component
    /// that was already off.
    /// </summary>
    private static readonly List<MonoBehaviour> s_pausedComps = new List<MonoBehaviour>();
    /// <summary>
    /// Runs from Update but does its work once per instance. The flag is set before the realm
    /// check, so outside the test realm every later call also returns early. In the test realm it
    /// adds the two fence components if they are missing, turns on spike logging, then tries to
    /// hook the log counter and reports both states to the console.
    /// </summary>
    private void InstallSpikeDiag() {
      if (_spikeDiagInstalled) return;
      _spikeDiagInstalled = true;
      // Spike attribution is profiling scaffolding, installed only in the test realm.
      if (!DartBuildInfo.IsTestRealm) return;
      bool hooked;
      try {
        var go = base.gameObject;
        if (go.GetComponent<DartFenceStart>() == null) go.AddComponent<DartFenceStart>();
        if (go.GetComponent<DartFenceEnd>() == null) go.AddComponent<DartFenceEnd>();
        DartPerfProbe.SpikeLogEnabled = true;
      } catch (Exception ex) { Debug.LogWarning("[DartDebugOverlay] spike diag install: " + ex.Message); }
      hooked = false;
      try { DartPerfProbe.HookLogCounter(); hooked = DartPerfProbe.LogHookOk; } catch (Exception lex) { Console.WriteLine("[DartPerf] log counter unavailable: " + lex.Message); }
      Console.WriteLine("[DartPerf] spike attribution " + (DartPerfProbe.SpikeLogEnabled ? "ON" : "OFF") + " (logCounter=" + hooked + "): frames >= 8 ms and >= 3.5x avg are logged as [DartSpike]. Ctrl+Shift+F9 pauses/resumes every DART component (A/B).");
    }
    /// <summary>
    /// Pausing disables every enabled MonoBehaviour on this GameObject and remembers each one. It
    /// skips this overlay, which must keep running to read the resume key, plus the fence markers
    /// and DartPadInputTicker. A component whose enabled setter throws is skipped and not
    /// remembered. Resuming re-enables the remembered components that still exist and counts them.
    /// </summary>
    private void TogglePauseAll() {
      try {
        if (!DartPaused) {
          s_pausedComps.Clear();
          var comps = gameObject.GetComponents<MonoBehaviour>();
          for (int i = 0; i < comps.Length; i++) {
            var c = comps[i];
            if (c == null || c == this) continue;
            if (!c.enabled) continue;
            if (c is DartFenceStart || c is DartFenceEnd) continue;   // diag markers, never part of paused A/B
            if (c is DartPadInputTicker) continue;                    // controller infra, deliberately NOT paused here
            try {
              c.enabled = false;
              s_pausedComps.Add(c);
            } catch {}
          }
          DartPaused = true;
          Console.WriteLine("[DartPerf] *** DART PAUSED: " + s_pausedComps.Count + " components disabled (Ctrl+Shift+F9 resumes). Compare [DartSpike] lines from here on. ***");
        } else {
          int back = 0;
          for (int i = 0; i < s_pausedComps.Count; i++) {
            // Unity's null check skips components that were destroyed while paused.
            try { if (s_pausedComps[i] != null) { s_pausedComps[i].enabled = true; back++; } } catch {}
          }
          s_pausedComps.Clear();
          DartPaused = false;
          Console.WriteLine("[DartPerf] *** DART RESUMED: " + back + " components re-enabled. ***");
        }
      } catch (Exception ex) { Debug.LogWarning("[DartDebugOverlay] pause toggle: " + ex.Message); }
    }
    private void Update() {
      InstallSpikeDiag();
      // Sample the live frame-time window every frame, off the OnGUI path, so the
      // avg/spikes numbers update identically whether the overlay is visible or not.
      try { DartPerfProbe.Sample(); } catch {}
      // Test realm: every 10 s emit a compact [DartPerf] line (summary + breakdown +
      // GC delta + window stats) directly to the game log.
      try {
        if (DartBuildInfo.IsTestRealm && Time.unscaledTime >= _perfLogNext) {
          // Window length in seconds since the previous line: 10 on the first emission, otherwise
          // now minus the previous emission time. A line at 100 sets _perfLogNext to 110, so
          // emitting at 110.3 gives 10.3.
          float wsec = _perfLogNext > 0 ? (Time.unscaledTime - (_perfLogNext - 10f)) : 10f;
          _perfLogNext = Time.unscaledTime + 10f;
          int gc = GcCount(); string gcs;
          // Reports the delta since the last line; counts of 40 and then 43 print "GC +3".
          if (gc >= 0) { gcs = "GC +" + ((_lastGc >= 0) ? (gc - _lastGc) : 0); _lastGc = gc; } else { gcs = "GC n/a"; }
          Console.WriteLine("[DartPerf] " + DartPerfProbe.Summary() + "  | " + DartPerfProbe.WindowBreakdown(wsec) + "  | " + gcs + "  | " + DartPerfProbe.WindowStats(wsec) + (DartPaused ? "  | DART PAUSED" : ""));
        }
        // Test realm only: Ctrl+Shift+F9 pauses/resumes every DART component (A/B).
        if (DartBuildInfo.IsTestRealm &&
            (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) &&
            (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) &&
            Input.GetKeyDown(KeyCode.F9)) {
          TogglePauseAll();
        }
      } catch {}
      try {
        if (DartKeyBinds.IsBindDownIgnorePanel(DartKeyBinds.Bind_ToggleDebug))
          ToggleVisible();
        // Ctrl+F10 while the overlay is shown toggles the perf bypass.
        if (IsVisible &&
            (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) &&
            Input.GetKeyDown(KeyCode.F10)) {
          DartPerfProbe.ToggleBypass();
        }
      } catch {}
    }

    /// <summary>
    /// Null or empty messages are dropped without touching the revision. Messages over 160 chars
    /// are cut to 157 plus "..." (160 in total) before the HH:mm:ss prefix and two spaces are
    /// added.
    /// </summary>
    public static void Log(string msg) {
      if (string.IsNullOrEmpty(msg)) return;
      if (msg.Length > 160) msg = msg.Substring(0, 157) + "...";
      string line = DateTime.Now.ToString("HH:mm:ss") + "  " + msg;
      lock (s_lock) {
        s_lines.AddLast(line);
        while (s_lines.Count > MaxLines) s_lines.RemoveFirst();
        // Bumping the revision makes the next OnGUI rebuild s_cachedBody.
        s_rev++;
      }
    }

    /// <summary>
    /// The pause indicator is drawn only on Repaint events. After it, the panel returns early
    /// unless it is shown.
    /// </summary>
    private void OnGUI() {
      // Edit-mode banner: drawn independently of the overlay's own visibility.
      try { DartOverlayLayout.DrawEditBanner(); } catch {}
      // Pause indicator: visible whenever DART is paused (independent of whether the
      // overlay is open), so the A/B state is unmistakable.
      if (DartPaused && Event.current != null && Event.current.type == EventType.Repaint) {
        try {
          if (s_pauseStyle == null) s_pauseStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
          var pr = new Rect(Screen.width * 0.5f - 260f, 8f, 520f, 34f);
          Color pb = GUI.color;
          GUI.color = new Color(0.6f, 0f, 0f, 0.85f);
          GUI.DrawTexture(pr, Texture2D.whiteTexture);
          GUI.color = pb;
          s_pauseStyle.normal.textColor = Color.white;
          GUI.Label(pr, "DART PAUSED (perf A/B)  -  Ctrl+Shift+F9 to resume", s_pauseStyle);
        } catch {}
      }
      if (!s_visible) return;
      try {
        EnsureBg();
        MaybeRefreshCaches();
        float panelH = CurrentHeight();
        // Anchored to the right and bottom margins. Both coordinates are clamped at zero, so a
        // panel larger than the screen pins to the top-left edge.
        float x = Screen.width - OverlayW - MarginR;
        float y = Screen.height - panelH - MarginB;
        if (x < 0) x = 0;
        if (y < 0) y = 0;
        var rect = new Rect(x, y, OverlayW, panelH);
        // Edit-mode drag/clamp is handled by the layout helper.
        rect = DartOverlayLayout.BeginOverlay("debug", rect, "Debug");
        GUI.DrawTexture(rect, s_bgTex, ScaleMode.StretchToFill);
        // The shared skin label's font size and alignment, and the content colour, are saved here
        // and restored after the body, because the rows below change GUI.skin.label in place.
        int prevFont = (GUI.skin != null && GUI.skin.label != null) ? GUI.skin.label.fontSize : 12;
        TextAnchor prevAlign = (GUI.skin != null && GUI.skin.label != null) ? GUI.skin.label.alignment : TextAnchor.UpperLeft;
        Color prevColor = GUI.contentColor;
        // Row 1: live match state.
        if (GUI.skin != null && GUI.skin.label != null) {
          GUI.skin.label.fontSize = StateFontSz;
          GUI.skin.label.alignment = TextAnchor.MiddleLeft;
        }
        GUI.contentColor = s_cachedStateColor;
        GUI.Label(new Rect(rect.x + Pad, rect.y + Pad, rect.width - ScrollBarW, StateRowH), s_cachedState);
        // Row 2: FPS / frame-time / mode.
        string perf = "";
        try { perf = DartPerfProbe.Summary(); } catch {}
        if (s_perfStyle == null) {
          // Built once, from the label style as it stands on the first draw. The copy keeps its
          // own 14 pt size however the shared label is changed later.
          s_perfStyle = new GUIStyle((GUI.skin != null && GUI.skin.label != null) ? GUI.skin.label : GUIStyle.none);
          s_perfStyle.fontSize = 14;
          s_perfStyle.alignment = TextAnchor.MiddleLeft;
          s_perfStyle.normal.textColor = Color.white;
        }
        // Orange while DartPerfProbe.BypassAll is on, green otherwise.
        GUI.contentColor = DartPerfProbe.BypassAll ? new Color(1f, 0.6f, 0.2f, 1f) : new Color(0.45f, 1f, 0.45f, 1f);
        GUI.Label(new Rect(rect.x + Pad, rect.y + Pad + StateRowH + 4f, rect.width - ScrollBarW, PerfRowH), perf, s_perfStyle);
        GUI.contentColor = Color.white;
        if (GUI.skin != null && GUI.skin.label != null) {
          GUI.skin.label.fontSize = FontSize;
          GUI.skin.label.alignment = TextAnchor.UpperLeft;
        }
        GUI.contentColor = Color.white;
        // Scrollable log body, below the two header rows.
        float topRow = rect.y + Pad + StateRowH + PerfRowH + Pad;
        float bodyH = rect.height - (topRow - rect.y) - Pad;
        var bodyRect = new Rect(rect.x + Pad, topRow, rect.width - ScrollBarW, bodyH);
        float lineH = 20f;
        int nLines = 1;
        // Content height is the larger of the newline count at a fixed 20 px per line, plus 4 (so 60
        // log lines give 1204 px), and the wrapped height the label style measures at the viewport width.
        for (int i = 0; i < s_cachedBody.Length; i++) if (s_cachedBody[i] == '\n') nLines++;
        float contentH = nLines * lineH + 4f;
        if (GUI.skin != null && GUI.skin.label != null)
          contentH = Mathf.Max(contentH, GUI.skin.label.CalcHeight(new GUIContent(s_cachedBody), bodyRect.width - ScrollBarW - 2f) + 4f);
        var ev = Event.current;
        // Wheel scrolling over the body moves 30 px per wheel unit and clamps to the scrollable
        // range. It re-pins auto-follow only within 2 px of the bottom, and it consumes the event
        // so nothing underneath scrolls as well.
        if (ev != null && ev.type == EventType.ScrollWheel && bodyRect.Contains(ev.mousePosition)) {
          s_scroll.y += ev.delta.y * lineH * 1.5f;
          float maxS = Mathf.Max(0f, contentH - bodyH);
          s_scroll.y = Mathf.Clamp(s_scroll.y, 0f, maxS);
          s_autoFollow = (s_scroll.y >= maxS - 2f);
          ev.Use();
        }
        // While following, the view snaps to the bottom so new lines stay visible; 1204 px of
        // content in a 408 px body gives an offset of 796.
        if (s_autoFollow) s_scroll.y = Mathf.Max(0f, contentH - bodyH);
        float maxScroll = Mathf.Max(0f, contentH - bodyH);
        // The scrollbar appears only when the content overflows. A drag that moves it by more than
        // 0.01 px updates the offset and the follow state in the same way the wheel does.
        if (maxScroll > 0f) {
          float nv = GUI.VerticalScrollbar(new Rect(bodyRect.xMax - ScrollBarW, bodyRect.y, ScrollBarW, bodyRect.height),
                                           s_scroll.y, bodyH, 0f, contentH);
          if (Mathf.Abs(nv - s_scroll.y) > 0.01f) {
            s_scroll.y = Mathf.Clamp(nv, 0f, maxScroll);
            s_autoFollow = (s_scroll.y >= maxScroll - 2f);
          }
        }
        // The group clips the label, which is drawn at minus the scroll offset inside it, so only
        // the visible slice of the cached body shows.
        var viewport = new Rect(bodyRect.x, bodyRect.y, bodyRect.width - ScrollBarW - 2f, bodyRect.height);
        GUI.BeginGroup(viewport, GUIContent.none, GUIStyle.none);
        GUI.Label(new Rect(0f, -s_scroll.y, viewport.width, contentH), s_cachedBody);
        GUI.EndGroup();
        GUI.contentColor = prevColor;
        if (GUI.skin != null && GUI.skin.label != null) {
          GUI.skin.label.fontSize = prevFont;
          GUI.skin.label.alignment = prevAlign;
        }
        DartOverlayLayout.EndOverlay();
      } catch { /* keep overlay alive */ }
    }

    // Rebuild the cached display strings at most ~5 Hz, and only when the
    // underlying state/log actually changed since the last build. This keeps the
    // per-frame string allocations off the GC.
    private static void MaybeRefreshCaches() {
      // Two independent triggers: the due timer refreshes only the state line, and a revision
      // change rebuilds only the body. With neither, nothing is allocated.
      bool due = Time.unscaledTime >= s_nextRefresh;
      bool changed = s_cachedRev != s_rev;
      if (!due && !changed) return;
      if (due) {
        s_nextRefresh = Time.unscaledTime + RefreshSec;
        s_cachedState = ComputeState(out s_cachedStateColor);
      }
      if (changed) {
        lock (s_lock) {
          // Capacity assumes about 40 chars per line. Lines are joined with newlines and none
          // follows the last, which OnGUI's line count relies on.
          var sb = new System.Text.StringBuilder(s_lines.Count * 40);
          bool first = true;
          foreach (var l in s_lines) { if (!first) sb.Append('\n'); sb.Append(l); first = false; }
          s_cachedBody = sb.ToString();
          s_cachedRev = s_rev;
        }
      }
    }

    // Main Menu vs In Lobby vs In Game:
    //   In Game   = a stage is loaded.
    //   In Lobby  = in a Photon room (room id appended when known).
    //   Main Menu = neither.
    private static string ComputeState(out Color color) {
      // Every branch returns this same red colour; only the text varies.
      color = new Color(1f, 0.25f, 0.25f, 1f);
      try {
        // A loaded stage wins over room membership, so a match inside a room reads INGAME.
        if (DartBridge.IsStageLoaded()) return "STATE: INGAME";
        if (DartBridge.IsInPhotonRoom()) {
          string rid = null;
          // If the room id can't be read, the plain lobby text is used.
          try { rid = DartBridge.TryGetCurrentRoomID(); } catch {}
          return string.IsNullOrEmpty(rid) ? "STATE: IN LOBBY" : "STATE: IN LOBBY  " + rid;
        }
        return "STATE: MAIN MENU";
      } catch { return "STATE: ?"; }
    }

    /// <summary>
    /// A 1x1 translucent black pixel that is stretched over the panel. HideAndDontSave keeps it out
    /// of the hierarchy and stops it being unloaded as an unused asset, so it is built once per
    /// process.
    /// </summary>
    private static void EnsureBg() {
      if (s_bgTex != null) return;
      s_bgTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
      s_bgTex.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.82f));
      s_bgTex.Apply();
      s_bgTex.hideFlags = HideFlags.HideAndDontSave;
    }
  }
}
