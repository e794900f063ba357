/*
 * Adds two optional chat fixes, scrolling the chat with the mouse wheel and enabling chat on the
 * online map-pick screen, by editing the third-party chat box's private fields through reflection.
 * Update runs a slow tick every quarter second that re-reads both settings toggles, binds to the
 * current ChatBoxManager and chat box, and applies or reverts the scroll patch to match the
 * toggle. Every frame it then turns the wheel direction into a one-step change of the chat box's
 * scrollValue. The wheel direction comes from the Input System, or from an OnGUI poll once that
 * read has thrown. Field handles are looked up once per process and shared by all instances.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Dart.Runtime
{
    // Two small chat fixes, each behind a settings toggle:
    //
    //   (1) SCROLLBAR / WHEEL SCROLLING. When on, UltimateChatBox's own scrollbar is switched on
    //       (useScrollbar=true, visibleOnlyOnHover=true) and the mouse wheel moves its scrollValue.
    //       Wheel input is read through the Input System (Mouse device), with an IMGUI
    //       ScrollWheel poll as fallback if that read fails. Each wheel movement flashes the
    //       scrollbar. Turning the toggle off restores the chat box's original settings.
    //   (2) ENABLE CHAT ON THE MAP PICK SCREEN. While the LevelSelectOnline screen is open and no
    //       level has started, a disabled chat box is enabled and given the character-select
    //       display config (a few tries at most).
    internal sealed class DartChatPlus : MonoBehaviour
    {
        /// <summary>
        /// Settings keys read through DartSettings.GetBool; both default to true when missing or
        /// when the read throws.
        /// </summary>
        public const string K_Scroll = "chat_scroll";
        public const string K_MapPick = "chat_mappick";

        private const float LinesPerNotch = 3f;           // written to the chat box's mouseScrollSpeed
        /// <summary>
        /// Seconds of unscaled time between slow ticks, so a paused or rescaled game still keeps
        /// re-checking settings and bindings.
        /// </summary>
        private const float SlowHz = 0.25f;
        /// <summary>
        /// Upper bound on EnableChatBox attempts per visit to the map-pick screen; the counter
        /// resets when another screen is shown.
        /// </summary>
        private const int MapPickMaxTries = 3;
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // ---- reflection, bound once ----
        private static bool s_reflected, s_reflectOk;
        /// <summary>
        /// Handles stay null when the chat box lacks the member; only the five fields checked in
        /// Reflect are required, and every other handle is null-checked at each use.
        /// </summary>
        private static FieldInfo s_fUseScrollbar, s_fVisibleOnlyOnHover, s_fMouseScrollSpeed, s_fScrollValue;
        private static FieldInfo s_fScrollbarBase, s_fScrollbarCanvasGroup;
        private static FieldInfo s_fChatContentBox, s_fVisibleBox;
        private static FieldInfo s_fScrollbarToggle, s_fScrollbarToggleLerp, s_fInactiveTime;
        private static MethodInfo s_mSetScrollbarActive;
        private static FieldInfo s_fCurrentScreen, s_fLevelStarted;

        /// <summary>
        /// Refreshed on each slow tick, so a settings change takes effect within about 0.25 s.
        /// </summary>
        private bool _scrollOn = true;                    // mirrors of the DartSettings toggles
        private bool _mapOn = true;
        private ChatBoxManager _cbm;
        private TankAndHealerStudioAssets.UltimateChatBox _box;
        private RectTransform _content, _visible;
        private RectTransform _sbBase;
        private CanvasGroup _sbGroup;

        /// <summary>
        /// True only after ApplyScrollPatch has written every field; Bind and Unbind clear it, so a
        /// newly bound chat box is patched again on the next slow tick.
        /// </summary>
        private bool _patched;                            // currently driving the scrollbar pipeline
        /// <summary>
        /// Values captured from the chat box just before patching, written back by
        /// RevertScrollPatch.
        /// </summary>
        private bool _origUseScrollbar, _origHoverOnly, _origBaseActive;
        private float _origSpeed;
        private float _nextSlow;
        private int _mapTries;

        private bool _wheelViaImgui;                      // Input System read failed: use IMGUI events
        /// <summary>
        /// Written only by OnGUI in fallback mode and cleared at the end of each Update; because
        /// OnGUI runs after Update, a wheel event is consumed on the following frame.
        /// </summary>
        private float _imguiWheel;                        // this frame's wheel sign (ScrollWheel events)

        private static bool s_loggedBind, s_loggedReflect;

        // ---------------------------------------------------------------- tick

        private void Update()
        {
            try
            {
                // Slow work runs before the wheel step, so a patch applied this frame can already
                // take wheel input.
                if (Time.unscaledTime >= _nextSlow)
                {
                    _nextSlow = Time.unscaledTime + SlowHz;
                    SlowTick();
                }
                if (_scrollOn && _patched && _box != null) WheelTick();
                // Cleared even when WheelTick did not run, so a stale direction never carries over
                // to a later frame.
                _imguiWheel = 0f; // OnGUI sets it again on the next ScrollWheel event
            }
            catch { }
        }

        private void SlowTick()
        {
            try { _scrollOn = DartSettings.GetBool(K_Scroll, true); } catch { _scrollOn = true; }
            try { _mapOn = DartSettings.GetBool(K_MapPick, true); } catch { _mapOn = true; }

            // If no chat box is bound, neither the scroll patch nor the map-pick check runs.
            if (!Bind()) return;

            if (_scrollOn && !_patched) ApplyScrollPatch();
            else if (!_scrollOn && _patched) RevertScrollPatch();

            MapPickTick();
        }

        private bool Bind()
        {
            try
            {
                var gm = GameManager.Instance;
                if (gm == null) return false;
                var ui = gm.UIManager;
                if (ui == null) return false;
                var cbm = ui.ChatBoxManager;
                // A missing manager or chat box drops every cached reference, but a missing
                // GameManager or UIManager keeps the previous binding.
                if (cbm == null) { Unbind(); return false; }
                var box = cbm.ChatBox;
                if (box == null) { Unbind(); return false; }
                // Same objects as last time: nothing is reset, so an applied patch stays in place.
                if (cbm == _cbm && box == _box) return true;
                _cbm = cbm;
                _box = box;
                // A new chat box arrived: cached RectTransforms belong to the old one, and
                // clearing _patched makes the next slow tick patch the new box.
                _patched = false;
                _content = _visible = null;
                _sbBase = null;
                _sbGroup = null;
                if (!s_reflected) Reflect();
                if (!s_loggedBind)
                {
                    s_loggedBind = true;
                    Debug.Log($"[DartChatPlus] bound cbm={cbm.GetType().Name} box={box.GetType().Name}"
                        + $" reflectOk={s_reflectOk} boxActive={box.gameObject.activeInHierarchy}");
                }
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DartChatPlus] Bind: {ex.Message}");
                return false;
            }
        }

        private void Unbind()
        {
            _cbm = null;
            _box = null;
            _patched = false;
            _content = _visible = null;
            _sbBase = null;
            _sbGroup = null;
        }

        // ---------------------------------------------------------------- reflection

        private static void Reflect()
        {
            // Set before the lookups so a failing lookup is never retried; s_reflectOk then stays
            // false for the whole process.
            s_reflected = true;
            try
            {
                var T = typeof(TankAndHealerStudioAssets.UltimateChatBox);
                s_fUseScrollbar = T.GetField("useScrollbar", Any);
                s_fVisibleOnlyOnHover = T.GetField("visibleOnlyOnHover", Any);
                s_fMouseScrollSpeed = T.GetField("mouseScrollSpeed", Any);
                s_fScrollValue = T.GetField("scrollValue", Any);
                s_fScrollbarBase = T.GetField("scrollbarBase", Any);
                s_fScrollbarCanvasGroup = T.GetField("scrollbarCanvasGroup", Any);
                s_fChatContentBox = T.GetField("chatContentBox", Any);
                s_fVisibleBox = T.GetField("visibleChatBoundingBox", Any);
                s_fScrollbarToggle = T.GetField("scrollbarToggle", Any);
                s_fScrollbarToggleLerp = T.GetField("scrollbarToggleLerpValue", Any);
                s_fInactiveTime = T.GetField("_inactiveTime", Any);
                // ScrollbarActive is looked up as a property and only its setter is kept,
                // including a non-public one, for FlashScrollbar to invoke.
                var prop = T.GetProperty("ScrollbarActive", Any);
                s_mSetScrollbarActive = prop?.GetSetMethod(true);
                s_fCurrentScreen = typeof(MainMenu).GetField("currentScreen", Any);
                s_fLevelStarted = typeof(LevelSelectOnline).GetField("levelStarted", Any);

                // Only these five members gate scrolling; hover, speed, canvas-group and fade
                // fields are optional.
                s_reflectOk = s_fUseScrollbar != null && s_fScrollValue != null && s_fScrollbarBase != null
                    && s_fChatContentBox != null && s_fVisibleBox != null;
                if (!s_reflectOk && !s_loggedReflect)
                {
                    s_loggedReflect = true;
                    Debug.LogWarning($"[DartChatPlus] UltimateChatBox members missing:"
                        + $" useScrollbar={s_fUseScrollbar != null} scrollValue={s_fScrollValue != null}"
                        + $" scrollbarBase={s_fScrollbarBase != null} chatContentBox={s_fChatContentBox != null}"
                        + $" visibleChatBoundingBox={s_fVisibleBox != null} — chat scrolling disabled");
                }
                // Both warnings share s_loggedReflect, so at most one reflection warning is logged
                // per process.
                if ((s_fCurrentScreen == null || s_fLevelStarted == null) && !s_loggedReflect)
                {
                    s_loggedReflect = true;
                    Debug.LogWarning($"[DartChatPlus] menu members missing: MainMenu.currentScreen={s_fCurrentScreen != null}"
                        + $" LevelSelectOnline.levelStarted={s_fLevelStarted != null}");
                }
            }
            catch (Exception ex)
            {
                s_reflectOk = false;
                Debug.LogWarning($"[DartChatPlus] Reflect: {ex.Message}");
            }
        }

        // ---------------------------------------------------------------- (1) scrolling

        private void ApplyScrollPatch()
        {
            if (!s_reflectOk || _box == null) return;
            try
            {
                // Originals are read before anything is written so RevertScrollPatch can restore
                // them; when the speed field is absent, 1 is stored in its place.
                _origUseScrollbar = (bool)s_fUseScrollbar.GetValue(_box);
                _origHoverOnly = s_fVisibleOnlyOnHover != null && (bool)s_fVisibleOnlyOnHover.GetValue(_box);
                _origSpeed = s_fMouseScrollSpeed != null ? (float)s_fMouseScrollSpeed.GetValue(_box) : 1f;
                _content = s_fChatContentBox.GetValue(_box) as RectTransform;
                _visible = s_fVisibleBox.GetValue(_box) as RectTransform;
                _sbBase = s_fScrollbarBase.GetValue(_box) as RectTransform;
                _sbGroup = s_fScrollbarCanvasGroup != null ? s_fScrollbarCanvasGroup.GetValue(_box) as CanvasGroup : null;
                // Returning here leaves _patched false, so the patch is tried again on every slow
                // tick until all three transforms exist.
                if (_content == null || _visible == null || _sbBase == null)
                {
                    Debug.LogWarning($"[DartChatPlus] scroll patch skipped: content={_content != null} visible={_visible != null}"
                        + $" scrollbarBase={_sbBase != null}");
                    return;
                }

                s_fUseScrollbar.SetValue(_box, true);
                if (s_fVisibleOnlyOnHover != null) s_fVisibleOnlyOnHover.SetValue(_box, true);
                if (s_fMouseScrollSpeed != null) s_fMouseScrollSpeed.SetValue(_box, LinesPerNotch);

                // The scrollbar object is forced active but kept invisible through the canvas
                // group, so only hover or a wheel flash reveals it.
                _origBaseActive = _sbBase.gameObject.activeSelf;
                _sbBase.gameObject.SetActive(true);
                if (_sbGroup != null) _sbGroup.alpha = 0f; // start hidden until hovered or scrolled

                // Positions are recomputed only when the chat box is active in the hierarchy.
                if (_box.gameObject.activeInHierarchy) _box.UpdatePositioning();
                _patched = true;
                Debug.Log($"[DartChatPlus] chat scrolling ON (scrollbar hover-only, {LinesPerNotch} lines/notch; was useScrollbar={_origUseScrollbar})");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DartChatPlus] ApplyScrollPatch: {ex.Message}");
            }
        }

        private void RevertScrollPatch()
        {
            if (_box == null) { _patched = false; return; }
            try
            {
                s_fUseScrollbar.SetValue(_box, _origUseScrollbar);
                if (s_fVisibleOnlyOnHover != null) s_fVisibleOnlyOnHover.SetValue(_box, _origHoverOnly);
                if (s_fMouseScrollSpeed != null) s_fMouseScrollSpeed.SetValue(_box, _origSpeed);
                // The scroll offset is set back to zero, as well as the saved settings.
                if (s_fScrollValue != null) s_fScrollValue.SetValue(_box, 0f);
                if (_sbBase != null) _sbBase.gameObject.SetActive(_origBaseActive);
                if (_sbGroup != null) _sbGroup.alpha = 1f;
                if (_box.gameObject.activeInHierarchy) _box.UpdatePositioning();
                Debug.Log($"[DartChatPlus] chat scrolling OFF (stock chat box restored)");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DartChatPlus] RevertScrollPatch: {ex.Message}");
            }
            // Cleared even after an exception, so a failed revert is not attempted again.
            _patched = false;
        }

        private void WheelTick()
        {
            try
            {
                // only scroll while the chat input field is enabled and the box is interactable,
                // and not while the keybind panel is open
                if (!_box.InputFieldEnabled || _box.InputOnChatBox || !_box.Interactable) return;
                if (!_box.gameObject.activeInHierarchy) return;
                if (KeybindPanel.IsOpen) return;

                float w = ReadWheel();
                if (w == 0f) return;
                if (_content == null || _visible == null) return;
                // Example: content 300 high in a 200-high visible box scrolls; content 150 high
                // does not, and nothing flashes.
                if (_content.sizeDelta.y <= _visible.sizeDelta.y) return; // nothing to scroll through
                float cur = (float)s_fScrollValue.GetValue(_box);
                // Each frame with wheel movement adds exactly +1 or -1 regardless of wheel
                // magnitude, so one frame gives one step.
                s_fScrollValue.SetValue(_box, cur + w); // sign only
                FlashScrollbar();
            }
            catch { }
        }

        // ---- wheel input ----

        private float ReadWheel()
        {
            // The first exception switches to the IMGUI path for the rest of this component's
            // life; OnGUI begins recording from then on.
            if (!_wheelViaImgui)
            {
                try { return ReadWheelInputSystem(); }
                catch (Exception ex)
                {
                    _wheelViaImgui = true;
                    Debug.LogWarning($"[DartChatPlus] InputSystem wheel read failed ({ex.GetType().Name}), falling back to IMGUI ScrollWheel events");
                }
            }
            return _imguiWheel;
        }

        // +1 = up, -1 = down; zero inside the 0.01 dead zone
        private static float ReadWheelInputSystem()
        {
            var mouse = UnityEngine.InputSystem.InputSystem.GetDevice<UnityEngine.InputSystem.Mouse>();
            if (mouse == null) return 0f;
            // Only the sign of the vertical scroll delta matters; for example 120 gives +1 and
            // -0.005 gives 0.
            float y = mouse.scroll.ReadValue().y;
            if (y > 0.01f) return +1f;   // wheel up
            if (y < -0.01f) return -1f;  // wheel down
            return 0f;
        }

        // fallback: a Unity wheel event (only the sign is used, same 0.01 dead zone)
        private void OnGUI()
        {
            if (!_wheelViaImgui) return;
            Event e = Event.current;
            if (e == null || e.type != EventType.ScrollWheel || Mathf.Abs(e.delta.y) < 0.01f) return;
            // IMGUI's delta.y is positive for wheel down, the opposite of the Input System, so the
            // sign is flipped to match ReadWheelInputSystem.
            _imguiWheel = e.delta.y > 0f ? -1f : 1f; // delta.y > 0 = wheel down
        }

        private void FlashScrollbar()
        {
            try
            {
                // Without the canvas group there is nothing to show, so the fade fields are left
                // untouched.
                if (_sbGroup == null) return;
                // Marks the scrollbar active through the chat box's own setter, shows it at full
                // opacity, and zeroes its toggle, toggle lerp and inactivity time fields.
                if (s_mSetScrollbarActive != null) s_mSetScrollbarActive.Invoke(_box, new object[] { true });
                _sbGroup.alpha = 1f;
                if (s_fScrollbarToggle != null) s_fScrollbarToggle.SetValue(_box, false);
                if (s_fScrollbarToggleLerp != null) s_fScrollbarToggleLerp.SetValue(_box, 0f);
                if (s_fInactiveTime != null) s_fInactiveTime.SetValue(_box, 0f);
            }
            catch { }
        }

        // ---------------------------------------------------------------- (2) chat on the map pick screen

        private void MapPickTick()
        {
            try
            {
                var ui = GameManager.Instance != null ? GameManager.Instance.UIManager : null;
                var menu = ui != null ? ui.MainMenu : null;
                // Leaving the map-pick screen resets the try count, so each new visit gets up to
                // MapPickMaxTries attempts.
                if (menu == null || menu.CurrentScreenID != "LevelSelectOnline") { _mapTries = 0; return; }
                if (!_mapOn || _cbm == null || _mapTries >= MapPickMaxTries) return;
                // An already enabled chat is left as it is, and that check does not use up a try.
                if (_cbm.gameObject.activeSelf) return; // already on — leave it alone

                // The screen object is read through the private currentScreen field; any other
                // screen type casts to null and stops here.
                var menuScreen = s_fCurrentScreen != null ? s_fCurrentScreen.GetValue(menu) as LevelSelectOnline : null;
                if (menuScreen == null || !menuScreen.ScreenActive) return;
                if (s_fLevelStarted != null && (bool)s_fLevelStarted.GetValue(menuScreen)) return; // mid level-load: don't poke

                // The try is counted before enabling, so a call that leaves the object inactive
                // still uses one of the three attempts.
                _mapTries++;
                _cbm.EnableChatBox();
                if (!_cbm.gameObject.activeSelf) return;
                _cbm.UpdateDisplayConfig(_cbm.CharacterSelectConfig);
                Debug.Log($"[DartChatPlus] chat enabled on the map-pick screen (try {_mapTries})");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DartChatPlus] MapPickTick: {ex.Message}");
                // After an exception no further attempts are made until the player leaves and
                // returns to the screen.
                _mapTries = MapPickMaxTries;
            }
        }
    }
}
