// Stands in for the Photon Quantum SDK's Unity side, compiled into the game (Assembly-CSharp.dll):
// runners, entity views, the session config asset and the event dispatcher. No runner is started
// here, so there is no session; views follow their entities on the predicted frame, and events reach
// their listeners when raised (Publish).
using System;
using System.Collections.Generic;
using Photon.Deterministic;
using Quantum;
using UnityEngine;

public class QuantumRunner : MonoBehaviour
{
    static readonly List<QuantumRunner> s_runners = new List<QuantumRunner>();

    public static IEnumerable<QuantumRunner> ActiveRunners => s_runners;
    public static QuantumRunner Default => s_runners.Count > 0 ? s_runners[0] : null;

    public DeterministicSession Session;

    void OnEnable() { s_runners.Add(this); }
    void OnDisable() { s_runners.Remove(this); }
}

public class DeterministicSessionConfigAsset : ScriptableObject
{
    public static DeterministicSessionConfigAsset Instance;

    public DeterministicSessionConfig Config = new DeterministicSessionConfig();
}

/// <summary>The Unity object that shows one simulation entity.</summary>
public class EntityView : MonoBehaviour
{
    public EntityRef EntityRef;
    public float ErrorCorrectionRateMin = 3.3f;
    public float ErrorCorrectionRateMax = 10f;
    public float ErrorPositionBlendStart = 0.25f;
    public float ErrorPositionBlendEnd = 1f;
    public float ErrorPositionMinCorrection = 0.025f;
    public float ErrorPositionTeleportDistance = 2f;
    public float ErrorRotationBlendStart = 0.1f;
    public float ErrorRotationBlendEnd = 0.5f;
    public float ErrorRotationTeleportDistance = 90f;
}

public class EntityViewUpdater : MonoBehaviour
{
    /// <summary>Puts each live view where its entity is on the predicted frame.</summary>
    void Update()
    {
        Frame frame = StellarManager.Instance.SimulationSystem.PredictedFrame;
        if (frame == null) return;
        foreach (var view in FindObjectsOfType<EntityView>())
            if (frame.TryGet(view.EntityRef, out Transform2D t))
                view.transform.position = new Vector3(t.Position.X.AsFloat, t.Position.Y.AsFloat, view.transform.position.z);
    }

    /// <summary>The live view bound to <paramref name="entityRef"/>, or null.</summary>
    public EntityView GetView(EntityRef entityRef)
    {
        foreach (var view in FindObjectsOfType<EntityView>())
            if (view.EntityRef.Equals(entityRef)) return view;
        return null;
    }
}

public delegate void DispatchableHandler<in T>(T e);
public delegate bool DispatchableFilter();

public class QuantumUnityEventDispatcher { }

/// <summary>Subscribes Unity objects to simulation events of type <typeparamref name="TDispatchableBase"/>.</summary>
public static class QuantumUnityStaticDispatcherAdapter<TDispatcher, TDispatchableBase>
{
    static readonly List<(Type type, UnityEngine.Object listener, Delegate handler)> s_handlers = new List<(Type, UnityEngine.Object, Delegate)>();

    public static void Subscribe<TEvent>(UnityEngine.Object listener, DispatchableHandler<TEvent> handler, DispatchableFilter filter = null,
        bool once = false, bool onlyIfActiveAndEnabled = false, bool onlyIfEntityViewBound = false) where TEvent : TDispatchableBase
    {
        s_handlers.Add((typeof(TEvent), listener, handler));
    }

    /// <summary>Raises <paramref name="e"/> to the live listeners subscribed to its type.</summary>
    public static void Publish(TDispatchableBase e)
    {
        foreach (var (type, listener, handler) in s_handlers.ToArray())
            if (type == e.GetType() && listener != null) handler.DynamicInvoke(e);
    }
}
