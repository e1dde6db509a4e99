// Part of a stand-in for Unity's engine, written for IxraTia from what its code calls. It is not Unity.
// The frame loop (Unity's player's part): script messages, fixed steps, coroutines, destruction, Time and Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>
    /// Runs the scene as Unity's player would: Awake/OnEnable as scripts come alive, Start before a
    /// script's first Update, FixedUpdate at fixed steps with the physics after it, Update, coroutines,
    /// LateUpdate, OnGUI (not in batch mode) and destruction at the end of the frame. Not part of
    /// Unity's API: the start (player/) and the tests drive it.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> scripts = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> awoken = new HashSet<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> live = new HashSet<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly List<(Object obj, double at)> doomed = new List<(Object, double)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static double fixedAccumulator;
        private static bool booted;
        internal static volatile bool quitRequested;       // set from the signal thread too
        internal static int exitCode;

        /// <summary>Called once a frame before the scripts run (the terminal device reads its input here).</summary>
        public static event Action BeforeFrame;

        /// <summary>Called after each OnGUI pass (the terminal device prints what was drawn).</summary>
        public static event Action AfterGui;

        /// <summary>Called after FixedUpdate at each fixed step with the step's length: the physics.</summary>
        internal static event Action<float> FixedStep;

        /// <summary>Runs every [RuntimeInitializeOnLoadMethod] in the loaded assemblies, once.</summary>
        public static void Boot(params Assembly[] assemblies)
        {
            if (booted) return;
            booted = true;
            foreach (var asm in assemblies)
                foreach (var type in asm.GetTypes())
                    foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null)
                            m.Invoke(null, null);
        }

        /// <summary>Runs frames in real time, paced to Application.targetFrameRate, until Application.Quit, SIGTERM or SIGINT.</summary>
        public static int Run()
        {
            if (!Application.isBatchMode) Terminal.Start();     // the desktop game's screen, keyboard and mouse
            // As the engine's player does, these signals quit cleanly after the frame, so OnApplicationQuit and OnDestroy run.
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, QuitOnSignal);
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, QuitOnSignal);
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!quitRequested)
            {
                int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double now = clock.Elapsed.TotalSeconds;
                double wait = last + 1.0 / rate - now;
                if (wait > 0)
                {
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
                    now = clock.Elapsed.TotalSeconds;
                }
                Step((float)(now - last));
                last = now;
            }
            Shutdown();
            return exitCode;
        }

        private static void QuitOnSignal(PosixSignalContext context)
        {
            context.Cancel = true;
            Application.Quit();
        }

        /// <summary>Runs one frame that took the given seconds; scaled time counts no more than Time.maximumDeltaTime of it.</summary>
        public static void Step(float deltaTime)
        {
            BeforeFrame?.Invoke();
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTimeAsDouble += deltaTime;
            Time.deltaTime = Math.Min(deltaTime, Time.maximumDeltaTime) * Time.timeScale;
            Time.timeAsDouble += Time.deltaTime;

            RunStarts();
            fixedAccumulator += Time.deltaTime;
            float frameDelta = Time.deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Send("FixedUpdate");
                FixedStep?.Invoke(Time.fixedDeltaTime);
                ResumeRoutines(y => y is WaitForFixedUpdate);
            }
            Time.deltaTime = frameDelta;

            RunStarts();
            Send("Update");
            ResumeRoutines(y => !(y is WaitForFixedUpdate) && !(y is WaitForEndOfFrame));
            Send("LateUpdate");
            if (!Application.isBatchMode)
            {
                GUI.BeginPass();
                Send("OnGUI");
                GUI.EndPass();
                AfterGui?.Invoke();
            }
            ResumeRoutines(y => y is WaitForEndOfFrame);
            DestroyDue();
            Time.frameCount++;
        }

        /// <summary>Runs frames of the given length until the condition holds or the frame count runs out; true if it held.</summary>
        public static bool StepUntil(Func<bool> condition, int maxFrames, float deltaTime = 0.02f)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Step(deltaTime);
            }
            return condition();
        }

        /// <summary>OnApplicationQuit for every live script, then everything is destroyed.</summary>
        public static void Shutdown()
        {
            Send("OnApplicationQuit");
            foreach (var go in Objects.ToArray())
                if (go && go.transform.parent == null) DestroyNow(go);
        }

        /// <summary>Destroys the whole scene and starts time and the quit flag anew (for tests).</summary>
        public static void Reset()
        {
            foreach (var go in Objects.ToArray())
                if (go && go.transform.parent == null) DestroyNow(go);
            Objects.Clear();
            scripts.Clear();
            awoken.Clear();
            live.Clear();
            started.Clear();
            routines.Clear();
            doomed.Clear();
            fixedAccumulator = 0;
            quitRequested = false;
            exitCode = 0;
            Time.ResetClock();
        }

        // ----- script life -----

        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            scripts.Add(mb);
            int order = Order(mb.GetType());
            if (order != 0)
            {
                // Stable: scripts keep the order they were added in within the same execution order.
                scripts.Remove(mb);
                int i = scripts.FindLastIndex(s => Order(s.GetType()) <= order);
                scripts.Insert(i + 1, mb);
            }
            if (c.gameObject.activeInHierarchy) Wake(mb);
        }

        private static int Order(Type t) => t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        private static void Wake(MonoBehaviour mb)
        {
            if (awoken.Add(mb)) Call(mb, "Awake");
            if (mb && mb.enabled && mb.gameObject.activeInHierarchy && live.Add(mb)) Call(mb, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (nowActive && mb.gameObject.activeInHierarchy) Wake(mb);
                else if (!nowActive && live.Remove(mb)) Call(mb, "OnDisable");
            }
        }

        internal static void EnabledChanged(Behaviour b, bool value)
        {
            if (!(b is MonoBehaviour mb)) return;
            if (value) Wake(mb);
            else if (live.Remove(mb)) Call(mb, "OnDisable");
        }

        private static void RunStarts()
        {
            foreach (var mb in scripts.ToArray())
                if (live.Contains(mb) && mb && started.Add(mb))
                {
                    object result = Call(mb, "Start");
                    if (result is IEnumerator routine) StartCoroutine(mb, routine);
                }
        }

        private static void Send(string message)
        {
            foreach (var mb in scripts.ToArray())
                if (live.Contains(mb) && mb && (started.Contains(mb) || message == "OnApplicationQuit"))
                    Call(mb, message);
        }

        private static object Call(MonoBehaviour mb, string message)
        {
            var key = (mb.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = mb.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return null;
            try
            {
                return m.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                // As in Unity, an exception in one script is logged and the frame goes on.
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        // ----- coroutines -----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            routines.Add(co);
            Advance(co);      // runs to its first yield now, as Unity does
            return co;
        }

        private static void ResumeRoutines(Func<object, bool> waitsHere)
        {
            foreach (var co in routines.ToArray())
            {
                if (co.done || !co.owner || !live.Contains(co.owner)) continue;
                if (!waitsHere(co.stack.Peek().Current)) continue;
                if (co.stack.Peek().Current is WaitForSeconds && Time.timeAsDouble < co.resumeAt) continue;
                Advance(co);
            }
            routines.RemoveAll(c => c.done || !c.owner);
        }

        private static void Advance(Coroutine co)
        {
            while (co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    return;
                }
                if (!more)
                {
                    co.stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                if (y is WaitForSeconds w) co.resumeAt = Time.timeAsDouble + w.seconds;
                return;
            }
            co.done = true;
        }

        // ----- destruction -----

        internal static void QueueDestroy(Object obj, float delay) => doomed.Add((obj, Time.timeAsDouble + delay));

        private static void DestroyDue()
        {
            var due = doomed.Where(d => d.at <= Time.timeAsDouble).ToList();
            doomed.RemoveAll(d => d.at <= Time.timeAsDouble);
            foreach (var d in due) DestroyNow(d.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                go.transform.SetParent(null, false);
                go.destroyed = true;
                go.transform.destroyed = true;
                Objects.Remove(go);
                return;
            }
            if (obj is Component comp)
            {
                if (comp is MonoBehaviour mb)
                {
                    if (live.Remove(mb)) Call(mb, "OnDisable");
                    if (awoken.Contains(mb)) Call(mb, "OnDestroy");
                    scripts.Remove(mb);
                    awoken.Remove(mb);
                    started.Remove(mb);
                }
                comp.destroyed = true;
                comp.gameObject?.components.Remove(comp);
                (comp as IDestroyNotified)?.OnDestroyed();
                return;
            }
            obj.destroyed = true;
        }
    }

    /// <summary>Lets a stand-in component let go of what it registered when it is destroyed.</summary>
    internal interface IDestroyNotified
    {
        void OnDestroyed();
    }

    /// <summary>The clock of the frame loop.</summary>
    public static class Time
    {
        private static readonly Stopwatch real = Stopwatch.StartNew();

        /// <summary>Scaled seconds since the start.</summary>
        public static float time => (float)timeAsDouble;

        /// <summary>Scaled seconds since the start, in double precision.</summary>
        public static double timeAsDouble { get; internal set; }

        /// <summary>The length of this frame (of the fixed step, inside FixedUpdate).</summary>
        public static float deltaTime { get; internal set; } = 0.02f;

        /// <summary>The fixed step's length.</summary>
        public static float fixedDeltaTime { get; set; } = 0.02f;

        /// <summary>Seconds since the start, not scaled.</summary>
        public static float unscaledTime => (float)unscaledTimeAsDouble;

        internal static double unscaledTimeAsDouble;

        /// <summary>This frame's length, not scaled.</summary>
        public static float unscaledDeltaTime { get; internal set; }

        /// <summary>Wall-clock seconds since the program started.</summary>
        public static float realtimeSinceStartup => (float)real.Elapsed.TotalSeconds;

        /// <summary>Frames run so far.</summary>
        public static int frameCount { get; internal set; }

        /// <summary>How fast scaled time runs.</summary>
        public static float timeScale { get; set; } = 1;

        /// <summary>The longest frame scaled time counts (a stall is not replayed in full); unscaled time counts it all.</summary>
        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        internal static void ResetClock()
        {
            timeAsDouble = unscaledTimeAsDouble = 0;
            frameCount = 0;
            timeScale = 1;
            fixedDeltaTime = 0.02f;
        }
    }

    /// <summary>The platforms the stand-in can say it runs on.</summary>
    public enum RuntimePlatform { WindowsPlayer, OSXPlayer, LinuxPlayer, LinuxServer }

    /// <summary>The running program.</summary>
    public static class Application
    {
        /// <summary>True when the command line has -batchmode.</summary>
        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");

        /// <summary>Always true: the game is running.</summary>
        public static bool isPlaying => true;

        /// <summary>True on a phone: when the touch screen stand-in is switched on.</summary>
        public static bool isMobilePlatform => InputSystem.Touchscreen.current != null;

        /// <summary>The operating system's player.</summary>
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer :
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>Frames a second the loop paces to; -1 for the default (60).</summary>
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// Where PlayerPrefs and saved files go: IXRATIA_DATA_PATH if set (so tests and several local
        /// processes keep apart), else a folder under the user's home.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("IXRATIA_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "IxraTia");
                System.IO.Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>Ends the frame loop after this frame.</summary>
        public static void Quit(int exitCode = 0)
        {
            EngineLoop.exitCode = exitCode;
            EngineLoop.quitRequested = true;
        }
    }
}
