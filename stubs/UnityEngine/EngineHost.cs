// Stand-in for Unity's player loop, Time, coroutines and yield instructions (Unity engine, not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // The host's side of the engine: runs frames with simulated time.
    public static class EngineHost
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<Object> pending = new List<Object>();
        static readonly Dictionary<(Type, string, bool), MethodInfo> methods = new Dictionary<(Type, string, bool), MethodInfo>();
        static int frame;
        static bool inFrame;

        public static void Frame(float deltaTime)
        {
            frame++;
            inFrame = true;
            Time.deltaTime = deltaTime;
            Time.now += deltaTime;
            var live = components.OfType<MonoBehaviour>().ToArray();
            foreach (var b in live)
                if (Runs(b) && !b.started)
                {
                    b.started = true;
                    if (Send(b, "Start") is IEnumerator e) b.StartCoroutine(e);
                }
            // Only Start and Update are sent each frame; Unity's FixedUpdate and LateUpdate are
            // never called here.
            foreach (var b in live)
                if (Runs(b) && b.started) Send(b, "Update");
            Step(false);
            inFrame = false;
            Step(true);
            while (pending.Count > 0)
            {
                var o = pending[0];
                pending.RemoveAt(0);
                DestroyNow(o);
            }
        }

        public static void Reset()
        {
            foreach (var g in objects.ToArray())
                if (!g.destroyed && g.transform.parent is null) DestroyNow(g);
            objects.Clear();
            components.Clear();
            routines.Clear();
            pending.Clear();
            frame = 0;
            inFrame = false;
            Time.now = 0;
            Time.deltaTime = 0;
            PlayerPrefs.Forget();
        }

        static bool Runs(MonoBehaviour b) => !b.destroyed && b.enabled && b.go.activeInHierarchy;

        // Calls a message by name (private or public, declared on the class or a base); exceptions are logged as Unity does.
        internal static object Send(object target, string name, object arg = null)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, name, arg != null), out var m))
            {
                MethodInfo zero = null, one = null;
                for (var t = type; t != null; t = t.BaseType)
                    foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (mi.Name == name && !mi.IsGenericMethodDefinition)
                        {
                            int n = mi.GetParameters().Length;
                            if (n == 0) zero = zero ?? mi;
                            else if (n == 1) one = one ?? mi;
                        }
                methods[(type, name, arg != null)] = m = arg != null ? one ?? zero : zero ?? one;
            }
            if (m == null) return null;
            try
            {
                return m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
                return null;
            }
        }

        internal static List<GameObject> Tree(GameObject root)
        {
            var list = new List<GameObject> { root };
            for (int i = 0; i < list.Count; i++)
                list.AddRange(list[i].transform.children.Select(t => t.gameObject));
            return list;
        }

        // Applies a change to a hierarchy and sends OnEnable/OnDisable where active-in-hierarchy changed.
        internal static void ChangeHierarchy(GameObject root, Action change)
        {
            var tree = Tree(root);
            var was = tree.Select(g => g.activeInHierarchy).ToArray();
            change();
            for (int i = 0; i < tree.Count; i++)
            {
                bool now = tree[i].activeInHierarchy;
                if (now && !was[i]) Activate(tree[i]);
                else if (!now && was[i]) Deactivate(tree[i]);
            }
        }

        internal static void Activate(GameObject g)
        {
            foreach (var c in g.components.ToArray()) Wake(c);
        }

        internal static void Wake(Component c)
        {
            if (c.destroyed || !c.go.activeInHierarchy) return;
            if (!c.awoken)
            {
                c.awoken = true;
                Send(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !c.destroyed && c.go.activeInHierarchy) Send(c, "OnEnable");
        }

        static void Deactivate(GameObject g)
        {
            foreach (var c in g.components.ToArray())
            {
                if (c.awoken && c is Behaviour b && b.enabled) Send(c, "OnDisable");
                if (c is MonoBehaviour m) StopRoutines(m);
            }
        }

        internal static void QueueDestroy(Object o)
        {
            if (!(o is null) && !o.destroyed && !pending.Contains(o)) pending.Add(o);
        }

        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                var tree = Tree(g);
                foreach (var x in tree)
                    if (x.activeInHierarchy) Deactivate(x);
                foreach (var x in tree)
                {
                    foreach (var c in x.components.ToArray()) Kill(c);
                    x.destroyed = true;
                    objects.Remove(x);
                }
                g.transform.Attach(null);
            }
            else if (o is Component c)
            {
                // A Transform is left in place without any message, unlike Unity, which refuses to
                // destroy a Transform and logs an error.
                if (c is Transform) return;
                if (c.awoken && c is Behaviour b && b.enabled && c.go.activeInHierarchy) Send(c, "OnDisable");
                Kill(c);
                c.go.components.Remove(c);
            }
            else o.destroyed = true;
        }

        static void Kill(Component c)
        {
            if (c.awoken) Send(c, "OnDestroy");
            c.destroyed = true;
            components.Remove(c);
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner, routine = routine };
            routines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopRoutines(MonoBehaviour owner)
        {
            foreach (var c in routines)
                if (ReferenceEquals(c.owner, owner)) c.done = true;
        }

        // Resumes the coroutines whose wait is over: the ordinary ones, or those waiting for the end of the frame.
        static void Step(bool endOfFrame)
        {
            for (int i = 0; i < routines.Count; i++)
            {
                var c = routines[i];
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.go.activeInHierarchy) c.done = true;
                else if (endOfFrame ? c.endOfFrame >= 0 && c.endOfFrame <= frame : c.endOfFrame < 0 && c.yieldFrame < frame && (c.ready == null || c.ready()))
                    Advance(c);
            }
            routines.RemoveAll(c => c.done);
        }

        static void Advance(Coroutine c)
        {
            try
            {
                if (!c.routine.MoveNext())
                {
                    c.done = true;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                c.done = true;
                return;
            }
            c.yieldFrame = frame;
            c.endOfFrame = -1;
            c.ready = null;
            switch (c.routine.Current)
            {
                case WaitForEndOfFrame _:
                    c.endOfFrame = inFrame ? frame : frame + 1;
                    break;
                case WaitForSeconds w:
                    double end = Time.now + w.seconds;
                    c.ready = () => Time.now >= end;
                    break;
                case CustomYieldInstruction y:
                    c.ready = () => !y.keepWaiting;
                    break;
                case AsyncOperation op:
                    c.ready = () => op.isDone;
                    break;
                case Coroutine sub:
                    c.ready = () => sub.done;
                    break;
                case IEnumerator e:
                    var nested = StartRoutine(c.owner, e);
                    c.ready = () => nested == null || nested.done;
                    break;
            }
        }
    }

    public static class Time
    {
        internal static double now;

        public static float deltaTime { get; internal set; }
        /// <summary>
        /// time, unscaledTime and realtimeSinceStartup all read the same simulated clock, which
        /// only Frame advances; in Unity realtimeSinceStartup follows the wall clock and time can
        /// be scaled, so WaitForSecondsRealtime also waits in simulated time here.
        /// </summary>
        public static float time => (float)now;
        public static float unscaledTime => (float)now;
        public static float realtimeSinceStartup => (float)now;
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal int yieldFrame;
        internal int endOfFrame = -1;
        internal Func<bool> ready;

        internal Coroutine() { }
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // Waits while keepWaiting is true.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float end;

        public WaitForSecondsRealtime(float time) { end = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < end;
    }

    // Waited on until isDone; subclasses set done or override isDone.
    public class AsyncOperation
    {
        protected volatile bool done;

        /// <summary>
        /// Only isDone is offered; Unity's progress, priority, allowSceneActivation and completed
        /// event are absent.
        /// </summary>
        public virtual bool isDone => done;
    }
}
