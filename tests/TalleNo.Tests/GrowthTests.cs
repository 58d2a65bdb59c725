namespace TalleNo.Tests;

/// <summary>
/// Growth through the game against the server stand-in: quests, attendance, titles, the avatar, the nickname,
/// the tutorial, the level and floor, and mining while away. growth-start.json gives a pickaxe that mines 300 gold
/// a tick (200 at 150 %), 19 XP (Lv.2 needs 20) and 195 gold mined before (floor 2 needs 200), and the tutorial's chest.
/// </summary>
public sealed class GrowthTests : IDisposable
{
    readonly GameRun _run = new("--start " + GameRun.DataFile("growth-start.json") + " --seed 1");

    public void Dispose() => _run.Dispose();

    // An account made over the socket (so that its first login, and with it the tutorial, is behind it), named
    // unless named is false, then logged in from the game.
    GameRun.Game Player(string who, bool named = true)
    {
        using (var raw = new Raw(_run.Url))
        {
            raw.Ask("""{"t":"login","user":"@","pw":"secret1","join":"1"}""".Replace("@", who), "prog");
            if (named) raw.Ask("""{"t":"rename","name":"@"}""".Replace("@", who), "prog");
        }
        var g = _run.Play(who);
        g.LogIn(who, "secret1", false);
        g.See("notice-xp", "Lv.1");
        return g;
    }

    // Waits out the first mining tick (the game asks every 10 s, every 30 s while its window is out of sight).
    static void SeeAfterTick(GameRun.Game g, string element, string text)
    {
        for (var i = 0; i < 40 && !g.Dump(element).Contains(text); i++) Thread.Sleep(600);
        g.See(element, text);
    }

    [Fact]
    public void AQuestDoneByMiningIsClaimedOnce()
    {
        var g = Player("quester");
        SeeAfterTick(g, "notice-xp", "Lv.2");              // the first tick mined 300 gold
        g.Do("click btn-quest");
        g.See("sheet-body", "100 / 100");
        g.Do("click .q-claim", "click .q-claim");          // a double click: the second claim is refused
        g.See("sheet-body", "완료 · 강화 스크롤 받음");
        g.See("log", "이미 받은 보상입니다.");
        g.See("sheet-body", "1/3");
    }

    [Fact]
    public void AttendanceStampsOneCellADay()
    {
        var g = Player("attender");
        g.Do("click btn-quest", "click 출석");
        g.See("sheet-body", "1칸째 — 1,000 골드");
        g.Do("click .q-claim", "click .q-claim");
        g.See("sheet-body", "오늘 받음 — 1,000 골드");
        g.See("log", "오늘은 이미 출석했습니다.");
        var sheet = g.See("sheet-body", "완료");
        Assert.Single(sheet.Split('\n'), l => l.Contains(".att-on"));
    }

    [Fact]
    public void ATitleEarnedIsClaimedWornAndShownInChatTheOnlineListAndProfiles()
    {
        var g = Player("titled");
        g.Do("click btn-quest", "click 출석", "click .q-claim");
        g.See("sheet-body", "오늘 받음");
        g.Do("click btn-bag", "click .title-tag-btn");
        g.See("sheet-title", "칭호");
        g.Do("click 일반 0/2");
        g.See("sheet-body", "출석 1번  1/1");
        g.Do("click 받기");                                 // the last row's: 개근 광부
        g.See("", "tpfx");                                 // the plaque effect
        g.See("log", "titled 님이");                       // the title card in the room
        g.Do("click .tpfx", "wait 300", "click .tpfx", "wait 300", "click .title-row 1");
        g.See("sheet-body", "출석 1번 · 달고 있음");
        g.Do("click room-sub");
        g.See("sheet-body", "개근 광부");
        var viewer = Player("viewer");
        g.Do("type input 안녕하세요", "key input Return");
        var line = viewer.See("log", "안녕하세요");        // the chat row: the title and the level (19 + 50 XP from attending)
        Assert.Contains("개근 광부", line);
        Assert.Contains(".av-lv \"2\"", line);
        viewer.Do("click room-sub", "click titled");
        var profile = viewer.See("sheet-body", "Lv.2");
        Assert.Contains("개근 광부", profile);
    }

    [Fact]
    public void TheAvatarPickedShowsOnTheDoll()
    {
        var g = Player("avatar");
        g.Do("click btn-bag", "click .doll2-av-btn");
        g.See(".item-pop", "프로필 사진");
        g.Do("click 고양이");
        g.See("", "프로필 사진을 [고양이] 으로 바꿨습니다.");
        g.Do("click .doll2-av-btn");
        var pop = g.See(".item-pop", "avatar-pick-on").Split('\n');
        var cell = pop.Take(Array.FindIndex(pop, l => l.Contains("\"고양이\""))).Last(l => l.Contains("VisualElement .avatar-pick"));
        Assert.Contains("avatar-pick-on", cell);
    }

    [Fact]
    public void TheFirstNameIsFreeAndATakenNameIsRefused()
    {
        using (var raw = new Raw(_run.Url)) raw.Ask("""{"t":"login","user":"bob","pw":"secret1","join":"1"}""", "prog");
        var dave = Player("dave", false);                  // not named yet: the first dialog asks
        dave.See(".item-pop", "닉네임을 정해 주세요");
        dave.Do("type .nick-field bob", "click 정하기");
        dave.See("log", "이미 쓰고 있는 닉네임입니다.");
        dave.Do("click btn-bag", "click .doll2-name-btn");
        dave.See(".item-pop", "2~12자 · 0 골드");
        dave.Do("type .nick-field 데이브", "click 변경 (0 골드)");
        dave.See("sheet-body", "데이브");
        dave.Do("click room-sub");
        dave.See("sheet-body", "데이브");
    }

    [Fact]
    public void ANewAccountsTutorialGivesOneFreeEnhanceAndANearMissThenAsksForAName()
    {
        var g = _run.Play("newbie");
        g.LogIn("newbie", "secret1", true);
        g.See(".tut-card", "채굴 현황");
        for (var i = 0; i < 20 && !g.Dump(".tut-card").Contains("직접 해 보기"); i++) g.Do("click 다음");
        g.See(".tut-card", "직접 해 보기 ① 강화");
        g.Do("click btn-plus");
        g.See("sheet-body", "체험 · 무료");
        g.Do("click .enh-go");
        for (var i = 0; i < 20 && !g.Dump(".tut-card").Contains("[다음] 을 누르세요."); i++)   // the free enhance answered
            g.Do("click .toast");                          // its result card, when it shows one
        g.Do("click 다음", "click btn-bag", "click .bag-cell2 1", "click 열기");   // the start file's chest, after the scrolls
        g.See(".gacha", "석탄");                           // the tutorial's chest: a near miss
        g.Do("click .gacha", "wait 500", "click .gacha");
        g.See(".tut-card", "아깝다…");
        g.Do("click 시작하기");
        g.See(".item-pop", "닉네임을 정해 주세요");
        g.Do("click 나중에", "click btn-menu", "click 튜토리얼 다시 보기");   // a replay: the free enhance was the first start's
        g.See(".tut-card", "닫기");
        g.Do("click btn-plus");
        g.See("sheet-body", "랜덤 강화");
        Assert.DoesNotContain("체험 · 무료", g.Dump("sheet-body"));
    }

    [Fact]
    public void MiningLevelsUpWithItsRewardAndGoesDownAFloor()
    {
        var g = Player("miner");
        g.See("hdr-avatar", "1층");
        g.Do("click notice-xp");
        g.See("sheet-body", "19 / 20");
        SeeAfterTick(g, "", "Lv.2 달성!");                 // the first tick: XP 20, and the sheet open shows it as a toast
        g.See(".toast", "Lv.2 보상 보물상자 ×1");
        var sheet = g.See("sheet-body", "받음");           // the Lv.2 milestone
        Assert.Contains("+1%", sheet);                      // the gold bonus of Lv.2
        g.See("hdr-avatar", "2층");
    }

    [Fact]
    public void TimeAwayIsMinedAtThirtyPercentAndShownAtTheNextLogin()
    {
        using var run = new GameRun("--start " + GameRun.DataFile("growth-start.json") + " --away-speed 200");
        var g = run.Play("away");
        g.LogIn("away", "secret1", true);
        g.See("notice-xp", "Lv.1");
        g.Quit();
        Thread.Sleep(2000);                                 // 400 s and more at 200 times
        g = run.Play("away");
        var pop = g.See(".item-pop", "오프라인 보상");
        Assert.Contains("(효율 30%)", pop);
        var gold = long.Parse(pop.Split("\"+")[1].Split(" 골드")[0].Replace(",", ""));
        Assert.True(gold >= 40 * 60 && gold % 60 == 0, pop);   // 300 gold a tick at 30 %, 40 ticks and more
    }

    // Refusals the client's own checks keep it from sending, straight over the socket.
    [Fact]
    public void RefusalsOfTheGrowthRequests()
    {
        using var raw = new Raw(_run.Url);
        Assert.Equal("prog", raw.Ask("""{"t":"login","user":"raw","pw":"secret1","join":"1"}""", "prog"));
        Assert.StartsWith("아직 다 하지 못했습니다.", raw.Ask("""{"t":"quest","which":"q_enhance"}""", "prog"));
        Assert.Equal("오늘 퀘스트를 모두 받아야 받을 수 있습니다.", raw.Ask("""{"t":"quest","which":"all"}""", "prog"));
        Assert.Equal("아직 조건을 채우지 못했습니다.", raw.Ask("""{"t":"tclaim","id":"t_attend"}""", "prog"));
        Assert.Equal("받은 칭호만 달 수 있습니다.", raw.Ask("""{"t":"title","id":"t_attend"}""", "prog"));
        Assert.Equal("후원자 전용 프로필이에요.", raw.Ask("""{"t":"avatar","n":30}""", "prog"));
        Assert.Equal("닉네임은 2~12자로 정해 주세요.", raw.Ask("""{"t":"rename","name":"  "}""", "prog"));
        Assert.Equal("prog", raw.Ask("""{"t":"rename","name":"raw2"}""", "prog"));     // the first name is free
        Assert.Equal("prog", raw.Ask("""{"t":"rename","name":"raw3"}""", "prog"));     // the next costs the 1,000 gold
        Assert.Equal("골드가 모자랍니다. 1,000 골드가 필요합니다.", raw.Ask("""{"t":"rename","name":"raw4"}""", "prog"));
    }
}
