// Stand-in for UnityEngine.JsonUtility (Unity 6) with Unity's rules: the public and [SerializeField] fields of the
// object's type (base classes first) and of nested [Serializable] types, arrays and List<T> of those; enums as
// numbers; no properties, dictionaries, static, readonly or [NonSerialized] fields, no UnityEngine.Object references.
// A null string is written as "", a null nested object or list as a default one. Reading keeps the current value of
// a missing field and also accepts a field's [FormerlySerializedAs] name. ISerializationCallbackReceiver is called.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using UnityEngine.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var ms = new MemoryStream();
            var options = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var w = new Utf8JsonWriter(ms, options)) WriteObject(w, obj, 0);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = Activator.CreateInstance(type, true);
            Populate(json, target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (objectToOverwrite.GetType().IsValueType) throw new ArgumentException("Cannot overwrite a boxed value type.");
            Populate(json, objectToOverwrite);
        }

        static void Populate(string json, object target)
        {
            try
            {
                using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                ReadObject(doc.RootElement, target, 0);
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        // ---- which fields ----
        static FieldInfo[] Fields(Type type)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(type, out var cached)) return cached;
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                     && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType) chain.Insert(0, t);
                var list = new List<FieldInfo>();
                foreach (var t in chain)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && Serializable(f.FieldType, true))
                            list.Add(f);
                return s_fields[type] = list.ToArray();
            }
        }

        static Type ElementType(Type t) =>
            t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType()
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static bool Serializable(Type t, bool allowList)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (ElementType(t) is Type e) return allowList && Serializable(e, false);
            if (typeof(Object).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsPointer) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System");
        }

        // ---- writing ----
        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            (obj as ISerializationCallbackReceiver)?.OnBeforeSerialize();
            w.WriteStartObject();
            if (depth <= MaxDepth)
                foreach (var f in Fields(obj.GetType()))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1);
                }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t, int depth)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float) || t == typeof(double))
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                if (!double.IsFinite(d)) w.WriteNumberValue(0);
                else if (t == typeof(float)) w.WriteNumberValue((float)v);
                else w.WriteNumberValue(d);
            }
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
            else if (t.IsPrimitive || t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture));
            else if (ElementType(t) is Type e)
            {
                w.WriteStartArray();
                if (v != null) foreach (var item in (IEnumerable)v) WriteValue(w, item, e, depth);
                w.WriteEndArray();
            }
            else WriteObject(w, v ?? Activator.CreateInstance(t, true), depth);
        }

        // ---- reading ----
        static void ReadObject(JsonElement el, object target, int depth)
        {
            foreach (var prop in el.EnumerateObject())
            {
                var f = Find(target.GetType(), prop.Name);
                if (f == null) continue;
                if (ReadValue(prop.Value, f.FieldType, f.GetValue(target), depth + 1, out var value)) f.SetValue(target, value);
            }
            (target as ISerializationCallbackReceiver)?.OnAfterDeserialize();
        }

        static FieldInfo Find(Type type, string name)
        {
            var fields = Fields(type);
            foreach (var f in fields) if (f.Name == name) return f;
            foreach (var f in fields)
                foreach (FormerlySerializedAsAttribute a in f.GetCustomAttributes(typeof(FormerlySerializedAsAttribute), false))
                    if (a.oldName == name) return f;
            return null;
        }

        static bool ReadValue(JsonElement el, Type t, object current, int depth, out object value)
        {
            value = null;
            switch (el.ValueKind)
            {
                case JsonValueKind.String when t == typeof(string): value = el.GetString(); return true;
                case JsonValueKind.True when t == typeof(bool): value = true; return true;
                case JsonValueKind.False when t == typeof(bool): value = false; return true;
                case JsonValueKind.Number when t == typeof(float): value = (float)el.GetDouble(); return true;
                case JsonValueKind.Number when t == typeof(double): value = el.GetDouble(); return true;
                case JsonValueKind.Number when (t.IsPrimitive && t != typeof(bool)) || t.IsEnum:
                    object n = el.TryGetInt64(out long l) ? l : el.TryGetUInt64(out ulong u) ? u : (object)(long)el.GetDouble();
                    value = t.IsEnum ? Enum.ToObject(t, n) : Convert.ChangeType(n, t, CultureInfo.InvariantCulture);
                    return true;
                case JsonValueKind.Array when ElementType(t) is Type e:
                    var items = new List<object>();
                    foreach (var item in el.EnumerateArray())
                        items.Add(ReadValue(item, e, null, depth, out var iv) ? iv : Default(e));
                    if (t.IsArray)
                    {
                        var arr = Array.CreateInstance(e, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        value = arr;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(t);
                        foreach (var item in items) list.Add(item);
                        value = list;
                    }
                    return true;
                case JsonValueKind.Object when depth <= MaxDepth && !t.IsPrimitive && t != typeof(string) && ElementType(t) == null:
                    value = current ?? Activator.CreateInstance(t, true);
                    ReadObject(el, value, depth);
                    return true;
                default:
                    return false;
            }
        }

        static object Default(Type t) =>
            t == typeof(string) ? "" : t.IsValueType ? Activator.CreateInstance(t) : ElementType(t) == null ? Activator.CreateInstance(t, true) : null;
    }
}
