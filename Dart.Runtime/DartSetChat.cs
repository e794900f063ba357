/*
 * Keeps an in-memory, lock-guarded chat log for a set and sends locally typed lines out through
 * DartNet.Notify. AddIncoming cleans each line and appends it, trimming the log to the newest 250
 * entries. Send echoes a message locally before encoding and sending it. Every change bumps
 * Version and raises OnChanged, so a UI can re-read the log through Snapshot.
 */
using System;
using System.Collections.Generic;

namespace Dart.Runtime
{
    // Set chat log for DART rooms.
    public static class DartSetChat
    {
        public struct Entry
        {
            public string Who;
            public string Text;
            /// <summary>
            /// Time.unscaledTime at the moment AddIncoming created the entry; Local is true for
            /// lines added by Send.
            /// </summary>
            public float  T;
            public bool   Local;
        }

        private static readonly List<Entry> s_log = new List<Entry>(64);
        private static readonly object s_lock = new object();
        private const int MaxEntries = 250;

        public static event Action OnChanged;
        public static int Version { get; private set; }

        public static List<Entry> Snapshot()
        {
            // Returns a copy taken under the lock, so callers can iterate it without holding the
            // lock and without seeing later changes.
            lock (s_lock) return new List<Entry>(s_log);
        }

        public static void Clear()
        {
            lock (s_lock) s_log.Clear();
            Bump();
        }

        public static void AddIncoming(string who, string text, bool local = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Strip emoji the UI can't render.
            var e = new Entry {
                Who  = StripEmoji(who ?? ""),
                Text = StripEmoji(text),
                T    = UnityEngine.Time.unscaledTime,
                Local = local
            };
            lock (s_lock)
            {
                s_log.Add(e);
                // When the 251st entry arrives, RemoveRange(0, 1) drops the oldest entry and keeps
                // the newest 250 in order.
                if (s_log.Count > MaxEntries) s_log.RemoveRange(0, s_log.Count - MaxEntries);
            }
            Bump();
        }

        // Strip Unicode emoji + dingbats + variation selectors (UI can't render these).
        public static string StripEmoji(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Surrogate pair (emoji U+1F000+) — drop both halves.
                if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                { i++; continue; }
                // Only characters not consumed by the surrogate check reach here, so a lone
                // surrogate is kept unless it falls in a range below.
                int cp = c;
                if (cp >= 0x2300 && cp <= 0x23FF) continue; // Misc Technical
                if (cp >= 0x2600 && cp <= 0x26FF) continue; // Misc Symbols
                if (cp >= 0x2700 && cp <= 0x27BF) continue; // Dingbats
                if (cp >= 0x2460 && cp <= 0x24FF) continue; // Enclosed Alphanumerics (①②)
                if (cp >= 0x25A0 && cp <= 0x25FF) continue; // Geometric Shapes
                if (cp >= 0x2B00 && cp <= 0x2BFF) continue; // Misc Symbols and Arrows (⭐ etc.)
                if (cp == 0xFE0F || cp == 0x200D) continue; // VS16 / ZWJ
                sb.Append(c);
            }
            // Example: "gg ⭐ wp" loses the star (U+2B50) to become "gg  wp", and the collapse
            // below turns it into "gg wp".
            var outS = sb.ToString();
            // Collapse leftover double-spaces from emoji removal
            while (outS.Contains("  ")) outS = outS.Replace("  ", " ");
            return outS.Trim();
        }

        // Local send: append + ask host to broadcast.
        public static void Send(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            var msg = text.Trim();
            AddIncoming("you", msg, local: true);
            // Example: "a|b c" is sent as msg=a/b_c, while the local echo above keeps the original
            // text.
            var encoded = msg.Replace("|", "/").Replace("\r", "").Replace("\n", " ").Replace(' ', '_');
            DartNet.Notify("SET_CHAT_SEND msg=" + encoded);
        }

        private static void Bump()
        {
            Version++;
            // An exception thrown by a subscriber is swallowed, so Clear, AddIncoming and Send
            // never fail because of a listener.
            try { OnChanged?.Invoke(); } catch { }
        }
    }
}
