// Stand-in for the community bot server, HTTP side: the endpoints the runtime reads, answered from
// the in-memory state in Program.cs as compact JSON (flags as 0/1 integers, top-level scalars
// before arrays, as the runtime's key-searching reader needs), plus /mesh/, /skin-template/ and
// /badges/ files from the files folder.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace BotServer
{
    internal static partial class Bot
    {
        static readonly Dictionary<string, (string Region, long At)> Presence = new Dictionary<string, (string, long)>();

        static void HttpLoop(HttpListener http)
        {
            while (true)
            {
                var ctx = http.GetContext();
                ThreadPool.QueueUserWorkItem(_ => ServeHttp(ctx));
            }
        }

        static void ServeHttp(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            int code = 200;
            byte[] body = null;
            string type = "application/json";
            try
            {
                string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
                string dir = path.Split('/')[1];
                if (dir == "mesh" || dir == "skin-template" || dir == "badges")
                {
                    string file = Path.Combine(FilesDir, dir, Path.GetFileName(path));
                    if (File.Exists(file)) { body = File.ReadAllBytes(file); type = "application/octet-stream"; }
                }
                else
                {
                    string post = null;
                    if (req.HttpMethod == "POST") using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) post = r.ReadToEnd();
                    string json;
                    lock (L) json = Route(path, req.QueryString, post);
                    if (json != null) body = Encoding.UTF8.GetBytes(json);
                }
                if (body == null) { code = 404; body = Encoding.UTF8.GetBytes("{\"error\":\"not found\"}"); type = "application/json"; }
            }
            catch (Exception e)
            {
                code = 500;
                body = Encoding.UTF8.GetBytes("{\"error\":" + Q(e.Message) + "}");
                type = "application/json";
            }
            Log("HTTP " + req.HttpMethod + " " + req.Url.PathAndQuery + " -> " + code + " (" + body.Length + " B)");
            try
            {
                ctx.Response.StatusCode = code;
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        static string Q(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        static string Arr(string key, IEnumerable<string> objs) => Q(key) + ":[" + string.Join(",", objs) + "]";

        static Account BySteam(string steam) => string.IsNullOrEmpty(steam) ? null : Accounts.Values.FirstOrDefault(a => a.Steam == steam);
        static int Likes(Challenge c, int sign) => Votes.TryGetValue(c.Id, out var v) ? v.Values.Count(x => x == sign) : 0;

        static string Route(string path, NameValueCollection q, string post)
        {
            long now = Now;
            switch (path)
            {
                case "/leaderboard":
                {
                    var ladder = Ladder();
                    return "{" + Arr("entries", ladder.Select((a, i) => "{\"rank\":" + (i + 1) + ",\"name\":" + Q(a.Display) + ",\"elo\":" + a.Elo + ",\"peak\":" + a.Peak
                        + ",\"wins\":" + a.Wins + ",\"losses\":" + a.Losses + ",\"matches\":" + (a.Wins + a.Losses) + ",\"tier\":\"\"}")) + "}";
                }
                case "/profile":
                {
                    var a = BySteam(q["steam"]);
                    if (a == null) return null;
                    return "{\"name\":" + Q(a.Display) + ",\"tier\":\"\",\"rank\":" + RankOf(a) + ",\"elo\":" + a.Elo + ",\"peak\":" + a.Peak
                        + ",\"wins\":" + a.Wins + ",\"losses\":" + a.Losses + ",\"matches\":" + (a.Wins + a.Losses) + ",\"mapW\":" + a.MapW + ",\"mapL\":" + a.MapL
                        + ",\"mapStreak\":" + a.MapStreak + ",\"streak\":" + a.Streak + ","
                        + Arr("recent", a.Recent.Select(r => "{\"opponent\":" + Q(r.Opp.Display) + ",\"result\":" + Q(r.Won ? "win" : "loss")
                            + ",\"score\":" + Q(r.Score) + ",\"ageSec\":" + (now - r.At) + "}")) + ","
                        + Arr("rivalries", a.Rivals.Select(kv => (Opp: Accounts[kv.Key], R: kv.Value)).OrderByDescending(x => x.R.Wins + x.R.Losses)
                            .Select(x => "{\"opponent\":" + Q(x.Opp.Display) + ",\"wins\":" + x.R.Wins + ",\"losses\":" + x.R.Losses + ",\"games\":" + (x.R.Wins + x.R.Losses)
                            + ",\"mapW\":" + x.R.MapW + ",\"mapL\":" + x.R.MapL + "}")) + ","
                        + Arr("events", Events.SelectMany(e => e.Results.Where(r => r.Who == a).Select(r => "{\"type\":" + Q(e.Type) + ",\"name\":" + Q(e.Name) + ",\"place\":" + r.Place + "}"))) + ","
                        + Arr("badges", a.Badges.Select(b => "{\"key\":" + Q(b.Key) + ",\"name\":" + Q(b.Name) + ",\"url\":" + Q(b.Url)
                            + ",\"owned\":1,\"selected\":" + (b.Key == a.Badge ? 1 : 0) + "}")) + "}";
                }
                case "/events":
                    return "{" + Arr("events", Events.Where(e => e.End == 0 || e.End > now).OrderBy(e => e.Start).Select(e => "{\"id\":" + Q(e.Id.ToString()) + ",\"name\":" + Q(e.Name)
                        + ",\"description\":" + Q(e.Description) + ",\"location\":" + Q(e.Location) + ",\"url\":" + Q(e.Url) + ",\"startTime\":" + e.Start + ",\"endTime\":" + e.End
                        + ",\"status\":" + (e.Start > 0 && now >= e.Start ? 2 : 1) + ",\"interested\":0}")) + "}";
                case "/event-leaderboard":
                {
                    // Streak: events entered in a row, counted back from the latest event with results.
                    var held = Events.Where(e => e.Results.Count > 0).ToList();
                    var rows = held.SelectMany(e => e.Results.Select(r => r.Who)).Distinct().Select(a =>
                    {
                        var mine = held.SelectMany(e => e.Results.Where(r => r.Who == a)).ToList();
                        int streak = 0;
                        for (int i = held.Count - 1; i >= 0 && held[i].Results.Any(r => r.Who == a); i--) streak++;
                        return (Who: a, Wins: mine.Count(r => r.Place == 1), Podiums: mine.Count(r => r.Place >= 1 && r.Place <= 3), Entered: mine.Count, Streak: streak, Ep: mine.Sum(r => r.Ep));
                    }).OrderByDescending(x => x.Ep).ThenByDescending(x => x.Wins).ThenByDescending(x => x.Podiums).ToList();
                    return "{" + Arr("entries", rows.Select((x, i) => "{\"rank\":" + (i + 1) + ",\"name\":" + Q(x.Who.Display) + ",\"event_wins\":" + x.Wins
                        + ",\"podiums\":" + x.Podiums + ",\"events_entered\":" + x.Entered + ",\"streak\":" + x.Streak + ",\"ep\":" + x.Ep + "}")) + "}";
                }
                case "/curated-challenges":
                case "/user-challenges":
                {
                    bool curated = path == "/curated-challenges";
                    var list = Challenges.Values.Where(c => curated ? c.Curated : c.Shared && !c.Curated);
                    list = q["sort"] switch
                    {
                        "likes" => list.OrderByDescending(c => Likes(c, 1)).ThenByDescending(c => c.Seq),
                        "dislikes" => list.OrderByDescending(c => Likes(c, -1)).ThenByDescending(c => c.Seq),
                        "attempts" => list.OrderByDescending(c => c.Attempts).ThenByDescending(c => c.Seq),
                        "completions" => list.OrderByDescending(c => c.Completions).ThenByDescending(c => c.Seq),
                        "oldest" => list.OrderBy(c => c.Seq),
                        _ => list.OrderByDescending(c => c.Seq),
                    };
                    if (int.TryParse(q["limit"], out int limit)) list = list.Take(limit);
                    return "{" + Arr("entries", list.Select(c =>
                    {
                        var wr = RunOrder(c).FirstOrDefault();
                        return "{\"id\":" + Q(c.Id) + ",\"mapKey\":" + Q(c.MapKey) + ",\"name\":" + Q(c.Name) + ",\"createdAtMs\":" + c.CreatedAtMs
                            + ",\"payloadB64\":" + Q(c.PayloadB64) + ",\"publishedAt\":" + c.PublishedAt + ",\"authorUserId\":" + Q(c.Author.Uid)
                            + ",\"authorName\":" + Q(c.Author.Display) + ",\"likes\":" + Likes(c, 1) + ",\"dislikes\":" + Likes(c, -1) + ",\"attempts\":" + c.Attempts
                            + ",\"completions\":" + c.Completions + ",\"worldRecordMs\":" + (wr?.Ms ?? 0) + ",\"worldRecordUserId\":" + Q(wr?.Who.Uid)
                            + ",\"worldRecordName\":" + Q(wr?.Who.Display) + "}";
                    })) + "}";
                }
                case "/my-quota":
                {
                    var a = BySteam(q["steam"]);
                    return "{\"used\":" + (a == null ? 0 : Used(a)) + ",\"max\":" + QuotaMax + "}";
                }
                case "/challenge-leaderboard":
                {
                    Challenges.TryGetValue(q["chal"] ?? "", out var c);
                    var you = BySteam(q["steam"]);
                    var runs = c == null ? new List<Run>() : RunOrder(c);
                    if (int.TryParse(q["limit"], out int limit)) runs = runs.Take(limit).ToList();
                    return "{" + Arr("entries", runs.Select((r, i) => "{\"rank\":" + (i + 1) + ",\"name\":" + Q(r.Who.Display) + ",\"userId\":" + Q(r.Who.Uid)
                        + ",\"ms\":" + r.Ms + ",\"submittedAt\":" + r.At + ",\"isYou\":" + (r.Who == you ? "true" : "false") + ",\"hasGhost\":" + (r.Ghost != null ? 1 : 0) + "}")) + "}";
                }
                case "/challenge-stats":
                {
                    Votes.TryGetValue(q["chal"] ?? "", out var v);
                    v ??= new Dictionary<string, int>();
                    var you = BySteam(q["steam"]);
                    return "{\"likes\":" + v.Values.Count(x => x > 0) + ",\"dislikes\":" + v.Values.Count(x => x < 0) + ",\"yourVote\":"
                        + (you != null && v.TryGetValue(you.Uid, out int yv) ? yv.ToString() : "null") + "}";
                }
                case "/challenge-ghost":
                {
                    Challenges.TryGetValue(q["chal"] ?? "", out var c);
                    Run r = null;
                    if (c == null || !c.Runs.TryGetValue(q["user"] ?? "", out r) || r.Ghost == null) return null;
                    return "{\"ms\":" + r.Ms + ",\"data\":" + Q(r.Ghost) + "}";
                }
                case "/presence":
                {
                    if (post != null)
                    {
                        using var doc = JsonDocument.Parse(post);
                        var root = doc.RootElement;
                        string room = root.TryGetProperty("roomId", out var ri) ? ri.GetString() ?? "" : "";
                        string region = root.TryGetProperty("region", out var rg) ? rg.GetString() ?? "" : "";
                        bool active = root.TryGetProperty("active", out var ac) && ac.ValueKind == JsonValueKind.True;
                        if (room.Length > 0) { if (active) Presence[room] = (region, now); else Presence.Remove(room); }
                        return "{\"ok\":true}";
                    }
                    // A room counts while its last active POST is under 15 s old (the client posts every 5 s).
                    return "{" + Arr("rooms", Presence.Where(kv => now - kv.Value.At < 15).Select(kv => "{\"id\":" + Q(kv.Key) + ",\"region\":" + Q(kv.Value.Region) + "}")) + "}";
                }
            }
            return null;
        }
    }
}
