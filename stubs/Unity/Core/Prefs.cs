// Stand-in for UnityEngine's PlayerPrefs and JsonUtility (Unity engine), written from the game's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        public static string FilePath { get; set; }   // stand-in-only: JSON file the prefs persist in; null = memory only
        static Dictionary<string, object> data;
        static string loadedFrom;
        static Dictionary<string, object> Data
        {
            get
            {
                // Changing FilePath discards any values not yet saved and reloads from the new
                // file on the next access; Unity's PlayerPrefs has no such switch.
                if (data != null && loadedFrom == FilePath) return data;
                data = new Dictionary<string, object>(); loadedFrom = FilePath;
                if (FilePath != null && File.Exists(FilePath))
                {
                    try
                    {
                        // {"key": {"int": 1}} or {"key": {"string": "x"}}: the type survives the round trip
                        using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
                        foreach (var p in doc.RootElement.EnumerateObject())
                            foreach (var v in p.Value.EnumerateObject())
                                data[p.Name] = v.Name == "int" ? v.Value.GetInt32() : (object)v.Value.GetString();
                    }
                    catch (Exception e) { Debug.LogWarning("PlayerPrefs file unreadable: " + e.Message); }
                }
                return data;
            }
        }
        internal static void ResetMemory() { data = null; loadedFrom = null; }
        static T Get<T>(string key, T def) => Data.TryGetValue(key, out var v) && v is T t ? t : def;
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static void SetInt(string key, int value) => Data[key] = value;
        public static void SetString(string key, string value) => Data[key] = value ?? "";
        public static bool HasKey(string key) => Data.ContainsKey(key);
        public static void DeleteKey(string key) => Data.Remove(key);
        public static void Save()
        {
            // With FilePath null nothing is written and values last only for the process, unlike
            // Unity, which keeps them on the device and also saves them by itself when the
            // application quits; this stub never saves on its own, so only an explicit Save
            // reaches the file.
            if (FilePath == null) return;
            var dir = Path.GetDirectoryName(Path.GetFullPath(FilePath));
            Directory.CreateDirectory(dir);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Data.ToDictionary(kv => kv.Key, kv => new Dictionary<string, object> { [kv.Value is int ? "int" : "string"] = kv.Value })));
            File.Move(tmp, FilePath, true);
        }
    }

    public static class JsonUtility
    {
        static IEnumerable<FieldInfo> Fields(Type t) =>
            (t.BaseType != null && t.BaseType != typeof(object) && t.BaseType != typeof(ValueType) ? Fields(t.BaseType) : Enumerable.Empty<FieldInfo>())
            .Concat(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType)));
        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsGenericType || t.IsInterface || t.IsAbstract && !t.IsSealed) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || t.Namespace == "UnityEngine" && t.IsValueType;
        }

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })) WriteObj(w, obj);
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        static void WriteObj(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (var f in Fields(obj.GetType())) { w.WritePropertyName(f.Name); WriteVal(w, f.GetValue(obj), f.FieldType); }
            w.WriteEndObject();
        }
        static void WriteVal(Utf8JsonWriter w, object v, Type t)
        {
            switch (v)
            {
                case string s: w.WriteStringValue(s); return;
                case bool b: w.WriteBooleanValue(b); return;
                case float f: w.WriteNumberValue(f); return;
                case double d: w.WriteNumberValue(d); return;
                case Enum e: w.WriteNumberValue(Convert.ToInt64(e)); return;
            }
            if (v == null)
            {
                if (t == typeof(string)) w.WriteStringValue("");
                else if (t.IsArray || typeof(IList).IsAssignableFrom(t)) { w.WriteStartArray(); w.WriteEndArray(); }
                else { w.WriteStartObject(); foreach (var f in Fields(t)) { w.WritePropertyName(f.Name); WriteVal(w, Default(f.FieldType), f.FieldType); } w.WriteEndObject(); }
                return;
            }
            if (v.GetType().IsPrimitive) { w.WriteRawValue(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (v is IList list) { var et = Elem(t); w.WriteStartArray(); foreach (var x in list) WriteVal(w, x, et); w.WriteEndArray(); return; }
            WriteObj(w, v);
        }
        static Type Elem(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
        static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : null;

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return Default(type);
            // No check stops MonoBehaviour or ScriptableObject types here, unlike Unity, whose
            // FromJson throws for them and needs FromJsonOverwrite on an existing instance
            // instead.
            var obj = Activator.CreateInstance(type, true);
            Overwrite(json, obj, type);
            return obj;
        }
        static void Overwrite(string json, object obj, Type type)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                Fill(doc.RootElement, obj, type);
            }
        }
        static void Fill(JsonElement e, object obj, Type type)
        {
            foreach (var f in Fields(type))
                if (e.TryGetProperty(f.Name, out var v)) { var cur = f.GetValue(obj); f.SetValue(obj, Read(v, f.FieldType, cur)); }
        }
        static object Read(JsonElement v, Type t, object current)
        {
            try
            {
                if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? null : v.GetRawText();
                if (t == typeof(bool)) return v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0;
                if (t.IsEnum) return Enum.ToObject(t, v.GetInt64());
                if (t.IsPrimitive)
                {
                    if (v.ValueKind == JsonValueKind.Null) return current;
                    if (t == typeof(float) || t == typeof(double)) return Convert.ChangeType(v.GetDouble(), t, CultureInfo.InvariantCulture);
                    return Convert.ChangeType(v.TryGetInt64(out var n) ? n : (long)Math.Truncate(v.GetDouble()), t, CultureInfo.InvariantCulture);
                }
                if (t.IsArray || typeof(IList).IsAssignableFrom(t))
                {
                    var et = Elem(t);
                    var items = v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(x => Read(x, et, Default(et))).ToList() : new List<object>();
                    if (t.IsArray) { var a = Array.CreateInstance(et, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                    var l = (IList)Activator.CreateInstance(t); foreach (var x in items) l.Add(x); return l;
                }
                if (v.ValueKind != JsonValueKind.Object) return current ?? Default(t) ?? Activator.CreateInstance(t, true);
                var o = current ?? Activator.CreateInstance(t, true);
                Fill(v, o, t);
                return o;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException || ex is OverflowException) { throw new ArgumentException("JSON value does not fit field type " + t.Name, ex); }
        }
    }
}
