// Stand-in for Unity's UnityEngine.JsonUtility: writes and reads the fields Unity serialises (public or [SerializeField],
// not static, not [NonSerialized]) of an object, nested [Serializable] values, arrays and List<T>, with System.Text.Json.
// Properties and dictionaries are not serialised, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var stream = new MemoryStream();
            var options = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var w = new Utf8JsonWriter(stream, options)) WriteObject(w, obj);
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            // Unity throws for types derived from UnityEngine.Object, such as MonoBehaviour or
            // ScriptableObject; this stub does not check the type and creates any T, using a
            // non-public constructor if needed.
            object target = Activator.CreateInstance(typeof(T), true);
            ReadObject(Parse(json), target);
            return (T)target;
        }

        static JsonElement Parse(string json)
        {
            try
            {
                using (var doc = JsonDocument.Parse(json))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                    return doc.RootElement.Clone();
                }
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            return chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .OrderBy(f => f.MetadataToken))
                .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsNotSerialized && !f.IsInitOnly && Serializable(f.FieldType));
        }

        static Type ElementType(Type t) =>
            t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static bool Simple(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string);

        static bool Serializable(Type t)
        {
            Type e = ElementType(t);
            if (e != null) return ElementType(e) == null && Serializable(e);
            return Simple(t) || typeof(Object).IsAssignableFrom(t) || (t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericType)
                || (t.IsValueType && t.Namespace == "UnityEngine");
        }

        static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (var f in Fields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.FieldType, f.GetValue(obj));
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, Type t, object v)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
            else if (t == typeof(char)) w.WriteNumberValue((char)v);
            else if (Simple(t)) w.WriteNumberValue(Convert.ToInt64(v));
            else if (typeof(Object).IsAssignableFrom(t))
            {
                w.WriteStartObject();
                w.WriteNumber("instanceID", v is Object o && o != null ? o.GetInstanceID() : 0);
                w.WriteEndObject();
            }
            else if (ElementType(t) is Type e)
            {
                w.WriteStartArray();
                if (v != null) foreach (object item in (IEnumerable)v) WriteValue(w, e, item);
                w.WriteEndArray();
            }
            else WriteObject(w, v ?? Activator.CreateInstance(t, true));
        }

        static void ReadObject(JsonElement json, object target)
        {
            foreach (var f in Fields(target.GetType()))
                if (json.TryGetProperty(f.Name, out JsonElement value) && TryRead(value, f.FieldType, f.GetValue(target), out object result))
                    f.SetValue(target, result);
        }

        // Values of the wrong kind are skipped, leaving the field as it was.
        static bool TryRead(JsonElement j, Type t, object current, out object result)
        {
            result = null;
            var k = j.ValueKind;
            if (t == typeof(string)) { if (k != JsonValueKind.String) return false; result = j.GetString(); return true; }
            if (t == typeof(bool)) { if (k != JsonValueKind.True && k != JsonValueKind.False) return false; result = j.GetBoolean(); return true; }
            if (Simple(t))
            {
                if (k != JsonValueKind.Number) return false;
                if (t == typeof(float) || t == typeof(double)) result = Convert.ChangeType(j.GetDouble(), t);
                else
                {
                    long n = j.TryGetInt64(out long l) ? l : (long)j.GetDouble();
                    result = t.IsEnum ? Enum.ToObject(t, n) : Convert.ChangeType(n, t);
                }
                return true;
            }
            if (typeof(Object).IsAssignableFrom(t)) return false; // object references are not restored from text
            if (ElementType(t) is Type e)
            {
                if (k != JsonValueKind.Array) return false;
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(e));
                foreach (var item in j.EnumerateArray())
                    list.Add(TryRead(item, e, null, out object r) ? r : e.IsValueType ? Activator.CreateInstance(e) : null);
                if (t.IsArray) { var a = Array.CreateInstance(e, list.Count); list.CopyTo(a, 0); result = a; }
                else result = list;
                return true;
            }
            if (k != JsonValueKind.Object) return false;
            result = current ?? Activator.CreateInstance(t, true);
            ReadObject(j, result);
            return true;
        }
    }
}
