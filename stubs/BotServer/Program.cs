// Stand-in for the community bot server (a plain stand-in, not a rebuild of it). It serves the
// line protocol on TCP 127.0.0.1:27846 and the HTTP endpoints on http://127.0.0.1:8080 that the
// runtime uses with -local, keeps its state in memory and answers only from what clients sent and
// what is typed on its console (the community side: linking, region roles, admins, events and
// their results, badges, lines sent to a player; "help" lists the commands). Profile and leaderboard figures are counted from the
// sets played on it; elo/peak are the game's ranked rating as the client reports it (RANKED self).
// Options: --tcp <port> / BOT_TCP_PORT, --http <port> / BOT_HTTP_PORT, --files <dir> / BOT_FILES
// (folder holding mesh/, skin-template/ and badges/, default ./botfiles), --guild <name> / BOT_GUILD.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BotServer
{
    internal sealed class Account
    {
        public string Uid, Steam = "", Code, Name = "", RankedName = "", PrefRegion = "", Settings = "";
        public bool Linked, Admin, PrefAuto;
        public List<string> Regions = new List<string>();
        public int Elo, Peak, League, Wins, Losses, Streak, MapW, MapL, MapStreak;
        public List<Recent> Recent = new List<Recent>();
        public Dictionary<string, Rival> Rivals = new Dictionary<string, Rival>();
        public List<(string Key, string Name, string Url)> Badges = new List<(string, string, string)>();
        public string Badge = "";   // the selected one's key
        public string Display => Name.Length > 0 ? Name : RankedName.Length > 0 ? RankedName : Uid;
    }
    internal sealed class Recent { public Account Opp; public bool Won; public string Score; public long At; }
    internal sealed class Rival { public int Wins, Losses, MapW, MapL; }

    internal sealed class Session
    {
        public StreamWriter W;
        public Account Acc;
        public string Tag;
        public string RunId; public int RunMs;      // CHALLENGE_RUN, held until its CHALLENGE_ATTEMPT
        public void Send(string line)
        {
            try { W.WriteLine(line); } catch { }
            if (line != "PING") Bot.Log(Tag + " << " + Bot.Cut(line));
        }
    }

    internal sealed class Race { public bool AWon, Seconded; public Account Reporter; public string PromptId, AnsA, AnsB; }
    internal sealed class SetRec
    {
        public int Id, Target = 5, SA, SB;
        public Account A, B, Host, Claimer;
        public int ClaimMine, ClaimOpp;
        public List<string> Shared;
        public string PickA, PickB, Region = "", Method = "", RoomName, Room, RoomRegion = "", Map = "";
        public bool Locked;
        public SortedDictionary<int, Race> Races = new SortedDictionary<int, Race>();
        public Dictionary<string, string> Prompts = new Dictionary<string, string>();   // open prompt id -> its *_END verb
        public Account Opp(Account p) => p == A ? B : A;
        public int Of(Account p) => p == A ? SA : SB;
    }

    internal sealed class Challenge
    {
        public string Id, MapKey, Name, PayloadB64;
        public long CreatedAtMs, PublishedAt;
        public int Seq, Attempts, Completions;
        public Account Author;
        public bool Shared = true, Curated;
        public Dictionary<string, Run> Runs = new Dictionary<string, Run>();   // by uid
    }
    internal sealed class Run { public Account Who; public int Ms; public long At; public string Ghost; }

    internal sealed class Event
    {
        public int Id;
        public string Type, Name, Location, Url, Description;
        public long Start, End;
        public List<Placement> Results = new List<Placement>();
    }
    internal sealed class Placement { public Account Who; public int Place, Ep; }

    internal static partial class Bot
    {
        internal static readonly object L = new object();
        static readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();   // by uid
        static readonly List<Session> Sessions = new List<Session>();
        static readonly List<Account> Queue = new List<Account>();
        static readonly List<SetRec> Sets = new List<SetRec>();
        static readonly Dictionary<string, Challenge> Challenges = new Dictionary<string, Challenge>();
        static readonly Dictionary<string, Dictionary<string, int>> Votes = new Dictionary<string, Dictionary<string, int>>();
        static readonly List<Event> Events = new List<Event>();
        static readonly Random Rng = new Random();
        static string Guild, FilesDir;
        static int NextSession = 1, NextSet = 1, NextPrompt = 1, NextChal = 1;
        const int QuotaMax = 30;

        static int Main(string[] args)
        {
            int tcpPort = int.Parse(Arg(args, "--tcp", "BOT_TCP_PORT", "27846"));
            int httpPort = int.Parse(Arg(args, "--http", "BOT_HTTP_PORT", "8080"));
            FilesDir = Path.GetFullPath(Arg(args, "--files", "BOT_FILES", "botfiles"));
            Guild = Arg(args, "--guild", "BOT_GUILD", "Community");
            var tcp = new TcpListener(IPAddress.Loopback, tcpPort);
            tcp.Start();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
            http.Start();
            Log("bot stand-in: tcp 127.0.0.1:" + tcpPort + ", http http://127.0.0.1:" + httpPort + ", files " + FilesDir + " (type help)");
            new Thread(() => AcceptLoop(tcp)) { IsBackground = true }.Start();
            new Thread(() => HttpLoop(http)) { IsBackground = true }.Start();
            new Thread(PingLoop) { IsBackground = true }.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") return 0;
                lock (L)
                {
                    try { Command(line.Trim()); }
                    catch (Exception e) { Console.WriteLine("error: " + e.Message); }
                }
            }
            Thread.Sleep(Timeout.Infinite);   // stdin closed: keep serving
            return 0;
        }

        static string Arg(string[] args, string name, string env, string dflt)
        {
            for (int i = 0; i + 1 < args.Length; i++) if (args[i] == name) return args[i + 1];
            string e = Environment.GetEnvironmentVariable(env);
            return string.IsNullOrEmpty(e) ? dflt : e;
        }

        internal static void Log(string msg) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + msg);
        internal static string Cut(string s) => s.Length > 240 ? s.Substring(0, 240) + "…(" + s.Length + " chars)" : s;
        internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // One wire token: spaces as '_' (the runtime turns '_' back into spaces).
        static string Enc(string s) => (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace(' ', '_');
        // A '|'-separated field.
        static string Field(string s) => Enc(s).Replace('|', '/').Replace(';', ',');
        // A name in a '|'-separated line that the runtime shows as sent (QSTATUS match, LOBBY_OFFER): spaces kept.
        static string Plain(string s) => (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('|', '/');
        static string Dec(string s) => (s ?? "").Replace('_', ' ');
        static string Norm(string s) => Dec(s).Trim().ToLowerInvariant();

        static Dictionary<string, string> KV(string rest)
        {
            var d = new Dictionary<string, string>();
            foreach (var seg in rest.Split(' '))
            {
                int eq = seg.IndexOf('=');
                if (eq > 0) d[seg.Substring(0, eq)] = seg.Substring(eq + 1);
            }
            return d;
        }
        static string G(Dictionary<string, string> kv, string k) => kv.TryGetValue(k, out var v) ? v : "";
        static int I(Dictionary<string, string> kv, string k) => int.TryParse(G(kv, k), out int v) ? v : 0;

        // ---------------------------------------------------------------- TCP

        static void AcceptLoop(TcpListener tcp)
        {
            while (true)
            {
                var c = tcp.AcceptTcpClient();
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient c)
        {
            c.NoDelay = true;
            var stream = c.GetStream();
            var reader = new StreamReader(stream, new UTF8Encoding(false));
            var s = new Session { W = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" } };
            lock (L) { s.Tag = "#" + NextSession++; Sessions.Add(s); Log(s.Tag + " connected"); }
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    lock (L)
                    {
                        try { Handle(s, line); }
                        catch (Exception e) { Log(s.Tag + " handler error: " + e); }
                    }
            }
            catch (IOException) { }
            finally
            {
                lock (L)
                {
                    Sessions.Remove(s);
                    Log(s.Tag + " disconnected");
                    if (s.Acc != null && !Sessions.Any(o => o.Acc == s.Acc) && Queue.Remove(s.Acc)) QueueChanged();
                    Broadcast(OnlineLine());
                }
                c.Close();
            }
        }

        static void PingLoop()
        {
            while (true)
            {
                Thread.Sleep(20000);
                lock (L) foreach (var s in Sessions) s.Send("PING");
            }
        }

        static void To(Account a, string line) { foreach (var s in Sessions) if (s.Acc == a) s.Send(line); }
        static void Both(SetRec S, string line) { To(S.A, line); To(S.B, line); }
        static void Broadcast(string line) { foreach (var s in Sessions) if (s.Acc != null) s.Send(line); }

        static string OnlineLine() => "ONLINE " + Sessions.Where(s => s.Acc != null).Select(s => s.Acc).Distinct().Count();
        static string QGlobalLine() => "QGLOBAL " + Queue.Count + " " + Sets.Count;
        static string RolesLine(Account a) => "ROLES " + Guild + (a.Linked ? string.Concat(a.Regions.Select(r => "|" + r)) + (a.Admin ? "|Admin" : "") : "");
        static List<Account> Ladder() => Accounts.Values.Where(a => a.Linked).OrderByDescending(a => a.Elo)
            .ThenByDescending(a => a.Wins).ThenBy(a => a.Losses).ThenBy(a => a.Display, StringComparer.OrdinalIgnoreCase).ToList();
        static int RankOf(Account a) => a.Linked ? Ladder().IndexOf(a) + 1 : 0;
        static string ProfileLine(Account a) => "PROFILE rank=" + RankOf(a) + " elo=" + a.Elo + " peak=" + a.Peak + " wins=" + a.Wins
            + " losses=" + a.Losses + " matches=" + (a.Wins + a.Losses) + " streak=" + a.Streak;
        static string SetRoomsLine() => "SET_ROOMS " + string.Join(";", Sets.Where(S => S.Room != null).Select(S =>
            S.Room + "|" + (S.RoomRegion.Length > 0 && S.RoomRegion != "unknown" ? S.RoomRegion : Enc(S.Region)) + "|" + Field(S.A.Display) + "|"
            + Field(S.B.Display) + "|" + S.SA + "|" + S.SB + "|" + S.Target + "|ranked"));
        static string RegionLine(SetRec S) => S.Locked
            ? "SET_REGIONS state=locked region=" + Enc(S.Region) + " method=" + Enc(S.Method)
            : "SET_REGIONS state=picking shared=" + string.Join("|", S.Shared.Select(Field));
        static SetRec SetOf(Account a) => Sets.FirstOrDefault(S => S.A == a || S.B == a);
        static Rival RivalOf(Account a, Account b)
        {
            if (!a.Rivals.TryGetValue(b.Uid, out var r)) a.Rivals[b.Uid] = r = new Rival();
            return r;
        }
        // Head-to-head totals include the running set while it is live.
        static string ScoreLine(SetRec S)
        {
            var r = RivalOf(S.A, S.B);
            bool live = Sets.Contains(S);
            return "SET_SCORE n1=" + Enc(S.A.Display) + " n2=" + Enc(S.B.Display) + " s1=" + S.SA + " s2=" + S.SB + " target=" + S.Target
                + " map=" + Enc(S.Map) + " h1=" + r.Wins + " h2=" + r.Losses + " m1=" + (r.MapW + (live ? S.SA : 0)) + " m2=" + (r.MapL + (live ? S.SB : 0));
        }

        static Account NewAccount(string uid, string steam)
        {
            const string abc = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            string code;
            do code = new string(Enumerable.Range(0, 6).Select(_ => abc[Rng.Next(abc.Length)]).ToArray());
            while (Accounts.Values.Any(a => a.Code == code));
            var acc = new Account { Uid = uid ?? "code-" + code, Steam = steam, Code = code };
            Accounts[acc.Uid] = acc;
            return acc;
        }

        static void Greet(Session s)
        {
            var a = s.Acc;
            if (a.Linked)
            {
                s.Send("AUTOLINK_OK");
                s.Send("LINK_ACK " + a.Display + " uid=" + a.Uid);
                s.Send(RolesLine(a));
                s.Send(ProfileLine(a));
            }
            else
            {
                s.Send("AUTOLINK_NEEDED");
                s.Send("LINK_CODE " + a.Code);
            }
            s.Send(QGlobalLine());
            var S = SetOf(a);
            if (S != null) foreach (var l in MatchLines(S, a)) s.Send(l);
            else if (Queue.Contains(a)) s.Send(QueueLine(a));
            else { s.Send("QSTATUS idle"); s.Send("SET_REGIONS state=none"); }
            s.Send(SetRoomsLine());
        }

        static string QueueLine(Account a) => "QSTATUS queue " + (Queue.IndexOf(a) + 1) + " " + Queue.Count;

        static IEnumerable<string> MatchLines(SetRec S, Account p)
        {
            var o = S.Opp(p);
            yield return "QSTATUS match " + (o.Linked ? "1" : "0") + "|" + Plain(o.Display) + "|" + o.Steam;
            yield return "SET_INFO self=" + Enc(p.Display) + " opp=" + Enc(o.Display) + " target=" + S.Target + " self_s=" + S.Of(p) + " opp_s=" + S.Of(o);
            yield return RegionLine(S);
            if (S.Host != null) yield return S.Host == p ? "HOST_ROLE host" : "HOST_ROLE guest name=" + Enc(S.Host.Display);
            if (S.Room != null && S.Host != p) yield return "LOBBY_OFFER " + S.Room + "|" + Plain(S.Host.Display);
            yield return ScoreLine(S);
        }

        static void QueueChanged()
        {
            foreach (var q in Queue) To(q, QueueLine(q));
            Broadcast(QGlobalLine());
        }

        static void Link(Account a, string name)
        {
            a.Linked = true;
            if (name.Length > 0) a.Name = name;
            To(a, "AUTOLINK_OK");
            To(a, "LINK_ACK " + a.Display + " uid=" + a.Uid);
            To(a, RolesLine(a));
            To(a, ProfileLine(a));
        }

        static void Unlink(Account a)
        {
            a.Linked = false;
            To(a, "UNLINK_ACK");
            To(a, "LINK_CODE " + a.Code);
            if (Queue.Remove(a)) { To(a, "QSTATUS idle"); QueueChanged(); }
        }

        static void Handle(Session s, string line)
        {
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line : line.Substring(0, sp);
            string rest = sp < 0 ? "" : line.Substring(sp + 1);
            if (verb != "PONG") Log(s.Tag + " >> " + Cut(line));
            var kv = KV(rest);
            if (verb == "HELLO")
            {
                string steam = G(kv, "steam");
                if (steam.Length == 0) s.Acc = NewAccount(null, "");
                else if (!Accounts.TryGetValue(steam, out s.Acc)) s.Acc = NewAccount(steam, steam);
                s.Tag += " " + s.Acc.Uid;
                Greet(s);
                Broadcast(OnlineLine());
                return;
            }
            var a = s.Acc;
            if (a == null) return;
            var S = SetOf(a);
            string id = G(kv, "id");
            switch (verb)
            {
                case "PREFS":
                    a.PrefRegion = G(kv, "region") == "__none__" ? "" : Dec(G(kv, "region"));
                    a.PrefAuto = G(kv, "auto") == "1";
                    break;
                case "REFRESH_ROLES": s.Send(RolesLine(a)); break;
                case "UNLINK": Unlink(a); break;
                case "SETTINGS_EXPORT_REQUEST": s.Send("SETTINGS_EXPORT_RESULT b64=" + a.Settings); break;
                case "SETTINGS_IMPORT": a.Settings = G(kv, "b64"); break;
                case "RANKED":
                    if (!rest.StartsWith("self ")) break;
                    int elo = I(kv, "rating"), peak = I(kv, "peak");
                    try { a.RankedName = Uri.UnescapeDataString(Dec(G(kv, "name"))); } catch { }
                    a.League = I(kv, "league");
                    if (elo == a.Elo && peak == a.Peak) break;
                    a.Elo = elo; a.Peak = peak;
                    if (a.Linked) To(a, ProfileLine(a));
                    break;
                case "REQUEUE_REQUEST":   // a requeue offer accepted: back into the queue
                case "ENQUEUE":
                    if (!a.Linked) { s.Send("TOAST Link your account before queueing."); break; }
                    if (S != null || Queue.Contains(a)) break;
                    Queue.Add(a);
                    while (Queue.Count >= 2) StartSet(Queue[0], Queue[1]);
                    QueueChanged();
                    break;
                case "DEQUEUE":
                    if (!Queue.Remove(a)) break;
                    To(a, "QSTATUS idle");
                    QueueChanged();
                    break;
                case "REGION_PICK":
                    if (S == null || S.Locked) break;
                    string pick = G(kv, "choice") == "__none__" ? "" : Dec(G(kv, "choice"));
                    if (a == S.A) S.PickA = pick; else S.PickB = pick;
                    if (S.PickA != null && S.PickB != null) { ResolveLock(S); Both(S, RegionLine(S)); }
                    else s.Send("TOAST Waiting for " + S.Opp(a).Display + " to pick a region.");
                    break;
                case "SET_ACTION":
                    SetAction(s, a, S, G(kv, "action"));
                    break;
                case "SCORE_RESULT":
                    ScoreResult(a, kv);
                    break;
                case "PROMPT_RESPONSE":
                {
                    var P = Sets.FirstOrDefault(x => x.Prompts.ContainsKey(id));
                    if (P == null) break;
                    P.Prompts.Remove(id);
                    if (P.Claimer == null || a != P.Opp(P.Claimer)) break;
                    if (G(kv, "choice") == "0") EndSet(P, P.ClaimMine > P.ClaimOpp ? P.Claimer : a, P.Claimer == P.A ? P.ClaimMine : P.ClaimOpp, P.Claimer == P.A ? P.ClaimOpp : P.ClaimMine);
                    else { P.Claimer = null; Both(P, "TOAST Result disputed: play on, or Call Admin."); }
                    break;
                }
                case "AUTOPOINT_RESPONSE":
                {
                    var P = Sets.FirstOrDefault(x => x.Prompts.ContainsKey(id));
                    var r = P?.Races.Values.FirstOrDefault(x => x.PromptId == id);
                    if (r == null) break;
                    if (a == P.A) r.AnsA = G(kv, "choice"); else r.AnsB = G(kv, "choice");
                    if (r.AnsA == null || r.AnsB == null) break;
                    P.Prompts.Remove(id);
                    if (r.AnsA != r.AnsB) { Both(P, "TOAST The race is still disputed: Submit Result or Call Admin."); break; }
                    r.AWon = r.AnsA == "A";
                    Recount(P);
                    foreach (var p in new[] { P.A, P.B })
                        To(p, "SET_INFO self=" + Enc(p.Display) + " opp=" + Enc(P.Opp(p).Display) + " target=" + P.Target + " self_s=" + P.Of(p) + " opp_s=" + P.Of(P.Opp(p)));
                    Both(P, ScoreLine(P));
                    CheckEnd(P);
                    break;
                }
                case "MAP_END":
                {
                    if (S == null) break;
                    int n = I(kv, "self") + I(kv, "opp");
                    if (G(kv, "map").Length > 0) S.Map = Dec(G(kv, "map"));
                    bool aWon = (a == S.A) == (G(kv, "won") == "true");
                    if (!S.Races.TryGetValue(n, out var r))
                    {
                        S.Races[n] = new Race { AWon = aWon, Reporter = a };
                        Recount(S);
                        Both(S, ScoreLine(S));
                        Broadcast(SetRoomsLine());
                        CheckEnd(S);
                    }
                    else if (r.Reporter != a && !r.Seconded)
                    {
                        r.Seconded = true;
                        if (r.AWon == aWon) break;
                        r.PromptId = "ap" + NextPrompt++;
                        S.Prompts[r.PromptId] = "AUTOPOINT_END";
                        Both(S, "AUTOPOINT id=" + r.PromptId + " kind=race text=" + Enc("Race " + n + (S.Map.Length > 0 ? " (" + S.Map + ")" : "")
                            + ": the two reports disagree. Who won?") + " btnA=" + Enc(S.A.Display) + " btnB=" + Enc(S.B.Display));
                    }
                    break;
                }
                case "SET_CHAT_SEND":
                    if (S != null) To(S.Opp(a), "SET_CHAT_MSG who=" + Enc(a.Display) + " text=" + G(kv, "msg"));
                    break;
                case "MAKE_LOBBY":
                    if (S == null) break;
                    if (!S.Locked) { s.Send("TOAST The set's region is not locked yet."); break; }
                    if (S.Host == null) { S.Host = a; S.RoomName = "set" + S.Id + "-" + Rng.Next(0x10000).ToString("x4"); }
                    if (S.Host != a) { s.Send("HOST_ROLE guest name=" + Enc(S.Host.Display)); break; }
                    s.Send("HOST_ROLE host");
                    s.Send("CREATE_ROOM " + S.RoomName);
                    To(S.Opp(a), "HOST_ROLE guest name=" + Enc(a.Display));
                    break;
                case "ROOM_CREATED":
                {
                    var parts = rest.Split(' ');
                    if (S == null || S.Host != a || parts[0].Length == 0) break;
                    S.Room = parts[0];
                    S.RoomRegion = parts.Length > 1 ? parts[1] : "";
                    To(S.Opp(a), "LOBBY_OFFER " + S.Room + "|" + Plain(a.Display));
                    Broadcast(SetRoomsLine());
                    break;
                }
                case "JOIN_OPPONENT_LOBBY":
                    if (S == null) break;
                    if (S.Room == null || S.Host == a) { s.Send("TOAST No lobby to join yet."); break; }
                    s.Send("JOIN_ROOM " + S.Room + " " + (S.RoomRegion.Length > 0 && S.RoomRegion != "unknown" ? S.RoomRegion : Enc(S.Region)));
                    break;
                case "USER_CHAL_PUBLISH": Publish(s, a, kv, id); break;
                case "USER_CHAL_RENAME":
                case "USER_CHAL_UNSHARE":
                case "CHAL_PROMOTE":
                case "CHAL_UNPROMOTE":
                {
                    Challenges.TryGetValue(id, out var c);
                    bool promote = verb.StartsWith("CHAL_");
                    string st = c == null ? "not_found" : (promote ? a.Admin : (c.Author == a || a.Admin)) ? "ok" : "forbidden";
                    if (st == "ok")
                    {
                        if (verb == "USER_CHAL_RENAME") c.Name = Dec(G(kv, "name"));
                        else if (verb == "USER_CHAL_UNSHARE") c.Shared = false;
                        else c.Curated = verb == "CHAL_PROMOTE";
                    }
                    s.Send(verb + "_ACK id=" + id + " status=" + st + (verb == "USER_CHAL_UNSHARE" ? " quota=" + Used(a) + "/" + QuotaMax : ""));
                    break;
                }
                case "CHALLENGE_RUN":
                    s.RunId = id;
                    s.RunMs = I(kv, "ms");
                    break;
                case "CHALLENGE_ATTEMPT": Attempt(s, a, id, G(kv, "completed") == "1"); break;
                case "CHALLENGE_VOTE":
                {
                    if (!Votes.TryGetValue(id, out var v)) Votes[id] = v = new Dictionary<string, int>();
                    int vote = Math.Sign(I(kv, "vote"));
                    if (vote == 0) v.Remove(a.Uid); else v[a.Uid] = vote;
                    s.Send("CHALLENGE_VOTE_ACK id=" + id + " status=ok vote=" + vote + " likes=" + v.Values.Count(x => x > 0) + " dislikes=" + v.Values.Count(x => x < 0));
                    break;
                }
                case "CHAL_RUN_REMOVE":
                {
                    Challenges.TryGetValue(id, out var c);
                    string st = !a.Admin ? "forbidden" : c != null && c.Runs.Remove(G(kv, "userId")) ? "ok" : "not_found";
                    s.Send("CHAL_RUN_REMOVE_ACK id=" + id + " status=" + st);
                    break;
                }
                case "CHAL_GHOST_UPLOAD":
                {
                    Challenges.TryGetValue(id, out var c);
                    Run r = null;
                    string st = c == null || !c.Runs.TryGetValue(a.Uid, out r) || r.Ms != I(kv, "ms") ? "no_run" : "ok";
                    if (st == "ok")
                    {
                        try { Convert.FromBase64String(G(kv, "data")); r.Ghost = G(kv, "data"); }
                        catch (FormatException) { st = "bad"; }
                    }
                    s.Send("CHAL_GHOST_ACK id=" + id + " status=" + st);
                    break;
                }
                case "BADGE_SELECT":
                {
                    string key = G(kv, "key") == "__none__" ? "" : G(kv, "key");
                    if (key.Length == 0 || a.Badges.Any(b => b.Key == key)) a.Badge = key;
                    break;
                }
                case "BUG_REPORT": Log("BUG REPORT from " + a.Display + ": " + Dec(rest)); break;
                case "ERROR": Log("client error from " + a.Display + ": " + rest); break;
                // Everything else the runtime sends (PONG, JOINED, LOBBY_*, INGAME, GAME_CHAT, REGION_*,
                // PENDING_LOBBY_SKIP) is only logged above.
            }
        }

        static void StartSet(Account A, Account B)
        {
            Queue.Remove(A);
            Queue.Remove(B);
            var S = new SetRec { Id = NextSet++, A = A, B = B };
            S.Shared = A.Regions.Where(r => B.Regions.Any(x => Norm(x) == Norm(r))).ToList();
            Sets.Add(S);
            if (S.Shared.Count == 0) { S.Locked = true; S.Method = "No shared region"; }
            else
            {
                if (A.PrefAuto && S.Shared.Any(r => Norm(r) == Norm(A.PrefRegion))) S.PickA = A.PrefRegion;
                if (B.PrefAuto && S.Shared.Any(r => Norm(r) == Norm(B.PrefRegion))) S.PickB = B.PrefRegion;
                if (S.PickA != null && S.PickB != null) ResolveLock(S);
            }
            Log("set " + S.Id + ": " + A.Display + " vs " + B.Display + ", shared regions: " + string.Join(",", S.Shared));
            foreach (var p in new[] { A, B }) foreach (var l in MatchLines(S, p)) To(p, l);
        }

        static void ResolveLock(SetRec S)
        {
            string pa = S.PickA, pb = S.PickB;
            if (pa.Length > 0 && pb.Length > 0 && Norm(pa) == Norm(pb)) { S.Region = pa; S.Method = "Both picked"; }
            else if (pa.Length > 0 && pb.Length > 0) { S.Region = Rng.Next(2) == 0 ? pa : pb; S.Method = "Coin flip"; }
            else if (pa.Length > 0) { S.Region = pa; S.Method = S.A.Display + "'s pick"; }
            else if (pb.Length > 0) { S.Region = pb; S.Method = S.B.Display + "'s pick"; }
            else { S.Region = S.Shared[0]; S.Method = "No preference"; }
            S.Locked = true;
            Log("set " + S.Id + ": region " + S.Region + " (" + S.Method + ")");
        }

        static void Recount(SetRec S)
        {
            S.SA = S.Races.Values.Count(r => r.AWon);
            S.SB = S.Races.Count - S.SA;
        }

        static void CheckEnd(SetRec S)
        {
            if (S.SA >= S.Target || S.SB >= S.Target) EndSet(S, S.SA > S.SB ? S.A : S.B, S.SA, S.SB);
        }

        static void SetAction(Session s, Account a, SetRec S, string action)
        {
            if (S == null) return;
            var o = S.Opp(a);
            if (action == "call_admin")
            {
                Log("ADMIN CALLED by " + a.Display + " in set " + S.Id);
                foreach (var adm in Accounts.Values.Where(x => x.Admin)) To(adm, "TOAST " + a.Display + " calls an admin (set " + S.Id + ").");
                s.Send("TOAST Admin called.");
            }
            else if (action == "call_time") Both(S, "TOAST " + a.Display + " called time.");
            else if (action == "submit_result" || action == "forfeit")
            {
                bool ff = action == "forfeit";
                string pid = "sp" + NextPrompt++;
                S.Prompts[pid] = "SCORE_PROMPT_END";
                s.Send("SCORE_PROMPT id=" + pid + " mode=" + (ff ? "forfeit" : "submit") + " title=" + Enc(ff ? "Forfeit the set" : "Submit the set result")
                    + " hint=" + Enc(ff ? o.Display + " wins the set" : "Final score of the set") + " labelA=" + Enc(a.Display) + " labelB=" + Enc(o.Display)
                    + " valueA=" + S.Of(a) + " valueB=" + (ff ? S.Target : S.Of(o)));
            }
        }

        static void ScoreResult(Account a, Dictionary<string, string> kv)
        {
            string id = G(kv, "id");
            var S = Sets.FirstOrDefault(x => x.Prompts.ContainsKey(id));
            if (S == null || (S.A != a && S.B != a)) return;
            S.Prompts.Remove(id);
            if (G(kv, "action") != "submit") return;
            var o = S.Opp(a);
            int mine = I(kv, "a"), opp = I(kv, "b");
            if (G(kv, "mode") == "forfeit") { EndSet(S, o, a == S.A ? mine : opp, a == S.A ? opp : mine); return; }
            if (mine == opp) { To(a, "TOAST A set cannot end in a tie."); return; }
            if (S.Claimer == o && S.ClaimMine == opp && S.ClaimOpp == mine) { EndSet(S, mine > opp ? a : o, a == S.A ? mine : opp, a == S.A ? opp : mine); return; }
            S.Claimer = a; S.ClaimMine = mine; S.ClaimOpp = opp;
            string pid = "pp" + NextPrompt++;
            S.Prompts[pid] = "PROMPT_END";
            To(o, "PROMPT id=" + pid + " kind=confirm_result text=" + Enc(a.Display + " reports " + mine + "-" + opp + " (" + a.Display + "-" + o.Display + "). Confirm?")
                + " btns=Confirm|Dispute");
            To(a, "TOAST Result sent to " + o.Display + " to confirm.");
        }

        static void EndSet(SetRec S, Account winner, int sa, int sb)
        {
            Sets.Remove(S);
            S.SA = sa; S.SB = sb;
            foreach (var p in new[] { S.A, S.B })
            {
                var o = S.Opp(p);
                bool won = p == winner;
                int m = S.Of(p), x = S.Of(o);
                if (won) { p.Wins++; p.Streak = p.Streak > 0 ? p.Streak + 1 : 1; }
                else { p.Losses++; p.Streak = p.Streak < 0 ? p.Streak - 1 : -1; }
                p.MapW += m; p.MapL += x;
                foreach (var r in S.Races.Values)
                    p.MapStreak = (p == S.A) == r.AWon ? (p.MapStreak > 0 ? p.MapStreak + 1 : 1) : (p.MapStreak < 0 ? p.MapStreak - 1 : -1);
                var rv = RivalOf(p, o);
                if (won) rv.Wins++; else rv.Losses++;
                rv.MapW += m; rv.MapL += x;
                p.Recent.Insert(0, new Recent { Opp = o, Won = won, Score = m + "-" + x, At = Now });
                if (p.Recent.Count > 10) p.Recent.RemoveAt(10);
            }
            Log("set " + S.Id + " over: " + winner.Display + " wins " + S.A.Display + " " + sa + "-" + sb + " " + S.B.Display);
            Both(S, ScoreLine(S));
            foreach (var kv in S.Prompts) Both(S, kv.Value + " id=" + kv.Key);
            foreach (var p in new[] { S.A, S.B })
            {
                To(p, "QSTATUS idle");
                To(p, "SET_REGIONS state=none");
                To(p, ProfileLine(p));
                To(p, "TOAST Set over: " + winner.Display + " wins " + S.Of(winner) + "-" + S.Of(S.Opp(winner)) + ".");
            }
            Broadcast(QGlobalLine());
            Broadcast(SetRoomsLine());
        }

        static int Used(Account a) => Challenges.Values.Count(c => c.Author == a && c.Shared);

        static void Publish(Session s, Account a, Dictionary<string, string> kv, string id)
        {
            string st = "ok";
            if (!a.Linked) st = "not_linked";
            else if (Challenges.TryGetValue(id, out var c)) { if (c.Author != a) st = "exists"; }   // a replayed publish is ok
            else if (Used(a) >= QuotaMax) st = "quota";
            else
            {
                long.TryParse(G(kv, "createdAtMs"), out long created);
                Challenges[id] = new Challenge
                {
                    Id = id, MapKey = Dec(G(kv, "map")), Name = Dec(G(kv, "name")), CreatedAtMs = created, PayloadB64 = G(kv, "b64"),
                    PublishedAt = Now, Seq = NextChal++, Author = a,
                };
            }
            s.Send("USER_CHAL_PUBLISH_ACK id=" + id + " status=" + st + " quota=" + Used(a) + "/" + QuotaMax);
        }

        // A run counts once its CHALLENGE_ATTEMPT says completed=1.
        static void Attempt(Session s, Account a, string id, bool completed)
        {
            Challenges.TryGetValue(id, out var c);
            if (c != null) { c.Attempts++; if (completed) c.Completions++; }
            if (s.RunId != id) return;
            s.RunId = null;
            string st = c == null ? "not_found" : !a.Linked ? "not_linked" : !completed ? "invalid" : "ok";
            int newPb = 0;
            if (st == "ok" && (!c.Runs.TryGetValue(a.Uid, out var best) || s.RunMs < best.Ms))
            {
                c.Runs[a.Uid] = new Run { Who = a, Ms = s.RunMs, At = Now };
                newPb = 1;
            }
            int rank = c == null ? 0 : RunOrder(c).FindIndex(r => r.Who == a) + 1;
            s.Send("CHALLENGE_RUN_ACK id=" + id + " status=" + st + " newPb=" + newPb + " rank=" + rank);
        }

        static List<Run> RunOrder(Challenge c) => c.Runs.Values.OrderBy(r => r.Ms).ThenBy(r => r.At).ToList();

        // ---------------------------------------------------------------- console

        static Account Find(string who)
        {
            if (Accounts.TryGetValue(who, out var a)) return a;
            return Accounts.Values.FirstOrDefault(x => string.Equals(x.Code, who, StringComparison.OrdinalIgnoreCase))
                ?? Accounts.Values.FirstOrDefault(x => string.Equals(x.Display, Dec(who), StringComparison.OrdinalIgnoreCase));
        }

        static void Command(string line)
        {
            var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) return;
            string rest = line.Substring(p[0].Length).Trim();
            Account a = p.Length > 1 ? Find(p[1]) : null;
            switch (p[0])
            {
                case "help":
                    Console.WriteLine(
                        "link <code|steam64> [display name]   link an account (as the community's /link does)\n" +
                        "unlink <who>                         remove a link\n" +
                        "roles <who> [region ...]             set the region roles (e.g. eu us usw asia)\n" +
                        "admin <who> [off]                    make (or unmake) a user admin\n" +
                        "event <type>|<name>|<start>|<end>|<location>|<url>|<description>\n" +
                        "                                     add an event; times: now, +30m, +2h, +1d, unix seconds or 2025-01-31T18:00 (UTC)\n" +
                        "result <eventId> <who> <place> [ep]  record a placement (and event points)\n" +
                        "badge <who> <key> <name> [url]       grant a badge (its image at url; /badges/<file> is served from the files folder)\n" +
                        "send <who> <line>                    send a line to the player's game (e.g. OPEN_STEAM_PROFILE id=<steam64>, REQUEUE_OFFER id=<n> expires=<sec>)\n" +
                        "status                               show sessions, accounts, queue, sets, challenges, events\n" +
                        "quit\n" +
                        "<who> = steam64, uid, link code or display name ('_' for spaces)");
                    break;
                case "link":
                    if (a == null && p.Length > 1 && p[1].All(char.IsDigit)) a = NewAccount(p[1], p[1]);
                    if (a == null) { Console.WriteLine("no account or code " + (p.Length > 1 ? p[1] : "")); break; }
                    Link(a, string.Join(" ", p.Skip(2)));
                    Console.WriteLine("linked " + a.Display + " (uid " + a.Uid + ")");
                    break;
                case "unlink":
                case "roles":
                case "admin":
                    if (a == null) { Console.WriteLine("no such user"); break; }
                    if (p[0] == "unlink") Unlink(a);
                    else if (p[0] == "roles") a.Regions = p.Skip(2).ToList();
                    else a.Admin = !(p.Length > 2 && p[2] == "off");
                    if (p[0] != "unlink") To(a, RolesLine(a));
                    Console.WriteLine("ok: " + a.Display + " linked=" + a.Linked + " admin=" + a.Admin + " regions=" + string.Join(",", a.Regions));
                    break;
                case "event":
                {
                    var f = rest.Split('|').Select(x => x.Trim()).Concat(Enumerable.Repeat("", 7)).ToArray();
                    if (f[1].Length == 0) { Console.WriteLine("usage: event <type>|<name>|<start>|<end>|<location>|<url>|<description>"); break; }
                    var e = new Event { Id = Events.Count + 1, Type = f[0], Name = f[1], Start = When(f[2]), End = When(f[3]), Location = f[4], Url = f[5], Description = f[6] };
                    Events.Add(e);
                    Console.WriteLine("event " + e.Id + " added: " + e.Name + " start=" + e.Start + " end=" + e.End);
                    break;
                }
                case "result":
                {
                    int.TryParse(p.Length > 1 ? p[1] : "", out int eid);
                    var e = Events.FirstOrDefault(x => x.Id == eid);
                    a = p.Length > 2 ? Find(p[2]) : null;
                    if (e == null || a == null || p.Length < 4 || !int.TryParse(p[3], out int place)) { Console.WriteLine("usage: result <eventId> <who> <place> [ep]"); break; }
                    e.Results.RemoveAll(x => x.Who == a);
                    e.Results.Add(new Placement { Who = a, Place = place, Ep = p.Length > 4 && int.TryParse(p[4], out int ep) ? ep : 0 });
                    Console.WriteLine("event " + e.Id + ": " + a.Display + " placed " + place);
                    break;
                }
                case "badge":
                    if (a == null || p.Length < 4) { Console.WriteLine("usage: badge <who> <key> <name> [url]"); break; }
                    a.Badges.RemoveAll(b => b.Key == p[2]);
                    a.Badges.Add((p[2], Dec(p[3]), p.Length > 4 ? p[4] : ""));
                    Console.WriteLine(a.Display + " has badge " + p[2]);
                    break;
                case "send":
                    if (a == null || p.Length < 3) { Console.WriteLine("usage: send <who> <line>"); break; }
                    To(a, rest.Substring(p[1].Length).Trim());
                    Console.WriteLine("sent to " + a.Display);
                    break;
                case "status":
                    foreach (var s in Sessions) Console.WriteLine("session " + s.Tag);
                    foreach (var x in Accounts.Values)
                        Console.WriteLine("account " + x.Uid + " name=" + x.Display + " code=" + x.Code + " linked=" + x.Linked + " admin=" + x.Admin
                            + " regions=" + string.Join(",", x.Regions) + " elo=" + x.Elo + " W/L=" + x.Wins + "/" + x.Losses);
                    Console.WriteLine("queue: " + string.Join(", ", Queue.Select(x => x.Display)));
                    foreach (var S in Sets)
                        Console.WriteLine("set " + S.Id + ": " + S.A.Display + " " + S.SA + "-" + S.SB + " " + S.B.Display + " region=" + (S.Locked ? S.Region : "picking") + " room=" + S.Room);
                    foreach (var c in Challenges.Values)
                        Console.WriteLine("challenge " + c.Id + " \"" + c.Name + "\" by " + c.Author.Display + " shared=" + c.Shared + " curated=" + c.Curated + " runs=" + c.Runs.Count);
                    foreach (var e in Events) Console.WriteLine("event " + e.Id + " " + e.Type + " \"" + e.Name + "\" results=" + e.Results.Count);
                    break;
                default:
                    Console.WriteLine("unknown command (type help)");
                    break;
            }
        }

        static long When(string s)
        {
            if (s.Length == 0) return 0;
            if (s == "now") return Now;
            if (s[0] == '+' && s.Length > 2 && long.TryParse(s.Substring(1, s.Length - 2), out long n))
                return Now + n * (s.EndsWith("d") ? 86400 : s.EndsWith("h") ? 3600 : 60);
            if (long.TryParse(s, out long unix)) return unix;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt)
                ? new DateTimeOffset(dt, TimeSpan.Zero).ToUnixTimeSeconds() : 0;
        }
    }
}
