// Stand-in for Unity's JsonUtility over System.Text.Json, written from the TalleNo client's callers,
// with the rules of Unity's serializer:
// - only fields: public instance fields (not readonly, not [NonSerialized]), of the class and its bases;
//   no properties, no dictionaries; unknown keys are ignored;
// - FromJson creates the object (constructor and field initializers run), then fills the keys present,
//   so a missing key keeps its initializer (e.g. `nickSet = true`, `t = -1f`) or 0/false/null;
// - null rule: a field of a nested [Serializable] class, or an array / List<T>, is never left null
//   (Unity's serializer has no null for them): missing or JSON null gives an empty instance / empty
//   array, unless an initializer already set one. The client tests such fields by their content
//   (`pkt.g != null && !string.IsNullOrEmpty(pkt.g.id)` "a guild with an empty id counts as not being
//   in a guild", `p.batch != null && p.batch.tried > 0`, `!r.attempted`, HasShow's empty id,
//   `_rank.me.rank > 0`, `mv.rows.Length == 0`), which is what this rule needs. Strings keep JSON
//   null as null ("널은 null로 오고") and are null when missing without an initializer;
// - enums are ints; numbers go into any numeric field (a fraction is cut toward zero for integers);
// - types without [Serializable] are not filled when nested (they stay as constructed);
// - ToJson writes the same fields: null strings as "", null nested objects as {} of defaults,
//   null arrays as [].
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;   // Unity's serialization depth limit

        /// <summary>Null for an empty text; ArgumentException for text that is not a JSON object.</summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                var obj = Activator.CreateInstance(typeof(T), true);
                Fill(obj, doc.RootElement, 0);
                return (T)obj;
            }
        }

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, obj.GetType(), 0);
            return sb.ToString();
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var seen = new HashSet<string>();
            var chain = new List<Type>();
            for (var b = t; b != null && b != typeof(object); b = b.BaseType) chain.Insert(0, b);
            foreach (var b in chain)
                foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && seen.Add(f.Name)) yield return f;
        }

        static bool IsSerializableClass(Type t) =>
            !t.IsPrimitive && !t.IsEnum && t != typeof(string) && !t.IsArray && t != typeof(decimal)
            && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(IDictionary).IsAssignableFrom(t)
            && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : IsList(t) ? t.GetGenericArguments()[0] : null;

        static bool Supported(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || IsSerializableClass(t)
            || ((t.IsArray && t.GetArrayRank() == 1 || IsList(t)) && ElementType(t) is Type e && ElementType(e) == null && Supported(e));

        static void Fill(object obj, JsonElement json, int depth)
        {
            foreach (var f in Fields(obj.GetType()))
            {
                if (!Supported(f.FieldType)) continue;
                bool present = json.TryGetProperty(f.Name, out var v);
                if (present && !(v.ValueKind == JsonValueKind.Null && (IsSerializableClass(f.FieldType) || ElementType(f.FieldType) != null)))
                {
                    if (TryRead(v, f.FieldType, f.GetValue(obj), depth, out var value)) f.SetValue(obj, value);
                }
                else if (f.GetValue(obj) == null && depth < MaxDepth)
                {
                    if (IsSerializableClass(f.FieldType)) f.SetValue(obj, New(f.FieldType, depth + 1));
                    else if (f.FieldType.IsArray) f.SetValue(obj, Array.CreateInstance(f.FieldType.GetElementType(), 0));
                    else if (IsList(f.FieldType)) f.SetValue(obj, Activator.CreateInstance(f.FieldType));
                }
            }
        }

        /// <summary>A fresh instance with its own nested objects and arrays made non-null.</summary>
        static object New(Type t, int depth)
        {
            var o = Activator.CreateInstance(t, true);
            using (var empty = JsonDocument.Parse("{}")) Fill(o, empty.RootElement, depth);
            return o;
        }

        static bool TryRead(JsonElement v, Type t, object current, int depth, out object value)
        {
            value = null;
            if (t == typeof(string))
            {
                switch (v.ValueKind)
                {
                    case JsonValueKind.String: value = v.GetString(); return true;
                    case JsonValueKind.Null: return true;
                    case JsonValueKind.Number:
                    case JsonValueKind.True:
                    case JsonValueKind.False: value = v.GetRawText(); return true;
                    default: return false;
                }
            }
            if (t == typeof(bool))
            {
                if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) { value = v.GetBoolean(); return true; }
                if (v.ValueKind == JsonValueKind.Number) { value = v.GetDouble() != 0; return true; }
                return false;
            }
            if (t.IsEnum || t.IsPrimitive)
            {
                if (v.ValueKind != JsonValueKind.Number) return false;
                var target = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                object n;
                if (target == typeof(float) || target == typeof(double))
                    n = Convert.ChangeType(v.GetDouble(), target, CultureInfo.InvariantCulture);
                else if (target == typeof(char)) n = (char)v.GetDouble();
                else
                {
                    decimal d = v.TryGetDecimal(out var dec) ? dec : (decimal)v.GetDouble();
                    try { n = Convert.ChangeType(decimal.Truncate(d), target, CultureInfo.InvariantCulture); }
                    catch (OverflowException) { return false; }
                }
                value = t.IsEnum ? Enum.ToObject(t, n) : n;
                return true;
            }
            if (IsSerializableClass(t))
            {
                if (v.ValueKind != JsonValueKind.Object || depth >= MaxDepth) return false;
                var o = current ?? Activator.CreateInstance(t, true);
                Fill(o, v, depth + 1);
                value = o;
                return true;
            }
            var et = ElementType(t);
            if (et != null)
            {
                if (v.ValueKind != JsonValueKind.Array) return false;
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et));
                foreach (var item in v.EnumerateArray())
                {
                    if (IsSerializableClass(et) && item.ValueKind == JsonValueKind.Null) { list.Add(New(et, depth + 1)); continue; }
                    list.Add(TryRead(item, et, null, depth + 1, out var x) ? x : et.IsValueType ? Activator.CreateInstance(et) : null);
                }
                if (!t.IsArray) { value = list; return true; }
                var arr = Array.CreateInstance(et, list.Count);
                list.CopyTo(arr, 0);
                value = arr;
                return true;
            }
            return false;
        }

        static void WriteObject(StringBuilder sb, object obj, Type t, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(t))
            {
                if (!Supported(f.FieldType) || (IsSerializableClass(f.FieldType) && depth >= MaxDepth)) continue;
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, f.Name);
                sb.Append(':');
                WriteValue(sb, obj == null ? null : f.GetValue(obj), f.FieldType, depth);
            }
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type t, int depth)
        {
            if (t == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (t == typeof(float)) { sb.Append(((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(double)) { sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(char)) { sb.Append((int)(char)v); return; }
            if (t.IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (IsSerializableClass(t)) { WriteObject(sb, v, t, depth + 1); return; }
            var et = ElementType(t);
            sb.Append('[');
            if (v != null)
            {
                bool first = true;
                foreach (var item in (IEnumerable)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteValue(sb, item, et, depth + 1);
                }
            }
            sb.Append(']');
        }

        static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        static void WriteString(StringBuilder sb, string s) { sb.Append(JsonSerializer.Serialize(s, Plain)); }
    }
}
