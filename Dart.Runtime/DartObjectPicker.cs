/*
 * Debug picker gated by the dbg_picker_enabled setting, which is read on every OnGUI call. The
 * renderer list is refreshed at most once a second; on Repaint and left-mouse-down events each
 * usable renderer's bounds centre is projected through Camera.main, a name label is placed there
 * and hit-tested against the mouse. A left click on a label stores that GameObject and describes
 * it through BuildInfo, whose text Repaint rebuilds every 0.5 s and draws through DrawInfoCard.
 * Turning the setting off or right-clicking drops the pick.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dart.Runtime
{
    // ============================================================================
    //  DartObjectPicker - left-click picker for visible Unity GameObjects.
    //
    //  For every Renderer whose bounds project on screen, its GameObject name is
    //  drawn as a label. Left-clicking a label picks the object and opens a
    //  persistent info card; right-click clears the pick.
    // ============================================================================
    internal sealed class DartObjectPicker : MonoBehaviour
    {
        // Hard caps: the pass runs for every visible Renderer each OnGUI.
        private const int MaxScan = 600;
        /// <summary>
        /// FindObjectsOfType is rerun at most once per RefindSec, so new renderers show up to a
        /// second late; destroyed ones stay in the array and compare equal to null until then.
        /// </summary>
        private const float RefindSec = 1f;
        /// <summary>
        /// Minimum half-width of each label rect, which is also its click area, so every label is
        /// at least 400 px wide; the same value widens the off-screen margin test.
        /// </summary>
        private const float LabelHalfW = 200f;
        private const float LabelH = 14f;
        private const int FontSize = 11;
        /// <summary>
        /// BuildInfo lists at most this many transforms, counting the object itself, so deeper
        /// objects show a path that starts below the root.
        /// </summary>
        private const int PathHopCap = 16;
        private const int ComponentCap = 24;

        private Renderer[] _renderers;
        private float _nextRefind;
        private GUIStyle _styleHover;
        private GUIStyle _styleInfo;
        private GUIStyle _styleInfoHdr;
        /// <summary>
        /// _picked and _pickedInfo are always set and cleared together; _nextRefreshInfo is when
        /// Repaint next rebuilds the text.
        /// </summary>
        private GameObject _picked;
        private string _pickedInfo;
        private float _nextRefreshInfo;

        private static bool Enabled()
        {
            try { return DartSettings.GetBool("dbg_picker_enabled", false); } catch { return false; }
        }

        private void EnsureStyles()
        {
            if (_styleHover != null) return;
            // Without a skin the styles copy a default GUIStyle instead.
            GUIStyle skinLabel = GUI.skin != null ? GUI.skin.label : new GUIStyle();
            _styleHover = new GUIStyle(skinLabel)
            {
                fontSize = FontSize,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.35f, 0.85f, 1f, 1f) },
            };
            _styleInfo = new GUIStyle(skinLabel)
            {
                fontSize = 12,
                alignment = TextAnchor.UpperLeft,
                normal = { textColor = new Color(0.95f, 0.95f, 0.95f, 1f) },
            };
            _styleInfoHdr = new GUIStyle(_styleInfo)
            {
                fontSize = 13,
            };
        }

        private void OnGUI()
        {
            if (!Enabled())
            {
                // Clear any leftover pick once the toggle has flipped --- otherwise a dead
                // pick would linger on screen with no way to release it.
                if (_picked != null) { _picked = null; _pickedInfo = null; }
                return;
            }
            Event ev = Event.current;
            if (ev == null) return;
            bool repaint = ev.type == EventType.Repaint;
            bool leftClick = ev.type == EventType.MouseDown && ev.button == 0;
            bool rightClick = ev.type == EventType.MouseDown && ev.button == 1;
            // Only Repaint and left or right mouse-down events go on; all other events are left
            // untouched.
            if (!repaint && !leftClick && !rightClick) return;
            EnsureStyles();
            Camera camera = Camera.main;
            if (camera == null) return;

            if (rightClick)
            {
                // The right click is consumed only when it actually clears a pick, otherwise it
                // passes on to other GUI.
                if (_picked != null) { _picked = null; _pickedInfo = null; ev.Use(); }
                return;
            }

            float t = Time.realtimeSinceStartup;
            if (_renderers == null || t >= _nextRefind)
            {
                _renderers = FindObjectsOfType<Renderer>();
                _nextRefind = t + RefindSec;
            }

            int sw = Screen.width;
            int sh = Screen.height;
            Vector2 mousePos = ev.mousePosition;
            // The card is drawn before the labels, so scene labels render on top of it.
            if (repaint && _picked != null)
            {
                if (t >= _nextRefreshInfo)
                {
                    _pickedInfo = BuildInfo(_picked);
                    _nextRefreshInfo = t + 0.5f;
                }
                DrawInfoCard(_pickedInfo);
            }
            // The same loop serves both passes: on Repaint it draws, on a left click it only finds
            // the hovered label.
            int drawn = 0;
            GameObject hover = null;
            for (int i = 0; i < _renderers.Length; i++)
            {
                // drawn counts only renderers that passed every filter, so MaxScan bounds the
                // labels placed, not the array entries examined.
                if (drawn >= MaxScan) break;
                Renderer r = _renderers[i];
                if (r == null) continue;
                GameObject go = r.gameObject;
                if (go == null || !go.activeInHierarchy) continue;
                // Only mesh, skinned-mesh and sprite renderers are labelled; other renderer kinds
                // are skipped.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer) && !(r is SpriteRenderer)) continue;
                if (!r.isVisible) continue;

                Vector3 screenPos = camera.WorldToScreenPoint(r.bounds.center);
                // A depth at or below 0.01 means the centre is behind or at the camera plane.
                if (screenPos.z <= 0.01f) continue;
                if (screenPos.x < -LabelHalfW || screenPos.x > sw + LabelHalfW) continue;
                if (screenPos.y < -LabelH || screenPos.y > sh + LabelH) continue;
                float gx = screenPos.x;
                // Screen space counts y up from the bottom and GUI space down from the top: on a
                // 1080 px screen, a point at y 100 lands at gy 980.
                float gy = sh - screenPos.y;

                GUIContent label = new GUIContent(go.name);
                Vector2 size = _styleHover.CalcSize(label);
                // Long names widen the rect past the minimum: a name measuring 500 px gives halfW
                // 254.
                float halfW = Mathf.Max(LabelHalfW, size.x * 0.5f + 4f);
                float h = Mathf.Max(LabelH, size.y);
                Rect r2 = new Rect(gx - halfW, gy - h * 0.5f, halfW * 2f, h);
                // When labels overlap, the first renderer in array order keeps the hover.
                if (r2.Contains(mousePos) && hover == null) hover = go;
                if (repaint) GUI.Label(r2, label, _styleHover);
                drawn++;
            }

            // A pick builds its text at once and restarts the 0.5 s refresh; the click is consumed
            // so later GUI code does not also handle it.
            if (leftClick && hover != null)
            {
                _picked = hover;
                _pickedInfo = BuildInfo(hover);
                _nextRefreshInfo = t + 0.5f;
                ev.Use();
                try { KeybindPanel.SetUiStatus("Picked: " + hover.name, KeybindPanel.UiStatusKind.Info); } catch { }
            }

        }

        /// <summary>
        /// Returns rich text for the card: name, layer name and number, tag, root-first path, the
        /// first Renderer's type, shader and world bounds at one decimal, then component type
        /// names.
        /// </summary>
        private static string BuildInfo(GameObject go)
        {
            if (go == null) return "<no selection>";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
            try
            {
                sb.Append("<b>").Append(go.name).Append("</b>");
                sb.Append("  <size=10>layer=").Append(LayerMask.LayerToName(go.layer)).Append(" (").Append(go.layer).Append(")  tag=").Append(go.tag).Append("</size>\n");
                // Hierarchy path (root.../parent.../name), top-down. Useful for telling
                // sibling meshes apart that share a short name (Body.0/Body.1/Body.2...).
                Transform tr = go.transform;
                int hop = 0;
                List<string> path = new List<string>(PathHopCap);
                // Collected from the object upward and then reversed, so Ship/Hull/Body.0 is
                // gathered as Body.0, Hull, Ship and printed root first.
                while (tr != null && hop < PathHopCap)
                {
                    path.Add(tr.name);
                    tr = tr.parent;
                    hop++;
                }
                path.Reverse();
                sb.Append("path: ").Append(string.Join("/", path.ToArray())).Append("\n");
                // Renderer block.
                Renderer r = go.GetComponent<Renderer>();
                if (r != null)
                {
                    sb.Append("renderer: ").Append(r.GetType().Name).Append("  enabled=").Append(r.enabled);
                    try
                    {
                        Material m = r.sharedMaterial;
                        if (m != null && m.shader != null)
                            sb.Append("  shader=").Append(m.shader.name);
                    }
                    catch { }
                    Bounds b = r.bounds;
                    sb.Append("\nbounds: size=").Append(b.size.x.ToString("0.0")).Append("x").Append(b.size.y.ToString("0.0")).Append("x").Append(b.size.z.ToString("0.0"));
                    sb.Append("  center=(").Append(b.center.x.ToString("0.0")).Append(",").Append(b.center.y.ToString("0.0")).Append(",").Append(b.center.z.ToString("0.0")).Append(")\n");
                }
                // Components block (compact - cap at 24 names).
                Component[] comps = go.GetComponents<Component>();
                sb.Append("components (").Append(comps.Length).Append("):\n");
                int idx = 0;
                // Null entries are skipped without using a slot; with 30 non-null components, 24
                // are listed followed by "... +6 more".
                for (int i = 0; i < comps.Length; i++)
                {
                    Component c = comps[i];
                    if (c == null) continue;
                    if (idx >= ComponentCap)
                    {
                        sb.Append("  ... +").Append(comps.Length - idx).Append(" more\n");
                        break;
                    }
                    sb.Append("  • ").Append(c.GetType().Name).Append("\n");
                    idx++;
                }
            }
            catch (Exception e)
            {
                // An exception keeps whatever text was built so far and appends the message in
                // red.
                sb.Append("\n<color=#ff8080>info error: ").Append(e.Message).Append("</color>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// The card height fits the wrapped text at 444 px (460 minus 16 of padding), at least 80,
        /// plus 16 for padding, anchored at (12, 70).
        /// </summary>
        private void DrawInfoCard(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            GUIContent content = new GUIContent(text);
            float w = 460f;
            float h = Mathf.Max(80f, _styleInfo.CalcHeight(content, w - 16f));
            Rect card = new Rect(12f, 70f, w, h + 16f);
            // GUI.color tints the white texture into a translucent black box; it is global state,
            // so it is reset to white after each tinted draw.
            GUI.color = new Color(0f, 0f, 0f, 0.78f);
            GUI.DrawTexture(card, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(card.x + 8f, card.y + 8f, card.width - 16f, card.height - 16f), content, _styleInfo);
            GUI.color = new Color(0.55f, 0.55f, 0.55f, 1f);
            // The hint sits in the card's bottom 16 px, inside the padding added to the height.
            GUI.Label(new Rect(card.x + 8f, card.yMax - 16f, card.width - 16f, LabelH),
                "<size=9>right-click to clear • left-click another label to repick</size>", _styleInfo);
            GUI.color = Color.white;
        }

    }
}
