// Stand-in for the game's server: the guilds (finder, making, running, guild chat) and the weekly guild raid.
// Rules from guild.json. Requests and answers:
//   glist {q} → glist {list:[{id,name,emblem,color,count,max,mode,applied}]}: the guilds whose name holds q
//   gcreate {name,mode,emblem} → prog (the cost paid), guild {g,me}, glog; a taken name or too little gold: err
//   gjoin {id} → an open guild takes the player at once (guild, glog), a closed one lists the application (guild)
//   gcancel {id} → guild, glist; gaccept|greject|gkick {name}, grole {name,role}, gleave, gset {notice,mode,emblem}
//   → guild {g,me} to every online member of the guild (and to the one who left, was kicked or was answered)
//   gsay {text} → gmsg to the online members, kept in the guild's log: glog after login and on joining
//   graid → graid (this week's boss, the guild's stage and hp, members' damage, the reward ladder, hits left today)
//   graidhit → prog act graidHit {dmg,hits,hitDmg[],hitCrit[],stageFrom,stageTo,…}, then graid to the online members
// The server pushes the player's guild (and glog) after login, and the guild to its members when one comes or goes.
// Every raid.weekSec seconds the week closes: each guild's hitters get the ladder's, rank and mvp rewards.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalleNo.GameServer
{
    public class GuildDef
    {
        public long cost;
        public int max, coolSec, logKeep, noticeMax, emblems, colors;
        public GRaidDef raid;
    }
    public class GRaidDef
    {
        public int weekSec, perDay, hits, xp;
        public long hp0;
        public float mul, atkMul;
        public GBossDef[] bosses;
        public GRewardDef rw;
    }
    public class GBossDef { public string id, name; }
    public class GItemDef { public string id; public int n; }
    // The reward ladder as the client's GRaidRewards reads it.
    public class GRewardDef
    {
        public float[] progress;
        public int stageCap;
        public string perStage;
        public GItemDef[] join, rank1, rank23, top10, mvp;
    }

    public class Guild
    {
        public string Id, Name, Emblem = "", Mode = "open", Notice = "";
        public int Color;
        public List<Account> Members = new List<Account>(), Applies = new List<Account>();
        public List<GMsg> Log = new List<GMsg>();
        public long Dmg;                                                          // this week's raid damage
        public Dictionary<Account, long> Hits = new Dictionary<Account, long>();  // …by hitter
    }

    // A guild chat row: a chat row, or a system line (sys).
    public class GMsg : Msg { public bool sys; }

    // The guild emblem on a chat row.
    public partial class Msg { public string ge; public int gc; }

    public partial class Account
    {
        public Guild Guild;
        public string GRole = "";          // leader | sub | member
        public DateTime GCool;             // no joining before this, after leaving a guild
        public string GQ = "";             // the finder's last search
        public Guild GRaidIn;              // the guild this player hit the raid for in week GRaidWeek
        public int GRaidWeek = -1;
    }

    public partial class Game
    {
        GuildDef _gd;
        readonly List<Guild> _guilds = new List<Guild>();
        int _guildSeq, _gWeek;
        DateTime _gCloseAt;

        partial void RoutesGuild()
        {
            _gd = Data<GuildDef>("guild.json");
            _gCloseAt = DateTime.UtcNow.AddSeconds(_gd.raid.weekSec);
            _routes["glist"] = (s, n) => { s.Acc.GQ = (Str(n, "q") ?? "").Trim(); SendGList(s.Acc); };
            _routes["gcreate"] = GCreate;
            _routes["gjoin"] = GJoin;
            _routes["gcancel"] = GCancel;
            _routes["gaccept"] = GAccept;
            _routes["greject"] = GReject;
            _routes["grole"] = GRole;
            _routes["gkick"] = GKick;
            _routes["gleave"] = GLeave;
            _routes["gset"] = GSet;
            _routes["gsay"] = GSay;
            _routes["graid"] = (s, n) => s.Send(GRaidView(s.Acc));
            _routes["graidhit"] = GRaidHit;
        }

        partial void LoginGuild(Session s, Dictionary<string, object> hi)
        {
            hi["guildSent"] = true;
            var g = s.Acc.Guild;
            if (g == null) { s.Send(GuildOf(s.Acc)); return; }
            PushGuild(g);                      // the others' online count too
            s.Send(new { t = "glog", log = g.Log });
        }

        partial void LeftGuild(Account a) { if (a?.Guild != null) PushGuild(a.Guild); }

        partial void SayGuild(Account a, Msg m)
        {
            if (a.Guild == null) return;
            m.ge = Emb(a.Guild); m.gc = a.Guild.Color;
        }

        // ---- the guild as its members see it ----

        // Without an emblem the guild shows its first letter (the client's letter-and-color chip).
        static string Emb(Guild g) => g.Emblem.Length > 0 ? g.Emblem : g.Name.Substring(0, 1);

        // The level is the growth part's: read from the chat row it fills.
        int LvOf(Account x)
        {
            var m = new Msg();
            SayGrowth(x, m);
            return JsonSerializer.SerializeToNode(m, Json)?["lv"] is JsonValue v && v.TryGetValue(out int lv) ? lv : 0;
        }

        object GuildOf(Account a)
        {
            var g = a.Guild;
            bool manage = a.GRole == "leader" || a.GRole == "sub";
            return new
            {
                t = "guild",
                g = g == null ? null : new
                {
                    id = g.Id, name = g.Name, emblem = Emb(g), color = g.Color, count = g.Members.Count, max = _gd.max,
                    online = g.Members.Count(Online), mode = g.Mode, notice = g.Notice,
                    applies = (manage ? g.Applies : new List<Account>()).Select(x => new { name = x.Name }).ToArray(),
                    members = g.Members.OrderBy(x => x.GRole == "leader" ? 0 : x.GRole == "sub" ? 1 : 2)
                        .Select(x => new { name = x.Name, role = x.GRole, lv = LvOf(x), online = Online(x), avatar = x.Avatar, me = x == a }).ToArray(),
                },
                me = new
                {
                    role = a.GRole, cost = _gd.cost, coolMs = (long)Math.Max(0, (a.GCool - DateTime.UtcNow).TotalMilliseconds),
                    pending = _guilds.Where(x => x.Applies.Contains(a)).Select(x => x.Name).ToArray(),
                },
            };
        }

        // Every online member gets the new guild.
        void PushGuild(Guild g) { foreach (var x in g.Members.Where(Online)) SendTo(x, GuildOf(x)); }

        void SendGList(Account a) => SendTo(a, new
        {
            t = "glist",
            list = _guilds.Where(g => g.Name.Contains(a.GQ, StringComparison.OrdinalIgnoreCase)).Select(g => new
            {
                id = g.Id, name = g.Name, emblem = Emb(g), color = g.Color, count = g.Members.Count, max = _gd.max,
                mode = g.Mode, applied = g.Applies.Contains(a),
            }).ToArray(),
        });

        // A row in the guild's log, sent to its online members.
        void GPost(Guild g, GMsg m)
        {
            g.Log.Add(m);
            if (g.Log.Count > _gd.logKeep) g.Log.RemoveAt(0);
            foreach (var x in g.Members.Where(Online)) SendTo(x, m);
        }

        void GSys(Guild g, string text) =>
            GPost(g, new GMsg { t = "gmsg", i = (++_msgSeq).ToString(), text = text, sys = true, at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });

        // ---- finding, making and joining ----

        // Why the player can't make or join a guild now, or null.
        string CantJoin(Account a) =>
            a.Guild != null ? "이미 길드에 들어가 있습니다." :
            a.GCool > DateTime.UtcNow ? "길드를 나온 지 얼마 안 됐습니다. 잠시 뒤에 들어갈 수 있습니다." : null;

        // An emblem em01..emNN, or none; the chip's color follows the emblem.
        void SetEmblem(Guild g, string e)
        {
            int k = e != null && e.Length == 4 && e.StartsWith("em") && int.TryParse(e.Substring(2), out var i) && i >= 1 && i <= _gd.emblems ? i : 0;
            g.Emblem = k > 0 ? e : "";
            g.Color = (k > 0 ? k - 1 : _guildSeq) % _gd.colors;
        }

        void GCreate(Session s, JsonObject n)
        {
            var a = s.Acc;
            string name = (Str(n, "name") ?? "").Trim();
            string why = name.Length < 2 || name.Length > 8 ? "길드 이름은 2~8자입니다."
                : _guilds.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)) ? "이미 있는 길드 이름입니다."
                : a.Gold < _gd.cost ? "골드가 모자랍니다. 길드를 만들려면 " + _gd.cost.ToString("N0") + " 골드가 듭니다." : CantJoin(a);
            if (why != null) { s.Send(Err(why)); return; }
            a.Gold -= _gd.cost;
            var ng = new Guild { Id = "g" + (++_guildSeq), Name = name, Mode = Str(n, "mode") == "apply" ? "apply" : "open" };
            SetEmblem(ng, Str(n, "emblem"));
            _guilds.Add(ng);
            s.Send(Prog(a));
            Enter(ng, a, "leader", a.Name + " 님이 길드를 만들었습니다.");
        }

        // The player joins: the other applications end, the members get the new guild, the newcomer its log.
        void Enter(Guild g, Account a, string role, string line)
        {
            foreach (var x in _guilds.Where(x => x.Applies.Remove(a)).ToList()) PushGuild(x);
            g.Members.Add(a);
            a.Guild = g; a.GRole = role;
            PushGuild(g);
            SendTo(a, new { t = "glog", log = g.Log });
            GSys(g, line);
        }

        void GJoin(Session s, JsonObject n)
        {
            var a = s.Acc;
            var g = _guilds.FirstOrDefault(x => x.Id == Str(n, "id"));
            string why = g == null ? "없는 길드입니다." : CantJoin(a)
                ?? (g.Members.Count >= _gd.max ? "길드가 가득 찼습니다." : g.Applies.Contains(a) ? "이미 가입 신청을 한 길드입니다." : null);
            if (why != null) { s.Send(Err(why)); return; }
            if (g.Mode == "open") { Enter(g, a, "member", a.Name + " 님이 길드에 들어왔습니다."); return; }
            g.Applies.Add(a);
            SendTo(a, GuildOf(a));
            PushGuild(g);
        }

        void GCancel(Session s, JsonObject n)
        {
            var g = _guilds.FirstOrDefault(x => x.Id == Str(n, "id"));
            if (g == null || !g.Applies.Remove(s.Acc)) { s.Send(Err("가입 신청을 한 길드가 아닙니다.")); return; }
            SendTo(s.Acc, GuildOf(s.Acc));
            SendGList(s.Acc);
            PushGuild(g);
        }

        // ---- running a guild ----

        // The player's guild when the player's role is one of those given (any, when none is), else a refusal.
        Guild Mine(Session s, params string[] roles)
        {
            var a = s.Acc;
            if (a.Guild == null) { s.Send(Err("길드에 들어가 있지 않습니다.")); return null; }
            if (roles.Length > 0 && !roles.Contains(a.GRole)) { s.Send(Err(roles.Length > 1 ? "길드장이나 부길드장만 할 수 있습니다." : "길드장만 할 수 있습니다.")); return null; }
            return a.Guild;
        }

        static Account Named(List<Account> list, JsonObject n) => list.FirstOrDefault(x => x.Name == Str(n, "name"));

        void GAccept(Session s, JsonObject n)
        {
            var g = Mine(s, "leader", "sub");
            if (g == null) return;
            var x = Named(g.Applies, n);
            if (x == null) { s.Send(Err("가입 신청 목록에 없는 사람입니다.")); return; }
            if (g.Members.Count >= _gd.max) { s.Send(Err("길드가 가득 찼습니다.")); return; }
            Enter(g, x, "member", x.Name + " 님이 길드에 들어왔습니다.");
        }

        void GReject(Session s, JsonObject n)
        {
            var g = Mine(s, "leader", "sub");
            if (g == null) return;
            var x = Named(g.Applies, n);
            if (x == null) { s.Send(Err("가입 신청 목록에 없는 사람입니다.")); return; }
            g.Applies.Remove(x);
            PushGuild(g);
            SendTo(x, GuildOf(x));
            SendGList(x);
        }

        void GRole(Session s, JsonObject n)
        {
            var g = Mine(s, "leader");
            if (g == null) return;
            var x = Named(g.Members, n);
            string role = Str(n, "role");
            if (x == null || x == s.Acc) { s.Send(Err("권한을 바꿀 길드원이 아닙니다.")); return; }
            if (role != "leader" && role != "sub" && role != "member") { s.Send(Err("없는 권한입니다.")); return; }
            if (role == "leader") s.Acc.GRole = "sub";     // handing the lead on: the old leader becomes a sub-leader
            x.GRole = role;
            PushGuild(g);
            GSys(g, x.Name + (role == "leader" ? " 님이 길드장이 되었습니다." : role == "sub" ? " 님이 부길드장이 되었습니다." : " 님이 부길드장에서 물러났습니다."));
        }

        // The member is out of the guild and is told so (with the finder's list); a guild left without a leader gets the sub-leader
        // (else the oldest member); an empty guild closes.
        void Out(Guild g, Account x, string line)
        {
            g.Members.Remove(x);
            x.Guild = null; x.GRole = "";
            if (g.Members.Count == 0) _guilds.Remove(g);
            SendTo(x, GuildOf(x));
            SendGList(x);                      // the finder the client shows next
            if (g.Members.Count == 0)
            {
                foreach (var ap in g.Applies) { SendTo(ap, GuildOf(ap)); SendGList(ap); }
                return;
            }
            if (!g.Members.Any(m => m.GRole == "leader"))
            {
                var heir = g.Members.FirstOrDefault(m => m.GRole == "sub") ?? g.Members[0];
                heir.GRole = "leader";
                line += " " + heir.Name + " 님이 길드장이 되었습니다.";
            }
            PushGuild(g);
            GSys(g, line);
        }

        void GKick(Session s, JsonObject n)
        {
            var g = Mine(s, "leader", "sub");
            if (g == null) return;
            var x = Named(g.Members, n);
            if (x == null || x == s.Acc) { s.Send(Err("내보낼 길드원이 아닙니다.")); return; }
            if (s.Acc.GRole == "sub" && x.GRole != "member") { s.Send(Err("부길드장은 일반 길드원만 내보낼 수 있습니다.")); return; }
            Out(g, x, x.Name + " 님이 길드에서 내보내졌습니다.");
        }

        void GLeave(Session s, JsonObject n)
        {
            var g = Mine(s);
            if (g == null) return;
            s.Acc.GCool = DateTime.UtcNow.AddSeconds(_gd.coolSec);
            Out(g, s.Acc, s.Acc.Name + " 님이 길드를 나갔습니다.");
        }

        void GSet(Session s, JsonObject n)
        {
            var g = Mine(s, "leader", "sub");
            if (g == null) return;
            string notice = (Str(n, "notice") ?? "").Trim(), mode = Str(n, "mode"), emblem = Str(n, "emblem");
            if (notice.Length > _gd.noticeMax) { s.Send(Err("공지는 " + _gd.noticeMax + "자까지 적을 수 있습니다.")); return; }
            bool told = notice != g.Notice;
            g.Notice = notice;
            if (mode == "open" || mode == "apply") g.Mode = mode;
            if (!string.IsNullOrEmpty(emblem)) SetEmblem(g, emblem);     // "" keeps the emblem, "none" takes it off
            PushGuild(g);
            if (told) GSys(g, notice.Length > 0 ? "새 공지 · " + notice : "공지를 지웠습니다.");
        }

        void GSay(Session s, JsonObject n)
        {
            var a = s.Acc;
            string text = (Str(n, "text") ?? "").Trim();
            if (a.Guild == null) { s.Send(Err("길드에 들어가 있지 않습니다.")); return; }
            if (text.Length == 0) { s.Send(Err("보낼 말이 없습니다.")); return; }
            if (text.Length > TextMax) { s.Send(Err("말이 너무 깁니다. " + TextMax + "자까지 보낼 수 있습니다.")); return; }
            var m = new GMsg
            {
                t = "gmsg", i = (++_msgSeq).ToString(), uid = a.Uid, name = a.Name, text = text,
                at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), avatar = a.Avatar,
            };
            SayGrowth(a, m); SayAdventure(a, m); SayGuild(a, m);
            GPost(a.Guild, m);
        }

        // ---- the guild raid ----

        // A guild's stage, the damage into that stage and its hp, from the week's damage (the client's GStage).
        (int stage, long into, long hp) GStageOf(long dmg)
        {
            int stage = 1;
            long hp = _gd.raid.hp0, into = dmg;
            while (into >= hp && stage < 99) { into -= hp; stage++; hp = (long)Math.Round(hp * (double)_gd.raid.mul, MidpointRounding.AwayFromZero); }
            return (stage, into, hp);
        }

        List<Guild> GRanked() => _guilds.Where(g => g.Dmg > 0).OrderByDescending(g => g.Dmg).ToList();
        int GLeft(Account a) { NewDay(a); return Math.Max(0, _gd.raid.perDay - (int)a.Today.GetValueOrDefault("graid")); }
        bool GMoved(Account a) => a.GRaidWeek == _gWeek && a.GRaidIn != null && a.GRaidIn != a.Guild;
        GBossDef GBoss() => _gd.raid.bosses[_gWeek % _gd.raid.bosses.Length];

        object GRaidView(Account a)
        {
            var g = a.Guild;
            var r = _gd.raid;
            var st = GStageOf(g?.Dmg ?? 0);
            var ranked = GRanked();
            return new
            {
                t = "graid", inGuild = g != null, open = true, moved = GMoved(a), left = GLeft(a), perDay = r.perDay,
                closeAt = new DateTimeOffset(_gCloseAt).ToUnixTimeMilliseconds(), boss = GBoss().name, bossId = GBoss().id,
                guildName = g?.Name ?? "", stage = st.stage, pct = (float)st.into / st.hp, stageHp = st.hp, hp0 = r.hp0,
                dmg = g?.Dmg ?? 0, mul = r.mul, myRank = g == null ? 0 : ranked.IndexOf(g) + 1,
                rank = ranked.Take(10).Select((x, i) =>
                {
                    var xs = GStageOf(x.Dmg);
                    return new { rank = i + 1, name = x.Name, emblem = Emb(x), color = x.Color, count = x.Members.Count, stage = xs.stage, pct = (float)xs.into / xs.hp, me = x == g };
                }).ToArray(),
                members = (g?.Hits ?? new Dictionary<Account, long>()).OrderByDescending(kv => kv.Value).Select(kv => new { name = kv.Key.Name, dmg = kv.Value }).ToArray(),
                rw = r.rw,
            };
        }

        // One challenge: raid.hits blows at the miner's gold power (×atkMul), each a crit at its crit chance.
        void GRaidHit(Session s, JsonObject n)
        {
            var a = s.Acc;
            var g = a.Guild;
            var r = _gd.raid;
            string why = g == null ? "길드에 들어가야 길드 레이드에 참여할 수 있습니다." : GMoved(a) ? "이번 주엔 다른 길드에서 이미 참여했습니다."
                : GLeft(a) <= 0 ? "오늘 도전을 다 썼습니다. 내일 다시 오세요." : null;
            if (why != null) { s.Send(Err(why)); return; }
            var o = Opts(a);
            var hitDmg = new long[r.hits];
            var hitCrit = new bool[r.hits];
            for (int i = 0; i < r.hits; i++)
            {
                hitCrit[i] = _rng.NextDouble() * 100 < o[1].total;
                hitDmg[i] = Math.Max(1, (long)Math.Round(o[0].total * r.atkMul * (0.8 + 0.4 * _rng.NextDouble()) * (hitCrit[i] ? CritMul : 1)));
            }
            long dmg = hitDmg.Sum(), before = g.Dmg, gold = (long)Math.Round(o[0].total * r.hits);
            int from = GStageOf(before).stage;
            g.Dmg += dmg;
            g.Hits[a] = g.Hits.GetValueOrDefault(a) + dmg;
            a.GRaidIn = g; a.GRaidWeek = _gWeek;
            a.Gold += gold;
            Did(a, "graid");
            Xp(a, r.xp);
            var st = GStageOf(g.Dmg);
            Answer(s, "graidHit", new
            {
                ok = true, dmg, gold, crits = hitCrit.Count(c => c), hits = r.hits, stageFrom = from, stageTo = st.stage,
                left = GLeft(a), pct = (float)st.into / st.hp, mul = r.mul, boss = GBoss().name, bossId = GBoss().id,
                before, hp0 = r.hp0, hitDmg, hitCrit,
            });
            if (st.stage > from) GSys(g, "[길드 레이드] " + a.Name + " 님이 " + (st.stage - 1) + "단계를 깼습니다!");
            foreach (var x in g.Members.Where(Online)) SendTo(x, GRaidView(x));
        }

        // The week closes: every hitter of a guild gets the join reward, a perStage for each ladder step the guild
        // reached, the rank reward (guilds past stage 1) and, the guild's top hitter, the mvp reward. A new week opens.
        partial void BeatGuild(DateTime now)
        {
            if (now < _gCloseAt) return;
            var rw = _gd.raid.rw;
            var ranked = GRanked();
            for (int k = 0; k < ranked.Count; k++)
            {
                var g = ranked[k];
                var st = GStageOf(g.Dmg);
                float here = st.stage - 1 + (float)st.into / st.hp;
                int boxes = rw.progress.Count(p => here >= p) + Math.Min(st.stage - 1, rw.stageCap);
                var byRank = st.stage < 2 ? null : k == 0 ? rw.rank1 : k < 3 ? rw.rank23 : k < 10 ? rw.top10 : null;
                var mvp = g.Hits.OrderByDescending(kv => kv.Value).First().Key;
                foreach (var x in g.Hits.Keys)
                {
                    var got = new List<GItemDef>(rw.join);
                    if (boxes > 0) got.Add(new GItemDef { id = rw.perStage, n = boxes });
                    if (byRank != null) got.AddRange(byRank);
                    if (x == mvp) got.AddRange(rw.mvp);
                    foreach (var it in got) Add(x, it.id, it.n);
                    if (!Online(x)) continue;
                    SendTo(x, new { t = "sys", only = true, text = "[길드 레이드] 이번 주 결산 · " + string.Join(", ", got.Select(it => _byId[it.id].name + " ×" + it.n)) });
                    SendTo(x, Prog(x));
                }
            }
            foreach (var g in _guilds) { g.Dmg = 0; g.Hits.Clear(); }
            _gWeek++;
            _gCloseAt = now.AddSeconds(_gd.raid.weekSec);
        }
    }
}
