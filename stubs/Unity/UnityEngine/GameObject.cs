// Stand-in for UnityEngine.GameObject (Unity 6): a named node with a Transform and components. AddComponent honours
// [RequireComponent] and [DisallowMultipleComponent] and sends Awake/OnEnable at once when the object is active;
// SetActive sends OnEnable/OnDisable through the hierarchy; GetComponent(s)(InChildren/InParent), Find, layer, tag,
// scene.name ("Main", or "DontDestroyOnLoad"). CreatePrimitive makes only a quad: a GameObject "Quad" with a
// MeshRenderer holding a default material (no mesh or collider).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
    }
}

namespace UnityEngine
{
    public enum PrimitiveType { Quad = 5 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true, m_DontDestroy;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AddInternal(typeof(Transform));
            EngineLoop.Register(this);
        }

        public Transform transform { get; }
        /// <summary>
        /// Any int is kept here, unlike Unity, which accepts only layers 0 to 31 and reports an
        /// error for any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored as the tag here, unlike Unity, which rejects a tag that is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Every object outside DontDestroyOnLoad reports the scene "Main" here, unlike Unity,
        /// which reports the scene the object actually belongs to.
        /// </summary>
        public Scene scene => new Scene(m_Destroyed ? "" : transform.root.gameObject.m_DontDestroy ? "DontDestroyOnLoad" : "Main");

        public bool activeInHierarchy => m_ActiveSelf && (transform.m_Parent is null || transform.m_Parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was != activeInHierarchy) EngineLoop.ActiveChanged(this, !was);
        }

        /// <summary>
        /// Only a MeshRenderer is added here, unlike Unity, which also gives the primitive a
        /// MeshFilter with its mesh and a collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material("Default-Material");
            return go;
        }

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            string[] parts = name.TrimStart('/').Split('/');
            foreach (var go in EngineLoop.AllGameObjects())
            {
                if (!go.activeInHierarchy || go.name != parts[parts.Length - 1]) continue;
                var t = go.transform;
                int i = parts.Length - 1;
                while (i > 0 && t.m_Parent is not null && t.m_Parent.name == parts[i - 1]) { t = t.m_Parent; i--; }
                if (i == 0 && (!name.StartsWith("/") || t.m_Parent is null)) return go;
            }
            return null;
        }

        // Creates the component without RequireComponent handling or messages (Awake/OnEnable are the caller's).
        internal Component AddInternal(Type type)
        {
            var saved = Component.s_Constructing;
            Component.s_Constructing = this;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.m_GameObject = this;
                m_Components.Add(c);
                return c;
            }
            finally { Component.s_Constructing = saved; }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError($"AddComponent: '{componentType}' is not a component type that can be added.");
                return null;
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogError($"Can't add component '{componentType.Name}' to {name} because such a component is already added to the game object!");
                return null;
            }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 != null && GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            var c = AddInternal(componentType);
            EngineLoop.ComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_Components) if (!c.m_Destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.m_Children.ToArray()) Collect(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t is not null; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }
}
