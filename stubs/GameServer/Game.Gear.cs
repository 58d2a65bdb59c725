// Stand-in for the game's server, the gear part: enhancing, the bag's actions, chests and pick-3, refining.
// Requests and answers (prog with act and its result object, or err with a short Korean text):
//   enhance {scrolls,mode,times,slot,guard} → enhance (+batch, enhanceAll when times > 1); a high one is shouted
// The table is gear.json beside the server (enhance gains and odds, break, refine, chests).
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
    }

    public partial class Account
    {
        public int BestPlus;         // the highest plus this account has reached
    }

    public partial class Game
    {
        GearDef _gear;
        GearDef G => _gear ??= Data<GearDef>("gear.json");

        partial void RoutesGear()
        {
            _routes["enhance"] = Enhance;
        }

        partial void ViewsGear(Account a, Dictionary<string, object> p)
        {
            p["gainFixed"] = G.gainFixed; p["gainMin"] = G.gainMin; p["gainMax"] = G.gainMax; p["weights"] = G.weights;
            p["breakFrom"] = G.breakFrom; p["breakBy"] = G.breakBy; p["shoutFrom"] = G.shoutFrom;
            p["gearEnhanceMax"] = G.gearEnhanceMax; p["tutEnh"] = a.TutEnh;
            p["gearEnh"] = a.Equipped.Where(w => w.slot > 1).Select(GearRow).ToArray();
        }

        partial void InspectGear(Account a, Dictionary<string, object> p)
        {
            if (p.GetValueOrDefault("stats") is Dictionary<string, object> st) st["bestPlus"] = Math.Max(a.BestPlus, Convert.ToInt32(st.GetValueOrDefault("bestPlus") ?? 0));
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

        // Cost and odds of enhancing a piece other than the pickaxe: the pickaxe's rule at that piece's plus, cheaper.
        Dictionary<string, object> GearRow(Worn w)
        {
            long costPlain = (long)Math.Round(100 * Math.Pow(CostGrowth, w.plus) * G.gearCostMul);
            float odds = Math.Max(0.05f, 0.95f - 0.05f * w.plus);
            var by = Enumerable.Range(0, ScrollMax + 1).Select(k => Math.Min(1f, odds + 0.1f * k)).ToArray();
            int o = GearOpt(w);
            return new Dictionary<string, object>
            {
                ["slot"] = w.slot, ["item"] = w.itemId, ["plus"] = w.plus, ["opt"] = o, ["added"] = At(w.opt, o),
                ["costPlain"] = costPlain, ["cost"] = costPlain * 3 / 2, ["chance"] = by[0], ["chanceBy"] = by,
                ["gainFixed"] = G.gainFixed[o], ["gainMin"] = G.gainMin[o], ["gainMax"] = G.gainMax[o],
            };
        }

        // The cost and the odds by scrolls the client was sent for this piece (the pickaxe's are in every prog).
        (long plain, long dopa, float[] by) Odds(Account a, Worn w)
        {
            var p = w.slot == 1 ? Prog(a) : GearRow(w);
            return ((long)p["costPlain"], (long)p["cost"], (float[])p["chanceBy"]);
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
        Worn BasicPick() => new Worn { slot = 1, itemId = "eq_pick_basic", graded = true, roll = (float[])_byId["eq_pick_basic"].optMin.Clone(), opt = new float[3], bon = new float[3] };

        void Enhance(Session s, JsonObject n)
        {
            var a = s.Acc;
            int slot = Int(n, "slot", 1);
            if (slot == 0) slot = 1;
            var w = a.Equipped.FirstOrDefault(e => e.slot == slot);
            if (w == null) { s.Send(Err("그 칸에 낀 장비가 없습니다.")); return; }
            if (slot != 1 && G.gearEnhanceMax > 0 && w.plus >= G.gearEnhanceMax) { s.Send(Err("이 부위는 +" + G.gearEnhanceMax + " 까지입니다.")); return; }
            string mode = Str(n, "mode") == "plain" ? "plain" : "dopa";
            int times = Math.Clamp(Int(n, "times", 1), 1, 10);
            int want = Math.Clamp(Int(n, "scrolls", 0), 0, ScrollMax);
            bool guard = n["guard"] is JsonValue gv && gv.TryGetValue(out bool g) && g;
            // The first enhance after the tutorial is free.
            bool free = a.TutEnh && times == 1;
            var first = Odds(a, w);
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
                var od = Odds(a, w);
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
                    ["attempted"] = true, ["mode"] = mode, ["slot"] = slot == 1 ? 0 : slot, ["scrolls"] = use, ["usedScroll"] = use > 0,
                    ["cost"] = cost, ["chance"] = chance,
                };
                if (_rng.NextDouble() < chance)
                {
                    int o = slot == 1 ? Weighted(G.weights) : GearOpt(w);
                    float min = G.gainMin[o], max = G.gainMax[o];
                    float gain = mode == "plain" ? G.gainFixed[o] : (float)Math.Round(min + _rng.NextDouble() * (max - min), 2);
                    w.opt[o] += gain; w.cnt[o]++; w.plus++;
                    wins++;
                    a.BestPlus = Math.Max(a.BestPlus, w.plus);
                    r["ok"] = true; r["plus"] = w.plus; r["opt"] = o; r["optName"] = OptNames[o]; r["unit"] = OptUnits[o];
                    r["gain"] = gain; r["value"] = w.opt[o];
                    Xp(a, 5);
                    if (w.plus >= G.shoutFrom)
                        Shout(a, "enhance", new Dictionary<string, object>
                        {
                            ["name"] = a.Name, ["ok"] = true, ["mode"] = mode, ["plus"] = w.plus, ["slot"] = slot == 1 ? 0 : slot, ["item"] = id,
                            ["optName"] = OptNames[o], ["unit"] = OptUnits[o], ["gain"] = gain,
                            ["t"] = mode == "plain" || max <= min ? -1f : (gain - min) / (max - min),
                        });
                }
                else
                {
                    r["ok"] = false; r["plus"] = w.plus;
                    float b = G.breakFrom > 0 && w.plus >= G.breakFrom && G.breakBy != null ? G.breakBy[Math.Min(use, G.breakBy.Length - 1)] : 0f;
                    Xp(a, 2);
                    if (b > 0 && _rng.NextDouble() < b)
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
                            if (slot == 1) a.Equipped.Add(BasicPick());
                            Shout(a, "enhance", new Dictionary<string, object>
                            {
                                ["name"] = a.Name, ["broken"] = true, ["mode"] = mode, ["plus"] = w.plus, ["slot"] = slot == 1 ? 0 : slot, ["item"] = id,
                            });
                        }
                    }
                    else if (b > 0) r["breakChance"] = b;
                }
                all.Add(r);
            }
            var p = Prog(a);
            p["act"] = "enhance";
            p["enhance"] = all.Last();
            if (times > 1)
            {
                p["batch"] = new
                {
                    times, tried = all.Count, wins, fails = all.Count - wins, spent, plusFrom, plusTo = broken ? 0 : w.plus,
                    stopped = stopped ?? (broken ? "터져서 멈췄습니다." : null), broken,
                };
                p["enhanceAll"] = all;
            }
            s.Send(p);
        }

        // An index drawn by weight.
        int Weighted(float[] weights)
        {
            double x = _rng.NextDouble() * weights.Sum();
            for (int i = 0; i < weights.Length; i++) { x -= weights[i]; if (x < 0) return i; }
            return weights.Length - 1;
        }
    }
}
