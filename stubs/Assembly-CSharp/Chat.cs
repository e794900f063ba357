// Stands in for the third-party chat asset the game ships (Ultimate Chat Box by Tank & Healer
// Studio, compiled into Assembly-CSharp.dll): the chat box's input state; nothing is drawn.
using UnityEngine;

namespace TankAndHealerStudioAssets
{
    public class UltimateChatBox : MonoBehaviour
    {
        public bool InputFieldEnabled { get; set; }
        public bool InputOnChatBox { get; set; }
        public bool Interactable { get; set; } = true;

        /// <summary>Lays the box out again for the current screen; the stand-in has no layout to redo.</summary>
        public void UpdatePositioning() { }
    }
}

namespace Multiplayer
{
    /// <summary>The game's multiplayer namespace: the runtime imports it without naming a type from it.</summary>
    public static class MultiplayerNamespace { }
}
