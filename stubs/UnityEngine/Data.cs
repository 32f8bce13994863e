// Stand-in for the part of the Unity engine API that the game's scripts call.
// Storage and data: PlayerPrefs (a JSON file in Application.persistentDataPath), JsonUtility (Unity's field rules),
// Resources and TextAsset (text files under Resources/ beside the game), and UnityWebRequest handed on to HttpClient.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.json";
        static readonly object gate = new object();
        static Dictionary<string, object> prefs;
        static string file;

        internal static void ResetForHost() { lock (gate) { prefs = null; file = null; } }

        static Dictionary<string, object> Prefs()
        {
            if (prefs != null) return prefs;
            prefs = new Dictionary<string, object>();
            string dir = Application.persistentDataPath;
            file = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, FileName);
            if (file == null || !File.Exists(file)) return prefs;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                foreach (var group in doc.RootElement.EnumerateObject())
                    foreach (var p in group.Value.EnumerateObject())
                        prefs[p.Name] = group.Name switch
                        {
                            "int" => (object)p.Value.GetInt32(),
                            "float" => p.Value.GetSingle(),
                            _ => (object)(p.Value.GetString() ?? ""),
                        };
            }
            catch (Exception e) when (e is JsonException || e is IOException || e is InvalidOperationException || e is FormatException)
            {
                Debug.LogWarning("PlayerPrefs: could not read " + file + ": " + e.Message);
            }
            return prefs;
        }

        static void Write()
        {
            if (file == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var stream = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    w.WriteStartObject();
                    foreach (var kind in new[] { "int", "float", "string" })
                    {
                        w.WriteStartObject(kind);
                        foreach (var kv in prefs)
                        {
                            if (kv.Value is int i && kind == "int") w.WriteNumber(kv.Key, i);
                            else if (kv.Value is float f && kind == "float") { if (float.IsFinite(f)) w.WriteNumber(kv.Key, f); else w.WriteNumber(kv.Key, 0f); }
                            else if (kv.Value is string s && kind == "string") w.WriteString(kv.Key, s);
                        }
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                }
                string tmp = file + ".tmp";
                File.WriteAllBytes(tmp, stream.ToArray());
                File.Move(tmp, file, true);
            }
        }

        static void Set(string key, object value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate)
            {
                var p = Prefs();
                if (p.TryGetValue(key, out var old) && old.Equals(value)) return;
                p[key] = value;
                // Each change is written to the JSON file at once. Unity keeps changes in memory
                // until PlayerPrefs.Save or application quit. When persistentDataPath is empty, no
                // file is named and values last only for the running process.
                Write();
            }
        }
        static T Get<T>(string key, T defaultValue)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate) return Prefs().TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static bool HasKey(string key) { lock (gate) return key != null && Prefs().ContainsKey(key); }
        public static void DeleteKey(string key) { lock (gate) { if (key != null && Prefs().Remove(key)) Write(); } }
        public static void Save() { lock (gate) { Prefs(); Write(); } }
    }

    public static class JsonUtility
    {
        const int MaxDepth = 10;
        enum Kind { None, Int, Float, Double, Bool, String, Enum, UnityStruct, Rect, Class, Array, List }
        sealed class Shape { public Kind kind; public Type elem; public FieldInfo[] fields; }
        static readonly Dictionary<Type, Shape> shapes = new Dictionary<Type, Shape>();
        static readonly Assembly engine = typeof(Object).Assembly, core = typeof(object).Assembly;

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                Type t = obj.GetType();
                if (Of(t).kind == Kind.Class || t.IsSubclassOf(typeof(Object)) || IsPlainRecord(t)) WriteFields(w, obj, Fields(t), 0);
                else { w.WriteStartObject(); w.WriteEndObject(); }
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrEmpty(json)) return null;
            if (type.IsSubclassOf(typeof(Object)) || type == typeof(Object)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (type.IsPrimitive || type == typeof(string) || type.IsEnum || type.IsArray || type.IsAbstract) throw new ArgumentException("JSON must represent an object type.");
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                object target = Create(type);
                ReadFields(doc.RootElement, target, Fields(type), 0);
                return target;
            }
        }

        // A top-level object may be any class or struct (ToJson of a MonoBehaviour works in Unity); nested ones must be [Serializable].
        static bool IsPlainRecord(Type t) => !t.IsPrimitive && !t.IsEnum && t != typeof(string) && !t.IsArray && Of(t).kind != Kind.List && t.Assembly != core;

        static Shape Of(Type t)
        {
            lock (shapes)
            {
                if (shapes.TryGetValue(t, out var s)) return s;
                s = new Shape();
                shapes[t] = s;
                s.kind = Classify(t, out s.elem);
                return s;
            }
        }

        static Kind Classify(Type t, out Type elem)
        {
            elem = null;
            if (t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(sbyte) || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(char)) return Kind.Int;
            if (t == typeof(float)) return Kind.Float;
            if (t == typeof(double)) return Kind.Double;
            if (t == typeof(bool)) return Kind.Bool;
            if (t == typeof(string)) return Kind.String;
            if (t.IsEnum) return Kind.Enum;
            if (t == typeof(Rect)) return Kind.Rect;
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                if (t.IsArray && t.GetArrayRank() != 1) return Kind.None;
                var k = Classify(e, out _);
                if (k == Kind.None || k == Kind.Array || k == Kind.List) return Kind.None;
                elem = e;
                return t.IsArray ? Kind.Array : Kind.List;
            }
            if (t.IsValueType && t.Assembly == engine && !t.IsPrimitive) return Kind.UnityStruct;
            if (t.IsSubclassOf(typeof(Object)) || t.IsAbstract || t.IsInterface || t.IsPointer || t.ContainsGenericParameters) return Kind.None;
            if (t.Assembly == core || t.Assembly == engine || (t.Namespace ?? "").StartsWith("System")) return Kind.None;
            return t.IsDefined(typeof(SerializableAttribute), false) ? Kind.Class : Kind.None;
        }

        static FieldInfo[] Fields(Type t)
        {
            Shape s = Of(t);
            lock (shapes) if (s.fields != null) return s.fields;
            var list = new List<FieldInfo>();
            if (s.kind == Kind.UnityStruct)
            {
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance)) if (!f.IsInitOnly && Of(f.FieldType).kind != Kind.None) list.Add(f);
            }
            else
            {
                var chain = new List<Type>();
                for (Type c = t; c != null && c.Assembly != engine && c.Assembly != core; c = c.BaseType) chain.Insert(0, c);
                foreach (var c in chain)
                    foreach (var f in c.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsDefined(typeof(CompilerGeneratedAttribute), false)) continue;
                        if (!f.IsPublic && !HasSerializeField(f)) continue;
                        if (Of(f.FieldType).kind == Kind.None) continue;
                        list.Add(f);
                    }
            }
            var arr = list.ToArray();
            lock (shapes) s.fields = arr;
            return arr;
        }

        static bool HasSerializeField(FieldInfo f)
        {
            foreach (var a in f.GetCustomAttributes(true)) if (a.GetType().Name.StartsWith("SerializeField", StringComparison.Ordinal)) return true;
            return false;
        }

        static object Create(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        static void WriteFields(Utf8JsonWriter w, object obj, FieldInfo[] fields, int depth)
        {
            w.WriteStartObject();
            foreach (var f in fields)
            {
                if (depth >= MaxDepth && Of(f.FieldType).kind == Kind.Class) continue;
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t, int depth)
        {
            Shape s = Of(t);
            switch (s.kind)
            {
                case Kind.Int:
                    if (v is ulong u) w.WriteNumberValue(u); else w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture));
                    break;
                case Kind.Float: WriteReal(w, (float)v); break;
                case Kind.Double: WriteReal(w, (double)v); break;
                case Kind.Bool: w.WriteBooleanValue((bool)v); break;
                case Kind.String: w.WriteStringValue((string)v ?? ""); break;
                case Kind.Enum: w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); break;
                case Kind.Rect:
                    var r = (Rect)v;
                    w.WriteStartObject(); w.WritePropertyName("x"); WriteReal(w, r.x); w.WritePropertyName("y"); WriteReal(w, r.y);
                    w.WritePropertyName("width"); WriteReal(w, r.width); w.WritePropertyName("height"); WriteReal(w, r.height); w.WriteEndObject();
                    break;
                case Kind.UnityStruct:
                case Kind.Class:
                    WriteFields(w, v ?? Create(t), Fields(t), depth);
                    break;
                case Kind.Array:
                case Kind.List:
                    w.WriteStartArray();
                    if (v != null) foreach (var item in (IEnumerable)v) WriteValue(w, item, s.elem, depth);
                    w.WriteEndArray();
                    break;
            }
        }

        static void WriteReal(Utf8JsonWriter w, double d)
        {
            if (double.IsNaN(d)) w.WriteStringValue("NaN");
            else if (double.IsInfinity(d)) w.WriteStringValue(d > 0 ? "Infinity" : "-Infinity");
            else w.WriteNumberValue(d);
        }
        static void WriteReal(Utf8JsonWriter w, float f)
        {
            if (float.IsFinite(f)) w.WriteNumberValue(f); else WriteReal(w, (double)f);
        }

        static void ReadFields(JsonElement obj, object target, FieldInfo[] fields, int depth)
        {
            foreach (var f in fields)
                if (obj.TryGetProperty(f.Name, out var el) && TryRead(el, f.FieldType, f.GetValue(target), depth + 1, out var value))
                    f.SetValue(target, value);
        }

        static bool TryRead(JsonElement el, Type t, object current, int depth, out object value)
        {
            value = null;
            Shape s = Of(t);
            JsonValueKind k = el.ValueKind;
            switch (s.kind)
            {
                case Kind.Int:
                case Kind.Enum:
                    {
                        Type target = s.kind == Kind.Enum ? Enum.GetUnderlyingType(t) : t;
                        object n;
                        if (k == JsonValueKind.Number) n = el.TryGetInt64(out long l) ? l : (object)Math.Truncate(el.GetDouble());
                        else if (k == JsonValueKind.True || k == JsonValueKind.False) n = k == JsonValueKind.True ? 1L : 0L;
                        else if (k == JsonValueKind.String && s.kind == Kind.Enum && Enum.TryParse(t, el.GetString(), true, out var e)) { value = e; return true; }
                        else if (k == JsonValueKind.String && double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) n = Math.Truncate(d);
                        else return false;
                        try { value = Convert.ChangeType(n, target, CultureInfo.InvariantCulture); } catch (OverflowException) { return false; }
                        if (s.kind == Kind.Enum) value = Enum.ToObject(t, value);
                        return true;
                    }
                case Kind.Float:
                case Kind.Double:
                    {
                        double d;
                        if (k == JsonValueKind.Number) d = el.GetDouble();
                        else if (k == JsonValueKind.String && double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double p)) d = p;
                        else return false;
                        value = s.kind == Kind.Float ? (object)(float)d : d;
                        return true;
                    }
                case Kind.Bool:
                    if (k == JsonValueKind.True || k == JsonValueKind.False) value = k == JsonValueKind.True;
                    else if (k == JsonValueKind.Number) value = el.GetDouble() != 0;
                    else if (k == JsonValueKind.String && bool.TryParse(el.GetString(), out bool b)) value = b;
                    else return false;
                    return true;
                case Kind.String:
                    if (k == JsonValueKind.String) value = el.GetString();
                    else if (k == JsonValueKind.Number || k == JsonValueKind.True || k == JsonValueKind.False) value = el.GetRawText();
                    else return false;
                    return true;
                case Kind.Rect:
                    {
                        if (k != JsonValueKind.Object) return false;
                        Rect r = current is Rect c ? c : default;
                        value = new Rect(Real(el, "x", r.x), Real(el, "y", r.y), Real(el, "width", r.width), Real(el, "height", r.height));
                        return true;
                    }
                case Kind.UnityStruct:
                case Kind.Class:
                    if (k != JsonValueKind.Object || depth > MaxDepth + 1) return false;
                    value = current ?? Create(t);
                    ReadFields(el, value, Fields(t), depth);
                    return true;
                case Kind.Array:
                case Kind.List:
                    {
                        if (k != JsonValueKind.Array) return false;
                        var items = new List<object>();
                        foreach (var item in el.EnumerateArray())
                            items.Add(TryRead(item, s.elem, null, depth, out var v) ? v : Blank(s.elem));
                        if (s.kind == Kind.Array)
                        {
                            var arr = Array.CreateInstance(s.elem, items.Count);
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
                    }
            }
            return false;
        }

        static object Blank(Type t) => t == typeof(string) ? "" : Create(t);

        static float Real(JsonElement obj, string name, float fallback)
        {
            if (!obj.TryGetProperty(name, out var el)) return fallback;
            if (el.ValueKind == JsonValueKind.Number) return el.GetSingle();
            return el.ValueKind == JsonValueKind.String && float.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : fallback;
        }
    }

    public class TextAsset : Object
    {
        byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); name = ""; }
        public string text
        {
            get
            {
                int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(data, skip, data.Length - skip);
            }
        }
        public override string ToString() => text;
        internal static TextAsset FromFile(string path) => new TextAsset { data = File.ReadAllBytes(path), name = Path.GetFileNameWithoutExtension(path) };
    }

    public static class Resources
    {
        static readonly string[] textExtensions = { ".json", ".txt", ".csv", ".bytes", ".xml", ".yaml", ".html", ".htm", ".fnt" };

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            // Only TextAsset, or a type it can be assigned to such as Object, can be loaded here,
            // and any other type gives null. Unity's Resources.Load also loads prefabs, textures,
            // audio and other assets.
            if (systemTypeInstance == null || !systemTypeInstance.IsAssignableFrom(typeof(TextAsset))) return null;
            string file = FindText(path);
            return file == null ? null : TextAsset.FromFile(file);
        }
        /// <summary>
        /// This always returns an empty array, whereas Unity returns every asset of type T found
        /// under the path.
        /// </summary>
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];

        static string FindText(string path)
        {
            string rel = path.Replace('\\', '/').Trim('/');
            if (rel.Length == 0) return null;
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(rel) ?? "");
            string name = Path.GetFileName(rel);
            if (!Directory.Exists(dir)) return null;
            string best = null; int rank = int.MaxValue;
            var options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive, RecurseSubdirectories = false };
            foreach (var f in Directory.EnumerateFiles(dir, name + ".*", options))
            {
                if (!string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase)) continue;
                int i = Array.IndexOf(textExtensions, Path.GetExtension(f).ToLowerInvariant());
                if (i >= 0 && (i < rank || (i == rank && string.CompareOrdinal(f, best) < 0))) { best = f; rank = i; }
            }
            return best;
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? "" : Encoding.UTF8.GetString(bytes);
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }

    public sealed class UnityWebRequestAsyncOperation : IEnumerator
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }
        public bool isDone => webRequest.isDone;
        public object Current => null;
        /// <summary>
        /// In Unity this operation is an AsyncOperation that a coroutine waits on as a yield
        /// instruction. Here it is an IEnumerator whose MoveNext stays true, yielding null, until
        /// the request is done, and it offers no completed event or progress value.
        /// </summary>
        public bool MoveNext() => !isDone;
        public void Reset() { }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }
        static readonly HttpClient client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        Task<(long code, string reason, byte[] body)> task;
        CancellationTokenSource cancel;
        bool done;
        Result outcome = Result.InProgress;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method) { this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get { Poll(); return done; } }
        public Result result { get { Poll(); return outcome; } }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            task = Send(cancel.Token);
            return new UnityWebRequestAsyncOperation(this);
        }

        async Task<(long, string, byte[])> Send(CancellationToken token)
        {
            using var message = new HttpRequestMessage(new HttpMethod(method ?? "GET"), url);
            if (uploadHandler?.data != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
                if (uploadHandler.contentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
            }
            foreach (var h in headers)
                if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value) && message.Content != null)
                { message.Content.Headers.Remove(h.Key); message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value); }
            using var response = await client.SendAsync(message, token).ConfigureAwait(false);
            byte[] body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
            return ((long)response.StatusCode, response.ReasonPhrase, body);
        }

        void Poll()
        {
            if (done || task == null || !task.IsCompleted) return;
            done = true;
            if (task.IsCompletedSuccessfully)
            {
                var (code, reason, body) = task.Result;
                responseCode = code;
                if (downloadHandler != null) { downloadHandler.bytes = body; downloadHandler.isDone = true; }
                if (code >= 400) { outcome = Result.ProtocolError; error = "HTTP/1.1 " + code + " " + reason; }
                else outcome = Result.Success;
            }
            else
            {
                outcome = Result.ConnectionError;
                error = task.IsCanceled && cancel.IsCancellationRequested ? (aborted ? "Request aborted" : "Request timeout") : "Cannot connect to destination host";
            }
        }

        bool aborted;
        public void Abort() { if (task != null && !done) { aborted = true; cancel.Cancel(); } }
        public void Dispose() { Abort(); cancel?.Dispose(); }
    }
}
