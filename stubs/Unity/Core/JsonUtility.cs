// Stand-in for UnityEngine.JsonUtility: Unity's serialization rules (public and [SerializeField] fields of [Serializable] types,
// arrays and List<T>, nested classes and structs, enums as numbers; no properties or dictionaries), parsing by System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var text = new StringBuilder();
            WriteObject(text, obj, prettyPrint, 0);
            return text.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object result = New(type);
            Fill(result, Parse(json));
            return result;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            Fill(objectToOverwrite, Parse(json));
        }

        static JsonObject Parse(string json)
        {
            try
            {
                return JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true }) as JsonObject
                    ?? throw new ArgumentException("JSON must represent an object type.");
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        static object New(Type type) => type == typeof(string) ? "" : type.IsArray ? Array.CreateInstance(type.GetElementType(), 0) : Activator.CreateInstance(type, true);

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((field.Attributes & FieldAttributes.NotSerialized) == 0 && !field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(SerializeField))) && Serializable(field.FieldType))
                        yield return field;
        }

        static bool Serializable(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
            if (type.IsArray) return type.GetArrayRank() == 1 && Serializable(type.GetElementType()) && !Collection(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(type.GetGenericArguments()[0]) && !Collection(type.GetGenericArguments()[0]);
            if (typeof(Object).IsAssignableFrom(type) || type.IsGenericType || type.IsAbstract || type.IsInterface) return false;
            return type.IsDefined(typeof(SerializableAttribute)) || (type.IsValueType && type.Namespace == "UnityEngine");
        }
        static bool Collection(Type type) => type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>));

        static void Fill(object target, JsonObject json)
        {
            foreach (FieldInfo field in Fields(target.GetType()))
                if (json.TryGetPropertyValue(field.Name, out JsonNode node))
                    field.SetValue(target, Read(node, field.FieldType, field.GetValue(target)));
        }

        static object Read(JsonNode node, Type type, object current)
        {
            try
            {
                if (type == typeof(string)) return node is JsonValue ? node.ToString() : current;
                if (type == typeof(bool)) return node.GetValueKind() switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => Convert.ToDouble(node.ToString(), CultureInfo.InvariantCulture) != 0 };
                if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(Number(node), CultureInfo.InvariantCulture));
                if (type.IsPrimitive) return Convert.ChangeType(Number(node), type, CultureInfo.InvariantCulture);
                if (Collection(type))
                {
                    if (node is not JsonArray array) return current ?? New(type);
                    Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    var items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                    foreach (JsonNode item in array) items.Add(item == null ? New(element) : Read(item, element, null));
                    if (!type.IsArray) return items;
                    Array result = Array.CreateInstance(element, items.Count);
                    items.CopyTo(result, 0);
                    return result;
                }
                if (node is not JsonObject obj) return current ?? New(type);
                object value = current ?? New(type);
                Fill(value, obj);
                return value;
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or InvalidOperationException)
            {
                return current ?? (type.IsValueType ? Activator.CreateInstance(type) : New(type));
            }
        }

        static object Number(JsonNode node)
        {
            string text = node.ToString();
            return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal d) ? d : double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static void WriteObject(StringBuilder text, object obj, bool pretty, int depth)
        {
            text.Append('{');
            bool first = true;
            foreach (FieldInfo field in Fields(obj.GetType()))
            {
                if (!first) text.Append(',');
                first = false;
                Indent(text, pretty, depth + 1);
                text.Append(JsonSerializer.Serialize(field.Name, Plain)).Append(pretty ? ": " : ":");
                WriteValue(text, field.GetValue(obj), field.FieldType, pretty, depth + 1);
            }
            if (!first) Indent(text, pretty, depth);
            text.Append('}');
        }

        static void WriteValue(StringBuilder text, object value, Type type, bool pretty, int depth)
        {
            if (type == typeof(string)) text.Append(JsonSerializer.Serialize((string)value ?? "", Plain));
            else if (type == typeof(bool)) text.Append((bool)value ? "true" : "false");
            else if (type.IsEnum) text.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            else if (type == typeof(float)) text.Append(((float)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(double)) text.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type.IsPrimitive) text.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (Collection(type))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                text.Append('[');
                int count = 0;
                if (value != null)
                    foreach (object item in (IEnumerable)value)
                    {
                        if (count++ > 0) text.Append(',');
                        Indent(text, pretty, depth + 1);
                        WriteValue(text, item ?? New(element), element, pretty, depth + 1);
                    }
                if (count > 0) Indent(text, pretty, depth);
                text.Append(']');
            }
            else WriteObject(text, value ?? New(type), pretty, depth);
        }

        static void Indent(StringBuilder text, bool pretty, int depth)
        {
            if (pretty) text.Append('\n').Append(' ', depth * 4);
        }
    }
}
