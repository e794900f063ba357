/*
 * Hides particle effects that belong to explosions, knockouts and explosion text according to
 * three player toggles, and restores them when the toggles are turned off. Update polls the
 * settings every half second. A toggle change, a scene load or re-enabling the component arms a
 * burst of up to MaxAttempts Apply passes, which catches effects that appear while a stage
 * settles. Character events arm a new burst through MarkDirtyCoalesced, which ignores them during
 * a burst and for BurstCooldown seconds after it. While explosions are hidden and no burst is
 * pending, Apply also reruns every three seconds to catch newly spawned effects.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dart.Runtime
{
    internal sealed class DartExplosions : MonoBehaviour
    {
        /// <summary>
        /// Settings keys read through DartSettings; both default to off.
        /// </summary>
        public const string K_NoExplosions = "xopt_no_explosions";
        public const string K_NoExplosionText = "vis_no_explosion_text";

        private float _nextScan = DartScanPhase.Next();
        /// <summary>
        /// How many ancestors Apply inspects above each particle system.
        /// </summary>
        private const int MaxHops = 10;

        private bool _needApply = true;
        private int _attempts = 0;
        private const int MaxAttempts = 12;   //retry window. 12 x 0.5s = 6s

        /// <summary>
        /// The earliest time the three-second reapply may run again.
        /// </summary>
        private float _periodicNext = 0f;
        private float _armCooldownUntil = 0f;
        private const float BurstCooldown = 8f;

        private bool _subscribed;
        private bool _evtSub;

        /// <summary>
        /// _seeded forces the first scan to arm a burst; the _last fields detect a toggle change
        /// between scans.
        /// </summary>
        private bool _seeded;
        private bool _lastNoExp;
        private bool _lastNoText;
        private bool _lastSolid;

        /// <summary>
        /// Set when Apply hides a renderer. It lets Update skip work when every toggle is off and
        /// nothing was hidden, and it is cleared after a restoring pass.
        /// </summary>
        private bool _touchedAnything;

        private void OnEnable()
        {
            try
            {
                SceneManager.sceneLoaded += OnSceneLoaded;
                _subscribed = true;
            }
            catch { }

            // Fire one full apply when reactivated.
            MarkDirty();
        }

        private void OnDisable()
        {
            if (_subscribed)
            {
                try { SceneManager.sceneLoaded -= OnSceneLoaded; } catch { }
                _subscribed = false;
            }
        }

        private void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            MarkDirty();
        }

        private void MarkDirty()
        {
            // Resetting _attempts gives the new burst its full retry count, even if a burst was
            // already running.
            _needApply = true;
            _attempts = 0;

        }

        private void MarkDirtyCoalesced()
        {
            // spawn settle apply can trigger many times in the same burst
            // window. Only collapses to a new burst.
            if (_needApply) return;
            // For example, a burst ending at t = 20 s sets the cooldown to 28 s, so character
            // events before then are ignored.
            if (Time.unscaledTime < _armCooldownUntil) return;
            _needApply = true;
            _attempts = 0;
        }

        private void Update()
        {
            try
            {
                // Retried every frame until the subscription reports success.
                if (!_evtSub)
                    _evtSub = DartCharacterEvents.Subscribe(this, MarkDirtyCoalesced);

                if (Time.unscaledTime < _nextScan) return;
                _nextScan = Time.unscaledTime + 0.5f;

                bool noExp = Get(K_NoExplosions);
                bool noText = Get(K_NoExplosionText);
                bool solid = Get("vis_sd_solid");

                // first scan or a toggle changed: start a new apply burst
                if (!_seeded || noExp != _lastNoExp || noText != _lastNoText || solid != _lastSolid)
                {
                    _seeded = true;
                    _lastNoExp = noExp;
                    _lastNoText = noText;
                    _lastSolid = solid;
                    MarkDirty();
                }

                bool anyOn = noExp || noText || solid;

                if (_needApply)
                {
                    // With every toggle off and nothing hidden before, the burst closes without
                    // scanning.
                    if (!anyOn && !_touchedAnything)
                    {
                        _needApply = false; // nothing to do nothing touched
                        return;
                    }

                    // Returning here keeps _needApply and _attempts unchanged, so the burst waits
                    // until a stage is loaded.
                    if (!DartBridge.IsStageLoaded())
                        return; // sits on the menu

                    Apply(noExp, noText, solid);

                    // With every toggle off, this one pass has re-enabled the renderers, so the
                    // burst can end at once.
                    if (!anyOn)
                    {
                        _touchedAnything = false;
                        _needApply = false;
                    }
                    else if (++_attempts >= MaxAttempts)
                    {
                        _needApply = false;
                    }

                    // Every completed burst starts the cooldown that MarkDirtyCoalesced checks.
                    if (!_needApply)
                        _armCooldownUntil = Time.unscaledTime + BurstCooldown;
                }
                else if (noExp && DartBridge.IsStageLoaded() && Time.unscaledTime >= _periodicNext)
                {
                    _periodicNext = Time.unscaledTime + 3f;
                    Apply(noExp, noText, solid);
                }
            }
            catch { }
        }

        private static bool Get(string key)
        {
            // A missing setting or a failing read counts as off.
            try { return DartSettings.GetBool(key, false); } catch { return false; }
        }

        private void Apply(bool noExp, bool noText, bool solid)
        {
            ParticleSystem[] all;
            // Covers inactive objects and loaded assets, not only active scene objects.
            try { all = Resources.FindObjectsOfTypeAll<ParticleSystem>(); } catch { return; }
            if (all == null) return;

            for (int i = 0; i < all.Length; i++)
            {
                var ps = all[i];
                if (ps == null) continue;
                var go = ps.gameObject;
                if (go == null) continue;

                bool textName = false;

                string nm = go.name;
                // Explosion text is matched by its own object name; other effects are matched by
                // ancestor names below.
                if (nm != null && (nm.StartsWith("BOOOOM!") || nm.StartsWith("Out!")))
                    textName = true;

                var t = ps.transform.parent;
                bool inDirect = false;

                bool inWide = false;

                bool inKO = false;   // parents KnockoutVFX/PlayerKnockout

                // A continue on a null name still runs the loop step, so the walk moves on to the
                // next parent.
                for (int hop = 0; hop < MaxHops && t != null; t = t.parent, hop++)
                {
                    string pn = t.name;
                    if (pn == null) continue;

                    bool isKO = pn.IndexOf("KnockoutVFX", System.StringComparison.Ordinal) >= 0
                             || pn.IndexOf("PlayerKnockout", System.StringComparison.Ordinal) >= 0;

                    // Any name containing Explosion, which includes _ExplosionVFX and
                    // ScreenExplosion, also counts as direct.
                    if (!inDirect && (pn.IndexOf("Explosion", System.StringComparison.Ordinal) >= 0
                        || pn.IndexOf("Fireball_Impact", System.StringComparison.Ordinal) >= 0
                        || isKO))
                    { inDirect = true; }
                    if (!inWide && (pn.IndexOf("_ExplosionVFX", System.StringComparison.Ordinal) >= 0
                                    || pn.IndexOf("ScreenExplosion", System.StringComparison.Ordinal) >= 0))
                        inWide = true;
                    if (!inKO && isKO) inKO = true;
                }

                // Systems with neither a matching name nor a matching ancestor are never touched.
                if (!inDirect && !textName) continue;

                bool hide;
                // Text hides if either toggle is on. Other effects hide on noExp, or on solid only
                // under a wide or knockout parent. For example, solid alone hides a system under
                // ScreenExplosion but leaves one under Fireball_Impact visible.
                if (textName) hide = noExp || noText;
                else hide = noExp || (solid && (inWide || inKO));

                var rend = ps.GetComponent<ParticleSystemRenderer>();
                if (rend == null) continue;

                if (hide)
                {
                    // Assigning only on a change avoids redundant renderer writes.
                    if (rend.enabled) rend.enabled = false;
                    _touchedAnything = true;
                }
                else
                {
                    // Matches that are not hidden are switched back on, which is how turning a
                    // toggle off restores the effects.
                    if (!rend.enabled) rend.enabled = true;
                }
            }
        }
    }
}
