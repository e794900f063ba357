// Stands in for the third-party chat asset the game ships (Ultimate Chat Box by Tank & Healer
// Studio, compiled into Assembly-CSharp.dll): the chat box's lines, its input state, and the content,
// view and scrollbar parts and scroll values the asset keeps in private fields. It draws the newest
// lines that fit, scrolled back by scrollValue lines, as text; there is no layout to redo.
using System.Collections.Generic;
using UnityEngine;

namespace TankAndHealerStudioAssets
{
    public class UltimateChatBox : MonoBehaviour
    {
        const float Width = 400f, LineHeight = 20f;
        const int VisibleLines = 8;

        bool useScrollbar, visibleOnlyOnHover, scrollbarToggle;
        float mouseScrollSpeed = 1f, scrollValue, scrollbarToggleLerpValue, _inactiveTime;
        RectTransform chatContentBox, visibleChatBoundingBox, scrollbarBase;
        CanvasGroup scrollbarCanvasGroup;

        public bool InputFieldEnabled { get; set; }
        public bool InputOnChatBox { get; set; }
        public bool Interactable { get; set; } = true;
        /// <summary>Whether the player is typing a message.</summary>
        public bool IsEnabled => InputFieldEnabled;
        public bool ScrollbarActive { get; private set; }
        public List<ChatInformation> ChatInformations { get; } = new List<ChatInformation>();

        void Awake()
        {
            chatContentBox = Part("Chat Content");
            visibleChatBoundingBox = Part("Visible Chat");
            visibleChatBoundingBox.sizeDelta = new Vector2(Width, VisibleLines * LineHeight);
            scrollbarBase = Part("Scrollbar");
            scrollbarCanvasGroup = scrollbarBase.gameObject.AddComponent<CanvasGroup>();
            scrollbarBase.gameObject.SetActive(false);
        }

        RectTransform Part(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(transform);
            return (RectTransform)go.transform;
        }

        /// <summary>Adds a line: the user's name and the message, coloured by the style.</summary>
        public void RegisterChat(string username, string message, ChatStyle style)
        {
            var line = new ChatInformation(username, message, style);
            line.UpdateText();
            ChatInformations.Add(line);
            chatContentBox.sizeDelta = new Vector2(Width, ChatInformations.Count * LineHeight);
        }

        public void RegisterChat(string username, string message) { RegisterChat(username, message, null); }

        /// <summary>Lays the box out again for the current screen; the stand-in has no layout to redo.</summary>
        public void UpdatePositioning() { }

        void OnGUI()
        {
            int end = ChatInformations.Count - Mathf.Clamp((int)scrollValue, 0, Mathf.Max(0, ChatInformations.Count - VisibleLines));
            int first = Mathf.Max(0, end - VisibleLines);
            for (int i = first; i < end; i++)
                GUI.Label(new Rect(10f, Screen.height - 10f - (end - i) * LineHeight, Width, LineHeight), ChatInformations[i].Text);
        }
    }

    /// <summary>How a chat line's two parts are coloured.</summary>
    public class ChatStyle
    {
        public Color usernameColor = Color.white;
        public Color messageColor = Color.white;
    }

    /// <summary>One chat line; UpdateText writes it again with its style's current colours.</summary>
    public class ChatInformation
    {
        readonly string _username, _message;
        readonly ChatStyle _style;

        public ChatInformation(string username, string message, ChatStyle style) { _username = username; _message = message; _style = style ?? new ChatStyle(); }

        public string Text { get; private set; }

        public void UpdateText()
        {
            Text = "<color=#" + ColorUtility.ToHtmlStringRGBA(_style.usernameColor) + ">" + _username + ":</color> <color=#"
                + ColorUtility.ToHtmlStringRGBA(_style.messageColor) + ">" + _message + "</color>";
        }
    }
}

namespace Multiplayer
{
    /// <summary>The game's multiplayer namespace: the runtime imports it without naming a type from it.</summary>
    public static class MultiplayerNamespace { }
}
