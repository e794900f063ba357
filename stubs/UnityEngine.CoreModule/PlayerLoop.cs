// Stands in for Unity's player loop: MonoBehaviour messages and lifetime, [DefaultExecutionOrder], coroutines and yield instructions.
// StubHost (IMGUI stand-in) drives it one frame at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Object> s_DestroyQueue = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        static int s_Seq;
        [ThreadStatic] internal static GameObject s_Constructing;
        internal static bool s_InFrame;
        internal static Action<MonoBehaviour> BeforeOnGUI;

        // Components are built with their GameObject already set, so field initialisers may use it.
        internal static object Construct(Type type, GameObject go)
        {
            var prev = s_Constructing;
            s_Constructing = go;
            try { return Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { throw e.InnerException; }
            finally { s_Constructing = prev; }
        }

        static MethodInfo Message(Type t, string name)
        {
            if (s_Messages.TryGetValue((t, name), out var m)) return m;
            for (var c = t; m == null && c != null && c != typeof(MonoBehaviour); c = c.BaseType)
                m = c.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0);
            return s_Messages[(t, name)] = m;
        }

        internal static object Send(MonoBehaviour mb, string name)
        {
            var m = Message(mb.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return null;
        }

        static int Order(Type t)
        {
            if (!s_Order.TryGetValue(t, out int o))
                s_Order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        // Live behaviours in execution order: [DefaultExecutionOrder] first, then creation order.
        internal static List<MonoBehaviour> Ordered() =>
            s_Behaviours.Where(b => !b.m_Destroyed).OrderBy(b => Order(b.GetType())).ThenBy(b => b.m_Seq).ToList();

        internal static void Added(MonoBehaviour mb)
        {
            mb.m_Seq = ++s_Seq;
            s_Behaviours.Add(mb);
            if (mb.gameObject.activeInHierarchy) Activate(mb);
        }

        static void Activate(MonoBehaviour mb)
        {
            if (!mb.m_Awoken) { mb.m_Awoken = true; Send(mb, "Awake"); }
            if (mb.m_Destroyed || !mb.enabled || mb.m_OnEnabled || !mb.gameObject.activeInHierarchy) return;
            mb.m_OnEnabled = true;
            Send(mb, "OnEnable");
        }

        static void Deactivate(MonoBehaviour mb)
        {
            if (!mb.m_OnEnabled) return;
            mb.m_OnEnabled = false;
            Send(mb, "OnDisable");
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var mb in go.m_Components.OfType<MonoBehaviour>().ToList())
            {
                if (mb.m_Destroyed) continue;
                if (nowActive) Activate(mb);
                else { Deactivate(mb); mb.StopAllCoroutines(); }
            }
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled) Activate(mb); else Deactivate(mb);
        }

        internal static void QueueDestroy(Object o) { if (!s_DestroyQueue.Contains(o)) s_DestroyQueue.Add(o); }

        internal static void DestroyNow(Object o)
        {
            if (Object.IsNull(o)) return;
            if (o is GameObject go)
            {
                var all = go.Hierarchy();
                var mbs = all.SelectMany(g => g.m_Components).OfType<MonoBehaviour>().Where(b => !b.m_Destroyed).ToList();
                foreach (var mb in mbs) Deactivate(mb);
                foreach (var mb in mbs) if (mb.m_Awoken) Send(mb, "OnDestroy");
                go.transform.m_Parent?.m_Children.Remove(go.transform);
                foreach (var g in all)
                {
                    foreach (var c in g.m_Components) Kill(c);
                    g.m_Destroyed = true;
                    GameObject.s_Scene.Remove(g);
                }
            }
            else if (o is Transform) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb) { Deactivate(mb); if (mb.m_Awoken) Send(mb, "OnDestroy"); }
                c.gameObject.m_Components.Remove(c);
                Kill(c);
            }
            else o.m_Destroyed = true;
        }

        static void Kill(Component c)
        {
            c.m_Destroyed = true;
            if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); s_Behaviours.Remove(mb); }
        }

        static void FlushDestroyed()
        {
            while (s_DestroyQueue.Count > 0)
            {
                var o = s_DestroyQueue[0];
                s_DestroyQueue.RemoveAt(0);
                DestroyNow(o);
            }
        }

        internal static void Call(string message)
        {
            foreach (var mb in Ordered())
                if (mb.isActiveAndEnabled && mb.m_Started) Send(mb, message);
        }

        // Time, Start, Update, coroutines, LateUpdate, then what precedes rendering (canvases, cameras).
        internal static void BeginFrame(float deltaTime)
        {
            s_InFrame = true;
            FlushDestroyed();
            Time.Advance(deltaTime);
            foreach (var mb in Ordered())
            {
                if (!mb.isActiveAndEnabled || mb.m_Started) continue;
                mb.m_Started = true;
                if (Send(mb, "Start") is IEnumerator e && mb.isActiveAndEnabled) mb.StartCoroutine(e);
            }
            Call("Update");
            StepCoroutines(false);
            Call("LateUpdate");
            Canvas.RaiseWillRender();
            foreach (var cam in Camera.allCameras) RenderPipelineManager.RaiseBeginCamera(cam);
        }

        internal static void OnGUI()
        {
            foreach (var mb in Ordered())
                if (mb.isActiveAndEnabled && mb.m_Started && Message(mb.GetType(), "OnGUI") != null)
                {
                    BeforeOnGUI?.Invoke(mb);
                    Send(mb, "OnGUI");
                }
        }

        internal static void EndFrame()
        {
            StepCoroutines(true);
            FlushDestroyed();
            s_InFrame = false;
            if (Application.s_QuitPending) QuitNow();
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var mb in Ordered())
                foreach (var co in mb.m_Coroutines.ToList())
                    if (!mb.m_Destroyed && mb.gameObject.activeInHierarchy) co.Step(endOfFrame);
        }

        internal static void QuitNow()
        {
            Application.s_QuitPending = false;
            foreach (var mb in Ordered()) if (mb.m_Awoken) Send(mb, "OnApplicationQuit");
            DestroyAll();
        }

        internal static void DestroyAll()
        {
            foreach (var go in GameObject.s_Scene.Where(g => g.transform.parent == null).ToList()) DestroyNow(go);
            s_DestroyQueue.Clear();
        }

        internal static void Reset()
        {
            DestroyAll();
            foreach (var o in Object.AllLive()) o.m_Destroyed = true;
            s_Behaviours.Clear();
            GameObject.s_Scene.Clear();
            s_InFrame = false;
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour m_Owner;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        object m_Wait;
        float m_Until;
        int m_YieldFrame = -1;
        bool m_Started;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Stack.Push(routine); }

        internal void Stop() { m_Done = true; m_Owner.m_Coroutines.Remove(this); }

        // A yield resumes in a later frame, except WaitForEndOfFrame (the end of the same frame).
        bool Ready(bool endOfFrame)
        {
            if (!endOfFrame && Time.frameCount == m_YieldFrame) return false;
            switch (m_Wait)
            {
                case null: return !endOfFrame;
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= m_Until;
                case CustomYieldInstruction c: return !endOfFrame && !c.keepWaiting;
                case Coroutine c: return !endOfFrame && c.m_Done;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                default: return !endOfFrame;
            }
        }

        // Runs the routine up to its next yield when what it waits for has come (first call: at once).
        internal void Step(bool endOfFrame)
        {
            if (m_Done) return;
            if (!m_Started) m_Started = true;
            else if (!Ready(endOfFrame)) return;
            m_Wait = null;
            while (m_Stack.Count > 0)
            {
                bool moved;
                try { moved = m_Stack.Peek().MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (m_Done) return;
                // A finished nested routine hands back to its caller in the next frame.
                if (!moved) { m_Stack.Pop(); if (m_Stack.Count == 0) break; m_YieldFrame = Time.frameCount; return; }
                var cur = m_Stack.Peek().Current;
                if (cur is IEnumerator inner) { m_Stack.Push(inner); continue; }
                m_Wait = cur;
                m_YieldFrame = Time.frameCount;
                if (cur is WaitForSeconds w) m_Until = Time.time + w.m_Seconds;
                return;
            }
            Stop();
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_Until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_Until;
                if (!wait) Reset();   // as Unity's: done, it can be yielded again
                return wait;
            }
        }
        public override void Reset() { m_Until = -1; }
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// In this stub isDone is fixed at true and progress at 1, unlike Unity, whose operations
        /// report completion and progress while they run.
        /// </summary>
        public virtual bool isDone => true;
        public virtual float progress => isDone ? 1f : 0f;
    }
}
