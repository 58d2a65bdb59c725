// Stand-in for the game's server, the gear part: enhancing, the bag's actions, chests and pick-3, refining.
// Requests and answers (prog with act and its result object, or err with a short Korean text):
//   enhance {scrolls,mode,times,slot,guard} → enhance (+batch, enhanceAll when times > 1); a high one is shouted
//   equip {at} → equip                unequip {slot} → unequip              lock {at,on} → lock
//   appraise {at} | {all} → appraise (+appraiseAll)                        reroll {at|slot} → reroll (tk_reroll)
//   enhreset {at|slot} → enhreset (tk_reset)                               optreset {opt,at|slot} → optreset (tk_pick)
//   chest {count,id} → chest (+chestAll, chestAllN, chestOpened); chest_pick → pick3Open; chest_gold → goldChest {act:open}
//   pick3 {i} → pick3Done             gchest {act:double|take} → goldChest  refine {at,slot} → refineRes
// "at" is a bag index, "slot" a worn piece's EquipSlot. The table is gear.json beside the server (enhance gains and
// odds, break, tickets' reroll shift, refine, chests).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace TalleNo.GameServer
{
    // gear.json: the fields the client reads under the same names, and the server's own few.
    public class GearDef
    {
        public float[] weights, gainFixed, gainMin, gainMax, breakBy;
        public int breakFrom, shoutFrom, gearEnhanceMax;
        public float gearCostMul;
        public float[] rerollShift, refineChance, refineGoldMul;
        public int refineMax, moonFloor, jackpotMul;
        public float refineMul, refinePity, jackpotChance;
        public string[] refineOreId;
        public int[] refineOreN, chestOreMin, chestOreMax, chestScroll;
        public long[] refineGold;
        public ChestInfoDef chestInfo;
    }

    // The client's ChestInfo: the plain chest's shares, the rarity weights, the gold chest's ladder.
    public class ChestInfoDef
    {
        public float scroll, equip, ore, pick, gold;
        public float[] rarity, pickRarity;
        public GoldChestDef goldChest;
    }
    public class GoldChestDef { public int minMinutes, maxMinutes, doubleMax; public float[] muls, weights; }

    // A gold chest opened and not yet taken.
    public class GoldRun { public long @base, amount; public int minutes, mulIdx, doubles; public float mul; }

    public partial class Account
    {
        public int BestPlus;         // the highest plus this account has reached
        public string[] Pick3;       // pick-3 candidates waiting for a choice
        public GoldRun GoldBox;      // a gold chest waiting for double or take
    }

    public partial class Game
    {
        GearDef _gear;
        GearDef G => _gear ??= Data<GearDef>("gear.json");
        // The gear part's draws: seeded by --seed like _rng, on their own so that mining ticks don't shift them.
        Random _gearRng;
        Random Rng => _gearRng ??= _set.Seed.HasValue ? new Random(_set.Seed.Value) : new Random();

        partial void RoutesGear()
        {
            _routes["enhance"] = Enhance;
            _routes["equip"] = Equip; _routes["unequip"] = Unequip; _routes["lock"] = Lock;
            _routes["appraise"] = Appraise; _routes["reroll"] = Reroll; _routes["enhreset"] = EnhReset; _routes["optreset"] = OptReset;
            _routes["chest"] = Chest; _routes["pick3"] = Pick3; _routes["gchest"] = GoldChest; _routes["refine"] = Refine;
        }

        partial void ViewsGear(Account a, Dictionary<string, object> p)
        {
            p["gainFixed"] = G.gainFixed; p["gainMin"] = G.gainMin; p["gainMax"] = G.gainMax; p["weights"] = G.weights;
            p["breakFrom"] = G.breakFrom; p["breakBy"] = G.breakBy; p["shoutFrom"] = G.shoutFrom;
            p["gearEnhanceMax"] = G.gearEnhanceMax; p["tutEnh"] = a.TutEnh;
            p["gearEnh"] = a.Equipped.Where(w => w.slot > 0).Select(GearRow).ToArray();
            p["rerollShift"] = G.rerollShift;
            p["refineMax"] = G.refineMax; p["refineMul"] = G.refineMul; p["refineOreId"] = G.refineOreId; p["refineOreN"] = G.refineOreN;
            p["refineChance"] = G.refineChance; p["refinePity"] = G.refinePity; p["refineGold"] = G.refineGold;
            p["refineGoldMul"] = G.refineGoldMul; p["moonFloor"] = G.moonFloor;
            p["chestInfo"] = G.chestInfo; p["chestOreMin"] = G.chestOreMin; p["chestOreMax"] = G.chestOreMax;
            if (a.Pick3 != null) p["pick3"] = a.Pick3;
        }

        // Refined stars raise a worn piece's appraised values by refineMul each.
        partial void OptsGear(Account a, List<OptRow> rows)
        {
            foreach (var w in a.Equipped.Where(w => w.star > 0))
                for (int o = 0; o < 3; o++)
                {
                    float v = (w.graded ? At(w.roll, o) : At(_byId[w.itemId].optMin, o)) * w.star * G.refineMul;
                    if (w.slot == 0) rows[o].refAmt += v; else rows[o].gear += v;
                    rows[o].total += v;
                }
        }

        partial void InspectGear(Account a, Dictionary<string, object> p)
        {
            // The best plus ever reached, even on a piece since broken or reset.
            if (p.GetValueOrDefault("stats") is Dictionary<string, object> st && st.GetValueOrDefault("bestPlus") is int b) st["bestPlus"] = Math.Max(a.BestPlus, b);
        }

        // ── enhance ──

        // The option a slot other than the pickaxe raises: the one its item gives most of.
        int GearOpt(Worn w)
        {
            var mx = _byId[w.itemId].optMax ?? new float[3];
            int o = 0;
            for (int i = 1; i < 3 && i < mx.Length; i++) if (mx[i] > mx[o]) o = i;
            return o;
        }

        // Cost and odds of enhancing a piece other than the pickaxe.
        Dictionary<string, object> GearRow(Worn w)
        {
            var (costPlain, cost, by) = Odds(w);
            int o = GearOpt(w);
            return new Dictionary<string, object>
            {
                ["slot"] = w.slot, ["item"] = w.itemId, ["plus"] = w.plus, ["opt"] = o, ["added"] = At(w.opt, o),
                ["costPlain"] = costPlain, ["cost"] = cost, ["chance"] = by[0], ["chanceBy"] = by,
                ["gainFixed"] = G.gainFixed[o], ["gainMin"] = G.gainMin[o], ["gainMax"] = G.gainMax[o],
            };
        }

        // The cost and the odds by scrolls the client was sent for this piece (the pickaxe's are in every prog, the
        // others' in their gearEnh rows at the pickaxe's rule, cheaper).
        (long plain, long dopa, float[] by) Odds(Worn w)
        {
            long plain = (long)Math.Round(EnhCost(w.plus) * (w.slot == 0 ? 1 : G.gearCostMul));
            return (plain, plain * 3 / 2, ChanceBy(w.plus));
        }

        int CountOf(Account a, string id) => a.Bag.Where(b => b.id == id).Sum(b => b.count);

        // Takes n of a stackable thing out of the bag (the caller has checked there are enough).
        void Take(Account a, string id, int n)
        {
            foreach (var b in a.Bag.Where(b => b.id == id).ToList())
            {
                int k = Math.Min(n, b.count);
                b.count -= k; n -= k;
                if (b.count == 0) a.Bag.Remove(b);
                if (n == 0) break;
            }
        }

        static void Fill(Piece p)
        {
            p.opt = Grow(p.opt); p.bon = Grow(p.bon);
            if (p.cnt == null || p.cnt.Length < 3) { var c = new int[3]; p.cnt?.CopyTo(c, 0); p.cnt = c; }
        }
        static float[] Grow(float[] a) { if (a != null && a.Length >= 3) return a; var c = new float[3]; a?.CopyTo(c, 0); return c; }

        // A plain pickaxe as a new account wears it: appraised at its fixed values.
        Worn BasicPick() => new Worn { slot = 0, itemId = "eq_pick_basic", graded = true, roll = (float[])_byId["eq_pick_basic"].optMin.Clone(), opt = new float[3], bon = new float[3] };

        void Enhance(Session s, JsonObject n)
        {
            var a = s.Acc;
            int slot = Int(n, "slot", 0);
            var w = a.Equipped.FirstOrDefault(e => e.slot == slot);
            if (w == null) { s.Send(Err("그 칸에 낀 장비가 없습니다.")); return; }
            if (slot != 0 && G.gearEnhanceMax > 0 && w.plus >= G.gearEnhanceMax) { s.Send(Err("이 부위는 +" + G.gearEnhanceMax + " 까지입니다.")); return; }
            string mode = Str(n, "mode") == "plain" ? "plain" : "dopa";
            int times = Math.Clamp(Int(n, "times", 1), 1, 10);
            int want = Math.Clamp(Int(n, "scrolls", 0), 0, ScrollMax);
            bool guard = n["guard"] is JsonValue gv && gv.TryGetValue(out bool g) && g;
            // The first enhance after the tutorial is free.
            bool free = a.TutEnh && times == 1;
            var first = Odds(w);
            long need = mode == "plain" ? first.plain : first.dopa;
            if (!free && a.Gold < need) { s.Send(Err("골드가 부족합니다. (" + need.ToString("N0") + " 골드 필요)")); return; }
            a.TutEnh = false;
            Fill(w);
            var all = new List<Dictionary<string, object>>();
            int plusFrom = w.plus, wins = 0;
            long spent = 0;
            string stopped = null;
            bool broken = false;
            for (int i = 0; i < times && !broken; i++)
            {
                var od = Odds(w);
                long cost = free ? 0 : mode == "plain" ? od.plain : od.dopa;
                if (a.Gold < cost) { stopped = "골드가 모자라 " + i + "번에서 멈췄습니다."; break; }
                int use = Math.Min(want, CountOf(a, "scroll"));
                a.Gold -= cost; spent += cost;
                Take(a, "scroll", use);
                Did(a, "enhance");
                float chance = od.by[Math.Min(use, od.by.Length - 1)];
                string id = w.itemId;
                var r = new Dictionary<string, object>
                {
                    ["attempted"] = true, ["mode"] = mode, ["slot"] = slot == 0 ? -1 : slot, ["scrolls"] = use, ["usedScroll"] = use > 0,
                    ["cost"] = cost, ["chance"] = chance,
                };
                if (Rng.NextDouble() < chance)
                {
                    int o = slot == 0 ? Weighted(G.weights) : GearOpt(w);
                    float min = G.gainMin[o], max = G.gainMax[o];
                    float gain = mode == "plain" ? G.gainFixed[o] : (float)Math.Round(min + Rng.NextDouble() * (max - min), 2);
                    w.opt[o] += gain; w.cnt[o]++; w.plus++;
                    wins++;
                    a.BestPlus = Math.Max(a.BestPlus, w.plus);
                    r["ok"] = true; r["plus"] = w.plus; r["opt"] = o; r["optName"] = OptNames[o]; r["unit"] = OptUnits[o];
                    r["gain"] = gain; r["value"] = w.opt[o];
                    Xp(a, 5);
                    if (w.plus >= G.shoutFrom)
                        Shout(a, "enhance", new Dictionary<string, object>
                        {
                            ["name"] = a.Name, ["ok"] = true, ["mode"] = mode, ["plus"] = w.plus, ["slot"] = slot, ["item"] = id,
                            ["optName"] = OptNames[o], ["unit"] = OptUnits[o], ["gain"] = gain,
                            ["t"] = mode == "plain" || max <= min ? -1f : (gain - min) / (max - min),
                        });
                }
                else
                {
                    r["ok"] = false; r["plus"] = w.plus;
                    float b = G.breakFrom > 0 && w.plus >= G.breakFrom && G.breakBy != null ? G.breakBy[Math.Min(use, G.breakBy.Length - 1)] : 0f;
                    Xp(a, 2);
                    if (b > 0 && Rng.NextDouble() < b)
                    {
                        if (guard && CountOf(a, "tk_guard") > 0)
                        {
                            // The guard burns instead of the piece.
                            Take(a, "tk_guard", 1);
                            r["guarded"] = true; r["guardLeft"] = CountOf(a, "tk_guard");
                        }
                        else
                        {
                            broken = true;
                            r["broken"] = true; r["brokenId"] = id; r["brokenPlus"] = w.plus;
                            a.Equipped.Remove(w);
                            if (slot == 0) a.Equipped.Add(BasicPick());
                            Shout(a, "enhance", new Dictionary<string, object>
                            {
                                ["name"] = a.Name, ["broken"] = true, ["mode"] = mode, ["plus"] = w.plus, ["slot"] = slot, ["item"] = id,
                            });
                        }
                    }
                    else if (b > 0) r["breakChance"] = b;
                }
                all.Add(r);
            }
            Answer(s, "enhance", all.Last(), more: times <= 1 ? null : new Dictionary<string, object>
            {
                ["batch"] = new
                {
                    times, tried = all.Count, wins, fails = all.Count - wins, spent, plusFrom, plusTo = broken ? 0 : w.plus,
                    stopped = stopped ?? (broken ? "터져서 멈췄습니다." : null), broken,
                },
                ["enhanceAll"] = all,
            });
        }

        // An index drawn by weight.
        int Weighted(float[] weights)
        {
            double x = Rng.NextDouble() * weights.Sum();
            for (int i = 0; i < weights.Length; i++) { x -= weights[i]; if (x < 0) return i; }
            return weights.Length - 1;
        }

        // ── the bag ──

        static string IdOf(Piece p) => p is Stack b ? b.id : ((Worn)p).itemId;

        // The piece a request names: a bag index (at) or a worn slot; null (and the refusal sent) if there is none.
        Piece PieceAt(Session s, JsonObject n)
        {
            int at = Int(n, "at", -1), slot = Int(n, "slot", -1);
            Piece p = at >= 0 ? (at < s.Acc.Bag.Count ? s.Acc.Bag[at] : null) : s.Acc.Equipped.FirstOrDefault(w => w.slot == slot);
            if (p == null || _byId[IdOf(p)].kind != "equip") { s.Send(Err("그 장비를 찾지 못했습니다.")); return null; }
            Fill(p);
            return p;
        }

        // Uses one ticket, or refuses.
        bool Ticket(Session s, string id)
        {
            if (CountOf(s.Acc, id) <= 0) { s.Send(Err(_byId[id].name + "이 없습니다.")); return false; }
            Take(s.Acc, id, 1);
            return true;
        }

        static T Moved<T>(Piece from, T to) where T : Piece
        {
            to.plus = from.plus; to.star = from.star; to.sf = from.sf; to.opt = from.opt; to.bon = from.bon; to.roll = from.roll;
            to.cnt = from.cnt; to.graded = from.graded; to.@lock = from.@lock;
            return to;
        }

        bool CanAppraise(string id)
        {
            var d = _byId[id];
            return d.optMin != null && d.optMax != null && d.optMin.Zip(d.optMax).Any(m => m.Second > m.First);
        }

        // The place of a value in its range, 0..1, and the client's grade (0..3) of the mean place, by its own fallback's steps.
        static float Pos(float v, float min, float max) => Math.Clamp((v - min) / (max - min), 0f, 1f);
        static int Tier(float place) => place >= .9f ? 3 : place >= .7f ? 2 : place >= .45f ? 1 : 0;

        // The share of rolls at least this good, in percent ("상위 X%", 0.1 at least as the client shows it): the chance that
        // k uniform places sum to k·place or more, which is the sum's Irwin–Hall distribution at k − k·place.
        static float TopPct(float place, int k)
        {
            double x = k * (1 - place), f = 0, c = 1, fact = 1;
            for (int j = 0; j < x && j <= k; j++) { f += c * Math.Pow(x - j, k); c *= -(double)(k - j) / (j + 1); }
            for (int i = 2; i <= k; i++) fact *= i;
            return (float)Math.Max(0.1, 100 * f / fact);
        }

        // Rolls every option that has a range within it (moved up by shift); the others keep their fixed value. top and
        // tier are those of the mean place among the rolled options.
        float[] Roll(string id, float[] shift, out float top, out int tier)
        {
            var d = _byId[id];
            var roll = new float[3];
            float sum = 0f;
            int k = 0;
            for (int o = 0; o < 3; o++)
            {
                float min = At(d.optMin, o), max = At(d.optMax, o);
                roll[o] = min;
                if (max <= min) continue;
                min += At(shift, o); max += At(shift, o);
                roll[o] = (float)Math.Round(min + Rng.NextDouble() * (max - min), 2);
                sum += Pos(roll[o], min, max); k++;
            }
            top = TopPct(sum / k, k); tier = Tier(sum / k);
            return roll;
        }

        void Equip(Session s, JsonObject n)
        {
            var a = s.Acc;
            int at = Int(n, "at", -1);
            if (at < 0 || at >= a.Bag.Count || _byId[a.Bag[at].id].kind != "equip") { s.Send(Err("장착할 수 없는 아이템입니다.")); return; }
            var b = a.Bag[at];
            if (!b.graded && CanAppraise(b.id)) { s.Send(Err("감정부터 하세요.")); return; }
            int slot = _byId[b.id].slot;
            var old = a.Equipped.FirstOrDefault(w => w.slot == slot);
            a.Bag.RemoveAt(at);
            if (old != null) { a.Equipped.Remove(old); a.Bag.Insert(at, Moved(old, new Stack { id = old.itemId, count = 1 })); }
            a.Equipped.Add(Moved(b, new Worn { slot = slot, itemId = b.id }));
            Did(a, "equip");
            Answer(s, "equip", new { ok = true, id = b.id, swapped = old != null, slot });
        }

        void Unequip(Session s, JsonObject n)
        {
            var a = s.Acc;
            var w = a.Equipped.FirstOrDefault(e => e.slot == Int(n, "slot", -1));
            if (w == null) { s.Send(Err("그 칸에 낀 장비가 없습니다.")); return; }
            a.Equipped.Remove(w);
            a.Bag.Add(Moved(w, new Stack { id = w.itemId, count = 1 }));
            Answer(s, "unequip", new { ok = true, id = w.itemId });
        }

        void Lock(Session s, JsonObject n)
        {
            var p = PieceAt(s, n);
            if (p == null) return;
            p.@lock = n["on"] is JsonValue v && v.TryGetValue(out bool on) && on;
            Answer(s, "lock", new { ok = true, id = IdOf(p), @lock = p.@lock });
        }

        void Appraise(Session s, JsonObject n)
        {
            var a = s.Acc;
            bool all = n["all"] is JsonValue v && v.TryGetValue(out bool b) && b;
            int at = Int(n, "at", -1);
            var list = all ? a.Bag.Where(x => !x.graded && _byId[x.id].kind == "equip" && CanAppraise(x.id)).ToList()
                : at >= 0 && at < a.Bag.Count && !a.Bag[at].graded && CanAppraise(a.Bag[at].id) ? new List<Stack> { a.Bag[at] } : new List<Stack>();
            if (list.Count == 0) { s.Send(Err("감정할 장비가 없습니다.")); return; }
            var res = list.Select(x =>
            {
                x.roll = Roll(x.id, null, out float top, out int tier);
                x.graded = true;
                Did(a, "appraise"); Xp(a, 3);
                return new { ok = true, id = x.id, roll = x.roll, top, tier };
            }).ToList();
            Answer(s, "appraise", res[0], more: all ? new Dictionary<string, object> { ["appraiseAll"] = res } : null);
        }

        void Reroll(Session s, JsonObject n)
        {
            var p = PieceAt(s, n);
            if (p == null) return;
            string id = IdOf(p);
            if (!CanAppraise(id)) { s.Send(Err("옵션을 다시 굴릴 수 없는 장비입니다.")); return; }
            if (!Ticket(s, "tk_reroll")) return;
            var before = p.graded ? p.roll : (float[])_byId[id].optMin.Clone();
            p.roll = Roll(id, G.rerollShift, out float top, out int tier);
            p.graded = true;
            Answer(s, "reroll", new { ok = true, id, before, roll = p.roll, p.plus, top, tier });
        }

        void EnhReset(Session s, JsonObject n)
        {
            var p = PieceAt(s, n);
            if (p == null) return;
            if (p.plus <= 0) { s.Send(Err("되돌릴 강화가 없습니다.")); return; }
            if (!Ticket(s, "tk_reset")) return;
            int plusBefore = p.plus;
            var optBefore = p.opt; var bonBefore = p.bon;
            p.plus = 0; p.opt = new float[3]; p.bon = new float[3]; p.cnt = new int[3];
            Answer(s, "enhreset", new { ok = true, id = IdOf(p), plusBefore, optBefore, bonBefore });
        }

        void OptReset(Session s, JsonObject n)
        {
            var p = PieceAt(s, n);
            if (p == null) return;
            int o = Int(n, "opt", -1);
            if (o < 0 || o > 2 || (p.opt[o] <= 0 && p.cnt[o] <= 0)) { s.Send(Err("되돌릴 강화가 없습니다.")); return; }
            if (!Ticket(s, "tk_pick")) return;
            float value = p.opt[o];
            int count = p.cnt[o], plusBefore = p.plus;
            p.opt[o] = 0; p.cnt[o] = 0; p.plus = Math.Max(0, p.plus - count);
            Answer(s, "optreset", new { ok = true, id = IdOf(p), opt = o, optName = OptNames[o], unit = OptUnits[o], value, count, plusBefore, p.plus });
        }

        // ── chests ──

        // A rarity drawn by weight, moved to the nearest rarity (the lower on a tie) the candidates have; one of those.
        string ByRarity(float[] weights, Func<ItemDef, bool> kind)
        {
            int r = Weighted(weights);
            var pool = _items.Where(kind).ToList();
            int near = pool.Select(d => d.rarity).OrderBy(x => Math.Abs(x - r)).ThenBy(x => x).First();
            pool = pool.Where(d => d.rarity == near).ToList();
            return pool[Rng.Next(pool.Count)].id;
        }

        static bool IsGear(ItemDef d) => d.kind == "equip" && d.id != "eq_pick_basic";

        // One reward of the plain chest: its row by the chestInfo shares, then the thing and its count.
        (string id, int n) ChestDraw()
        {
            var c = G.chestInfo;
            double x = Rng.NextDouble();
            if ((x -= c.scroll) < 0) return ("scroll", Rng.Next(G.chestScroll[0], G.chestScroll[1] + 1));
            if ((x -= c.equip) < 0) return (ByRarity(c.rarity, IsGear), 1);
            if ((x -= c.ore) < 0)
            {
                string ore = ByRarity(c.rarity.Take(G.chestOreMin.Length).ToArray(), d => d.kind == "ore");
                int r = _byId[ore].rarity;
                return (ore, Rng.Next(G.chestOreMin[r], G.chestOreMax[r] + 1));
            }
            if ((x -= c.pick) < 0) return ("chest_pick", 1);
            return ("chest_gold", 1);
        }

        void Chest(Session s, JsonObject n)
        {
            var a = s.Acc;
            string id = Str(n, "id") ?? "chest";
            int count = Int(n, "count", 1);
            if (!_byId.TryGetValue(id, out var d) || d.kind != "chest") { s.Send(Err("열 수 없는 상자입니다.")); return; }
            if (id == "chest_pick" && a.Pick3 != null) { Answer(s, "pick3Open", new { ok = true, resumed = true, cands = a.Pick3, chest = id }); return; }
            if (id == "chest_gold" && a.GoldBox != null) { s.Send(Err("먼저 열어 둔 골드 상자를 받으세요.")); return; }
            if (count < 1 || CountOf(a, id) < count) { s.Send(Err(d.name + Josa(d.name, "이", "가") + " 모자랍니다.")); return; }
            if (id == "chest_pick")
            {
                Take(a, id, 1);
                a.Pick3 = Enumerable.Range(0, 3).Select(_ => ByRarity(G.chestInfo.pickRarity, IsGear)).ToArray();
                Did(a, "chest"); Xp(a, 2);
                Answer(s, "pick3Open", new { ok = true, cands = a.Pick3, chest = id });
                return;
            }
            if (id == "chest_gold")
            {
                Take(a, id, 1);
                var g = G.chestInfo.goldChest;
                var run = new GoldRun { minutes = Rng.Next(g.minMinutes, g.maxMinutes + 1), mulIdx = Weighted(g.weights) };
                run.mul = g.muls[run.mulIdx];
                // So many minutes of what the miner makes now.
                float eff = a.FullLeft > 0 ? EffFull : EffSpent;
                run.@base = Math.Max(1, (long)Math.Round(Opts(a)[0].total * eff / TickSeconds * 60 * run.minutes));
                run.amount = (long)Math.Round(run.@base * run.mul);
                a.GoldBox = run;
                Did(a, "chest"); Xp(a, 2);
                Answer(s, "goldChest", GoldView("open", run, g));
                return;
            }
            Take(a, id, count);
            var got = new List<(string id, int n, int jack)>();
            for (int i = 0; i < count; i++)
            {
                var (rid, k) = ChestDraw();
                int jack = 1;
                if (_byId[rid].kind != "equip" && Rng.NextDouble() < G.jackpotChance) { jack = G.jackpotMul; k *= jack; }
                if (_byId[rid].kind == "equip") a.Bag.Add(new Stack { id = rid, count = 1 }); else Add(a, rid, k);
                got.Add((rid, k, jack));
                Did(a, "chest"); Xp(a, 2);
                if (jack > 1 || _byId[rid].rarity >= 3)
                    Shout(a, "chest", new Dictionary<string, object> { ["name"] = a.Name, ["item"] = rid, ["rarity"] = _byId[rid].rarity, ["fromName"] = d.name, ["count"] = k });
            }
            var best = got.OrderByDescending(x => _byId[x.id].rarity).First();
            var more = count > 1 ? new Dictionary<string, object>
            {
                ["chestAll"] = got.Select(x => x.id).ToArray(), ["chestAllN"] = got.Select(x => x.n).ToArray(),
                ["chestAllJ"] = got.Select(x => x.jack).ToArray(), ["chestAllK"] = got.Select(_ => 1).ToArray(), ["chestOpened"] = count,
            } : null;
            Answer(s, "chest", new { ok = true, reward = best.id, count = best.n, chest = id, mimic = false, jackpot = got.Max(x => x.jack) }, more: more);
        }

        static string Josa(string word, string withFinal, string without)
        {
            char c = word.Length > 0 ? word[^1] : ' ';
            return c >= '가' && c <= '힣' && (c - '가') % 28 > 0 ? withFinal : without;
        }

        void Pick3(Session s, JsonObject n)
        {
            var a = s.Acc;
            int i = Int(n, "i", -1);
            if (a.Pick3 == null) { s.Send(Err("고를 후보가 없습니다.")); return; }
            if (i < 0 || i >= a.Pick3.Length) { s.Send(Err("후보 셋 중 하나를 고르세요.")); return; }
            var cands = a.Pick3;
            a.Pick3 = null;
            a.Bag.Add(new Stack { id = cands[i], count = 1 });
            if (_byId[cands[i]].rarity >= 3)
                Shout(a, "chest", new Dictionary<string, object> { ["name"] = a.Name, ["item"] = cands[i], ["rarity"] = _byId[cands[i]].rarity, ["fromName"] = _byId["chest_pick"].name });
            Answer(s, "pick3Done", new { ok = true, reward = cands[i], i, cands });
        }

        object GoldView(string act, GoldRun r, GoldChestDef g, bool win = false) => new
        {
            ok = true, act, @base = r.@base, r.minutes, r.mul, r.mulIdx, r.amount, win, r.doubles, doublesLeft = g.doubleMax - r.doubles,
        };

        // The opened gold chest: double (50:50, a loss halves it) up to doubleMax times, or take.
        void GoldChest(Session s, JsonObject n)
        {
            var a = s.Acc;
            var r = a.GoldBox;
            var g = G.chestInfo.goldChest;
            if (r == null) { s.Send(Err("열어 둔 골드 상자가 없습니다.")); return; }
            string act = Str(n, "act");
            if (act == "double")
            {
                if (r.doubles >= g.doubleMax) { s.Send(Err("더블은 " + g.doubleMax + "번까지입니다.")); return; }
                bool win = Rng.NextDouble() < 0.5;
                r.amount = win ? r.amount * 2 : r.amount / 2;
                r.doubles++;
                Answer(s, "goldChest", GoldView("double", r, g, win));
            }
            else if (act == "take")
            {
                a.GoldBox = null;
                a.Gold += r.amount;
                if (r.mul >= 10)
                    Shout(a, "goldchest", new Dictionary<string, object> { ["name"] = a.Name, ["mult"] = r.mul, ["price"] = r.amount, ["count"] = r.doubles });
                Answer(s, "goldChest", GoldView("take", r, g));
            }
            else s.Send(Err("더블 또는 받기만 할 수 있습니다."));
        }

        // ── refine ──

        void Refine(Session s, JsonObject n)
        {
            var a = s.Acc;
            var p = PieceAt(s, n);
            if (p == null) return;
            string id = IdOf(p);
            int r = _byId[id].rarity;
            if (!p.graded || (r != 5 && r != 6 && r != 8)) { s.Send(Err("신화 이상의 감정한 장비만 재련할 수 있습니다.")); return; }
            if (p.star >= G.refineMax) { s.Send(Err("이미 ★" + G.refineMax + " 입니다.")); return; }
            string ore = G.refineOreId[p.star];
            int oreN = G.refineOreN[p.star];
            long gold = (long)Math.Round(G.refineGold[p.star] * (r < G.refineGoldMul.Length && G.refineGoldMul[r] > 0 ? G.refineGoldMul[r] : 1f));
            if (CountOf(a, ore) < oreN) { s.Send(Err(_byId[ore].name + " " + oreN + "개가 필요합니다.")); return; }
            if (a.Gold < gold) { s.Send(Err("골드가 부족합니다. (" + gold.ToString("N0") + " 골드 필요)")); return; }
            Take(a, ore, oreN);
            a.Gold -= gold;
            float chance = Math.Min(1f, G.refineChance[p.star] + p.sf * G.refinePity);
            int from = p.star;
            bool ok = Rng.NextDouble() < chance;
            if (ok) { p.star++; p.sf = 0; } else p.sf++;
            Did(a, "refine"); Xp(a, 10);
            float next = p.star < G.refineMax ? Math.Min(1f, G.refineChance[p.star] + p.sf * G.refinePity) : 0f;
            Answer(s, "refineRes", new { ok = true, id, from, star = p.star, success = ok, ore, oreN, gold, chance, nextChance = next, slot = p is Worn w ? w.slot : -1 });
        }
    }
}
