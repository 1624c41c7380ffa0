// Stand-in for the Unity player loop: the object registry, scenes, lifecycle messages, coroutines and time steps that stubs/Player and the tests drive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UnityStandIn
{
    public static class Engine
    {
        /// <summary>
        /// Each frame advances time by exactly FrameStep, and the fixed loop steps by FixedStep,
        /// whereas Unity measures real frame time and steps by Time.fixedDeltaTime. Setting
        /// fixedDeltaTime here changes what deltaTime reports inside FixedUpdate, not how often
        /// FixedUpdate runs.
        /// </summary>
        public const float FrameStep = 1f / 60f, FixedStep = 0.02f;
        const int PersistentScene = -1;
        const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<(Object target, float at)> Doomed = new List<(Object, float)>();
        static readonly List<(MonoBehaviour owner, string method, float at)> Invokes = new List<(MonoBehaviour, string, float)>();
        static readonly Dictionary<int, Scene> Loaded = new Dictionary<int, Scene>();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        static int _activeScene, _nextScene, _serial;
        static double _fixedTime;
        static (string path, AsyncOperation operation)? _pendingScene;

        public static readonly List<string> Errors = new List<string>();
        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }
        public static event Action FrameStarted;

        static string[] _buildScenes;
        public static string[] BuildScenes => _buildScenes ??= ReadBuildScenes(Path.Combine(AppContext.BaseDirectory, "BuildScenes.txt"));
        static string[] ReadBuildScenes(string file)
            => File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray() : Array.Empty<string>();

        // Read anew each time: tests give each run its own folder.
        internal static string DataFolder => Environment.GetEnvironmentVariable("GOLDDIGGER_DATA") is { Length: > 0 } folder ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "GoldDigger");

        /// <summary>
        /// On Linux, Unity places this folder under ~/.config/unity3d with the company and product
        /// names; this stub uses DataFolder instead.
        /// </summary>
        public static string PersistentDataPath
        {
            get
            {
                string folder = DataFolder;
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public static void Reset()
        {
            Objects.Clear(); Behaviours.Clear(); Coroutines.Clear(); Doomed.Clear(); Invokes.Clear(); Loaded.Clear();
            _activeScene = 0; _nextScene = 0; _serial = 0; _fixedTime = 0; _pendingScene = null;
            QuitRequested = false; ExitCode = 0; Errors.Clear();
            Time.Reset(); Application.Reset(); PlayerPrefs.Forget(); Resources.Forget(); SceneManager.ClearHandlers();
            UnityEngine.InputSystem.InputSystem.EngineReset(); GUIUtility.EngineReset(); Physics.EngineReset();
        }

        // Unity's start: the data folder exists, then the load-type phases around the first scene (scene 0 of the build list unless one is named).
        public static void Boot(Assembly game, string scenePath = null)
        {
            Reset();
            Directory.CreateDirectory(DataFolder);
            var methods = game.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(m => m.attribute != null).ToList();
            void Phase(RuntimeInitializeLoadType type)
            {
                foreach (var (method, attribute) in methods)
                    if (attribute.loadType == type) Guard(() => method.Invoke(null, null));
                ProcessDestroys(true);
            }
            Phase(RuntimeInitializeLoadType.SubsystemRegistration);
            Phase(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            Phase(RuntimeInitializeLoadType.BeforeSplashScreen);
            string first = scenePath ?? BuildScenes.FirstOrDefault() ?? throw new InvalidOperationException("The build has no scenes.");
            Scene scene = OpenScene(first);
            Phase(RuntimeInitializeLoadType.BeforeSceneLoad);
            Guard(() => SceneManager.RaiseLoaded(scene, LoadSceneMode.Single));
            ProcessDestroys(true);
            Phase(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        public static void Frames(int count) { for (int i = 0; i < count && !QuitRequested; i++) Frame(); }

        public static void Frame()
        {
            Time.Advance(FrameStep);
            if (_pendingScene is var (path, operation)) { _pendingScene = null; LoadNow(path); operation.Complete(); }
            FrameStarted?.Invoke();
            UnityEngine.InputSystem.InputSystem.EngineUpdate();
            foreach (MonoBehaviour b in Ordered())
                if (b.Enabled && !b.Started && b)
                {
                    b.Started = true;
                    if (Call(b, "Start") is IEnumerator routine) StartCoroutine(b, routine);
                }
            for (_fixedTime += Time.deltaTime; _fixedTime >= FixedStep; _fixedTime -= FixedStep)
            {
                Time.InFixedStep(true);
                Each("FixedUpdate");
                Physics.EngineFixedStep();
                Time.InFixedStep(false);
            }
            Each("Update");
            // Coroutines resume once per frame, after Update, and only when the yielded value is
            // null, WaitForSecondsRealtime, a Coroutine or an AsyncOperation. A yield of any other
            // type stays suspended for good in this stub, while Unity resumes each yield
            // instruction at its own point.
            Resume(c => c.Waiting is null or WaitForSecondsRealtime or Coroutine or AsyncOperation);
            foreach (var invoke in Invokes.Where(i => i.at <= Time.time).ToList())
            {
                Invokes.Remove(invoke);
                if (invoke.owner) Call(invoke.owner, invoke.method);
            }
            Each("LateUpdate");
            Guard(() => GUIUtility.EngineGui(Ordered().Where(b => b.Enabled && b && Message(b.GetType(), "OnGUI") != null).ToList(), b => Call(b, "OnGUI")));
            ProcessDestroys(false);
        }

        public static void Quit(int exitCode) { QuitRequested = true; ExitCode = exitCode; }

        // What Unity does when the player closes: quit messages, then every object is destroyed and the prefs are written.
        public static void Shutdown()
        {
            foreach (MonoBehaviour b in Ordered()) if (b.Enabled && b) Call(b, "OnApplicationQuit");
            foreach (GameObject root in Objects.Where(o => o && o.transform.parent is null).ToList()) DestroyNow(root);
            PlayerPrefs.Save();
            QuitRequested = true;
        }

        public static void Focus(bool focused)
        {
            Application.isFocused = focused;
            foreach (MonoBehaviour b in Ordered()) if (b.Enabled && b) Call(b, "OnApplicationFocus", focused);
        }

        // Registry, scenes and lifecycle.
        internal static void Register(GameObject go) { go.SceneHandle = _activeScene; Objects.Add(go); }
        internal static void MakeAsset(GameObject go) { foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) Objects.Remove(t.gameObject); }

        public static GameObject[] PersistentObjects => Roots(PersistentScene);
        public static Scene ActiveScene => Loaded.TryGetValue(_activeScene, out Scene scene) ? scene : default;
        internal static Scene SceneOf(GameObject root) => root.SceneHandle == PersistentScene ? new Scene(PersistentScene, "DontDestroyOnLoad", -1)
            : Loaded.TryGetValue(root.SceneHandle, out Scene scene) ? scene : default;
        internal static GameObject[] Roots(int handle) => Objects.Where(o => o && o.transform.parent is null && o.SceneHandle == handle).ToArray();
        internal static bool CanLoad(string scene) => Resolve(scene) != null;

        static string Resolve(string scene)
        {
            string[] list = BuildScenes;
            return list.FirstOrDefault(s => s == scene) ?? list.FirstOrDefault(s => Path.GetFileNameWithoutExtension(s) == scene)
                ?? (int.TryParse(scene, out int index) && index >= 0 && index < list.Length ? list[index] : null);
        }

        /// <summary>
        /// Opening a scene only assigns a new handle and makes it active, and no objects are loaded
        /// with it, unlike Unity, which creates the scene's saved objects.
        /// </summary>
        static Scene OpenScene(string path)
        {
            var scene = new Scene(++_nextScene, path, Array.IndexOf(BuildScenes, path));
            Loaded[scene.handle] = scene;
            _activeScene = scene.handle;
            return scene;
        }

        internal static AsyncOperation RequestScene(string scene)
        {
            string path = Resolve(scene) ?? throw new ArgumentException($"Scene '{scene}' couldn't be loaded because it has not been added to the build settings.");
            var operation = new AsyncOperation();
            _pendingScene = (path, operation);
            return operation;
        }

        public static void LoadNow(string path)
        {
            foreach (GameObject root in Objects.Where(o => o && o.transform.parent is null && o.SceneHandle != PersistentScene).ToList()) DestroyNow(root);
            Loaded.Clear();
            Scene scene = OpenScene(path);
            Guard(() => SceneManager.RaiseLoaded(scene, LoadSceneMode.Single));
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.SceneHandle = PersistentScene;
        }

        internal static void Added(MonoBehaviour b)
        {
            b.Serial = ++_serial;
            b.Order = b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            Behaviours.Add(b);
            if (b.gameObject.activeInHierarchy) Wake(b);
        }

        static void Wake(MonoBehaviour b)
        {
            if (!b.Awoken) { b.Awoken = true; Call(b, "Awake"); }
            if (b && b.enabled && !b.Enabled && b.gameObject.activeInHierarchy) { b.Enabled = true; Call(b, "OnEnable"); }
        }

        static void Sleep(MonoBehaviour b)
        {
            if (!b.Enabled) return;
            b.Enabled = false;
            Call(b, "OnDisable");
        }

        internal static void ActiveChanged(GameObject go)
        {
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (b.gameObject.activeInHierarchy) Wake(b);
                else { Sleep(b); StopCoroutines(b); }
        }

        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (!b.Awoken || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Wake(b);
            else Sleep(b);
        }

        static List<MonoBehaviour> Ordered()
        {
            Behaviours.RemoveAll(b => !b);
            // Behaviours with the same execution order run in creation order here, a tie that
            // Unity leaves unspecified.
            return Behaviours.OrderBy(b => b.Order).ThenBy(b => b.Serial).ToList();
        }

        static void Each(string message)
        {
            foreach (MonoBehaviour b in Ordered()) if (b.Enabled && b.Started && b) Call(b, message);
        }

        static MethodInfo Message(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out MethodInfo method)) return method;
            for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethods(Instance | BindingFlags.DeclaredOnly).FirstOrDefault(m => m.Name == name);
            return Messages[(type, name)] = method;
        }

        static object Call(MonoBehaviour b, string name, params object[] args)
        {
            MethodInfo method = Message(b.GetType(), name);
            if (method == null) return null;
            object result = null;
            Guard(() => result = method.Invoke(b, method.GetParameters().Length == 0 ? null : args));
            return result;
        }

        static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException { InnerException: not null } t ? t.InnerException : e;
                Debug.LogException(inner);
            }
        }

        // Destruction happens at the end of the frame, as in Unity; DestroyImmediate does it at once.
        internal static void Destroy(Object target, float delay)
        {
            if (target is not null) Doomed.Add((target, Time.time + delay));
        }

        static void ProcessDestroys(bool all)
        {
            foreach (var doomed in Doomed.Where(d => all || d.at <= Time.time).ToList())
            {
                Doomed.Remove(doomed);
                DestroyNow(doomed.target);
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (!target) return;
            // Unity refuses to destroy a Transform and logs an error; this stub destroys the whole
            // GameObject instead.
            if (target is Transform transform) target = transform.gameObject;
            if (target is GameObject go)
            {
                var hierarchy = go.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
                foreach (GameObject node in hierarchy) foreach (MonoBehaviour b in node.GetComponents<MonoBehaviour>()) Sleep(b);
                foreach (GameObject node in hierarchy) foreach (MonoBehaviour b in node.GetComponents<MonoBehaviour>()) if (b.Awoken) Call(b, "OnDestroy");
                go.transform.SetParent(null, false);
                foreach (GameObject node in hierarchy)
                {
                    foreach (Component c in node.Components) c.Destroyed = true;
                    node.Destroyed = true;
                    Objects.Remove(node);
                }
                return;
            }
            if (target is MonoBehaviour behaviour)
            {
                Sleep(behaviour);
                if (behaviour.Awoken) Call(behaviour, "OnDestroy");
            }
            (target as Component)?.gameObject.Components.Remove((Component)target);
            target.Destroyed = true;
        }

        internal static T[] Find<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Objects)
                if (go && (includeInactive || go.activeInHierarchy))
                    foreach (Component c in go.Components) if (c is T t && c) found.Add(t);
            return found.ToArray();
        }

        // Coroutines and invokes.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(owner, routine);
            Coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine coroutine) { if (coroutine != null) coroutine.Done = true; }
        internal static void StopCoroutines(MonoBehaviour owner) { foreach (Coroutine c in Coroutines) if (c.Owner == owner) c.Done = true; }
        internal static void Invoke(MonoBehaviour owner, string method, float delay) => Invokes.Add((owner, method, Time.time + delay));

        static void Step(Coroutine c)
        {
            while (!c.Done)
            {
                IEnumerator top = c.Stack.Peek();
                bool moved = false;
                Guard(() => moved = top.MoveNext());
                if (!moved)
                {
                    c.Stack.Pop();
                    if (c.Stack.Count == 0) c.Done = true;
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested) { c.Stack.Push(nested); continue; }
                c.Waiting = current;
                c.Frame = Time.frameCount;
                c.Until = current is WaitForSecondsRealtime realtime ? Time.realtimeSinceStartupAsDouble + realtime.waitTime : 0;
                return;
            }
        }

        static void Resume(Func<Coroutine, bool> phase)
        {
            foreach (Coroutine c in Coroutines.ToList())
            {
                if (c.Done || !c.Owner || !c.Owner.gameObject.activeInHierarchy) { Coroutines.Remove(c); continue; }
                if (!phase(c) || c.Frame >= Time.frameCount) continue;
                bool ready = c.Waiting switch
                {
                    WaitForSecondsRealtime => Time.realtimeSinceStartupAsDouble >= c.Until,
                    Coroutine other => other.Done,
                    AsyncOperation operation => operation.isDone,
                    _ => true,
                };
                if (ready) Step(c);
            }
        }

        // Instantiate: a GameObject hierarchy is copied with its components' serialized fields; references inside it point at the copies.
        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, (Vector3 position, Quaternion rotation)? pose)
        {
            if (original is not GameObject && original is not Component)
            {
                // A shallow member copy, so arrays and other reference fields stay shared with the
                // original, while Unity's clone of an asset copies its serialized data.
                var copy = (Object)typeof(object).GetMethod("MemberwiseClone", Instance).Invoke(original, null);
                copy.Destroyed = false;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            GameObject Copy(GameObject from, Transform into)
            {
                var to = new GameObject(from.name) { layer = from.layer, tag = from.tag, isStatic = from.isStatic };
                map[from] = to;
                if (from.transform.GetType() != typeof(Transform)) to.AddComponent(from.transform.GetType());
                map[from.transform] = to.transform;
                to.transform.localPosition = from.transform.localPosition;
                to.transform.localRotation = from.transform.localRotation;
                to.transform.localScale = from.transform.localScale;
                to.SetActiveQuietly(from.activeSelf);
                if (into is not null) to.transform.SetParent(into, false);
                foreach (Component c in from.Components)
                {
                    if (c is Transform) continue;
                    var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                    clone.gameObject = to;
                    to.Components.Add(clone);
                    map[c] = clone;
                    pairs.Add((c, clone));
                }
                foreach (Transform child in from.transform) Copy(child.gameObject, to.transform);
                return to;
            }
            GameObject root = Copy(source, null);
            root.name = source.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            if (pose is var (position, rotation)) root.transform.SetPositionAndRotation(position, rotation);
            if (parent is not null)
            {
                if (pose != null) root.transform.SetParent(parent, true);
                else root.transform.SetParent(parent, worldPositionStays);
            }
            foreach (var (_, to) in pairs) if (to is MonoBehaviour b) Added(b);
            return original is GameObject ? root : map[original];
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            bool engine = from.GetType().Assembly == typeof(Object).Assembly;
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(Instance | BindingFlags.DeclaredOnly))
                    if (engine || t == typeof(Behaviour) || field.IsPublic && !field.IsNotSerialized || field.IsDefined(typeof(SerializeField)))
                        field.SetValue(to, CopyValue(field.GetValue(from), map, !engine));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, bool deep)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string: return value;
                case Array array when deep || array.GetType().GetElementType().IsSubclassOf(typeof(Object)):
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, deep), i);
                    return copy;
                case IList list when deep && value.GetType().IsGenericType:
                    var items = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) items.Add(CopyValue(item, map, deep));
                    return items;
            }
            Type type = value.GetType();
            // Public fields are copied whatever their type, so an instance of a class without
            // [Serializable] is shared with the clone. Unity does not serialize such a field, and
            // its clone keeps what the constructor set.
            if (!deep || !type.IsDefined(typeof(SerializableAttribute)) || type.IsPrimitive || type.IsEnum) return value;
            object result = Activator.CreateInstance(type, true);
            foreach (FieldInfo field in type.GetFields(Instance)) field.SetValue(result, CopyValue(field.GetValue(value), map, deep));
            return result;
        }

        internal static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Each primitive gets an eight-corner box mesh sized by half, so spheres, capsules and
            // cylinders are not round as Unity's meshes are; the collider chosen for each type
            // matches Unity.
            Vector3 half = type switch { PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(.5f, 1f, .5f), PrimitiveType.Plane => new Vector3(5f, 0f, 5f), PrimitiveType.Quad => new Vector3(.5f, .5f, 0f), _ => Vector3.one * .5f };
            var mesh = new Mesh { name = type.ToString() };
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = Vector3.Scale(half, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            mesh.vertices = corners;
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }
}
