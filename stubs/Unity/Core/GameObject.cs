// Stand-in for UnityEngine.GameObject: a named, layered, active-or-not holder of components with a Transform, living in a scene.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal int SceneHandle;
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            UnityStandIn.Engine.Register(this);
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => UnityStandIn.Engine.SceneOf(transform.root.gameObject);
        public bool isStatic { get; set; }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) UnityStandIn.Engine.ActiveChanged(this);
        }
        internal void SetActiveQuietly(bool value) => _activeSelf = value;

        void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed == typeof(Collider) ? typeof(BoxCollider) : needed);
            var component = (Component)Activator.CreateInstance(type, true);
            if (component is Transform replacement)
            {
                Transform old = transform;
                replacement.localPosition = old.localPosition; replacement.localRotation = old.localRotation; replacement.localScale = old.localScale;
                Transform parent = old.parent;
                foreach (Transform child in old) child.SetParent(replacement, false);
                old.SetParent(null, false);
                Components.Remove(old);
                transform = replacement;
                Attach(replacement);
                replacement.SetParent(parent, false);
                return replacement;
            }
            Attach(component);
            if (component is MonoBehaviour behaviour) UnityStandIn.Engine.Added(behaviour);
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.Find(c => type.IsInstanceOfType(c) && c);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => Components.FindAll(c => c is T && c).ConvertAll(c => (T)(object)c).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) { T[] all = GetComponentsInChildren<T>(includeInactive); return all.Length > 0 ? all[0] : default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject node)
            {
                if (!includeInactive && !node.activeInHierarchy) return;
                found.AddRange(node.GetComponents<T>());
                foreach (Transform child in node.transform) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform node = transform; node is not null; node = node.parent)
                if ((includeInactive || node.gameObject.activeInHierarchy) && node.GetComponent<T>() is T found && found != null) return found;
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => UnityStandIn.Engine.CreatePrimitive(type);
    }
}
