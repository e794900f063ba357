/*
 * Each frame Update reads the rollback-mode flag, which is treated as off when
 * DartPerfProbe.BypassAll is set. When the flag is off, every tracked view gets its native values
 * back and tracking is dropped. When it is on and a stage is loaded, a rescan runs under
 * DartDirector's heavy-work gate every 300 seconds. A rescan is also due at once after the mode
 * turns on, after a scene load or after a character spawns. A rescan picks EntityViews outside the
 * local player's root whose skinned mesh has at least 80 bones, captures each one's native values
 * on first sight, and then applies faster correction and wider teleport distances. The keys of
 * _managed decide which views are restored later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dart.Runtime {
  /// <summary>Smooths remote character views: while the mode is on, EntityView error correction runs faster (rate scaled down with a floor) and teleport distances are widened. Native values are captured per view and restored when the mode turns off or the component is disabled.</summary>
  internal sealed class DartViewSmoothing : MonoBehaviour {
    /// <summary>
    /// Captures every correction field, including the blend ranges and minimum correction, which
    /// ApplySmooth never changes; RestoreAll writes all of them back.
    /// </summary>
    private struct Orig {
      public float RateMin, RateMax;
      public float PosBlendStart, PosBlendEnd, RotBlendStart, RotBlendEnd;
      public float PosMinCorr, PosTele, RotTele;
    }
    private readonly Dictionary<EntityView, Orig> _managed = new Dictionary<EntityView, Orig>();
    /// <summary>
    /// Zero means a rescan is due on the next Update that gets the heavy-work slot.
    /// </summary>
    private float _nextRescan;
    private const float RescanSec = 300f;
    /// <summary>
    /// A skinned mesh needs at least this many bones for its view to count as a character.
    /// </summary>
    private const int CharBoneMin = 80;
    // Keep native min/max values when present; use fallbacks only for native-zero views.
    private const float TeleMul = 2.5f;
    /// <summary>
    /// Example: a native RateMax of 0.5 becomes max(0.5×0.8, 0.06) = 0.4.
    /// </summary>
    private const float RateMul = 0.8f;
    private const float RateFloor = 0.06f;
    /// <summary>
    /// Tracks the mode on the previous frame, so turning it on can be detected.
    /// </summary>
    private bool _wasOn;

    private bool _sub;
    private bool _evtSubscribed;
    /// <summary>
    /// Forces a rescan, so a newly spawned character is smoothed without waiting out RescanSec.
    /// </summary>
    private void OnCharacterSpawn() { _nextRescan = 0f; }
    private void OnEnable() {
      try { SceneManager.sceneLoaded += OnScene; _sub = true; } catch {}
    }
    /// <summary>
    /// Restores the views even when the mode is still on, so the native values are back once the
    /// component stops running.
    /// </summary>
    private void OnDisable() {
      if (_sub) { try { SceneManager.sceneLoaded -= OnScene; } catch {} _sub = false; }
      RestoreAll();
      _nextRescan = 0f;
    }
    /// <summary>
    /// Writes native values back to surviving views and drops tracking; the next rescan captures
    /// the views of the new scene.
    /// </summary>
    private void OnScene(Scene s, LoadSceneMode m) {
      RestoreAll();
      _nextRescan = 0f;
    }

    private void Update() {
      try {
        // An exception while reading the flag leaves it false, so the mode is treated as off.
        bool enabled = false; try { enabled = DartRollbackMode.Enabled; } catch {}
        if (DartPerfProbe.BypassAll) enabled = false;
        if (!enabled) {
          if (_managed.Count > 0) RestoreAll();
          _wasOn = false;
          return;
        }
        // When the mode turns on, this schedules an immediate rescan instead of waiting for the
        // old deadline.
        if (!_wasOn) { _wasOn = true; _nextRescan = 0f; }
        if (!DartBridge.IsStageLoaded()) return;
        // Subscribe returns whether it succeeded, so a failed attempt is tried again on every
        // frame until it works.
        if (!_evtSubscribed) _evtSubscribed = DartCharacterEvents.Subscribe(this, OnCharacterSpawn);
        // A failed TryBeginHeavy leaves _nextRescan unchanged, so the rescan is retried next frame.
        if (Time.unscaledTime >= _nextRescan && DartDirector.TryBeginHeavy("ViewSmooth")) {
          // The next deadline is set before the scan runs.
          _nextRescan = Time.unscaledTime + RescanSec;
          Rescan();
          DartDirector.EndHeavy();
        }
      } catch {}
    }

    /// <summary>
    /// Returns without doing anything while no local root is found, so nothing is smoothed until
    /// the player exists.
    /// </summary>
    private void Rescan() {
      Transform self = null;
      try { self = DartOutlineTuner.FindSelfRoot(); } catch {}
      if (self == null) return;
      EntityView[] all;
      try { all = UnityEngine.Object.FindObjectsOfType<EntityView>(); } catch { return; }
      if (all == null) return;
      // Destroyed views are collected first and removed afterwards, because removing keys while
      // enumerating a Dictionary throws. Unity's == null is true for destroyed objects.
      _scratch.Clear();
      // remove dead views from tracking
      foreach (KeyValuePair<EntityView, Orig> kv in _managed) {
        if (kv.Key == null) _scratch.Add(kv.Key);
      }
      for (int i = 0; i < _scratch.Count; i++) _managed.Remove(_scratch[i]);
      for (int i = 0; i < all.Length; i++) {
        EntityView v = all[i];
        if (v == null) continue;
        Transform t = v.transform;
        // Skips the local player's own view, so only remote characters are changed.
        if (IsUnder(t, self)) continue;
        if (!LooksLikeCharacter(t)) continue;
        Orig o;
        // Captures only on first sight. Capturing again after ApplySmooth would record the
        // smoothed values as native, and a restore would then keep them.
        if (!_managed.TryGetValue(v, out o)) { o = Capture(v); _managed[v] = o; }
        ApplySmooth(v, o);
      }
      // Logs once per component lifetime; only the first tracked view's values are printed,
      // because of the break.
      if (!_loggedDefaults && _managed.Count > 0) {
        _loggedDefaults = true;
        foreach (KeyValuePair<EntityView, Orig> kv in _managed) {
          Orig o = kv.Value;
          Debug.Log("[DartViewSmoothing] native EntityView error-correction: RateMin=" + o.RateMin.ToString("0.####") + " RateMax=" + o.RateMax.ToString("0.####")
            + " PosBlend=[" + o.PosBlendStart.ToString("0.####") + "," + o.PosBlendEnd.ToString("0.####") + "]"
            + " RotBlend=[" + o.RotBlendStart.ToString("0.####") + "," + o.RotBlendEnd.ToString("0.####") + "]"
            + " PosMinCorr=" + o.PosMinCorr.ToString("0.####") + " PosTele=" + o.PosTele.ToString("0.###") + " RotTele=" + o.RotTele.ToString("0.###"));
          break;
        }
        Debug.Log("[DartViewSmoothing] smoothing " + _managed.Count + " remote character view(s).");
      }
    }
    private readonly List<EntityView> _scratch = new List<EntityView>();

    private static Orig Capture(EntityView v) {
      Orig o = new Orig();
      o.RateMin = v.ErrorCorrectionRateMin; o.RateMax = v.ErrorCorrectionRateMax;
      o.PosBlendStart = v.ErrorPositionBlendStart; o.PosBlendEnd = v.ErrorPositionBlendEnd;
      o.RotBlendStart = v.ErrorRotationBlendStart; o.RotBlendEnd = v.ErrorRotationBlendEnd;
      o.PosMinCorr = v.ErrorPositionMinCorrection; o.PosTele = v.ErrorPositionTeleportDistance; o.RotTele = v.ErrorRotationTeleportDistance;
      return o;
    }
    private static void ApplySmooth(EntityView v, Orig o) {
      try {
        // When the native RateMax is 0 or below 0.0001, it falls back to 0.15. Example: 0.05
        // becomes max(0.04, 0.06) = 0.06, the floor.
        float rateMax = o.RateMax > 0.0001f ? Mathf.Max(o.RateMax * RateMul, RateFloor) : 0.15f;
        // Example: a native RateMin of 0.1 with rateMax 0.4 stays 0.1. A native zero becomes
        // min(0.03, rateMax).
        float rateMin = o.RateMin > 0.0001f ? Mathf.Min(o.RateMin, rateMax) : Mathf.Min(0.03f, rateMax);
        v.ErrorCorrectionRateMin = rateMin;                     // don't go above rateMax
        v.ErrorCorrectionRateMax = rateMax;
        // A native value of 2 becomes 5. A native zero is left as it is.
        if (o.PosTele > 0.0001f) v.ErrorPositionTeleportDistance = o.PosTele * TeleMul;
        if (o.RotTele > 0.0001f) v.ErrorRotationTeleportDistance = o.RotTele * TeleMul;
      } catch {}
    }
    /// <summary>
    /// Restores every field, skipping destroyed views, and then forgets all views, so a later
    /// rescan recaptures them.
    /// </summary>
    private void RestoreAll() {
      foreach (KeyValuePair<EntityView, Orig> kv in _managed) {
        EntityView v = kv.Key; if (v == null) continue;
        Orig o = kv.Value;
        try {
          v.ErrorCorrectionRateMin = o.RateMin; v.ErrorCorrectionRateMax = o.RateMax;
          v.ErrorPositionBlendStart = o.PosBlendStart; v.ErrorPositionBlendEnd = o.PosBlendEnd;
          v.ErrorRotationBlendStart = o.RotBlendStart; v.ErrorRotationBlendEnd = o.RotBlendEnd;
          v.ErrorPositionMinCorrection = o.PosMinCorr; v.ErrorPositionTeleportDistance = o.PosTele; v.ErrorRotationTeleportDistance = o.RotTele;
        } catch {}
      }
      _managed.Clear();
    }
    /// <summary>
    /// Looks at inactive children too. An exception counts as not a character.
    /// </summary>
    private static bool LooksLikeCharacter(Transform root) {
      try {
        SkinnedMeshRenderer[] smrs = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < smrs.Length; i++) {
          SkinnedMeshRenderer s = smrs[i];
          if (s != null && s.bones != null && s.bones.Length >= CharBoneMin) return true;
        }
      } catch {}
      return false;
    }
    /// <summary>
    /// True also when t is root itself. The walk stops after 64 parents and returns false for
    /// anything deeper.
    /// </summary>
    private static bool IsUnder(Transform t, Transform root) {
      int guard = 0;
      while (t != null && guard++ < 64) { if (t == root) return true; t = t.parent; }
      return false;
    }
    // state
    private bool _loggedDefaults;
  }
}
