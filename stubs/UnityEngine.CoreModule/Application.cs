// Stands in for Unity's Application, Debug (to stdout and the player's log), PlayerPrefs (a file in persistentDataPath), JsonUtility and QualitySettings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        /// <summary>
        /// dataPath is a Game_Data folder under the working directory, unlike a Unity player, which
        /// uses the folder named after its executable with _Data appended, beside the executable.
        /// </summary>
        internal static string s_DataPath = Path.Combine(Directory.GetCurrentDirectory(), "Game_Data");
        internal static string s_PersistentDataPath = Path.Combine(Directory.GetCurrentDirectory(), "persistent");
        internal static bool s_QuitRequested, s_QuitPending;
        internal static string s_ProductName = "";
        internal static TextWriter s_Log;
        // Worker threads log too: writing and reopening take turns.
        internal static readonly object s_LogLock = new object();

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public static event Action quitting;

        public static string dataPath => s_DataPath;
        public static string persistentDataPath { get { Directory.CreateDirectory(s_PersistentDataPath); return s_PersistentDataPath; } }
        public static string companyName => ""; // the host gives none: the persistent data folder is <local app data>/<product>
        public static string productName => s_ProductName;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        /// <summary>
        /// The URL is only printed to the console; Unity opens it, a web address in the default
        /// browser.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("[Application] OpenURL " + url);

        // wantsToQuit handlers may cancel; otherwise OnApplicationQuit runs at the end of the current frame (or now, between frames).
        public static void Quit()
        {
            if (s_QuitRequested) return;
            if (wantsToQuit != null)
                foreach (Func<bool> h in wantsToQuit.GetInvocationList())
                    if (!h()) return;
            s_QuitRequested = true;
            quitting?.Invoke();
            PlayerPrefs.Save();
            if (PlayerLoop.s_InFrame) s_QuitPending = true; else PlayerLoop.QuitNow();
        }

        // The player's log, Player.log in the persistent data folder; the one before it is kept as Player-prev.log.
        internal static void OpenLog()
        {
            lock (s_LogLock)
            {
                s_Log?.Dispose();
                string log = Path.Combine(persistentDataPath, "Player.log");
                if (File.Exists(log)) File.Copy(log, Path.Combine(persistentDataPath, "Player-prev.log"), true);
                s_Log = new StreamWriter(new FileStream(log, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
            }
        }

        internal static void Log(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
        internal static void Reset() { s_QuitRequested = s_QuitPending = false; }
    }

    public static class Debug
    {
        static void Write(LogType type, string prefix, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine(prefix + text);
            lock (Application.s_LogLock) Application.s_Log?.WriteLine(prefix + text);
            // Handlers get an empty stack trace in this stub, unlike Unity, which passes the call
            // stack of the logging call.
            Application.Log(text, "", type);
        }
        public static void Log(object message) => Write(LogType.Log, "", message);
        public static void LogWarning(object message) => Write(LogType.Warning, "Warning: ", message);
        public static void LogError(object message) => Write(LogType.Error, "Error: ", message);
        public static void LogException(Exception exception) => Write(LogType.Exception, "Exception: ", exception);
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_Values;
        static string s_File;

        static Dictionary<string, object> Values()
        {
            // Values live in a tab-separated text file in the persistent data folder, one line per
            // key with a type letter and escaped key and value, read once per folder; Unity keeps
            // them in a platform store such as the Windows registry.
            string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
            if (s_Values != null && s_File == file) return s_Values;
            s_File = file;
            s_Values = new Dictionary<string, object>();
            if (File.Exists(file))
                foreach (var line in File.ReadAllLines(file))
                {
                    var p = line.Split('\t');
                    if (p.Length != 3) continue;
                    string key = Uri.UnescapeDataString(p[1]);
                    if (p[0] == "i") s_Values[key] = int.Parse(p[2], CultureInfo.InvariantCulture);
                    else if (p[0] == "f") s_Values[key] = float.Parse(p[2], CultureInfo.InvariantCulture);
                    else s_Values[key] = Uri.UnescapeDataString(p[2]);
                }
            return s_Values;
        }

        public static bool HasKey(string key) => Values().ContainsKey(key);
        public static void DeleteKey(string key) => Values().Remove(key);
        public static int GetInt(string key, int defaultValue) => Values().TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetInt(string key, int value) => Values()[key] = value;
        public static float GetFloat(string key, float defaultValue) => Values().TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static void SetFloat(string key, float value) => Values()[key] = value;
        public static string GetString(string key, string defaultValue) => Values().TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetString(string key, string value) => Values()[key] = value;

        public static void Save()
        {
            if (s_Values == null) return;
            var sb = new StringBuilder();
            foreach (var kv in s_Values)
            {
                string type = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                string val = kv.Value is string s ? Uri.EscapeDataString(s) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                sb.Append(type).Append('\t').Append(Uri.EscapeDataString(kv.Key)).Append('\t').Append(val).Append('\n');
            }
            File.WriteAllText(s_File, sb.ToString());
        }

        internal static void Reset() { s_Values = null; s_File = null; }
    }

    // Unity's serializer rules: public fields and [SerializeField] private ones, of serializable types.
    public static class JsonUtility
    {
        public static string ToJson(object obj)
        {
            var sb = new StringBuilder();
            if (obj != null) Write(sb, obj);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object v)
        {
            switch (v)
            {
                // A null field value, list or object alike, is written as {}, whereas Unity writes
                // an empty list or an object holding default field values.
                case null: sb.Append("{}"); return;
                case string s:
                    sb.Append('"');
                    foreach (char c in s)
                        switch (c)
                        {
                            case '"': sb.Append("\\\""); break; case '\\': sb.Append("\\\\"); break;
                            case '\n': sb.Append("\\n"); break; case '\r': sb.Append("\\r"); break; case '\t': sb.Append("\\t"); break;
                            default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                        }
                    sb.Append('"'); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                case Enum e: sb.Append(Convert.ToInt64(e, CultureInfo.InvariantCulture)); return;
                case float f: sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); return;
                case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); return;
                case IConvertible n when v.GetType().IsPrimitive: sb.Append(n.ToString(CultureInfo.InvariantCulture)); return;
                case IList list:
                    sb.Append('[');
                    for (int i = 0; i < list.Count; i++) { if (i > 0) sb.Append(','); Write(sb, list[i]); }
                    sb.Append(']'); return;
            }
            sb.Append('{');
            bool first = true;
            foreach (var f in v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (f.IsNotSerialized || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true))) continue;
                var fv = f.GetValue(v);
                if (fv is Delegate || (fv != null && !Serializable(fv.GetType()))) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(f.Name).Append("\":");
                if (fv == null && typeof(string) == f.FieldType) sb.Append("\"\""); else Write(sb, fv);
            }
            sb.Append('}');
        }

        /// <summary>Sets the object's fields from JSON as ToJson writes it; fields the JSON lacks keep their values.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            int i = 0;
            Read(Parse(json, ref i), objectToOverwrite.GetType(), objectToOverwrite);
        }

        // A JSON value: a dictionary, a list, a string, a double, a bool or null.
        static object Parse(string s, ref int i)
        {
            while (char.IsWhiteSpace(s[i])) i++;
            char c = s[i];
            if (c == '{' || c == '[')
            {
                var dict = new Dictionary<string, object>();
                var list = new List<object>();
                for (i++; ; )
                {
                    while (char.IsWhiteSpace(s[i]) || s[i] == ',') i++;
                    if (s[i] == '}' || s[i] == ']') { i++; return c == '{' ? (object)dict : list; }
                    if (c == '[') { list.Add(Parse(s, ref i)); continue; }
                    string key = (string)Parse(s, ref i);
                    i = s.IndexOf(':', i) + 1;
                    dict[key] = Parse(s, ref i);
                }
            }
            if (c == '"')
            {
                var sb = new StringBuilder();
                for (i++; s[i] != '"'; i++)
                {
                    if (s[i] != '\\') { sb.Append(s[i]); continue; }
                    char e = s[++i];
                    if (e == 'u') { sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
                    else sb.Append(e == 'n' ? '\n' : e == 'r' ? '\r' : e == 't' ? '\t' : e);
                }
                i++;
                return sb.ToString();
            }
            int start = i;
            while (i < s.Length && ",}] \t\r\n".IndexOf(s[i]) < 0) i++;
            string word = s.Substring(start, i - start);
            return word == "true" ? true : word == "false" ? false : word == "null" ? null : (object)double.Parse(word, CultureInfo.InvariantCulture);
        }

        // The JSON value as a t; an object's fields are set on into, else on a new t.
        static object Read(object v, Type t, object into = null)
        {
            if (v is List<object> items)
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object item in items) list.Add(Read(item, t.GetGenericArguments()[0]));
                return list;
            }
            if (v is Dictionary<string, object> fields)
            {
                into = into ?? Activator.CreateInstance(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && fields.TryGetValue(f.Name, out object fv)) f.SetValue(into, Read(fv, f.FieldType));
                return into;
            }
            if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt64(v, CultureInfo.InvariantCulture));
            return v == null ? null : Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        static bool Serializable(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(IList).IsAssignableFrom(t)
            || t.IsDefined(typeof(SerializableAttribute), false) || t.Namespace == "UnityEngine";
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public enum ShadowQuality { Disable, HardOnly, All }
    public enum ShadowResolution { Low, Medium, High, VeryHigh }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }

    // The active quality level's values, held; nothing renders.
    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; } = 2;
        public static int pixelLightCount { get; set; } = 4;
        public static int globalTextureMipmapLimit { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.ForceEnable;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.VeryHigh;
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
        public static bool softParticles { get; set; } = true;
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static float lodBias { get; set; } = 2f;
        public static int maximumLODLevel { get; set; }
    }
}
