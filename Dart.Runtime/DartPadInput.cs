/*
 * Turns the current gamepad into key-code style "held" and "just pressed" signals without a
 * compile-time reference to the Input System. EnsureProbed finds the assembly once and builds
 * reflection readers that fetch Gamepad.current on every call. ReadSyntheticRaw maps each
 * synthetic code to one reader value and its thresholds, and ReadSyntheticHysteresis turns that
 * value into a latched state. Tick runs once per frame, from DartPadInputTicker's LateUpdate or on
 * demand from IsDownEdge: it copies last frame's samples into s_prev and refills s_now, and
 * IsDownEdge compares the two. IsDown reads live instead, but shares the s_latched table with
 * Tick.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Gamepad polling via the NEW input system, reflection-only: the
    /// Unity.InputSystem assembly is located at runtime and Gamepad.current
    /// is read through cached property / ReadValue accessors.
    ///
    /// Two kinds of codes are recognised:
    /// - JoystickButton0..9 — face, shoulder, menu and stick buttons.
    /// - Synthetic KeyCodes 800..817 — triggers, dpad and per-direction
    ///   stick codes, evaluated with on/off hysteresis.
    ///
    /// CALLING
    /// =======
    ///   IsDownEdge(code)  — edge signal (press moment only).
    ///   IsDown(code)      — continuous signal.
    /// </summary>
    public static class DartPadInput
    {
        // ─── DART-synthetic KeyCodes — past the real KeyCode range. ───
        public const KeyCode Pad_LT = (KeyCode)800;  // left trigger  [0..1]
        public const KeyCode Pad_RT = (KeyCode)801;  // right trigger [0..1]
        public const KeyCode Pad_DUp = (KeyCode)802;
        public const KeyCode Pad_DDown = (KeyCode)803;
        public const KeyCode Pad_DLeft = (KeyCode)804;
        public const KeyCode Pad_DRight = (KeyCode)805;
        // Sticks expand PER DIRECTION.
        public const KeyCode Pad_LSUp = (KeyCode)810;
        public const KeyCode Pad_LSDown = (KeyCode)811;
        public const KeyCode Pad_LSLeft = (KeyCode)812;
        public const KeyCode Pad_LSRight = (KeyCode)813;
        public const KeyCode Pad_RSUp = (KeyCode)814;
        public const KeyCode Pad_RSDown = (KeyCode)815;
        public const KeyCode Pad_RSLeft = (KeyCode)816;
        public const KeyCode Pad_RSRight = (KeyCode)817;
        /// <summary>
        /// SyntheticMin and SyntheticMax bound IsSyntheticPad, so codes 806..809 count as synthetic
        /// even though ReadSyntheticRaw and Format have no case for them; they always read as
        /// released and format as null.
        /// </summary>
        const int SyntheticMin = (int)Pad_LT;
        const int SyntheticMax = (int)Pad_RSRight;

        // Analog thresholds + hysteresis. DPad reads 1.0/axis so 0.5 stays
        // above its gate.
        const float TriggerOn = 0.5f;
        /// <summary>
        /// Each off-threshold sits below its on-threshold so a value near the gate does not
        /// flicker. A trigger that has passed 0.5 stays pressed at 0.4 and releases only at 0.35 or
        /// below.
        /// </summary>
        const float TriggerOff = 0.35f;
        const float StickOn = 0.6f;
        const float StickOff = 0.45f;
        /// <summary>
        /// The dpad has no named off constant; ReadSyntheticRaw uses a literal 0.25 release gate
        /// for the four dpad codes.
        /// </summary>
        const float DpadOn = 0.5f;

        // ─── Codes enumerated by Tick(). Public so diagnostics can loop
        // them instead of hardcoding the range. ───
        public static readonly KeyCode[] AllSyntheticCodes =
        {
            Pad_LT, Pad_RT,
            Pad_DUp, Pad_DDown, Pad_DLeft, Pad_DRight,
            Pad_LSUp, Pad_LSDown, Pad_LSLeft, Pad_LSRight,
            Pad_RSUp, Pad_RSDown, Pad_RSLeft, Pad_RSRight
        };

        // ─── PER-FRAME TICK (powers IsDownEdge) — pressed state of the
        // current and the previous frame. ───
        static readonly Dictionary<KeyCode, bool> s_now =
            new Dictionary<KeyCode, bool>();
        /// <summary>
        /// s_prev holds the previous frame's samples. A code missing from either dictionary reads
        /// as false through TryGetValue, so only codes Tick fills (the synthetic list and
        /// JoystickButton0..9) can ever report an edge.
        /// </summary>
        static readonly Dictionary<KeyCode, bool> s_prev =
            new Dictionary<KeyCode, bool>();
        // Hysteresis latch per synthetic code.
        static readonly Dictionary<KeyCode, bool> s_latched =
            new Dictionary<KeyCode, bool>();
        /// <summary>
        /// -1 never equals Time.frameCount, so the first Tick call always samples.
        /// </summary>
        static int s_lastTickFrame = -1;

        /// <summary>Samples every synthetic code and joystick button once per frame
        /// (now → prev first). Idempotent within a frame.</summary>
        public static void Tick()
        {
            int f = Time.frameCount;
            // A second call in the same frame returns here, so IsDownEdge running Tick before the
            // ticker's LateUpdate does not shift s_now into s_prev twice.
            if (f == s_lastTickFrame) return;
            s_lastTickFrame = f;
            // now → prev BEFORE sampling
            foreach (KeyValuePair<KeyCode, bool> kv in s_now)
                s_prev[kv.Key] = kv.Value;

            // Tick never probes by itself. Until IsDown or IsDownEdge has run EnsureProbed,
            // s_gamepadCurrent is null, gp stays null and every code samples as released. A
            // throwing getter is treated the same way.
            object gp = null;
            try { if (s_gamepadCurrent != null) gp = s_gamepadCurrent.GetValue(null, null); }
            catch { }

            if (gp == null)
            {
                // No gamepad — every code reads as released this frame.
                for (int i = 0; i < AllSyntheticCodes.Length; i++)
                    s_now[AllSyntheticCodes[i]] = false;
                // s_btnReads is allocated only by a probe that found Gamepad.current, and its
                // length of 10 fixes the JoystickButton0..9 range.
                if (s_btnReads != null)
                {
                    int b0 = (int)KeyCode.JoystickButton0;
                    for (int b = 0; b < s_btnReads.Length; b++)
                        s_now[(KeyCode)(b0 + b)] = false;
                }
                return;
            }

            // Each call advances the shared latch for that code, so s_now holds the hysteresis
            // result, not the raw axis value.
            for (int i = 0; i < AllSyntheticCodes.Length; i++)
            {
                KeyCode c = AllSyntheticCodes[i];
                s_now[c] = ReadSyntheticHysteresis(c);
            }

            if (s_btnReads != null)
            {
                int b0 = (int)KeyCode.JoystickButton0;
                for (int b = 0; b < s_btnReads.Length; b++)
                {
                    var rd = s_btnReads[b];
                    // A control that could not be bound at probe time always samples as released.
                    if (rd == null) { s_now[(KeyCode)(b0 + b)] = false; continue; }
                    bool isDown = false;
                    // Buttons reuse the trigger on-threshold as a plain gate with no hysteresis: a
                    // reading of exactly 0.5 is released, anything above it is pressed.
                    try { isDown = rd() > TriggerOn; }
                    catch { /* control removed mid-session — treat as not-down */ }
                    s_now[(KeyCode)(b0 + b)] = isDown;
                }
            }
        }

        static void EnsureTickThisFrame()
        {
            // Lets IsDownEdge work even when no DartPadInputTicker is running.
            if (s_lastTickFrame != Time.frameCount) Tick();
        }


        // ─── DISCOVERY (lazy, runs only when InputSystem is present) ───
        static bool s_probed;
        /// <summary>
        /// Gates every synthetic read. It becomes true only when the whole probe finishes without
        /// throwing.
        /// </summary>
        static bool s_systemAvailable;
        static Type s_gamepadType;
        static PropertyInfo s_gamepadCurrent;
        // Button readers Gamepad.{buttonSouth,buttonEast,...} —
        // INDEXED BY JoystickButton OFFSET (code - JoystickButton0).
        static Func<float>[] s_btnReads;
        // Trigger + stick + dpad value readers — bound per property name.
        static Func<float> s_readLT, s_readRT;
        static Func<float> s_readDpadX, s_readDpadY;
        static Func<float> s_readLSX, s_readLSY;
        static Func<float> s_readRSX, s_readRSY;

        /// <summary>True for the synthetic pad-code range.</summary>
        public static bool IsSyntheticPad(KeyCode k)
        {
            int ik = (int)k;
            return ik >= SyntheticMin && ik <= SyntheticMax;
        }

        /// <summary>Continuous state: JoystickButton0..9 read the matching gamepad
        /// button directly; synthetic codes go through the hysteresis latch
        /// (Down/Left directions are the negated axis).</summary>
        public static bool IsDown(KeyCode code)
        {
            // Probes first so s_btnReads and the axis readers exist from the very first call.
            EnsureProbed();
            int ik = (int)code;

            // JoystickButton range — read the bound gamepad button.
            if (ik >= (int)KeyCode.JoystickButton0 && ik <= (int)KeyCode.JoystickButton0 + 9
                && s_btnReads != null)
            {
                // The slot index is the offset from JoystickButton0, so JoystickButton3 reads slot
                // 3, which the probe binds to buttonNorth.
                var rd = s_btnReads[ik - (int)KeyCode.JoystickButton0];
                if (rd != null)
                {
                    // A pressed button returns at once. A low or failed read falls through to the
                    // synthetic check, which is false for joystick codes, so the method ends with
                    // false.
                    try { if (rd() > TriggerOn) return true; }
                    catch { /* control removed mid-session — fall through */ }
                }
            }

            // Reads live and writes s_latched, the same table Tick uses, so calling IsDown between
            // ticks also moves the latch that the next Tick sample starts from.
            if (IsSyntheticPad(code)) return ReadSyntheticHysteresis(code);

            return false;
        }

        /// <summary>
        /// Edge detector: true only on the frame a code goes from released
        /// to pressed (press moment).
        /// </summary>
        public static bool IsDownEdge(KeyCode code)
        {
            EnsureProbed();
            // Makes sure the current frame has been sampled; if the ticker already ran this frame,
            // nothing changes.
            EnsureTickThisFrame();
            bool isNow; s_now.TryGetValue(code, out isNow);
            bool wasNow; s_prev.TryGetValue(code, out wasNow);
            // Example: a code held on frames 10 and 11 returns true on frame 10 (s_prev false) and
            // false on frame 11 (s_prev true). On the first sampled frame s_prev is empty, so a
            // button already held reads as a fresh press.
            return isNow && !wasNow;
        }

        /// <summary>
        /// Format a synthetic pad key for display.
        /// LT "LT" | RT "RT" | DUp "D-Up" DDown "D-Down" DLeft "D-Left" DRight "D-Right"
        /// | LSUp/LSDown/LSLeft/LSRight "LS-Up"/"LS-Down"/"LS-Left"/"LS-Right"
        /// | RSUp/RSDown/RSLeft/RSRight "RS-Up"/"RS-Down"/"RS-Left"/"RS-Right"
        /// Returns null for non-synthetic codes — caller handles native set.
        /// </summary>
        public static string Format(KeyCode code)
        {
            switch (code)
            {
                case Pad_LT: return "LT";
                case Pad_RT: return "RT";
                case Pad_DUp: return "D-Up";
                case Pad_DDown: return "D-Down";
                case Pad_DLeft: return "D-Left";
                case Pad_DRight: return "D-Right";
                case Pad_LSUp: return "LS-Up";
                case Pad_LSDown: return "LS-Down";
                case Pad_LSLeft: return "LS-Left";
                case Pad_LSRight: return "LS-Right";
                case Pad_RSUp: return "RS-Up";
                case Pad_RSDown: return "RS-Down";
                case Pad_RSLeft: return "RS-Left";
                case Pad_RSRight: return "RS-Right";
                default: return null;
            }
        }

        // ─── INTERNAL ───
        static void EnsureProbed()
        {
            // s_probed is set before any work, so a failed or partial probe is never retried in
            // this process, and readers left unbound stay null.
            if (s_probed) return;
            s_probed = true;
            try
            {
                // Locate the Input System assembly by name.
                Assembly isa = null;
                // Matches on the simple assembly name, so the Input System must already be loaded
                // when the first probe runs; an assembly loaded later is not seen.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "Unity.InputSystem") { isa = a; break; }
                // Early returns leave s_systemAvailable false and s_btnReads null, so IsDown and
                // Tick then report every code as released.
                if (isa == null) return;

                s_gamepadType = isa.GetType("UnityEngine.InputSystem.Gamepad");
                if (s_gamepadType == null) return;
                s_gamepadCurrent = s_gamepadType.GetProperty(
                    "current", BindingFlags.Public | BindingFlags.Static);
                if (s_gamepadCurrent == null) return;

                // Bind per-control readers; each reader fetches Gamepad.current
                // at poll time.
                s_btnReads = new Func<float>[10];
                // Slot order defines the JoystickButton mapping: 0 south, 1 east, 2 west, 3 north,
                // 4 and 5 shoulders, 6 select, 7 start, 8 and 9 stick clicks.
                s_btnReads[0] = MakeButtonReader("buttonSouth");
                s_btnReads[1] = MakeButtonReader("buttonEast");
                s_btnReads[2] = MakeButtonReader("buttonWest");
                s_btnReads[3] = MakeButtonReader("buttonNorth");
                s_btnReads[4] = MakeButtonReader("leftShoulder");
                s_btnReads[5] = MakeButtonReader("rightShoulder");
                s_btnReads[6] = MakeButtonReader("selectButton");
                s_btnReads[7] = MakeButtonReader("startButton");
                s_btnReads[8] = MakeButtonReader("leftStickButton");
                s_btnReads[9] = MakeButtonReader("rightStickButton");

                // Triggers are float controls like buttons, so MakeAxisReader reuses the button
                // reader.
                s_readLT = MakeAxisReader("leftTrigger");
                s_readRT = MakeAxisReader("rightTrigger");
                // Each dpad or stick gets two readers, one per component, and every direction code
                // reads one of them.
                s_readDpadX = MakeDpadAxisReader(true);
                s_readDpadY = MakeDpadAxisReader(false);
                s_readLSX = MakeStickAxisReader("leftStick", true);
                s_readLSY = MakeStickAxisReader("leftStick", false);
                s_readRSX = MakeStickAxisReader("rightStick", true);
                s_readRSY = MakeStickAxisReader("rightStick", false);

                s_systemAvailable = true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[DART.DartPadInput] InputSystem probe failed: " + e.Message);
                s_systemAvailable = false;
            }
        }

        /// <summary>
        /// Resolves the control property and its parameterless ReadValue once, returning null when
        /// either is missing. The returned closure looks up Gamepad.current on every call, so it
        /// follows a change of gamepad and returns 0 when none is connected. A non-float result
        /// also reads as 0. Exceptions thrown inside the closure are not caught here; Tick, IsDown
        /// and ReadSyntheticRaw catch them.
        /// </summary>
        static Func<float> MakeButtonReader(string controlPropName)
        {
            try
            {
                var pi = s_gamepadType.GetProperty(controlPropName,
                    BindingFlags.Public | BindingFlags.Instance);
                if (pi == null) return null;
                var readMi = pi.PropertyType.GetMethod("ReadValue",
                    BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (readMi == null) return null;
                return () =>
                {
                    object gp = s_gamepadCurrent.GetValue(null, null);
                    if (gp == null) return 0f;
                    object ctrl = pi.GetValue(gp, null);
                    if (ctrl == null) return 0f;
                    object v = readMi.Invoke(ctrl, null);
                    return v is float ? (float)v : 0f;
                };
            }
            catch { return null; }
        }
        static Func<float> MakeAxisReader(string controlPropName)
        {
            return MakeButtonReader(controlPropName);
        }
        /// <summary>
        /// Same binding as the button reader, but it expects a Vector2 and keeps only x or y; any
        /// other result reads as 0.
        /// </summary>
        static Func<float> MakeDpadAxisReader(bool xAxis)
        {
            try
            {
                // dpad is a Vector2 control — call ReadValue and take X or Y.
                var pi = s_gamepadType.GetProperty("dpad",
                    BindingFlags.Public | BindingFlags.Instance);
                if (pi == null) return null;
                var readMi = pi.PropertyType.GetMethod("ReadValue",
                    BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (readMi == null) return null;
                return () =>
                {
                    object gp = s_gamepadCurrent.GetValue(null, null);
                    if (gp == null) return 0f;
                    object ctrl = pi.GetValue(gp, null);
                    if (ctrl == null) return 0f;
                    object v = readMi.Invoke(ctrl, null);
                    if (v is Vector2) { var vv = (Vector2)v; return xAxis ? vv.x : vv.y; }
                    return 0f;
                };
            }
            catch { return null; }
        }
        /// <summary>
        /// Identical to the dpad reader except that the stick property name is a parameter.
        /// </summary>
        static Func<float> MakeStickAxisReader(string stickProp, bool xAxis)
        {
            try
            {
                var pi = s_gamepadType.GetProperty(stickProp,
                    BindingFlags.Public | BindingFlags.Instance);
                if (pi == null) return null;
                var readMi = pi.PropertyType.GetMethod("ReadValue",
                    BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (readMi == null) return null;
                return () =>
                {
                    object gp = s_gamepadCurrent.GetValue(null, null);
                    if (gp == null) return 0f;
                    object ctrl = pi.GetValue(gp, null);
                    if (ctrl == null) return 0f;
                    object v = readMi.Invoke(ctrl, null);
                    if (v is Vector2) { var vv = (Vector2)v; return xAxis ? vv.x : vv.y; }
                    return 0f;
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Maintains a persistent pressed/released state per synthetic code:
        /// presses at the on-threshold, releases at the off-threshold.</summary>
        static bool ReadSyntheticHysteresis(KeyCode code)
        {
            float val, onT, offT;
            // Returns false for codes without a case, or when the system is unavailable, and in
            // that case leaves s_latched untouched.
            if (!ReadSyntheticRaw(code, out val, out onT, out offT)) return false;

            bool latched;
            // A code never seen before starts released, because TryGetValue yields false.
            s_latched.TryGetValue(code, out latched);
            // Stick example (on 0.6, off 0.45): 0.5 while released stays released, 0.6 presses,
            // falling back to 0.5 stays pressed, and 0.45 releases.
            if (latched)
            {
                if (val <= offT) latched = false;
            }
            else
            {
                if (val >= onT) latched = true;
            }
            // Written back on every call, so every caller that evaluates a code moves the same
            // latch.
            s_latched[code] = latched;
            return latched;
        }

        /// <summary>Provide per-code value + (onThresh, offThresh); Down/Left codes
        /// read the negated axis. Returns false when the Input System is unavailable
        /// or the code isn't synthetic.</summary>
        static bool ReadSyntheticRaw(KeyCode code, out float val, out float onT, out float offT)
        {
            // Outputs are zeroed first, so every false return leaves val, onT and offT at 0.
            val = 0; onT = 0; offT = 0;
            if (!s_systemAvailable) return false;
            try
            {
                switch (code)
                {
                    // A missing reader gives 0, which is below every on-threshold, so that code
                    // never presses.
                    case Pad_LT:    val = s_readLT != null ? s_readLT() : 0; onT = TriggerOn; offT = TriggerOff; return true;
                    case Pad_RT:    val = s_readRT != null ? s_readRT() : 0; onT = TriggerOn; offT = TriggerOff; return true;
                    // DPad: treat each direction as a positive-only axis —
                    // negate for Down/Left.
                    case Pad_DUp:    val = s_readDpadY != null ? s_readDpadY() : 0;  onT = DpadOn; offT = 0.25f; return true;
                    // Down and Left negate the axis so each direction compares a positive value. A
                    // dpad y of -1 gives DDown a value of 1, which passes 0.5, while DUp gets -1
                    // and stays released.
                    case Pad_DDown:  val = -(s_readDpadY != null ? s_readDpadY() : 0); onT = DpadOn; offT = 0.25f; return true;
                    case Pad_DLeft:  val = -(s_readDpadX != null ? s_readDpadX() : 0); onT = DpadOn; offT = 0.25f; return true;
                    case Pad_DRight: val = (s_readDpadX != null ? s_readDpadX() : 0);  onT = DpadOn; offT = 0.25f; return true;
                    // Sticks use the same sign scheme with the wider stick gates: a left stick x
                    // of -0.7 presses LSLeft, and LSRight sees -0.7.
                    case Pad_LSUp:    val = s_readLSY != null ? s_readLSY() : 0;        onT = StickOn; offT = StickOff; return true;
                    case Pad_LSDown:  val = -(s_readLSY != null ? s_readLSY() : 0);     onT = StickOn; offT = StickOff; return true;
                    case Pad_LSLeft:  val = -(s_readLSX != null ? s_readLSX() : 0);     onT = StickOn; offT = StickOff; return true;
                    case Pad_LSRight: val = (s_readLSX != null ? s_readLSX() : 0);      onT = StickOn; offT = StickOff; return true;
                    case Pad_RSUp:    val = s_readRSY != null ? s_readRSY() : 0;        onT = StickOn; offT = StickOff; return true;
                    case Pad_RSDown:  val = -(s_readRSY != null ? s_readRSY() : 0);     onT = StickOn; offT = StickOff; return true;
                    case Pad_RSLeft:  val = -(s_readRSX != null ? s_readRSX() : 0);     onT = StickOn; offT = StickOff; return true;
                    case Pad_RSRight: val = (s_readRSX != null ? s_readRSX() : 0);      onT = StickOn; offT = StickOff; return true;
                }
            }
            catch { return false; }
            // Reached only for codes that have no case, such as 806..809.
            return false;
        }
    }

    // ─── DART per-frame Input-System ticker ───────────────────────────────
    // Calls DartPadInput.Tick() once per frame so the edge dictionaries
    // (s_now/s_prev) get populated. Runs late in the frame (execution order
    // 30000, in LateUpdate).
    [UnityEngine.DefaultExecutionOrder(30000)]
    internal sealed class DartPadInputTicker : MonoBehaviour
    {
        void LateUpdate()
        {
            // Catches everything so a failure in Tick never disturbs the frame loop.
            // s_lastTickFrame is already set before anything can throw, so that frame is not
            // sampled again.
            try { DartPadInput.Tick(); } catch { }
        }
    }
}
