// Stand-in for UnityEngine's data services: PlayerPrefs, Resources and JsonUtility.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public sealed class PlayerPrefsException : Exception
    {
        public PlayerPrefsException(string error) : base(error) { }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> _values;
        static string _file;

        static Dictionary<string, string> Values
        {
            get
            {
                string file = Path.Combine(UnityStandIn.Engine.DataFolder, "PlayerPrefs.json");
                if (_values != null && _file == file) return _values;
                _file = file;
                _values = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
                return _values;
            }
        }
        static string Get(string key, char kind) => Values.TryGetValue(key, out string value) && value[0] == kind ? value.Substring(2) : null;

        public static int GetInt(string key, int defaultValue = 0) => Get(key, 'i') is string v ? int.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = "i:" + value.ToString(CultureInfo.InvariantCulture);
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, 'f') is string v ? float.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        public static void SetFloat(string key, float value) => Values[key] = "f:" + value.ToString("R", CultureInfo.InvariantCulture);
        public static string GetString(string key, string defaultValue = "") => Get(key, 's') ?? defaultValue;
        public static void SetString(string key, string value) => Values[key] = "s:" + value;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void Save()
        {
            if (_values == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.WriteAllText(_file, JsonSerializer.Serialize(_values));
        }
        internal static void Forget() { _values = null; _file = null; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; progress = 1f; completed?.Invoke(this); }
    }

    public sealed class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    // Data assets are JSON files under Resources/ beside the game; art the project does not ship comes back as a blank placeholder named after its path.
    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> Cache = new Dictionary<(Type, string), Object>();
        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");
        static bool IsData(Type type) => type.Assembly != typeof(Object).Assembly;

        public static T Load<T>(string path) where T : Object => (T)Load(typeof(T), path);
        public static Object Load(Type type, string path)
        {
            if (Cache.TryGetValue((type, path), out Object cached) && cached) return cached;
            string file = Path.Combine(Root, path + ".json");
            Object asset = IsData(type) ? File.Exists(file) ? Data(type, file) : null : Placeholder(type, path);
            if (asset) Cache[(type, path)] = asset;
            return asset;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string folder = Path.Combine(Root, path);
            if (!IsData(typeof(T)) || !Directory.Exists(folder)) return Array.Empty<T>();
            return Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Load<T>(Path.Combine(path, Path.GetFileNameWithoutExtension(f)).Replace('\\', '/'))).Where(a => a).ToArray();
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var request = new ResourceRequest { asset = Load<T>(path) };
            request.Complete();
            return request;
        }

        static Object Data(Type type, string file)
        {
            var asset = (Object)Activator.CreateInstance(type, true);
            asset.name = Path.GetFileNameWithoutExtension(file);
            string json = File.ReadAllText(file);
            JsonUtility.FromJsonOverwrite(json, asset);
            using JsonDocument document = JsonDocument.Parse(json);
            for (Type t = type; t != typeof(ScriptableObject) && t != null; t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(field.FieldType) && document.RootElement.TryGetProperty(field.Name, out JsonElement reference)
                        && reference.ValueKind == JsonValueKind.String)
                        field.SetValue(asset, Load(field.FieldType, reference.GetString()));
            return asset;
        }

        // A prefab placeholder carries a blank cube model (MeshFilter and MeshRenderer), as the game measures a model's renderers; it lives in no scene.
        // A mesh placeholder is that unit cube, as the game scales models by their bounds.
        static Object Placeholder(Type type, string path)
        {
            if (type == typeof(Mesh))
            {
                var cube = (Mesh)Object.Instantiate(((GameObject)Load(typeof(GameObject), "Cube")).GetComponent<MeshFilter>().sharedMesh);
                cube.name = path;
                return cube;
            }
            if (type == typeof(GameObject))
            {
                GameObject model = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.DestroyImmediate(model.GetComponent<Collider>());
                UnityStandIn.Engine.MakeAsset(model);
                model.name = path;
                return model;
            }
            Object blank = type == typeof(Texture2D) ? new Texture2D(1, 1) : (Object)Activator.CreateInstance(type, true);
            blank.name = path;
            return blank;
        }

        internal static void Forget() => Cache.Clear();
    }
}
