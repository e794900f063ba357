/*
 * Registers one callback with Quantum's Unity event dispatcher for character load, character
 * activation, round start and race-round reset, so a listener can redo its setup whenever any of
 * these fires. The subscriptions are tied to the given Unity object as the dispatcher's listener.
 */
using System;
using Quantum;
using UnityEngine;

namespace Dart.Runtime
{
    // Subscribe to a small set of character/round lifecycle events and invoke
    // the given callback each time one of them fires.
    internal static class DartCharacterEvents
    {
        public static bool Subscribe(UnityEngine.Object listener, Action onSpawn)
        {
            if (listener == null || onSpawn == null) return false;
            // Returns false if any registration throws; subscriptions made before the failure stay
            // in place.
            try
            {
                Sub<EventOnCharacterLoaded>(listener, onSpawn);
                Sub<EventOnCharacterActivation>(listener, onSpawn);
                Sub<EventRoundStart>(listener, onSpawn);
                Sub<EventOnResetRaceRound>(listener, onSpawn);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void Sub<T>(UnityEngine.Object listener, Action onSpawn) where T : EventBase
        {
            QuantumUnityStaticDispatcherAdapter<QuantumUnityEventDispatcher, EventBase>.Subscribe<T>
                (listener, new DispatchableHandler<T>(
                    _ =>
                    {
                        // Exceptions from the callback are swallowed so they do not escape into
                        // event dispatch.
                        try { onSpawn(); } catch { }
                    }));
        }
    }
}
