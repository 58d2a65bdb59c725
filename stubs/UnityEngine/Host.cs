// Stand-in for Unity's player loop: the frame loop that runs the scripts' messages, coroutines,
// UI Toolkit's scheduler, layout events and repaints, and the quit sequence. Unity has no public
// API for this; the host (the player program, the tests) drives it through PlayerHost only.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine.UIElements;

namespace UnityEngine.StandIn
{
    /// <summary>Drives the stand-in's frame loop; not part of Unity.</summary>
    public static class PlayerHost
    {
        /// <summary>Runs at the start of each frame, before anything else (the player feeds input here).</summary>
        public static Action BeforeFrame { get; set; }

        /// <summary>Each frame advances Time by exactly 1/60 s instead of the real time elapsed.</summary>
        public static bool FixedStep
        {
            get => Loop.fixedStep;
            set { if (value && !Loop.fixedStep) Loop.fixedNow = Loop.Now; Loop.fixedStep = value; }
        }

        /// <summary>Application.Quit was called.</summary>
        public static bool QuitRequested => Loop.quitWanted;

        /// <summary>One frame. Does nothing once the quit sequence has run.</summary>
        public static void Step() { Loop.Step(); }

        /// <summary>Steps frames, paced by Application.targetFrameRate / QualitySettings.vSyncCount, until quit.</summary>
        public static void Run()
        {
            while (!Loop.quitDone)
            {
                double start = Loop.clock.Elapsed.TotalSeconds;
                Loop.Step();
                if (Loop.quitDone) break;
                int fps = QualitySettings.vSyncCount > 0 ? 60 / QualitySettings.vSyncCount
                    : Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double wait = 1.0 / fps - (Loop.clock.Elapsed.TotalSeconds - start);
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
        }

        /// <summary>Forgets every object, scheduled item, coroutine, loaded resource, unsaved pref, the
        /// quit flag and Time, and puts the screen, input and frame-rate settings back to their
        /// defaults, so a fresh client can boot in the same process.</summary>
        public static void Reset() { Loop.Reset(); }
    }
}

namespace UnityEngine
{
    internal static class Loop
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<ScheduledItem> scheduled = new List<ScheduledItem>();
        internal static readonly HashSet<VisualElement> dirty = new HashSet<VisualElement>();
        internal static readonly HashSet<VisualElement> geometryWatchers = new HashSet<VisualElement>();
        static readonly List<WeakReference<Object>> tracked = new List<WeakReference<Object>>();
        static int trackedPruneAt = 1024;
        static readonly List<Object> toDestroy = new List<Object>();
        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static Stopwatch clock = Stopwatch.StartNew();
        internal static bool fixedStep, quitWanted, quitDone;
        internal static double fixedNow, lastFrame;
        internal static float deltaTime;
        internal static int frameCount;

        internal static double Now => fixedStep ? fixedNow : clock.Elapsed.TotalSeconds;
        internal static long NowMs => (long)(Now * 1000.0);

        internal static void Reset()
        {
            gameObjects.Clear(); behaviours.Clear(); coroutines.Clear(); scheduled.Clear();
            dirty.Clear(); geometryWatchers.Clear(); toDestroy.Clear();
            lock (tracked) tracked.Clear();
            while (posted.TryDequeue(out _)) { }
            Resources.Forget();
            PlayerPrefs.Forget();
            PointerCaptureHelper.Reset();
            clock = Stopwatch.StartNew();
            fixedNow = lastFrame = 0; deltaTime = 0f; frameCount = 0;
            quitWanted = quitDone = false;
            Application.targetFrameRate = -1;
            QualitySettings.vSyncCount = 1;
            Screen.SetResolution(380, 640, FullScreenMode.Windowed);
            Input.imeCompositionMode = IMECompositionMode.Auto;
        }

        /// <summary>Keeps a weak list of live objects for Resources.FindObjectsOfTypeAll.</summary>
        internal static void Track(Object o)
        {
            lock (tracked)
            {
                tracked.Add(new WeakReference<Object>(o));
                if (tracked.Count < trackedPruneAt) return;
                tracked.RemoveAll(w => !w.TryGetTarget(out var t) || t.destroyed);
                trackedPruneAt = Math.Max(1024, tracked.Count * 2);
            }
        }

        internal static List<T> Live<T>() where T : Object
        {
            var list = new List<T>();
            lock (tracked)
                foreach (var w in tracked)
                    if (w.TryGetTarget(out var o) && !o.destroyed && o is T t) list.Add(t);
            return list;
        }

        internal static void DestroyLater(Object o) { if (!toDestroy.Contains(o)) toDestroy.Add(o); }

        /// <summary>Runs the action on the main thread at the start of the next frame.</summary>
        internal static void Post(Action a) { posted.Enqueue(a); }

        /// <summary>Calls a lifecycle message (private or public, declared anywhere up the hierarchy);
        /// an exception is logged and the loop goes on, as in Unity.</summary>
        internal static void Message(MonoBehaviour b, string name)
        {
            var type = b.GetType();
            MethodInfo m;
            lock (messages)
                if (!messages.TryGetValue((type, name), out m))
                {
                    for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                        m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                            null, Type.EmptyTypes, null);
                    messages[(type, name)] = m;
                }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { LogException(e.InnerException ?? e); }
        }

        internal static void LogException(Exception e) { Debug.Write("Exception", e); }

        /// <summary>Awake once, then OnEnable.</summary>
        internal static void Wake(MonoBehaviour b)
        {
            if (!b.awoken) { b.awoken = true; Message(b, "Awake"); }
            if (b.destroyed || b.enabledNow || !b.gameObject.activeSelf) return;
            b.enabledNow = true;
            Message(b, "OnEnable");
        }

        internal static void Step()
        {
            if (quitDone) return;
            StandIn.PlayerHost.BeforeFrame?.Invoke();
            if (fixedStep) { deltaTime = 1f / 60f; fixedNow += 1.0 / 60.0; }
            else
            {
                double now = clock.Elapsed.TotalSeconds;
                deltaTime = frameCount == 0 ? 0f : (float)(now - lastFrame);
                lastFrame = now;
            }
            frameCount++;
            while (posted.TryDequeue(out var a))
            {
                try { a(); } catch (Exception e) { LogException(e); }
            }

            var live = behaviours.FindAll(b => !b.destroyed && b.enabledNow);
            foreach (var b in live)
                if (!b.started && b.enabledNow) { b.started = true; Message(b, "Start"); }
            foreach (var b in live)
                if (b.started && b.enabledNow && !b.destroyed) Message(b, "Update");

            foreach (var c in coroutines.ToArray())
                if (!c.done && c.Ready()) c.Advance();
            coroutines.RemoveAll(c => c.done);

            RunScheduler();
            SendGeometryChanges();
            Repaint();

            foreach (var o in toDestroy.ToArray()) o.DestroyNow();
            toDestroy.Clear();
            behaviours.RemoveAll(b => b.destroyed);
            gameObjects.RemoveAll(g => g.destroyed);

            if (quitWanted) Quit();
        }

        static void Quit()
        {
            foreach (var b in behaviours.ToArray()) if (b.awoken && !b.destroyed) Message(b, "OnApplicationQuit");
            foreach (var g in gameObjects.ToArray()) g.DestroyNow();
            PlayerPrefs.Save();   // Unity saves the prefs when the application quits
            quitDone = true;
        }

        static void RunScheduler()
        {
            long now = NowMs;
            foreach (var item in scheduled.ToArray())
            {
                if (!item.isActive) continue;
                if (item.element.panel == null) continue;   // leaves the loop; rejoins when its element is attached
                if (item.ShouldStop()) { item.isActive = false; item.element.items.Remove(item); continue; }
                if (now - item.delayMs < item.startMs) continue;
                item.Run(now);
            }
            scheduled.RemoveAll(i =>
            {
                if (i.isActive && i.element.panel != null) return false;
                i.LeftLoop();
                return true;
            });
        }

        static void SendGeometryChanges()
        {
            foreach (var e in new List<VisualElement>(geometryWatchers))
            {
                if (e.panel == null) { e.geometrySent = false; continue; }
                var r = e.layout;
                if (e.geometrySent && r == e.lastLayout) continue;
                e.geometrySent = true;
                e.lastLayout = r;
                using (var ev = GeometryChangedEvent.GetPooled())
                {
                    ev.target = e;
                    e.SendEvent(ev);
                }
            }
        }

        static void Repaint()
        {
            if (dirty.Count == 0) return;
            var now = new List<VisualElement>(dirty);
            dirty.Clear();   // detached ones are marked again when attached
            foreach (var e in now)
            {
                if (e.panel == null || e.generateVisualContent == null) continue;
                try { e.generateVisualContent(new MeshGenerationContext()); }
                catch (Exception ex) { LogException(ex); }
            }
        }
    }
}
