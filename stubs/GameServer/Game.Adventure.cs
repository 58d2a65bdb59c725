// Stand-in for the game's server, the adventure part: dungeons, the world raid, pets, dispatch and carts.
// Requests and answers (prog with act and its result object, or err with a short Korean text):
//   dungeon {id} → dungeonDone: hits of the player's attack (the gold option, raised by an "atk" pet) and crit
//     until the boss falls or the time is up; a rare reward is shouted (kind dungeon)
//   raidview → raid (RaidView); raid → raidDone, and the new raid to everyone online; when the boss falls everyone
//     who hit it is paid (mailed) and a kill card is shouted; a boss spawns on the beat (kind raid, ev spawn)
//   hatch {id} → hatched, petequip {u} → petEquipped, petfeed {u,ores} → petFed, petfuse {us} → petFused,
//     petfree {u} → petFreed; the worn pet's skill counts in the options (gold, crit, farm) and in dungeons (atk)
//   disp {place,min,pet} → dispatchSent; a job that is due comes back on a tick (dispatchDone), its haul in the cart
//   cart → cartGot; cartblock → robBlocked; carts → prog (every prog holds the others' carts; act empty, so the
//     carts tab, which asks for them when it opens, is not opened again)
//   rob {name} → robStarted, and the owner a prog (act robbed, which redraws its open sheet) with the rob on its
//     cart; when the rob time is up the robber gets robTook with what it took and the owner a line and a prog; a
//     block gives the robber robTook with nothing and its try back
// Only returning jobs (and a --start file) fill the cart. The tables: dungeons.json, raid.json, pets.json, dispatch.json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace TalleNo.GameServer
{
    // dungeons.json: the daily dungeons and the weekday ones (a weekday dungeon's hp is hpK × the player's attack × timeSec).
    public class DgReward { public string id; public int n; public float min, pct; }
    public class DgDef { public string id, name, boss; public long hp; public int[] days; public DgReward[] rewards; }
    public class DgWeekDef { public int perDay; public float hpK; public DgDef[] list; }
    public class DgTable { public int perDay, timeSec; public float goldMul; public string ticket; public DgDef[] list; public DgWeekDef week; }

    // raid.json: the world raid boss; phases and rewards go to the client as they are.
    public class RaidPhaseDef { public string name; public float from, mult, critBonus; }
    public class RaidItemDef { public string id; public int n; }
    public class RaidRewardDef { public string tag; public RaidItemDef[] items; }
    public class RaidDef
    {
        public string name, boss;
        public long hpMax;
        public int perDay, hits, lifeMin, respawnSec;
        public float goldMul;
        public RaidPhaseDef[] phases;
        public RaidRewardDef[] rewards;   // the last row goes to everyone who hit, row k also to the k+1-th in damage
    }

    // pets.json: species (vals by rarity), egg tables (rarity weights), fuse odds by rarity, levels.
    public class PetSpDef { public string id, name, skill, label, unit; public float[] vals; }
    public class PetTable
    {
        public int max, lvMax, needBase, shoutFrom;
        public float lvStep;
        public string mode;
        public float[] fuseUp;
        public PetSpDef[] species;
        public Dictionary<string, float[]> eggs;
    }
    public class PetRec { public string u, sp; public int r, lv = 1; public long xp; }

    // dispatch.json: places, times, events on the way back, the cart and the rob rules.
    public class DispPlace { public string id, name; public float mul; public bool free, open = true; public string[] loot; }
    public class DispTime { public int min; public float k; public string name; }
    public class DispEvent { public string id, name, desc; public float mul, p; }
    public class DispTable
    {
        public int slots, matureMin, robAfterMin, robSec, robPerDay, blockPerDay, robbedPerDay;
        public float @base, costRate, robShare, matureFrom;
        public DispPlace[] places;
        public DispTime[] times;
        public DispEvent[] events;
    }
    public class DispJob { public string id, place, pet; public int min; public float petPct; public DateTime at, due; }
    public class CartLot { public string id; public int n; }
    public class StartJob { public string place; public int min, leftSec; }     // a start file's job: due in leftSec

    public partial class Account
    {
        public Dictionary<string, float> DgBest = new Dictionary<string, float>(), DgLast = new Dictionary<string, float>();
        public List<PetRec> Pets = new List<PetRec>();
        public string PetOn = "";
        public int PetSeq, JobSeq;
        public List<DispJob> Jobs = new List<DispJob>();
        public List<CartLot> Cart = new List<CartLot>();
        public DateTime CartAt, RobUntil;
        public Account RobBy;        // who is robbing this account's cart, until RobUntil
    }

    public partial class StartDef
    {
        public List<PetRec> pets = new List<PetRec>();
        public List<CartLot> cart = new List<CartLot>();
        public List<StartJob> jobs = new List<StartJob>();
    }

    public partial class Msg { public string pet; public int pr; }

    public partial class Game
    {
        DgTable _dg; RaidDef _rd; PetTable _pt; DispTable _dt;
        DgTable Dg => _dg ??= Data<DgTable>("dungeons.json");
        RaidDef Rd => _rd ??= Data<RaidDef>("raid.json");
        PetTable Pt => _pt ??= Data<PetTable>("pets.json");
        DispTable Dt => _dt ??= Data<DispTable>("dispatch.json");

        // The world raid: the first beat spawns a boss; hit damage by account for the boss now (or the last one).
        class RaidNow
        {
            public int n;
            public bool alive;
            public long hp;
            public string last;
            public DateTime spawnAt, until, nextAt, killedAt;
            public Dictionary<Account, long> dmg = new Dictionary<Account, long>();
        }
        readonly RaidNow _raidNow = new RaidNow();

        static readonly string[] PetOpts = { "gold", "crit", "farm" };

        partial void RoutesAdventure()
        {
            _routes["dungeon"] = Dungeon;
            _routes["raidview"] = (s, n) => s.Send(RaidView(s.Acc));
            _routes["raid"] = Raid;
            _routes["hatch"] = Hatch; _routes["petequip"] = PetEquip; _routes["petfeed"] = PetFeed;
            _routes["petfuse"] = PetFuse; _routes["petfree"] = PetFree;
            _routes["disp"] = Disp; _routes["cart"] = CartCollect; _routes["cartblock"] = CartBlock;
            _routes["carts"] = (s, n) => s.Send(Prog(s.Acc)); _routes["rob"] = Rob;
        }

        partial void NewAccountParts(Account a, StartDef st)
        {
            foreach (var x in st.pets) { x.u = "p" + (++a.PetSeq); a.Pets.Add(x); }
            var now = DateTime.UtcNow;
            foreach (var c in st.cart) CartAdd(a, c.id, c.n, now);
            foreach (var j in st.jobs)
                a.Jobs.Add(new DispJob { id = "j" + (++a.JobSeq), place = j.place, pet = "", min = j.min, due = now.AddSeconds(j.leftSec), at = now.AddSeconds(j.leftSec - j.min * 60) });
        }

        partial void ViewsAdventure(Account a, Dictionary<string, object> p)
        {
            p["dungeon"] = DungeonView(a);
            p["pet"] = new
            {
                on = a.PetOn, Pt.max, Pt.lvMax, eggs = CountOf(a, "pet_egg"), list = a.Pets.Select(x => PetRow(a, x)).ToArray(),
                Pt.species, rarityW = Pt.eggs["pet_egg"], Pt.fuseUp, Pt.mode,
            };
            p["dispatch"] = DispView(a, DateTime.UtcNow);
            p["carts"] = CartRows(a, DateTime.UtcNow);
        }

        partial void LoginAdventure(Session s, Dictionary<string, object> hi) => s.Send(RaidView(s.Acc));

        partial void SayAdventure(Account a, Msg m)
        {
            var x = Worn(a);
            if (x != null) { m.pet = x.sp; m.pr = x.r; }
        }

        // The pets (the worn one first) and the best record in each dungeon.
        partial void InspectAdventure(Account a, Dictionary<string, object> p)
        {
            if (p.GetValueOrDefault("stats") is Dictionary<string, object> st)
                st["dg"] = Dg.list.Concat(Dg.week.list).Where(d => a.DgBest.ContainsKey(d.id)).Select(d => new { d.id, d.name, best = a.DgBest[d.id] }).ToArray();
            p["pets"] = a.Pets.OrderByDescending(x => x.u == a.PetOn).ThenByDescending(x => x.r).Select(x =>
            {
                var sp = Sp(x.sp);
                return new { x.sp, sp.name, sp.label, sp.unit, x.r, x.lv, eff = PetVal(x, x.lv), rep = x.u == a.PetOn };
            }).ToArray();
        }

        // The worn pet's skill: crit and farm add to their option, gold adds its share of the gold option.
        partial void OptsAdventure(Account a, List<OptRow> rows)
        {
            var x = Worn(a);
            int o = x == null ? -1 : Array.IndexOf(PetOpts, Sp(x.sp).skill);
            if (o < 0) return;
            float v = PetVal(x, x.lv), add = o == 0 ? rows[0].total * v / 100f : v;
            rows[o].gear += add; rows[o].total += add;
        }

        // ── helpers ──

        static long Ms(DateTime t) => t == default ? 0 : new DateTimeOffset(t, TimeSpan.Zero).ToUnixTimeMilliseconds();
        int Used(Account a, string what) { NewDay(a); return (int)a.Today.GetValueOrDefault(what); }

        // An index drawn by the weights.
        int Draw(float[] w)
        {
            double t = _rng.NextDouble() * w.Sum();
            for (int i = 0; i < w.Length; i++) if ((t -= w[i]) < 0) return i;
            return w.Length - 1;
        }

        // Attack (the gold option, raised by a worn "atk" pet) and crit odds, for dungeons and the raid.
        (float atk, float crit) Fighter(Account a)
        {
            var o = Opts(a);
            var x = Worn(a);
            float pct = x != null && Sp(x.sp).skill == "atk" ? PetVal(x, x.lv) : 0f;
            return (o[0].total * (1 + pct / 100f), o[1].total / 100f);
        }

        // Up to n hits of about atk each (±10 %, a crit CritMul times), until hp is gone; the phase gives a
        // multiplier and extra crit odds for the hp left.
        List<(long d, bool crit)> Strike(float atk, float crit, int n, long hp, Func<long, (float mult, float crit)> phase)
        {
            var hits = new List<(long, bool)>();
            for (long left = hp; hits.Count < n && left > 0;)
            {
                var (m, cb) = phase(left);
                bool c = _rng.NextDouble() < crit + cb;
                long d = Math.Max(1, (long)Math.Round(atk * m * (0.9 + 0.2 * _rng.NextDouble()) * (c ? CritMul : 1)));
                hits.Add((d, c));
                left -= d;
            }
            return hits;
        }

        // ── dungeons ──

        long WeekHp(float atk) => Math.Max(1, (long)Math.Round(atk * Dg.timeSec * Dg.week.hpK));

        object DungeonView(Account a)
        {
            var (atk, crit) = Fighter(a);
            float dps = Math.Max(0.001f, atk * (1 + crit * (CritMul - 1)));
            object Row(DgDef d, long hp) => new
            {
                d.id, d.name, d.boss, hp, est = (int)Math.Ceiling(hp / dps), last = a.DgLast.GetValueOrDefault(d.id), best = a.DgBest.GetValueOrDefault(d.id),
                rewards = d.rewards.Select(r => new { r.id, _byId[r.id].name, r.n, r.min, r.pct }).ToArray(), open = true, d.days,
            };
            int dow = (int)DateTime.Now.DayOfWeek;
            var days = new[] { 1, 2, 3, 4, 5, 6, 0 }.Select(d =>
            {
                var w = d == 0 ? null : Dg.week.list.First(x => x.days.Contains(d));
                return new { dow = d, id = w?.id ?? "*", name = w?.name ?? "모든 요일 던전", today = d == dow };
            }).ToArray();
            return new
            {
                left = Dg.perDay - Used(a, "dgFree"), Dg.perDay, Dg.timeSec, tickets = CountOf(a, Dg.ticket), atk, crit, critMul = CritMul,
                list = Dg.list.Select(d => Row(d, d.hp)).ToArray(),
                raidLeft = Rd.perDay - Used(a, "raidFree"), raidPerDay = Rd.perDay,
                week = new { left = Dg.week.perDay - Used(a, "dgWeek"), Dg.week.perDay, dow, days, list = Dg.week.list.Select(d => Row(d, WeekHp(atk))).ToArray() },
            };
        }

        void Dungeon(Session s, JsonObject n)
        {
            var a = s.Acc;
            string id = Str(n, "id");
            var d = Dg.list.FirstOrDefault(x => x.id == id);
            var w = Dg.week.list.FirstOrDefault(x => x.id == id);
            if (d == null && w == null) { s.Send(Err("없는 던전입니다.")); return; }
            int dow = (int)DateTime.Now.DayOfWeek;
            bool ticket = false;
            if (w != null)
            {
                if (dow != 0 && !w.days.Contains(dow)) { s.Send(Err("오늘은 열리지 않는 요일 던전입니다.")); return; }
                if (Used(a, "dgWeek") >= Dg.week.perDay) { s.Send(Err("오늘 요일 던전은 다 돌았습니다. 내일 다시 오세요.")); return; }
                Did(a, "dgWeek");
                d = w;
            }
            else if (Used(a, "dgFree") < Dg.perDay) Did(a, "dgFree");
            else if (CountOf(a, Dg.ticket) > 0) { Take(a, Dg.ticket, 1); ticket = true; }
            else { s.Send(Err("오늘 입장 횟수를 다 썼습니다. 내일 다시 오세요.")); return; }

            var (atk, crit) = Fighter(a);
            long hp = w != null ? WeekHp(atk) : d.hp;
            var hits = Strike(atk, crit, Dg.timeSec, hp, _ => (1f, 0f));
            long dealt = hits.Sum(h => h.d);
            bool win = dealt >= hp;
            float ratio = Math.Min(1f, (float)dealt / hp);
            a.DgLast[d.id] = ratio;
            a.DgBest[d.id] = Math.Max(ratio, a.DgBest.GetValueOrDefault(d.id));
            long gold = (long)(Math.Min(dealt, hp) * Dg.goldMul);
            a.Gold += gold;
            // The reward: of those the damage opened, the one with the highest bar that wins its roll.
            var rw = d.rewards.Where(r => r.min <= ratio + 0.0001f).OrderByDescending(r => r.min).FirstOrDefault(r => _rng.NextDouble() * 100 < r.pct);
            object reward = null;
            if (rw != null)
            {
                var def = _byId[rw.id];
                Add(a, rw.id, rw.n);
                reward = new { rw.id, label = def.name, rw.n, rare = def.rarity >= 3 };
                if (def.rarity >= 3) Shout(a, "dungeon", new Dictionary<string, object> { ["name"] = a.Name, ["fromName"] = d.name, ["item"] = rw.id, ["rarity"] = def.rarity });
            }
            Did(a, "dungeon");
            if (win) Did(a, "dungeonWin");
            Xp(a, win ? 60 : 30);
            Answer(s, "dungeonDone", new
            {
                ok = true, d.id, d.name, d.boss, hp, win, ticket, ratio, seconds = hits.Count,
                dmg = hits.Select(h => h.d).ToArray(), crits = hits.Select(h => h.crit).ToArray(), gold,
                left = Dg.perDay - Used(a, "dgFree"), tickets = CountOf(a, Dg.ticket), reward,
                wday = w != null, wdayLeft = Dg.week.perDay - Used(a, "dgWeek"),
            });
        }

        // ── the world raid ──

        int Phase(long hp)
        {
            float f = (float)hp / Rd.hpMax;
            int i = 0;
            while (i + 1 < Rd.phases.Length && f <= Rd.phases[i + 1].from) i++;
            return i;
        }

        List<KeyValuePair<Account, long>> RaidRanks() => _raidNow.dmg.OrderByDescending(kv => kv.Value).ToList();

        object RaidTop()
        {
            long total = Math.Max(1, _raidNow.dmg.Values.Sum());
            return RaidRanks().Take(5).Select(kv => new { name = kv.Key.Name, dmg = kv.Value, share = (float)kv.Value / total }).ToArray();
        }

        Dictionary<string, object> RaidView(Account a)
        {
            var r = _raidNow;
            long mine = r.dmg.GetValueOrDefault(a), total = Math.Max(1, r.dmg.Values.Sum());
            return new Dictionary<string, object>
            {
                ["t"] = "raid", ["alive"] = r.alive, ["n"] = r.n, ["name"] = Rd.name, ["boss"] = Rd.boss, ["hp"] = r.hp, ["hpMax"] = Rd.hpMax,
                ["phase"] = Phase(r.hp), ["phaseName"] = Rd.phases[Phase(r.hp)].name, ["phases"] = Rd.phases,
                ["spawnAt"] = Ms(r.spawnAt), ["until"] = Ms(r.until), ["nextAt"] = Ms(r.nextAt), ["killedAt"] = Ms(r.killedAt),
                ["joined"] = r.dmg.Count, ["lastName"] = r.last, ["myDmg"] = mine, ["myShare"] = (float)mine / total,
                ["myRank"] = RaidRanks().FindIndex(kv => kv.Key == a) + 1, ["top"] = RaidTop(), ["rewards"] = Rd.rewards,
            };
        }

        void RaidToAll() { foreach (var o in _on) o.Send(RaidView(o.Acc)); }

        partial void BeatAdventure(DateTime now)
        {
            var r = _raidNow;
            if (!r.alive && now >= r.nextAt)
            {
                r.n++; r.alive = true; r.hp = Rd.hpMax; r.spawnAt = now; r.until = now.AddMinutes(Rd.lifeMin);
                r.killedAt = default; r.last = null; r.dmg.Clear();
                Shout(null, "raid", new Dictionary<string, object> { ["ev"] = "spawn", ["boss"] = Rd.boss, ["hp"] = Rd.hpMax, ["hpMax"] = Rd.hpMax });
                RaidToAll();
            }
            else if (r.alive && now >= r.until)
            {
                r.alive = false; r.nextAt = now.AddSeconds(Rd.respawnSec);
                Shout(null, "raid", new Dictionary<string, object> { ["ev"] = "ran", ["boss"] = Rd.boss, ["hp"] = r.hp, ["hpMax"] = Rd.hpMax, ["nextAt"] = Ms(r.nextAt) });
                RaidToAll();
            }
            foreach (var o in _byUser.Values.Where(x => x.RobBy != null && now >= x.RobUntil).ToList()) RobEnd(o);
        }

        void Raid(Session s, JsonObject n)
        {
            var a = s.Acc;
            var r = _raidNow;
            if (!r.alive) { s.Send(Err("지금은 용이 잠들어 있습니다.")); return; }
            bool ticket = false;
            if (Used(a, "raidFree") < Rd.perDay) Did(a, "raidFree");
            else if (CountOf(a, Dg.ticket) > 0) { Take(a, Dg.ticket, 1); ticket = true; }
            else { s.Send(Err("오늘 레이드 도전을 다 썼습니다. 내일 다시 오세요.")); return; }
            var (atk, crit) = Fighter(a);
            long before = r.hp;
            int phaseFrom = Phase(before);
            var hits = Strike(atk, crit, Rd.hits, before, hp => { var ph = Rd.phases[Phase(hp)]; return (ph.mult, ph.critBonus); });
            long mine = hits.Sum(h => h.d);
            r.hp = Math.Max(0, before - mine);
            r.dmg[a] = r.dmg.GetValueOrDefault(a) + mine;
            r.last = a.Name;
            long gold = (long)(Math.Min(mine, before) * Rd.goldMul);
            a.Gold += gold;
            Did(a, "raid");
            bool killed = r.hp == 0;
            string[] mailed = null;
            if (killed)
            {
                r.alive = false; r.killedAt = DateTime.UtcNow; r.nextAt = r.killedAt.AddSeconds(Rd.respawnSec);
                // Everyone who hit it gets the last reward row, the k-th in damage row k-1 too; mailed to those online.
                var ranks = RaidRanks();
                for (int i = 0; i < ranks.Count; i++)
                {
                    var who = ranks[i].Key;
                    var rows = Rd.rewards.Where((g, k) => k == i || k == Rd.rewards.Length - 1).ToList();
                    foreach (var it in rows.SelectMany(g => g.items)) Add(who, it.id, it.n);
                    var lines = rows.Select(g => "[레이드] " + Rd.boss + " 처치 보상 (" + g.tag + "): "
                        + string.Join(", ", g.items.Select(it => _byId[it.id].name + " ×" + it.n))).ToArray();
                    if (who == a) mailed = lines;
                    else if (Online(who)) { var q = Prog(who); q["mailed"] = lines; SendTo(who, q); }
                }
            }
            var ranked = RaidRanks();
            Answer(s, "raidDone", new
            {
                ok = true, ticket, killed, id = "raid", name = Rd.name, boss = Rd.boss, hpMax = Rd.hpMax, hpBefore = before, hpAfter = r.hp,
                total = r.dmg.Values.Sum(), gold, myDmg = mine, seconds = hits.Count, phaseFrom, phaseTo = Phase(r.hp),
                rank = ranked.FindIndex(kv => kv.Key == a) + 1, joined = r.dmg.Count, left = Rd.perDay - Used(a, "raidFree"),
                tickets = CountOf(a, Dg.ticket), myShare = (float)r.dmg[a] / Math.Max(1, r.dmg.Values.Sum()),
                dmg = hits.Select(h => new { who = a.Name, h.d, h.crit }).ToArray(), crits = hits.Select(h => h.crit).ToArray(),
            }, more: mailed == null ? null : new Dictionary<string, object> { ["mailed"] = mailed });
            if (killed)
                Shout(a, "raid", new Dictionary<string, object> { ["ev"] = "kill", ["boss"] = Rd.boss, ["top"] = RaidTop(), ["last"] = a.Name, ["joined"] = r.dmg.Count });
            else if (Phase(r.hp) > phaseFrom)
                Shout(a, "raid", new Dictionary<string, object> { ["ev"] = "phase", ["boss"] = Rd.boss, ["phase"] = Phase(r.hp), ["hp"] = r.hp, ["hpMax"] = Rd.hpMax, ["by"] = a.Name });
            RaidToAll();
        }

        // ── pets ──

        PetSpDef Sp(string id) => Pt.species.First(x => x.id == id);
        PetRec Worn(Account a) => a.Pets.Find(x => x.u == a.PetOn);
        static bool OnJob(Account a, string u) => a.Jobs.Any(j => j.pet == u);
        float PetVal(PetRec x, int lv) { var v = Sp(x.sp).vals; return v[Math.Min(x.r, v.Length - 1)] * (1 + Pt.lvStep * (lv - 1)); }
        long Need(PetRec x) => (long)Pt.needBase * x.lv * (x.r + 1);

        object PetRow(Account a, PetRec x)
        {
            var sp = Sp(x.sp);
            float v = PetVal(x, x.lv), mx = PetVal(x, Pt.lvMax);
            return new
            {
                x.u, x.sp, x.r, x.lv, x.xp, need = Need(x), value = v, max = mx, sp.name, sp.label, sp.unit, sp.skill,
                eff = v, effMax = mx, pv = v, pvMax = mx, active = x.u == a.PetOn,
            };
        }

        PetRec NewPet(Account a, int r)
        {
            var x = new PetRec { u = "p" + (++a.PetSeq), sp = Pt.species[_rng.Next(Pt.species.Length)].id, r = r };
            a.Pets.Add(x);
            return x;
        }

        // A pet of the request's "u" that is the account's and not out on a dispatch, else null (and an err sent).
        PetRec PetOf(Session s, string u)
        {
            var x = s.Acc.Pets.Find(p => p.u == u);
            if (x == null) s.Send(Err("없는 펫입니다."));
            else if (OnJob(s.Acc, u)) { s.Send(Err("파견 나간 펫입니다.")); x = null; }
            return x;
        }

        void Hatch(Session s, JsonObject n)
        {
            var a = s.Acc;
            string egg = Str(n, "id") ?? "pet_egg";
            if (!Pt.eggs.TryGetValue(egg, out var w) || CountOf(a, egg) <= 0) { s.Send(Err("부화할 알이 없습니다.")); return; }
            if (a.Pets.Count >= Pt.max) { s.Send(Err("사육장이 가득 찼습니다.")); return; }
            Take(a, egg, 1);
            var x = NewPet(a, Draw(w));
            bool first = !a.Ever.ContainsKey("hatch");
            Did(a, "hatch");
            if (x.r >= Pt.shoutFrom)
                Shout(a, "pet", new Dictionary<string, object> { ["name"] = a.Name, ["title"] = Sp(x.sp).name, ["rarity"] = x.r, ["sp"] = x.sp });
            Answer(s, "hatched", new { ok = true, first, pet = PetRow(a, x), egg });
        }

        void PetEquip(Session s, JsonObject n)
        {
            var a = s.Acc;
            string u = Str(n, "u") ?? "";
            var x = u == "" ? null : PetOf(s, u);
            if (u != "" && x == null) return;
            string off = a.PetOn;
            a.PetOn = u;
            Answer(s, "petEquipped", new { ok = true, u, off, pet = x == null ? null : PetRow(a, x) });
        }

        // Ores fed by their shop value; every need's worth is a level, up to lvMax.
        void PetFeed(Session s, JsonObject n)
        {
            var a = s.Acc;
            var x = PetOf(s, Str(n, "u"));
            if (x == null) return;
            if (x.lv >= Pt.lvMax) { s.Send(Err("최대 레벨입니다.")); return; }
            var ores = (n["ores"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(o => (id: Str(o, "id"), k: Int(o, "n", 0)))
                .GroupBy(o => o.id).Select(g => (id: g.Key, k: g.Sum(o => o.k))).ToList();
            if (ores.Count == 0 || ores.Any(o => o.id == null || !_byId.TryGetValue(o.id, out var d) || d.kind != "ore" || o.k <= 0 || CountOf(a, o.id) < o.k))
            { s.Send(Err("먹일 광석이 모자랍니다.")); return; }
            long value = 0;
            foreach (var (id, k) in ores) { Take(a, id, k); value += k * _byId[id].price; }
            int from = x.lv;
            x.xp += value;
            while (x.lv < Pt.lvMax && x.xp >= Need(x)) { x.xp -= Need(x); x.lv++; }
            if (x.lv >= Pt.lvMax) x.xp = 0;
            Answer(s, "petFed", new { ok = true, x.u, value, lvFrom = from, lvTo = x.lv, pet = PetRow(a, x) });
        }

        // Three pets of one rarity (not the worn one) make one pet: a rarity higher at fuseUp's odds, else the same.
        void PetFuse(Session s, JsonObject n)
        {
            var a = s.Acc;
            var us = (n["us"] as JsonArray ?? new JsonArray()).Select(e => e is JsonValue v && v.TryGetValue(out string u) ? u : null).Distinct().ToList();
            var xs = us.Select(u => a.Pets.Find(p => p.u == u)).ToList();
            if (xs.Count != 3 || xs.Any(x => x == null || x.r != xs[0].r)) { s.Send(Err("같은 등급 펫 셋을 고르세요.")); return; }
            if (xs.Any(x => x.u == a.PetOn || OnJob(a, x.u))) { s.Send(Err("데리고 다니거나 파견 나간 펫은 합칠 수 없습니다.")); return; }
            int r = xs[0].r;
            if (r >= Pt.fuseUp.Length) { s.Send(Err("더 올릴 수 없는 등급입니다.")); return; }
            bool up = _rng.NextDouble() < Pt.fuseUp[r];
            foreach (var x in xs) a.Pets.Remove(x);
            var made = NewPet(a, up ? r + 1 : r);
            Answer(s, "petFused", new { ok = true, up, chance = Pt.fuseUp[r], pet = PetRow(a, made) });
        }

        void PetFree(Session s, JsonObject n)
        {
            var a = s.Acc;
            var x = PetOf(s, Str(n, "u"));
            if (x == null) return;
            a.Pets.Remove(x);
            if (a.PetOn == x.u) a.PetOn = "";
            Answer(s, "petFreed", new { ok = true, pet = PetRow(a, x) });
        }

        // ── dispatch and carts ──

        // The haul's worth in gold, as the client's send preview reckons it.
        float Worth(DispPlace pl, DispTime t, float petPct) => Dt.@base * (t.min / 60f) * t.k * pl.mul * (1f + petPct / 100f);

        void CartAdd(Account a, string id, int n, DateTime now)
        {
            if (a.Cart.Count == 0) a.CartAt = now;
            var c = a.Cart.Find(x => x.id == id);
            if (c != null) c.n += n; else a.Cart.Add(new CartLot { id = id, n = n });
        }

        float Mature(Account a, DateTime now) => Math.Min(1f, Dt.matureFrom + (1 - Dt.matureFrom) * (float)((now - a.CartAt).TotalMinutes / Dt.matureMin));
        bool Robbable(Account a, DateTime now) => a.Cart.Count > 0 && a.RobBy == null && (now - a.CartAt).TotalMinutes >= Dt.robAfterMin && Used(a, "robbed") < Dt.robbedPerDay;
        bool Robbing(Account a) => _byUser.Values.Any(o => o.RobBy == a);
        static int LeftSec(DateTime due, DateTime now) => Math.Max(0, (int)Math.Ceiling((due - now).TotalSeconds));

        object DispView(Account a, DateTime now) => new
        {
            Dt.slots, Dt.places, Dt.times,
            jobs = a.Jobs.Select(j => new
            {
                j.id, j.place, Dt.places.First(p => p.id == j.place).name, j.pet, j.min, j.petPct, at = Ms(j.at), due = Ms(j.due), leftSec = LeftSec(j.due, now),
            }).ToArray(),
            pets = a.Pets.Where(x => x.u != a.PetOn && !OnJob(a, x.u)).Select(x => new { x.u, x.sp, x.r, pct = PetVal(x, x.lv) }).ToArray(),
            cart = new
            {
                items = a.Cart, at = Ms(a.CartAt), mature = a.Cart.Count == 0 ? 0f : Mature(a, now), Dt.matureMin,
                agedSec = a.Cart.Count == 0 ? 0 : (int)(now - a.CartAt).TotalSeconds,
                robbable = Robbable(a, now), rob = a.RobBy == null ? null : new { name = a.RobBy.Name, leftSec = LeftSec(a.RobUntil, now) },
            },
            robLeft = Dt.robPerDay - Used(a, "rob"), Dt.robPerDay, blockLeft = Dt.blockPerDay - Used(a, "block"), Dt.blockPerDay,
            robbedToday = Used(a, "robbed"), Dt.robbedPerDay, Dt.@base, Dt.costRate, Dt.robShare, Dt.matureFrom, Dt.robAfterMin,
            robGraceMin = Math.Max(1, (Dt.robSec + 59) / 60),
        };

        // Jobs that are due come back on a tick with their haul, which goes into the cart.
        partial void TickAdventure(Session s, int ticks, Dictionary<string, object> p)
        {
            var a = s.Acc;
            var now = DateTime.UtcNow;
            var due = a.Jobs.Where(j => now >= j.due).ToList();
            if (due.Count > 0) p["dispatchDone"] = due.Select(j => Return(a, j, now)).ToArray();
            ViewsAdventure(a, p);
        }

        object Return(Account a, DispJob j, DateTime now)
        {
            var pl = Dt.places.First(x => x.id == j.place);
            var ev = Dt.events.FirstOrDefault(e => _rng.NextDouble() < e.p);
            float worth = Worth(pl, Dt.times.First(t => t.min == j.min), j.petPct) * (ev?.mul ?? 1f);
            var items = pl.loot.Select(id => new CartLot { id = id, n = (int)Math.Ceiling(worth / pl.loot.Length / Math.Max(1, _byId[id].price)) }).ToArray();
            foreach (var it in items) CartAdd(a, it.id, it.n, now);
            a.Jobs.Remove(j);
            Did(a, "dispatch");
            return new { j.id, j.place, pl.name, j.pet, eventName = ev?.name, eventDesc = ev?.desc, @event = ev?.id, j.min, j.petPct, items, at = Ms(now) };
        }

        void Disp(Session s, JsonObject n)
        {
            var a = s.Acc;
            var pl = Dt.places.FirstOrDefault(x => x.id == Str(n, "place") && x.open);
            int min = Int(n, "min", 0);
            var t = Dt.times.FirstOrDefault(x => x.min == min);
            string pet = Str(n, "pet") ?? "";
            if (pl == null || t == null) { s.Send(Err("장소와 시간을 고르세요.")); return; }
            if (a.Jobs.Count >= Dt.slots) { s.Send(Err("빈 파견 칸이 없습니다.")); return; }
            var x = pet == "" ? null : PetOf(s, pet);
            if (pet != "" && x == null) return;
            if (x != null && x.u == a.PetOn) { s.Send(Err("데리고 다니는 펫은 보낼 수 없습니다.")); return; }
            float pct = x == null ? 0f : PetVal(x, x.lv);
            long cost = pl.free ? 0 : (long)Math.Round(Worth(pl, t, pct) * Dt.costRate);
            if (a.Gold < cost) { s.Send(Err("골드가 모자랍니다.")); return; }
            a.Gold -= cost;
            var now = DateTime.UtcNow;
            var j = new DispJob { id = "j" + (++a.JobSeq), place = pl.id, pet = pet, min = min, petPct = pct, at = now, due = now.AddMinutes(min) };
            a.Jobs.Add(j);
            Answer(s, "dispatchSent", new { place = pl.id, pl.name, min, due = Ms(j.due), cost });
        }

        // The cart's share by how long it stood (mature), into the bag.
        void CartCollect(Session s, JsonObject n)
        {
            var a = s.Acc;
            if (a.Cart.Count == 0) { s.Send(Err("광차가 비었습니다.")); return; }
            float m = Mature(a, DateTime.UtcNow);
            var got = a.Cart.Select(c => new CartLot { id = c.id, n = (int)Math.Ceiling(c.n * m) }).ToArray();
            foreach (var c in got) Add(a, c.id, c.n);
            a.Cart.Clear();
            Answer(s, "cart", new { ok = true, items = got, mature = m }, "cartGot");
        }

        // A prog with a rob result (robTook) for the robber.
        void RobTook(Account robber, string name, CartLot[] items)
        {
            var p = Prog(robber);
            p["robTook"] = new { name, items };
            SendTo(robber, p);
        }

        void CartBlock(Session s, JsonObject n)
        {
            var a = s.Acc;
            var by = a.RobBy;
            if (by == null) { s.Send(Err("지금 광차를 뒤지는 사람이 없습니다.")); return; }
            if (Used(a, "block") >= Dt.blockPerDay) { s.Send(Err("오늘은 더 막을 수 없습니다.")); return; }
            Did(a, "block");
            a.RobBy = null;
            by.Today["rob"] = Used(by, "rob") - 1;        // the robber gets the day's try back
            RobTook(by, a.Name, new CartLot[0]);
            Answer(s, "cartblock", new { name = by.Name }, "robBlocked");
        }

        // The others' carts that hold something or that this account is robbing, in every prog: the client keeps
        // the carts tab from each prog, so a prog without them would show an empty list.
        object[] CartRows(Account a, DateTime now)
        {
            bool busy = Robbing(a);
            return _byUser.Values.Where(o => o != a && (o.Cart.Count > 0 || o.RobBy == a)).Select(o => (object)new
            {
                name = o.Name, n = o.Cart.Count, items = o.Cart, agedSec = (int)(now - o.CartAt).TotalSeconds,
                waitSec = Math.Max(0, Dt.robAfterMin * 60 - (int)(now - o.CartAt).TotalSeconds),
                can = !busy && Robbable(o, now), mine = o.RobBy == a, mineLeftSec = o.RobBy == a ? LeftSec(o.RobUntil, now) : 0,
                why = o.RobBy != null ? "누가 뒤지는 중" : Used(o, "robbed") >= Dt.robbedPerDay ? "오늘은 더 털 수 없음" : busy ? "다른 광차를 뒤지는 중" : "",
            }).ToArray();
        }

        void Rob(Session s, JsonObject n)
        {
            var a = s.Acc;
            var now = DateTime.UtcNow;
            var o = _byUser.Values.FirstOrDefault(x => x.Name == Str(n, "name") && x != a);
            if (o == null) { s.Send(Err("털 수 없는 광차입니다.")); return; }
            if (Used(a, "rob") >= Dt.robPerDay) { s.Send(Err("오늘은 더 털 수 없습니다.")); return; }
            if (Robbing(a)) { s.Send(Err("이미 다른 광차를 뒤지고 있습니다.")); return; }
            if (!Robbable(o, now)) { s.Send(Err("지금은 털 수 없는 광차입니다.")); return; }
            Did(a, "rob");
            o.RobBy = a;
            o.RobUntil = now.AddSeconds(Dt.robSec);
            Robbed(o);
            Answer(s, "rob", new { name = o.Name, until = Ms(o.RobUntil) }, "robStarted");
        }

        // The rob time is up: the robber takes robShare of one kind in the cart; the owner is told.
        void RobEnd(Account o)
        {
            var by = o.RobBy;
            o.RobBy = null;
            var took = new CartLot[0];
            if (o.Cart.Count > 0)
            {
                var c = o.Cart[_rng.Next(o.Cart.Count)];
                int k = Math.Max(1, (int)(c.n * Dt.robShare));
                c.n -= k;
                if (c.n == 0) o.Cart.Remove(c);
                Add(by, c.id, k);
                took = new[] { new CartLot { id = c.id, n = k } };
                Did(o, "robbed");
                SendTo(o, new { t = "sys", only = true, text = by.Name + " 님이 광차에서 " + _byId[c.id].name + " " + k + "개를 털어 갔습니다." });
            }
            RobTook(by, o.Name, took);
            Robbed(o);
        }

        // The owner's state after a rob starts or ends; the act (one the client has no result for) redraws its open sheet.
        void Robbed(Account o)
        {
            var p = Prog(o);
            p["act"] = "robbed";
            SendTo(o, p);
        }
    }
}
