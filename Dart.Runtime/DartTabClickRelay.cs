/*
 * Gives UI code a delegate hook for pointer clicks on the object this component sits on; a null
 * OnClicked is skipped, and an exception from the callback never reaches the event system.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Dart.Runtime
{
    // Forwards a pointer click on this object to the OnClicked callback; errors are logged.
    internal sealed class DartTabClickRelay : MonoBehaviour, IPointerClickHandler
    {
        public Action OnClicked;

        public void OnPointerClick(PointerEventData eventData)
        {
            try { OnClicked?.Invoke(); }
            catch (Exception ex) { Debug.LogWarning("[DART.DartTabClickRelay] " + ex); }
        }
    }
}
