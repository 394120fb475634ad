// Stand-in for the Unity engine (UnityEngine): the frame loop (EngineHost) and the engine's static services.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    // Host side: what the Unity player does around the scripts.
    public static class EngineHost
    {
        public static string PlayerFolder { get; set; } = AppContext.BaseDirectory;

        static string _prefsFile;
        // Setting it points PlayerPrefs at that file and reloads.
        public static string PlayerPrefsFile
        {
            get => _prefsFile ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "unity3d", "MonstersParty", "prefs.json");
            set { _prefsFile = value; PlayerPrefs.Reload(); }
        }

        public static bool EchoLog { get; set; }
        public static List<string> Errors { get; } = new List<string>();
        public static bool QuitRequested { get; internal set; }

        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> Doomed = new List<Object>();
        static FrameContext Context = new FrameContext();

        // Like Unity's main thread, the thread running frames has a context that queues awaits' continuations.
        internal static void Attach()
        {
            if (SynchronizationContext.Current != Context) SynchronizationContext.SetSynchronizationContext(Context);
        }

        public static void Frame(float dt)
        {
            Attach();
            Time.Advance(dt);
            ButtonControl.LatchAll();
            Context.RunPending();
            foreach (var b in Behaviours.ToArray()) if (b._live && !b._started) { b._started = true; Send(b, Msg.Start); }
            foreach (var b in Behaviours.ToArray()) if (b._live && b._started) Send(b, Msg.Update);
            foreach (var c in Coroutines.ToArray()) c.Tick();
            Coroutines.RemoveAll(c => c._done);
            foreach (var b in Behaviours.ToArray()) if (b._live && b._started) Send(b, Msg.LateUpdate);
            FlushDestroyed();
            ButtonControl.EndFrame();
        }

        // Frames in real time at Application.targetFrameRate (60 when unset) until Application.Quit.
        public static void Run()
        {
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!QuitRequested)
            {
                double fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double now = clock.Elapsed.TotalSeconds;
                Frame((float)Math.Min(last == 0 ? 1 / fps : now - last, 1 / 3.0));
                last = now;
                double wait = now + 1 / fps - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            PlayerPrefs.Save();
        }

        public static void Reset()
        {
            foreach (var g in Objects.ToArray()) if (g._tr._parent == null) DestroyNow(g);
            Objects.Clear();
            Behaviours.Clear();
            Coroutines.Clear();
            Doomed.Clear();
            // A fresh context: continuations of awaits begun before the reset never run.
            Context = new FrameContext();
            QuitRequested = false;
            lock (Errors) Errors.Clear();
            Time.Restart();
            ButtonControl.ReleaseAll();
        }

        // ---- messages ----

        internal enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy }
        static readonly Dictionary<Type, MethodInfo[]> _messages = new Dictionary<Type, MethodInfo[]>();

        // Parameterless methods of those names, private or not, on the class or its bases.
        static MethodInfo[] Messages(Type type)
        {
            if (_messages.TryGetValue(type, out var found)) return found;
            var names = Enum.GetNames(typeof(Msg));
            found = new MethodInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
                for (var t = type; found[i] == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    found[i] = t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _messages[type] = found;
        }

        // Exceptions are logged, never passed on: the frame goes on.
        static void Send(MonoBehaviour b, Msg msg)
        {
            var m = Messages(b.GetType())[(int)msg];
            if (m == null || b._destroyed) return;
            try { m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Wake(MonoBehaviour b)
        {
            if (b._destroyed || !b._go.activeInHierarchy) return;
            if (!b._awoken) { b._awoken = true; Send(b, Msg.Awake); }
            MakeLive(b);
        }

        internal static void MakeLive(MonoBehaviour b)
        {
            if (b._live || !b._awoken || !b._enabled || b._destroyed || !b._go.activeInHierarchy) return;
            b._live = true;
            Send(b, Msg.OnEnable);
        }

        internal static void KillLive(MonoBehaviour b)
        {
            if (!b._live) return;
            b._live = false;
            Send(b, Msg.OnDisable);
        }

        // The object's active-in-hierarchy state changed: wake or disable its behaviours, down the tree.
        internal static void Activate(GameObject g, bool on)
        {
            foreach (var c in g._comps.ToArray())
                if (c is MonoBehaviour b) { if (on) Wake(b); else KillLive(b); }
            if (!on) foreach (var co in Coroutines) if (co._owner._go == g) co._done = true;
            foreach (var t in g._tr._children.ToArray()) if (t._go._active) Activate(t._go, on);
        }

        static void FlushDestroyed()
        {
            while (Doomed.Count > 0)
            {
                var list = Doomed.ToArray();
                Doomed.Clear();
                foreach (var o in list) DestroyNow(o);
            }
            Objects.RemoveAll(g => g._destroyed);
            Behaviours.RemoveAll(b => b._destroyed);
        }

        static void DestroyNow(Object o)
        {
            if (o._destroyed) return;
            switch (o)
            {
                case GameObject g:
                    if (g.activeInHierarchy) Activate(g, false);
                    DestroyTree(g);
                    g._tr._parent?._children.Remove(g._tr);
                    g._tr._parent = null;
                    break;
                case Transform _:
                    // A Transform is left as it is and nothing is reported here; Unity also
                    // refuses to destroy a Transform, but it logs an error saying so.
                    break;
                case Component c:
                    DestroyComponent(c);
                    c._go._comps.Remove(c);
                    break;
                default:
                    o._destroyed = true;
                    break;
            }
        }

        static void DestroyTree(GameObject g)
        {
            foreach (var t in g._tr._children.ToArray()) DestroyTree(t._go);
            foreach (var c in g._comps.ToArray()) DestroyComponent(c);
            g._destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b)
            {
                KillLive(b);
                foreach (var co in Coroutines) if (co._owner == b) co._done = true;
                if (b._awoken) Send(b, Msg.OnDestroy);
            }
            c._destroyed = true;
        }

        // ---- Instantiate ----

        // Copies the hierarchy with its components; returns original -> copy for every object and component.
        internal static Dictionary<Object, Object> Clone(GameObject src, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(src, map);
            root.name = src.name + "(Clone)";
            foreach (var kv in map)
                if (kv.Key is Component s) CopyFields(s, (Component)kv.Value, map);
            if (worldPositionStays) { root._tr._lp = src._tr.position; root._tr._lr = src._tr.rotation; }
            if (parent != null) root._tr.SetParent(parent, worldPositionStays);
            if (root.activeInHierarchy) Activate(root, true);
            return map;
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, src._tr is RectTransform ? new[] { typeof(RectTransform) } : null) { tag = src.tag };
            g._active = src._active;
            map[src] = g;
            g._tr._lp = src._tr._lp; g._tr._lr = src._tr._lr; g._tr._ls = src._tr._ls;
            map[src._tr] = g._tr;
            foreach (var c in src._comps) if (!(c is Transform)) map[c] = g.Attach(c.GetType());
            foreach (var t in src._tr._children)
            {
                var child = CopyTree(t._go, map);
                child._tr._parent = g._tr;
                g._tr._children.Add(child._tr);
            }
            return g;
        }

        // Shallow copy of the instance fields (not readonly or [NonSerialized] ones); references to
        // objects inside the copied hierarchy point at their copies.
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); t != typeof(Object) && t != typeof(Transform); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unlike Unity's Instantiate, which copies only serialized fields (public ones
                    // or those marked SerializeField) and gives the copy its own lists, arrays and
                    // serializable objects, this also copies private fields without
                    // SerializeField, including the backing fields of settable auto-properties,
                    // and leaves the original and the copy sharing the same lists and arrays.
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    var v = f.GetValue(src);
                    if (v is Object o && map.TryGetValue(o, out var copy)) v = copy;
                    f.SetValue(dst, v);
                }
        }

        internal static void AddError(string text)
        {
            lock (Errors) Errors.Add(text);
        }

        sealed class FrameContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
            /// <summary>
            /// Send only queues the callback and returns at once, just like Post. A
            /// SynchronizationContext's Send is meant to run the callback before returning, and the
            /// base class calls it directly. Here the caller gets control back before the callback
            /// has run, and it runs at the next RunPending.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
            public override SynchronizationContext CreateCopy() => this;

            // Runs what was queued before this call; later posts wait for the next frame.
            internal void RunPending()
            {
                for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var w); n--)
                {
                    try { w.Item1(w.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }

        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // Frame passes dt through unchanged, so a step of any size gets through. Unity caps
            // deltaTime at Time.maximumDeltaTime, a third of a second by default; here only Run
            // applies a cap like that.
            deltaTime = dt * timeScale;
            time += deltaTime;
        }

        internal static void Restart()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = 0f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Log and LogWarning print only when EchoLog is set and are dropped otherwise; Unity
        /// writes every message to its log.
        /// </summary>
        public static void Log(object message) { if (EngineHost.EchoLog) Console.WriteLine(message); }
        public static void LogWarning(object message) { if (EngineHost.EchoLog) Console.WriteLine("Warning: " + message); }

        public static void LogError(object message)
        {
            EngineHost.AddError(message?.ToString());
            if (EngineHost.EchoLog) Console.Error.WriteLine("Error: " + message);
        }

        /// <summary>
        /// Internal here, so game scripts cannot call it; Unity's Debug.LogException is public.
        /// </summary>
        internal static void LogException(Exception e)
        {
            EngineHost.AddError(e.ToString());
            if (EngineHost.EchoLog) Console.Error.WriteLine("Exception: " + e);
        }
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static string dataPath => Path.Combine(EngineHost.PlayerFolder, "MonstersParty_Data");
        public static void Quit() { EngineHost.QuitRequested = true; }
    }

    public static class Screen
    {
        /// <summary>
        /// These start at a fixed 1920 by 1080 rather than the size of the real window or display.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;

        /// <summary>
        /// Always the same three sizes, whatever the display; Unity lists the modes the monitor
        /// actually supports.
        /// </summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
        };

        /// <summary>
        /// Takes effect at once here. Unity switches resolution only when the current frame
        /// finishes, so its Screen.width and height keep their old values until then.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    // A JSON file of key -> string / int / float (floats always written with a '.' or an exponent).
    public static class PlayerPrefs
    {
        static readonly object _lock = new object();
        static Dictionary<string, object> _values;
        // Keys set or deleted here since the last load or save.
        static readonly HashSet<string> _changed = new HashSet<string>();

        static Dictionary<string, object> Values => _values ??= Read();

        internal static void Reload()
        {
            lock (_lock) { _values = null; _changed.Clear(); }
        }

        static Dictionary<string, object> Read()
        {
            var d = new Dictionary<string, object>();
            try
            {
                var file = EngineHost.PlayerPrefsFile;
                if (!File.Exists(file)) return d;
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    var v = p.Value;
                    if (v.ValueKind == JsonValueKind.String) d[p.Name] = v.GetString();
                    else if (v.ValueKind == JsonValueKind.Number)
                        d[p.Name] = v.GetRawText().IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 ? v.GetSingle() : (object)v.GetInt32();
                }
            }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs: " + e.Message); }
            return d;
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (_lock) return Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }

        static void Set(string key, object value)
        {
            lock (_lock) { Values[key] = value; _changed.Add(key); }
        }

        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);

        public static void DeleteKey(string key)
        {
            lock (_lock) { Values.Remove(key); _changed.Add(key); }
        }

        // Re-reads the file and writes back only this process's changes, so other players' keys survive.
        public static void Save()
        {
            lock (_lock)
            {
                var merged = Read();
                foreach (var k in _changed)
                    if (Values.TryGetValue(k, out var v)) merged[k] = v; else merged.Remove(k);
                var file = EngineHost.PlayerPrefsFile;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                    var tmp = file + "." + Environment.ProcessId + ".tmp";
                    File.WriteAllText(tmp, Write(merged));
                    File.Move(tmp, file, true);
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: " + e.Message); return; }
                _values = merged;
                _changed.Clear();
            }
        }

        static string Write(Dictionary<string, object> values)
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                foreach (var kv in values)
                {
                    w.WritePropertyName(kv.Key);
                    switch (kv.Value)
                    {
                        case string s: w.WriteStringValue(s); break;
                        case int i: w.WriteNumberValue(i); break;
                        case float f:
                            var r = f.ToString("R", CultureInfo.InvariantCulture);
                            w.WriteRawValue(r.IndexOfAny(new[] { '.', 'E' }) >= 0 ? r : r + ".0");
                            break;
                    }
                }
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }

    // There are no assets.
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];

        // A blank object of that type (the built-in font is a Font with no glyphs).
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = Path.GetFileNameWithoutExtension(path);
            return o;
        }
    }

    // No physics engine: rays hit nothing.
    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
    }

    public static class ColorUtility
    {
        // "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA".
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // Only the '#' forms parse here; Unity also accepts a set of colour names such as
            // "red" or "white".
            if (htmlString == null || !htmlString.StartsWith("#")) return false;
            var h = htmlString.Substring(1);
            if (h.Length == 3 || h.Length == 4)
            {
                var sb = new StringBuilder();
                foreach (var ch in h) sb.Append(ch).Append(ch);
                h = sb.ToString();
            }
            if (h.Length == 6) h += "FF";
            if (h.Length != 8 || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            color = new Color((v >> 24) / 255f, ((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f);
            return true;
        }

        public static string ToHtmlStringRGB(Color color) => $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}";
        static int Byte(float v) => Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
    }

    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json here also fills public settable properties, which Unity's JsonUtility
        /// ignores. It also leaves private fields marked SerializeField unset, which Unity fills.
        /// </summary>
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
    }
}
