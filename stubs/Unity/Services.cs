// Part of a stand-in for Unity's engine, written for IxraTia from what its code calls. It is not Unity.
// The log, saved preferences, JSON, resources beside the program, system facts, the screen and the cursor.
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
    /// <summary>The log: standard output, as a player started with -logFile - writes it.</summary>
    public static class Debug
    {
        private static readonly object gate = new object();

        public static void Log(object message) => Write(message?.ToString() ?? "Null");
        /// <summary>
        /// Warnings go to standard output like any other line, with no warning type or stack trace,
        /// unlike Unity, which marks each message with its LogType and hands it to
        /// Application.logMessageReceived.
        /// </summary>
        public static void LogWarning(object message) => Write(message?.ToString() ?? "Null");
        /// <summary>
        /// Errors are also written as plain lines to standard output, with no error type or stack
        /// trace, unlike Unity.
        /// </summary>
        public static void LogError(object message) => Write(message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Write(exception.ToString());
        /// <summary>
        /// The context object is ignored here; in Unity, the Editor uses it to highlight the object
        /// the exception belongs to.
        /// </summary>
        public static void LogException(Exception exception, Object context) => LogException(exception);

        private static void Write(string line)
        {
            lock (gate) Console.Out.WriteLine(line);
        }
    }

    /// <summary>Small saved settings, kept as JSON in persistentDataPath.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> values;
        private static string loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");

        private static Dictionary<string, string> Values
        {
            get
            {
                // Read again when the data folder changes, so tests that point it elsewhere start clean.
                if (values == null || loadedFrom != FilePath)
                {
                    loadedFrom = FilePath;
                    values = File.Exists(loadedFrom)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(loadedFrom)) ?? new Dictionary<string, string>()
                        : new Dictionary<string, string>();
                }
                return values;
            }
        }

        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && int.TryParse(v, out int i) ? i : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);

        /// <summary>Writes the settings to disk.</summary>
        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
    }


    /// <summary>JSON with Unity's rules: public and [SerializeField] fields, not properties; [Serializable] nested types, arrays and lists.</summary>
    public static class JsonUtility
    {
        /// <summary>The object's fields as JSON.</summary>
        public static string ToJson(object obj, bool prettyPrint = false)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint }))
                WriteObject(w, obj);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>A new object with the JSON's fields; fields it lacks keep their defaults.</summary>
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        /// <summary>A new object of the type with the JSON's fields.</summary>
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                object obj = New(type);
                ReadObject(doc.RootElement, obj);
                return obj;
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        private static object New(Type type) => type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true);

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly
                        && !f.IsDefined(typeof(NonSerializedAttribute)) && Serializable(f.FieldType))
                        yield return f;
        }

        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || typeof(Object).IsAssignableFrom(t)) return false;
            return t.IsDefined(typeof(SerializableAttribute)) || t.Namespace == "UnityEngine";
        }

        private static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (var f in Fields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType);
            }
            w.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter w, object v, Type t)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t == typeof(char)) w.WriteNumberValue((char)v);
            else if (t.IsPrimitive) w.WriteNumberValue(Convert.ToDecimal(v));
            else if (t.IsArray || v is IList)
            {
                Type e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (v != null) foreach (var item in (IList)v) WriteValue(w, item, e);
                w.WriteEndArray();
            }
            else WriteObject(w, v ?? New(t));
        }

        private static void ReadObject(JsonElement e, object obj)
        {
            if (e.ValueKind != JsonValueKind.Object) return;
            foreach (var f in Fields(obj.GetType()))
                if (e.TryGetProperty(f.Name, out JsonElement v))
                {
                    object current = f.GetValue(obj);
                    f.SetValue(obj, ReadValue(v, f.FieldType, current));
                }
        }

        private static object ReadValue(JsonElement e, Type t, object current)
        {
            if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : current;
            if (t == typeof(bool)) return e.ValueKind == JsonValueKind.True || (e.ValueKind == JsonValueKind.Number && e.GetDouble() != 0);
            if (t.IsEnum) return e.ValueKind == JsonValueKind.Number ? Enum.ToObject(t, e.GetInt64())
                : e.ValueKind == JsonValueKind.String && Enum.TryParse(t, e.GetString(), out object ev) ? ev : current;
            if (t.IsPrimitive) return e.ValueKind == JsonValueKind.Number ? Convert.ChangeType(e.GetDouble(), t, CultureInfo.InvariantCulture) : current;
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                if (e.ValueKind != JsonValueKind.Array) return current;
                Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = e.EnumerateArray().Select(x => ReadValue(x, et, et.IsValueType ? Activator.CreateInstance(et) : null)).ToList();
                if (t.IsArray)
                {
                    var arr = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    return arr;
                }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in items) list.Add(item);
                return list;
            }
            object obj = current ?? New(t);
            ReadObject(e, obj);
            return obj;
        }
    }

    /// <summary>A text file loaded from Resources: its text and its name.</summary>
    public class TextAsset : Object
    {
        public TextAsset(string text) => this.text = text;

        /// <summary>The file's text.</summary>
        public string text { get; }

        /// <summary>The file's bytes as text.</summary>
        public byte[] bytes => Encoding.UTF8.GetBytes(text);
    }

    /// <summary>Loads what src/Resources holds, from the Resources folder copied beside the program.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        private static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>The file at the path (without its extension) as the type, or null when it is missing.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(dir)) return null;
            string file = Directory.GetFiles(dir, Path.GetFileName(path) + ".*").Where(f => !f.EndsWith(".meta")).OrderBy(f => f).FirstOrDefault();
            return file == null ? null : LoadFile<T>(file);
        }

        /// <summary>Every file of the type in the folder.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir).Where(f => !f.EndsWith(".meta")).OrderBy(f => f, StringComparer.Ordinal)
                .Select(LoadFile<T>).Where(o => o != null).ToArray();
        }

        private static T LoadFile<T>(string file) where T : Object
        {
            string key = typeof(T).Name + ":" + file;
            if (cache.TryGetValue(key, out Object hit) && hit) return (T)hit;
            string name = Path.GetFileNameWithoutExtension(file);
            string ext = Path.GetExtension(file).ToLowerInvariant();
            Object o = null;
            // Every file other than .mat, .png or .prefab is read as text, and TextAsset.bytes
            // re-encodes that text as UTF-8, so a binary file does not come back byte for byte as
            // it does from Unity.
            if (typeof(T) == typeof(TextAsset) && ext != ".mat" && ext != ".png" && ext != ".prefab")
                o = new TextAsset(File.ReadAllText(file));
            else if (typeof(T) == typeof(Material) && ext == ".mat") o = new Material((Shader)null);
            else if (typeof(T) == typeof(Texture2D) && ext == ".png") o = new Texture2D(1, 1);
            else if ((typeof(T) == typeof(Object) || typeof(T) == typeof(GameObject)) && ext == ".prefab")
            {
                // The prefab becomes an inactive empty GameObject with no components or children;
                // Unity loads the object the prefab asset describes.
                var go = new GameObject(name);
                go.SetActive(false);
                o = go;
            }
            if (o == null) return null;
            o.name = name;
            cache[key] = o;
            return (T)o;
        }

        /// <summary>The engine's own font: a blank one here.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Only fonts are given, and each call makes a new blank one; Unity returns its
            // built-in asset of the requested type.
            if (typeof(T) != typeof(Font)) return null;
            return (T)(Object)new Font { name = path };
        }
    }

    /// <summary>Plain facts about the machine.</summary>
    public static class SystemInfo
    {
        /// <summary>What deviceUniqueIdentifier gives where there is none.</summary>
        public const string unsupportedIdentifier = "n/a";

        /// <summary>Unsupported here, so the game's own fallback runs.</summary>
        public static string deviceUniqueIdentifier => unsupportedIdentifier;

        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// This is the process architecture's name, unlike Unity, which reports the processor's
        /// model string.
        /// </summary>
        public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        /// <summary>
        /// This is the memory the .NET garbage collector considers available, in megabytes; Unity
        /// reports the machine's system memory.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

        /// <summary>No graphics device under -nographics; a plain one otherwise.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Environment.GetCommandLineArgs().Contains("-nographics") ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan;
    }

    /// <summary>How a phone's screen turns.</summary>
    public enum ScreenOrientation { LandscapeLeft, AutoRotation }

    /// <summary>A fixed-size screen.</summary>
    public static class Screen
    {
        public static int width => 1280;
        public static int height => 720;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; }
        public static bool autorotateToLandscapeRight { get; set; }
    }

    /// <summary>Whether the mouse pointer is locked.</summary>
    public enum CursorLockMode { None, Locked }

    /// <summary>The mouse pointer's lock and visibility, kept.</summary>
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
