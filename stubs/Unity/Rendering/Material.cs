// Stand-in for UnityEngine.Material and Shader: shader, properties and keywords are kept as state (nothing is shaded).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Materials keep properties, keywords and tags in dictionaries, and copying a material copies
    /// all three.
    /// </summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        internal Shader() { }
        public bool isSupported => true;
        /// <summary>
        /// Never null here, because an unknown name gets a new shader, while Unity returns null for
        /// a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => Found.TryGetValue(name, out Shader shader) && shader != null ? shader : Found[name] = new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        readonly Dictionary<string, string> _tags = new Dictionary<string, string>();

        internal Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; renderQueue = source.renderQueue; enableInstancing = source.enableInstancing;
            _values = new Dictionary<string, object>(source._values); _keywords = new HashSet<string>(source._keywords); _tags = new Dictionary<string, string>(source._tags);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string name) => _values.ContainsKey(name);
        public Color GetColor(string name) => _values.TryGetValue(name, out object value) && value is Color color ? color : default;
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetVector(string name, Vector4 value) => _values[name] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void SetOverrideTag(string tag, string val) => _tags[tag] = val;
    }
}
