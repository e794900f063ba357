/*
 * Draws keybind panel rows with immediate-mode GUI: an on/off toggle that flips a stored bool and
 * reapplies optimizations, and a compact bind row laid out left to right as label, action button,
 * rebind button and reset button. The shared _rebindingBindId marks which bind row is listening
 * for a new key.
 */
using System;
using Quantum;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Keybinds panel: compact bind rows and optimization toggles.
    /// </summary>
    internal sealed partial class KeybindPanel : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // Optimizations toggle using prefs system
        private void DrawOptToggle(float cx, ref float cy, float cw, float rowH, float gap,
                                   string label, string settingKey)
        {
            // An unset key reads as off.
            var enabled = DartSettings.GetBool(settingKey, false);
            var r = SettingRow(cx, ref cy, cw, label, rowH, gap);
            if (TintedButton(r, enabled ? "ON" : "OFF", enabled, "opt_" + settingKey))
            {
                DartSettings.SetBool(settingKey, !enabled);
                // Any exception from reapplying is swallowed, and the flipped setting stays
                // stored.
                try { DartOptimizations.Apply(); } catch { }
            }
        }

        // ------------------------------------------------------------------
        void DrawActionBindCompact(float cx, float cy, float cw, float rowH,
                                   string label, string actionText,
                                   Action onClick,
                                   int bindId, string keyTag,
                                   int labelFs = 14)
        {
            // Mathf.Clamp primary width
            float primaryW = Mathf.Clamp(cw * 0.32f, 70f, 110f);
            // The label gets what remains after the 52 action, primary, 22 reset and three 3-pixel
            // gaps; for cw 300, primaryW is 96 and labelW is 121.
            float labelW = cw - 52f - primaryW - 22f - 3f * 3f;
            // The label is pinned to 40 and primary takes the rest, but never below NavRowH, so a
            // narrow row can run wider than cw.
            if (labelW < 40f) { labelW = 40f; primaryW = Mathf.Max(NavRowH, cw - 52f - 22f - 9f - labelW); }

            // The shared style is changed only for this label and restored right after.
            int old = _stySection.fontSize; TextAnchor oldA = _stySection.alignment;
            _stySection.fontSize = labelFs; _stySection.alignment = TextAnchor.MiddleLeft;
            GUI.Label(new Rect(cx, cy, labelW, rowH), label, _stySection);
            _stySection.fontSize = old; _stySection.alignment = oldA;

            float cx2 = cx + labelW + 3f;
            if (TintedButton(new Rect(cx2, cy, 52f, rowH), actionText, false, "act_" + keyTag))
                try { onClick?.Invoke(); } catch { }
            cx2 += 52f + 3f;

            string be;
            // While this row is listening, it shows the prompt instead of the current bind.
            if (_rebindingBindId == bindId) be = "press…";
            else try { be = DartKeyBinds.GetBindDisplay(bindId); } catch { be = "<err>"; }
            if (TintedButton(new Rect(cx2, cy, primaryW, rowH), be, _rebindingBindId == bindId))
            {
                _rebindingBindId = bindId;
                SetUiStatus($"Listening for {label}… (Esc to cancel)", UiStatusKind.Warn);
            }
            cx2 += primaryW + 3f;

            if (TintedButton(new Rect(cx2, cy, 22f, rowH), "↺", false, "rev_bind_" + bindId))
            {
                DartKeyBinds.ResetBind(bindId);
                // Resetting the row that is listening also ends listening.
                if (_rebindingBindId == bindId) _rebindingBindId = -1;
            }
        }
    }
}
