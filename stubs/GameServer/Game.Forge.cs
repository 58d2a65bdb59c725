// Stand-in for the game's server, the forge and the furnace (forge.json beside the server):
//   fuseEquip {ats:[3 bag indexes]} → prog/fuseEquipDone {ok,used,tier,burst,reward,rarity}: one piece a tier up, the same, a tier down or none
//   recomb {ats:[2]} → prog/recombDone {ok,used,reward,rarity}: a new piece of the same tier
//   fuseEquipAll → prog/fuseEquipAllDone {ok,n,results[]}: every tier up to 전설, three of the lightest at a time
//   fuse {id,times} → prog/fuse {ok,id,used,tier,burst,reward} (+fuseAgg,fuseN,batchFull when times > 1): fuseCount ores a lot
//   ascend {at} → prog/ascend, taecho {at} → prog/taechoRes {ok,reward,used,burst,prism,refund,fails,nextChance}
//   craft → prog/craft {ok,reward}: prismNeed prisms → an artifact
//   chestcraft {id,n} → prog/chestCrafted {ok,success,id,oreId,oreN,today,cap,p,tries,made,failed,oreUsed}
//   fuel {id,lots} → prog/fueled {ok,id,lots,until,hours,used}; while it burns the mining rate is fuel.mul times higher
// Locked pieces and the basic pickaxe are never used up; worn pieces are not in the bag, so no index names them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace TalleNo.GameServer
{
    // forge.json: view holds the numbers every prog carries as they are (odds, counts); failStep is what each
    // failed ascend or taecho adds to the next one's chance; artifact/taecho weigh the pieces those give.
    public class ForgeDef
    {
        public Dictionary<string, double> view;
        public double failStep;
        public int bagMax, shoutFrom, xp;
        public Dictionary<string, int> artifact, taecho;
        public ForgeFuel fuel;
        public List<ForgeCraftRow> chestCraft;
    }
    public class ForgeFuel { public float mul; public int capH; public List<ForgeFuelRow> table; }
    public class ForgeFuelRow { public string id; public int n; public float hours; }
    public class ForgeCraftRow { public string id, oreId; public int oreN, cap, max; public float p; }
    // One fused lot, as the client's FuseEquipOne and FuseResult read it.
    public class ForgeLot { public string reward; public int rarity, tier; public bool burst; public string[] usedIds; }

    public partial class Account
    {
        public int AscendFails, TaechoFails;
        public long FuelUntil;       // unix ms; the furnace burns until then
    }

    public partial class Game
    {
        ForgeDef Forge;

        partial void RoutesForge()
        {
            Forge = Data<ForgeDef>("forge.json");
            _routes["fuseEquip"] = FuseEquip;
            _routes["recomb"] = Recomb;
            _routes["fuseEquipAll"] = FuseEquipAll;
            _routes["fuse"] = FuseOre;
            _routes["ascend"] = (s, n) => Ascend(s, Int(n, "at", -1), false);
            _routes["taecho"] = (s, n) => Ascend(s, Int(n, "at", -1), true);
            _routes["craft"] = PrismCraft;
            _routes["chestcraft"] = ChestCraft;
            _routes["fuel"] = Fuel;
        }

        partial void ViewsForge(Account a, Dictionary<string, object> p)
        {
            foreach (var kv in Forge.view) p[kv.Key] = kv.Value;
            p["ascendChance"] = ForgeChance(a, false); p["ascendFail"] = a.AscendFails;
            p["taechoChance"] = ForgeChance(a, true); p["taechoFail"] = a.TaechoFails;
            var f = Forge.fuel;
            p["fuel"] = new
            {
                until = a.FuelUntil, left = Math.Max(0, (a.FuelUntil - NowMs()) / 1000), f.mul, f.capH,
                table = f.table.Select(r => new { r.id, r.n, r.hours, have = ForgeHave(a, r.id) }).ToArray(),
            };
            p["chestCraft"] = Forge.chestCraft.Select(r =>
            {
                int today = (int)a.Today.GetValueOrDefault("chestcraft." + r.id), have = ForgeHave(a, r.oreId);
                int max = Math.Min(Math.Min(r.max, r.cap > 0 ? r.cap - today : r.max), have / r.oreN);
                return new { r.id, r.oreId, r.oreN, r.p, r.cap, today, have, max = Math.Max(0, max) };
            }).ToArray();
        }

        // The furnace raises the rate of the ticks counted while it burns.
        partial void MulForge(Account a, ref double mul) { if (a.FuelUntil > NowMs()) mul *= Forge.fuel.mul; }

        static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        int ForgeV(string k) => (int)Forge.view[k];
        double ForgeChance(Account a, bool tae) =>
            Math.Min(1, Forge.view[tae ? "taechoChance" : "ascendChance"] + Forge.failStep * (tae ? a.TaechoFails : a.AscendFails));
        int ForgeHave(Account a, string id) => a.Bag.Where(b => b.id == id).Sum(b => b.count);
        static bool ForgeFree(ItemDef d, Stack b) => d.kind == "equip" && b.id != "eq_pick_basic" && !b.@lock;
        int ForgeTier(Stack b) => _byId[b.id].rarity;

        // Takes n of a stackable thing (the caller has checked there are enough).
        void ForgeTake(Account a, string id, int n)
        {
            foreach (var b in a.Bag.Where(b => b.id == id).ToList())
            {
                int k = Math.Min(n, b.count);
                b.count -= k; n -= k;
                if (b.count == 0) a.Bag.Remove(b);
            }
        }

        // A new, unappraised piece of that tier, any slot.
        string ForgePiece(int rarity)
        {
            var ps = _items.Where(d => d.kind == "equip" && d.rarity == rarity && d.id != "eq_pick_basic").ToList();
            return ps[_rng.Next(ps.Count)].id;
        }

        string ForgeWeighted(Dictionary<string, int> w)
        {
            int x = _rng.Next(w.Values.Sum());
            foreach (var kv in w) if ((x -= kv.Value) < 0) return kv.Key;
            return w.Keys.Last();
        }

        // A forged piece of 전설 or better is shouted to everyone (the client's RareCard: "… 합성 성공!").
        void ForgeGot(Account a, string reward, string from)
        {
            Add(a, reward, 1);
            int r = _byId[reward].rarity;
            if (r >= Forge.shoutFrom)
                Shout(a, "fuse", new Dictionary<string, object> { ["name"] = a.Name, ["item"] = reward, ["rarity"] = r, ["fromName"] = from });
        }

        // The bag pieces named by ats: distinct, unlocked equipment of one tier up to maxR.
        List<Stack> ForgePick(Session s, JsonObject n, int need, int maxR)
        {
            var a = s.Acc;
            var ats = (n["ats"] as JsonArray ?? new JsonArray()).Select(x => x is JsonValue v && v.TryGetValue(out int i) ? i : -1).Distinct().ToList();
            string err = ats.Count != need ? "같은 등급 장비 " + need + "개를 고르세요."
                : ats.Any(i => i < 0 || i >= a.Bag.Count) ? "가방에 없는 장비입니다."
                : ats.Any(i => a.Bag[i].@lock) ? "잠긴 장비는 쓸 수 없습니다. 잠금을 풀고 하세요."
                : ats.Any(i => !ForgeFree(_byId[a.Bag[i].id], a.Bag[i])) ? "장비만 쓸 수 있습니다. (기본 곡괭이 제외)"
                : ats.Select(i => ForgeTier(a.Bag[i])).Distinct().Count() > 1 ? "같은 등급 장비끼리만 됩니다."
                : ForgeTier(a.Bag[ats[0]]) > maxR ? "이 등급은 여기서 쓸 수 없습니다." : null;
            if (err != null) { s.Send(Err(err)); return null; }
            return ats.Select(i => a.Bag[i]).ToList();
        }

        // Three pieces of one tier → a tier up, the same, a tier down (never below 일반) or nothing (burst).
        ForgeLot FuseLot(Account a, List<Stack> pieces)
        {
            var v = Forge.view;
            int r = ForgeTier(pieces[0]);
            foreach (var b in pieces) a.Bag.Remove(b);
            double up = (r == 4 ? v["fuseEquipUpMythic"] : v["fuseEquipUp"]) + (r == 0 ? v["fuseEquipDown"] : 0), down = r > 0 ? v["fuseEquipDown"] : 0;
            double x = _rng.NextDouble();
            var lot = new ForgeLot { rarity = r, usedIds = pieces.Select(b => b.id).ToArray() };
            if (x < up) lot.tier = 1;
            else if (x < up + down) lot.tier = -1;
            else lot.burst = x < up + down + v["fuseEquipBurst"];
            if (!lot.burst) { lot.reward = ForgePiece(r + lot.tier); ForgeGot(a, lot.reward, "장비"); }
            return lot;
        }

        void FuseEquip(Session s, JsonObject n)
        {
            var pieces = ForgePick(s, n, 3, 4);
            if (pieces == null) return;
            var l = FuseLot(s.Acc, pieces);
            Did(s.Acc, "fuse"); Xp(s.Acc, Forge.xp);
            Answer(s, "fuseEquipDone", new { ok = true, used = l.usedIds, l.tier, l.burst, l.reward, l.rarity });
        }

        void Recomb(Session s, JsonObject n)
        {
            var pieces = ForgePick(s, n, 2, 6);
            if (pieces == null) return;
            int r = ForgeTier(pieces[0]);
            foreach (var b in pieces) s.Acc.Bag.Remove(b);
            string reward = ForgePiece(r);
            Add(s.Acc, reward, 1);
            Did(s.Acc, "recomb"); Xp(s.Acc, Forge.xp);
            Answer(s, "recombDone", new { ok = true, used = pieces.Select(b => b.id).ToArray(), reward, rarity = r });
        }

        // The lowest value first (unappraised, then by rolls and plus), as the client's WeightOf orders them.
        void FuseEquipAll(Session s, JsonObject n)
        {
            var a = s.Acc;
            var lots = new List<List<Stack>>();
            for (int r = 0; r <= 4; r++)
            {
                var c = a.Bag.Where(b => ForgeFree(_byId[b.id], b) && ForgeTier(b) == r)
                    .OrderBy(b => b.graded ? (b.roll?.Sum() ?? 0) + b.plus * 10 : -1).ToList();
                for (int i = 0; i + 3 <= c.Count; i += 3) lots.Add(c.GetRange(i, 3));
            }
            if (lots.Count == 0) { s.Send(Err("같은 등급 장비가 3개씩 있어야 합니다. (잠근 장비 제외)")); return; }
            var results = lots.Select(l => FuseLot(a, l)).ToList();
            Did(a, "fuse", results.Count); Xp(a, Forge.xp * results.Count);
            Answer(s, "fuseEquipAllDone", new
            {
                ok = true, n = results.Count,
                results = results.Select(l => new { l.rarity, l.tier, l.burst, l.reward, used = l.usedIds }).ToArray(),
            });
        }

        // fuseCount ores of one kind a lot → a piece of the ore's tier, shifted by the odds (two up at best, up to 신화).
        void FuseOre(Session s, JsonObject n)
        {
            var a = s.Acc;
            string id = Str(n, "id");
            int times = Int(n, "times", 1), per = ForgeV("fuseCount");
            if (id == null || !_byId.TryGetValue(id, out var d) || d.kind != "ore" || d.drop <= 0) { s.Send(Err("조합할 수 없는 것입니다.")); return; }
            if (times < 1) { s.Send(Err("묶음 수가 잘못되었습니다.")); return; }
            int have = ForgeHave(a, id);
            if (have < per * times) { s.Send(Err(d.name + "이 모자랍니다. (" + (per * times).ToString("N0") + "개 필요 · 지금 " + have.ToString("N0") + "개)")); return; }
            if (a.Bag.Count >= Forge.bagMax) { s.Send(Err("가방이 가득 찼습니다.")); return; }
            var v = Forge.view;
            var lots = new List<ForgeLot>();
            while (lots.Count < times && a.Bag.Count < Forge.bagMax)
            {
                ForgeTake(a, id, per);
                double x = _rng.NextDouble();
                var l = new ForgeLot();
                if (x < v["fuseDown"]) l.tier = -1;
                else if (x < v["fuseDown"] + v["fuseSame"]) l.tier = 0;
                else if (x < v["fuseDown"] + v["fuseSame"] + v["fuseUp"]) l.tier = 1;
                else if (x < v["fuseDown"] + v["fuseSame"] + v["fuseUp"] + v["fuseUp2"]) l.tier = 2;
                else l.burst = true;
                l.tier = Math.Clamp(d.rarity + l.tier, 0, 5) - d.rarity;
                if (!l.burst) { l.reward = ForgePiece(d.rarity + l.tier); ForgeGot(a, l.reward, d.name); }
                lots.Add(l);
            }
            Did(a, "fuse", lots.Count); Xp(a, Forge.xp * lots.Count);
            var best = lots.Where(l => !l.burst).OrderByDescending(l => _byId[l.reward].rarity).FirstOrDefault() ?? lots[0];
            var more = new Dictionary<string, object>();
            if (times > 1)
            {
                more["fuseAgg"] = lots.GroupBy(l => (l.reward ?? "", l.tier, l.burst))
                    .Select(g => new { reward = g.Key.Item1, g.Key.tier, g.Key.burst, n = g.Count() }).ToArray();
                more["fuseN"] = lots.Count;
                if (lots.Count < times) more["batchFull"] = Forge.bagMax;
            }
            Answer(s, "fuse", new { ok = true, id, used = per * lots.Count, best.tier, best.burst, best.reward }, more: more);
        }

        // 승급: ascendNeed unlocked 신화 (the chosen one first, then in bag order) → an artifact, or a prism and a
        // better chance next time. 태초: taechoNeed artifacts + taechoOre moonstones → a 태초 piece, or half the moonstones back.
        void Ascend(Session s, int at, bool tae)
        {
            var a = s.Acc;
            int r = tae ? 6 : 5, need = ForgeV(tae ? "taechoNeed" : "ascendNeed"), ore = tae ? ForgeV("taechoOre") : 0;
            string what = tae ? "아티팩트" : "신화";
            if (at < 0 || at >= a.Bag.Count || ForgeTier(a.Bag[at]) != r || !ForgeFree(_byId[a.Bag[at].id], a.Bag[at]))
            { s.Send(Err("잠그지 않은 " + what + " 장비를 고르세요.")); return; }
            var pieces = new List<Stack> { a.Bag[at] };
            pieces.AddRange(a.Bag.Where(b => b != pieces[0] && ForgeFree(_byId[b.id], b) && ForgeTier(b) == r).Take(need - 1));
            if (pieces.Count < need) { s.Send(Err("잠그지 않은 " + what + " 장비가 " + need + "개 필요합니다. (지금 " + pieces.Count + "개)")); return; }
            if (ForgeHave(a, "ore_moon") < ore) { s.Send(Err("월장석 " + ore + "개가 필요합니다. (지금 " + ForgeHave(a, "ore_moon") + "개)")); return; }
            double chance = ForgeChance(a, tae);
            foreach (var b in pieces) a.Bag.Remove(b);
            if (ore > 0) ForgeTake(a, "ore_moon", ore);
            string reward = null;
            int prism = 0, refund = 0;
            if (_rng.NextDouble() < chance)
            {
                reward = ForgeWeighted(tae ? Forge.taecho : Forge.artifact);
                ForgeGot(a, reward, what);
                if (tae) a.TaechoFails = 0; else a.AscendFails = 0;
            }
            else if (tae) { refund = ore / 2; if (refund > 0) Add(a, "ore_moon", refund); a.TaechoFails++; }
            else { prism = 1; Add(a, "prism", 1); a.AscendFails++; }
            Did(a, tae ? "taecho" : "ascend"); Xp(a, Forge.xp * need);
            Answer(s, tae ? "taechoRes" : "ascend", new
            {
                ok = true, reward, used = pieces.Select(b => b.id).ToArray(), burst = reward == null, prism, refund,
                fails = tae ? a.TaechoFails : a.AscendFails, nextChance = ForgeChance(a, tae),
            });
        }

        void PrismCraft(Session s, JsonObject n)
        {
            var a = s.Acc;
            int need = ForgeV("prismNeed"), have = ForgeHave(a, "prism");
            if (have < need) { s.Send(Err("프리즘 원석이 " + need + "개 필요합니다. (지금 " + have + "개)")); return; }
            ForgeTake(a, "prism", need);
            string reward = ForgeWeighted(Forge.artifact);
            ForgeGot(a, reward, "프리즘 원석");
            Did(a, "craft"); Xp(a, Forge.xp);
            Answer(s, "craft", new { ok = true, reward });
        }

        // n tries of one recipe, each using oreN ores and making a chest with chance p; cap tries a day.
        void ChestCraft(Session s, JsonObject n)
        {
            var a = s.Acc;
            var r = Forge.chestCraft.FirstOrDefault(c => c.id == Str(n, "id"));
            int k = Int(n, "n", 1);
            if (r == null) { s.Send(Err("만들 수 없는 상자입니다.")); return; }
            int today = (int)a.Today.GetValueOrDefault("chestcraft." + r.id), have = ForgeHave(a, r.oreId);
            if (k < 1 || k > r.max) { s.Send(Err("한 번에 1~" + r.max + "개까지 만들 수 있습니다.")); return; }
            if (r.cap > 0 && today + k > r.cap) { s.Send(Err("오늘은 " + (r.cap - today) + "개까지 더 만들 수 있습니다. (하루 " + r.cap + "개)")); return; }
            if (have < r.oreN * k) { s.Send(Err(_byId[r.oreId].name + "이 모자랍니다. (" + r.oreN * k + "개 필요 · 지금 " + have + "개)")); return; }
            ForgeTake(a, r.oreId, r.oreN * k);
            int made = Enumerable.Range(0, k).Count(_ => _rng.NextDouble() < r.p);
            if (made > 0) Add(a, r.id, made);
            Did(a, "chestcraft." + r.id, k); Did(a, "chestcraft", made); Xp(a, Forge.xp * k);
            Answer(s, "chestCrafted", new
            {
                ok = true, success = made > 0, r.id, r.oreId, r.oreN, today = today + k, r.cap, r.p,
                tries = k, made, failed = k - made, oreUsed = r.oreN * k,
            });
        }

        // lots × n ores of a fuel row add lots × hours to the furnace, up to capH hours ahead.
        void Fuel(Session s, JsonObject n)
        {
            var a = s.Acc;
            var f = Forge.fuel;
            var r = f.table.FirstOrDefault(x => x.id == Str(n, "id"));
            int lots = Int(n, "lots", 1);
            if (r == null) { s.Send(Err("화로에 넣을 수 없는 것입니다.")); return; }
            if (lots < 1) { s.Send(Err("태울 묶음 수가 잘못되었습니다.")); return; }
            if (ForgeHave(a, r.id) < r.n * lots) { s.Send(Err(_byId[r.id].name + "이 모자랍니다. (" + r.n * lots + "개 필요)")); return; }
            long now = NowMs(), from = Math.Max(now, a.FuelUntil), add = (long)(r.hours * lots * 3600000);
            if (from + add - now > f.capH * 3600000L + 1000) { s.Send(Err("화로가 가득 찼습니다. " + f.capH + "시간까지 채울 수 있습니다.")); return; }
            ForgeTake(a, r.id, r.n * lots);
            a.FuelUntil = from + add;
            Did(a, "fuel", lots); Xp(a, Forge.xp * lots);
            Answer(s, "fueled", new { ok = true, r.id, lots, until = a.FuelUntil, hours = r.hours * lots, used = r.n * lots });
        }
    }
}
