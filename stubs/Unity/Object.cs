// Stand-in for UnityEngine.Object, ScriptableObject and Debug: engine objects with names, destruction and logging.
using System;

namespace UnityEngine
{
    public class Object
    {
        bool _destroyed;
        public string name { get; set; }

        public static void Destroy(Object obj) { if (obj is not null) obj._destroyed = true; }
        public static void DestroyImmediate(Object obj) => Destroy(obj);

        static bool Alive(Object obj) => obj is not null && !obj._destroyed;
        public static implicit operator bool(Object exists) => Alive(exists);
        public static bool operator ==(Object x, Object y) => Alive(x) || Alive(y) ? ReferenceEquals(x, y) : true;
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
