/*
 * Holds the gamepad rebind capture and the keyboard and pad focus navigation for the panel, plus
 * static settings state. TickJoyCapture collects up to two distinct pad buttons for the bind whose
 * id is in s_rebindingBindId, and CommitJoyCapture writes them through DartKeyBinds and then
 * leaves capture mode. TickNavigation moves focus between zone 1, the sidebar of groups, and zone
 * 0, the panel items, and flags activation of the focused item. The two methods share
 * _captureGraceUntilFrame: an activation sets it, so the confirming press is not captured as a
 * binding. Most state is static, so one value is shared by every instance of the panel.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Dart.Runtime
{
internal sealed partial class KeybindPanel : MonoBehaviour
{
    public KeybindPanel()
    {
    }

    private static float                                                                 s_uiScale        = 1f;
    /// <summary>
    /// Holds one collapse flag per card, indexed by CardId; its length of 10 equals CardId._Count,
    /// so a new card needs this array to grow.
    /// </summary>
    private static readonly bool[]                                                       s_cardCollapsed = new bool[10];
    /// <summary>
    /// Maps setting keys to display labels with case-insensitive keys, so "OV_FPS" finds the same
    /// entry as "ov_fps".
    /// </summary>
    private static readonly Dictionary<string, string>                                   s_settingLabels  =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "panel_nav",           "" },
            { "panel_pos",           "" },
            { "panel_focus_id",      "" },
            { "panel_x",             "" },
            { "panel_y",             "" },
            { "panel_accent",        "Accent color" },
            { "accent_color",        "Accent color" },
            { "auto_link",           "Auto-link" },
            { "auto_ready",          "Auto-Ready" },
            { "preferred_region",    "Preferred region" },
            { "auto_pick_region",    "Auto-pick region" },
            { "ov_fps",              "FPS overlay" },
            { "ov_stage",            "Stage overlay" },
            { "ov_stats",            "Stats overlay" },
            { "ov_slot",             "Savestate slot overlay" },
            { "debug_overlay",       "Debug menu" },
        };
    /// <summary>Sidebar display labels (length matches <see cref="s_groupIds"/>).</summary>
    private static readonly string[]                                    s_groupLabels =
    {
        "Set", "Dart Circuit", "Rollback", "Challenges", "Events", "Visuals", "Optimizations", "Skins",
        "Practice", "Savestates", "Quality of Life", "Overlays", "Sounds", "Settings", "Debug",
    };
    /// <summary>
    /// Index into this array is the group number held by s_activeNav and _sidebarFocus, and
    /// TickNavigation wraps sidebar focus at its length of 15; s_groupLabels, s_groupIcons and
    /// s_groupAtlasIdx use the same order, so the label "Settings" pairs with the id "dart".
    /// </summary>
    private static readonly string[]                                    s_groupIds =
    {
        "set", "online", "rollback", "challenges", "events", "visuals", "optimizations", "skins",
        "practice", "savestates", "qol", "overlays", "sounds", "dart", "debug",
    };
    /// <summary>Icon atlas frame per sidebar group, -1 where the group has none.</summary>
    private static readonly int[]                                                        s_groupAtlasIdx = { 0, 1, -1, -1, 7, 8, 10, 9, 3, 2, 4, 5, -1, 6, -1 };
    /// <summary>
    /// Holds one text glyph per sidebar group, in the same order as s_groupIds.
    /// </summary>
    private static readonly string[]                                                     s_groupIcons  =
    {
        "✕", "●", "↺", "★", "▦", "▒", "⚡", "☻",
        "▸", "◆", "◇", "◨", "♪", "◧", "⚙",
    };
    /// <summary>Show the Debug sidebar tab.</summary>
    private static bool                                                                  s_debugTabUnlocked = false;
    /// <summary>
    /// Holds an open flag per string key, compared ordinally, so keys differing only in case are
    /// separate entries.
    /// </summary>
    private static readonly Dictionary<string, bool>                                     s_foldOpen =
        new Dictionary<string, bool>(StringComparer.Ordinal);


    /// <summary>
    /// Each accent channel starts at 255, so the default accent is white.
    /// </summary>
    private static byte s_accentR = 255;
    private static byte s_accentG = 255;
    private static byte s_accentB = 255;
    private static string s_accentHexEdit = "";

    /// <summary>
    /// A negative value means no panel item has focus; the first Down, Tab or Right in the item
    /// zone sets it to 0.
    /// </summary>
    private int _focusIndex = -1;
    private Vector2 _lastMousePos = Vector2.zero;
    private readonly Dictionary<string, int> _btnEdgeFrame = new Dictionary<string, int>();
    private int _captureGraceUntilFrame = -1;   // capture input is ignored up to this frame after an activation
    private readonly List<int>   _navHitIdx  = new List<int>();
    private readonly List<Rect>  _navHitRect = new List<Rect>();
    /// <summary>
    /// Holds the id of the bind being captured, or -1 when no rebind is in progress;
    /// CommitJoyCapture writes to this id and then puts it back to -1.
    /// </summary>
    internal static int s_rebindingBindId = -1;
    private static int s_lastOnlineCount = -1;
    private static string s_onlineLabel = "Currently online: —";
    private static float s_unlinkArmedAt = -1f;
    private static string s_bugReportToast = "";
    private static float s_bugReportToastAt = -10f;
    private static string s_settingsNotice = "";
    private static float s_settingsNoticeAt = -1f;
    private static string s_persistedFocusId = "btn_update_roles_regions";
    private int _savedDeviceIndex = -1;

    private static readonly int[] s_kbPracticeSlow = new int[] { 13, 15, 14 };
    private static readonly int[] s_kbMod = new int[] { 8 };
    private static readonly int[] s_kbDiscord = new int[0];

    private static readonly Color BtnTint = new Color(0.22f, 0.22f, 0.22f, 1f);
    private static readonly Color BtnPrimTint = new Color(0.95f, 0.95f, 0.95f, 1f);
    private static readonly Color BtnGreenTint = new Color(0.3f, 0.82f, 0.42f, 1f);

    /// <summary>
    /// Runs one frame of a pad rebind, taking at most one newly pressed button per frame from three
    /// sources in priority order. The first press becomes button A with an expiry of now plus
    /// JoyComboWindow. A different later press becomes B and commits the combo at once. Example:
    /// pressing A and then X while A is held commits A+X. Releasing A first, or letting the window
    /// pass, commits A alone.
    /// </summary>
    private void TickJoyCapture()
    {
        // Skips the frame of an activation and the one after it, so the Return or JoystickButton0
        // press that opened the rebind is not read as the new binding.
        if (Time.frameCount <= _captureGraceUntilFrame)
            return;

        KeyCode pressed = KeyCode.None;
        // Scans every KeyCode from JoystickButton0 up to 689 inclusive and stops at the first one
        // down. Each lookup is wrapped, so a code that throws is skipped instead of ending the
        // scan.
        for (int code = (int)KeyCode.JoystickButton0; code <= 689 && pressed == KeyCode.None; code++)
        {
            KeyCode key = (KeyCode)code;
            try
            {
                if (Input.GetKeyDown(key))
                    pressed = key;
            }
            catch
            {
            }
        }

        if (pressed == KeyCode.None)
        {
            // Asks DartPadInput about buttons 0 to 9 only when Unity input reported nothing this
            // frame.
            for (int i = 0; i <= 9; i++)
            {
                KeyCode key = KeyCode.JoystickButton0 + i;
                try
                {
                    if (DartPadInput.IsDownEdge(key))
                    {
                        pressed = key;
                        break;
                    }
                }
                catch
                {
                }
            }
        }

        if (pressed == KeyCode.None)
        {
            // Synthetic pad codes come last, so a real button pressed in the same frame takes
            // priority.
            for (int i = 0; i < DartPadInput.AllSyntheticCodes.Length; i++)
            {
                KeyCode key = DartPadInput.AllSyntheticCodes[i];
                try
                {
                    if (DartPadInput.IsDownEdge(key))
                    {
                        pressed = key;
                        break;
                    }
                }
                catch
                {
                }
            }
        }

        // A repeat of button A is ignored while A is held, so a combo always has two different
        // buttons.
        if (pressed != KeyCode.None)
        {
            if (_joyCaptureA == KeyCode.None)
            {
                _joyCaptureA = pressed;
                _joyCaptureExpire = Time.unscaledTime + JoyComboWindow;
            }
            else if (pressed != _joyCaptureA && _joyCaptureB == KeyCode.None)
            {
                _joyCaptureB = pressed;
                CommitJoyCapture();
                return;
            }
        }

        // While only A is held, the capture waits for A to be released or for the window to
        // expire.
        if (_joyCaptureA != KeyCode.None && _joyCaptureB == KeyCode.None)
        {
            bool released = false;
            try
            {
                // Synthetic codes are known only to DartPadInput. A real button counts as released
                // on Unity's key-up or when neither Unity nor DartPadInput still holds it. If the
                // check throws, released stays false and only the expiry can commit.
                if (DartPadInput.IsSyntheticPad(_joyCaptureA))
                    released = !DartPadInput.IsDown(_joyCaptureA);
                else
                    released = Input.GetKeyUp(_joyCaptureA) || (!Input.GetKey(_joyCaptureA) && !DartPadInput.IsDown(_joyCaptureA));
            }
            catch
            {
            }

            if (Time.unscaledTime >= _joyCaptureExpire || released)
                CommitJoyCapture();
        }
    }

    /// <summary>
    /// Builds a Bind from the captured pair, where JoyB stays None for a single button, and stores
    /// it for s_rebindingBindId. Capture state is cleared even when SetBindFull throws, so the
    /// panel always leaves capture mode. With nothing captured it only resets.
    /// </summary>
    private void CommitJoyCapture()
    {
        if (_joyCaptureA == KeyCode.None)
        {
            ResetJoyCapture();
            return;
        }

        DartKeyBinds.Bind bind = new DartKeyBinds.Bind { JoyA = _joyCaptureA, JoyB = _joyCaptureB };
        try
        {
            DartKeyBinds.SetBindFull(s_rebindingBindId, bind);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[DART.KeybindPanel] SetBindFull(joy): " + ex?.ToString());
        }

        s_rebindingBindId = -1;
        ResetJoyCapture();
    }

    /// <summary>
    /// Reads arrows, Tab, the stick and pad buttons once per frame and moves focus. It returns
    /// early when there are no items and the sidebar zone is not active, while chat input has
    /// focus, so text typed into chat does not move focus, or while a modal popup is open, whose
    /// own controls take the keys.
    /// </summary>
    private void TickNavigation()
    {
        if (_focusCount <= 0 && _focusZone != 1)
            return;
        if (ChatInputFocused || AnyModalPopupOpen())
            return;

        bool down  = Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.Tab);
        bool up    = Input.GetKeyDown(KeyCode.UpArrow);
        bool right = Input.GetKeyDown(KeyCode.RightArrow);
        bool left  = Input.GetKeyDown(KeyCode.LeftArrow);

        // Shift+Tab reverses Tab, turning the step into Up.
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                up = true;
                down = false;
            }
        }

        float axisX = 0f;
        float axisY = 0f;
        try
        {
            axisX = Input.GetAxisRaw("Horizontal");
            axisY = Input.GetAxisRaw("Vertical");
        }
        catch
        {
        }

        // Acts once per stick deflection. _stickArmed clears only when both axes are back within
        // 0.5, so holding the stick moves focus one step. Vertical wins over horizontal: axisX 0.8
        // with axisY -0.7 gives Down only.
        bool stickActive = Mathf.Abs(axisX) > 0.5f || Mathf.Abs(axisY) > 0.5f;
        if (!stickActive)
            _stickArmed = 0f;
        if (stickActive && _stickArmed == 0f)
        {
            _stickArmed = 1f;
            if (axisY > 0.5f)
                up = true;
            else if (axisY < -0.5f)
                down = true;
            else if (axisX > 0.5f)
                right = true;
            else if (axisX < -0.5f)
                left = true;
        }

        // Left moves into the sidebar. An out-of-range sidebar focus restarts at the active group,
        // clamped to 0..14.
        if (left)
        {
            _mouseHasMoved = false;
            _focusZone = 1;
            if (_sidebarFocus < 0 || _sidebarFocus >= s_groupIds.Length)
                _sidebarFocus = Mathf.Clamp(s_activeNav, 0, s_groupIds.Length - 1);
        }
        else if (right)
        {
            // Right moves into the panel items and focuses the first item if none is focused.
            _mouseHasMoved = false;
            _focusZone = 0;
            if (_focusIndex < 0 && _focusCount > 0)
                _focusIndex = 0;
        }

        if (_focusZone == 1)
        {
            int groupCount = s_groupIds.Length;
            if (down)
            {
                _mouseHasMoved = false;
                // Wraps at both ends: with 15 groups, Down from 14 goes to 0 and Up from 0 goes to
                // 14.
                _sidebarFocus = (_sidebarFocus + 1) % groupCount;
            }
            else if (up)
            {
                _mouseHasMoved = false;
                _sidebarFocus = _sidebarFocus <= 0 ? groupCount - 1 : _sidebarFocus - 1;
            }
        }
        else if (down)
        {
            _mouseHasMoved = false;
            // Item focus wraps the same way: with 4 items, Down from 3 goes to 0 and Up from 0
            // goes to 3.
            _focusIndex = _focusIndex < 0 ? 0 : (_focusIndex + 1) % _focusCount;
        }
        else if (up)
        {
            _mouseHasMoved = false;
            _focusIndex = _focusIndex <= 0 ? _focusCount - 1 : _focusIndex - 1;
        }

        // Confirm selects the focused group in the sidebar zone. In the item zone it only sets
        // _activatePending for the focused item and starts the capture grace period; not while
        // the challenge popup is open, whose own controls take the key.
        if (string.IsNullOrEmpty(s_chalPopupId) && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.JoystickButton0)))
        {
            if (_focusZone == 1)
            {
                SetActiveNav(_sidebarFocus);
            }
            else if (_focusIndex >= 0)
            {
                _activatePending = true;
                _captureGraceUntilFrame = Time.frameCount + 1;
            }
        }

        // Escape or pad button 1 or 7 closes the panel by disabling this component, which stops
        // Unity from calling its Update.
        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.JoystickButton1) || Input.GetKeyDown(KeyCode.JoystickButton7))
            enabled = false;
    }



    // ---------------------------------------------------------------------
    // Sidebar queue counter state
    // ---------------------------------------------------------------------
    private static string s_sidebarLastQState      = "";
    private static float  s_queueEnteredAt         = -1f;

    /// <summary>
    /// Lists the challenge maps, one per stage variant, each pairing a map key with a display name
    /// and an image file name. The Swift Peaks keys name their variants "Standard" and "Swift Peaks
    /// B" instead of A and B.
    /// </summary>
    private static readonly ChalMapDef[] s_chalMaps = new ChalMapDef[]
    {
        new ChalMapDef { MapKey = "MetroStageData/A",       Display = "Metro A",       ImageAsset = "MetroA.jpg"      },
        new ChalMapDef { MapKey = "MetroStageData/B",       Display = "Metro B",       ImageAsset = "MetroB.jpg"      },
        new ChalMapDef { MapKey = "GeneticsStageData/A",    Display = "Genetics Lab A", ImageAsset = "SecretLabA.jpg"  },
        new ChalMapDef { MapKey = "GeneticsStageData/B",    Display = "Genetics Lab B", ImageAsset = "SecretLabB.jpg"  },
        new ChalMapDef { MapKey = "CasinoStageData/A",      Display = "Casino A",      ImageAsset = "CasinoA.jpg"     },
        new ChalMapDef { MapKey = "CasinoStageData/B",      Display = "Casino B",      ImageAsset = "CasinoB.jpg"     },
        new ChalMapDef { MapKey = "MuseumStageData/A",      Display = "Museum A",      ImageAsset = "MuseumA.jpg"     },
        new ChalMapDef { MapKey = "MuseumStageData/B",      Display = "Museum B",      ImageAsset = "MuseumB.jpg"     },
        new ChalMapDef { MapKey = "SSRoyaleStageData/A",    Display = "SS Royale A",   ImageAsset = "SSRoyaleA.jpg"   },
        new ChalMapDef { MapKey = "SSRoyaleStageData/B",    Display = "SS Royale B",   ImageAsset = "SSRoyaleB.jpg"   },
        new ChalMapDef { MapKey = "SwiftPeaksStageData/Standard",       Display = "Swift Peaks",   ImageAsset = "SwiftPeaksA.jpg" },
        new ChalMapDef { MapKey = "SwiftPeaksStageData/Swift Peaks B",  Display = "Swift Peaks B", ImageAsset = "SwiftPeaksB.jpg" },
        new ChalMapDef { MapKey = "ForestStageData/A",      Display = "Forest A",      ImageAsset = "ForestA.jpg"     },
        new ChalMapDef { MapKey = "ForestStageData/B",      Display = "Forest B",      ImageAsset = "ForestB.jpg"     },
        new ChalMapDef { MapKey = "MoonStageData/A",        Display = "Moon A",        ImageAsset = "MoonA.jpg"       },
        new ChalMapDef { MapKey = "MoonStageData/B",        Display = "Moon B",        ImageAsset = "MoonB.jpg"       },
    };

    /// <summary>
    /// The challenge tab starts on Curated.
    /// </summary>
    private static ChalTab   s_chalTab         = ChalTab.Curated;
    private static string    s_chalSearchQuery = "";
    private static string    s_chalRenameBuf   = "";
    /// <summary>
    /// Holds a page number per map key, compared ordinally.
    /// </summary>
    private static readonly Dictionary<string, int> s_chalMapPage = new Dictionary<string, int>(StringComparer.Ordinal);


    private static string s_chatDraft = "";
    private static int  s_chatStickVer = -1;
    private static bool s_chatFocusNextFrame = false;
    /// <summary>
    /// Public so other code can set it. While it is true, TickNavigation ignores every key and
    /// stick input.
    /// </summary>
    public static bool ChatInputFocused = false;
    private static bool s_chatWordWrapDone = false;

    private static readonly Dictionary<string, string> s_skinNameDraft    = new Dictionary<string, string>();
    private static readonly Dictionary<string, string> s_skinOutlineDraft = new Dictionary<string, string>();
    private static int                                  s_skinCharIdx     = 2;
    private static int                                  s_skinScrollIdx   = 0;

    // Create-new-skin draft
    private static string s_createName       = "";
    private static int    s_createSlot       = 3;
    private static float  s_createOutR       = 0f;
    private static float  s_createOutG       = 0f;
    private static float  s_createOutB       = 0f;
    private static string s_createOutHex     = "#FFFFFF";
    private static float  s_createBrightness = 1f;

    private static int    s_createOutlineWidth = 100;
    private static readonly string[] s_createPropPng = new string[2];

    private static string s_ivIdleHexEdit = "";
    private static string s_ivPrsHexEdit  = "";
    private static string s_bgHexEdit     = "";
    private static byte   s_sdAR = 255, s_sdAG = 0,   s_sdAB = 13;
    private static byte   s_sdBR =  30, s_sdBG = 90,  s_sdBB = 255;
    private static string s_sdAHex = "";
    private static string s_sdBHex = "";

    private static byte   s_grpSelfR = 57, s_grpSelfG = 198, s_grpSelfB = 255; private static string s_grpSelfHex = "";
    private static byte   s_grpOthR  = 255, s_grpOthG  = 90,  s_grpOthB  = 60; private static string s_grpOthHex  = "";
    private static byte   s_chatNameR = 57,  s_chatNameG = 198, s_chatNameB = 255; private static string s_chatNameHex = "";
    private static byte   s_chatMsgR  = 255, s_chatMsgG  = 255, s_chatMsgB  = 255; private static string s_chatMsgHex  = "";

    /// <summary>
    /// All six arrays have eight entries, so slot indices run from 0 to 7.
    /// </summary>
    private static readonly byte[]  s_ctR    = new byte[] { 255, 255, 255,   0, 255,   0,   0, 255 };
    private static readonly byte[]  s_ctG    = new byte[] { 255, 255, 255,   0, 216, 229, 229, 106 };
    private static readonly byte[]  s_ctB    = new byte[] { 255, 255, 255,   0,   0, 255, 255,   0 };
    private static readonly string[]s_ctHex  = new string[] { "", "", "", "", "", "", "", "" };
    private static readonly bool[]  s_ctHexEd= new bool[] { false, false, false, false, false, false, false, false };
    private static readonly int[]   s_ctOp   = new int[]  { 255, 255, 255, 255, 255, 255, 160, 255 };

    public enum CardId
    {
        Account,
        Activity,
        Profile,
        Leaderboard,
        Practice,
        Hotkeys,
        Overlays,
        Settings,
        Maintenance,
        Savestates,
        /// <summary>
        /// Its value, 10, is the number of cards and the length of s_cardCollapsed.
        /// </summary>
        _Count,
    }

    private struct ChalMapDef
    {
        public string MapKey;
        public string Display;
        public string ImageAsset;
    }

    private enum ChalTab { Curated, UserCreated, Saved }

    /// <summary>
    /// Each row keeps the DartChallenges.Challenge it came from in Ref, alongside the copied
    /// fields.
    /// </summary>
    private struct ChalTabRow
    {
        public string Id, Name, AuthorUserId, AuthorName, WorldRecordName;
        public long PbMs, WorldRecordMs;
        public int Likes, Dislikes, Attempts, Completions;
        public bool IsCurated;
        public DartChallenges.Challenge Ref;
    }

    static byte   s_sbR    = 46, s_sbG = 145, s_sbB = 191;
    private static string s_sbHex = "";
    /// <summary>
    /// This value starts at 160, unlike the 255 used for most opacity defaults above.
    /// </summary>
    static int    s_sbOp   = 160;

    /// <summary>
    /// Holds string keys compared ordinally, so a key's case must match to be found.
    /// </summary>
    private static readonly HashSet<string> s_colExpanded = new HashSet<string>(StringComparer.Ordinal);

    private static string s_dimHexEdit = "";

    public enum UiStatusKind { Info, Success, Warn, Error }

    private static string s_userPatInput = "";
}
}
