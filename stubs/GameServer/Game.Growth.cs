// Stand-in for the game's server, the growth part: daily quests, attendance, titles, the avatar, the nickname,
// the tutorial, the miner's level and the mine's floor, and mining while away.
//   quest {which:id|"all"} → prog/questDone {ok,which,name,reward,count}; attend → prog/attendDone {ok,streak,cell,rewards,extras}
//   tclaim {id} → prog/titleClaim {ok,id,name,tier,reward} (+ a title shout); title {id|""} → prog/titleSet {ok,title,name}
//   avatar {n} → prog/avatarSet {ok,avatar}; rename {name} → prog/renamed {ok,name,cost,free}; tutorial → prog with tutEnh;
//   the first chest opened after the tutorial's free enhance → prog/chest with nearMiss (one piece of coal)
// Every prog carries the views level, floor, quest, attend and titles; a tick's prog (or a growth answer) carries
// lvUp/floorUp once; the first prog after a login away carries away* or tooLong (the shop part adds mailed).
// Tables beside the server: levels.json (XP per level, level bonuses and milestones, XP per thing, the away rules,
// the rename price), quests.json, attend.json, titles.json, floors.json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace TalleNo.GameServer
{
    public class GrowReward { public string id; public int n; }
    public class GrowMile { public int lv; public string id; public int n; }
    public class GrowAway { public int min = 300; public float eff = 0.3f; public int maxHours = 72; }
    public class GrowLevels
    {
        public long[] need;
        public float perLvGold, perLvFarm, xpTick, xpCrit, xpAway, xpQuest, xpAttend;
        public GrowMile[] miles;
        public GrowAway away = new GrowAway();
        public long renameCost;
        public Dictionary<string, string> xpSrc = new Dictionary<string, string>();   // a thing done → its row in the level sheet

    }
    public class GrowQuest { public string id, name, art, unit = "", did, reward; public long goal; public int rewardCount = 1; }
    public class GrowQuests { public GrowQuest[] list; public string allReward; public int allRewardCount = 1; }
    public class GrowAttend { public int every, cells, streakEvery; public GrowReward[] cycle; public GrowReward last, streakBonus, perfectBonus; }
    public class GrowTitle { public string id, name, desc, did; public int tier; public long goal; public GrowReward[] reward; }
    public class GrowZone { public int z; public string name, desc; }
    public class GrowFloor { public int n; public long need; public string name, desc; public bool notice; }
    public class GrowFloors { public int perZone = 25; public GrowZone[] zones; public GrowFloor[] list; }

    public partial class Account
    {
        public bool NickSet, TutGiven, TutChest, FlushNow;
        public int Lv = 1, FloorN = 1;
        public long XpHave;                           // XP within the level
        public string Done;                           // the last thing done (Did), which XP from another part is booked under
        public LvUpRec LvUp; public object FloorUp;   // sent once, with the next tick or growth answer
        public string Title = "";
        public HashSet<string> Titles = new HashSet<string>();
        public int AttMonth, AttCount, AttDays, Streak;
        public DateTime AttDay;
        public Dictionary<string, object> Back;       // the away fields for the first prog after a login
    }
    public class LvUpRec { public int from, to; public List<object> rewards = new List<object>(); }

    public partial class Msg { public string title; public int tt, lv; }

    // A start file may give a new account some XP and a record of gold mined.
    public partial class StartDef { public long xp, mined; }

    public partial class Game
    {
        GrowLevels _levels;
        GrowQuests _quests;
        GrowAttend _attend;
        GrowTitle[] _titles;
        GrowFloors _floors;

        partial void RoutesGrowth()
        {
            _levels = Data<GrowLevels>("levels.json");
            _quests = Data<GrowQuests>("quests.json");
            _attend = Data<GrowAttend>("attend.json");
            _titles = Data<GrowTitle[]>("titles.json");
            _floors = Data<GrowFloors>("floors.json");
            _routes["quest"] = Quest;
            _routes["attend"] = Attend;
            _routes["tclaim"] = TitleClaim;
            _routes["title"] = TitleSet;
            _routes["avatar"] = AvatarSet;
            _routes["rename"] = Rename;
            _routes["tutorial"] = Tutorial;
            if (_routes.TryGetValue("chest", out var chest)) _routes["chest"] = (s, n) => TutorialChest(s, n, chest);
        }

        // A growth answer carries the level and floor news of the XP it paid.
        void GrowReply(Session s, string act, object result) { s.Acc.FlushNow = true; Answer(s, act, result); }

        void Pay(Account a, string id, int n)
        {
            if (id == "gold") a.Gold += n; else Add(a, id, n);
        }

        // ---------- level ----------

        long Need(int lv) => _levels.need[Math.Min(lv, _levels.need.Length) - 1];
        float GoldPct(Account a) => (a.Lv - 1) * _levels.perLvGold;
        float Farm(Account a) => (a.Lv - 1) * _levels.perLvFarm;

        partial void DidGrowth(Account a, string what) { if (!what.StartsWith("xp")) a.Done = what; }

        partial void Xp(Account a, long n) => Gain(a, n, a.Done == null ? "etc" : _levels.xpSrc.GetValueOrDefault(a.Done, a.Done));

        // XP today by its source (a row of the level sheet); a level crossed pays its milestones and is told once.
        void Gain(Account a, long n, string src)
        {
            if (n <= 0) return;
            NewDay(a);
            Did(a, "xp", n);
            Did(a, "xp." + src, n);
            int from = a.Lv;
            var got = new List<object>();
            for (a.XpHave += n; a.XpHave >= Need(a.Lv);)
            {
                a.XpHave -= Need(a.Lv);
                a.Lv++;
                foreach (var m in _levels.miles.Where(m => m.lv == a.Lv)) { Pay(a, m.id, m.n); got.Add(new { m.id, m.n, m.lv }); }
            }
            if (a.Lv == from) return;
            a.LvUp ??= new LvUpRec { from = from };
            a.LvUp.to = a.Lv;
            a.LvUp.rewards.AddRange(got);
        }

        partial void OptsGrowth(Account a, List<OptRow> rows)
        {
            rows[0].total *= 1 + GoldPct(a) / 100f;
            rows[2].total += Farm(a);
        }

        // ---------- floor ----------

        GrowFloor FloorRow(int n) => _floors.list.Last(f => f.n <= n);
        int FloorByMined(Account a) => _floors.list.Last(f => f.need <= a.TotalMined).n;
        int Zone(int n) => (n - 1) / _floors.perZone + 1;

        void FloorCheck(Account a)
        {
            int n = FloorByMined(a);
            if (n <= a.FloorN) return;
            var f = FloorRow(n);
            a.FloorUp = new { n, from = a.FloorN, f.name, f.desc, f.notice };
            a.FloorN = n;
            if (f.notice) Shout(a, "floor", new Dictionary<string, object> { ["name"] = a.Name, ["floor"] = n, ["title"] = f.name, ["text"] = f.desc });
        }

        void Flush(Account a, Dictionary<string, object> p)
        {
            if (a.LvUp != null) p["lvUp"] = a.LvUp;
            if (a.FloorUp != null) p["floorUp"] = a.FloorUp;
            a.LvUp = null; a.FloorUp = null; a.FlushNow = false;
        }

        // ---------- the views in every prog ----------

        partial void ViewsGrowth(Account a, Dictionary<string, object> p)
        {
            GrowViews(a, p);
            p["renameCost"] = a.NickSet ? _levels.renameCost : 0;   // the first name is free
            p["effOff"] = _levels.away.eff;
            if (a.Back != null)
            {
                foreach (var kv in a.Back) p[kv.Key] = kv.Value;
                a.Back = null;
                Flush(a, p);
            }
            if (a.FlushNow) Flush(a, p);
        }

        void GrowViews(Account a, Dictionary<string, object> p)
        {
            var L = _levels;
            var next = L.miles.FirstOrDefault(m => m.lv > a.Lv);
            p["level"] = new
            {
                lv = a.Lv, xp = a.XpHave, need = Need(a.Lv), today = a.Today.GetValueOrDefault("xp"),
                goldPct = GoldPct(a), farm = Farm(a), L.perLvGold, L.perLvFarm,
                nextMile = next?.lv ?? 0, nextMileId = next?.id, nextMileN = next?.n ?? 0,
                miles = L.miles.Select(m => new { m.lv, m.id, m.n, done = a.Lv >= m.lv }),
                src = a.Today.Where(kv => kv.Key.StartsWith("xp.")).Select(kv => new { k = kv.Key.Substring(3), n = kv.Value }),
                L.xpTick, L.xpCrit,
            };
            var f = FloorRow(a.FloorN);
            var up = _floors.list.FirstOrDefault(r => r.n > a.FloorN);
            int z = Zone(a.FloorN), per = _floors.perZone;
            p["floor"] = new
            {
                n = a.FloorN, z, step = (a.FloorN - 1) % per + 1, max = _floors.list.Last().n, f.name, f.desc,
                mined = a.TotalMined, f.need, next = up?.need ?? 0, nextName = up?.name,
                list = _floors.list.Where(r => Zone(r.n) == z).Select(r => new { r.n, step = (r.n - 1) % per + 1, r.name, r.need, r.desc, r.notice }),
                zones = _floors.zones.Select(Z => new
                {
                    Z.z, from = (Z.z - 1) * per + 1, to = Z.z * per, Z.name, Z.desc,
                    need = _floors.list.Where(r => Zone(r.n) >= Z.z).Select(r => r.need).DefaultIfEmpty(0).Min(),
                    done = Z.z < z, cur = Z.z == z,
                }),
            };
            var qs = _quests.list.Select(q => new
            {
                q.id, q.name, q.art, q.unit, q.reward, cur = a.Today.GetValueOrDefault(q.did), q.goal, q.rewardCount,
                claimed = a.Today.ContainsKey("quest:" + q.id),
            }).ToArray();
            p["quest"] = new
            {
                list = qs, allDone = qs.All(q => q.claimed), allClaimed = a.Today.ContainsKey("quest:all"),
                _quests.allReward, _quests.allRewardCount,
            };
            var T = _attend;
            var today = DateTime.Now.Date;
            AttendMonth(a, today);
            bool done = a.AttDay == today;
            p["attend"] = new
            {
                month = today.Month, dayOfMonth = today.Day, daysInMonth = DateTime.DaysInMonth(today.Year, today.Month),
                T.cells, count = a.AttCount, today = done, T.every, table = Enumerable.Range(1, T.cells).Select(Cell),
                streak = a.AttDay >= today.AddDays(-1) ? a.Streak : 0, T.streakEvery, T.streakBonus,
                perfectOk = a.AttDays == (done ? today.Day : today.Day - 1), T.perfectBonus,
            };
            var ts = _titles.Select(t => new { t.id, t.name, t.desc, t.tier, ok = Record(a, t.did) >= t.goal, got = a.Titles.Contains(t.id), cur = Record(a, t.did), t.goal, t.reward }).ToArray();
            p["titles"] = new { list = ts, title = a.Title, claimable = ts.Count(t => t.ok && !t.got) };
        }

        long Record(Account a, string did) => did == "lv" ? a.Lv : did == "floor" ? a.FloorN : a.Ever.GetValueOrDefault(did);

        // ---------- ticks, logins, time away ----------

        partial void TickGrowth(Session s, int ticks, Dictionary<string, object> p)
        {
            var a = s.Acc;
            Gain(a, (long)Math.Round(ticks * _levels.xpTick + (int)p["tickCrits"] * _levels.xpCrit), "mine");
            FloorCheck(a);
            GrowViews(a, p);
            Flush(a, p);
        }

        partial void LoginGrowth(Session s, Dictionary<string, object> hi)
        {
            var a = s.Acc;
            if (hi["fresh"] is true) { a.XpHave = _start.xp; a.TotalMined += _start.mined; a.FloorN = FloorByMined(a); }
            hi["nickSet"] = a.NickSet;
        }

        // The time since the last paid tick is mined at the away rate; 5 minutes or more away (the client's own
        // threshold) shows the offline reward, more than maxHours pays nothing.
        partial void AwayGrowth(Account a)
        {
            if (a.TickAt == default) return;     // the first login: nothing was mining
            var rule = _levels.away;
            double secs = (DateTime.UtcNow - a.TickAt).TotalSeconds * _set.AwaySpeed;
            a.Back = new Dictionary<string, object>();
            if (secs > rule.maxHours * 3600.0) { a.Back["tooLong"] = true; return; }
            int ticks = (int)(secs / TickSeconds);
            NewDay(a);
            var (gold, crits, lines, drops) = Mine(a, ticks, rule.eff);
            Gain(a, (long)Math.Round(ticks * _levels.xpAway), "mine");
            FloorCheck(a);
            if (secs < rule.min) return;
            a.Back["away"] = (int)secs; a.Back["awayGold"] = gold; a.Back["awayCrits"] = crits;
            a.Back["awayLines"] = lines; a.Back["awayDropAt"] = 1;
            a.Back["awayDrops"] = drops.Select(kv => new { id = kv.Key, count = kv.Value }).ToArray();
        }

        // ---------- chat rows, the online list, profiles, the ranking ----------

        GrowTitle WornTitle(Account a) => _titles.FirstOrDefault(t => t.id == a.Title);

        partial void SayGrowth(Account a, Msg m) { m.title = WornTitle(a)?.name; m.tt = WornTitle(a)?.tier ?? 0; m.lv = a.Lv; }

        partial void WhoGrowth(Account a, Dictionary<string, object> row) { row["title"] = WornTitle(a)?.name ?? ""; row["tt"] = WornTitle(a)?.tier ?? 0; }

        partial void InspectGrowth(Account a, Dictionary<string, object> p)
        {
            p["title"] = WornTitle(a)?.name ?? ""; p["tt"] = WornTitle(a)?.tier ?? 0;
            if (p.TryGetValue("stats", out var st) && st is Dictionary<string, object> d)
            { d["lv"] = a.Lv; d["xp"] = a.XpHave; d["need"] = Need(a.Lv); d["titles"] = a.Titles.Count; }
        }

        partial void RankGrowth(Account a, string by, ref long v) { if (by == "lv") v = a.Lv; else if (by == "floor") v = a.FloorN; }

        // ---------- quests ----------

        void Quest(Session s, JsonObject n)
        {
            var a = s.Acc;
            NewDay(a);
            string which = Str(n, "which") ?? "";
            string name, reward;
            int count;
            if (which == "all")
            {
                if (!_quests.list.All(q => a.Today.ContainsKey("quest:" + q.id))) { s.Send(Err("오늘 퀘스트를 모두 받아야 받을 수 있습니다.")); return; }
                (name, reward, count) = ("오늘 퀘스트 전부", _quests.allReward, _quests.allRewardCount);
            }
            else
            {
                var q = _quests.list.FirstOrDefault(x => x.id == which);
                if (q == null) { s.Send(Err("없는 퀘스트입니다.")); return; }
                long cur = a.Today.GetValueOrDefault(q.did);
                if (cur < q.goal) { s.Send(Err("아직 다 하지 못했습니다. (" + cur.ToString("N0") + " / " + q.goal.ToString("N0") + ")")); return; }
                (name, reward, count) = (q.name, q.reward, q.rewardCount);
            }
            if (a.Today.ContainsKey("quest:" + which)) { s.Send(Err("이미 받은 보상입니다.")); return; }
            a.Today["quest:" + which] = 1;
            Pay(a, reward, count);
            if (which != "all") Did(a, "quest");
            Gain(a, (long)_levels.xpQuest, "questDone");
            GrowReply(s, "questDone", new { ok = true, which, name, reward, count });
        }

        // ---------- attendance: one cell a day, a missed day skips nothing but the streak ----------

        GrowReward Cell(int d) => d == _attend.cells ? _attend.last : _attend.cycle[(d - 1) % _attend.cycle.Length];

        static void AttendMonth(Account a, DateTime today)
        {
            int m = today.Year * 100 + today.Month;
            if (a.AttMonth != m) { a.AttMonth = m; a.AttCount = 0; a.AttDays = 0; }
        }

        void Attend(Session s, JsonObject n)
        {
            var a = s.Acc;
            var T = _attend;
            var today = DateTime.Now.Date;
            if (T.every <= 0) { s.Send(Err("지금은 출석을 받지 않습니다.")); return; }
            AttendMonth(a, today);
            if (a.AttDay == today) { s.Send(Err("오늘은 이미 출석했습니다. 내일 또 만나요.")); return; }
            a.Streak = a.AttDay == today.AddDays(-1) ? a.Streak + 1 : 1;
            a.AttDay = today;
            a.AttDays++;
            var rewards = new List<GrowReward>();
            var extras = new List<object>();
            void Give(GrowReward r, string why) { Pay(a, r.id, r.n); if (why == null) rewards.Add(r); else extras.Add(new { r.id, r.n, why }); }
            int cell = 0;
            if (a.AttCount < T.cells) Give(Cell(cell = ++a.AttCount), null);
            if (T.streakEvery > 0 && a.Streak % T.streakEvery == 0) Give(T.streakBonus, "streak");
            if (cell == T.cells && a.AttDays == today.Day) Give(T.perfectBonus, "perfect");
            Did(a, "attend");
            Gain(a, (long)_levels.xpAttend, "attendDone");
            GrowReply(s, "attendDone", new { ok = true, streak = a.Streak, cell, rewards, extras });
        }

        // ---------- titles ----------

        void TitleClaim(Session s, JsonObject n)
        {
            var a = s.Acc;
            var t = _titles.FirstOrDefault(x => x.id == Str(n, "id"));
            if (t == null) { s.Send(Err("없는 칭호입니다.")); return; }
            if (a.Titles.Contains(t.id)) { s.Send(Err("이미 받은 칭호입니다.")); return; }
            if (Record(a, t.did) < t.goal) { s.Send(Err("아직 조건을 채우지 못했습니다.")); return; }
            a.Titles.Add(t.id);
            foreach (var r in t.reward) Pay(a, r.id, r.n);
            Did(a, "title");
            GrowReply(s, "titleClaim", new { ok = true, t.id, t.name, t.tier, t.reward });
            Shout(a, "title", new Dictionary<string, object> { ["name"] = a.Name, ["title"] = t.name, ["tier"] = t.tier });
        }

        void TitleSet(Session s, JsonObject n)
        {
            var a = s.Acc;
            string id = Str(n, "id") ?? "";
            var t = _titles.FirstOrDefault(x => x.id == id);
            if (id.Length > 0 && (t == null || !a.Titles.Contains(id))) { s.Send(Err("받은 칭호만 달 수 있습니다.")); return; }
            a.Title = id;
            GrowReply(s, "titleSet", new { ok = true, title = id, name = t?.name ?? "" });
            Who();
        }

        // ---------- avatar, nickname, tutorial ----------

        void AvatarSet(Session s, JsonObject n)
        {
            int k = Int(n, "n", 0);
            if (k >= 30 && k <= 33) { s.Send(Err("후원자 전용 프로필이에요.")); return; }
            if (k < 1 || k > 9) { s.Send(Err("고를 수 없는 프로필 사진입니다.")); return; }
            s.Acc.Avatar = k;
            GrowReply(s, "avatarSet", new { ok = true, avatar = k });
            Who();
        }

        // The first name is free (a new account's nickSet is false until then); a later one costs renameCost.
        void Rename(Session s, JsonObject n)
        {
            var a = s.Acc;
            string name = (Str(n, "name") ?? "").Trim();
            if (name.Length < 2 || name.Length > 12) { s.Send(Err("닉네임은 2~12자로 정해 주세요.")); return; }
            if (name == a.Name && a.NickSet) { s.Send(Err("지금 닉네임과 같습니다.")); return; }
            if (_byUser.Values.Any(x => x != a && x.Name == name)) { s.Send(Err("이미 쓰고 있는 닉네임입니다.")); return; }
            long cost = a.NickSet ? _levels.renameCost : 0;
            if (a.Gold < cost) { s.Send(Err("골드가 모자랍니다. " + cost.ToString("N0") + " 골드가 필요합니다.")); return; }
            a.Gold -= cost;
            a.Name = name;
            a.NickSet = true;
            Did(a, "rename");
            GrowReply(s, "renamed", new { ok = true, name, cost, free = cost == 0 });
            Who();
        }

        // The tutorial's first start gives its free enhance (the chest its second step opens is in the start file); a
        // replay only shows the state.
        void Tutorial(Session s, JsonObject n)
        {
            var a = s.Acc;
            if (!a.TutGiven) { a.TutGiven = true; a.TutEnh = true; a.TutChest = true; }
            s.Send(Prog(a));
        }

        // The tutorial's chest: the first one opened after its free enhance is its near miss, one piece of coal (the
        // tour goes on when nearMiss comes); any other chest is the gear part's.
        void TutorialChest(Session s, JsonObject n, Action<Session, JsonObject> chest)
        {
            var a = s.Acc;
            if (!a.TutChest || a.TutEnh || (Str(n, "id") ?? "chest") != "chest" || Int(n, "count", 1) != 1 || CountOf(a, "chest") < 1) { chest(s, n); return; }
            a.TutChest = false;
            Take(a, "chest", 1);
            Add(a, "ore_coal", 1);
            Did(a, "chest"); Xp(a, 2);
            a.FlushNow = true;
            Answer(s, "chest", new { ok = true, reward = "ore_coal", count = 1, chest = "chest" }, more: new Dictionary<string, object> { ["nearMiss"] = true });
        }
    }
}
