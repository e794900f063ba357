/*
 * Holds only the settings key string for the hide-prompts option; the component has no behavior.
 */
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>Component holding the settings key for hiding prompts.</summary>
    internal sealed class DartHidePrompts : MonoBehaviour
    {
        public const string K_Enabled = "vis_hide_prompts";
    }
}
