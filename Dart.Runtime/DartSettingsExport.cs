/*
 * Turns the flat key/value map from DartSettings.ExportAll into JSON shaped as {"settings":{...}},
 * encodes it as UTF-8 and then base64, and reverses those steps on import before handing the
 * parsed map to DartSettings.ReplaceAll. Export can also put the blob on the system clipboard and
 * save it as a text file under the local application data folder. Parsing is a small hand-written
 * reader: ParseSettingsObject checks the outer shape, ParseObject reads key/value pairs,
 * ParseString decodes escapes, and CaptureBraced keeps nested objects as raw JSON text. The
 * helpers share one index passed by ref, and each moves it past what it consumed. A null at any
 * level rejects the whole blob.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Settings transfer as a text blob.
    /// Format: base64(UTF-8 JSON) of DartSettings snapshot only (flat key→value map).
    /// Uses a small built-in JSON reader/writer.
    /// Export: copy to clipboard + disk file. Import: caller passes the pasted blob.
    /// </summary>
    internal static class DartSettingsExport
    {
        /// <summary>
        /// Writes every value as a JSON string, with AppendString doing the escaping, and turns a
        /// null value into "". For example, the map {A:"1"} becomes {"settings":{"A":"1"}}, which
        /// is then base64-encoded from its UTF-8 bytes.
        /// </summary>
        public static string ExportToBase64()
        {
            // Build {"settings":{...flat keys...}}.
            // No other top-level sections.
            var sb = new StringBuilder(512);
            sb.Append('{');
            var all = DartSettings.ExportAll();
            sb.Append("\"settings\":{");
            // The flag puts a comma only between pairs, so an empty map still yields the valid
            // text {"settings":{}}.
            bool first = true;
            foreach (var kv in all)
            {
                if (!first) sb.Append(',');
                first = false;
                AppendString(sb, kv.Key);
                sb.Append(':');
                AppendString(sb, kv.Value ?? "");
            }
            // The first brace closes the settings object and the second closes the root object.
            sb.Append('}');
            sb.Append('}');
            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Returns the path of the written file. diskPath is assigned only after the directory
        /// exists, so an exception before that point returns "".
        /// </summary>
        public static string ExportToClipboardAndDisk()
        {
            string b64 = ExportToBase64();
            // A clipboard failure is swallowed so that the disk write below still runs.
            try { UnityEngine.GUIUtility.systemCopyBuffer = b64; } catch { }
            string diskPath = "";
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DART");
                Directory.CreateDirectory(dir);
                diskPath = Path.Combine(dir, "dart-settings-export.txt");
                // UTF8Encoding(false) writes no byte-order mark, so the file holds only the base64
                // characters and can be pasted back as is.
                var utf8NoBom = new UTF8Encoding(false);
                byte[] bytes = utf8NoBom.GetBytes(b64 ?? "");
                File.WriteAllBytes(diskPath, bytes);
            }
            catch (Exception ex) { Debug.LogWarning($"[DartExport] disk write failed: {ex.Message}"); }
            return diskPath;
        }

        /// <summary>
        /// Only copies a blob received from elsewhere to the clipboard; nothing is decoded or
        /// applied, and null or empty input is ignored.
        /// </summary>
        public static void OnExportFromBot(string b64)
        {
            if (string.IsNullOrEmpty(b64)) return;
            try { UnityEngine.GUIUtility.systemCopyBuffer = b64; } catch { }
            Debug.Log($"[DartExport] bot returned export ({b64.Length} chars) — copied to clipboard.");
        }

        /// <summary>
        /// Import a settings-only blob. Rejects non-JSON, non-{settings:...} shapes.
        /// </summary>
        public static bool ImportFromBase64(string b64)
        {
            if (string.IsNullOrEmpty(b64)) return false;
            string jsonStr;
            try
            {
                // Trim drops whitespace and newlines picked up when pasting. Invalid base64 throws
                // and is caught below, which returns false.
                byte[] bytes = Convert.FromBase64String(b64.Trim());
                jsonStr = Encoding.UTF8.GetString(bytes);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DartExport] decode failed: {ex.Message}");
                return false;
            }

            Dictionary<string, string> settings = ParseSettingsObject(jsonStr);
            // A missing or empty map counts as failure, so an empty settings object never reaches
            // ReplaceAll.
            if (settings == null || settings.Count == 0)
                return false;
            try { DartSettings.ReplaceAll(settings); }
            catch (Exception ex) { Debug.LogWarning($"[DartExport] apply failed: {ex.Message}"); return false; }
            return true;
        }

        /// <summary>
        /// Parse root JSON: must be an object containing a "settings" object whose values are strings.
        /// Nested objects under settings are captured as JSON text.
        /// </summary>
        private static Dictionary<string, string> ParseSettingsObject(string json)
        {
            // The root is read with the same ParseObject, so the "settings" value comes back
            // either as raw braced text from CaptureBraced or as a decoded string, and it is
            // parsed a second time here. The key is matched ignoring case, and text after the
            // root's closing brace is not examined.
            if (string.IsNullOrEmpty(json)) return null;
            int i = 0;
            SkipWs(json, ref i);
            // The index steps past '{' because ParseObject expects to start just inside the
            // opening brace.
            if (i >= json.Length || json[i] != '{') return null;
            i++;
            var root = ParseObject(json, ref i);
            if (root == null) return null;
            // Shape: { "settings": { ... } }
            if (!root.TryGetValue("settings", out string inner))
                return null; // not a {settings:...} shape
            int j = 0;
            SkipWs(inner, ref j);
            if (j >= inner.Length || inner[j] != '{') return null;
            j++;
            return ParseObject(inner, ref j);
        }

        /// <summary>Parses an object body after opening '{'. Values: string, or nested {…} captured as raw JSON.</summary>
        private static Dictionary<string, string> ParseObject(string s, ref int i)
        {
            // Keys are case-insensitive, so keys that differ only in case collapse into one, and
            // the later value wins through the indexer assignment.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            SkipWs(s, ref i);
            // An immediate '}' yields an empty dictionary rather than null.
            if (i < s.Length && s[i] == '}') { i++; return dict; }
            while (true)
            {
                SkipWs(s, ref i);
                // Only quoted keys are accepted; anything else ends the parse with null.
                if (i >= s.Length || s[i] != '"') return null;
                string key = ParseString(s, ref i);
                if (key == null) return null;
                SkipWs(s, ref i);
                if (i >= s.Length || s[i] != ':') return null;
                i++;
                SkipWs(s, ref i);
                string val;
                // Values must be strings or objects; numbers, booleans, arrays and null make the
                // whole parse fail.
                if (i < s.Length && s[i] == '"')
                    val = ParseString(s, ref i);
                else if (i < s.Length && s[i] == '{')
                    val = CaptureBraced(s, ref i);
                else
                    return null;
                if (val == null) return null;
                dict[key] = val;
                SkipWs(s, ref i);
                // After a comma the loop expects another quoted key, so a trailing comma before
                // '}' is rejected.
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == '}') { i++; return dict; }
                return null;
            }
        }

        /// <summary>Capture nested {...} as a JSON string (tracks quotes so braces inside strings are ignored).</summary>
        private static string CaptureBraced(string s, ref int i)
        {
            // Capture starts at the '{' itself, so the substring includes both outer braces. For
            // the input {"a":"}"}, the quoted brace is skipped while inStr is set, depth goes 1→0
            // only at the last brace, and all 9 characters are returned.
            int start = i;
            int depth = 0;
            bool inStr = false;
            while (i < s.Length)
            {
                char c = s[i];
                if (inStr)
                {
                    // A backslash inside a string skips the next character, so an escaped quote
                    // does not end the string.
                    if (c == '\\' && i + 1 < s.Length) { i++; }
                    else if (c == '"') inStr = false;
                }
                else
                {
                    if (c == '"') inStr = true;
                    else if (c == '{') depth++;
                    else if (c == '}')
                    {
                        depth--;
                        if (depth == 0)
                        {
                            i++;
                            return s.Substring(start, i - start);
                        }
                    }
                }
                i++;
            }
            // Running off the end with unbalanced braces or an open string returns null.
            return null;
        }

        private static string ParseString(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') return null;
            i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c == '\\' && i < s.Length)
                {
                    char e = s[i++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            // If the four characters are not valid hex, nothing is appended for
                            // the escape, and those characters are then read as ordinary text.
                            if (i + 4 <= s.Length && int.TryParse(s.Substring(i, 4),
                                    NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                            {
                                sb.Append((char)code);
                                i += 4;
                            }
                            break;
                        // Unknown escapes keep the escaped character itself, so \x yields x.
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            // Null means no closing quote was found.
            return null;
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length)
            {
                char c = s[i];
                // Only the four JSON whitespace characters are skipped.
                if (c != ' ' && c != '\t' && c != '\r' && c != '\n') break;
                i++;
            }
        }

        private static void AppendString(StringBuilder sb, string s)
        {
            sb.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("X4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
