// Stand-in for the game's server: the shop (buying for gold or by swap, selling, buyback), ore trading at prices
// that move on a timer, and the exchange between players. Its numbers are in shop.json beside the server.
//   buy {id,count} → prog act buy {ok,id,count,each,cost,swapId,swapN}: a shop price in gold, a swap row's
//     material (swapId, swapN each), or an ore at the market price
//   sell {id,count[,at]} | {equipBelow} | {ores:[…]} | {all:true} → prog act sell {ok,id,count,gross,payout,fee,sold}
//     (sold equipment goes into buyback); buyback {k} → prog act buybackDone {ok,id,plus,price}
//   market {at,next,stepMs,rows[{id,price,prev,basePrice,mult,hist}],…} to everyone when the prices move; every prog
//     carries it, with buyback, boughtOre (bought ore can't be sold again) and the account's mailed lines
//   mkview → mk {fee,hours,maxListings,listings,mine,last}; mkpost {at,count,price} → prog act mkpost, a mkpost shout;
//     mkbuy {id} → prog act mkbuy, and to the seller prog act mksold (or a mailed line at the next login);
//     mkcancel {id} → prog act mkcancel; after each, and when a listing's time runs out, mk-changed to everyone;
//     mkhist → mkhist {mine,all}
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TalleNo.GameServer
{
    // A swap row names the material and how many of it one piece costs.
    public partial class ItemDef { public string swapId; public int swapN; }

    public partial class Account
    {
        public List<Game.ShopSold> Buyback = new List<Game.ShopSold>();
        public Dictionary<string, long[]> Bought = new Dictionary<string, long[]>();   // ore id → {count, gold}
        // Lines the player gets in the next prog (sales and returns while away); the client shows them as mail.
        public List<string> Mailed = new List<string>();
    }

    // shop.json: fees, the ore market's timer, swing and the move that makes a card, buyback and exchange limits, XP per trade.
    public class ShopDef
    {
        public float fee, buyMul, swing, minMult, maxMult, shoutMult, mkFee;
        public int stepSec, histKeep, buybackKeep, buybackHours, mkMinutes, mkMax, mkKeep, xp;
    }

    public partial class Game
    {
        public class ShopSold { public string k; public Stack st; public long price, at; }
        public class MktRow { public string id; public float mult; public long price, prev, basePrice; public List<long> hist = new List<long>(); }
        public class MkLot { public string id; [JsonIgnore] public Account by; public Stack lot; public long price, until; }
        public class MkRec { public long at; public string id; public int plus, count; public long price, gain; public string buyer, seller; public Show card; [JsonIgnore] public Account b, s; }

        ShopDef _shop;
        List<MktRow> _ores;
        Random _mktRng;                 // the market's own draws, so that its timer leaves the game's draws alone
        DateTime _mktNext;
        readonly List<MkLot> _lots = new List<MkLot>();
        readonly List<MkRec> _trades = new List<MkRec>();
        readonly Dictionary<string, object> _mkLast = new Dictionary<string, object>();
        long _shopSeq;

        static long ShopMs(DateTime t) => new DateTimeOffset(t).ToUnixTimeMilliseconds();

        partial void RoutesShop()
        {
            _shop = Data<ShopDef>("shop.json");
            _mktRng = _set.Seed.HasValue ? new Random(_set.Seed.Value) : new Random();
            _ores = _items.Where(d => d.kind == "ore" && d.drop > 0 && d.price > 0)
                .Select(d => new MktRow { id = d.id, mult = 1f, price = d.price, prev = d.price, basePrice = d.price, hist = { d.price } }).ToList();
            _mktNext = DateTime.UtcNow.AddSeconds(_shop.stepSec);
            _routes["buy"] = ShopBuy; _routes["sell"] = ShopSell; _routes["buyback"] = ShopBuyback;
            _routes["mkview"] = (s, n) => s.Send(MkView(s.Acc));
            _routes["mkpost"] = MkPost; _routes["mkbuy"] = MkBuy; _routes["mkcancel"] = MkCancel;
            _routes["mkhist"] = (s, n) => s.Send(new
            {
                t = "mkhist", mine = _trades.Where(r => r.b == s.Acc || r.s == s.Acc).Reverse().Take(_shop.mkKeep),
                all = Enumerable.Reverse(_trades).Take(_shop.mkKeep),
            });
        }

        partial void ViewsShop(Account a, Dictionary<string, object> p)
        {
            p["fee"] = _shop.fee; p["shopFee"] = _shop.fee;
            p["market"] = MarketView();
            long old = ShopMs(DateTime.UtcNow.AddHours(-_shop.buybackHours));
            a.Buyback.RemoveAll(b => b.at < old);
            p["buyback"] = a.Buyback.Select(b => new { b.k, b.st.id, b.st.plus, b.st.graded, b.st.roll, b.st.opt, b.st.bon, b.price, b.at });
            // Ore used up elsewhere is taken from the bought ore first.
            foreach (var kv in a.Bought)
            {
                long held = ShopHeld(a, kv.Key);
                if (kv.Value[0] > held) { kv.Value[1] = kv.Value[0] == 0 ? 0 : kv.Value[1] * held / kv.Value[0]; kv.Value[0] = held; }
            }
            p["boughtOre"] = a.Bought.Select(kv => new { id = kv.Key, n = kv.Value[0], gold = kv.Value[1] });
            p["avgBuy"] = p["boughtOre"];
            if (a.Mailed.Count > 0 && Online(a)) { p["mailed"] = a.Mailed.ToArray(); a.Mailed.Clear(); }
        }

        // The prices move every stepSec; a listing past its time goes back to its owner.
        partial void BeatShop(DateTime now)
        {
            if (now >= _mktNext)
            {
                _mktNext = now.AddSeconds(_shop.stepSec);
                var moved = new List<MktRow>();
                foreach (var r in _ores)
                {
                    float was = r.mult, up = _shop.shoutMult;
                    r.mult = Math.Clamp(r.mult * (1f + (float)(_mktRng.NextDouble() * 2 - 1) * _shop.swing), _shop.minMult, _shop.maxMult);
                    r.prev = r.price;
                    r.price = OreUnit(_byId[r.id], 1f);
                    r.hist.Add(r.price);
                    if (r.hist.Count > _shop.histKeep) r.hist.RemoveAt(0);
                    if ((was < up && r.mult >= up) || (was > 1 / up && r.mult <= 1 / up)) moved.Add(r);
                }
                var m = MarketView();
                m["t"] = "market";
                Broadcast(m);
                // An ore that crosses shoutMult times its base price (or its inverse) gets a 급등/급락 card.
                foreach (var r in moved)
                    Shout(null, "market", new Dictionary<string, object> { ["item"] = r.id, ["up"] = r.mult > 1, ["mult"] = r.mult, ["price"] = r.price });
            }
            var gone = _lots.Where(l => l.until <= ShopMs(now)).ToList();
            foreach (var l in gone)
            {
                _lots.Remove(l);
                ShopGive(l.by, l.lot);
                string nm = _byId[l.lot.id].name + (l.lot.count > 1 ? " ×" + l.lot.count : "");
                l.by.Mailed.Add("거래소에서 안 팔린 " + ShopJosa(nm, "을", "를") + " 돌려받았습니다.");
                if (Online(l.by)) SendTo(l.by, Prog(l.by));
            }
            if (gone.Count > 0) Broadcast(new { t = "mk-changed" });
        }

        Dictionary<string, object> MarketView() => new Dictionary<string, object>
        {
            ["at"] = ShopMs(DateTime.UtcNow), ["next"] = ShopMs(_mktNext), ["stepMs"] = _shop.stepSec * 1000L, ["impact"] = 0f,
            ["minMult"] = _shop.minMult, ["maxMult"] = _shop.maxMult, ["buyMul"] = _shop.buyMul, ["rows"] = _ores,
        };

        // One ore at the market, in float as the client's Quote reckons it (its impact is 0: the price is flat).
        long OreUnit(ItemDef d, float mul) => Math.Max(1L, (long)MathF.Floor(d.price * _ores.First(r => r.id == d.id).mult * mul + 0.5f));
        bool OnMkt(ItemDef d) => _ores.Any(r => r.id == d.id);

        long ShopHeld(Account a, string id) => a.Bag.Where(b => b.id == id).Sum(b => (long)b.count);
        // What can be sold or posted: unlocked stacks, less the ore bought with gold.
        long ShopFree(Account a, string id) =>
            Math.Min(a.Bag.Where(b => b.id == id && !b.@lock).Sum(b => (long)b.count), ShopHeld(a, id) - (a.Bought.TryGetValue(id, out var bo) ? bo[0] : 0));

        // Takes n from the unlocked stacks of a stackable (the caller has checked there are enough).
        void ShopTake(Account a, string id, long n)
        {
            foreach (var b in a.Bag.Where(b => b.id == id && !b.@lock).ToList())
            {
                int k = (int)Math.Min(n, b.count);
                b.count -= k; n -= k;
                if (b.count == 0) a.Bag.Remove(b);
                if (n == 0) break;
            }
        }

        // A lot back into the bag: a piece as it is, a stackable onto its stack.
        void ShopGive(Account a, Stack lot)
        {
            if (_byId[lot.id].kind == "equip") { lot.@lock = false; a.Bag.Add(lot); }
            else Add(a, lot.id, lot.count);
        }

        // The word with its particle: a after a closing consonant, b after a vowel (을/를, 이/가).
        static string ShopJosa(string w, string a, string b)
        {
            char c = w.Length > 0 ? w[w.Length - 1] : 'a';
            return w + (c >= 0xAC00 && c <= 0xD7A3 ? ((c - 0xAC00) % 28 != 0 ? a : b) : a + "(" + b + ")");
        }

        void ShopBuy(Session s, JsonObject n)
        {
            var a = s.Acc;
            string id = Str(n, "id");
            int count = Int(n, "count", 1);
            if (id == null || !_byId.TryGetValue(id, out var d)) { s.Send(Err("없는 물건입니다.")); return; }
            if (count < 1 || count > 1000) { s.Send(Err("수량이 맞지 않습니다.")); return; }
            if (d.swapN > 0)
            {
                long need = (long)d.swapN * count;
                if (ShopFree(a, d.swapId) < need) { s.Send(Err(ShopJosa(_byId[d.swapId].name, "이", "가") + " 모자랍니다. (" + need.ToString("N0") + "개 필요)")); return; }
                ShopTake(a, d.swapId, need);
                Add(a, id, count);
                Did(a, "buy", count);
                Answer(s, "buy", new { ok = true, id, count, swapId = d.swapId, swapN = need });
                return;
            }
            bool ore = d.kind == "ore" && !d.noShop && OnMkt(d);
            if (d.shop <= 0 && !ore) { s.Send(Err("상점에서 팔지 않는 물건입니다.")); return; }
            long each = ore ? OreUnit(d, _shop.buyMul) : d.shop, cost = each * count;
            if (a.Gold < cost) { s.Send(Err("골드가 모자랍니다. (" + cost.ToString("N0") + " 골드 필요)")); return; }
            a.Gold -= cost;
            Add(a, id, count);
            if (ore)
            {
                var bo = a.Bought.TryGetValue(id, out var x) ? x : a.Bought[id] = new long[2];
                bo[0] += count; bo[1] += cost;
            }
            Did(a, "buy", count);
            Answer(s, "buy", new { ok = true, id, count, each, cost });
        }

        void ShopSell(Session s, JsonObject n)
        {
            var a = s.Acc;
            long gross = 0, payout = 0;
            int count = 0;
            var sold = new List<string>();
            // A piece of equipment sells at its price less the fee, and can be bought back at what it paid.
            void Piece(Stack st)
            {
                var d = _byId[st.id];
                long got = (long)(d.price * (1f - _shop.fee));
                a.Bag.Remove(st);
                a.Buyback.Insert(0, new ShopSold { k = "b" + (++_shopSeq), st = st, price = got, at = ShopMs(DateTime.UtcNow) });
                if (a.Buyback.Count > _shop.buybackKeep) a.Buyback.RemoveAt(a.Buyback.Count - 1);
                gross += d.price; payout += got; count++; sold.Add(st.id);
            }
            // A stackable sells at its price (an ore at the market price) less the fee on the lot.
            void Lot(ItemDef d, long k)
            {
                long g = (OnMkt(d) ? OreUnit(d, 1f) : d.price) * k;
                ShopTake(a, d.id, k);
                gross += g; payout += (long)MathF.Floor(g * (1f - _shop.fee)); count += (int)k; sold.Add(d.id);
            }
            bool Sellable(ItemDef d) => d.price > 0 && !d.noSell;

            if (n["equipBelow"] != null)
            {
                int max = Int(n, "equipBelow", -1);
                foreach (var st in a.Bag.Where(b => _byId[b.id].kind == "equip" && Sellable(_byId[b.id]) && _byId[b.id].rarity <= max && !b.@lock).ToList())
                    Piece(st);
                if (count == 0) { s.Send(Err("팔 수 있는 장비가 없습니다. (잠근 장비는 팔리지 않습니다)")); return; }
            }
            else if (n["ores"] is JsonArray || n["all"] != null)
            {
                var ids = n["ores"] is JsonArray arr ? arr.Select(x => x?.GetValue<string>()).ToList() : _ores.Select(r => r.id).ToList();
                foreach (var id in ids.Distinct())
                    if (id != null && _byId.TryGetValue(id, out var d) && d.kind == "ore" && Sellable(d) && ShopFree(a, id) > 0) Lot(d, ShopFree(a, id));
                if (count == 0) { s.Send(Err("팔 수 있는 광석이 없습니다.")); return; }
            }
            else
            {
                string id = Str(n, "id");
                int k = Int(n, "count", 1), at = Int(n, "at", -1);
                if (id == null || !_byId.TryGetValue(id, out var d)) { s.Send(Err("없는 물건입니다.")); return; }
                if (!Sellable(d)) { s.Send(Err(ShopJosa(d.name, "은", "는") + " 팔 수 없습니다.")); return; }
                var st = at >= 0 && at < a.Bag.Count && a.Bag[at].id == id ? a.Bag[at] : null;
                if (at >= 0 && st == null) { s.Send(Err("가방에서 그 물건을 찾지 못했습니다.")); return; }
                if (st != null && st.@lock) { s.Send(Err("잠근 물건은 팔 수 없습니다. 잠금을 풀어 주세요.")); return; }
                if (d.kind == "equip")
                {
                    st ??= a.Bag.FirstOrDefault(b => b.id == id && !b.@lock);
                    if (st == null) { s.Send(Err("잠그지 않은 " + ShopJosa(d.name, "을", "를") + " 찾지 못했습니다.")); return; }
                    Piece(st);
                }
                else
                {
                    if (k < 1 || k > ShopFree(a, id)) { s.Send(Err("팔 수 있는 만큼이 아닙니다. (" + ShopFree(a, id).ToString("N0") + "개까지)")); return; }
                    Lot(d, k);
                }
            }
            a.Gold += payout;
            Did(a, "sell", count);
            Xp(a, _shop.xp);
            Answer(s, "sell", new { ok = true, id = sold[0], count, gross, payout, fee = gross - payout, sold = sold.Distinct() });
        }

        void ShopBuyback(Session s, JsonObject n)
        {
            var a = s.Acc;
            var b = a.Buyback.FirstOrDefault(x => x.k == Str(n, "k"));
            if (b == null) { s.Send(Err("되살 수 있는 물건이 아닙니다.")); return; }
            if (a.Gold < b.price) { s.Send(Err("골드가 모자랍니다. (" + b.price.ToString("N0") + " 골드 필요)")); return; }
            a.Gold -= b.price;
            a.Buyback.Remove(b);
            a.Bag.Add(b.st);
            Answer(s, "buybackDone", new { ok = true, b.st.id, b.st.plus, b.price });
        }

        // ---------- the exchange ----------

        object MkView(Account a)
        {
            object Row(MkLot l) => new { l.id, sellerName = l.by.Name, l.lot, l.price, l.until, mine = l.by == a };
            return new
            {
                t = "mk", fee = _shop.mkFee, hours = (_shop.mkMinutes + 59) / 60, maxListings = _shop.mkMax,
                listings = Enumerable.Reverse(_lots).Select(Row), mine = Enumerable.Reverse(_lots).Where(l => l.by == a).Select(Row),
                last = _mkLast.Values,
            };
        }

        void MkPost(Session s, JsonObject n)
        {
            var a = s.Acc;
            int at = Int(n, "at", -1), count = Int(n, "count", 1);
            long price = n["price"] is JsonValue pv && pv.TryGetValue(out long pl) ? pl : 0;
            if (at < 0 || at >= a.Bag.Count) { s.Send(Err("가방에서 그 물건을 찾지 못했습니다.")); return; }
            var st = a.Bag[at];
            var d = _byId[st.id];
            // What the client's post grid offers: equipment (not the basic pickaxe), ores, scrolls, tickets and chests.
            if (!new[] { "equip", "ore", "scroll", "ticket", "chest" }.Contains(d.kind) || (d.kind == "equip" && d.noSell))
            { s.Send(Err(ShopJosa(d.name, "은", "는") + " 거래소에 올릴 수 없습니다.")); return; }
            if (st.@lock) { s.Send(Err("잠근 물건은 올릴 수 없습니다. 잠금을 풀어 주세요.")); return; }
            if (price < 1 || price > 1000000000) { s.Send(Err("값은 1 골드에서 10억 골드까지입니다.")); return; }
            if (_lots.Count(l => l.by == a) >= _shop.mkMax) { s.Send(Err("한 번에 " + _shop.mkMax + "건까지 올릴 수 있습니다.")); return; }
            Stack lot;
            if (d.kind == "equip") { lot = st; a.Bag.RemoveAt(at); count = 1; }
            else
            {
                long free = Math.Min(st.count, ShopFree(a, st.id));
                if (count < 1 || count > free)
                { s.Send(Err(d.kind == "ore" && free < st.count ? "상점에서 산 광석은 거래소에 올릴 수 없습니다." : "올릴 수 있는 개수가 아닙니다.")); return; }
                st.count -= count;
                if (st.count == 0) a.Bag.RemoveAt(at);
                lot = new Stack { id = st.id, count = count };
            }
            var l = new MkLot { id = "m" + (++_shopSeq), by = a, lot = lot, price = price, until = ShopMs(DateTime.UtcNow.AddMinutes(_shop.mkMinutes)) };
            _lots.Add(l);
            Answer(s, "mkpost", new { id = lot.id, count, price });
            Shout(a, "mkpost", new Dictionary<string, object>
            {
                ["item"] = lot.id, ["plus"] = lot.plus, ["count"] = count, ["price"] = price, ["name"] = a.Name, ["card"] = ShowOfLot(lot),
            });
            Broadcast(new { t = "mk-changed" });
        }

        static Show ShowOfLot(Stack b) => new Show { id = b.id, plus = b.plus, n = b.count, opt = b.opt, bon = b.bon, roll = b.roll, graded = b.graded };

        void MkBuy(Session s, JsonObject n)
        {
            var a = s.Acc;
            var l = _lots.FirstOrDefault(x => x.id == Str(n, "id"));
            if (l == null) { s.Send(Err("이미 팔렸거나 내려간 물건입니다.")); return; }
            if (l.by == a) { s.Send(Err("내가 올린 물건은 살 수 없습니다.")); return; }
            if (a.Gold < l.price) { s.Send(Err("골드가 모자랍니다. (" + l.price.ToString("N0") + " 골드 필요)")); return; }
            var seller = l.by;
            long gain = (long)MathF.Floor(l.price * (1f - _shop.mkFee));
            _lots.Remove(l);
            a.Gold -= l.price;
            seller.Gold += gain;
            var card = ShowOfLot(l.lot);
            ShopGive(a, l.lot);
            string id = l.lot.id;
            int count = l.lot.count;
            _trades.Add(new MkRec { at = ShopMs(DateTime.UtcNow), id = id, plus = l.lot.plus, count = count, price = l.price, gain = gain, buyer = a.Name, seller = seller.Name, card = card, b = a, s = seller });
            if (_trades.Count > _shop.mkKeep * 4) _trades.RemoveAt(0);
            // The last price of an item: for a stackable, the price of one.
            _mkLast[id] = new { id, price = _byId[id].kind == "equip" ? l.price : l.price / count, count, l.lot.plus, at = ShopMs(DateTime.UtcNow) };
            Did(a, "buy", count); Did(seller, "sell", count);
            Xp(a, _shop.xp); Xp(seller, _shop.xp);
            Answer(s, "mkbuy", new { id, count, price = l.price, seller = seller.Name });
            var sold = new { id, count, price = l.price, gain, buyer = a.Name };
            if (Online(seller))
            {
                var p = Prog(seller);
                p["act"] = "mksold"; p["mksold"] = sold;
                SendTo(seller, p);
            }
            else
            {
                string nm = _byId[id].name + (count > 1 ? " ×" + count : "");
                seller.Mailed.Add(a.Name + " 님이 거래소에서 " + ShopJosa(nm, "을", "를") + " " + l.price.ToString("N0") + " 골드에 사 갔습니다. (수수료 뗀 " + gain.ToString("N0") + " 골드)");
            }
            Broadcast(new { t = "mk-changed" });
        }

        void MkCancel(Session s, JsonObject n)
        {
            var a = s.Acc;
            var l = _lots.FirstOrDefault(x => x.id == Str(n, "id") && x.by == a);
            if (l == null) { s.Send(Err("내 등록 중에 그 물건이 없습니다.")); return; }
            _lots.Remove(l);
            ShopGive(a, l.lot);
            Answer(s, "mkcancel", new { id = l.lot.id, l.lot.count, l.price });
            Broadcast(new { t = "mk-changed" });
        }
    }
}
