// Stand-in for UnityEngine (the engine): the player loop, driven by the host through UnityEngine.Engine
// (not a Unity type), plus the magic-method calls, coroutines, Time, Application and Debug.
//
// Engine.Frame(): Time advances 1/60 s; Start for behaviours enabled since; Update; coroutines; LateUpdate;
// Camera.RenderFrame() (onPreCull/onPostRender per enabled camera); the OnGUI passes via GuiHost.RunPasses;
// then the keys pressed for this frame are let go and the mouse and wheel deltas cleared.
// Behaviours run in [DefaultExecutionOrder] order (lower first), then creation order.
// Exceptions from magic methods are logged with Debug.LogException (and kept in Engine.Errors); the loop goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        // Every Debug line, and the errors and exceptions among them.
        public static readonly List<string> Log = new List<string>();
        public static readonly List<string> Errors = new List<string>();
        // Also write Debug lines to the console (stderr).
        public static bool EchoLog = true;

        public static void Frame()
        {
            Time.Advance();
            foreach (MonoBehaviour b in Lifecycle.Ordered())
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    if (Lifecycle.Call(b, Magic.Start) is IEnumerator routine && b.isActiveAndEnabled) b.StartCoroutine(routine);
                }
            foreach (MonoBehaviour b in Lifecycle.Ordered()) if (b.started && b.isActiveAndEnabled) Lifecycle.Call(b, Magic.Update);
            Coroutines.Tick();
            foreach (MonoBehaviour b in Lifecycle.Ordered()) if (b.started && b.isActiveAndEnabled) Lifecycle.Call(b, Magic.LateUpdate);
            Guarded(Camera.RenderFrame);
            Guarded(() => GuiHost.RunPasses(_ =>
            {
                foreach (MonoBehaviour b in Lifecycle.Ordered()) if (b.isActiveAndEnabled) Lifecycle.Call(b, Magic.OnGUI);
            }));
            Input.EndFrame();
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        // OnApplicationQuit on every live behaviour, then every object is destroyed (OnDisable, OnDestroy).
        public static void Quit()
        {
            foreach (MonoBehaviour b in Lifecycle.Ordered()) if (b) Lifecycle.Call(b, Magic.OnApplicationQuit);
            Application.isPlaying = false;
            foreach (GameObject go in Object.AllLive<GameObject>()) if (go && go.transform.parent == null) Object.Destroy(go);
            foreach (Object o in Object.AllLive<Object>()) Object.Destroy(o);
        }

        // For tests: forget every object without callbacks and clear all engine state.
        public static void Reset()
        {
            Object.ForgetAll();
            Lifecycle.Reset();
            Coroutines.Reset();
            SceneManager.Reset();
            Resources.Reset();
            Time.Reset();
            Input.Reset();
            Application.Reset();
            Random.InitState(0);
            Log.Clear(); Errors.Clear();
            GuiHost.Reset();
            Camera.ResetStatics();
        }

        // Keys go down now and are held for the next frame only (let go after it).
        public static void Press(params KeyCode[] keys) { foreach (KeyCode k in keys) Input.Press(k, false); }
        public static void Hold(KeyCode key) => Input.Press(key, true);
        public static void Release(KeyCode key) => Input.Release(key);
        // Mouse movement in pixels and the wheel in notches, for the next frame.
        public static void SetMouseDelta(float dx, float dy) => Input.mouseDelta = new Vector2(dx, dy);
        public static void SetWheel(float notches) => Input.wheel = new Vector2(0f, notches);
        public static void SetFocus(bool focused) => Application.isFocused = focused;

        internal static void Write(string level, string text, bool error)
        {
            string line = level == null ? text : level + ": " + text;
            Log.Add(line);
            if (error) Errors.Add(line);
            if (EchoLog) Console.Error.WriteLine(line);
        }
        static void Guarded(Action a)
        {
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    internal enum Magic { Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit }

    internal static class Lifecycle
    {
        static readonly Dictionary<Type, MethodInfo[]> methods = new Dictionary<Type, MethodInfo[]>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static bool dirty;

        // The magic method of that name declared on the type or a base below MonoBehaviour/ScriptableObject, any visibility.
        static MethodInfo Find(Type type, Magic m)
        {
            if (!methods.TryGetValue(type, out MethodInfo[] found))
            {
                var names = (Magic[])Enum.GetValues(typeof(Magic));
                found = new MethodInfo[names.Length];
                foreach (Magic n in names)
                    for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                    {
                        MethodInfo mi = t.GetMethod(n.ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (mi != null && !mi.IsAbstract && !mi.ContainsGenericParameters) { found[(int)n] = mi; break; }
                    }
                methods[type] = found;
            }
            return found[(int)m];
        }

        internal static object Call(Object target, Magic m)
        {
            if (!(target is MonoBehaviour) && !(target is ScriptableObject)) return null;
            MethodInfo mi = Find(target.GetType(), m);
            if (mi == null) return null;
            try { return mi.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out int o))
                orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        internal static MonoBehaviour[] Ordered()
        {
            if (dirty)
            {
                behaviours.RemoveAll(b => b.destroyed);
                behaviours.Sort((a, b) => a == b ? 0 : Order(a.GetType()) != Order(b.GetType())
                    ? Order(a.GetType()).CompareTo(Order(b.GetType())) : a.GetInstanceID().CompareTo(b.GetInstanceID()));
                dirty = false;
            }
            return behaviours.ToArray();
        }

        internal static void Added(Behaviour b)
        {
            if (b is MonoBehaviour mb) { behaviours.Add(mb); dirty = true; }
            Refresh(b);
        }

        // Awake on first activity, then OnEnable/OnDisable when "enabled and active in hierarchy" changes.
        internal static void Refresh(Behaviour b)
        {
            if (b.destroyed) return;
            bool active = b.gameObject.activeInHierarchy;
            if (active && !b.awoken)
            {
                b.awoken = true;
                Call(b, Magic.Awake);
                if (b.destroyed) return;
                active = b.gameObject.activeInHierarchy;
            }
            bool should = active && b.enabled;
            if (should == b.enabledState) return;
            b.enabledState = should;
            Call(b, should ? Magic.OnEnable : Magic.OnDisable);
        }

        internal static void RefreshTree(GameObject go)
        {
            if (go.destroyed) return;
            foreach (Component c in go.components.ToArray()) if (c is Behaviour b) Refresh(b);
            foreach (Transform child in go.transform.children.ToArray()) RefreshTree(child.gameObject);
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.enabledState) return;
            b.enabledState = false;
            Call(b, Magic.OnDisable);
        }
        // OnDestroy only for behaviours that have been awake (as in Unity).
        internal static void Destroying(Behaviour b)
        {
            if (b.awoken) { b.awoken = false; Call(b, Magic.OnDestroy); }
            dirty = true;
        }
        internal static void Removing(Behaviour b) { Disable(b); Destroying(b); }

        internal static void Reset() { behaviours.Clear(); dirty = false; }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal bool done;
        internal Coroutine() { }
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // Coroutines: run to the first yield at once, then resume once per frame after Update. Yields understood:
    // null (next frame), WaitForSeconds (scaled time), a nested IEnumerator (run inside), a Coroutine (wait for it).
    // A coroutine stops when its GameObject becomes inactive or is destroyed (disabling the behaviour doesn't stop it).
    internal static class Coroutines
    {
        sealed class Routine
        {
            internal MonoBehaviour owner;
            internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            internal readonly Coroutine handle = new Coroutine();
            internal float waitUntil = -1f;
            internal Coroutine waitFor;
            internal int lastFrame;
        }
        static readonly List<Routine> running = new List<Routine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var r = new Routine { owner = owner };
            r.stack.Push(routine);
            running.Add(r);
            Step(r);
            return r.handle;
        }

        internal static void Tick()
        {
            foreach (Routine r in running.ToArray())
            {
                if (r.handle.done) continue;
                if (!r.owner || !r.owner.gameObject.activeInHierarchy) { r.handle.done = true; continue; }
                if (r.lastFrame != Time.frameCount) Step(r);
            }
            running.RemoveAll(r => r.handle.done);
        }

        static void Step(Routine r)
        {
            r.lastFrame = Time.frameCount;
            while (true)
            {
                if (r.waitFor != null) { if (!r.waitFor.done) return; r.waitFor = null; }
                if (r.waitUntil >= 0f) { if (Time.time < r.waitUntil) return; r.waitUntil = -1f; }
                IEnumerator top = r.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); r.handle.done = true; return; }
                if (!more)
                {
                    r.stack.Pop();
                    if (r.stack.Count == 0) { r.handle.done = true; return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { r.stack.Push(nested); continue; }
                if (y is WaitForSeconds w) { r.waitUntil = Time.time + w.seconds; return; }
                if (y is Coroutine c) { r.waitFor = c; if (!c.done) return; continue; }
                return;
            }
        }

        internal static void Reset() => running.Clear();
    }

    public static class Time
    {
        const float Step = 1f / 60f;
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime { get; private set; } = Step;
        public static float unscaledDeltaTime { get; private set; } = Step;
        public static float timeScale { get; set; } = 1f;
        // When above 0, game time advances 1/captureFramerate a frame.
        public static int captureFramerate { get; set; }

        internal static void Advance()
        {
            float dt = captureFramerate > 0 ? 1f / captureFramerate : Step;
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += Step;
        }
        internal static void Reset()
        {
            frameCount = 0; time = unscaledTime = realtimeSinceStartup = 0f;
            deltaTime = unscaledDeltaTime = Step; timeScale = 1f; captureFramerate = 0;
        }
    }

    public static class Application
    {
        public static bool isFocused { get; internal set; } = true;
        public static bool isPlaying { get; internal set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "1.0";
        // Every address given to OpenURL, in order (nothing is opened).
        public static readonly List<string> OpenedUrls = new List<string>();
        public static void OpenURL(string url) => OpenedUrls.Add(url);
        internal static void Reset() { isFocused = true; isPlaying = true; targetFrameRate = -1; OpenedUrls.Clear(); }
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Write(null, message?.ToString() ?? "Null", false);
        public static void LogWarning(object message) => Engine.Write("Warning", message?.ToString() ?? "Null", false);
        public static void LogError(object message) => Engine.Write("Error", message?.ToString() ?? "Null", true);
        public static void LogException(Exception exception) => Engine.Write("Exception", exception.ToString(), true);
    }
}
