// Stand-in for UnityEngine's JsonUtility (and [SerializeField]): Unity's serialization rules over
// System.Text.Json's reader/writer. Serialized: public instance fields and [SerializeField] ones (not
// [NonSerialized], readonly or const) of primitive, string, enum (as its number), UnityEngine value
// types, [Serializable] classes/structs, and arrays/List<T> of those. Properties, dictionaries and
// UnityEngine.Object references are skipped. As in Unity, a null string is written "", a null list [],
// a null [Serializable] object as a default one (10 levels deep at most); unknown keys are ignored on read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
#pragma warning disable SYSLIB0050 // Unity's rules are the [Serializable]/[NonSerialized] flags

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            if (!IsObjectType(obj.GetType()) && !(obj is Object)) throw new ArgumentException("JsonUtility.ToJson does not support engine types or primitives at the root.");
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj, obj.GetType(), 0);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, target, type);
            return target;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            FromJsonOverwrite(json, objectToOverwrite, objectToOverwrite.GetType());
        }
        static void FromJsonOverwrite(string json, object target, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                ReadInto(doc.RootElement, target, type);
            }
        }

        // ---- which fields and types Unity serializes ----
        static bool IsObjectType(Type t) => !t.IsPrimitive && t != typeof(string) && !t.IsEnum && !typeof(IEnumerable).IsAssignableFrom(t);
        static bool IsSerializableComposite(Type t) =>
            (t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsPrimitive && !t.IsEnum && t != typeof(string) && !typeof(IEnumerable).IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericTypeDefinition
            || t.IsValueType && t.Namespace == "UnityEngine" && !t.IsPrimitive && !t.IsEnum;
        static bool IsLeaf(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);
        static Type ElementType(Type t) => t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        static bool IsSupported(Type t, bool allowList = true)
        {
            if (IsLeaf(t)) return true;
            Type e = ElementType(t);
            if (e != null) return allowList && IsSupported(e, false);
            return !typeof(Object).IsAssignableFrom(t) && IsSerializableComposite(t);
        }
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (Type c = t; c != null && c != typeof(object) && c != typeof(Object) && c != typeof(ValueType); c = c.BaseType) chain.Insert(0, c);
            foreach (Type c in chain)
                foreach (FieldInfo f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    // Backing fields of auto-properties are skipped here even when they carry
                    // [field: SerializeField]. This differs from Unity, whose serializer writes
                    // and reads such a field under its backing-field name,
                    // "<Name>k__BackingField".
                    if (f.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false)) continue;
                    if (IsSupported(f.FieldType)) yield return f;
                }
        }

        // ---- writing ----
        static void WriteObject(Utf8JsonWriter w, object obj, Type type, int depth)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in Fields(type))
            {
                if (depth >= 10 && !IsLeaf(f.FieldType) && ElementType(f.FieldType) == null) continue;
                w.WritePropertyName(f.Name);
                WriteValue(w, obj != null ? f.GetValue(obj) : null, f.FieldType, depth);
            }
            w.WriteEndObject();
        }
        static void WriteValue(Utf8JsonWriter w, object value, Type type, int depth)
        {
            if (type == typeof(string)) { w.WriteStringValue((string)value ?? ""); return; }
            if (type == typeof(bool)) { w.WriteBooleanValue((bool)value); return; }
            if (type == typeof(char)) { w.WriteNumberValue((char)value); return; }
            if (type.IsEnum) { w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            if (type == typeof(float) || type == typeof(double))
            {
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsNaN(d) || double.IsInfinity(d)) w.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
                else if (type == typeof(float)) w.WriteRawValue(((float)value).ToString("R", CultureInfo.InvariantCulture));
                else w.WriteNumberValue(d);
                return;
            }
            if (type == typeof(ulong)) { w.WriteNumberValue((ulong)value); return; }
            if (type == typeof(decimal)) { w.WriteNumberValue((decimal)value); return; }
            if (type.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            Type e = ElementType(type);
            if (e != null)
            {
                w.WriteStartArray();
                if (value is IEnumerable items) foreach (object item in items) WriteValue(w, item, e, depth + 1);
                w.WriteEndArray();
                return;
            }
            if (value == null && !type.IsAbstract) { try { value = Activator.CreateInstance(type, true); } catch (MissingMethodException) { } }
            WriteObject(w, value, type, depth + 1);
        }

        // ---- reading ----
        static void ReadInto(JsonElement json, object target, Type type)
        {
            foreach (FieldInfo f in Fields(type))
            {
                if (!json.TryGetProperty(f.Name, out JsonElement v)) continue;
                if (TryRead(v, f.FieldType, f.GetValue(target), out object value)) f.SetValue(target, value);
            }
        }
        static bool TryRead(JsonElement v, Type type, object existing, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) { if (v.ValueKind != JsonValueKind.String) return false; value = v.GetString(); return true; }
                if (type == typeof(bool)) { if (v.ValueKind != JsonValueKind.True && v.ValueKind != JsonValueKind.False) return false; value = v.GetBoolean(); return true; }
                if (type == typeof(float) || type == typeof(double))
                {
                    double d;
                    if (v.ValueKind == JsonValueKind.Number) d = v.GetDouble();
                    else if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { }
                    else return false;
                    value = type == typeof(float) ? (object)(float)d : d; return true;
                }
                if (type.IsEnum || type.IsPrimitive || type == typeof(decimal))
                {
                    if (v.ValueKind != JsonValueKind.Number) return false;
                    Type num = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
                    object n = v.TryGetInt64(out long l) ? Convert.ChangeType(l, num, CultureInfo.InvariantCulture) : Convert.ChangeType(Math.Truncate(v.GetDouble()), num, CultureInfo.InvariantCulture);
                    value = type.IsEnum ? Enum.ToObject(type, n) : n; return true;
                }
                Type e = ElementType(type);
                if (e != null)
                {
                    if (v.ValueKind != JsonValueKind.Array) return false;
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(e));
                    foreach (JsonElement item in v.EnumerateArray())
                        list.Add(TryRead(item, e, null, out object x) ? x : Default(e));
                    if (type.IsArray) { Array a = Array.CreateInstance(e, list.Count); list.CopyTo(a, 0); value = a; }
                    else value = list;
                    return true;
                }
                if (v.ValueKind != JsonValueKind.Object) return false;
                object obj = existing ?? Activator.CreateInstance(type, true);
                ReadInto(v, obj, type);
                value = obj; return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException) { return false; }
        }
        static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : t == typeof(string) ? "" : IsLeaf(t) ? null : Activator.CreateInstance(t, true);
    }
}
