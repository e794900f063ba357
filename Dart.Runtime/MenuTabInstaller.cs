/*
 * Finds the game's main menu by reflection, clones its last header tab into a tab labelled DART,
 * and opens or closes a KeybindPanel whenever that tab is clicked, selected through the header,
 * reached by navigation, or the open-menu hotkey is pressed. Update drives all of it each frame:
 * the hotkey toggle, a check that restores input if the panel was turned off elsewhere, a
 * navigation poll about every 0.066 s, the camera tilt, a mouse hit test, and a 0.5 s install
 * scan. ShowPanel and HidePanel are the paired entry points: showing disables the current
 * EventSystem, raises an almost invisible full-screen blocker and pitches the main camera straight
 * up, and hiding undoes both. The cached menu, header, tab, index and reflected members are shared
 * state that TryInstall fills and the later polls reuse.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Dart.Runtime {
    internal sealed class MenuTabInstaller : MonoBehaviour {
        private const float ScanInterval = 0.5f;
        private const string OurTabName = "DARTTab";

        private static readonly string[] s_attemptedAssemblyTypes = {
            "MainMenu, Assembly-CSharp",
            "MainMenuHeader, Assembly-CSharp",
        };

        /// <summary>
        /// Sibling index of the DART tab in the tab container; -1 until InstallTab runs.
        /// PollAutoOpenOnDartTabNav does nothing while it is negative, and OnHeaderOptionSelected
        /// compares header indices against it.
        /// </summary>
        private int _ourTabIndex = -1;

        private float _nextScanTime;
        private MonoBehaviour _menu;
        private MonoBehaviour _header;
        private Transform _tabContainer;
        private GameObject _ourTab;
        private TMP_Text _ourLabel;
        private bool _hookedEvent;
        private System.Reflection.FieldInfo _fldTabsUINavigator;
        private System.Reflection.EventInfo _evtHeaderOptionSelected;
        private Type _navType;
        private System.Reflection.MethodInfo _miGetCurrentIndex;
        private Delegate _handlerDelegate;
        private int _lastNavIndex = -1;
        /// <summary>
        /// NaN means there is no previous sample yet, so the first navigation poll never counts as
        /// mouse movement.
        /// </summary>
        private Vector3 _lastMousePos = new Vector3(float.NaN, float.NaN, 0f);
        private KeybindPanel _panel;
        private GameObject _blocker;
        /// <summary>
        /// The EventSystem that EnableInputOverride turned off, kept so DisableInputOverride
        /// re-enables that same one; null while none is suspended.
        /// </summary>
        private UnityEngine.EventSystems.EventSystem _suspendedEventSystem;
        /// <summary>
        /// The panel's enabled state as of the previous frame. Update uses it to notice the panel
        /// being disabled without going through HidePanel.
        /// </summary>
        private bool _panelWasEnabled;
        private float _nextNavPoll;

        private UnityEngine.Camera _tiltCam;
        /// <summary>
        /// Camera rotation saved when the tilt starts and put back by DisableMenuTilt; the yaw is
        /// kept separately so the look-up pose keeps the original heading.
        /// </summary>
        private Quaternion _origCamRot;
        private float _origCamYaw;
        private bool _tiltActive;

        private void Awake() {
            // The panel shares this GameObject and starts disabled; its enabled flag is the single
            // open/closed state that every method here checks.
            _panel = gameObject.AddComponent<KeybindPanel>();
            _panel.enabled = false;
        }

        private void Update() {
            try {
                // The hotkey is ignored while either prompt is open; otherwise it toggles between
                // HidePanel and ShowPanel.
                if (!DartConfirmPrompt.IsOpen && !DartScorePrompt.IsOpen && DartKeyBinds.IsOpenMenuDown()) {
                    if (_panel != null && _panel.enabled)
                        HidePanel();
                    else
                        ShowPanel();
                }
            } catch (Exception e) { Debug.LogWarning("[DART.MenuTabInstaller] OpenMenu toggle: " + e); }

            if (_panel != null) {
                bool now = _panel.enabled;
                // HidePanel clears _panelWasEnabled itself, so this only fires when something else
                // disabled the panel; it restores the EventSystem and hides the blocker, and
                // TickMenuTilt removes the tilt on the same frame.
                if (_panelWasEnabled && !now)
                    DisableInputOverride();
                _panelWasEnabled = now;
            }

            // Unscaled time keeps the polls and scans running while the game's time scale is 0.
            if (Time.unscaledTime >= _nextNavPoll) {
                _nextNavPoll = Time.unscaledTime + 0.066f;
                PollAutoOpenOnDartTabNav();
            }

            TickMenuTilt();
            PollMouseClick();

            if (Time.unscaledTime < _nextScanTime) return;
            _nextScanTime = Time.unscaledTime + ScanInterval;

            // The implicit bool check also catches a destroyed menu that is still referenced. With
            // no live menu and a stage loaded, the scan is skipped; if that check throws,
            // installation goes ahead.
            if (_menu == null || !_menu) {
                try { if (DartBridge.IsStageLoaded()) return; } catch { }
            }

            try { TryInstall(); }
            catch (Exception e) { Debug.LogWarning("[DART.MenuTabInstaller] " + e); }
        }

        /// <summary>
        /// Left-click hit test on the DART tab that reads Input directly, so it works even while
        /// the EventSystem is disabled. Screen-space overlay canvases need a null camera; other
        /// render modes use the canvas's worldCamera.
        /// </summary>
        private void PollMouseClick() {
            if (_ourTab == null || !_ourTab) return;
            if (!_ourTab.activeInHierarchy) return;
            if (!Input.GetMouseButtonDown(0)) return;
            var rt = _ourTab.transform as RectTransform;
            if (rt == null) return;
            var canvas = _ourTab.GetComponentInParent<Canvas>();
            Camera cam = null;
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                cam = canvas.worldCamera;
            if (RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, cam)) {
                Debug.Log("[DART.MenuTabInstaller] Mouse click on DART tab.");
                OnOurTabClicked();
            }
        }

        /// <summary>
        /// Once a live menu is cached, each scan only reasserts the tab. Otherwise it walks
        /// MainMenu, then its public Header field, then the header's public TabsUINavigator field,
        /// and uses the navigator's transform as the tab container. If any link is missing it
        /// returns without caching, so the next scan tries again.
        /// </summary>
        private void TryInstall() {
            if (_menu != null && _menu) { ReassertTab(); return; }

            // Looked up by the bare name "MainMenu" across every loaded assembly.
            var mainMenuType = ResolveType("MainMenu");
            if (mainMenuType == null) return;
            var menu = (MonoBehaviour)FindObjectOfType(mainMenuType);
            if (menu == null) return;

            var fh = mainMenuType.GetField("Header", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (fh == null) return;
            var hdr = fh.GetValue(menu) as MonoBehaviour;
            if (hdr == null) return;

            _fldTabsUINavigator = hdr.GetType().GetField("TabsUINavigator", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (_fldTabsUINavigator == null) return;
            var nav = _fldTabsUINavigator.GetValue(hdr) as Component;
            if (nav == null) return;

            // The chain is cached only after every link has resolved.
            _menu = menu;
            if (_header != hdr) _hookedEvent = false;
            _header = hdr;
            _tabContainer = nav.transform;

            InstallTab();
            HookHeaderEvent();
        }

        /// <summary>
        /// Reuses an existing child named DARTTab instead of cloning a second one. Otherwise it
        /// clones the last tab and appends it: with four tabs at indices 0 to 3, the clone goes to
        /// index 4 and _ourTabIndex becomes 4. An empty container installs nothing, and _ourTab
        /// stays null.
        /// </summary>
        private void InstallTab() {
            var existing = _tabContainer.Find(OurTabName);
            if (existing != null) {
                _ourTab = existing.gameObject;
                _ourTabIndex = existing.GetSiblingIndex();
                _ourLabel = FindTMPInChildren(_ourTab);
                return;
            }
            int n = _tabContainer.childCount;
            if (n == 0) return;

            var src = _tabContainer.GetChild(n - 1).gameObject;
            var clone = Instantiate(src, _tabContainer);
            clone.name = OurTabName;
            clone.transform.SetSiblingIndex(n);
            _ourTab = clone;
            _ourTabIndex = n;

            _ourLabel = FindTMPInChildren(clone);
            if (_ourLabel != null) _ourLabel.text = "DART";

            var btn = clone.GetComponent<Button>();
            if (btn != null) {
                // A fresh event drops the listeners the clone copied from its source tab, so
                // clicking it only reaches OnOurTabClicked.
                btn.onClick = new Button.ButtonClickedEvent();
                btn.onClick.AddListener(OnOurTabClicked);
            }
            // A second route to OnOurTabClicked, through a DartTabClickRelay on the clone.
            var relay = clone.GetComponent<DartTabClickRelay>();
            if (relay == null) relay = clone.AddComponent<DartTabClickRelay>();
            relay.OnClicked = OnOurTabClicked;

            // Re-runs the navigator's Initialize so it takes in the new child.
            RefreshNavigator();
            try { NudgeFirstTabHover(); }
            catch (Exception e) { Debug.LogWarning("[DART.MenuTabInstaller] hover-nudge failed: " + e.Message); }
            Debug.Log("[DART.MenuTabInstaller] Installed DART tab (index " + _ourTabIndex + ").");
        }

        /// <summary>
        /// Sends a synthetic pointer-enter then pointer-exit to the first tab. It is skipped when
        /// there are no tabs, when the first tab is the DART tab, or when there is no current
        /// EventSystem.
        /// </summary>
        private void NudgeFirstTabHover() {
            if (_tabContainer == null || _tabContainer.childCount == 0) return;
            var first = _tabContainer.GetChild(0).gameObject;
            if (first == null || first == _ourTab) return;
            var es = UnityEngine.EventSystems.EventSystem.current;
            if (es == null) return;
            var data = new UnityEngine.EventSystems.PointerEventData(es);
            UnityEngine.EventSystems.ExecuteEvents.Execute<UnityEngine.EventSystems.IPointerEnterHandler>(first, data, UnityEngine.EventSystems.ExecuteEvents.pointerEnterHandler);
            UnityEngine.EventSystems.ExecuteEvents.Execute<UnityEngine.EventSystems.IPointerExitHandler>(first, data, UnityEngine.EventSystems.ExecuteEvents.pointerExitHandler);
        }

        /// <summary>
        /// Runs on every scan once installed. If the tab was destroyed, _menu is cleared so the
        /// next scan does a full TryInstall. Otherwise it re-activates the tab and restores the
        /// label. If the tab component (MainMenuHeaderTab, else UINavigationElement) has a public
        /// bool Enabled set to false, it sets it back to true, swaps the animator from its Disabled
        /// trigger to Idle, and refreshes the navigator.
        /// </summary>
        private void ReassertTab() {
            if (_ourTab == null || !_ourTab) { _menu = null; return; }
            if (!_ourTab.activeSelf) _ourTab.SetActive(true);
            if (_ourLabel != null && _ourLabel.text != "DART") _ourLabel.text = "DART";
            try {
                MonoBehaviour tabComp = _ourTab.GetComponent("MainMenuHeaderTab") as MonoBehaviour;
                if (tabComp == null) tabComp = _ourTab.GetComponent("UINavigationElement") as MonoBehaviour;
                if (tabComp != null) {
                    var fldEnabled = tabComp.GetType().GetField("Enabled", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (fldEnabled != null && fldEnabled.FieldType == typeof(bool) && !(bool)fldEnabled.GetValue(tabComp)) {
                        fldEnabled.SetValue(tabComp, true);
                        try {
                            var fldAnim = tabComp.GetType().GetField("Animator", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            var animator = (fldAnim != null) ? fldAnim.GetValue(tabComp) as Animator : null;
                            if (animator != null) { animator.ResetTrigger("Disabled"); animator.SetTrigger("Idle"); }
                        } catch { }
                        RefreshNavigator();
                    }
                }
            } catch (Exception e) { Debug.LogWarning("[DART.MenuTabInstaller] ReassertTab Enable: " + e.Message); }
        }

        /// <summary>
        /// Subscribes only once. The delegate is built with the event's own handler type, bound to
        /// the private OnHeaderOptionSelected(int), so that type must take a single int; if it does
        /// not, CreateDelegate throws and Update's handler logs it. GetAddMethod(true) also accepts
        /// a non-public add accessor.
        /// </summary>
        private void HookHeaderEvent() {
            if (_hookedEvent || _header == null) return;
            _evtHeaderOptionSelected = _header.GetType().GetEvent("OnHeaderOptionSelected");
            if (_evtHeaderOptionSelected == null) return;
            Type delType = _evtHeaderOptionSelected.EventHandlerType;
            _handlerDelegate = Delegate.CreateDelegate(delType, this, typeof(MenuTabInstaller).GetMethod("OnHeaderOptionSelected", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance));
            System.Reflection.MethodInfo add = _evtHeaderOptionSelected.GetAddMethod(true);
            if (add == null) return;
            add.Invoke(_header, new object[] { _handlerDelegate });
            _hookedEvent = true;
        }

        private void RefreshNavigator() {
            try {
                if (_fldTabsUINavigator == null || _header == null) return;
                var nav = _fldTabsUINavigator.GetValue(_header) as Component;
                if (nav == null) return;
                var init = nav.GetType().GetMethod("Initialize", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                init?.Invoke(nav, null);
            } catch (Exception e) { Debug.LogWarning("[DART.MenuTabInstaller] RefreshNavigator failed: " + e.Message); }
        }

        /// <summary>
        /// Selecting any other header option closes the panel.
        /// </summary>
        private void OnHeaderOptionSelected(int optionIndex) {
            if (optionIndex == _ourTabIndex) ShowPanel();
            else HidePanel();
        }

        /// <summary>
        /// With the panel already open, ShowPanel returns at once, so the click has no further
        /// effect. Otherwise the header's public OnTabOptionSelected(int) is told the DART index
        /// was selected, which may itself open the panel through the hooked event. The ShowPanel
        /// call that follows is then a no-op.
        /// </summary>
        private void OnOurTabClicked() {
            if (_panel != null && _panel.enabled) { ShowPanel(); return; }
            try {
                if (_header != null)
                    _header.GetType().GetMethod("OnTabOptionSelected", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.Invoke(_header, new object[] { _ourTabIndex });
            } catch (Exception e) { Debug.LogWarning("[DART.MenuTabInstaller] OnOurTabClicked failed: " + e.Message); }
            ShowPanel();
        }

        /// <summary>
        /// Static entry that opens the panel on every instance. FindObjectsOfTypeAll also returns
        /// inactive objects; instances whose scene is invalid and has no roots are skipped.
        /// </summary>
        public static void ForceOpen() {
            try {
                var all = Resources.FindObjectsOfTypeAll<MenuTabInstaller>();
                Debug.Log("[MenuTabInstaller] ForceOpen: found " + (all != null ? all.Length : 0) + " instance(s)");
                if (all == null) return;
                for (int i = 0; i < all.Length; i++) {
                    var m = all[i];
                    if (m == null || m.gameObject == null) continue;
                    // An invalid scene with no roots means the object is not in a loaded scene.
                    if (m.gameObject.scene.rootCount == 0 && !m.gameObject.scene.IsValid()) continue;
                    m.ShowPanel();
                    Debug.Log("[MenuTabInstaller] ForceOpen: ShowPanel on \"" + m.gameObject.name + "\"");
                }
            } catch (Exception e) { Debug.LogWarning("[MenuTabInstaller] ForceOpen: " + e.Message); }
        }

        /// <summary>
        /// Does nothing when the panel is already open or while DartUpdatePopup.IsApplying is set.
        /// Setting _panelWasEnabled here keeps Update's transition check in step.
        /// </summary>
        private void ShowPanel() {
            if (_panel == null) return;
            if (_panel.enabled) return;
            if (DartUpdatePopup.IsApplying) return;
            _panel.enabled = true;
            _panelWasEnabled = true;
            EnableInputOverride();
            EnableMenuTilt();
            try { DartLogGrab.Snapshot("f2"); } catch { }
        }

        /// <summary>
        /// Calls DisableInputOverride directly and clears _panelWasEnabled, so Update's transition
        /// check does not run it a second time.
        /// </summary>
        private void HidePanel() {
            if (_panel == null) return;
            if (!_panel.enabled) return;
            _panel.enabled = false;
            _panelWasEnabled = false;
            DisableInputOverride();
            DisableMenuTilt();
        }

        /// <summary>
        /// Opens the panel when the navigator's current index moves onto the DART tab between two
        /// polls while the mouse stays still, so keyboard or pad navigation opens it but mouse
        /// hover does not. Example: the last index was 2, now it is 4 (== _ourTabIndex) and the
        /// mouse is unchanged, so ShowPanel runs; a move of more than 0.01 px blocks it. The mouse
        /// is sampled before the early returns, so movement is always measured between consecutive
        /// polls.
        /// </summary>
        private void PollAutoOpenOnDartTabNav() {
            try {
                if (_header == null || _fldTabsUINavigator == null || _ourTabIndex < 0) return;
                Vector3 mp;
                try { mp = Input.mousePosition; }
                catch { mp = new Vector3(float.NaN, float.NaN, 0f); }
                bool mouseMoved = !float.IsNaN(_lastMousePos.x)
                    && (Mathf.Abs(mp.x - _lastMousePos.x) > 0.01f || Mathf.Abs(mp.y - _lastMousePos.y) > 0.01f);
                _lastMousePos = mp;

                // While the panel is open, the last index is pinned to the DART tab. Closing the
                // panel while still on that tab therefore does not count as a new arrival and does
                // not reopen it.
                if (_panel != null && _panel.enabled) { _lastNavIndex = _ourTabIndex; return; }
                try { if (DartBridge.IsStageLoaded()) return; } catch { }

                var nav = _fldTabsUINavigator.GetValue(_header) as Component;
                if (nav == null) return;
                var t = nav.GetType();
                // The GetCurrentIndex lookup is cached and resolved again only if the navigator's
                // type changes.
                if (_miGetCurrentIndex == null || _navType != t) {
                    _navType = t;
                    _miGetCurrentIndex = t.GetMethod("GetCurrentIndex", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, Type.EmptyTypes, null);
                }
                if (_miGetCurrentIndex == null) return;
                int idx;
                try { idx = (int)_miGetCurrentIndex.Invoke(nav, null); }
                catch { return; }
                bool arrived = idx == _ourTabIndex && _lastNavIndex != _ourTabIndex;
                _lastNavIndex = idx;
                if (arrived && !mouseMoved) ShowPanel();
            } catch { }
        }

        /// <summary>
        /// Records the camera and its rotation once per activation, and never while a stage is
        /// loaded.
        /// </summary>
        private void EnableMenuTilt() {
            try {
                if (_tiltActive) return;
                if (DartBridge.IsStageLoaded()) return;
                var cam = UnityEngine.Camera.main;
                if (cam == null) return;
                _tiltCam = cam;
                _origCamRot = cam.transform.rotation;
                _origCamYaw = _origCamRot.eulerAngles.y;
                _tiltActive = true;
                ApplyLookUp();
            } catch { }
        }

        /// <summary>
        /// The finally block clears the tilt state even if restoring the rotation throws.
        /// </summary>
        private void DisableMenuTilt() {
            try {
                if (!_tiltActive) return;
                if (_tiltCam != null) _tiltCam.transform.rotation = _origCamRot;
            } catch { }
            finally {
                _tiltActive = false;
                _tiltCam = null;
            }
        }

        /// <summary>
        /// Keeps the tilt in line with the panel every frame. The tilt is removed when the panel is
        /// closed or a stage is loaded. It is started again if the saved camera is gone, using
        /// whatever Camera.main is now. Otherwise the look-up is reapplied, replacing any rotation
        /// set elsewhere since the last frame.
        /// </summary>
        private void TickMenuTilt() {
            if (_panel == null || !_panel.enabled) {
                if (_tiltActive) DisableMenuTilt();
                return;
            }
            try {
                if (DartBridge.IsStageLoaded()) {
                    DisableMenuTilt();
                    return;
                }
            } catch { return; }
            if (!_tiltActive) { EnableMenuTilt(); return; }
            // This null check is also true for a destroyed camera, so the state is reset and
            // captured again.
            if (_tiltCam == null) { _tiltActive = false; EnableMenuTilt(); return; }
            ApplyLookUp();
        }

        private void ApplyLookUp() {
            if (_tiltCam == null) return;
            try {
                // A pitch of -90 degrees points the camera straight up, keeping the saved yaw and
                // zero roll.
                _tiltCam.transform.rotation = Quaternion.Euler(-90f, _origCamYaw, 0f);
            } catch { }
        }

        /// <summary>
        /// The EventSystem is suspended only if none is held yet and the current one is enabled, so
        /// a repeat call cannot lose the saved reference. The blocker is built once, survives scene
        /// loads, and is only reactivated afterwards.
        /// </summary>
        private void EnableInputOverride() {
            try {
                if (_suspendedEventSystem == null) {
                    var es = UnityEngine.EventSystems.EventSystem.current;
                    if (es != null && es.enabled) {
                        _suspendedEventSystem = es;
                        es.enabled = false;
                    }
                }
            } catch (Exception e) { Debug.LogWarning("[DART.MenuTabInstaller] EventSystem suspend failed: " + e); }

            if (_blocker == null) {
                try {
                    _blocker = new GameObject("DART.InputBlocker");
                    UnityEngine.Object.DontDestroyOnLoad(_blocker);
                    var canvas = _blocker.AddComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    // Unity sorting orders are 16-bit, so 32000 puts the blocker above almost any
                    // other overlay canvas.
                    canvas.sortingOrder = 32000;
                    var ray = _blocker.AddComponent<GraphicRaycaster>();
                    var imgGo = new GameObject("Img");
                    imgGo.transform.SetParent(_blocker.transform, false);
                    var rt = imgGo.AddComponent<RectTransform>();
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.offsetMin = Vector2.zero;
                    rt.offsetMax = Vector2.zero;
                    var img = imgGo.AddComponent<Image>();
                    // An alpha of 0.001 keeps the image effectively invisible while it stays a
                    // raycast target.
                    img.color = new Color(0, 0, 0, 0.001f);
                    img.raycastTarget = true;
                } catch (Exception e) { Debug.LogWarning("[DART.MenuTabInstaller] Blocker create failed: " + e); }
            } else {
                _blocker.SetActive(true);
            }
        }

        /// <summary>
        /// Safe to call repeatedly; the blocker is hidden, not destroyed, so EnableInputOverride
        /// can reuse it.
        /// </summary>
        private void DisableInputOverride() {
            try {
                if (_suspendedEventSystem != null) {
                    _suspendedEventSystem.enabled = true;
                    _suspendedEventSystem = null;
                }
            } catch { }
            if (_blocker != null) _blocker.SetActive(false);
        }

        /// <summary>
        /// Prefers the TMP_Text in the MainMenuHeaderTab's public TabText field; otherwise it
        /// returns the first TMP_Text under the object, inactive ones included.
        /// </summary>
        private static TMP_Text FindTMPInChildren(GameObject go) {
            var t = go.GetComponent("MainMenuHeaderTab");
            if (t != null) {
                var f = t.GetType().GetField("TabText", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (f != null) {
                    var tm = f.GetValue(t) as TMP_Text;
                    if (tm != null) return tm;
                }
            }
            return go.GetComponentInChildren<TMP_Text>(true);
        }

        /// <summary>
        /// Returns the first match in assembly enumeration order, or null if no assembly defines
        /// the name.
        /// </summary>
        private static Type ResolveType(string typeName) {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
                var t = asm.GetType(typeName, false);
                if (t != null) return t;
            }
            return null;
        }
    }
}
