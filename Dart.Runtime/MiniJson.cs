/*
 * Pulls single values out of JSON text by searching for a quoted key followed by a colon, not by
 * parsing the document. FindKey returns the position just after the colon. The getters then skip
 * whitespace and read a string, an integer, a brace-balanced object, or an array of objects. The
 * search covers the whole text, so the first matching key at any nesting depth wins. A missing key
 * or wrong value type yields "", the default, or an empty list. Objects come back as raw JSON
 * substrings that can be passed back into these same methods.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Dart.Runtime {
    internal static class MiniJson {
        public static string GetString(string json, string key) {
            var i = FindKey(json, key);
            if (i < 0) return "";
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t' || json[i] == '\n' || json[i] == '\r')) i++;
            if (i >= json.Length || json[i] != '"') return "";
            i++;
            var sb = new StringBuilder();
            while (i < json.Length) {
                char c = json[i++];
                if (c == '\\' && i < json.Length) {
                    char n = json[i++];
                    switch (n) {
                        case '"':  sb.Append('"');  break;
                        case '\\': sb.Append('\\'); break;
                        case '/':  sb.Append('/');  break;
                        case 'n':  sb.Append('\n'); break;
                        case 't':  sb.Append('\t'); break;
                        case 'r':  sb.Append('\r'); break;
                        case 'b':  sb.Append('\b'); break;
                        case 'f':  sb.Append('\f'); break;
                        case 'u':
                            if (i + 4 <= json.Length) {
                                int code;
                                if (int.TryParse(json.Substring(i, 4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out code))
                                    sb.Append((char)code);
                                i += 4;
                            }
                            break;
                        default: sb.Append(n); break;
                    }
                    continue;
                }
                if (c == '"') break;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only spaces and tabs are skipped before the number. Example: "n": -12, reads "-12" and
        /// returns -12. A bare sign, a value outside the int range, or a non-numeric value returns
        /// dflt. "3.5" stops at the dot and returns 3.
        /// </summary>
        public static int GetInt(string json, string key, int dflt = 0) {
            long v = GetLong(json, key, dflt);
            return v >= int.MinValue && v <= int.MaxValue ? (int)v : dflt;
        }

        /// <summary>
        /// GetInt for 64-bit values such as epoch milliseconds.
        /// </summary>
        public static long GetLong(string json, string key, long dflt = 0) {
            var i = FindKey(json, key);
            if (i < 0) return dflt;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
            int start = i;
            if (i < json.Length && (json[i] == '-' || json[i] == '+')) i++;
            while (i < json.Length && json[i] >= '0' && json[i] <= '9') i++;
            if (i == start) return dflt;
            long v;
            return long.TryParse(json.Substring(start, i - start), out v) ? v : dflt;
        }

        /// <summary>
        /// Counts brace depth, ignoring braces inside strings and the character after a backslash.
        /// Example: for key a in {"a":{"b":"}"}} it returns {"b":"}"}. If the braces never balance,
        /// the rest of the text is returned.
        /// </summary>
        public static string GetObject(string json, string key) {
            var i = FindKey(json, key);
            if (i < 0) return "";
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t' || json[i] == '\n' || json[i] == '\r')) i++;
            if (i >= json.Length || json[i] != '{') return "";
            int depth = 0, start = i;
            bool inString = false;
            for (; i < json.Length; i++) {
                char c = json[i];
                if (inString) {
                    if (c == '\\' && i + 1 < json.Length) i++;
                    else if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') { inString = true; continue; }
                if (c == '{') depth++;
                else if (c == '}') { depth--; if (depth == 0) { i++; break; } }
            }
            return json.Substring(start, i - start);
        }

        /// <summary>
        /// Between elements it skips whitespace and commas. Any character other than '{' is stepped
        /// over one at a time. Each object is cut out with the same brace counting as GetObject.
        /// Reading stops at ']' or the end of the text.
        /// </summary>
        public static List<string> GetObjectArray(string json, string key) {
            var result = new List<string>();
            var i = FindKey(json, key);
            if (i < 0) return result;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t' || json[i] == '\n' || json[i] == '\r')) i++;
            if (i >= json.Length || json[i] != '[') return result;
            i++;
            while (i < json.Length) {
                while (i < json.Length && (json[i] == ' ' || json[i] == '\t' || json[i] == '\n' || json[i] == '\r' || json[i] == ',')) i++;
                if (i >= json.Length || json[i] == ']') break;
                if (json[i] != '{') { i++; continue; }
                int depth = 0, start = i;
                bool inString = false;
                for (; i < json.Length; i++) {
                    char c = json[i];
                    if (inString) {
                        if (c == '\\' && i + 1 < json.Length) i++;
                        else if (c == '"') inString = false;
                        continue;
                    }
                    if (c == '"') { inString = true; continue; }
                    if (c == '{') depth++;
                    else if (c == '}') { depth--; if (depth == 0) { i++; break; } }
                }
                result.Add(json.Substring(start, i - start));
            }
            return result;
        }

        /// <summary>
        /// A match counts only if spaces or tabs and then a colon follow; otherwise the search
        /// resumes after it. Example: in {"x":"k","k":1}, the value "k" is passed over and the
        /// index after the second colon is returned. The key is matched as given, ordinally and
        /// without escaping.
        /// </summary>
        private static int FindKey(string json, string key) {
            string needle = "\"" + key + "\"";
            int from = 0;
            while (true) {
                int k = json.IndexOf(needle, from, StringComparison.Ordinal);
                if (k < 0) return -1;
                int i = k + needle.Length;
                while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
                if (i < json.Length && json[i] == ':') return i + 1;
                from = i;
            }
        }
    }
}
