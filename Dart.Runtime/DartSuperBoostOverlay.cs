/*
 * Draws translucent fill meshes over each superboost volume in the current simulation frame, and
 * hides the matching background art renderers while the setting is on. Update throttles the work
 * to one pass every half second. Each pass reads the on/off setting, refreshes the shared material
 * when colour or opacity change, builds the meshes once per stage, and then keeps the art
 * renderers disabled. Mesh positions are simulation coordinates shifted by an offset taken from
 * the local player's view root, so building waits until that root and a character entity exist. A
 * scene load or turning the setting off destroys the meshes and resets the build state; turning
 * the setting off also puts each hidden renderer back to its saved enabled state.
 */
using System;
using System.Collections.Generic;
using Photon.Deterministic;
using Quantum;
using Quantum.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dart.Runtime
{
    // Superboost hitbox fill for practice. Draws each SuperBoostVolume's trigger shape
    // (polygon or sphere) as a translucent fill tinted by a hex + opacity setting, and
    // hides the Superboost BG art while it's on. Uses the predicted frame when there is
    // one, falling back to the verified frame.
    internal sealed class DartSuperBoostOverlay : MonoBehaviour
    {
        /// <summary>
        /// Settings keys read through DartSettings; OnSettingChanged matches the colour and opacity
        /// keys case-insensitively.
        /// </summary>
        public const string K_Enabled   = "vis_sb_hitbox";
        public const string K_ColorHex  = "vis_sb_hitbox_col";
        public const string K_Opacity   = "vis_sb_hitbox_op";
        public const string DefaultHex  = "#2E91BF";
        /// <summary>
        /// Opacity is an integer from 0 to 255 that SyncMaterial divides by 255, so 160 gives an
        /// alpha of about 0.63.
        /// </summary>
        public const int    DefaultOpacity = 160; // baked into the fill colour's alpha
        public const bool   DefaultOn      = true;

        private const string BgArtSub    = "SuperBoostBG";   // art root name contains this
        /// <summary>
        /// Used twice: as the number of back-to-back art scans (one per pass, so about six seconds
        /// at PassSec 0.5), and as the number of empty build attempts before TryBuild stops trying.
        /// </summary>
        private const int    BgBurstScans  = 12;             // quick scans right after entering
        private const float  BgSteadyScanSec = 20f;          // then a slow re-scan (fresh spawns)
        /// <summary>
        /// Minimum unscaled time between passes in Update; building and art scans never run more
        /// often than this.
        /// </summary>
        private const float  PassSec = 0.5f;

        /// <summary>
        /// Every object and mesh BuildMesh creates is kept here so ClearHitboxes can destroy both;
        /// a mesh made with new Mesh() is a separate asset and is not destroyed along with its
        /// GameObject.
        /// </summary>
        private readonly List<GameObject> _gos = new List<GameObject>();
        private readonly List<Mesh> _meshes = new List<Mesh>();
        // Renderers whose object name contains "SuperBoostBG", turned off for the duration
        // and restored to their original enabled state afterwards.
        private readonly Dictionary<int, BgCap> _bg = new Dictionary<int, BgCap>();
        private sealed class BgCap { public Renderer R; public bool OrigEnabled; }
        /// <summary>
        /// Set once meshes exist or the attempt limit is reached; a scene load or turning the
        /// setting off clears it so the next pass builds again.
        /// </summary>
        private bool _built;
        private int _attempts;
        private float _nextPass;
        /// <summary>
        /// Record which subscriptions succeeded so OnDisable removes only those.
        /// </summary>
        private bool _sub;
        private bool _setSub;
        private int _bgScans;
        private float _nextBgScan;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if this component is still the registered
        /// instance.
        /// </summary>
        public static DartSuperBoostOverlay Instance { get; private set; }

        // True when the overlay is on and the renderer belongs to the Superboost BG art.
        public static bool OwnsBg(Renderer r)
        {
            // s_active is written by Update every frame, so the answer follows the last frame's
            // setting rather than reading DartSettings here.
            if (!s_active || r == null) return false;
            GameObject go = null;
            try { go = r.gameObject; } catch { }
            return go != null && IsBgArtName(go.name);
        }

        /// <summary>
        /// Only raises the flag; the material is updated on the next Update while the overlay is
        /// on.
        /// </summary>
        public static void RefreshColor() { s_colorDirty = true; }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void OnEnable()
        {
            try { SceneManager.sceneLoaded += OnScene; _sub = true; } catch { }
            try { DartSettings.OnChanged += OnSettingChanged; _setSub = true; } catch { }
        }
        private void OnDisable()
        {
            if (_sub) { try { SceneManager.sceneLoaded -= OnScene; } catch { } _sub = false; }
            if (_setSub) { try { DartSettings.OnChanged -= OnSettingChanged; } catch { } _setSub = false; }
            // Meshes are destroyed and the art is restored whenever the component is disabled, not
            // only when the setting is turned off.
            ClearHitboxes();
            RestoreBg();
        }
        private void OnScene(Scene s, LoadSceneMode m)
        {
            ClearHitboxes();
            // Entries are dropped without being restored, and the zeroed counters restart the scan
            // burst and the build attempts for the new scene.
            _bg.Clear();
            _built = false; _attempts = 0; _nextPass = 0f;
            _bgScans = 0; _nextBgScan = 0f;
        }
        /// <summary>
        /// Static handler, so colour changes are flagged even for an instance that has not yet run
        /// Update.
        /// </summary>
        private static void OnSettingChanged(string key, string value)
        {
            if (string.Equals(key, K_ColorHex, StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, K_Opacity, StringComparison.OrdinalIgnoreCase))
                s_colorDirty = true;
        }

        private void Update()
        {
            try
            {
                // Defaults to on if the settings read throws.
                bool on = true;
                try { on = DartSettings.GetBool(K_Enabled, DefaultOn); } catch { }
                // Written before the throttle so OwnsBg tracks the setting every frame.
                s_active = on;
                if (!on)
                {
                    if (_gos.Count > 0) ClearHitboxes();
                    if (_bg.Count > 0) RestoreBg();
                    _built = false; _attempts = 0; _bgScans = 0;
                    return;
                }
                // Runs before the pass throttle, so a colour or opacity change takes effect in the
                // same frame.
                if (s_colorDirty) SyncMaterial();
                var now = Time.unscaledTime;
                if (now < _nextPass) return;
                _nextPass = now + PassSec;
                // The pass time is already spent at this point, so an unloaded stage is checked
                // again only half a second later.
                if (!DartBridge.IsStageLoaded()) return;
                if (!_built) TryBuild();
                // Runs on every pass, including after the meshes are built.
                HideBgArt(now);
            }
            catch { }
        }

        private static bool s_active;
        private static Material s_mat;
        /// <summary>
        /// Starts true so the first Update with the overlay on creates the material.
        /// </summary>
        private static bool s_colorDirty = true;

        // Bind / refresh the flat material from the DartCustomTiles helper.
        // (In-place mutation — no restart needed when the colour or opacity changes.)
        private static void SyncMaterial()
        {
            // Cleared before creation; if the material cannot be created, it is tried again only
            // when TryBuild finds it null or the flag is raised again.
            s_colorDirty = false;
            if (s_mat == null)
            {
                try { s_mat = DartCustomTiles.CreateFlatMaterial(true); } catch { }
                if (s_mat == null) return;
            }
            // Fallback colour handed to ParseHexColor for when the hex setting cannot be parsed.
            Color tint = new Color(0.18039216f, 0.5686275f, 0.7490196f, 1f);
            string hex = DefaultHex;
            try { hex = DartSettings.GetString(K_ColorHex, DefaultHex); } catch { }
            Color c = DartCustomTiles.ParseHexColor(hex, tint);
            // The opacity setting always replaces any alpha that came from the hex string.
            c.a = Mathf.Clamp01(ReadOpacity() / 255f);
            // Both colour property names are tried because only one may exist on the shader, and
            // emission is forced to black so only the base tint shows.
            try { if (s_mat.HasProperty("_BaseColor")) s_mat.SetColor("_BaseColor", c); } catch { }
            try { if (s_mat.HasProperty("_Color")) s_mat.SetColor("_Color", c); } catch { }
            try { if (s_mat.HasProperty("_EmissionColor")) s_mat.SetColor("_EmissionColor", Color.black); } catch { }
        }
        /// <summary>
        /// Non-numeric text returns the default; numbers are clamped, so "300" gives 255 and "-5"
        /// gives 0.
        /// </summary>
        public static int ReadOpacity()
        {
            try
            {
                string raw = DartSettings.GetString(K_Opacity, DefaultOpacity.ToString());
                int v;
                if (int.TryParse(raw, out v)) return Mathf.Clamp(v, 0, 255);
            }
            catch { }
            return DefaultOpacity;
        }

        /// <summary>
        /// One build attempt per pass; it produces one mesh for every volume that has a usable
        /// shape.
        /// </summary>
        private void TryBuild()
        {
            // Prefer the predicted frame; fall back to the verified frame.
            object simObj = null;
            Frame frame = null;
            try
            {
                var gm = GameManager.Instance;
                var sim = gm != null && gm.SimulationManager != null ? gm.SimulationManager.StellarSystem : null;
                simObj = sim;
                frame = sim != null ? (sim.PredictedFrame ?? sim.VerifiedFrame) : null;
            }
            catch { }
            if (frame == null) return;

            // World (Unity) = sim position + offset between the local player's view root and its sim position
            float dx, dy, zPlane;
            // Returns before the attempt counter is touched, so a stage keeps retrying for as long
            // as the player cannot be located.
            if (!GetCalibration(frame, simObj, out dx, out dy, out zPlane)) return;

            if (s_mat == null) SyncMaterial();
            var mat = s_mat;

            int made = 0;
            // Volumes without a Transform2D are skipped.
            var filter = frame.Filter<SuperBoostVolume>();
            EntityRef e;
            SuperBoostVolume sb;
            while (filter.Next(out e, out sb))
            {
                Transform2D t;
                if (!frame.TryGet(e, out t)) continue;
                float px = t.Position.X.AsFloat, py = t.Position.Y.AsFloat;
                float rot = 0f;
                // Rotation is in radians, as Mathf.Cos and Mathf.Sin expect.
                try { rot = t.Rotation.AsFloat; } catch { }
                float cs = Mathf.Cos(rot), sn = Mathf.Sin(rot);

                List<Vector3> poly = null;
                TriggerPolygonShape tp;
                if (frame.TryGet(e, out tp))
                {
                    try
                    {
                        QList<FPVector2> verts;
                        // A list with fewer than three vertices leaves poly null, and the volume
                        // then falls through to the sphere case.
                        if (frame.TryResolveList(tp.PolygonVertices, out verts) && verts.Count >= 3)
                        {
                            poly = new List<Vector3>(verts.Count);
                            for (int i = 0; i < verts.Count; i++)
                            {
                                var v = verts[i];
                                float lx = v.X.AsFloat, ly = v.Y.AsFloat;
                                // Each local vertex is rotated by rot, then moved by the entity
                                // position and the calibration offset: with rot 0, vertex (1, 2),
                                // entity (10, 0) and dx 5, x becomes 16 and y becomes 2 + dy.
                                poly.Add(new Vector3(px + (lx * cs - ly * sn) + dx,
                                                     py + (lx * sn + ly * cs) + dy, zPlane));
                            }
                        }
                    }
                    catch { poly = null; }
                }
                TriggerSphereShape ts;
                // Sphere shapes are used only when no polygon was produced for the entity.
                if (poly == null && frame.TryGet(e, out ts))
                {
                    float lcx = ts.Center.X.AsFloat, lcy = ts.Center.Y.AsFloat, r = ts.Radius.AsFloat;
                    // Only the centre offset is rotated; the radius is applied after rotation,
                    // since a circle looks the same at any rotation.
                    float rotX = lcx * cs - lcy * sn, rotY = lcx * sn + lcy * cs;
                    float centerX = px + rotX + dx, centerY = py + rotY + dy;
                    poly = new List<Vector3>(32);
                    // Approximates the circle with 32 points spaced 2π/32 radians apart.
                    for (int i = 0; i < 32; i++)
                    {
                        float a = i / 32f * Mathf.PI * 2f;
                        poly.Add(new Vector3(centerX + Mathf.Cos(a) * r, centerY + Mathf.Sin(a) * r, zPlane));
                    }
                }
                if (poly != null && poly.Count >= 3)
                {
                    BuildMesh(poly, mat);
                    made++;
                }
            }

            // When a pass finds no volumes, it counts as a failed attempt; after 12 of them the
            // stage is treated as having none.
            if (made > 0) _built = true;
            else if (++_attempts >= BgBurstScans) _built = true;   // none exist on this stage
        }

        // Offset from sim space to world space: local player's view root position minus
        // that player's sim position; the plane's Z comes from the view root.
        private bool GetCalibration(Frame frame, object simObj, out float dx, out float dy, out float zPlane)
        {
            // Outputs are zeroed first so every early false return leaves them defined.
            dx = 0f; dy = 0f; zPlane = 0f;
            Transform selfRoot = null;
            try { selfRoot = DartOutlineTuner.FindSelfRoot(); } catch { }
            if (selfRoot == null) return false;   // too early / game not ready

            EntityRef self;
            if (!ResolveLocalEntity(frame, simObj, out self)) return false;
            Transform2D simT;
            if (!frame.TryGet(self, out simT)) return false;

            float viewerSimX = simT.Position.X.AsFloat, viewerSimY = simT.Position.Y.AsFloat;
            Vector3 cam = selfRoot.position;
            // Example: view root at (105, 40, 3) and sim position (100, 38) give dx 5, dy 2 and
            // zPlane 3.
            dx = cam.x - viewerSimX;
            dy = cam.y - viewerSimY;
            zPlane = cam.z;
            return true;
        }
        /// <summary>
        /// Returns the character whose player is local. If none matches, or IsLocalPlayer throws,
        /// it falls back to the first character the filter yields, and it returns false only when
        /// there are no characters at all.
        /// </summary>
        internal static bool ResolveLocalEntity(Frame frame, object simObj, out EntityRef entity)
        {
            entity = default(EntityRef);
            var sim = simObj as StellarSimulationSystem;
            var filter = frame.Filter<SpeedRunnersCharacter>();
            EntityRef e; SpeedRunnersCharacter c;
            EntityRef first = default(EntityRef); bool haveFirst = false;
            while (filter.Next(out e, out c))
            {
                if (!haveFirst) { first = e; haveFirst = true; }
                bool isLocal = false;
                try { if (sim != null) isLocal = sim.IsLocalPlayer(sim.GetCharacter(e).PlayerRef); } catch { }
                if (isLocal) { entity = e; return true; }
            }
            if (haveFirst) { entity = first; return true; }
            return false;
        }

        // Triangle-fan filled mesh at the computed world polygon position, no shadows.
        private void BuildMesh(List<Vector3> world, Material mat)
        {
            // The centroid is the hub of the fan; the caller guarantees at least three points, so
            // the division is never by zero.
            int n = world.Count;
            Vector3 c = Vector3.zero;
            for (int i = 0; i < n; i++) c += world[i];
            c /= n;

            var verts = new Vector3[n + 1];
            verts[0] = c;
            for (int i = 0; i < n; i++) verts[i + 1] = world[i];
            // One triangle per edge, and the modulo closes the last edge: with n = 4 the triangles
            // are (0,1,2), (0,2,3), (0,3,4) and (0,4,1).
            var tris = new int[n * 3];
            int k = 0;
            for (int i = 0; i < n; i++)
            {
                tris[k++] = 0;
                tris[k++] = 1 + i;
                tris[k++] = 1 + ((i + 1) % n);
            }

            var mesh = new Mesh();
            mesh.name = "DART_SuperBoostHitbox";
            mesh.vertices = verts;
            mesh.triangles = tris;
            // Vertices are already in world coordinates, so the GameObject stays at the origin
            // with no transform applied.
            mesh.RecalculateBounds();
            _meshes.Add(mesh);

            var go = new GameObject("DART_SuperBoostHitbox");
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // A null material leaves the renderer with its default material.
            if (mat != null) mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _gos.Add(go);
        }

        private void ClearHitboxes()
        {
            // Each destroy is guarded on its own so one failure does not stop the rest from being
            // destroyed.
            for (int i = 0; i < _gos.Count; i++) { try { if (_gos[i] != null) Destroy(_gos[i]); } catch { } }
            _gos.Clear();
            for (int i = 0; i < _meshes.Count; i++) { try { if (_meshes[i] != null) Destroy(_meshes[i]); } catch { } }
            _meshes.Clear();
        }

        private static bool IsBgArtName(string name)
        {
            // Any object whose name contains "SuperBoostBG" (case-insensitive).
            return !string.IsNullOrEmpty(name)
                   && name.IndexOf(BgArtSub, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Turn the Superboost BG art off by setting renderer.enabled = false, remembering
        // each renderer's original state. Runs every pass so the renderer stays off even
        // if the game turns it back on.
        private void HideBgArt(float now)
        {
            // Removes entries whose renderer has been destroyed; the == null check uses Unity's
            // destroyed-object comparison.
            if (_bg.Count > 0)
            {
                List<int> gone = null;
                foreach (var kv in _bg)
                    if (kv.Value == null || kv.Value.R == null) (gone ?? (gone = new List<int>())).Add(kv.Key);
                if (gone != null) for (int i = 0; i < gone.Count; i++) _bg.Remove(gone[i]);
            }

            // Find renderers: a quick scan burst right after entering, then a slow steady
            // re-scan (catch mid-stage spawns).
            if (_bgScans < BgBurstScans || now >= _nextBgScan)
            {
                // Every scan, burst scans included, pushes the next scan 20 seconds out, so steady
                // re-scans begin 20 seconds after the last burst scan.
                _bgScans++;
                _nextBgScan = now + BgSteadyScanSec;
                Renderer[] all = null;
                try { all = DartSceneScan.Renderers(0.5f); } catch { }
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        var r = all[i]; if (r == null) continue;
                        var go = r.gameObject; if (go == null) continue;
                        if (!IsBgArtName(go.name)) continue;
                        int id = r.GetInstanceID();
                        // Entries are keyed by instance ID, so a renderer already tracked keeps
                        // the state saved when it was first found, before it was hidden.
                        if (_bg.ContainsKey(id)) continue;
                        // Drop it from DartExtremeOpt's cosmetic tracking before turning it off.
                        try { DartExtremeOpt.ForgetCosmetic(r); } catch { }
                        // The original state is captured here, before the loop below disables the
                        // renderer.
                        _bg[id] = new BgCap { R = r, OrigEnabled = r.enabled };
                    }
                }
            }

            // Re-disabled on every pass so a renderer the game switches back on is turned off
            // again.
            foreach (var kv in _bg)
                try { var r = kv.Value.R; if (r != null && r.enabled) r.enabled = false; } catch { }
        }

        // Restore the Superboost BG art we hid (enabled = its original state).
        private void RestoreBg()
        {
            // Each renderer gets back the enabled state saved when it was first found.
            foreach (var kv in _bg)
            {
                var c = kv.Value;
                try { if (c != null && c.R != null) c.R.enabled = c.OrigEnabled; } catch { }
            }
            _bg.Clear();
            // When opt_x_black_bg is on, DartExtremeOpt.RefreshKillState runs after the restore,
            // because these renderers were removed from its cosmetic tracking when they were
            // hidden.
            try { if (DartSettings.GetBool("opt_x_black_bg", false)) DartExtremeOpt.RefreshKillState(); } catch { }
        }
    }
}
