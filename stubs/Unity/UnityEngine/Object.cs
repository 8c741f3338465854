// Stand-in for UnityEngine.Object (Unity 6): Unity's null rules (a destroyed object equals null and is false),
// name, Destroy at the end of the frame, DestroyImmediate, Instantiate (a GameObject is cloned with its
// children and components, serialized fields copied shallowly with references inside the clone remapped), DontDestroyOnLoad and
// the Find*ByType searches over the live GameObjects.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int s_nextId;
        static readonly ConditionalWeakTable<Object, object> s_live = new ConditionalWeakTable<Object, object>();
        int m_InstanceID;
        string m_Name = "";
        internal bool m_Destroyed;

        public Object() { m_InstanceID = Interlocked.Increment(ref s_nextId); s_live.AddOrUpdate(this, null); }

        Object NameOwner => this is Component c && c.m_GameObject is not null ? c.m_GameObject : this;
        public string name { get => NameOwner.m_Name; set => NameOwner.m_Name = value ?? ""; }

        static bool Alive(Object o) => o is not null && !o.m_Destroyed;
        public static implicit operator bool(Object exists) => Alive(exists);
        public static bool operator ==(Object x, Object y) => x is null ? !Alive(y) : y is null ? !Alive(x) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static List<Object> AllLive()
        {
            var list = new List<Object>();
            foreach (var kv in (IEnumerable<KeyValuePair<Object, object>>)s_live) if (!kv.Key.m_Destroyed) list.Add(kv.Key);
            list.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return list;
        }

        public static void Destroy(Object obj, float t = 0f) { if (Alive(obj)) EngineLoop.ScheduleDestroy(obj, t); }
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so any live object is destroyed; Unity
        /// refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) { if (Alive(obj)) EngineLoop.DestroyNow(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_DontDestroy = true;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var all = EngineLoop.FindObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
            return all.Count > 0 ? (T)all[0] : null;
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        /// <summary>
        /// sortMode is ignored in this stub, and the order is the one EngineLoop.FindObjects
        /// returns; in Unity, FindObjectsSortMode.InstanceID sorts the result by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            EngineLoop.FindObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include).ConvertAll(o => (T)o).ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static Object Instantiate(Object original) => Instantiate(original, null);
        public static Object Instantiate(Object original, Transform parent)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.m_InstanceID = Interlocked.Increment(ref s_nextId);
                s_live.AddOrUpdate(copy, null);
                copy.m_Name = original.m_Name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var clone = CloneTree(go, parent, map);
            clone.name = go.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform)) { CopyFields(c, (Component)pair.Value, map); EngineLoop.ComponentAdded((Component)pair.Value); }
            clone.m_ActiveSelf = go.m_ActiveSelf;
            if (clone.activeInHierarchy) EngineLoop.ActiveChanged(clone, true);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { m_ActiveSelf = false, layer = src.layer, tag = src.tag };
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.m_Components.ToArray())
                if (!(c is Transform)) map[c] = go.AddInternal(c.GetType());
            foreach (Transform child in src.transform)
            {
                var cc = CloneTree(child.gameObject, go.transform, map);
                cc.m_ActiveSelf = child.gameObject.m_ActiveSelf;
            }
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to).m_Enabled = fb.m_Enabled;
            for (var t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Stand-in types copy their whole state; project types their serialized fields, as Unity does.
                    bool copy = t.Assembly == typeof(Object).Assembly || f.IsPublic || f.IsDefined(typeof(SerializeField));
                    if (!copy || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    var v = f.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out var mapped)) v = mapped;
                    // A value that is not an Object is copied by reference, so a list or
                    // serializable class field is shared between original and clone; Unity clones
                    // through serialization and gives the clone its own copies.
                    f.SetValue(to, v);
                }
        }
    }
}
