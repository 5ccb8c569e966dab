// Stand-in for Unity's player loop: the host's side of the engine. Simulated time (frames of a
// fixed Time.deltaTime), the lifecycle messages, coroutines, async continuations on the loop's
// SynchronizationContext, deferred Destroy and scene loading.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Photon.Pun;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<Object> destroyQueue = new();
        internal static readonly List<Coroutine> coroutines = new();
        internal static readonly Queue<(SendOrPostCallback, object)> posted = new();
        internal static readonly List<Action> updaters = new();
        internal static int assetDepth, frame;
        internal static bool building;
        internal static readonly List<(string name, Action build)> scenes = new();
        internal static Scene activeScene = new() { buildIndex = -1 };
        internal static object pendingScene;
        private static readonly LoopContext context = new();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        /// <summary>Exceptions thrown by the project's code, logged as Unity logs them.</summary>
        public static readonly List<Exception> Errors = new();
        public static bool QuitRequested { get; internal set; }

        /// <summary>Clears every object, scene, setting and stand-in state: a fresh player.</summary>
        public static void Reset()
        {
            objects.Clear(); destroyQueue.Clear(); coroutines.Clear(); posted.Clear(); scenes.Clear(); Errors.Clear();
            frame = 0; Time.time = 0; pendingScene = null; QuitRequested = false; building = false;
            activeScene = new Scene { buildIndex = -1 };
            PlayerPrefs.prefs.Clear(); Resources.cache.Clear();
            Application.isMobilePlatform = false; Application.version = "1.0.0";
            InputSystem.Mouse.Reset(); InputSystem.InputAction.all.Clear(); InputSystem.EnhancedTouch.Touch.Reset();
            PhotonNetwork.Reset();
            updaters.Clear();
            Servers.Registry.WebServerReachable = Servers.Registry.ChatServerReachable = true;
            SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>The root objects of the scene and those kept across loads.</summary>
        public static IEnumerable<GameObject> Roots() => objects.Where(g => g && g.transform.parent is null).ToList();

        public static void RegisterScene(string name, Action build) => scenes.Add((name, build));

        /// <summary>Builds an object tree as an asset (a prefab): not in any scene, never woken.</summary>
        public static GameObject Asset(Func<GameObject> build)
        {
            assetDepth++;
            try { return build(); } finally { assetDepth--; }
        }

        public static void Run(float seconds)
        {
            for (var n = (int)Math.Round(seconds / Time.deltaTime); n > 0 && !QuitRequested; n--) Frame();
        }

        public static void Frame()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            frame++;
            Time.time = frame * Time.deltaTime;
            foreach (var b in Live().Where(b => b.awoken && !b.started && b.isActiveAndEnabled))
            {
                b.started = true;
                // The return value is dropped, so a Start written as an IEnumerator never runs its
                // body, unlike Unity, which runs such a Start as a coroutine.
                Call(b, "Start");
            }
            PhotonNetwork.Dispatch();
            foreach (var update in updaters.ToList()) Guard(update);
            foreach (var b in Live().Where(b => b.started && b.isActiveAndEnabled)) Call(b, "Update");
            for (var n = posted.Count; n > 0; n--)
            {
                var (callback, state) = posted.Dequeue();
                Guard(() => callback(state));
            }
            foreach (var c in coroutines.ToList()) if (c.Ready(false)) c.Step();
            foreach (var c in coroutines.ToList()) if (c.Ready(true)) c.Step();
            coroutines.RemoveAll(c => c.done || !c.owner || !c.owner.gameObject.activeInHierarchy);
            while (destroyQueue.Count > 0)
            {
                var o = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                DestroyNow(o);
            }
            if (pendingScene is not null) LoadNow();
        }

        private static IEnumerable<Behaviour> Live() =>
            Order(objects.ToList().Where(g => g).SelectMany(g => g.components.OfType<Behaviour>()).ToList());

        private static readonly Dictionary<Type, int> orders = new();
        private static List<Behaviour> Order(List<Behaviour> list) => list.OrderBy(b =>
        {
            var t = b.GetType();
            if (!orders.TryGetValue(t, out var order)) orders[t] = order = t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }).ToList();

        internal static void Wake(GameObject root)
        {
            foreach (var b in Order(root.Tree().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Behaviour>()).ToList()))
                Wake(b);
        }

        internal static void Wake(Component c)
        {
            if (c is not Behaviour b || b.destroyed) return;
            if (!b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
            if (b.enabled && b.gameObject.activeInHierarchy) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            if (b.live) return;
            b.live = true;
            Call(b, "OnEnable");
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.live) return;
            b.live = false;
            Call(b, "OnDisable");
        }

        private static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in g.components.ToList()) DestroyNow(c);
                g.transform.SetParent(null);
                objects.Remove(g);
            }
            else if (o is Behaviour b)
            {
                Disable(b);
                if (b.awoken) Call(b, "OnDestroy");
                b.gameObject.components.Remove(b);
            }
            else if (o is Component c && c is not Transform) c.gameObject.components.Remove(c);
            o.destroyed = true;
        }

        /// <summary>Calls a lifecycle or message method by name, private ones and base classes' too.</summary>
        internal static void Call(Component target, string name, object arg = null)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, name), out var method))
            {
                for (var t = type; t is not null && method is null; t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1);
                methods[(type, name)] = method;
            }
            if (method is null) return;
            var ps = method.GetParameters();
            Guard(() => method.Invoke(target, ps.Length == 0 ? null : new[] { arg }));
        }

        internal static bool Guard(Action action)
        {
            try { action(); return true; }
            catch (Exception e)
            {
                var inner = e is TargetInvocationException { InnerException: { } ie } ? ie : e;
                Errors.Add(inner);
                Debug.LogException(inner);
                return false;
            }
        }

        private static void LoadNow()
        {
            var target = pendingScene;
            pendingScene = null;
            var index = target is int i ? i : scenes.FindIndex(s => s.name == (string)target);
            if (index < 0 || index >= scenes.Count)
            {
                Debug.LogError($"Scene '{target}' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            foreach (var g in objects.Where(g => g.transform.parent is null && !g.dontDestroy).ToList()) DestroyNow(g);
            activeScene = new Scene { buildIndex = index, name = scenes[index].name };
            var before = objects.ToHashSet();
            building = true;
            try { scenes[index].build(); }
            finally { building = false; }
            foreach (var g in objects.Where(g => !before.Contains(g) && g.transform.parent is null).ToList()) Wake(g);
            Debug.Log($"[scene] {activeScene.name} loaded");
        }

        private sealed class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        private readonly Stack<IEnumerator> stack = new();
        private object waitingOn;
        private int yieldFrame;
        private float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            root = routine;
            stack.Push(routine);
        }

        internal bool Ready(bool endOfFrame)
        {
            if (done || !owner || !owner.gameObject.activeInHierarchy) return false;
            return waitingOn switch
            {
                WaitForEndOfFrame => endOfFrame,
                _ when endOfFrame => false,
                WaitForSeconds => Time.time >= resumeAt - 1e-4f,
                Coroutine c => c.done,
                AsyncOperation op => op.isDone,
                _ => EngineHost.frame > yieldFrame,
            };
        }

        internal void Step()
        {
            while (!done)
            {
                var top = stack.Peek();
                bool moved = false;
                if (!EngineHost.Guard(() => moved = top.MoveNext()))
                {
                    done = true;
                    return;
                }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0) done = true;
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                waitingOn = top.Current;
                yieldFrame = EngineHost.frame;
                if (waitingOn is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                return;
            }
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }
}
