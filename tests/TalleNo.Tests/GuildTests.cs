/*
 * Drives guild play two ways against a server started from guild-start.json with seed 1. One way
 * is the game, where In logs a new account in, and Create and Two build a guild through the finder
 * sheet, then each player's sheet is checked after the other's action. The other is Sock, a bare
 * socket client whose Ask, Next and Err send typed JSON packets and wait for the matching reply or
 * a refusal. The UI tests show what players see; the socket tests pin the refusal texts and the
 * numbers the server sends back.
 */
using System.Text.Json.Nodes;

namespace TalleNo.Tests;

/// <summary>The guild sheet, its finder, guild chat and the guild raid, through the game against the server stand-in;
/// then the rules they rest on, through the server's socket.</summary>
public sealed class GuildTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own server run and can
    /// reuse the names alice, amy and the rest.
    /// </summary>
    readonly GameRun _run = new("--start " + GameRun.DataFile("guild-start.json") + " --seed 1");

    public void Dispose() => _run.Dispose();

    GameRun.Game In(string who)
    {
        // In returns only after the tour card is up; since the tour closes whatever sheet is open
        // as it starts, clicks made after this are not undone by it.
        var g = _run.Play(who);
        // The password is built from the name, and true makes a new account, so each name here is
        // a fresh player.
        g.LogIn(who, "secret-" + who, true);
        g.See("notice-line", "채굴 중");
        g.See("", "tut-card");                           // a new account's tour, which closes any sheet as it starts
        return g;
    }

    // The player opens the guild sheet (the finder) and makes a guild there.
    static void Create(GameRun.Game g, string name, bool apply)
    {
        g.Do("click btn-pick");
        g.See("sheet-body", "guild-make");
        // The loop body is empty: each Dump in the condition is the poll, so the sheet is checked
        // at most 40 times while the loading text shows, and the method moves on either way.
        for (var i = 0; i < 40 && g.Dump("sheet-body").Contains("받는 중"); i++) { }   // the list, which redraws the sheet
        g.Do("click 길드 만들기 · 500,000 골드", "type .nick-field 1 " + name);
        // Without this click the guild is open and others join at once, as Two relies on; with it,
        // joins become applications the leader must accept.
        if (apply) g.Do("click 가입 신청 받기");
        g.Do("click 만들기");
    }

    // alice's open guild 광부단, which bob joins from the finder.
    (GameRun.Game alice, GameRun.Game bob) Two()
    {
        var alice = In("alice");
        Create(alice, "광부단", false);
        alice.See("sheet-body", "\"광부단\"");
        var bob = In("bob");
        bob.Do("click btn-pick");
        bob.See("sheet-body", "\"가입\"");
        bob.Do("click 가입");
        bob.See("sheet-body", "\"bob (나)\"");
        // The leader's own count of two shows the join reached her sheet too, so both views are
        // current when the pair is returned.
        alice.See("sheet-body", "멤버 2/20");
        return (alice, bob);
    }

    [Fact]
    public void APlayerMakesAGuildAtItsPriceAndATakenNameIsRefused()
    {
        var alice = In("alice");
        Create(alice, "광부단", true);
        alice.See("sheet-body", "멤버 1/20 · 접속 1 · 가입 신청 받음");
        alice.See("sheet-body", "Label .guild-role .guild-role-leader \"길드장\"");
        Assert.Matches("stat-gold \"10\\d,\\d{3}\"", alice.See("stat-gold", "\"10"));   // 600,000 − 500,000, and some mining

        var bob = In("bob");
        Create(bob, "광부단", false);
        // The name is already held by alice's guild, so the server refuses it, the refusal goes to
        // the log, and bob's sheet stays on the make form.
        bob.See("log", "이미 있는 길드 이름입니다.");
        bob.See("sheet-body", "guild-make");
    }

    [Fact]
    public void ASecondPlayerFindsTheGuildAppliesAndIsAccepted()
    {
        var alice = In("alice");
        Create(alice, "광부단", true);
        alice.See("sheet-body", "\"광부단\"");

        var bob = In("bob");
        // The search text is only part of the guild name, so the finder matches on part of a name.
        bob.Do("click btn-pick", "wait 300", "type .nick-field 광부", "click 찾기");
        // The guild was made taking applications, so bob's button here sends an application rather
        // than joining.
        bob.See("sheet-body", "1/20 · 가입 신청");
        bob.Do("click 신청");
        bob.See("sheet-body", "가입 신청 중 · 광부단");
        bob.See("sheet-body", "\"신청 취소\"");

        alice.See("sheet-body", "가입 신청 1");
        alice.Do("click 수락");
        alice.See("sheet-body", "멤버 2/20 · 접속 2");
        bob.See("sheet-body", "\"bob (나)\"");
    }

    [Fact]
    public void TheLeaderChangesTheNoticeAndMakesTheOtherAnOfficer()
    {
        var (alice, bob) = Two();
        // At first only the leader has the settings button; later in the test the officer role
        // gives it to bob.
        Assert.DoesNotContain("길드 설정", bob.Dump("sheet-body"));

        alice.Do("click 길드 설정", "type .nick-field 저녁 9시에 레이드", "click 저장");
        bob.See("sheet-body", "공지 · 저녁 9시에 레이드");
        // The member row at index 1 is bob, the leader being the first row.
        alice.Do("click .guild-mem-tap 1", "click 부길드장으로");
        bob.See("sheet-body", "Label .guild-role .guild-role-sub \"부길드장\"");
        bob.See("sheet-body", "\"길드 설정\"");
    }

    [Fact]
    public void AKickedMemberComesBackTheLeaderLeavesAndTheLastOneClosesTheGuild()
    {
        var (alice, bob) = Two();
        alice.Do("click .guild-mem-tap 1", "click 내보내기");
        bob.See("sheet-body", "guild-make");
        alice.See("sheet-body", "멤버 1/20");

        bob.See("sheet-body", "\"가입\"");              // a kick leaves no wait
        bob.Do("click 가입");
        bob.See("sheet-body", "\"bob (나)\"");
        alice.Do("click 탈퇴", "click 탈퇴");            // the button, then the confirm's
        alice.See("sheet-body", "guild-make");
        bob.See("sheet-body", "Label .guild-role .guild-role-leader \"길드장\"");
        bob.See("sheet-body", "멤버 1/20");

        // With bob the only member left, his leaving closes the guild, and unlike after the kick
        // he now has a wait before joining again.
        bob.Do("click 탈퇴", "click 탈퇴");
        bob.See("sheet-body", "길드가 아직 없습니다.");
        bob.See("sheet-body", "시간 뒤에 들어갈 수 있습니다.");
    }

    [Fact]
    public void GuildChatReachesTheOtherMemberAndComesBackAfterARestart()
    {
        var (alice, bob) = Two();
        // bob is out of the game when the message is sent, so he can only see it from the saved
        // history.
        bob.Quit();
        alice.Do("click 길드 채팅", "type input 안녕 광부들", "key input Return");
        alice.See("log", "\"안녕 광부들\"");

        bob = _run.Play("bob");                          // the saved token logs bob in again
        bob.See("notice-line", "채굴 중");
        bob.Do("wait 2000", "click seg-log");           // after the time a new account's tour would take the view
        bob.See("log", "bob 님이 길드에 들어왔습니다.");
        bob.See("log", "\"안녕 광부들\"");
        bob.Do("click seg-talk");
        alice.Do("type input 또 왔네", "key input Return");
        bob.See("seg-log", ".seg-dot\n");                // the unread dot, shown in the other view
        bob.Do("click seg-log");
        bob.See("log", "\"또 왔네\"");
    }

    [Fact]
    public void BothMembersHitTheGuildRaidAndAStageFalls()
    {
        var (alice, bob) = Two();
        foreach (var g in new[] { alice, bob })
        {
            // The first switch in the menu is turned on for bob only, so the raid is run once with
            // it off and once with it on, and both must reach the stage-clear text.
            if (g == bob) g.Do("click btn-menu", "click .sw");   // 연출 줄이기 on for the second
            g.Do("click btn-dungeon", "click 레이드", "click 길드 레이드");
            g.See("sheet", "[광부단] ");
            g.Do("click 도전 · 1분");
            g.See("sheet-body", "dg-fight");
            g.Do("click .dg-fight");                          // a tap skips to the end
            g.See("sheet-body", "단계 돌파!\"");
        }
        bob.Do("click 길드 레이드로");
        var raid = bob.See("sheet", "오늘 2 / 3");
        Assert.Contains("\"alice\"", raid);                     // both in the guild's damage
        Assert.Contains("\"bob\"", raid);
        Assert.Contains("Label .gr-rk .gr-rk-1 \"1\"", raid);
    }

    // ---- the rules, through the server's socket ----

    sealed class Sock(string url, string user) : Raw(url, user)
    {
        /// <summary>
        /// Each pair becomes a string property beside the packet type "t", and the object is sent
        /// as one JSON line.
        /// </summary>
        public void Ask(string t, params (string k, string v)[] kv)
        {
            var o = new JsonObject { ["t"] = t };
            foreach (var (k, v) in kv) o[k] = v;
            Send(o.ToJsonString());
        }
        // The next packet of that type (an err in its place fails, unless an err is what is wanted).
        public JsonObject Next(string t)
        {
            // Taking an err as well means a refusal fails the test at once instead of leaving Next
            // to wait for a packet that never comes; when t is "err" the check passes.
            var o = Next(p => (string)p["t"] == t || (string)p["t"] == "err");
            Assert.False((string)o["t"] != t, "err: " + o["text"]);
            return o;
        }
        /// <summary>
        /// Err is for requests that must be refused: it returns the refusal text, and fails if a
        /// packet of another awaited type is not an err.
        /// </summary>
        public string Err(string t, params (string k, string v)[] kv) { Ask(t, kv); return (string)Next("err")["text"]; }
    }

    [Fact]
    public void FinderApplicationsRolesAndLeavingFollowTheRules()
    {
        using var a = new Sock(_run.Url, "amy");
        using var b = new Sock(_run.Url, "ben");
        a.Next("guild");                                               // the one after login
        b.Next("guild");
        // The apply mode makes ben's gjoin below a pending application, not membership.
        a.Ask("gcreate", ("name", "광부단"), ("mode", "apply"), ("emblem", "em03"));
        Assert.Equal("leader", (string)a.Next("guild")["me"]["role"]);

        b.Ask("glist", ("q", "없는"));
        Assert.Empty(b.Next("glist")["list"].AsArray());
        b.Ask("glist", ("q", "부단"));
        Assert.Equal("광부단", (string)b.Next("glist")["list"][0]["name"]);
        b.Ask("gjoin", ("id", "g1"));
        Assert.Equal("광부단", (string)b.Next("guild")["me"]["pending"][0]);
        b.Ask("gcancel", ("id", "g1"));
        Assert.Empty(b.Next("guild")["me"]["pending"].AsArray());
        Assert.False((bool)b.Next("glist")["list"][0]["applied"]);     // the last search again
        b.Ask("gjoin", ("id", "g1"));
        // ben is not in any guild yet, so his accept is refused before any role is looked at.
        Assert.Equal("길드에 들어가 있지 않습니다.", b.Err("gaccept", ("name", "ben")));

        a.Ask("gaccept", ("name", "ben"));
        // Member order puts the leader first, so ben is at index 1.
        Assert.Equal("ben", (string)b.Next("guild")["g"]["members"][1]["name"]);
        Assert.Equal("길드장이나 부길드장만 할 수 있습니다.", b.Err("gkick", ("name", "amy")));
        Assert.Equal("길드장만 할 수 있습니다.", b.Err("grole", ("name", "amy"), ("role", "member")));
        a.Ask("grole", ("name", "ben"), ("role", "sub"));
        Assert.Equal("sub", (string)b.Next("guild")["me"]["role"]);
        // Even as an officer, ben may kick only plain members, and amy is the leader.
        Assert.Equal("부길드장은 일반 길드원만 내보낼 수 있습니다.", b.Err("gkick", ("name", "amy")));

        b.Ask("gleave");
        var left = b.Next("guild");
        Assert.Null(left["g"]);
        // A positive wait after leaving is what makes the next join and create refused.
        Assert.True((long)left["me"]["coolMs"] > 0);
        Assert.StartsWith("길드를 나온 지 얼마 안 됐습니다.", b.Err("gjoin", ("id", "g1")));
        Assert.StartsWith("길드를 나온 지 얼마 안 됐습니다.", b.Err("gcreate", ("name", "새 길드"), ("mode", "open"), ("emblem", "")));

        a.Ask("gleave");
        Assert.Empty(a.Next("glist")["list"].AsArray());              // the last one out closes the guild
        // The first guild already cost 500,000 of the starting 600,000 gold, so a second one
        // cannot be paid for.
        Assert.StartsWith("골드가 모자랍니다.", a.Err("gcreate", ("name", "광부단"), ("mode", "open"), ("emblem", "")));
    }

    [Fact]
    public void GuildRaidHitsAddUpIntoStagesUntilNoHitsAreLeftToday()
    {
        using var a = new Sock(_run.Url, "amy");
        a.Next("guild");
        Assert.Equal("길드에 들어가야 길드 레이드에 참여할 수 있습니다.", a.Err("graidhit"));
        a.Ask("graid");
        Assert.False((bool)a.Next("graid")["inGuild"]);
        a.Ask("gcreate", ("name", "광부단"), ("mode", "open"), ("emblem", ""));
        a.Next("guild");

        // sum is the guild's running damage, checked against both each hit's report and the raid
        // view after it.
        long sum = 0;
        for (var i = 0; i < 3; i++)
        {
            a.Ask("graidhit");
            var h = a.Next("prog")["graidHit"];
            long dmg = (long)h["dmg"];
            // Each hit reports the guild total before it, its damage as the sum of the blows it
            // lists, and the hits left counting 2, 1, 0 over the three tries.
            Assert.Equal(sum, (long)h["before"]);
            Assert.Equal(dmg, h["hitDmg"].AsArray().Sum(x => (long)x));
            Assert.Equal(2 - i, (int)h["left"]);
            if (i == 0) Assert.True((int)h["stageTo"] > (int)h["stageFrom"]);   // ~1,200 a blow, 10 blows: stage 1 (2,000) falls
            sum += dmg;
            // The server follows each hit's progress packet with a fresh raid view, where amy
            // alone holds all the damage and the first rank.
            var v = a.Next("graid");
            Assert.Equal(sum, (long)v["dmg"]);
            Assert.Equal(sum, (long)v["members"][0]["dmg"]);
            Assert.Equal(1, (int)v["myRank"]);
        }
        // The three daily tries are spent, so a fourth hit is refused.
        Assert.Equal("오늘 도전을 다 썼습니다. 내일 다시 오세요.", a.Err("graidhit"));
    }
}
