/*
 * Polls which gameplay flags and steering directions the player holds, tracks how long each is
 * held, and draws them through IMGUI as two rows of colored blocks at the bottom-left. Update
 * probes once a second for a keyboard and a non-keyboard input device, and every 0.1 s decides
 * whether the pad or the keyboard is the active source. It then refreshes the per-block held state
 * and timers. OnGUI re-reads the look settings every 0.25 s, rebuilds the key labels from the
 * active device's mapping, and paints each row from the arrays Update filled. Two public entry
 * points let other code ask for a flag's hold state or its bound-key label.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Quantum;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// On-screen input visualizer showing the held gameplay and movement inputs.
    /// </summary>
    internal sealed class DartInputOverlay : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake; any later instance destroys itself, so this refers to the one
        /// live overlay.
        /// </summary>
        public static DartInputOverlay Instance { get; private set; }

        /// <summary>
        /// When false, both Update and OnGUI return early unless layout edit mode is on; Awake
        /// replaces this starting value with the stored setting.
        /// </summary>
        public static bool Enabled { get; private set; } = true;

        /// <summary>
        /// Flips visibility and stores it under K_Enabled; a failed write is ignored, so the change
        /// still holds for the running session.
        /// </summary>
        public static void Toggle()
        {
            Enabled = !Enabled;
            try { DartSettings.SetBool(K_Enabled, Enabled); } catch { /* disk I/O */ }
            Debug.Log("[DartInputOverlay] Enabled=" + Enabled);
        }

        private const string K_Enabled      = "DART_HUD_ShowInput";
        /// <summary>
        /// Setting keys read by the timed refresh in OnGUI; mode accepts basic, binds or advanced,
        /// and scale and opacity are stored as whole percentages.
        /// </summary>
        public  const string K_Mode         = "iv_mode";
        public  const string K_Bg           = "iv_bg";
        public  const string K_Margins      = "iv_margins";
        public  const string K_Scale        = "iv_scale";
        public  const string K_Opacity      = "iv_opacity";
        public  const string K_ColIdle      = "iv_color_idle";
        public  const string K_ColPress     = "iv_color_press";
        /// <summary>
        /// Default hex strings for the idle and pressed block colors, parsed by ParseHex; the Color
        /// fallbacks in OnGUI apply only when a stored string fails to parse.
        /// </summary>
        public  const string DefIdleHex     = "333842";
        public  const string DefPressHex    = "F2C733";

        // ==================================================================
        // InputSystem adapter
        // ==================================================================
        bool _padActive;
        float _lastInputAt;
        /// <summary>
        /// Found lazily by ResolveStellarInput and kept as object, because it is only called
        /// through _miIsUsingKb by reflection.
        /// </summary>
        object _stellarInputSystem;        // StellarInputSystem
        MethodInfo _miIsUsingKb;           // StellarInputSystem.IsPlayerUsingKeyboard(int)
        /// <summary>
        /// Next time ResolveStellarInput may run, so a missing input system is searched for at most
        /// once a second.
        /// </summary>
        float _stellarProbeNext;
        /// <summary>
        /// IsFlagHeld, IsDirHeld and IsFlagHeldPublic all write their boxed enum into this one
        /// array right before each Invoke, so no argument array is allocated per call.
        /// </summary>
        readonly object[] _arg1 = new object[1];   // reusable args box for boxed-enum reflection calls
        static readonly object[] s_isUsingKbArg = { -1 }; // shared, never mutated

        /// <summary>
        /// Unlike IsFlagHeld, which asks only the active device, this returns true if either the
        /// keyboard or the pad reports the flag held. It can trigger the same once-a-second device
        /// probe as Update, and any failure gives false.
        /// </summary>
        public bool IsFlagHeldPublic(Quantum.InputFlag flag)
        {
            try
            {
                if (_kb == null || _pad == null)
                {
                    if (Time.unscaledTime >= _devProbeNext)
                    {
                        _devProbeNext = Time.unscaledTime + 1f;
                        ProbeDevices();
                    }
                }
                if (_kb != null)
                {
                    // Each device has its own try, so a throw from the keyboard still lets the pad
                    // be asked.
                    try { if (_kb.GetGameplayInputHold(flag)) return true; }
                    catch { /* keyboard stream not authoritative */ }
                }
                if (_pad != null && _padGameHold != null)
                {
                    try
                    {
                        // Invoke returns object, so anything other than a boxed true counts as not
                        // held.
                        _arg1[0] = flag;
                        object r = _padGameHold.Invoke(_pad, _arg1);
                        if (r is bool && (bool)r) return true;
                    }
                    catch { /* pad stream not authoritative */ }
                }
            }
            catch { /* swallow */ }
            return false;
        }

        /// <summary>
        /// Wraps the flag in a throwaway block so outside callers get the overlay's own label
        /// lookup. A null label becomes empty, because lookup matches on the flag only.
        /// </summary>
        public string ResolveFlagLabelPublic(Quantum.InputFlag flag, string humanLabel)
        {
            return ResolveKeyLabel(new Block(flag, humanLabel ?? "", ""));
        }

        /// <summary>
        /// Caches the scene's input system and its public instance IsPlayerUsingKeyboard(int)
        /// method. Each part is looked up only while still null. Failures are logged, not thrown,
        /// and leave the fields null for the next throttled try.
        /// </summary>
        void ResolveStellarInput()
        {
            try
            {
                if (_stellarInputSystem == null)
                    _stellarInputSystem = UnityEngine.Object.FindObjectOfType<StellarInputSystem>();
                if (_stellarInputSystem != null && _miIsUsingKb == null)
                {
                    _miIsUsingKb = _stellarInputSystem.GetType().GetMethod(
                        "IsPlayerUsingKeyboard",
                        BindingFlags.Public | BindingFlags.Instance,
                        null,
                        new[] { typeof(int) },
                        null);
                }
            }
            catch (Exception ex) { Debug.LogWarning("[DartInputOverlay] ResolveStellarInput: " + ex.Message); }
        }

        // ==================================================================
        // Captured devices
        // ==================================================================
        StellarPCKeyboard _kb;
        /// <summary>
        /// Captured once by ProbeDevices and never replaced afterwards, while _kb is reassigned on
        /// every probe that finds a keyboard.
        /// </summary>
        object _pad;                       // StellarInputDevice of the gamepad, or null
        MethodInfo _padGameHold;           // GetGameplayInputHold(InputFlag) -> bool
        MethodInfo _padMoveHold;           // GetMovementInputHold(InputDirection) -> bool
        PropertyInfo _padMapping;          // CurrentInputMapping (platform mapping)
        /// <summary>
        /// Shared by Update and IsFlagHeldPublic, so the two callers together probe at most once a
        /// second.
        /// </summary>
        float _devProbeNext;

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------
        void Awake()
        {
            // A duplicate removes only this component, leaving the first instance and its state in
            // place.
            if (Instance != null && Instance != this)
            {
                UnityEngine.Object.Destroy(this);
                return;
            }
            Instance = this;
            try { Enabled = DartSettings.GetBool(K_Enabled, true); }
            catch { /* keep default */ }
            // Each row keeps four parallel arrays with one slot per block: press time, live hold
            // length, last finished hold length and held flag. Their lengths must match s_row1 and
            // s_row2, because RefreshHeld and DrawRow index them in step with those rows.
            _r1DownAt  = new float[s_row1.Length];
            _r1HeldDur = new float[s_row1.Length];
            _r1LastDur = new float[s_row1.Length];
            _r1Held    = new bool [s_row1.Length];
            _r2DownAt  = new float[s_row2.Length];
            _r2HeldDur = new float[s_row2.Length];
            _r2LastDur = new float[s_row2.Length];
            _r2Held    = new bool [s_row2.Length];
        }


        /// <summary>
        /// Runs a three-stage poll on unscaled time, so pausing or time scaling does not stretch
        /// the throttles or the hold durations.
        /// </summary>
        void Update()
        {
            // Edit mode keeps polling even while the overlay is hidden or the keybind panel is
            // open, so the blocks still react while being placed.
            if (!Enabled && !DartOverlayLayout.EditMode) return;
            // Keybind panel open: skip the whole poll.
            if (KeybindPanel.IsOpen && !DartOverlayLayout.EditMode) return;

            float now = Time.unscaledTime;

            // --- devices: probe until captured (cheap once found) ---------
            if (_kb == null || _pad == null)
            {
                // Retries at most once a second until both a keyboard and a pad are captured; once
                // both exist, this block is skipped.
                if (now >= _devProbeNext)
                {
                    _devProbeNext = now + 1f;
                    ProbeDevices();
                }
            }

            // --- active-device source (throttled) -------------------------
            if (now >= _srcNext)
            {
                // Source detection runs once per SrcPeriod (0.1 s) instead of every frame.
                _srcNext = now + SrcPeriod;

                bool reported = false;
                try
                {
                    // The first choice is the input system's own keyboard-or-not answer; while
                    // that method is missing, it is looked up again at most once a second.
                    if (_miIsUsingKb == null || _stellarInputSystem == null)
                    {
                        if (now >= _stellarProbeNext)
                        {
                            _stellarProbeNext = now + 1f;
                            ResolveStellarInput();
                        }
                    }
                    if (_miIsUsingKb != null && _stellarInputSystem != null)
                    {
                        // A non-bool result leaves reported false, which drops to the raw Unity
                        // input fallback below.
                        object r = _miIsUsingKb.Invoke(_stellarInputSystem, s_isUsingKbArg);
                        if (r is bool keyb)
                        {
                            _padActive = !keyb;
                            _lastInputAt = now;
                            reported = true;
                        }
                    }
                }
                catch { /* reflection failed -> fall back */ }

                // Fallback rules: any of joystick buttons 0-19 held, or either legacy axis beyond
                // 0.4, marks the pad active. Otherwise any held key marks the keyboard active.
                // With nothing held, the previous choice stays.
                if (!reported)
                {
                    try
                    {
                        bool anyKeyHeld = false;
                        // KeyCode.JoystickButton0 + i steps through the consecutive enum values of
                        // the generic joystick buttons.
                        for (int i = 0; i < 20 && !anyKeyHeld; i++)
                            if (Input.GetKey(KeyCode.JoystickButton0 + i))
                                anyKeyHeld = true;
                        if (!anyKeyHeld
                            && (Mathf.Abs(Input.GetAxisRaw("Horizontal")) > 0.4f
                             || Mathf.Abs(Input.GetAxisRaw("Vertical")) > 0.4f))
                            anyKeyHeld = true;

                        if (anyKeyHeld)
                        {
                            _padActive = true;
                            _lastInputAt = now;
                        }
                        else if (Input.anyKey)
                        {
                            _padActive = false;
                            _lastInputAt = now;
                        }
                    }
                    catch { /* leave _padActive as-is */ }
                }
            }

            // --- hold-state / duration tracking (cheap, every Update) -----
            RefreshHeld(s_row1, _r1Held, _r1DownAt, _r1HeldDur, _r1LastDur, now);
            // Both rows are refreshed after the source is settled, so the hold queries go to the
            // device chosen in this same Update.
            RefreshHeld(s_row2, _r2Held, _r2DownAt, _r2HeldDur, _r2LastDur, now);
        }

        /// <summary>
        /// One overlay cell, holding either a gameplay flag or a steering direction depending on
        /// which constructor built it. IsDir says whether Flag or Dir is meaningful; the other
        /// field keeps its default.
        /// </summary>
        readonly struct Block
        {
            public readonly Quantum.InputFlag Flag;
            public readonly Quantum.InputDirection Dir;
            public readonly string Label;
            public readonly string ShortLabel;
            public readonly bool IsDir;

            public Block(Quantum.InputFlag flag, string label, string shortLabel)
            {
                Flag = flag; Dir = default(Quantum.InputDirection);
                Label = label; ShortLabel = shortLabel; IsDir = false;
            }
            public Block(Quantum.InputDirection dir, string label, string shortLabel)
            {
                Flag = default(Quantum.InputFlag); Dir = dir;
                Label = label; ShortLabel = shortLabel; IsDir = true;
            }
        }

        /// <summary>
        /// Top row of four flag blocks. Label is shown in binds and advanced modes, ShortLabel in
        /// basic mode.
        /// </summary>
        static readonly Block[] s_row1 =
        {
            new Block(Quantum.InputFlag.Jump,    "JUMP",   "jmp"),
            new Block(Quantum.InputFlag.Grapple, "GRAPPLE","grp"),
            new Block(Quantum.InputFlag.Item,    "ITEM",   "item"),
            new Block(Quantum.InputFlag.Boost,   "BOOST",  "bst"),
        };
        /// <summary>
        /// The bottom row mixes two direction blocks with two flag blocks; OnGUI sizes both rows to
        /// the longer row's column count.
        /// </summary>
        static readonly Block[] s_row2 =
        {
            new Block(Quantum.InputDirection.Left,  "LEFT",  "L"),
            new Block(Quantum.InputDirection.Right, "RIGHT", "R"),
            new Block(Quantum.InputFlag.Slide,      "SLIDE", "sld"),
            new Block(Quantum.InputFlag.Taunt,      "TAUNT", "tnt"),
        };

        float[] _r1DownAt, _r1HeldDur, _r1LastDur;
        bool[]  _r1Held;
        float[] _r2DownAt, _r2HeldDur, _r2LastDur;
        bool[]  _r2Held;

        /// <summary>
        /// Detects press and release edges by comparing with last frame's held flag. Example:
        /// pressed at 3.00 and last seen held at 3.48, heldDur reaches 0.48. When released at 3.50,
        /// that 0.48 is copied to lastDur, which advanced mode shows until the next press.
        /// </summary>
        void RefreshHeld(Block[] row, bool[] held, float[] downAt, float[] heldDur, float[] lastDur, float now)
        {
            for (int i = 0; i < row.Length; i++)
            {
                bool h = row[i].IsDir ? IsDirHeld(row[i].Dir) : IsFlagHeld(row[i].Flag);
                // downAt is set before heldDur is computed, so the first held frame gives 0
                // instead of a span measured from an older press.
                if (h && !held[i])
                    downAt[i] = now;                       // just pressed
                if (h)
                    heldDur[i] = now - downAt[i];          // live hold duration
                else if (held[i])
                    lastDur[i] = heldDur[i];               // just released -> keep for the duration label
                held[i] = h;
            }
        }

        // ==================================================================
        // Keyboard binding -- WRAPPER API (not raw Enum + Key)
        // ==================================================================

        void ProbeDevices()
        {
            // Walks the device list. Any keyboard device replaces _kb, and the first other
            // non-null device becomes _pad only if none is held yet. Its hold methods and mapping
            // are looked up by name; if a method is not found, that field stays null and the pad
            // path is skipped in the hold checks.
            try
            {
                var sis = UnityEngine.Object.FindObjectOfType<StellarInputSystem>();
                // With no input system or device list yet, the fields are left as they are for the
                // next throttled probe.
                if (sis == null || sis.InputDevices == null) return;
                foreach (var dev in sis.InputDevices)
                {
                    if (dev == null) continue;
                    var kb = dev as StellarPCKeyboard;
                    if (kb != null) _kb = kb;
                    else if (_pad == null)
                    {
                        _pad = dev;
                        var t = dev.GetType();
                        _padGameHold = t.GetMethod("GetGameplayInputHold");
                        _padMoveHold = t.GetMethod("GetMovementInputHold");
                        _padMapping  = t.GetProperty("CurrentInputMapping");
                    }
                }
            }
            catch { /* swallow */ }
        }

        /// <summary>
        /// Pad data is used only when the last source check chose the pad and a pad was actually
        /// captured; otherwise every lookup goes to the keyboard.
        /// </summary>
        bool UsePad { get { return _padActive && _pad != null; } }

        /// <summary>
        /// Tries the pad mapping first when the pad is active; an empty result falls through to the
        /// keyboard bindings, where the first match by direction or flag wins. No match, no device
        /// or any exception gives the dash placeholder.
        /// </summary>
        string ResolveKeyLabel(Block b)
        {
            try
            {
                // Controller active -- read the pad's mapping.
                if (UsePad && _padMapping != null)
                {
                    object mapping = _padMapping.GetValue(_pad, null);
                    string pad = ResolveFromMapping(mapping, b);
                    if (!string.IsNullOrEmpty(pad)) return pad;
                }

                // Keyboard -- the CUSTOM KEYBINDING source.
                if (_kb != null)
                {
                    // The keyboard mapping is read through the typed API, while the pad mapping is
                    // read by reflection.
                    var map = _kb.CurrentInputMapping;
                    if (b.IsDir)
                    {
                        foreach (var m in map.MovementInputs)
                            if (m.Direction == b.Dir) return PrettyKey(m.Key);
                    }
                    else
                    {
                        foreach (var m in map.GameplayInputs)
                            if (m.GameplayKey == b.Flag) return PrettyKey(m.Key);
                    }
                }
            }
            catch { /* swallow */ }
            return "\u2014";
        }

        /// <summary>
        /// Reads MovementInputs or GameplayInputs from the mapping, as a field or a property, and
        /// walks it as a plain IEnumerable. It returns the key name of the first entry whose
        /// Direction or GameplayKey matches the block. Entries without that field are skipped, and
        /// no match returns empty so the caller can fall back.
        /// </summary>
        string ResolveFromMapping(object mapping, Block b)
        {
            if (mapping == null) return "";
            try
            {
                string listName = b.IsDir ? "MovementInputs" : "GameplayInputs";
                // A public field wins; the property is used only when no field has that name.
                MemberInfo listMember = mapping.GetType().GetField(listName)
                    ?? mapping.GetType().GetProperty(listName) as MemberInfo;
                FieldInfo lf = listMember as FieldInfo;
                PropertyInfo lp = listMember as PropertyInfo;
                object raw = lf != null ? lf.GetValue(mapping) : (lp != null ? lp.GetValue(mapping, null) : null);
                var enumerable = raw as System.Collections.IEnumerable;
                if (enumerable == null) return "";

                foreach (var entry in enumerable)
                {
                    if (entry == null) continue;
                    var et = entry.GetType();
                    if (b.IsDir)
                    {
                        var df = et.GetField("Direction");
                        if (df == null) continue;
                        // The value is unboxed straight to the enum, so a field of another type
                        // throws, and the catch ends the whole search with empty.
                        if ((InputDirection)df.GetValue(entry) != b.Dir) continue;
                        return PadKeyName(et, entry);
                    }
                    else
                    {
                        var gf = et.GetField("GameplayKey");
                        if (gf == null) continue;
                        if ((InputFlag)gf.GetValue(entry) != b.Flag) continue;
                        return PadKeyName(et, entry);
                    }
                }
            }
            catch { /* swallow */ }
            return "";
        }

        /// <summary>
        /// Shortens the entry's Key name for a narrow cell: it drops Button, turns DPad into D and
        /// the stick names into LS and RS, cuts to six characters, then upper-cases. Example:
        /// DPadUp gives DUp, then DUP.
        /// </summary>
        static string PadKeyName(Type entryType, object entry)
        {
            try
            {
                var kf = entryType.GetField("Key");
                if (kf == null) return "";
                object kv = kf.GetValue(entry);
                if (kv == null) return "";
                string nm = kv.ToString();
                // Keep a tight label.
                nm = nm.Replace("Button", "").Replace("DPad", "D");
                nm = nm.Replace("LeftStick", "LS").Replace("RightStick", "RS");
                // BuildKeys also caps labels at six characters, so both limits agree.
                if (nm.Length > 6) nm = nm.Substring(0, 6);
                return nm.ToUpperInvariant();
            }
            catch { return ""; }
        }

        // ------------------------------------------------------------------
        // Poll -- device-owned StellarInputDevice methods.
        // ------------------------------------------------------------------
        bool IsFlagHeld(Quantum.InputFlag flag)
        {
            // Asks only the active source: the pad by reflection when UsePad is true and its
            // method was found, otherwise the keyboard. Any throw reads as not held, so the block
            // stays idle.
            try
            {
                if (UsePad && _padGameHold != null)
                {
                    _arg1[0] = flag;
                    object r = _padGameHold.Invoke(_pad, _arg1);
                    return r is bool && (bool)r;
                }
                if (_kb != null) return _kb.GetGameplayInputHold(flag);
            }
            catch { /* swallow */ }
            return false;
        }

        /// <summary>
        /// Same rule as IsFlagHeld for steering, using the movement hold method.
        /// </summary>
        bool IsDirHeld(Quantum.InputDirection dir)
        {
            try
            {
                if (UsePad && _padMoveHold != null)
                {
                    _arg1[0] = dir;
                    object r = _padMoveHold.Invoke(_pad, _arg1);
                    return r is bool && (bool)r;
                }
                if (_kb != null) return _kb.GetMovementInputHold(dir);
            }
            catch { /* swallow */ }
            return false;
        }

        /// <summary>
        /// Maps common keys to short glyphs, then falls back to the enum name. Digit keys lose
        /// their prefix (Digit5 gives 5), Numpad keys become N plus the rest (Numpad7 gives N7),
        /// and any other key is upper-cased, which BuildKeys may later cut to six characters.
        /// </summary>
        static string PrettyKey(UnityEngine.InputSystem.Key k)
        {
            switch (k)
            {
                case UnityEngine.InputSystem.Key.None:        return "\u2014";
                case UnityEngine.InputSystem.Key.Space:       return "SPACE";
                case UnityEngine.InputSystem.Key.Enter:       return "ENTER";
                case UnityEngine.InputSystem.Key.Escape:      return "ESC";
                case UnityEngine.InputSystem.Key.Tab:         return "TAB";
                case UnityEngine.InputSystem.Key.Backspace:   return "BKSP";
                case UnityEngine.InputSystem.Key.LeftShift:   return "LSHFT";
                case UnityEngine.InputSystem.Key.RightShift:  return "RSHFT";
                case UnityEngine.InputSystem.Key.LeftCtrl:    return "LCTRL";
                case UnityEngine.InputSystem.Key.RightCtrl:   return "RCTRL";
                case UnityEngine.InputSystem.Key.LeftAlt:     return "LALT";
                case UnityEngine.InputSystem.Key.RightAlt:    return "RALT";
                case UnityEngine.InputSystem.Key.LeftArrow:   return "<";
                case UnityEngine.InputSystem.Key.RightArrow:  return ">";
                case UnityEngine.InputSystem.Key.UpArrow:     return "^";
                case UnityEngine.InputSystem.Key.DownArrow:   return "v";
                case UnityEngine.InputSystem.Key.LeftBracket: return "[";
                case UnityEngine.InputSystem.Key.RightBracket:return "]";
                case UnityEngine.InputSystem.Key.Semicolon:   return ";";
                case UnityEngine.InputSystem.Key.Comma:       return ",";
                case UnityEngine.InputSystem.Key.Period:      return ".";
                case UnityEngine.InputSystem.Key.Slash:       return "/";
                case UnityEngine.InputSystem.Key.Backslash:   return "\\";
                case UnityEngine.InputSystem.Key.Quote:       return "'";
                case UnityEngine.InputSystem.Key.Backquote:   return "`";
                case UnityEngine.InputSystem.Key.Minus:       return "-";
                case UnityEngine.InputSystem.Key.Equals:      return "=";
            }
            string s = k.ToString();
            if (s.StartsWith("Digit") && s.Length > 5)  return s.Substring(5);
            if (s.StartsWith("Numpad"))                 return "N" + s.Substring(6);
            return s.ToUpperInvariant();
        }

        // ==================================================================
        // IMGUI
        //
        // OnGUI draws in top-left GUI coordinates. The overlay sits at the
        // bottom-left, 14px in from each edge.
        // ==================================================================
        static bool SafeBool(string k, bool d)
        {
            // A throwing settings store gives the default instead of breaking the GUI pass.
            try { return DartSettings.GetBool(k, d); } catch { return d; }
        }
        static string SafeStr(string k, string d)
        {
            try { return DartSettings.GetString(k, d); } catch { return d; }
        }

        /// <summary>
        /// Styles and 1x1 textures are built lazily on the first repaint, because Unity allows
        /// GUI.skin to be read only inside OnGUI.
        /// </summary>
        GUIStyle  _styKey, _styLabel, _styTime;
        Texture2D _panelBg, _blockTex;

        /// <summary>
        /// Cached settings, refreshed every 0.25 s in OnGUI; the starting colors match the
        /// fallbacks used when parsing fails.
        /// </summary>
        string _cfgMode = "";
        bool   _cfgBg = true, _cfgMarg = true;
        float  _cfgScale = 1f, _cfgOp = 1f;
        Color  _cfgIdle = new Color(0.2f, 0.22f, 0.26f, 0.95f), _cfgPress = new Color(0.95f, 0.78f, 0.2f, 0.95f);

        /// <summary>
        /// Per-row key labels from BuildKeys. The Ds arrays cache each duration's text and the
        /// hundredths value it was built from, so a new string is made only when the shown value
        /// changes.
        /// </summary>
        string[] _r1Keys, _r2Keys;
        int[]    _r1DsKey, _r2DsKey;
        string[] _r1DsStr, _r2DsStr;

        /// <summary>
        /// Next allowed times for the source check in Update and the settings refresh in OnGUI;
        /// both start at 0, so the first call runs immediately.
        /// </summary>
        float _srcNext, _cfgNext;
        const float SrcPeriod = 0.1f;

        /// <summary>
        /// Parses a stored string and clamps it to the range. Example: 250 with range 50-200 gives
        /// 200. Unparsable text or a throw returns the default unclamped.
        /// </summary>
        static int ReadInt(string k, int d, int min, int max)
        {
            try
            {
                int v;
                if (int.TryParse(DartSettings.GetString(k, d.ToString()), out v))
                    return Mathf.Clamp(v, min, max);
            }
            catch { /* keep default */ }
            return d;
        }
        /// <summary>
        /// Reads the first six hex digits after an optional leading #, ignores anything after them,
        /// and always sets alpha to 0.97. Example: FF8000 gives r=1, g=128/255, b=0. Null, short or
        /// invalid input gives the fallback.
        /// </summary>
        static Color ParseHex(string hex, Color fallback)
        {
            if (string.IsNullOrEmpty(hex)) return fallback;
            hex = hex.TrimStart('#');
            if (hex.Length < 6) return fallback;
            try
            {
                int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                int b = Convert.ToInt32(hex.Substring(4, 2), 16);
                return new Color(r / 255f, g / 255f, b / 255f, 0.97f);
            }
            catch { return fallback; }
        }
        /// <summary>
        /// Writes the private style fields directly by reflection. If a field is not found or the
        /// write throws, the style keeps its value; SetBold writes 1, the value of FontStyle.Bold.
        /// </summary>
        static void SetRichText(GUIStyle s, bool on)
        { try { var f = typeof(GUIStyle).GetField("m_RichText", BindingFlags.Instance | BindingFlags.NonPublic);
                if (f != null) f.SetValue(s, on ? 1 : 0); } catch { } }
        static void SetBold(GUIStyle s)
        { try { var f = typeof(GUIStyle).GetField("m_FontStyle", BindingFlags.Instance | BindingFlags.NonPublic);
                if (f != null) f.SetValue(s, 1); } catch { } }

        /// <summary>
        /// Creates each cached object only while it is null, so this costs little per repaint and
        /// rebuilds anything Unity destroyed. The 1x1 textures are stretched by DrawTexture, and
        /// HideAndDontSave keeps them out of the hierarchy and scene saves.
        /// </summary>
        void EnsureStyles()
        {
            if (_panelBg == null)
            {
                _panelBg = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _panelBg.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.55f));
                _panelBg.Apply();
                _panelBg.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_blockTex == null)
            {
                _blockTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _blockTex.SetPixel(0, 0, Color.white);
                _blockTex.Apply();
                _blockTex.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_styKey == null)
            {
                // This runs only from OnGUI, so GUI.skin can be read here; copying its label style
                // keeps the skin's font.
                _styKey = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _styKey.alignment = TextAnchor.MiddleCenter;
                _styKey.fontSize = 15;
                SetBold(_styKey);
            }
            if (_styLabel == null)
            {
                _styLabel = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _styLabel.alignment = TextAnchor.MiddleCenter;
                _styLabel.fontSize = 11;
            }
            if (_styTime == null)
            {
                _styTime = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _styTime.alignment = TextAnchor.MiddleCenter;
                _styTime.fontSize = 11;
                SetBold(_styTime);
            }
        }

        /// <summary>
        /// BeginOverlay is called for every event type, but drawing happens only on Repaint.
        /// </summary>
        void OnGUI()
        {
            if (!Enabled && !DartOverlayLayout.EditMode) return;
            if (KeybindPanel.IsOpen && !DartOverlayLayout.EditMode) return;   // same rule as Update()
            var e = Event.current;
            if (e == null) return;
            // Styles are built only on Repaint; other events return at the Repaint check below,
            // before any style is used.
            if (e.type == EventType.Repaint) EnsureStyles();

            // Re-read settings on a timer instead of per repaint.
            if (Time.unscaledTime >= _cfgNext)
            {
                _cfgNext = Time.unscaledTime + 0.25f;
                _cfgMode  = ReadMode();
                _cfgBg    = SafeBool(K_Bg, true);
                _cfgMarg  = SafeBool(K_Margins, true);
                // Scale is stored as a percent, so 150 gives 1.5; the outer clamp keeps it within
                // 0.5-2.
                _cfgScale = Mathf.Clamp(ReadInt(K_Scale, 100, 50, 200) * 0.01f, 0.5f, 2f);
                _cfgOp    = Mathf.Clamp01(ReadInt(K_Opacity, 100, 0, 100) * 0.01f);
                _cfgIdle  = ParseHex(SafeStr(K_ColIdle, DefIdleHex), new Color(0.2f, 0.22f, 0.26f, 0.95f));
                _cfgPress = ParseHex(SafeStr(K_ColPress, DefPressHex), new Color(0.95f, 0.78f, 0.2f, 0.95f));
                // Key labels are rebuilt on the same 0.25 s timer, so a rebind or a pad/keyboard
                // switch shows within a quarter second.
                _r1Keys = BuildKeys(s_row1, _r1Keys);
                _r2Keys = BuildKeys(s_row2, _r2Keys);
            }

            string mode = _cfgMode;
            bool   bg   = _cfgBg;
            bool   mg   = _cfgMarg;
            float  s    = _cfgScale;
            float  op   = _cfgOp;

            // Sizes at scale 1: blocks are 66x64, gaps of 5 and 4 apply only with margins, and
            // padding of 10 applies only with the background. Example at scale 1 with both on:
            // width 20 + 4*66 + 3*5 = 299, height 20 + 128 + 4 = 152.
            float blockW = 66f  * s;
            float blockH = 64f  * s;
            float gapX   = mg ? 5f * s : 0f;
            float pad    = bg ? 10f * s : 0f;
            float gapY   = mg ? 4f * s : 0f;

            int   cols   = Mathf.Max(s_row1.Length, s_row2.Length);
            float contentW = pad * 2 + cols * blockW + (cols - 1) * gapX;
            float contentH = pad * 2 + blockH * 2 + gapY;

            // Default spot is 14 px in from the left and bottom edges; subtracting the height from
            // Screen.height turns it into top-left GUI coordinates.
            Rect boxLocal = new Rect(14f, Screen.height - contentH - 14f, contentW, contentH);
            // All drawing below uses the returned rect, not boxLocal.
            Rect box = DartOverlayLayout.BeginOverlay("input", boxLocal, "Input");
            // Only Repaint draws; other events end here, once BeginOverlay has seen them.
            if (e.type != EventType.Repaint) return;

            if (bg)
            {
                Color old = GUI.color;
                // Opacity tints the already translucent panel texture, so the panel's final alpha
                // is 0.55 times op.
                GUI.color = new Color(1f, 1f, 1f, op);
                GUI.DrawTexture(box, _panelBg);
                GUI.color = old;
            }

            Color idle  = _cfgIdle;
            Color press = _cfgPress;

            float rowY1 = box.y + pad;
            DrawRow(box.x + pad, rowY1, blockW, blockH, gapX, s, mode,
                    s_row1, _r1Keys, _r1Held, _r1HeldDur, _r1LastDur, idle, press, op, ref _r1DsKey, ref _r1DsStr);
            // The second row starts one block height plus the vertical gap below the first.
            float rowY2 = rowY1 + blockH + gapY;
            DrawRow(box.x + pad, rowY2, blockW, blockH, gapX, s, mode,
                    s_row2, _r2Keys, _r2Held, _r2HeldDur, _r2LastDur, idle, press, op, ref _r2DsKey, ref _r2DsStr);

            DartOverlayLayout.EndOverlay();
        }

        /// <summary>Resolve each block's key glyph once per settings refresh.</summary>
        string[] BuildKeys(Block[] row, string[] cache)
        {
            // Reuses the cache when its length fits. An empty label becomes a dash, and longer
            // ones are cut to six characters.
            if (cache == null || cache.Length != row.Length) cache = new string[row.Length];
            for (int i = 0; i < row.Length; i++)
            {
                string k = ResolveKeyLabel(row[i]);
                if (string.IsNullOrEmpty(k)) k = "—";            // em dash
                else if (k.Length > 6) k = k.Substring(0, 6);
                cache[i] = k;
            }
            return cache;
        }

        /// <summary>
        /// Draws one row left to right at a pitch of w plus gap. Each fill is the pressed or idle
        /// color with its alpha scaled by the opacity, and text is dark or light depending on the
        /// fill's brightness.
        /// </summary>
        void DrawRow(float x, float y, float w, float h, float gap, float s, string mode,
                     Block[] row, string[] keys, bool[] held, float[] heldDur, float[] lastDur,
                     Color idle, Color press, float alpha, ref int[] dsKey, ref string[] dsStr)
        {
            bool isAdv = mode == "advanced";
            // Duration caches are created only in advanced mode; other modes never read them, so
            // they may stay null.
            if (isAdv && (dsStr == null || dsStr.Length != row.Length)) { dsStr = new string[row.Length]; dsKey = new int[row.Length]; }

            for (int i = 0; i < row.Length; i++)
            {
                Rect r = new Rect(x + i * (w + gap), y, w, h);
                bool on = held[i];
                Color fill = on ? press : idle;

                Color oldC  = GUI.color;
                Color blockC = fill; blockC.a *= alpha;
                GUI.color = blockC;
                GUI.DrawTexture(r, _blockTex);
                GUI.color = oldC;

                // Weighted brightness of the fill; above 0.6 it gets near-black text. Example:
                // fill (0.95, 0.78, 0.2) gives 0.284 + 0.458 + 0.023 = 0.765, so the text is dark.
                Color textC = (fill.r * 0.299f + fill.g * 0.587f + fill.b * 0.114f > 0.6f)
                    ? new Color(0.08f, 0.08f, 0.08f, alpha)
                    : new Color(0.96f, 0.96f, 0.96f, alpha);

                // Sizes and colors are set for each block, because every cell in both rows shares
                // these three styles.
                _styKey.fontSize   = Mathf.RoundToInt(15f * s);
                _styLabel.fontSize = Mathf.RoundToInt((mode == "basic" ? 14f : 11f) * s);
                _styTime.fontSize  = Mathf.RoundToInt(11f * s);
                _styKey.normal.textColor   = textC;
                _styLabel.normal.textColor = textC;
                _styTime.normal.textColor  = textC;

                // basic shows only the short label; binds shows key and label; advanced adds a
                // hold time and moves the label up 2 scaled px to make room.
                if (mode == "basic")
                {
                    GUI.Label(r, row[i].ShortLabel, _styLabel);
                }
                else
                {
                    string keyStr = (keys != null && i < keys.Length && keys[i] != null) ? keys[i] : "\u2014";
                    GUI.Label(new Rect(r.x, r.y + 4f * s, r.width, 22f * s), keyStr, _styKey);
                    GUI.Label(new Rect(r.x, r.y + (isAdv ? 26f : 28f) * s, r.width, 20f * s),
                        row[i].Label, _styLabel);
                    if (isAdv)
                    {
                        // Shows the live hold while pressed, else the last finished hold, and a
                        // dash below 0.005 s. The cache key is hundredths: 1.234 s gives 123, so
                        // the text 1.23s is rebuilt only when that number changes.
                        float  d    = on ? heldDur[i] : lastDur[i];
                        int    ms   = d < 0.005f ? -1 : (int)(d * 100f + 0.5f);
                        string dsStr2 = dsStr[i];
                        if (ms != dsKey[i] || dsStr2 == null)
                        {
                            dsStr2 = ms < 0 ? "\u2014" : (d.ToString("0.00") + "s");
                            dsKey[i] = ms; dsStr[i] = dsStr2;
                        }
                        GUI.Label(new Rect(r.x, r.y + 46f * s, r.width, 18f * s), dsStr2, _styTime);
                    }
                }
            }
        }

        // ------------------------------------------------------------------
        static string ReadMode()
        {
            // Unknown or unreadable values fall back to binds, so DrawRow only ever sees one of
            // the three known modes.
            try
            {
                string m = DartSettings.GetString(K_Mode, "binds");
                if (m == "basic" || m == "binds" || m == "advanced") return m;
            }
            catch { }
            return "binds";
        }
    }
}
