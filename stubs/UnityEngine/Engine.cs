// Stand-in for Unity: the player loop (messages, coroutines, destruction, scene loads), the main
// thread's SynchronizationContext, Time, Application, Screen, Debug, PlayerPrefs, Resources and
// SceneManager. Engine is the stand-in's own entry point: the start (host/) and the tests run
// frames, register scenes and hand input in through it. It draws and plays nothing.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<string, Action> sceneBuilders = new Dictionary<string, Action>(StringComparer.Ordinal);
        static readonly MainThreadContext context = new MainThreadContext();
        internal static string pendingScene;

        /// <summary>Set by Application.Quit; the start ends the program after the frame.</summary>
        public static bool QuitRequested { get; internal set; }
        /// <summary>Every address Application.OpenURL was given.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();
        /// <summary>Every error and exception logged through Debug.</summary>
        public static readonly List<string> Errors = new List<string>();
        /// <summary>Where Resources.Load looks; the Resources folder beside the program by default.</summary>
        public static string ResourcesRoot = Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>Registers what SceneManager.LoadScene(name) builds.</summary>
        public static void RegisterScene(string name, Action build) => sceneBuilders[name] = build;
        internal static bool HasScene(string name) => sceneBuilders.ContainsKey(name);

        internal static void Register(GameObject go) => objects.Add(go);
        internal static IEnumerable<GameObject> AllObjects() => objects.Where(o => !o.destroyed).ToArray();

        /// <summary>The root objects in creation order, as the scene holds them.</summary>
        public static GameObject[] Roots() => objects.Where(o => !o.destroyed && o.transform.parent == null).ToArray();

        static void Safe(Action a)
        {
            if (a == null) return;
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Added(Component c)
        {
            if (c is MonoBehaviour mb) { mb.BindMessages(); behaviours.Add(mb); }
            if (c.gameObject.activeInHierarchy) Wake(c);
        }

        static void Wake(Component c)
        {
            if (c.awoken) return;
            c.awoken = true;
            if (c is MonoBehaviour mb) Safe(mb.awake);
            if (c is Behaviour b && b.enabled && !c.destroyed && c.gameObject.activeInHierarchy) CallEnable(b);
        }

        internal static void CallEnable(Behaviour b)
        {
            b.EnableMessage();
            if (b is MonoBehaviour mb) Safe(mb.onEnable);
        }

        internal static void CallDisable(Behaviour b)
        {
            if (b is MonoBehaviour mb) Safe(mb.onDisable);
            b.DisableMessage();
        }

        internal static List<(GameObject go, bool was)> ActiveStates(GameObject root)
        {
            var list = new List<(GameObject, bool)>();
            void Walk(Transform t)
            {
                list.Add((t.gameObject, t.gameObject.activeInHierarchy));
                foreach (var c in t.children) Walk(c);
            }
            Walk(root.transform);
            return list;
        }

        internal static void ApplyActivation(List<(GameObject go, bool was)> before)
        {
            foreach (var (go, was) in before)
            {
                bool now = go.activeInHierarchy;
                if (now == was || go.destroyed) continue;
                foreach (var c in go.components.ToArray())
                {
                    if (c.destroyed) continue;
                    if (now)
                    {
                        if (!c.awoken) Wake(c);
                        else if (c is Behaviour b && b.enabled) CallEnable(b);
                    }
                    else
                    {
                        if (c is Behaviour b && b.enabled && c.awoken) CallDisable(b);
                        if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                    }
                }
            }
        }

        internal static void QueueDestroy(Object o) { if (!destroyQueue.Contains(o)) destroyQueue.Add(o); }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            switch (o)
            {
                case GameObject go:
                    var all = new List<GameObject>();
                    void Walk(Transform t) { all.Add(t.gameObject); foreach (var c in t.children) Walk(c); }
                    Walk(go.transform);
                    foreach (var g in all)
                        if (g.activeInHierarchy)
                            foreach (var c in g.components.ToArray())
                            {
                                if (c is Behaviour b && b.enabled && c.awoken) CallDisable(b);
                                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                            }
                    foreach (var g in all)
                        foreach (var c in g.components.ToArray())
                            if (c is MonoBehaviour mb && c.awoken) Safe(mb.onDestroy);
                    go.transform.parent?.children.Remove(go.transform);
                    foreach (var g in all)
                    {
                        foreach (var c in g.components) { c.destroyed = true; c.OnDestroyed(); if (c is MonoBehaviour mb) behaviours.Remove(mb); }
                        g.destroyed = true;
                        objects.Remove(g);
                    }
                    break;
                case Component comp:
                    if (comp is Transform) { DestroyNow(comp.gameObject); return; }
                    if (comp.gameObject.activeInHierarchy && comp is Behaviour cb && cb.enabled && comp.awoken) CallDisable(cb);
                    if (comp is MonoBehaviour m)
                    {
                        m.StopAllCoroutines();
                        if (comp.awoken) Safe(m.onDestroy);
                        behaviours.Remove(m);
                    }
                    comp.gameObject.components.Remove(comp);
                    comp.destroyed = true;
                    comp.OnDestroyed();
                    break;
                default:
                    o.destroyed = true;
                    o.OnDestroyed();
                    break;
            }
        }

        /// <summary>Runs one frame of dt seconds of unscaled time.</summary>
        public static void Step(float dt)
        {
            if (SynchronizationContext.Current != context) SynchronizationContext.SetSynchronizationContext(context);
            context.Bind();
            Time.Advance(dt);

            for (int pass = 0; pass < 16; pass++)
            {
                bool any = false;
                foreach (var mb in behaviours.ToArray())
                    if (!mb.started && mb.awoken && !mb.destroyed && mb.isActiveAndEnabled)
                    {
                        mb.started = true;
                        any = true;
                        Safe(mb.start);
                    }
                if (!any) break;
            }

            foreach (var mb in behaviours.ToArray())
                if (mb.started && mb.update != null && mb.isActiveAndEnabled) Safe(mb.update);

            context.Run();

            foreach (var mb in behaviours.ToArray())
            {
                if (mb.destroyed || !mb.gameObject.activeInHierarchy) continue;
                foreach (var c in mb.coroutines.ToArray())
                {
                    if (c.done || c.lastFrame == Time.frameCount || !c.Ready) continue;
                    c.Advance();
                }
                mb.coroutines.RemoveAll(c => c.done);
            }

            foreach (var mb in behaviours.ToArray())
                if (mb.started && mb.lateUpdate != null && mb.isActiveAndEnabled) Safe(mb.lateUpdate);

            EndOfFrame();
            InputSystem.Keyboard.current.EndFrame();
            InputSystem.Mouse.current.EndFrame();
        }

        static void EndOfFrame()
        {
            for (int guard = 0; destroyQueue.Count > 0 && guard < 100; guard++)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
            if (pendingScene != null)
            {
                string name = pendingScene;
                pendingScene = null;
                foreach (var root in Roots())
                    if (!root.keepOnLoad) DestroyNow(root);
                SceneManagement.SceneManager.active = name;
                sceneBuilders[name]();
            }
        }

        /// <summary>Closes the game as closing its window would: OnApplicationQuit on every script, then the prefs are saved.</summary>
        public static void Quit()
        {
            foreach (var mb in behaviours.ToArray())
                if (!mb.destroyed && mb.awoken) Safe(mb.onApplicationQuit);
            PlayerPrefs.Save();
        }

        /// <summary>Destroys everything, the kept objects too, and sets the clocks back: a fresh start in the same process.</summary>
        public static void Reset()
        {
            foreach (var root in Roots()) DestroyNow(root);
            destroyQueue.Clear();
            pendingScene = null;
            context.Run();
            Time.Reset();
            Application.targetFrameRate = -1;
            QuitRequested = false;
            OpenedUrls.Clear();
            Errors.Clear();
            AudioSource.ClearLog();
            ScreenReader.soundsSeen = 0;
            Shader.ClearGlobals();
            InputSystem.Keyboard.current.EndFrame();
            InputSystem.Mouse.current.EndFrame();
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            int mainThread = -1;
            public void Bind() => mainThread = Environment.CurrentManagedThreadId;
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Environment.CurrentManagedThreadId == mainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                queue.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state));
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
            public void Run()
            {
                int n = queue.Count;
                while (n-- > 0 && queue.TryDequeue(out var item))
                    Safe(() => item.cb(item.state));
            }
        }
    }

    public static class Time
    {
        internal static double timeDouble, unscaledTimeDouble;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => (float)timeDouble;
        public static float unscaledTime => (float)unscaledTimeDouble;
        /// <summary>
        /// Follows the simulated unscaled clock that Step advances, unlike Unity, where it is
        /// wall-clock time since startup.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaledTimeDouble;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        /// <summary>
        /// dt is used as given, unlike Unity, which caps deltaTime at Time.maximumDeltaTime.
        /// </summary>
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            unscaledTimeDouble += dt;
            timeDouble += deltaTime;
        }

        internal static void Reset()
        {
            timeDouble = unscaledTimeDouble = 0;
            deltaTime = unscaledDeltaTime = 0;
            timeScale = 1f;
        }
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Read from the entry assembly's product and company attributes, with fixed fallbacks,
        /// unlike Unity, which takes both from the Player Settings.
        /// </summary>
        public static string productName => Attr<AssemblyProductAttribute>()?.Product ?? "Game";
        public static string companyName => Attr<AssemblyCompanyAttribute>()?.Company ?? "DefaultCompany";
        static T Attr<T>() where T : Attribute => Assembly.GetEntryAssembly()?.GetCustomAttribute<T>();
        public static void Quit() => Engine.QuitRequested = true;
        /// <summary>
        /// Records and prints the address instead of opening it, unlike Unity, which passes it to
        /// the system to open.
        /// </summary>
        public static void OpenURL(string url)
        {
            Engine.OpenedUrls.Add(url);
            Console.WriteLine("open url: " + url);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 whatever the window, unlike Unity, which reports the current
        /// screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// An in-memory string, unlike Unity, which reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.Error.WriteLine("warning: " + message);
        public static void LogError(object message)
        {
            Engine.Errors.Add(message?.ToString());
            Console.Error.WriteLine("error: " + message);
        }
        public static void LogException(Exception e)
        {
            Engine.Errors.Add(e.ToString());
            Console.Error.WriteLine("exception: " + e);
        }
    }

    /// <summary>Kept as Unity's Linux player keeps them: $XDG_CONFIG_HOME (else ~/.config)/unity3d/company/product/prefs.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, (string type, string value)> prefs;

        public static string FilePath
        {
            get
            {
                string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config))
                    config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                return Path.Combine(config, "unity3d", Application.companyName, Application.productName, "prefs");
            }
        }

        static Dictionary<string, (string type, string value)> Prefs
        {
            get
            {
                if (prefs != null) return prefs;
                prefs = new Dictionary<string, (string, string)>();
                try
                {
                    if (File.Exists(FilePath))
                        foreach (var e in XDocument.Load(FilePath).Root.Elements("pref"))
                            prefs[(string)e.Attribute("name")] = ((string)e.Attribute("type"), e.Value);
                }
                catch (Exception e) { Debug.LogWarning("Could not read the prefs: " + e.Message); }
                return prefs;
            }
        }

        public static void SetInt(string key, int value) => Prefs[key] = ("int", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => Prefs[key] = ("float", value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Prefs[key] = ("string", value ?? "");
        public static int GetInt(string key, int defaultValue = 0) =>
            Prefs.TryGetValue(key, out var v) && v.type == "int" && int.TryParse(v.value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int i) ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) =>
            Prefs.TryGetValue(key, out var v) && v.type == "float" && float.TryParse(v.value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") =>
            Prefs.TryGetValue(key, out var v) && v.type == "string" ? v.value : defaultValue;

        public static void Save()
        {
            if (prefs == null) return;
            var doc = new XElement("unity_prefs", new XAttribute("version_major", 1), new XAttribute("version_minor", 1),
                prefs.Select(p => new XElement("pref", new XAttribute("name", p.Key), new XAttribute("type", p.Value.type), p.Value.value)));
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            doc.Save(FilePath);
        }
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object
        {
            if (cache.TryGetValue((path, typeof(T)), out var hit) && hit != null) return (T)hit;
            string dir = Path.Combine(Engine.ResourcesRoot, Path.GetDirectoryName(path) ?? "");
            string stem = Path.GetFileName(path);
            if (!Directory.Exists(dir)) return null;
            foreach (var file in Directory.GetFiles(dir, stem + ".*"))
            {
                if (Path.GetFileNameWithoutExtension(file) != stem) continue;
                Object asset = LoadFile(file, typeof(T));
                if (asset == null) continue;
                asset.name = stem;
                cache[(path, typeof(T))] = asset;
                return (T)asset;
            }
            return null;
        }

        /// <summary>
        /// Loads only image files as Texture2D or Sprite (center pivot, 100 pixels per unit), .wav
        /// as AudioClip and .mat as Material; any other type or file gives null, unlike Unity,
        /// which loads imported assets of any type from the build.
        /// </summary>
        static Object LoadFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            bool image = ext == ".png" || ext == ".jpg" || ext == ".jpeg";
            if (type == typeof(Texture2D) && image)
            {
                var t = new Texture2D(2, 2);
                return t.LoadImage(File.ReadAllBytes(file)) ? t : null;
            }
            if (type == typeof(Sprite) && image)
            {
                var t = new Texture2D(2, 2);
                return t.LoadImage(File.ReadAllBytes(file)) ? Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f) : null;
            }
            if (type == typeof(AudioClip) && ext == ".wav") return AudioClip.FromWav(File.ReadAllBytes(file));
            if (type == typeof(Material) && ext == ".mat") return new Material(new Shader(File.ReadAllText(file).Trim()));
            return null;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        internal static string active = "";
        public static Scene GetActiveScene() => new Scene { name = active };

        // Takes effect at the end of the frame: every root object not kept by DontDestroyOnLoad
        // goes, then the scene is built.
        public static void LoadScene(string sceneName)
        {
            if (!Engine.HasScene(sceneName)) { Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings"); return; }
            Engine.pendingScene = sceneName;
        }
    }
}
