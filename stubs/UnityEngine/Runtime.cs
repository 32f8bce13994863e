// Stand-in for the part of the Unity engine API that the game's scripts call.
// This file: the frame loop (Start, Update, coroutines and Invoke, LateUpdate, OnGUI, end of frame, destroys), Time, Debug,
// Application, Screen, UnityEngine.SceneManagement, and the public host class Headless.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Headless
    {
        public static event Action<string> Log;

        internal static void Emit(string line)
        {
            var h = Log;
            if (h != null) h(line);
            else Console.WriteLine(line);
        }

        public static void Boot(Assembly game, string dataDir)
        {
            Reset();
            string dir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(dir);
            Application.persistentDataPath = dir;
            Application.dataPath = Path.Combine(dir, "Assets");
            string beside = string.IsNullOrEmpty(game.Location) ? AppContext.BaseDirectory : Path.GetDirectoryName(game.Location);
            Application.streamingAssetsPath = Path.Combine(beside, "StreamingAssets");

            Type[] types;
            try { types = game.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var methods = new List<(bool before, MethodInfo m)>();
            foreach (var t in types)
            {
                if (t.ContainsGenericParameters) continue;
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a == null || m.ContainsGenericParameters || m.GetParameters().Length != 0) continue;
                    methods.Add((a.loadType == RuntimeInitializeLoadType.BeforeSceneLoad, m));
                }
            }
            foreach (var (_, m) in methods.Where(x => x.before).Concat(methods.Where(x => !x.before)))
                Registry.Call(null, m);
        }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Loop.Frame();
        }

        public static void KeyDown(KeyCode key) => Input.HostKey(key, true);
        public static void KeyUp(KeyCode key) => Input.HostKey(key, false);
        public static void MouseMove(float guiX, float guiY) => Input.HostMouseMove(new Vector2(guiX, guiY));
        public static void MouseButton(int button, bool down) => Input.HostMouseButton(button, down);
        public static void Scroll(float delta) => Input.HostScroll(delta);

        public static List<GuiHost.Drawn> Controls => GuiHost.LastFrame;
        public static IReadOnlyList<GameObject> Objects => Registry.gameObjects.Where(g => !g.destroyed).ToList();
        public static bool QuitRequested => Application.quitRequested;

        public static void Reset()
        {
            Registry.Clear();
            Loop.Clear();
            Time.Reset();
            Application.quitRequested = false;
            Application.targetFrameRate = -1;
            Screen.fullScreen = true;
            Input.ResetForHost();
            GuiHost.ResetForHost();
            PlayerPrefs.ResetForHost();
            Random.ResetForHost(0);
            AudioListener.ResetForHost();
            RenderSettings.ResetForHost();
            QualitySettings.ResetForHost();
            UnityEngine.AI.NavMesh.ResetForHost();
            SceneManagement.SceneManager.ResetForHost();
        }
    }

    // One frame in Unity's order, plus coroutines and Invoke.
    internal static class Loop
    {
        const int KFrame = 0, KSeconds = 1, KRealtime = 2, KUntil = 3, KRoutine = 4, KEndOfFrame = 5, KPoll = 6;
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<Invocation> invokes = new List<Invocation>();
        static bool inEndOfFrame, quitSent;
        static GameObject hover;

        sealed class Invocation
        {
            public MonoBehaviour target;
            public string name;
            public MethodInfo method;
            public double due;
            public bool cancelled;
        }

        internal static void Clear()
        {
            foreach (var c in routines) c.done = true;
            routines.Clear();
            invokes.Clear();
            inEndOfFrame = quitSent = false;
            hover = null;
        }

        internal static void Frame()
        {
            Time.Advance();
            MouseEvents();
            RunStarts();
            RunList(Registry.updates, m => m.Update);
            RunInvokes();
            RunRoutines(false);
            RunList(Registry.lateUpdates, m => m.LateUpdate);
            RunGui();
            inEndOfFrame = true;
            try { RunRoutines(true); } finally { inEndOfFrame = false; }
            Registry.FlushDestroys();
            SceneManagement.SceneManager.FinishLoad();
            if (Application.quitRequested && !quitSent)
            {
                quitSent = true;
                foreach (var c in Registry.AllComponents().ToArray())
                    if (c.msg.OnApplicationQuit != null && !c.destroyed) Registry.Call(c, c.msg.OnApplicationQuit);
            }
            Registry.Compact();
            Input.EndFrame();
        }

        static void RunStarts()
        {
            var q = Registry.starts;
            if (q.Count == 0) return;
            var batch = q.ToArray();
            q.Clear();
            foreach (var c in batch)
            {
                if (c.destroyed) { c.startQueued = false; continue; }
                if (!c.live) { q.Add(c); continue; }
                c.startQueued = false;
                c.started = true;
                var r = Registry.Call(c, c.msg.Start);
                if (r is IEnumerator e && c is MonoBehaviour mb && !mb.destroyed) StartRoutine(mb, e);
            }
        }

        static void RunList(List<Component> list, Func<Msg, MethodInfo> pick)
        {
            int n = list.Count;
            for (int i = 0; i < n; i++)
            {
                var c = list[i];
                if (c.destroyed || !c.live || !c.started) continue;
                Registry.Call(c, pick(c.msg));
            }
        }

        static void RunGui()
        {
            var actions = new List<Action>();
            var list = Registry.guis;
            int n = list.Count;
            for (int i = 0; i < n; i++)
            {
                var c = list[i];
                if (c.destroyed || !c.live || !c.started) continue;
                var m = c.msg.OnGUI;
                actions.Add(() => { if (!c.destroyed && c.live) Registry.Call(c, m); });
            }
            try { GuiHost.RunFrame(actions); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // OnMouseEnter/OnMouseExit/OnMouseDown for the collider under the pointer, seen from the main camera.
        static void MouseEvents()
        {
            if (Registry.mice.Count == 0) { hover = null; return; }
            GameObject hit = null;
            try
            {
                var cam = Camera.main;
                if (cam != null && Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition), out RaycastHit h, cam.farClipPlane)
                    && h.collider != null)
                    hit = h.collider.gameObject;
            }
            catch (Exception e) { Debug.LogException(e); }
            if (!(hover is null) && hover.destroyed) hover = null;
            if (!ReferenceEquals(hit, hover))
            {
                var old = hover;
                hover = hit;
                if (!(old is null)) Send(old, m => m.OnMouseExit);
                if (!(hit is null)) Send(hit, m => m.OnMouseEnter);
            }
            if (!(hit is null) && Input.GetMouseButtonDown(0)) Send(hit, m => m.OnMouseDown);
        }

        static void Send(GameObject go, Func<Msg, MethodInfo> pick)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c.destroyed || !c.live) continue;
                var m = pick(c.msg);
                if (m != null) Registry.Call(c, m);
            }
        }

        internal static Coroutine StartRoutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null) { Debug.LogError("StartCoroutine: the routine is null"); return null; }
            if (mb.destroyed || !mb.owner.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = mb, routine = routine };
            routines.Add(co);
            (mb.routines ??= new List<Coroutine>()).Add(co);
            Advance(co);
            return co;
        }

        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                bool more;
                try { more = co.routine.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, co.owner); Finish(co); return; }
                if (co.done) return;
                if (!more) { Finish(co); return; }
                object y = co.routine.Current;
                co.waitFor = null;
                co.until = null;
                co.poll = null;
                co.readyFrame = Time.frameCount + 1;
                switch (y)
                {
                    case null:
                        co.kind = KFrame;
                        return;
                    case WaitForSeconds w:
                        co.kind = KSeconds;
                        co.due = Time.timeD + w.seconds;
                        return;
                    case WaitForSecondsRealtime w:
                        co.kind = KRealtime;
                        co.due = Time.unscaledD + w.seconds;
                        return;
                    case WaitUntil w:
                        if (Check(co, w.predicate)) continue;
                        if (co.done) return;
                        co.kind = KUntil;
                        co.until = w.predicate;
                        return;
                    case WaitForEndOfFrame _:
                        co.kind = KEndOfFrame;
                        co.readyFrame = inEndOfFrame ? Time.frameCount + 1 : Time.frameCount;
                        return;
                    case Coroutine c:
                        if (c.done) continue;
                        WaitOn(co, c);
                        return;
                    case IEnumerator e:
                        var child = StartRoutine(co.owner, e);
                        if (co.done) return;
                        if (child == null || child.done) continue;
                        co.child = child;
                        WaitOn(co, child);
                        return;
                    default:
                        var p = y.GetType().GetProperty("isDone", typeof(bool));
                        if (p != null) { co.kind = KPoll; co.poll = y; }
                        else co.kind = KFrame;
                        return;
                }
            }
        }

        static void WaitOn(Coroutine co, Coroutine target)
        {
            co.kind = KRoutine;
            co.waitFor = target;
            (target.waiters ??= new List<Coroutine>()).Add(co);
        }

        static bool Check(Coroutine co, Func<bool> pred)
        {
            try { return pred == null || pred(); }
            catch (Exception e) { Debug.LogException(e, co.owner); Finish(co); return false; }
        }

        static void Finish(Coroutine co)
        {
            if (co.done) return;
            co.done = true;
            co.owner.routines?.Remove(co);
            if (co.child != null) Finish(co.child);
            if (co.waiters == null) return;
            foreach (var w in co.waiters.ToArray())
                if (!w.done && ReferenceEquals(w.waitFor, co)) { w.waitFor = null; Advance(w); }
        }

        internal static void Stop(Coroutine co) { if (co != null) Finish(co); }

        internal static void StopAll(MonoBehaviour mb)
        {
            if (mb.routines == null || mb.routines.Count == 0) return;
            foreach (var co in mb.routines.ToArray()) Finish(co);
            mb.routines.Clear();
        }

        static void RunRoutines(bool endOfFrame)
        {
            if (routines.Count == 0) return;
            int frame = Time.frameCount;
            foreach (var co in routines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed) { Finish(co); continue; }
                if (frame < co.readyFrame || (co.kind == KEndOfFrame) != endOfFrame) continue;
                bool ready;
                switch (co.kind)
                {
                    case KFrame: case KEndOfFrame: ready = true; break;
                    case KSeconds: ready = Time.timeD >= co.due; break;
                    case KRealtime: ready = Time.unscaledD >= co.due; break;
                    case KUntil: ready = Check(co, co.until); break;
                    case KRoutine: ready = co.waitFor == null || co.waitFor.done; break;
                    case KPoll: ready = co.poll.GetType().GetProperty("isDone", typeof(bool)).GetValue(co.poll) is true; break;
                    default: ready = true; break;
                }
                if (ready && !co.done) Advance(co);
            }
            routines.RemoveAll(c => c.done);
        }

        internal static void Invoke(MonoBehaviour mb, string name, float delay)
        {
            MethodInfo m = Msg.Find(mb.GetType(), name);
            if (m == null) { Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + name + " couldn't be called."); return; }
            invokes.Add(new Invocation { target = mb, name = name, method = m, due = Time.timeD + delay });
        }

        internal static void CancelInvoke(MonoBehaviour mb, string name)
        {
            foreach (var i in invokes)
                if (ReferenceEquals(i.target, mb) && (name == null || i.name == name)) i.cancelled = true;
        }

        static void RunInvokes()
        {
            if (invokes.Count == 0) return;
            foreach (var i in invokes.ToArray())
            {
                if (i.cancelled || i.due > Time.timeD) continue;
                i.cancelled = true;
                if (!i.target.destroyed) Registry.Call(i.target, i.method);
            }
            invokes.RemoveAll(i => i.cancelled);
        }
    }

    public static class Time
    {
        internal const float Step = 1f / 60f;
        internal static double timeD, unscaledD;
        static float scale = 1f;

        public static float deltaTime { get; private set; } = Step;
        public static float unscaledDeltaTime { get; private set; } = Step;
        public static float time => (float)timeD;
        public static float unscaledTime => (float)unscaledD;
        /// <summary>
        /// This is the simulated unscaled time, not the wall clock that Unity's
        /// realtimeSinceStartup reports.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaledD;
        public static int frameCount { get; private set; }
        public static float timeScale { get => scale; set => scale = value < 0f ? 0f : value; }

        /// <summary>
        /// Each frame adds exactly 1/60 s of unscaled time, whatever the wall clock does; Unity
        /// measures the real time that has elapsed. With timeScale at 0.5, deltaTime is 1/120 and
        /// time grows by that much per frame.
        /// </summary>
        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = Step;
            deltaTime = Step * scale;
            timeD += deltaTime;
            unscaledD += Step;
        }

        internal static void Reset()
        {
            timeD = unscaledD = 0;
            scale = 1f;
            frameCount = 0;
            deltaTime = unscaledDeltaTime = Step;
        }
    }

    public static class Debug
    {
        static string Text(object message) => message == null ? "Null" : message.ToString();

        public static void Log(object message) => Headless.Emit(Text(message));
        /// <summary>
        /// The context object is ignored here, as it is in LogWarning. Unity uses it to link the
        /// console entry to that object.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Headless.Emit("[Warning] " + Text(message));
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Headless.Emit("[Error] " + Text(message));
        public static void LogException(Exception exception) => LogException(exception, null);
        /// <summary>
        /// Unlike Unity, which prints the whole exception, this drops the stack lines from
        /// reflection and the Registry.Call dispatcher. It keeps at most the first 8 remaining
        /// lines and ignores the context.
        /// </summary>
        public static void LogException(Exception exception, Object context)
        {
            var lines = exception.ToString().Split('\n')
                .Where(l => !l.Contains("System.Reflection.") && !l.Contains("InvokeStub_") && !l.Contains("UnityEngine.Registry.Call"));
            Headless.Emit("[Exception] " + string.Join("\n", lines.Take(8)).TrimEnd());
        }
    }

    public static class Application
    {
        internal static bool quitRequested;

        public static string persistentDataPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "unity-headless");
        public static string dataPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "unity-headless", "Assets");
        public static string streamingAssetsPath { get; internal set; } = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static bool isEditor => false;
        /// <summary>
        /// This is a fixed string rather than the engine's version string that Unity returns.
        /// </summary>
        public static string unityVersion => "headless";
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// This only sets a flag, so frames keep running when stepped. OnApplicationQuit is sent
        /// once, at the end of the next frame, until Reset. Unity's Quit shuts the player down.
        /// </summary>
        public static void Quit() { quitRequested = true; }
        /// <summary>
        /// This is always false here, even for Main, the one scene LoadScene accepts. Unity returns
        /// true for scenes that are in the build.
        /// </summary>
        public static bool CanStreamedLevelBeLoaded(string levelName) => false;
    }

    public enum RuntimePlatform { OSXPlayer, WindowsPlayer, LinuxPlayer }

    public static class Screen
    {
        /// <summary>
        /// Width and height are fixed at 1920 by 1080. SetResolution ignores its size arguments and
        /// only sets fullScreen, while Unity's changes the screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static bool fullScreen { get; set; } = true;
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "Main";
    }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        static bool loadPending;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene();
        // There is one scene, Main, and it holds no authored objects: loading it destroys, at the end of the frame, every
        // object outside DontDestroyOnLoad, then raises sceneLoaded.
        public static void LoadScene(string sceneName)
        {
            if (sceneName == "Main") loadPending = true;
            else Debug.LogError("Scene '" + sceneName + "' couldn't be loaded: only scene Main exists.");
        }

        internal static void FinishLoad()
        {
            if (!loadPending) return;
            loadPending = false;
            foreach (var go in Registry.gameObjects.ToArray())
                if (!go.destroyed && go.transform.parent is null && !go.keptOnLoad) Registry.DestroyNow(go, true);
            sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
        }

        internal static void ResetForHost() { loadPending = false; sceneLoaded = null; }
    }
}
