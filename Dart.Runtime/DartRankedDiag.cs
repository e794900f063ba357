/*
 * Once a second, reads the local player's ranked rating, league and peak from the game's rating
 * manager and runs two independent jobs. Poll rewrites the rating stored on the local player in
 * the current match room whenever it disagrees with the manager. On the test realm it also logs
 * each rating or league change with a tag. ReportRanked sends the player's own rating to the
 * backend through DartNet.Notify, then the ratings of other players in a rated room, caching what
 * was sent so unchanged values are not resent. Both use int.MinValue to mean "not read yet" or
 * "unavailable".
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Dart.Runtime
{
    internal sealed class DartRankedDiag : MonoBehaviour
    {
        float _next;
        bool _loggedBoot;
        /// <summary>
        /// The rating and league from the previous Poll; int.MinValue means there is no baseline
        /// yet, so the first Poll records one without logging.
        /// </summary>
        int _lastRating = int.MinValue;
        int _lastLeague = int.MinValue;
        /// <summary>
        /// Room rating last seen while a stage was loaded, shown in change logs as the rating that
        /// was posted for the race.
        /// </summary>
        int _inRaceRoomRating = int.MinValue;
        /// <summary>
        /// Starts far in the past so the first repair on the test realm is logged at once.
        /// </summary>
        float _lastRepairLogAt = -999f;

        // Rating reporting to the backend. Throttled.
        int _repGen = -1;
        /// <summary>
        /// Last self values reported; a change in any of them triggers a resend.
        /// </summary>
        int _repRating = int.MinValue;
        int _repLeague = int.MinValue;
        int _repPeak = int.MinValue;
        /// <summary>
        /// Zero at first, so the first ReportRanked always sends the self line.
        /// </summary>
        float _repNextPeriodic;
        /// <summary>
        /// Name of the room the peer cache belongs to; null when not in a room.
        /// </summary>
        string _repRoom;
        /// <summary>
        /// Maps a peer id to the last rating sent for it, so only new or changed ratings go out.
        /// </summary>
        readonly Dictionary<string, int> _repPeers = new Dictionary<string, int>();

        void Update()
        {
            // Unscaled time keeps the once-per-second cadence even when the game's time scale is
            // changed or zero. Each job has its own try, so a failure in Poll still lets reporting
            // run.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            try { Poll(); } catch { }
            try { ReportRanked(); } catch { }
        }

        static string Enc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string v;
            try { v = Uri.EscapeDataString(s); } catch { v = s; }
            // Escapes for transport, then turns underscores into %5F so that '_' can stand for a
            // space, as in the fallback when escaping throws; e.g. "a b_c" becomes "a%20b%5Fc".
            return v.Replace("_", "%5F").Replace(' ', '_');
        }

        // SELF: per-session only — send after (re)auth, and on any change OR every 5 min.
        // PEERS: only players currently IN THE SAME Stellar room — sent whenever any seen
        // peer's rating changes or after a re-auth. Never a global sweep of everyone online.
        void ReportRanked()
        {
            // Nothing is reported without a backend connection, and the null checks stop quietly
            // while the game's managers are not yet built.
            if (!DartNet.AnyConnected) return;
            var gm = GameManager.Instance;
            if (gm == null) return;
            var om = gm.OnlineManager;
            if (om == null) return;
            var orm = om.OnlineRatingManager;
            if (orm == null) return;

            int rating = orm.RankedRating, league = orm.RankedLeagueIndex, peak = orm.HighestRankedRating;
            int gen = DartNet.ConnectGeneration;
            float now = Time.unscaledTime;
            bool genChanged = gen != _repGen;

            // A reconnect, any changed value or the five-minute timer each send the self line, and
            // all trackers are then reset together.
            if (genChanged || rating != _repRating || league != _repLeague || peak != _repPeak || now >= _repNextPeriodic)
            {
                string nm = "";
                try { nm = Steamworks.SteamFriends.GetPersonaName(); } catch { }
                DartNet.Notify("RANKED self rating=" + rating + " league=" + league + " peak=" + peak + " name=" + Enc(nm));
                _repGen = gen;
                _repRating = rating; _repLeague = league; _repPeak = peak;
                _repNextPeriodic = now + 300f;
                // After a re-auth the peer cache is emptied, so the backend gets every peer again.
                if (genChanged) _repPeers.Clear();
            }

            // Peers: only while actually in a Stellar room.
            bool inRoom = false;
            try { inRoom = DartBridge.IsInPhotonRoom(); } catch { }
            if (!inRoom)
            {
                // Leaving a room forgets its peers, so they are resent if a room is entered again.
                if (_repRoom != null) { _repRoom = null; _repPeers.Clear(); }
                return;
            }
            OnlineLobbyType roomType;
            // Peers are reported only from rated lobbies; a failure reading the lobby type skips
            // peers for this tick.
            try { roomType = om.Properties.GetLobbyType(); } catch { return; }
            if (roomType != OnlineLobbyType.Rated) return;
            var sys = om.StellarSystem;
            if (sys == null) return;
            var client = sys.Client;
            if (client == null || client.CurrentRoom == null) return;
            string roomName = client.CurrentRoom.Name ?? "";
            if (roomName != _repRoom) { _repRoom = roomName; _repPeers.Clear(); }  // new room → resend everyone
            var local = client.LocalPlayer;
            int peersSent = 0;
            foreach (var kv in client.CurrentRoom.Players)
            {
                var pl = kv.Value;
                if (pl == null) continue;
                // The local player is already covered by the self line.
                if (local != null && pl.ActorNumber == local.ActorNumber) continue;
                int pr;
                string id;
                try
                {
                    pr = om.Properties.GetPlayerRating(pl);
                    id = PeerId(om, pl);
                }
                catch { continue; }
                // Players with a zero or negative rating, and those without a usable identity, are
                // skipped.
                if (pr <= 0 || id == null) continue;
                int prev;
                if (_repPeers.TryGetValue(id, out prev) && prev == pr) continue;
                _repPeers[id] = pr;
                DartNet.Notify("RANKED peer pid=" + id + " rating=" + pr + " name=" + Enc(pl.NickName ?? ""));
                // At most eight peers are sent per tick. Peers not sent stay out of the cache, so
                // later ticks pick them up; e.g. twelve peers go out as eight, then four a second
                // later.
                if (++peersSent >= 8) break;
            }
        }

        // "{type}:{user_id}" for a room player, built from the platform they are actually on.
        static string PeerId(OnlineManager om, Photon.Realtime.Player p)
        {
            string rawUID = "";
            // Both reads are guarded separately, so a failed user id read still leaves the
            // platform usable and the other way round. A failed user id read gives an empty id,
            // and a failed platform read gives undefined.
            try { rawUID = ((StellarOnlineProperties)om.Properties).GetPlayerPlatformUserID(p) ?? ""; } catch { }
            GamePlatform plat = GamePlatform.undefined;
            try { plat = ((StellarOnlineProperties)om.Properties).GetPlayerPlatform(p); } catch { }
            // A peer on real Steam / standalone reports its canonical 17-digit Steam64.
            if (rawUID.Length == 17 && rawUID.StartsWith("7656", StringComparison.Ordinal))
                return rawUID;
            // Any other id gets a platform type prefix; platforms without a type give null, and
            // that peer is not reported.
            string type;
            switch (plat)
            {
                case GamePlatform.playstation4_crossplay:
                case GamePlatform.playstationplus_crossplay:
                    type = "psn"; break;
                case GamePlatform.microsoft_xbox_crossplay:
                case GamePlatform.microsoft_xboxgame:
                    type = "xbox"; break;
                case GamePlatform.nintendo_switch:
                case GamePlatform.nintendo_switch_crossplay:
                    type = "switch"; break;
                case GamePlatform.epic_games_store:
                    type = "epic"; break;
                case GamePlatform.microsoft_store:
                    type = "msstore"; break;
                case GamePlatform.windows_pc:
                    type = "windows"; break;
                case GamePlatform.valve:
                    type = null; break; // Valve ID unknown; a device-local hex is not an identity
                default:
                    type = null; break; // unknown platform
            }
            if (type == null) return null;
            string localId = SafeId(rawUID);
            // Windows ids are never used directly, and an empty id also falls back to the
            // nickname; e.g. platform windows and nickname "Fast Car" give "windows:n:fast-car".
            if (localId.Length == 0 || type == "windows")
            {
                // no stable local id — namespace by the in-session nickname
                string nm = SafeId(p.NickName ?? "");
                if (nm.Length == 0) return null;
                return type + ":n:" + nm.ToLowerInvariant();
            }
            // e.g. a psn peer with id abc123 gives "psn:abc123".
            return type + ":" + localId;
        }

        /// <summary>
        /// Keeps letters, digits, '_', '-' and '.', turns spaces into '-', and writes any other
        /// char as '%' plus the hex of its low byte; e.g. "Ab c!" becomes "Ab-c%21". Output stops
        /// once it reaches 64 chars, though a final escape can take it to 66.
        /// </summary>
        static string SafeId(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length && sb.Length < 64; i++)
            {
                char c = s[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '_' || c == '-' || c == '.')
                    sb.Append(c);
                else if (c == ' ') sb.Append('-');
                else sb.Append('%').Append(((int)c & 0xff).ToString("X2"));
            }
            return sb.ToString();
        }

        void Poll()
        {
            var gm = GameManager.Instance;
            if (gm == null) return;
            var om = gm.OnlineManager;
            if (om == null) return;
            var orm = om.OnlineRatingManager;
            if (orm == null) return;

            int rating = orm.RankedRating;
            int league = orm.RankedLeagueIndex;
            int peak = orm.HighestRankedRating;
            bool dbg = DartBuildInfo.IsTestRealm; // verbose rating-change tracing on the test build only

            // Repair a mismatched room rating while in a match room.
            bool inRoom = false;
            try { inRoom = DartBridge.IsInPhotonRoom(); } catch { }
            int roomNow = inRoom ? ReadRoomRating(om) : int.MinValue;
            // The repair runs only when the player has a positive rating and the room value could
            // be read. The room copy is then overwritten with the manager's rating; e.g. room 1200
            // and manager 1350 make the room 1350.
            if (inRoom && rating > 0 && roomNow != int.MinValue && roomNow != rating)
            {
                try
                {
                    om.Properties.SetPlayerRating(rating);
                    // Repair logs appear only on the test realm and at most once every five
                    // seconds, while the repair itself runs on every tick that needs it.
                    if (dbg && Time.unscaledTime - _lastRepairLogAt > 5f)
                    {
                        _lastRepairLogAt = Time.unscaledTime;
                        Console.WriteLine("[DartRanked] REPAIR room rating " + roomNow + " -> " + rating + " (would have posted " + roomNow + ")");
                    }
                }
                catch { }
            }

            // Outside the test realm the baseline is still kept current, but nothing is logged.
            if (!dbg) { _lastRating = rating; _lastLeague = league; return; }

            bool loaded = false;
            try { loaded = DartBridge.IsStageLoaded(); } catch { }
            // Only room ratings seen during a loaded stage are kept, so the log shows what the
            // race used.
            if (loaded && roomNow != int.MinValue) _inRaceRoomRating = roomNow;

            if (!_loggedBoot)
            {
                _loggedBoot = true;
                Console.WriteLine("[DartRanked] boot rating=" + rating + " league=" + league + " peak=" + peak
                    + " saveLastKnown=" + ReadSaveLastKnown(gm) + " room=" + RoomStr(roomNow));
            }

            // League must ride along: a league change alone is logged too.
            if (_lastRating == int.MinValue) { _lastRating = rating; _lastLeague = league; return; }
            if (rating == _lastRating && league == _lastLeague) return;

            // DROP means the rating is below both the last value and the peak. It becomes
            // DROP(RESET-LIKE) at zero or under half the peak; e.g. last 1500, peak 1400, now 600,
            // which is under 700. A fall that stays at or above the peak, or a league-only change,
            // is tagged CHANGE.
            string tag;
            if (rating < _lastRating && rating < peak)
                tag = rating == 0 || rating < peak / 2 ? "DROP(RESET-LIKE)" : "DROP";
            else if (rating > _lastRating) tag = "GAIN";
            else tag = "CHANGE";

            Console.WriteLine("[DartRanked] " + tag + " rating " + _lastRating + " -> " + rating
                + " league " + _lastLeague + " -> " + league + " peak=" + peak
                + " postedRoomRating=" + RoomStr(_inRaceRoomRating) + " roomNow=" + RoomStr(roomNow)
                + " saveLastKnown=" + ReadSaveLastKnown(gm) + " inStage=" + loaded);
            _lastRating = rating;
            _lastLeague = league;
        }

        static string RoomStr(int v) { return v == int.MinValue ? "n/a" : v.ToString(); }

        /// <summary>
        /// Reads the rating the room holds for the local player. int.MinValue stands for any
        /// missing piece or failure, and Poll treats it as not being in a room.
        /// </summary>
        static int ReadRoomRating(OnlineManager om)
        {
            try
            {
                var ph = om.Properties;
                if (ph == null) return int.MinValue;
                var sys = om.StellarSystem;
                if (sys == null) return int.MinValue;
                var client = sys.Client;
                if (client == null || client.LocalPlayer == null) return int.MinValue;
                return ph.GetPlayerRating(client.LocalPlayer);
            }
            catch { return int.MinValue; }
        }

        // LastKnownRankedRating from the save data, for the log.
        static string ReadSaveLastKnown(GameManager gm)
        {
            try
            {
                var sm = gm.SaveManager;
                if (sm == null || sm.Data == null) return "n/a";
                // The field is looked up by name at run time; if the save type has no such public
                // field, the log shows n/a.
                var fi = sm.Data.GetType().GetField("LastKnownRankedRating", BindingFlags.Public | BindingFlags.Instance);
                return fi != null ? Convert.ToString(fi.GetValue(sm.Data)) : "n/a";
            }
            catch { return "n/a"; }
        }
    }
}
