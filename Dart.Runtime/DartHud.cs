/*
 * Declares an empty MonoBehaviour; adding it to an object changes nothing.
 */
using UnityEngine;

namespace Dart.Runtime
{
    internal sealed class DartHud : MonoBehaviour
    {
    }
}
