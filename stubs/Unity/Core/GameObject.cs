// Stand-in for UnityEngine.GameObject: a named, layered, active-or-not holder of components with a Transform.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene { get; internal set; }
        public bool isStatic { get; set; }

        public void SetActive(bool value) => _activeSelf = value;
        public bool CompareTag(string value) => tag == value;

        void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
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
            for (Transform node = transform; node != null; node = node.parent)
                if ((includeInactive || node.gameObject.activeInHierarchy) && node.GetComponent<T>() is T found && found != null) return found;
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => throw new NotImplementedException();
    }
}
