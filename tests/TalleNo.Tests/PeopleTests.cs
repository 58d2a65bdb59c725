/*
 * Drives logged-in game clients against one shared server and checks chat, profiles, blocking,
 * reports, operator commands, ranking, statistics, codex, shout cards and patch notes by clicking,
 * typing and reading element dumps. Every test joins its accounts through Join, which starts the
 * server on its first call and hands each later account the same server. Card maps a shout card's
 * text to the per-kind indices that the cheer and click buttons need.
 */
namespace TalleNo.Tests;

/// <summary>Chat and people, from the player against the server stand-in: brag, profiles, block and report,
/// inquiries, operator commands, ranking, statistics, codex, patch notes, cheers and peeks on shout cards.</summary>
public sealed class PeopleTests : IDisposable
{
    /// <summary>
    /// Null until the first Join, so a test that joins no one starts no server, and Dispose then
    /// has nothing to release.
    /// </summary>
    GameRun _run;

    public void Dispose() => _run?.Dispose();

    /// <summary>A new account logged in; the first call starts the server (operator password op-secret, and the
    /// start file if one is given).</summary>
    GameRun.Game Join(string who, string start = null)
    {
        // ??= runs only once, so only the first call's start file and seed take effect:
        // Join("alice", "people-shout.json") followed by Join("bob") puts both on the shout start.
        _run ??= new GameRun("--admin op-secret" + (start == null ? "" : " --start " + GameRun.DataFile(start) + " --seed 1"));
        var g = _run.Play(who);
        g.Join(who, "secret1");
        return g;
    }

    /// <summary>
    /// The text goes through the normal chat input, so lines such as "/운영자 op-secret" reach the
    /// game as commands.
    /// </summary>
    static void Say(GameRun.Game g, string text) => g.Do("type input " + text, "key input Return");

    /// <summary>The index of the shout card holding the text, and of its cheer button and its click among the
    /// cards' cheers and clicks.</summary>
    static (int card, int cheer, int click) Card(GameRun.Game g, string text)
    {
        int cheers = 0, clicks = 0;
        // Only cards 0 to 19 are searched; past them the method throws.
        for (var i = 0; i < 20; i++)
        {
            var d = g.Dump(".shout " + i);
            // The counts hold only the cards before the match. If card 0 has one cheer and one
            // click and the text is on card 1, the result is (1, 1, 1), which are the indices of
            // the match's first buttons.
            if (d.Contains(text)) return (i, cheers, clicks);
            // Requiring whitespace or end of line after the name keeps ".cheer-n" and similar
            // longer names out of the count.
            cheers += System.Text.RegularExpressions.Regex.Matches(d, @"\.cheer(\s|$)", System.Text.RegularExpressions.RegexOptions.Multiline).Count;
            clicks += System.Text.RegularExpressions.Regex.Matches(d, @"\.shout-click(\s|$)", System.Text.RegularExpressions.RegexOptions.Multiline).Count;
        }
        throw new Exception("no shout card with " + text);
    }

    [Fact]
    public void ABraggedWornPieceShowsItsCardToTheOthers()
    {
        var alice = Join("alice");
        var bob = Join("bob");
        // Slot 0 of the worn pieces is the pickaxe, and 자랑 attaches it to the next chat line.
        alice.Do("click btn-bag", "wait 300", "click .doll2-slot 0", "wait 200", "click 자랑", "wait 200");
        Say(alice, "내 곡괭이");
        var log = bob.See("log", "내 곡괭이");
        Assert.Contains("show2-name \"낡은 곡괭이\"", log);
        Assert.Contains("\"+10\"", log);          // the gold option of the sender's own piece
    }

    [Fact]
    public void AProfileShowsTheOthersPiecesStatsAndRecords()
    {
        var alice = Join("alice");
        Join("bob");
        alice.Do("click room-sub", "wait 300", "click bob");
        var sheet = alice.See("sheet", "곡괭이 +0");
        Assert.Contains("\"접속 중\"", sheet);
        Assert.Contains("\"총 채굴\"", sheet);
        alice.Do("click .doll2-slot 0");
        alice.See("", "낡은 곡괭이");
    }

    [Fact]
    public void ABlockedPlayersChatNoLongerArrivesUntilUnblocked()
    {
        var alice = Join("alice");
        var bob = Join("bob");
        alice.Do("click room-sub", "wait 300", "click bob", "wait 300", "click 차단하기");
        alice.See("sheet", "차단 풀기");
        Say(bob, "차단된 줄");
        // Bob seeing his own line shows it was sent while Alice's block was on.
        bob.See("log", "차단된 줄");
        alice.Do("click 차단 풀기");
        alice.See("sheet", "차단하기");
        Say(bob, "풀린 뒤의 줄");
        bob.See("log", "풀린 뒤의 줄");
        // Alice has seen the later line by now, so the blocked line would already be in her log if
        // it had been delivered.
        Assert.DoesNotContain("차단된 줄", alice.See("log", "풀린 뒤의 줄"));
    }

    [Fact]
    public void ReportsAndInquiriesAreAnsweredAndListedForTheOperator()
    {
        var alice = Join("alice");
        var bob = Join("bob");
        Say(bob, "광고합니다");
        alice.See("log", "광고합니다");
        // The fourth reason button is the one the log echoes as 광고.
        alice.Do("click room-sub", "wait 300", "click bob", "wait 300", "click 신고하기", "wait 300", "click .list-btn 3");
        alice.See("log", "bob 님을 신고했습니다 (광고)");
        alice.Do("click btn-menu", "wait 300", "click 문의하기", "wait 300", "type .inq-text 상자가 안 열려요", "click 전송");
        alice.See("log", "문의를 보냈습니다");
        Say(bob, "/운영자 op-secret");
        bob.See("log", "운영자로 등록되었습니다.");
        Say(bob, "/신고목록");
        // Two entries: the one report and the one inquiry sent above.
        var list = bob.See("log", "신고·문의 2건");
        Assert.Contains("alice → bob (광고) 「광고합니다」", list);
        Assert.Contains("문의 alice: 상자가 안 열려요", list);
    }

    [Fact]
    public void OnlyAnOperatorSendsNoticesAndMutes()
    {
        var alice = Join("alice");
        var bob = Join("bob");
        Say(alice, "/공지 아무나");
        alice.See("log", "운영자만 쓸 수 있는 명령입니다.");
        Say(alice, "/운영자 wrong-pw");
        alice.See("log", "운영자 비밀번호가 틀렸습니다.");
        Say(alice, "/운영자 op-secret");
        alice.See("log", "운영자로 등록되었습니다.");
        Say(alice, "/공지 곧 점검합니다");
        bob.See("log", "[공지] 곧 점검합니다");
        // Bob already shows the real notice, so the refused notice would have arrived before it.
        Assert.DoesNotContain("아무나", bob.Dump("log"));
        Say(alice, "/뮤트 bob");
        bob.See("log", "운영자가 10분 동안 말을 막았습니다.");
        Say(bob, "막힌 말");
        bob.See("log", "운영자가 말을 막았습니다. 10분 뒤에 말할 수 있습니다.");
        Assert.DoesNotContain("막힌 말", alice.Dump("log"));
    }

    [Fact]
    public void TheRankingCountsEveryAccountWithMyOwnRow()
    {
        var alice = Join("alice");
        // Quitting straight after joining leaves bob as an offline account.
        Join("bob").Quit();                       // an account that is offline still ranks
        alice.Do("click btn-menu", "wait 300", "click 랭킹", "wait 300", "click 강화");
        var sheet = alice.See("sheet-body", "/ 2명 · +0");
        Assert.Contains("rank-name \"alice\"", sheet);
        Assert.Contains("rank-name \"bob\"", sheet);
    }

    [Fact]
    public void StatisticsAndTheCodexFillFromTheState()
    {
        var alice = Join("alice");
        alice.Do("click btn-menu", "wait 300", "click 통계");
        alice.See("sheet-body", "받은 0번 · 누른 0번");
        alice.Do("click btn-menu", "wait 300", "click 도감");
        var codex = alice.See("sheet", "\"곡괭이 1/");    // the worn pickaxe, on the pickaxe tab
        Assert.Contains("\"장갑 0/", codex);
        Assert.Contains("\"획득 1 / ", codex);
    }

    [Fact]
    public void ACheerOnAShoutCardCountsForAllAndAClickShowsTheOwnersPieceNow()
    {
        var alice = Join("alice", "people-shout.json");
        var bob = Join("bob");
        // +4 with three scrolls succeeds for sure, and +5 is worth a shout card.
        alice.Do("click btn-plus", "wait 300", "click .enh-mode 1", "click .step-btn 1", "click .step-btn 1", "click .step-btn 1", "click .enh-go 0");
        bob.See("log", "alice 님이 <color=#8A96A2>+5 달성</color>");
        var (card, cheer, click) = Card(bob, "+5 달성");     // other cards (a raid's spawn) may come first
        bob.Do("click .cheer " + cheer);
        // Alice looks up her own card index, because her list of cards can be ordered differently
        // from bob's.
        alice.See(".shout " + Card(alice, "+5 달성").card, "cheer-n \"1\"");
        bob.See(".shout " + card, "cheer-n \"1\"");
        bob.Do("click .shout-click " + click);
        var pop = bob.See(".item-pop 0", "\"+5\"");
        Assert.Contains("낡은 곡괭이", pop);
        bob.Do("click 닫기", "click room-sub", "wait 300", "click alice");
        bob.See("sheet-body", "\"1번\"");              // 받은 축하 on her profile
    }

    [Fact]
    public void PatchNotesComeFromTheNotesFileAndClearTheDot()
    {
        var alice = Join("alice");
        alice.Do("click btn-menu", "wait 300");
        alice.See("sheet-body", "pn-tile-dot");
        alice.Do("click 패치 노트", "wait 300");
        alice.See("sheet-body", "베타를 시작합니다");
        alice.Do("click btn-menu", "wait 300");
        // The menu is dumped straight after it reopens, so the dot must already be cleared by
        // opening the notes.
        Assert.DoesNotContain("pn-tile-dot", alice.Dump("sheet-body"));
    }
}
