// Stand-in for the game's server, the people part: profiles, cheers and peeks on shout cards, block and report,
// inquiries, operator commands, the ranking and the patch notes.
//   inspect {user} → inspect {name,equipped,avatar,title,tt,sp,online,stats,pets}
//   cheer {id} → cheer {id,n} to everyone (once a player)     peek {key,uid,name,item,slot,lot} → peek {key,found,card}
//   report {user,why} → why 차단: blocked {users}; else a private sys line     block/unblock {user} → blocked {users}
//   inquiry {kind,text} → a private sys line     admin {cmd,arg} → private sys lines, a notice (sys) to everyone, or err
//   rank {by} → rank {by,rows,me,total,rankAt}     notes → notes {notes}; hi.notesTop, and notes-top to everyone
//   when notes.json beside the server gets a new top note
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace TalleNo.GameServer
{
    public partial class Account
    {
        public bool Op;                                        // became operator with /운영자 <password>
        public DateTime MuteUntil, KickUntil;                  // /뮤트 and /추방
        public HashSet<Account> Blocks = new HashSet<Account>();
        public int CheerGot;                                   // cheers on this player's shout cards
        public HashSet<string> Got = new HashSet<string>();    // every item id the player has held (도감)
    }

    // A patch note (notes.json, newest first), as the client's NoteRow reads it.
    public class Note { public string id, title, date; public string[] lines; }

    public partial class Game
    {
        const int MuteMin = 10, KickMin = 60, RankRows = 50, ReportsShown = 20, ReportLines = 3;
        static readonly string[] RankBy = { "gear", "lv", "floor", "plus", "mined", "artifact" };
        readonly List<string> _reports = new List<string>();   // reports and inquiries, for /신고목록
        string _notesTop = "";
        FileSystemWatcher _notesWatch;

        // Level and floor are the growth part's records: it sets v for "lv" and "floor" (1 until then).
        partial void RankGrowth(Account a, string by, ref long v);

        partial void RoutesPeople()
        {
            _routes["inspect"] = Inspect;
            _routes["cheer"] = Cheer;
            _routes["peek"] = Peek;
            _routes["report"] = Report;
            _routes["block"] = (s, n) => Block(s, Str(n, "user"), true);
            _routes["unblock"] = (s, n) => Block(s, Str(n, "user"), false);
            _routes["inquiry"] = Inquiry;
            _routes["admin"] = Admin;
            _routes["rank"] = Rank;
            _routes["notes"] = (s, n) => s.Send(new { t = "notes", notes = Notes() });
            _notesTop = Notes().FirstOrDefault()?.id ?? "";
            // A new note on top of notes.json lights the 패치 노트 dot of everyone online.
            _notesWatch = new FileSystemWatcher(_set.Dir, "notes.json") { EnableRaisingEvents = true };
            _notesWatch.Changed += (_, _) =>
            {
                lock (_gate)
                {
                    string top;
                    try { top = Notes().FirstOrDefault()?.id ?? ""; } catch (Exception) { return; }   // still being written
                    if (top == _notesTop) return;
                    _notesTop = top;
                    Broadcast(new { t = "notes-top", notesTop = top });
                }
            };
        }

        Note[] Notes() => Data<Note[]>("notes.json");

        partial void ViewsPeople(Account a, Dictionary<string, object> p)
        {
            p["cheerGot"] = a.CheerGot;
            p["cheerGiven"] = a.Ever.GetValueOrDefault("cheer");
            p["totalChests"] = a.Ever.GetValueOrDefault("chest");
            // What is held at any state sent counts as found for the 도감.
            a.Got.UnionWith(a.Bag.Select(b => b.id).Concat(a.Equipped.Select(w => w.itemId)));
            p["got"] = a.Got;
        }

        partial void LoginPeople(Session s, Dictionary<string, object> hi)
        {
            hi["notesTop"] = _notesTop;
            hi["log"] = LogFor(s.Acc, s.Acc.Ch);
            s.Send(Blocked(s.Acc));
        }

        // A channel's history without the lines of those the player blocked.
        List<Msg> LogFor(Account a, int ch) => _logs[ch].Where(m => !a.Blocks.Any(b => b.Uid == m.uid)).ToList();

        Account ByName(string name) => _byUser.Values.FirstOrDefault(x => x.Name == name);

        // Someone kicked by an operator can't log in until the time is up.
        bool Kicked(Session s, Account a)
        {
            if (a.KickUntil <= DateTime.UtcNow) return false;
            s.Send(Fail("user", "운영자가 내보냈습니다. " + MinutesLeft(a.KickUntil) + "분 뒤에 다시 들어올 수 있습니다."));
            return true;
        }

        bool Muted(Session s)
        {
            if (s.Acc.MuteUntil <= DateTime.UtcNow) return false;
            s.Send(Err("운영자가 말을 막았습니다. " + MinutesLeft(s.Acc.MuteUntil) + "분 뒤에 말할 수 있습니다."));
            return true;
        }

        static int MinutesLeft(DateTime until) => (int)Math.Ceiling((until - DateTime.UtcNow).TotalMinutes);
        static object Only(string text) => new { t = "sys", only = true, text };

        // A profile: what is worn and the stats from it; the other parts add title, level, pets and records.
        void Inspect(Session s, JsonObject n)
        {
            var a = ByName(Str(n, "user") ?? "");
            if (a == null) { s.Send(Err("없는 사람입니다.")); return; }
            var o = Opts(a);
            var who = WhoRow(a);
            var stats = new Dictionary<string, object>
            {
                ["gold"] = o[0].total, ["crit"] = o[1].total, ["farm"] = o[2].total,
                ["plus"] = a.Equipped.FirstOrDefault(w => w.slot == 0)?.plus ?? 0,
                ["bestPlus"] = a.Equipped.Select(w => w.plus).Concat(a.Bag.Select(b => b.plus)).DefaultIfEmpty(0).Max(),
                ["mined"] = a.TotalMined, ["days"] = (DateTime.Now.Date - a.Created.Date).Days + 1,
                ["titles"] = 0, ["cheerGot"] = a.CheerGot,
            };
            var p = new Dictionary<string, object>
            {
                ["t"] = "inspect", ["name"] = a.Name, ["equipped"] = a.Equipped, ["avatar"] = a.Avatar,
                ["title"] = who["title"], ["tt"] = who["tt"], ["sp"] = who["sp"], ["online"] = Online(a),
                ["stats"] = stats, ["pets"] = new object[0],
            };
            InspectGear(a, p); InspectGrowth(a, p); InspectAdventure(a, p);
            s.Send(p);
        }

        // 축하 on a shout card: once a player; everyone gets the new count.
        void Cheer(Session s, JsonObject n)
        {
            string id = Str(n, "id") ?? "";
            if (!_shouts.TryGetValue(id, out var sh)) { s.Send(Err("지난 소식이라 축하할 수 없습니다.")); return; }
            if (!sh.Cheers.Add(s.Acc.Uid)) return;
            if (sh.By != null) sh.By.CheerGot++;          // a raid's spawn card is nobody's
            Did(s.Acc, "cheer");
            Broadcast(new { t = "cheer", id, n = sh.Cheers.Count });
        }

        // The card of a shout's item as its owner has it now: the worn piece (that slot first), else the best in the bag.
        void Peek(Session s, JsonObject n)
        {
            string key = Str(n, "key"), uid = Str(n, "uid") ?? "", item = Str(n, "item") ?? "";
            int slot = Int(n, "slot", 0);
            var a = _byUser.Values.FirstOrDefault(x => uid.Length > 0 && (x.Uid == uid || x.Name == uid)) ?? ByName(Str(n, "name") ?? "");
            Show card = null;
            var w = a?.Equipped.Where(e => e.itemId == item).OrderBy(e => e.slot == slot ? 0 : 1).FirstOrDefault();
            if (w != null) card = new Show { id = w.itemId, plus = w.plus, n = 1, opt = w.opt, bon = w.bon, roll = w.roll, graded = w.graded };
            var b = w != null ? null : a?.Bag.Where(x => x.id == item).OrderByDescending(x => x.plus).FirstOrDefault();
            if (b != null) card = new Show { id = b.id, plus = b.plus, n = b.count, opt = b.opt, bon = b.bon, roll = b.roll, graded = b.graded };
            s.Send(new { t = "peek", key, found = card != null, card });
        }

        // 차단하기 comes as a report with the reason 차단; any other reason is a report for the operators.
        void Report(Session s, JsonObject n)
        {
            string user = Str(n, "user") ?? "", why = Str(n, "why") ?? "";
            if (why == "차단") { Block(s, user, true); return; }
            var t = ByName(user);
            if (t == null) { s.Send(Err("없는 사람입니다.")); return; }
            // The reported player's last lines go with the report.
            var said = _logs.SelectMany(l => l).Where(m => m.uid == t.Uid).TakeLast(ReportLines).Select(m => "「" + m.text + "」");
            _reports.Add(DateTime.Now.ToString("M/d HH:mm") + " 신고 " + s.Acc.Name + " → " + t.Name + " (" + why + ") " + string.Join(" ", said));
            s.Send(Only(t.Name + " 님을 신고했습니다 (" + why + "). 운영자가 확인합니다."));
        }

        void Block(Session s, string user, bool on)
        {
            var t = ByName(user ?? "");
            if (t == null) { s.Send(Err("없는 사람입니다.")); return; }
            if (on) s.Acc.Blocks.Add(t); else s.Acc.Blocks.Remove(t);
            s.Send(Blocked(s.Acc));
        }

        static object Blocked(Account a) => new { t = "blocked", users = a.Blocks.Select(b => b.Name).ToArray() };

        void Inquiry(Session s, JsonObject n)
        {
            string kind = Str(n, "kind") ?? "문의", text = (Str(n, "text") ?? "").Trim();
            if (text.Length == 0) { s.Send(Err("내용을 적어주세요.")); return; }
            _reports.Add(DateTime.Now.ToString("M/d HH:mm") + " " + kind + " " + s.Acc.Name + ": " + text);
            s.Send(Only(kind + "를 보냈습니다. 운영자가 읽고 답합니다."));
        }

        // Typed commands: /운영자 <password> makes the player an operator; the rest are for operators only.
        void Admin(Session s, JsonObject n)
        {
            var a = s.Acc;
            string cmd = Str(n, "cmd") ?? "", arg = (Str(n, "arg") ?? "").Trim();
            if (cmd == "운영자")
            {
                if (string.IsNullOrEmpty(_set.Admin) || arg != _set.Admin) { s.Send(Err("운영자 비밀번호가 틀렸습니다.")); return; }
                a.Op = true;
                s.Send(Only("운영자로 등록되었습니다."));
                return;
            }
            if (!a.Op) { s.Send(Err("운영자만 쓸 수 있는 명령입니다.")); return; }
            if (cmd == "공지") { Broadcast(new { t = "sys", text = "[공지] " + arg }); return; }
            if (cmd == "신고목록")
            {
                var last = _reports.TakeLast(ReportsShown).Reverse().ToList();
                s.Send(Only(last.Count == 0 ? "신고와 문의가 없습니다." : "신고·문의 " + last.Count + "건\n" + string.Join("\n", last)));
                return;
            }
            if (cmd != "뮤트" && cmd != "추방") { s.Send(Err("모르는 명령입니다.")); return; }
            var t = ByName(arg);
            if (t == null) { s.Send(Err("없는 사람입니다.")); return; }
            if (cmd == "뮤트")
            {
                t.MuteUntil = DateTime.UtcNow.AddMinutes(MuteMin);
                SendTo(t, Only("운영자가 " + MuteMin + "분 동안 말을 막았습니다."));
                s.Send(Only(t.Name + " 님의 말을 " + MuteMin + "분 동안 막았습니다."));
                return;
            }
            t.KickUntil = DateTime.UtcNow.AddMinutes(KickMin);
            foreach (var o in _on.Where(o => o.Acc == t).ToList())
            {
                o.Send(Only("운영자가 내보냈습니다. " + KickMin + "분 뒤에 다시 들어올 수 있습니다."));
                o.Acc = null;
                o.Close();
                _on.Remove(o);
            }
            s.Send(Only(t.Name + " 님을 " + KickMin + "분 동안 내보냈습니다."));
            Who();
            LeftGuild(t);
        }

        // A rank table from all accounts: the top rows and the player's own place.
        void Rank(Session s, JsonObject n)
        {
            string by = Str(n, "by") ?? "";
            if (!RankBy.Contains(by)) { s.Send(Err("없는 순위표입니다.")); return; }
            var all = _byUser.Values.Select(a => (a, v: RankOf(a, by))).OrderByDescending(x => x.v).ThenBy(x => x.a.Created).ToList();
            int me = all.FindIndex(x => x.a == s.Acc);
            s.Send(new
            {
                t = "rank", by, total = all.Count, rankAt = DateTime.Now.ToString("HH:mm"),
                rows = all.Take(RankRows).Select(x =>
                {
                    var w = WhoRow(x.a);
                    return new { name = x.a.Name, title = w["title"], tt = w["tt"], avatar = x.a.Avatar, sp = w["sp"], x.v };
                }).ToArray(),
                me = new { rank = me + 1, all[me].v, name = s.Acc.Name },
            });
        }

        long RankOf(Account a, string by)
        {
            var held = a.Equipped.Select(w => (id: w.itemId, n: 1)).Concat(a.Bag.Select(b => (b.id, n: b.count)));
            switch (by)
            {
                case "gear": return a.Equipped.Sum(w => _byId[w.itemId].price);
                case "plus": return a.Equipped.FirstOrDefault(w => w.slot == 0)?.plus ?? 0;
                case "mined": return a.TotalMined;
                case "artifact": return held.Where(h => _byId[h.id].rarity == 6).Sum(h => h.n);
            }
            long v = 1;
            RankGrowth(a, by, ref v);
            return v;
        }
    }
}
