// Stand-in for Unity's player loop: Awake/OnEnable/Start/FixedUpdate/Update/LateUpdate/OnDisable/OnDestroy found by
// reflection, coroutines, Invoke, destroy at the end of the frame. The host drives it with Frame(deltaTime).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<Behaviour> live = new List<Behaviour>();
        static readonly List<Behaviour> pending = new List<Behaviour>();
        static int deferDepth;
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(MonoBehaviour mb, string method, float at, float repeat)> invokes = new List<(MonoBehaviour, string, float, float)>();
        static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static float fixedAccumulator;

        /// <summary>Raised after each FixedUpdate step (the plain physics runs here).</summary>
        public static event Action FixedStep;
        /// <summary>Raised once a frame before Update (network ticks run here).</summary>
        public static event Action BeforeUpdate;

        // ---- lifecycle ----
        /// <summary>Holds Awake/OnEnable of components added inside the scope until it ends, as a scene load does.</summary>
        public static IDisposable Defer() { deferDepth++; return new Scope(); }
        sealed class Scope : IDisposable
        {
            bool done;
            public void Dispose()
            {
                if (done) return;
                done = true;
                if (--deferDepth > 0) return;
                List<Behaviour> woken = pending.ToList();
                pending.Clear();
                foreach (Behaviour b in woken) Wake(b);
            }
        }

        internal static void ComponentAdded(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (deferDepth > 0) pending.Add(b);
            else Wake(b);
        }

        static bool Active(Behaviour b) => !b.destroyed && b.gameObject.InScene && b.gameObject.activeInHierarchy;

        static void Wake(Behaviour b)
        {
            if (!Active(b)) return;
            if (!b.awoken)
            {
                b.awoken = true;
                live.Add(b);
                CallMessage(b, "Awake", null);
            }
            if (b.enabled && !b.enabledCalled && Active(b))
            {
                b.enabledCalled = true;
                CallMessage(b, "OnEnable", null);
            }
        }

        static void Sleep(Behaviour b)
        {
            if (!b.enabledCalled) return;
            b.enabledCalled = false;
            CallMessage(b, "OnDisable", null);
        }

        internal static List<Behaviour> ActiveBehaviours(GameObject go)
            => go.Tree(true).SelectMany(g => g.ComponentList.OfType<Behaviour>()).Where(b => b.enabledCalled).ToList();

        internal static void ActivationChanged(GameObject go, List<Behaviour> before)
        {
            foreach (Behaviour b in go.Tree(true).SelectMany(g => g.ComponentList.OfType<Behaviour>()).ToList())
            {
                if (Active(b)) { if (!pending.Contains(b)) Wake(b); }
                else if (before.Contains(b))
                {
                    Sleep(b);
                    if (b is MonoBehaviour mb) StopCoroutines(mb);
                }
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.enabled) { if (b.awoken && Active(b)) Wake(b); }
            else Sleep(b);
        }

        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethod)
                    .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            return methods[(type, name)] = m;
        }

        /// <summary>Calls a message method by name, as Unity does, logging what it throws.</summary>
        public static object CallMessage(object target, string name, object arg)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return null;
            try
            {
                object result = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (name == "Start" && result is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(mb, e);
                return result;
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); return null; }
        }

        public static bool HasMessage(object target, string name) => Find(target.GetType(), name) != null;

        internal static int ParameterCount(object target, string name) => Find(target.GetType(), name)?.GetParameters().Length ?? -1;

        static void Phase(string message)
        {
            foreach (Behaviour b in live.ToArray())
                if (b.enabledCalled && !b.destroyed && b.started && b is MonoBehaviour) CallMessage(b, message, null);
        }

        static void RunStarts()
        {
            foreach (Behaviour b in live.ToArray())
                if (b.enabledCalled && !b.destroyed && !b.started && b is MonoBehaviour)
                {
                    b.started = true;
                    CallMessage(b, "Start", null);
                }
        }

        /// <summary>Runs one frame of the player loop.</summary>
        public static void Frame(float deltaTime)
        {
            // Only FixedUpdate, Update and LateUpdate are sent as per-frame messages here; Unity
            // also sends OnGUI and render messages such as OnPreRender, and resumes
            // WaitForEndOfFrame after rendering, which this loop does not do.
            Time.BeginFrame(deltaTime);
            RunStarts();
            fixedAccumulator += Time.deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.BeginFixed();
                Phase("FixedUpdate");
                FixedStep?.Invoke();
                Physics.Step();
                RunCoroutines(Coroutine.Slot.Fixed);
                Time.EndFixed();
                RunStarts();
            }
            Networking.UnityWebRequest.PollAll();
            BeforeUpdate?.Invoke();
            Phase("Update");
            AudioSource.Advance(Time.deltaTime);
            RunInvokes();
            RunCoroutines(Coroutine.Slot.Update);
            Phase("LateUpdate");
            RunCoroutines(Coroutine.Slot.EndOfFrame);
            RunDestroys();
            SceneManager.ProcessQueue();
            Input.EndFrame();
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            co.lastFrame = Time.frameCount;
            while (!co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); co.Finish(); break; }
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.Finish();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.Wait(current);
                break;
            }
            if (co.done) coroutines.Remove(co);
        }

        static void RunCoroutines(Coroutine.Slot slot)
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done || co.owner == null) { coroutines.Remove(co); continue; }
                if (co.Ready(slot)) Step(co);
            }
        }

        /// <summary>
        /// The owner argument is ignored, so any behaviour can stop any coroutine through its
        /// handle; in Unity StopCoroutine stops only coroutines started on the behaviour it is
        /// called on.
        /// </summary>
        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co) { if (co != null) { co.Finish(); coroutines.Remove(co); } }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in coroutines.Where(c => c.owner == owner && c.root == routine).ToList()) StopCoroutine(owner, co);
        }
        internal static void StopCoroutine(MonoBehaviour owner, string methodName)
        {
            foreach (Coroutine co in coroutines.Where(c => c.owner == owner && c.methodName == methodName).ToList()) StopCoroutine(owner, co);
        }
        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in coroutines.Where(c => ReferenceEquals(c.owner, owner)).ToList()) StopCoroutine(owner, co);
        }

        // ---- Invoke ----
        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float repeat) => invokes.Add((mb, method, Time.time + time, repeat));
        internal static void CancelInvoke(MonoBehaviour mb, string method) => invokes.RemoveAll(i => ReferenceEquals(i.mb, mb) && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour mb, string method) => invokes.Any(i => ReferenceEquals(i.mb, mb) && (method == null || i.method == method));
        static void RunInvokes()
        {
            foreach (var inv in invokes.ToArray())
            {
                if (inv.mb == null) { invokes.Remove(inv); continue; }
                if (Time.time < inv.at || !inv.mb.gameObject.activeInHierarchy) continue;
                invokes.Remove(inv);
                if (inv.repeat >= 0f) invokes.Add((inv.mb, inv.method, inv.at + Math.Max(inv.repeat, 0.0001f), inv.repeat));
                CallMessage(inv.mb, inv.method, null);
            }
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object obj, float t)
        {
            if ((object)obj != null) destroyQueue.Add((obj, Time.time + t));
        }

        static void RunDestroys()
        {
            foreach (var d in destroyQueue.ToArray())
                if (Time.time >= d.at || d.at <= 0f) { destroyQueue.Remove(d); DestroyNow(d.obj); }
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                List<GameObject> tree = go.Tree(true).ToList();
                foreach (Behaviour b in tree.SelectMany(g => g.ComponentList.OfType<Behaviour>()).ToList()) Sleep(b);
                foreach (GameObject g in tree)
                    foreach (Component c in g.ComponentList.ToList()) DestroyComponent(c);
                foreach (GameObject g in tree) g.destroyed = true;
                if (go.transform.parent != null) go.transform.parent.Children.Remove(go.transform);
                else go.sceneData?.roots.Remove(go);
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b) Sleep(b);
                DestroyComponent(c);
                c.gameObject.ComponentList.Remove(c);
            }
            else
            {
                obj.destroyed = true;
                // A destroyed ScriptableObject gets OnDestroy only here; Unity calls its OnDisable
                // first.
                CallMessage(obj, "OnDestroy", null);
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is Behaviour b && b.awoken) CallMessage(b, "OnDestroy", null);
            if (c is MonoBehaviour mb) { StopCoroutines(mb); CancelInvoke(mb, null); }
            c.destroyed = true;
            if (c is Behaviour lb) live.Remove(lb);
            Destroyed?.Invoke(c);
        }

        /// <summary>Raised as each component is destroyed (registries of the stand-in drop it).</summary>
        public static event Action<Component> Destroyed;

        /// <summary>Ends the play session: destroys every object and empties the loop, so that a new session starts afresh.</summary>
        public static void Reset()
        {
            foreach (GameObject root in SceneManager.LoadedRoots().ToList()) DestroyNow(root);
            SceneManager.Reset();
            Physics.Reset();
            live.Clear(); pending.Clear(); coroutines.Clear(); invokes.Clear(); destroyQueue.Clear();
            deferDepth = 0;
            fixedAccumulator = 0f;
            PlayerPrefs.Reload();
            InputSystem.InputActionFeed.Clear();
            Input.Reset();
        }

        /// <summary>Every GameObject of the loaded scenes, inactive ones too.</summary>
        public static IEnumerable<GameObject> SceneObjects() => SceneManager.LoadedRoots().ToList().SelectMany(r => r.Tree(true));

        /// <summary>Takes an object out of every scene, as a prefab asset is: it gets no lifecycle until instantiated.</summary>
        public static GameObject MakeAsset(GameObject go)
        {
            go.MoveToScene(null);
            pending.RemoveAll(b => b.gameObject.transform.root == go.transform);
            return go;
        }
    }
}
