/*
 * Runs the shared, static side of the settings and key-binding overlay, which is a partial
 * MonoBehaviour. OnEnable hooks setting and keybind change events into the status line once,
 * restores the saved tab and focus, places the card rectangle and disables game input devices.
 * OnDisable, OnDestroy and OnApplicationQuit undo the input blocking. The accent color is read
 * lazily from the "panel_accent" setting, and saving it rebuilds the solid textures derived from
 * it. The logo and tab icons are decoded once from embedded raw RGBA resources and kept in static
 * caches that every panel instance shares.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Dart.Runtime
{
    [DefaultExecutionOrder(-30000)]
    internal sealed partial class KeybindPanel : MonoBehaviour
    {
        private const float CardW = 1040f;
        private const float CardHMax = 960f;
        private const float HeaderH = 84f;
        private const float Pad = 22f;
        private const float SectionGap = 12f;
        private const float RowH = 32f;
        private const float BtnH = 34f;
        private const int TitleFont = 40;
        private const int SectionFont = 22;
        private const int BodyFont = 18;
        private const int SmallFont = 16;

        /// <summary>
        /// The layout is designed at this reference resolution, and the clamp keeps text readable
        /// on very small screens and stops it growing without bound on very large ones.
        /// </summary>
        private const float RefW = 1920f, RefH = 1080f;
        private const float MinUiScale = 0.55f, MaxUiScale = 2.25f;
        /// <summary>
        /// These give the screen size in unscaled layout units, so a 2560x1440 screen at a scale of
        /// 1.333 gives a width of 1920.
        /// </summary>
        private static float VW { get { return Screen.width / s_uiScale; } }
        private static float VH { get { return Screen.height / s_uiScale; } }

        /// <summary>
        /// Uses the smaller axis ratio so the whole layout fits. For example, 3840x1080 gives sx=2
        /// and sy=1, so the scale is 1. A screen of 800x600 gives 0.417, which is clamped up to
        /// 0.55.
        /// </summary>
        private static void RecomputeUiScale()
        {
            float sx = Screen.width / RefW;
            float sy = Screen.height / RefH;
            s_uiScale = Mathf.Clamp(Mathf.Min(sx, sy), MinUiScale, MaxUiScale);
        }

        /// <summary>
        /// A null or empty message is ignored, so the current message stays. The timestamp uses
        /// unscaled time, so pausing or changing Time.timeScale does not affect the timing.
        /// </summary>
        public static void SetUiStatus(string msg, UiStatusKind kind = UiStatusKind.Info)
        {
            if (string.IsNullOrEmpty(msg)) return;
            s_uiStatusText = msg;
            s_uiStatusKind = kind;
            s_uiStatusAt = Time.unscaledTime;
        }

        /// <summary>
        /// Every texture this part builds carries HideAndDontSave, so it is not unloaded as an
        /// unused asset. Replacing one must therefore destroy the old texture, which RebuildTex
        /// does.
        /// </summary>
        private static Texture2D s_card, s_cardSub, s_cardEdge, s_header, s_divider, s_dim, s_logo;
        /// <summary>
        /// Set before the first load attempt, so a missing or broken logo is attempted and logged
        /// only once per process.
        /// </summary>
        private static bool s_logoTried;
        private static Texture2D[] s_tabIcons;
        private static bool s_tabIconsTried;

        private static Texture2D s_sideBg, s_sideHover, s_sideActive, s_accent;
        private static Texture2D s_logoRound;
        private static bool s_logoRoundTried;
        private const float SubPadX = 14f;
        private const float SubPadY = 12f;
        private const float SubGap = 0f;
        private const float CellGap = 8f;
        private const string K_DiscordInviteUrl = "https://discord.gg/EXAMPLE";
        private const float CardTitleH = 24f;

        private const float SidebarW = 275f;
        private const float SidebarPad = 10f;
        private const float NavRowH = 60f;
        private const float NavGap = 4f;
        private const float BrandH = 62f;
        private const float StatsH = 50f;
        private const float QueueBtnH = 36f;
        private const float QueueElapsedH = 14f;
        private const float PageHeaderH = 44f;
        private const float SidebarContentGap = 18f;
        private const float ContentPadX = 22f;

        /// <summary>
        /// Guards a one-time restore of the saved tab in OnEnable, so reopening the panel keeps the
        /// tab chosen during the session.
        /// </summary>
        private static bool s_layoutLoaded;
        private const float UiStatusHoldSec = 8f;
        private static string s_uiStatusText;
        private static UiStatusKind s_uiStatusKind;
        private static float s_uiStatusAt;
        private static bool s_uiStatusHooked;

        /// <summary>
        /// This is an index into s_groupIds, not an id. OnEnable maps the saved id to the index.
        /// </summary>
        private static int s_activeNav;
        private static bool s_setTabWasVisible;
        private static float s_dbgResetArmedUntil;
        private static float s_resetDefaultsArmedUntil;

        private static float s_lbInlineScroll;
        private static float s_lbInlineLastAutoTry;
        private static bool s_lbInlineCenteredOnSelf;
        private static float s_evlbScroll;
        private static bool s_evlbCenteredOnSelf;
        private static float s_profileRecentScroll, s_profileRivalScroll, s_profileEventScroll, s_profileBadgeScroll;
        private static GUIStyle s_badgeSelStyle;

        private static bool s_accentLoaded;
        private static bool _hexEditing;
        private GUIStyle _styTitle, _styTitleCenter, _styVersion, _styVersionTest, _stySection, _styCatSub, _styBody, _styBodyWrap, _stySmall, _styChat;
        private GUIStyle _styBtn, _styBtnPrim, _styClose, _styStatus, _styOnline;

        /// <summary>
        /// Static, so the card keeps its position across close and reopen. EnsureRect sets it only
        /// once.
        /// </summary>
        private static Rect s_rect;
        private static bool s_rectInit;
        private const float UnlinkConfirmWindow = 4.0f;
        private static bool s_persistedFocusLoaded;
        private string _pendingFocusId;
        private int _firstLabeledIdx = 0;
        private string _frameFocusedId;

        /// <summary>
        /// This is the public settings key other code uses to read the legacy animation option.
        /// </summary>
        public const string K_LegacyAnimations = "vis_legacy_animations";

        private static float s_openAnimStartUnscaled;
        private const float OpenAnimDuration = 0.10f;
        private int _focusCount;
        private int _focusCounter;

        private int _focusZone;
        private int _sidebarFocus;
        private bool _activatePending;
        private bool _mouseHasMoved;
        private static Texture2D s_focusOutline;

        /// <summary>
        /// True from OnEnable until OnDisable. Other code can read it to know the overlay is open.
        /// </summary>
        public static bool IsOpen { get; private set; }

        private float _stickArmed;
        private float _stubCopiedAtUnscaled;
        private Color? _btnTintOverride;

        private bool _dragging;
        private Vector2 _dragOff;
        private bool _dragArmed;

        private bool _menuInputBlocked;

        private static string s_chalPopupId;
        private static bool s_chalTabLoaded;
        private static string s_chalRenamePubBuf;
        private static bool s_chalRenamePubActive;
        private static bool s_chalRemoveTimesArmed;
        private static string s_chalRenameId;
        private static float s_chalMapsScrollY;

        private const float ChalImgW = 128f;
        private const float ChalImgH = 72f;
        private const float ChalHeadH = 78f;
        private const float ChalCardH = 118f;
        private const float ChalGridGap = 8f;
        private const int ChalMaxCols = 3;
        private const float ChalPad = 4f;
        private const int ChalMaxRows = 2;
        private const int ChalCardsPerPage = 6;
        private const float ChalItemH = 28f;
        private const float ChalPbH = 20f;
        private const float ChalPagerH = 22f;

        private static Vector2 s_trophyLbScroll;
        private static string s_trophyLbLastId;

        private const float ChatLineH = 20f;
        private const int ChatVisibleRows = 9;
        private const float ChatHeaderH = 22f;
        private const float ChatInnerPad = 10f;
        private const int EventsVisibleRows = 3;
        private const int LbEventVisRows = 5;
        private static float s_eventsScroll;

        private static bool s_skinConvWas;

        private static bool s_createUseOutline;
        private static string s_createBasePng;
        private static string s_createModelPath;
        private static string s_createHeadPng;
        private static string s_createHairPng;
        private const float SkinExtraRowH = 26f;
        private const float SkinCardBaseH = 198f;
        private const float SkinCardRowGap = 8f;

        private const int LeaderboardVisibleRows = 5;

        private static bool s_persistCardErrorLogged;
        private static bool s_persistDeleteMode;

        private static byte s_ivIdleR, s_ivIdleG, s_ivIdleB;
        private static bool s_ivIdleLoaded;
        private static bool s_ivIdleHexEditing;
        private static byte s_ivPrsR, s_ivPrsG, s_ivPrsB;
        private static bool s_ivPrsLoaded;
        private static bool s_ivPrsHexEditing;
        private static int s_ivColorTarget;

        private static Vector2 s_optRegScroll;
        private static Vector2 s_settingsScroll;
        private static float s_settingsNaturalH;
        private static Vector2 s_optExtScroll;

        private static byte s_bgR = 255;
        private static byte s_bgG;
        private static byte s_bgB = 150;
        private static bool s_bgRgbLoaded;
        private static bool s_bgHexEditing;

        private static bool s_sdAHexEditing;
        private static bool s_sdBHexEditing;
        private static bool s_sdLoaded;

        private static bool s_grpSelfHexEditing;
        private static bool s_grpOthHexEditing;
        private static bool s_grpLoaded;

        private static bool s_chatNameHexEditing;
        private static bool s_chatMsgHexEditing;
        private static bool s_chatLoaded;

        private static bool s_ctLoaded;

        private static bool s_sbHexEditing;
        private static bool s_sbLoaded;

        private static byte s_dimR = 0, s_dimG = 0, s_dimB = 0;
        private static bool s_dimRgbLoaded;
        private static bool s_dimHexEditing;
        private const string DimHexDefault = "000000";

        private static bool s_userPatFocusNext;
        private const string UserPatFocusName = "DartUserKillPatInput";

        private bool _busyCache;
        private float _busyCacheUntil;

        private float _joyCaptureExpire;
        private KeyCode _joyCaptureA, _joyCaptureB;
        private const float JoyComboWindow = 0.35f;

        private static MethodInfo s_resetInputAxes;
        private static bool s_resetInputAxesProbed;

        private bool _didBlockGameInput;

        private StellarInputDevice _savedInputDevice;

        /// <summary>
        /// The flag is set before subscribing, so the handlers are attached at most once per
        /// process even though they are never removed and every panel instance calls this method.
        /// If subscribing throws, the method does not retry.
        /// </summary>
        private static void EnsureStatusHook()
        {
            if (s_uiStatusHooked) return;
            s_uiStatusHooked = true;
            try
            {
                // A null key is looked up as "" because Dictionary lookups throw on null. A key
                // mapped to an empty label is silenced. A key with no entry shows its raw name
                // followed by the value.
                DartSettings.OnChanged += (key, value) =>
                {
                    string label;
                    if (s_settingLabels.TryGetValue(key ?? "", out label))
                    {
                        if (string.IsNullOrEmpty(label)) return;
                    }
                    else
                    {
                        label = key;
                    }
                    SetUiStatus(label + ": " + value, UiStatusKind.Info);
                };
                DartKeyBinds.OnBindChanged += (bindId, display) =>
                {
                    // A negative bind id means every binding was reset at once, so one warning
                    // replaces the per-binding message.
                    if (bindId < 0)
                    {
                        SetUiStatus("Keybinds reset to defaults", UiStatusKind.Warn);
                        return;
                    }
                    string label;
                    // If label lookup fails, the generic word "Keybind" is used so the status
                    // still shows.
                    try { label = DartKeyBinds.GetLabel(bindId); }
                    catch { label = "Keybind"; }
                    SetUiStatus(label + " → " + display, UiStatusKind.Success);
                };
            }
            catch (Exception e) { Debug.LogWarning("[KeybindPanel] status hook: " + e); }
        }

        /// <summary>
        /// An out-of-range index is hidden. The "set" tab shows only while the net queue state is
        /// "match", and a missing DartNet instance counts as "idle". The "debug" tab needs
        /// s_debugTabUnlocked, and every other tab is always visible.
        /// </summary>
        private static bool IsTabVisible(int idx)
        {
            if (idx < 0 || idx >= s_groupIds.Length) return false;
            string id = s_groupIds[idx];
            if (id == "set")
                return (DartNet.Instance != null ? DartNet.Instance.QState : "idle") == "match";
            return id != "debug" || s_debugTabUnlocked;
        }

        /// <summary>
        /// Loads on the first call and is cheap after that, so draw code can call it every frame.
        /// </summary>
        public static Color AccentColor()
        {
            LoadAccentColor();
            return new Color(s_accentR / 255f, s_accentG / 255f, s_accentB / 255f, 1f);
        }

        public static Color SubCardColor() { return new Color(0.020f, 0.020f, 0.020f, 1f); }
        public static Color HairlineColor() { return new Color(1f, 1f, 1f, 0.10f); }
        public static Color RowHoverColor() { return new Color(1f, 1f, 1f, 0.05f); }

        /// <summary>
        /// Appends a fully opaque alpha byte, so an accent of 40,200,255 gives "28C8FFFF".
        /// AccentHex6 gives "28C8FF".
        /// </summary>
        private static string AccentHex()
        {
            return s_accentR.ToString("X2") + s_accentG.ToString("X2") + s_accentB.ToString("X2") + "FF";
        }

        private static string AccentHex6()
        {
            return s_accentR.ToString("X2") + s_accentG.ToString("X2") + s_accentB.ToString("X2");
        }

        /// <summary>
        /// Accepts surrounding spaces and an optional leading '#', then requires exactly six hex
        /// digits. For example, "#1a2B3c" gives 26, 43 and 60. Non-hex digits make Convert.ToByte
        /// throw, and this method returns false.
        /// </summary>
        private static bool TryParseHex6(string s, out byte r, out byte g, out byte b)
        {
            r = g = b = 0;
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Trim();
            if (s.Length > 0 && s[0] == '#') s = s.Substring(1);
            if (s.Length != 6) return false;
            try
            {
                r = Convert.ToByte(s.Substring(0, 2), 16);
                g = Convert.ToByte(s.Substring(2, 2), 16);
                b = Convert.ToByte(s.Substring(4, 2), 16);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A near-black base with a faint accent tint. An accent of pure red (1,0,0) gives (0.095,
        /// 0.045, 0.050).
        /// </summary>
        public static Color PanelBgColor()
        {
            var a = AccentColor();
            return new Color(
                0.045f + a.r * 0.050f,
                0.045f + a.g * 0.050f,
                0.050f + a.b * 0.060f,
                1f);
        }

        /// <summary>
        /// Tinted about twice as strongly as the panel background, so the sidebar stands apart. A
        /// white accent gives (0.13, 0.13, 0.15).
        /// </summary>
        private static Color SidebarBgColor()
        {
            var a = AccentColor();
            return new Color(
                0.030f + a.r * 0.100f,
                0.030f + a.g * 0.100f,
                0.040f + a.b * 0.110f,
                1f);
        }

        /// <summary>
        /// The strongest tint, marking the selected sidebar row. An accent of pure blue (0,0,1)
        /// gives (0.06, 0.06, 0.32).
        /// </summary>
        private static Color SidebarActiveColor()
        {
            var a = AccentColor();
            return new Color(
                0.060f + a.r * 0.220f,
                0.060f + a.g * 0.220f,
                0.080f + a.b * 0.240f,
                1f);
        }

        /// <summary>
        /// Reads decimal "r,g,b" and clamps each part, so "300,-5,128" becomes 255,0,128. A wrong
        /// part count, a non-number or an exception leaves the current channel values untouched.
        /// Because of the flag, the setting is read only once per process.
        /// </summary>
        private static void LoadAccentColor()
        {
            if (s_accentLoaded) return;
            s_accentLoaded = true;
            try
            {
                string s = DartSettings.GetString("panel_accent", "");
                if (!string.IsNullOrEmpty(s))
                {
                    string[] p = s.Split(',');
                    int r, g, b;
                    if (p.Length == 3
                        && int.TryParse(p[0].Trim(), out r)
                        && int.TryParse(p[1].Trim(), out g)
                        && int.TryParse(p[2].Trim(), out b))
                    {
                        s_accentR = (byte)Mathf.Clamp(r, 0, 255);
                        s_accentG = (byte)Mathf.Clamp(g, 0, 255);
                        s_accentB = (byte)Mathf.Clamp(b, 0, 255);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the setting first. A failed write is swallowed, but the textures are still
        /// rebuilt, so the new color shows for the rest of the session. Only the four
        /// accent-derived textures are rebuilt here.
        /// </summary>
        private static void SaveAccentColor()
        {
            try { DartSettings.SetString("panel_accent", s_accentR + "," + s_accentG + "," + s_accentB); } catch { }
            RebuildTex(ref s_accent, AccentColor());
            RebuildTex(ref s_card, PanelBgColor());
            RebuildTex(ref s_sideBg, SidebarBgColor());
            RebuildTex(ref s_sideActive, SidebarActiveColor());
        }

        /// <summary>
        /// The old texture is destroyed before it is replaced, because HideAndDontSave textures
        /// would otherwise leak. A 4x4 solid texture is enough for GUI.DrawTexture to stretch.
        /// </summary>
        private static void RebuildTex(ref Texture2D tex, Color c)
        {
            if (tex != null) { try { Destroy(tex); } catch { } tex = null; }
            tex = BuildSolid(4, 4, c);
        }

        /// <summary>
        /// After one failed attempt this returns null for good, so callers must handle a missing
        /// logo.
        /// </summary>
        public static Texture2D GetLogo()
        {
            if (s_logo == null && !s_logoTried)
            {
                s_logoTried = true;
                s_logo = LoadEmbeddedLogo();
            }
            return s_logo;
        }

        /// <summary>
        /// Forwards to a static field, so every panel instance shares one rebinding target. A value
        /// of -1, set in OnEnable, means no rebind is in progress.
        /// </summary>
        private int _rebindingBindId
        {
            get { return s_rebindingBindId; }
            set { s_rebindingBindId = value; }
        }

        /// <summary>
        /// Keybind handling is suppressed before anything else, so no game bind fires while the
        /// panel opens. The open animation and rect are set before the first draw.
        /// </summary>
        private void OnEnable()
        {
            _rebindingBindId = -1;
            DartKeyBinds.PanelOpenSuppressAll = true;
            EnsureStatusHook();
            IsOpen = true;
            s_openAnimStartUnscaled = Time.unscaledTime;
            EnsureRect();
            _focusIndex = 0;

            // Loaded once per process. Later opens reuse s_persistedFocusId, which the session
            // keeps up to date.
            if (!s_persistedFocusLoaded)
            {
                s_persistedFocusLoaded = true;
                try
                {
                    string s = DartSettings.GetString("panel_focus_id", null);
                    if (!string.IsNullOrEmpty(s))
                        s_persistedFocusId = s;
                }
                catch { }
            }

            if (!s_layoutLoaded)
            {
                s_layoutLoaded = true;
                try
                {
                    // Defaults to "online". Index 1 is the fallback when the saved id is unknown
                    // or its tab is hidden now, such as a saved "set" tab outside a match.
                    string navId = DartSettings.GetString("panel_nav", "online");
                    s_activeNav = 1;
                    for (int i = 0; i < s_groupIds.Length; i++)
                    {
                        if (string.Equals(navId, s_groupIds[i], StringComparison.Ordinal)) { s_activeNav = i; break; }
                    }
                    if (!IsTabVisible(s_activeNav)) s_activeNav = 1;
                }
                catch { }
            }

            // Copied on every open, so the last focused control is focused again each time the
            // panel appears.
            _pendingFocusId = s_persistedFocusId;
            _activatePending = false;
            _mouseHasMoved = false;

            ResetJoyCapture();
            // Game devices are disabled last, after all panel state is ready.
            DisableGameInputDevices();
        }
        /// <summary>
        /// Mirrors OnEnable: it lifts keybind suppression, clears IsOpen and gives input back to
        /// the game.
        /// </summary>
        private void OnDisable()
        {
            DartKeyBinds.PanelOpenSuppressAll = false;
            IsOpen = false;
            RestoreGameInputDevices();
        }

        private void OnDestroy()
        {
            // Restores again when the component is destroyed or the app quits. Exceptions are
            // swallowed so teardown carries on.
            try { RestoreGameInputDevices(); } catch { }
        }

        private void OnApplicationQuit()
        {
            try { RestoreGameInputDevices(); } catch { }
        }

        /// <summary>
        /// Runs once and uses the scale at that moment, so later resolution changes do not move the
        /// card. At 1920x1080 units it gives 1040x960 at (440, 60). With a width of 1000 units it
        /// gives a card 960 wide at x=20, so there is at least a 20-unit margin.
        /// </summary>
        private static void EnsureRect()
        {
            if (s_rectInit) return;
            s_rectInit = true;

            float cardH = Mathf.Min(CardHMax, VH - 40f);
            float cardW = Mathf.Min(CardW, VW - 40f);
            float x = Mathf.Max(20f, (VW - cardW) * 0.5f);
            float y = Mathf.Max(20f, (VH - cardH) * 0.5f);

            s_rect = new Rect(x, y, cardW, cardH);
        }

        /// <summary>
        /// No mipmaps. Apply(false, true) uploads the pixels and makes the texture non-readable,
        /// which frees its CPU copy.
        /// </summary>
        private static Texture2D BuildSolid(int w, int h, Color c)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            var px = new Color[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            tex.SetPixels(px);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Composes translate, rotate and translate back onto GUI.matrix, so later GUI drawing
        /// turns about the pivot until GUI.matrix is reset.
        /// </summary>
        private static void RotateAroundPivot(float angleDeg, Vector2 pivot)
        {
            Vector3 p = new Vector3(pivot.x, pivot.y, 0f);
            GUI.matrix = GUI.matrix
                * Matrix4x4.TRS(p, Quaternion.identity, Vector3.one)
                * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, angleDeg), Vector3.one)
                * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one);
        }

        /// <summary>
        /// The radii are fractions of the size, and the alpha falls off over one pixel at each
        /// edge. With size 64, inner 0.3 and outer 0.5, the radii are 19.2 and 32, and a pixel at
        /// r=31.5 gets alpha 0.5. An inner fraction of 0 draws a filled disc.
        /// </summary>
        private static Texture2D BuildAnnulus(int size, float innerFrac, float outerFrac, Color col)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            float center = (size - 1) * 0.5f;
            float rIn = innerFrac * size;
            float rOut = outerFrac * size;
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float aOut = Mathf.Clamp01(rOut - r);
                    float aIn = innerFrac > 0f ? Mathf.Clamp01(r - rIn) : 1f;
                    float a = innerFrac > 0f ? Mathf.Min(aOut, aIn) : aOut;
                    px[y * size + x] = new Color(col.r, col.g, col.b, col.a * a);
                }
            }
            tex.SetPixels(px);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Crops the centered square, so a 200x100 source gives s=100 with x0=50 and y0=0. It then
        /// fades alpha outside a circle of radius 0.49*s. GetPixels needs a readable source, and
        /// any failure is logged and returns null.
        /// </summary>
        private static Texture2D MakeRoundCopy(Texture2D src)
        {
            try
            {
                int w = src.width, h = src.height;
                int s = Mathf.Min(w, h);
                int x0 = (w - s) / 2, y0 = (h - s) / 2;
                var px = src.GetPixels(x0, y0, s, s);
                float ctr = (s - 1) * 0.5f;
                float rad = s * 0.49f;
                for (int y = 0; y < s; y++)
                {
                    for (int x = 0; x < s; x++)
                    {
                        float dx = x - ctr, dy = y - ctr;
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        float a = Mathf.Clamp01(rad - r);
                        Color p = px[y * s + x];
                        p.a *= a;
                        px[y * s + x] = p;
                    }
                }

                var dst = new Texture2D(s, s, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                dst.wrapMode = TextureWrapMode.Clamp;
                dst.filterMode = FilterMode.Bilinear;
                dst.SetPixels(px);
                dst.Apply(false, true);
                return dst;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[DART.KeybindPanel] MakeRoundCopy failed: " + e);
                return null;
            }
        }

        /// <summary>
        /// The resource holds two Int32 values, width and height, read with BitConverter, followed
        /// by exactly width*height*4 RGBA bytes. For example, 256x256 must total 262152 bytes. Any
        /// size mismatch rejects the file instead of loading partial data.
        /// </summary>
        private static Texture2D LoadEmbeddedLogo()
        {
            try
            {
                var asm = typeof(KeybindPanel).Assembly;
                using (var s = asm.GetManifestResourceStream("Dart.Runtime.dartlogo.bin"))
                {
                    if (s == null)
                    {
                        // Lists the embedded resource names so a wrong resource name shows in the
                        // log.
                        string[] names = asm.GetManifestResourceNames();
                        Debug.LogWarning("[DART.KeybindPanel] dartlogo.bin missing. Embedded resources: [" + string.Join(", ", names) + "]");
                        return null;
                    }
                    byte[] raw;
                    using (var ms = new System.IO.MemoryStream()) { s.CopyTo(ms); raw = ms.ToArray(); }
                    if (raw.Length < 8)
                    {
                        Debug.LogWarning("[DART.KeybindPanel] dartlogo.bin truncated (" + raw.Length + " bytes)");
                        return null;
                    }
                    int w = BitConverter.ToInt32(raw, 0);
                    int h = BitConverter.ToInt32(raw, 4);
                    int expect = 8 + (w * h * 4);
                    if (w <= 0 || h <= 0 || expect != raw.Length)
                    {
                        Debug.LogWarning("[DART.KeybindPanel] dartlogo.bin header mismatch w=" + w + " h=" + h + " bytes=" + raw.Length);
                        return null;
                    }
                    var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Bilinear;
                    var px = new byte[w * h * 4];
                    Buffer.BlockCopy(raw, 8, px, 0, px.Length);
                    tex.LoadRawTextureData(px);
                    tex.Apply(false, true);
                    Debug.Log("[DART.KeybindPanel] logo loaded from dartlogo.bin (" + w + "x" + h + ")");
                    return tex;
                }
            }
            catch (Exception e) { Debug.LogWarning("[DART.KeybindPanel] logo load failed: " + e); }
            return null;
        }

        /// <summary>
        /// The 16-byte header holds width, height, tile size and tile count. The image must be a
        /// vertical strip exactly one tile wide, so each tile is a contiguous run of bytes. Any
        /// failure returns null.
        /// </summary>
        private static Texture2D[] LoadEmbeddedTabIcons()
        {
            try
            {
                using (var s = typeof(KeybindPanel).Assembly.GetManifestResourceStream("Dart.Runtime.tabicons.bin"))
                {
                    if (s == null)
                    {
                        Debug.LogWarning("[DART.KeybindPanel] tabicons.bin missing");
                        return null;
                    }
                    byte[] raw;
                    using (var ms = new System.IO.MemoryStream()) { s.CopyTo(ms); raw = ms.ToArray(); }
                    if (raw.Length < 16) return null;
                    int w = BitConverter.ToInt32(raw, 0);
                    int h = BitConverter.ToInt32(raw, 4);
                    int ts = BitConverter.ToInt32(raw, 8);
                    int tc = BitConverter.ToInt32(raw, 12);
                    int expect = 16 + (w * h * 4);
                    if (w <= 0 || h <= 0 || ts <= 0 || tc <= 0 || expect != raw.Length || w != ts || h != ts * tc)
                    {
                        Debug.LogWarning("[DART.KeybindPanel] tabicons.bin header mismatch w=" + w + " h=" + h + " ts=" + ts + " tc=" + tc + " bytes=" + raw.Length);
                        return null;
                    }
                    var icons = new Texture2D[tc];
                    int cellBytes = ts * ts * 4;
                    for (int i = 0; i < tc; i++)
                    {
                        byte[] cell = new byte[cellBytes];
                        // Raw texture data starts at the bottom row, so tile i is counted down
                        // from the top. With ts=32, tc=4 and h=128, icon 0 takes rows 96 to 127,
                        // starting at byte 16+96*32*4=12304.
                        int srcRow = h - (i + 1) * ts;
                        int srcOff = 16 + srcRow * ts * 4;
                        Buffer.BlockCopy(raw, srcOff, cell, 0, cellBytes);
                        var tex = new Texture2D(ts, ts, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.filterMode = FilterMode.Bilinear;
                        tex.LoadRawTextureData(cell);
                        tex.Apply(false, true);
                        icons[i] = tex;
                    }
                    return icons;
                }
            }
            catch (Exception e) { Debug.LogWarning("[DART.KeybindPanel] tabicons load failed: " + e); }
            return null;
        }

        /// <summary>
        /// Connection state comes first: red when not connected, amber when connected but not
        /// linked, and green when both are true.
        /// </summary>
        private static Color GetLinkDotColor(bool conn, bool linked)
        {
            if (!conn)    return new Color(0.80f, 0.30f, 0.30f, 1f);
            if (!linked)  return new Color(0.95f, 0.78f, 0.25f, 1f);
            return                new Color(0.32f, 0.85f, 0.38f, 1f);
        }
    }
}
