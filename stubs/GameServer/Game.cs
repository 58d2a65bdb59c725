// Stand-in for the game's server: accounts, each player's state and the chat channels, in memory.
// Requests (client → server, one JSON object with "t") and answers:
//   login {user,pw,join,ver} | {token,ver} → hi, then prog, who (to everyone), guild; or loginfail {field,text}
//   tick → prog with tickGold/tickCrits/lines/drops for the whole ticks since the last one
//   say {text[,show:{at}|{slot}]} → msg to everyone in the sender's channel who hasn't blocked the sender
//   channel {ch} → chmoved {ch,log,text}, then who to everyone
//   logout {token} → the token is dropped and the connection closed
//   ping → nothing; the requests of each job are routed by the Game.<part>.cs files; anything else → err {text}
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TalleNo.GameServer
{
    // A row of the item table (items.json), sent to the client as prog.items[]; opt arrays are by PickOption.
    public partial class ItemDef
    {
        public string id, name, kind;
        public int rarity, slot;
        public long price, shop;
        public bool noSell, noShop;
        public float drop;
        public float[] optMin, optMax;
    }

    // A bag stack (the client's ItemStack) and a worn piece (EquipSlotEntry); opt/bon/roll/cnt by PickOption.
    public class Piece { public int plus, star, sf; public float[] opt, bon, roll; public int[] cnt; public bool graded, @lock; }
    public class Stack : Piece { public string id; public int count; }
    public class Worn : Piece { public int slot; public string itemId; }

    // The client's OptionInfo: one option's total and its parts.
    public class OptRow { public string name, unit; public float total, baseAmt, refAmt, added, bonus, gear; }

    // The client's ItemShow (an item shown off in chat) and Msg (a chat row).
    public class Show { public string id; public int plus, n; public float[] opt, bon, roll; public bool graded; }
    public partial class Msg { public string t = "msg", i, uid, name, text; public long at; public int avatar; public Show show; }

    public partial class Account
    {
        public string Uid, User, PwHash, Name;
        public int Ch = 1, Avatar = 1;
        public DateTime Created, TickAt, Day;
        public long Gold, Prism, TotalMined, TotalOre;
        public double GoldFrac;
        public float FullLeft;
        public List<Stack> Bag = new List<Stack>();
        public List<Worn> Equipped = new List<Worn>();
        // What the player did (enhance, sell, mined, …): today's counts and the counts of all time.
        public Dictionary<string, long> Today = new Dictionary<string, long>(), Ever = new Dictionary<string, long>();
        public bool TutEnh;          // the next enhance is the tutorial's free one
    }

    // What a new account starts with (--start, else start.json beside the server).
    public partial class StartDef
    {
        public long gold, prism;
        public List<Stack> bag = new List<Stack>();
        public List<Worn> equipped = new List<Worn>();
    }

    // The server's settings: --start <file>, --seed <n>, --admin <password>, --away-speed <n> (time away counts n times).
    public class Settings
    {
        public string Dir, Start, Admin;
        public int? Seed;
        public double AwaySpeed = 1;
    }

    public partial class Game
    {
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            IncludeFields = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        // Mining: a tick is TickSeconds long (the client asks every 10 s while watched); the first FullDay
        // seconds of ticks each day run at EffFull, the rest at EffSpent. A crit tick pays CritMul times.
        const float TickSeconds = 10f, FullDay = 32400f, EffFull = 1.5f, EffSpent = 1f, CritMul = 2f, CostGrowth = 1.25f;
        const int Channels = 5, LogKeep = 50, ScrollMax = 3, TextMax = 200;
        static readonly string[] OptNames = { "골드 획득량", "크리티컬 확률", "아이템 파밍률" };
        static readonly string[] OptUnits = { "", "%", "%" };

        readonly object _gate = new object();
        readonly ItemDef[] _items;
        readonly Dictionary<string, ItemDef> _byId;
        readonly Func<List<string>> _chain;
        readonly Settings _set;
        readonly StartDef _start;
        readonly Random _rng;
        readonly Dictionary<string, Action<Session, JsonObject>> _routes = new Dictionary<string, Action<Session, JsonObject>>();
        readonly System.Threading.Timer _beat;
        readonly Dictionary<string, Account> _byUser = new Dictionary<string, Account>();
        readonly Dictionary<string, Account> _tokens = new Dictionary<string, Account>();
        readonly List<Session> _on = new List<Session>();
        readonly List<Msg>[] _logs = Enumerable.Range(0, Channels + 1).Select(_ => new List<Msg>()).ToArray();
        long _msgSeq;

        public Game(Settings set, Func<List<string>> chain)
        {
            _set = set;
            _items = Data<ItemDef[]>("items.json");
            _byId = _items.ToDictionary(d => d.id);
            _chain = chain;
            _rng = set.Seed.HasValue ? new Random(set.Seed.Value) : new Random();
            _start = JsonSerializer.Deserialize<StartDef>(File.ReadAllText(set.Start ?? Path.Combine(set.Dir, "start.json")), Json);
            RoutesGear(); RoutesForge(); RoutesShop(); RoutesPeople(); RoutesAdventure(); RoutesGuild(); RoutesGrowth();
            _beat = new System.Threading.Timer(_ => { lock (_gate) Beat(DateTime.UtcNow); }, null, 1000, 1000);
        }

        // A data table beside the server.
        T Data<T>(string file) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(_set.Dir, file)), Json);

        // Each part adds its requests to _routes, its views to every prog, and its work to the ticks,
        // the logins and the server's beat (once a second, for timers).
        partial void RoutesGear(); partial void RoutesForge(); partial void RoutesShop(); partial void RoutesPeople();
        partial void RoutesAdventure(); partial void RoutesGuild(); partial void RoutesGrowth();
        partial void ViewsGear(Account a, Dictionary<string, object> p); partial void ViewsForge(Account a, Dictionary<string, object> p);
        partial void ViewsShop(Account a, Dictionary<string, object> p); partial void ViewsPeople(Account a, Dictionary<string, object> p);
        partial void ViewsAdventure(Account a, Dictionary<string, object> p); partial void ViewsGuild(Account a, Dictionary<string, object> p);
        partial void ViewsGrowth(Account a, Dictionary<string, object> p);
        partial void TickForge(Session s, int ticks, Dictionary<string, object> p); partial void TickAdventure(Session s, int ticks, Dictionary<string, object> p);
        partial void TickGrowth(Session s, int ticks, Dictionary<string, object> p);
        partial void MulForge(Account a, ref double mul); partial void MulAdventure(Account a, ref double mul);
        partial void OptsGear(Account a, List<OptRow> rows); partial void OptsAdventure(Account a, List<OptRow> rows); partial void OptsGrowth(Account a, List<OptRow> rows);
        partial void LoginShop(Session s, Dictionary<string, object> hi); partial void LoginPeople(Session s, Dictionary<string, object> hi);
        partial void LoginAdventure(Session s, Dictionary<string, object> hi); partial void LoginGuild(Session s, Dictionary<string, object> hi);
        partial void LoginGrowth(Session s, Dictionary<string, object> hi);
        partial void BeatShop(DateTime now); partial void BeatAdventure(DateTime now); partial void BeatGuild(DateTime now);

        void Beat(DateTime now) { BeatShop(now); BeatAdventure(now); BeatGuild(now); }

        public void Handle(Session s, string text)
        {
            lock (_gate)
            {
                JsonObject n = null;
                try { n = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
                string t = n == null ? null : Str(n, "t");
                if (t == null) { s.Send(Err("알아들을 수 없는 요청입니다.")); return; }
                if (t == "ping") return;                  // any frame keeps the connection; no answer needed
                if (t == "login") { Login(s, n); return; }
                if (s.Acc == null) { s.Send(Err("먼저 로그인하세요.")); return; }
                switch (t)
                {
                    case "tick": Tick(s); break;
                    case "say": Say(s, n); break;
                    case "channel": Channel(s, n); break;
                    case "logout": Logout(s, n); break;
                    default:
                        if (_routes.TryGetValue(t, out var route)) route(s, n);
                        else s.Send(Err("이 서버에서는 아직 할 수 없는 일입니다. (" + t + ")"));
                        break;
                }
            }
        }

        // A closed connection leaves the room; the others get the new counts.
        public void Leave(Session s)
        {
            lock (_gate) if (_on.Remove(s)) { Who(); LeftGuild(s.Acc); }
        }

        partial void LeftGuild(Account a);

        void Login(Session s, JsonObject n)
        {
            Account a;
            bool fresh = false;
            string token = Str(n, "token");
            if (!string.IsNullOrEmpty(token))
            {
                if (!_tokens.TryGetValue(token, out a)) { s.Send(Fail("token", "로그인이 만료되었습니다. 다시 로그인하세요.")); return; }
            }
            else
            {
                string user = (Str(n, "user") ?? "").Trim(), pw = Str(n, "pw") ?? "", join = (Str(n, "join") ?? "").Trim();
                if (user.Length < 2) { s.Send(Fail("user", "아이디는 2자 이상이어야 합니다.")); return; }
                if (pw.Length < 6) { s.Send(Fail("pw", "비밀번호는 6자 이상이어야 합니다.")); return; }
                _byUser.TryGetValue(user, out a);
                if (join.Length > 0)
                {
                    // A taken id is a fault of the new-account form, so the client keeps (or opens) that form.
                    if (a != null) { s.Send(Fail("join", "이미 쓰고 있는 아이디입니다. 다른 아이디를 고르세요.")); return; }
                    a = NewAccount(user, pw);
                    fresh = true;
                }
                else if (a == null) { s.Send(Fail("user", "없는 아이디입니다. 새로 만들기에서 계정을 만드세요.")); return; }
                else if (a.PwHash != Hash(a.Uid, pw)) { s.Send(Fail("pw", "비밀번호가 틀렸습니다.")); return; }
                token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                _tokens[token] = a;
            }
            if (Kicked(s, a)) return;
            // One connection per account: an older one is told it was replaced and closed.
            foreach (var old in _on.Where(o => o.Acc == a && o != s).ToList())
            {
                old.Send(new { t = "kicked" });
                old.Acc = null;
                old.Close();
                _on.Remove(old);
            }
            // A login after time away pays that time at the away rate (growth part) and starts the tick clock now.
            if (!_on.Any(o => o.Acc == a)) { AwayGrowth(a); a.TickAt = DateTime.UtcNow; }
            s.Acc = a; s.Token = token;
            if (!_on.Contains(s)) _on.Add(s);
            var chain = _chain();
            var hi = new Dictionary<string, object>
            {
                ["t"] = "hi", ["uid"] = a.Uid, ["name"] = a.Name, ["token"] = token, ["nickSet"] = true, ["fresh"] = fresh,
                ["log"] = _logs[a.Ch], ["notesTop"] = "", ["version"] = chain.Last(), ["chain"] = chain,
            };
            LoginShop(s, hi); LoginPeople(s, hi); LoginAdventure(s, hi); LoginGrowth(s, hi);
            s.Send(hi);
            s.Send(Prog(a));
            Who();
            LoginGuild(s, hi);
            if (!hi.ContainsKey("guildSent"))
                s.Send(new { t = "guild", me = new { role = "", cost = 500000, coolMs = 0, pending = new string[0] } });
        }

        Account NewAccount(string user, string pw)
        {
            var a = new Account { Uid = "u" + (_byUser.Count + 1), User = user, Name = user, Created = DateTime.Now };
            a.PwHash = Hash(a.Uid, pw);
            // The start file's things, copied so that no two accounts share a stack.
            var st = JsonSerializer.Deserialize<StartDef>(JsonSerializer.Serialize(_start, Json), Json);
            a.Gold = st.gold; a.Prism = st.prism; a.Bag = st.bag; a.Equipped = st.equipped;
            NewAccountParts(a, st);
            _byUser[user] = a;
            return a;
        }

        partial void NewAccountParts(Account a, StartDef st);
        partial void AwayGrowth(Account a);

        static string Hash(string uid, string pw) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uid + "\n" + pw)));

        void Tick(Session s)
        {
            var a = s.Acc;
            NewDay(a);
            // Whole ticks since the tick clock; the rest carries into the next tick (and is sent as carry).
            var now = DateTime.UtcNow;
            int ticks = (int)Math.Floor((now - a.TickAt).TotalSeconds / TickSeconds);
            a.TickAt = a.TickAt.AddSeconds(ticks * TickSeconds);
            var (gold, crits, lines, drops) = Mine(a, ticks);
            var p = Prog(a);
            p["tickGold"] = gold; p["tickCrits"] = crits; p["lines"] = lines;
            p["drops"] = drops.Select(kv => new { id = kv.Key, count = kv.Value }).ToArray();
            p["dropAt"] = ticks > 0 ? 1 : 0;
            TickForge(s, ticks, p); TickAdventure(s, ticks, p); TickGrowth(s, ticks, p);
            s.Send(p);
        }

        // Mines that many ticks, each at eff, or when none is given at the day's full efficiency while it lasts and
        // then the spent one: the gold (fractions kept in GoldFrac until they make a whole coin), the crits and the
        // drops go to the account; the lines say what came (the pickaxe's line first when there were ticks).
        (long gold, int crits, List<string> lines, Dictionary<string, int> drops) Mine(Account a, int ticks, float? eff = null)
        {
            var o = Opts(a);
            double mul = 1;
            MulForge(a, ref mul); MulAdventure(a, ref mul);
            int crits = 0;
            double got = 0;
            var drops = new Dictionary<string, int>();
            for (int i = 0; i < ticks; i++)
            {
                float e = eff ?? (a.FullLeft > 0 ? EffFull : EffSpent);
                if (eff == null) a.FullLeft = Math.Max(0f, a.FullLeft - TickSeconds);
                double g = o[0].total * e * mul;
                if (_rng.NextDouble() * 100 < o[1].total) { g *= CritMul; crits++; }
                got += g;
                foreach (var d in _items)
                    if (d.drop > 0 && _rng.NextDouble() < d.drop * (1 + o[2].total / 100f))
                        drops[d.id] = drops.GetValueOrDefault(d.id) + 1;
            }
            double sum = a.GoldFrac + got;
            long gold = (long)Math.Floor(sum);
            a.GoldFrac = sum - gold;
            a.Gold += gold; a.TotalMined += gold;
            Did(a, "mined", gold);
            var lines = new List<string>();
            if (ticks > 0) lines.Add("곡괭이질 " + ticks + "번 — 골드 +" + gold.ToString("N0") + (crits > 0 ? " (치명타 " + crits + "번)" : ""));
            foreach (var kv in drops)
            {
                Add(a, kv.Key, kv.Value);
                if (_byId[kv.Key].kind == "ore") a.TotalOre += kv.Value;
                lines.Add(_byId[kv.Key].name + " ×" + kv.Value);
            }
            return (gold, crits, lines, drops);
        }

        // Stackable things (everything but equipment) join an existing stack.
        void Add(Account a, string id, int count)
        {
            var st = _byId[id].kind == "equip" ? null : a.Bag.FirstOrDefault(b => b.id == id);
            if (st != null) st.count += count;
            else a.Bag.Add(new Stack { id = id, count = count });
        }

        // The full-efficiency time comes back once per day (the server's local date), and today's counts start over.
        void NewDay(Account a)
        {
            if (a.Day == DateTime.Now.Date) return;
            a.Day = DateTime.Now.Date;
            a.FullLeft = FullDay;
            a.Today.Clear();
        }

        // Counts what the player did, for quests and titles.
        void Did(Account a, string what, long n = 1)
        {
            a.Today[what] = a.Today.GetValueOrDefault(what) + n;
            a.Ever[what] = a.Ever.GetValueOrDefault(what) + n;
            DidGrowth(a, what);
        }

        // The answer to an act: the whole state with act and its result object (and any more fields).
        void Answer(Session s, string act, object result, string key = null, Dictionary<string, object> more = null)
        {
            var p = Prog(s.Acc);
            p["act"] = act;
            p[key ?? act] = result;
            if (more != null) foreach (var kv in more) p[kv.Key] = kv.Value;
            s.Send(p);
        }

        // To every connection of the account (none when it is offline), or to everyone online.
        void SendTo(Account a, object packet) { foreach (var o in _on.Where(o => o.Acc == a)) o.Send(packet); }
        void Broadcast(object packet) { foreach (var o in _on) o.Send(packet); }
        bool Online(Account a) => _on.Any(o => o.Acc == a);

        // A shout card (sys with shout{id,kind,…}) to everyone; the other fields are those the client's ShoutRow
        // (ChatWindowUI.ShoutRows.cs) reads for that kind. Kept by id for cheers and peeks.
        readonly Dictionary<string, ShoutRec> _shouts = new Dictionary<string, ShoutRec>();
        public class ShoutRec { public Account By; public Dictionary<string, object> Card; public HashSet<string> Cheers = new HashSet<string>(); }
        long _shoutSeq;
        void Shout(Account by, string kind, Dictionary<string, object> shout)
        {
            var id = "s" + (++_shoutSeq);
            shout["id"] = id;
            shout["kind"] = kind;
            _shouts[id] = new ShoutRec { By = by, Card = shout };
            Broadcast(new Dictionary<string, object> { ["t"] = "sys", ["shout"] = shout });
        }

        // XP for what the player did (the level table is the growth part's; it books XP under the last thing done).
        partial void Xp(Account a, long n); partial void DidGrowth(Account a, string what);
        // What other parts add to a chat row, an online-list row and a profile.
        partial void SayGrowth(Account a, Msg m); partial void SayAdventure(Account a, Msg m); partial void SayGuild(Account a, Msg m);
        partial void WhoGrowth(Account a, Dictionary<string, object> row); partial void WhoAdventure(Account a, Dictionary<string, object> row);
        partial void InspectGear(Account a, Dictionary<string, object> p); partial void InspectGrowth(Account a, Dictionary<string, object> p);
        partial void InspectAdventure(Account a, Dictionary<string, object> p);

        void Say(Session s, JsonObject n)
        {
            var a = s.Acc;
            if (Muted(s)) return;
            string text = (Str(n, "text") ?? "").Trim();
            Show show = null;
            if (n["show"] is JsonObject sh)
            {
                show = ShowOf(a, sh);
                if (show == null) { s.Send(Err("자랑할 아이템을 찾지 못했습니다.")); return; }
            }
            if (text.Length == 0 && show == null) { s.Send(Err("보낼 말이 없습니다.")); return; }
            if (text.Length > TextMax) { s.Send(Err("말이 너무 깁니다. " + TextMax + "자까지 보낼 수 있습니다.")); return; }
            var m = new Msg
            {
                i = (++_msgSeq).ToString(), uid = a.Uid, name = a.Name, text = text,
                at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), avatar = a.Avatar, show = show,
            };
            SayGrowth(a, m); SayAdventure(a, m); SayGuild(a, m);
            var log = _logs[a.Ch];
            log.Add(m);
            if (log.Count > LogKeep) log.RemoveAt(0);
            foreach (var o in _on.Where(o => o.Acc.Ch == a.Ch && !o.Acc.Blocks.Contains(a))) o.Send(m);
        }

        // show {at} is a bag index, show {slot} an EquipSlot; the card is read from the sender's own state.
        static Show ShowOf(Account a, JsonObject sh)
        {
            int at = Int(sh, "at", -1), slot = Int(sh, "slot", -1);
            if (at >= 0)
            {
                if (at >= a.Bag.Count) return null;
                var b = a.Bag[at];
                return new Show { id = b.id, plus = b.plus, n = b.count, opt = b.opt, bon = b.bon, roll = b.roll, graded = b.graded };
            }
            var w = a.Equipped.FirstOrDefault(e => e.slot == slot);
            return w == null ? null : new Show { id = w.itemId, plus = w.plus, n = 1, opt = w.opt, bon = w.bon, roll = w.roll, graded = w.graded };
        }

        void Channel(Session s, JsonObject n)
        {
            int ch = Int(n, "ch", 0);
            if (ch < 1 || ch > Channels) { s.Send(Err("없는 채널입니다.")); return; }
            s.Acc.Ch = ch;
            s.Send(new { t = "chmoved", ch, log = LogFor(s.Acc, ch), text = ch + "번 채널로 옮겼습니다." });
            Who();
        }

        void Logout(Session s, JsonObject n)
        {
            string token = Str(n, "token");
            if (!string.IsNullOrEmpty(token) && _tokens.TryGetValue(token, out var a) && a == s.Acc) _tokens.Remove(token);
            _on.Remove(s);
            var gone = s.Acc;
            s.Acc = null;
            s.Close();
            Who();
            LeftGuild(gone);
        }

        // Everyone gets the names in their own channel and the count of every channel.
        void Who()
        {
            var counts = new int[Channels];
            foreach (var o in _on) counts[o.Acc.Ch - 1]++;
            foreach (var s in _on)
            {
                var here = _on.Where(o => o.Acc.Ch == s.Acc.Ch).Select(o => o.Acc).ToList();
                s.Send(new
                {
                    t = "who", users = here.Select(x => x.Name).ToArray(),
                    info = here.Select(WhoRow).ToArray(),
                    channels = Channels, ch = s.Acc.Ch, counts,
                });
            }
        }

        Dictionary<string, object> WhoRow(Account x)
        {
            var row = new Dictionary<string, object> { ["name"] = x.Name, ["title"] = "", ["avatar"] = x.Avatar, ["tt"] = 0, ["sp"] = 0 };
            WhoGrowth(x, row); WhoAdventure(x, row);
            return row;
        }

        // Gold/Crit/Farm from what is worn: the pickaxe's appraised (or fixed) value, its enhance and bonus
        // gains, and everything the other slots give.
        List<OptRow> Opts(Account a)
        {
            var rows = new List<OptRow>();
            for (int o = 0; o < 3; o++)
            {
                var r = new OptRow { name = OptNames[o], unit = OptUnits[o] };
                foreach (var w in a.Equipped)
                {
                    var d = _byId[w.itemId];
                    float baseAmt = w.graded ? At(w.roll, o) : At(d.optMin, o), added = At(w.opt, o), bonus = At(w.bon, o);
                    if (w.slot == 0) { r.baseAmt += baseAmt; r.added += added; r.bonus += bonus; }
                    else r.gear += baseAmt + added + bonus;
                }
                r.total = r.baseAmt + r.refAmt + r.added + r.bonus + r.gear;
                rows.Add(r);
            }
            OptsGear(a, rows); OptsAdventure(a, rows); OptsGrowth(a, rows);
            return rows;
        }

        // The plain cost of one enhance at that plus, and its odds by the number of scrolls used (0..ScrollMax):
        // lower as the plus climbs.
        static double EnhCost(int plus) => 100 * Math.Pow(CostGrowth, plus);
        static float[] ChanceBy(int plus)
        {
            float odds = Math.Max(0.05f, 0.95f - 0.05f * plus);
            return Enumerable.Range(0, ScrollMax + 1).Select(k => Math.Min(1f, odds + 0.1f * k)).ToArray();
        }

        // The whole state as the client's GameState reads it; every prog replaces the client's copy.
        Dictionary<string, object> Prog(Account a)
        {
            NewDay(a);
            var o = Opts(a);
            int plus = a.Equipped.FirstOrDefault(w => w.slot == 0)?.plus ?? 0;
            float eff = a.FullLeft > 0 ? EffFull : EffSpent;
            long costPlain = (long)Math.Round(EnhCost(plus));
            var chanceBy = ChanceBy(plus);
            var p = new Dictionary<string, object>
            {
                ["t"] = "prog", ["act"] = "",
                ["gold"] = a.Gold, ["goldFrac"] = a.GoldFrac, ["prism"] = a.Prism,
                ["eff"] = eff, ["effFull"] = EffFull, ["effSpent"] = EffSpent, ["fullLeft"] = a.FullLeft, ["fullDay"] = FullDay,
                ["rate"] = o[0].total * eff / TickSeconds, ["tickSeconds"] = TickSeconds, ["critMul"] = CritMul,
                ["carry"] = (float)(DateTime.UtcNow - a.TickAt).TotalSeconds,
                ["bag"] = a.Bag, ["equipped"] = a.Equipped, ["opts"] = o,
                ["plus"] = plus, ["costPlain"] = costPlain, ["cost"] = costPlain * 3 / 2, ["costGrowth"] = CostGrowth,
                ["chance"] = chanceBy[0], ["chanceBy"] = chanceBy,
                ["scrolls"] = a.Bag.Where(b => b.id == "scroll").Sum(b => b.count), ["scrollMax"] = ScrollMax,
                ["avatar"] = a.Avatar, ["days"] = (DateTime.Now.Date - a.Created.Date).Days + 1,
                ["totalMined"] = a.TotalMined, ["totalOre"] = a.TotalOre,
                ["items"] = _items,
            };
            ViewsGear(a, p); ViewsForge(a, p); ViewsShop(a, p); ViewsPeople(a, p); ViewsAdventure(a, p); ViewsGuild(a, p); ViewsGrowth(a, p);
            return p;
        }

        static float At(float[] a, int i) => a != null && i < a.Length ? a[i] : 0f;
        static object Err(string text) => new { t = "err", text };
        static object Fail(string field, string text) => new { t = "loginfail", field, text };
        static string Str(JsonObject n, string k) => n[k] is JsonValue v && v.TryGetValue(out string s) ? s : null;
        static int Int(JsonObject n, string k, int def) => n[k] is JsonValue v && v.TryGetValue(out int i) ? i : def;
    }
}
