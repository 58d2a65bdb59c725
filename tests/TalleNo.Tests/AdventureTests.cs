namespace TalleNo.Tests;

/// <summary>Dungeons, the world raid and pets, through the game against the server stand-in, effects on.</summary>
public sealed class AdventureTests : IDisposable
{
    readonly GameRun _run = new("--start " + GameRun.DataFile("adventure-start.json") + " --seed 1");

    public void Dispose() => _run.Dispose();

    GameRun.Game Player(string who) => Join(_run, who);

    /// <summary>A copy of the game with a new account logged in, once its tour (which closes any sheet) has started.</summary>
    internal static GameRun.Game Join(GameRun run, string who)
    {
        var g = run.Play(who);
        g.LogIn(who, "secret1", true);
        g.See(".tut", "tut-step");
        return g;
    }

    [Fact]
    public void ADungeonIsWonAndItsRewardLandsAfterTheFight()
    {
        var p = Player("alice");
        p.Do("click btn-dungeon", "wait 300", "click 입장", "wait 1000", "click .dg-fight");
        p.See("sheet-body", "왕두더지를 1초 만에 쓰러뜨렸습니다!");
        p.See(".gacha", "reel-cap-hit");                   // the reward reel lands on what the server gave
        p.Do("wait 500", "click 눌러서 닫기");
        p.See(".dg-got", "강화 스크롤");
        p.Do("click 던전 목록");
        p.See("sheet-body", "오늘 2번 남음");
    }

    [Fact]
    public void ADungeonWithNoEntriesLeftIsRefused()
    {
        var p = Player("alice");
        // The weekday dungeon has one entry a day: a double click sends two, the second is refused.
        p.Do("click btn-dungeon", "wait 300", "click 요일 던전", "wait 300", "click 입장", "click 입장");
        p.See("log", "오늘 요일 던전은 다 돌았습니다.");
        p.Do("wait 500", "click .dg-fight", "wait 300", "click 던전 목록", "wait 300", "click 요일 던전");
        p.See("sheet-body", "오늘은 끝");
    }

    [Fact]
    public void ARaidHitAndTheBossFallPayEveryoneWhoHitIt()
    {
        var alice = Player("alice");
        alice.Do("click btn-dungeon", "wait 300", "click 레이드", "wait 500", "click 도전", "wait 1000", "click .dg-fight");
        alice.See("sheet-body", "1위 · 참여 1명");
        var bob = Player("bob");
        bob.Do("click btn-dungeon", "wait 300", "click 레이드", "wait 500");
        bob.See("sheet-body", "참여 1명");                 // the raid after alice's hit
        bob.Do("click 도전", "wait 1000", "click .dg-fight");
        bob.See("sheet-body", "흑요석 드래곤을 쓰러뜨렸습니다!");
        alice.See("log", "처치!  1등 alice");
        alice.Do("click btn-menu", "wait 300", "click 알림 기록");
        alice.See("sheet-body", "흑요석 드래곤 처치 보상 (1등): 보물상자 ×1, 펫 알 ×1");
        bob.Do("click btn-menu", "wait 300", "click 알림 기록");
        bob.See("sheet-body", "흑요석 드래곤 처치 보상 (참여): 금광석 ×2, 강화 스크롤 ×2");
    }

    [Fact]
    public void PetsHatchAndAreWornFedFusedAndFreed()
    {
        var p = Player("alice");
        p.Do("click btn-pet", "wait 300", "click .pet-eggchip-go");
        p.See(".hatchfx", "데리고 다니기");                // the hatch effect shows the pet drawn from the egg
        p.Do("click 닫기");
        p.See("sheet-body", "5 / 20");
        p.Do("click .pet-tile 0", "wait 300", "click 데려가기");
        p.See(".pet-hero", "두고 가기");
        p.Do("click 먹이기", "wait 300", "click 10");
        p.See(".pet-hero", "Lv.2");
        p.Do("click 합성");
        p.See(".petfusefx", "확인");
        p.Do("click 확인");
        p.See("sheet-body", "3 / 20");
        p.Do("click .pet-tile 0", "wait 300", "click 보내기", "wait 300", "click 보내기");
        p.See("sheet-body", "2 / 20");
    }
}

/// <summary>The cart: collected by its owner, robbed by a second player in another process, blocked or taken.</summary>
public sealed class CartTests : IDisposable
{
    readonly GameRun _run = new("--start " + GameRun.DataFile("adventure-start.json") + " --seed 1");

    public void Dispose() => _run.Dispose();

    GameRun.Game Player(string who)
    {
        var g = AdventureTests.Join(_run, who);
        g.Do("click btn-disp");
        return g;
    }

    // Bob starts robbing alice's cart; both see it.
    (GameRun.Game alice, GameRun.Game bob) Rob()
    {
        var alice = Player("alice");
        var bob = Player("bob");
        bob.Do("click 광차 털기", "wait 500", "click 털기");
        bob.See("sheet-body", "내가 터는 중");
        alice.See(".disp-cart", "누가 광차를 뒤지고 있습니다");
        return (alice, bob);
    }

    [Fact]
    public void ACartIsCollected()
    {
        var p = Player("alice");
        p.See(".disp-cart", "석탄");
        p.Do("click .disp-collect");
        p.See(".notify-box", "광차를 걷었습니다");
        Thread.Sleep(11000);                                 // a mining tick (every 10 s) puts nothing in the cart
        p.Do("click btn-disp");
        p.See(".disp-cart", "광차에 0개");
    }

    [Fact]
    public void ARobIsBlockedByTheOwner()
    {
        var (alice, bob) = Rob();
        alice.Do("click 막기");
        alice.See(".notify-box", "bob 님을 쫓아냈습니다.");
        bob.See(".rob-card", "alice 님이 광차를 지켰어요");
    }

    [Fact]
    public void ARobTakesWhenTheTimeRunsOut()
    {
        var (alice, bob) = Rob();
        Thread.Sleep(10000);                                 // the rob time (dispatch.json robSec)
        bob.See(".rob-card", "털었다!");
        alice.See("log", "bob 님이 광차에서");
    }
}

/// <summary>Dispatch: a job sent from the client, and one (handed out by the start file) that comes back on a tick.</summary>
public sealed class DispatchTests : IDisposable
{
    readonly GameRun _run = new("--start " + GameRun.DataFile("adventure-dispatch.json") + " --seed 1");

    public void Dispose() => _run.Dispose();

    [Fact]
    public void ADispatchIsSentAndOneComesBackWithItsHaul()
    {
        var p = AdventureTests.Join(_run, "alice");
        p.Do("click btn-disp", "wait 300", "click .disp-empty", "wait 300", "click 얕은 갱도", "wait 300", "click .disp-send");
        p.See("sheet-body", "얕은 갱도  1분");
        Thread.Sleep(15000);                                 // the next tick (every 30 s while the window is hidden)
        p.See(".dispfx", "깊은 갱도에서 돌아왔다");
        p.Do("click 확인", "click btn-disp");
        p.See(".disp-cart", "은광석");
    }
}

/// <summary>What the adventure rules refuse or compute, asked of the server stand-in directly (the client's buttons
/// don't offer most of these): pets, dispatch slots, robs and blocks, the cart, the raid's daily try.</summary>
public sealed class AdventureRuleTests
{
    [Fact]
    public void RefusalsAndLevelsFollowTheRules()
    {
        using var run = new GameRun("--start " + GameRun.DataFile("adventure-start.json") + " --seed 1");
        using var a = new Raw(run.Url, "alice");
        var us = a.Last["pet"]["list"].AsArray().Select(x => (string)x["u"]).ToArray();
        Assert.Null(Act(a, "{\"t\":\"hatch\",\"id\":\"pet_egg\"}", "hatched"));
        Assert.Equal("부화할 알이 없습니다.", Act(a, "{\"t\":\"hatch\",\"id\":\"pet_egg\"}", "hatched"));
        Assert.Null(Act(a, "{\"t\":\"petequip\",\"u\":\"" + us[0] + "\"}", "petEquipped"));
        Assert.Equal("데리고 다니거나 파견 나간 펫은 합칠 수 없습니다.", Act(a, "{\"t\":\"petfuse\",\"us\":[\"" + string.Join("\",\"", us[..3]) + "\"]}", "petFused"));
        Assert.Equal("먹일 광석이 모자랍니다.", Act(a, Feed(us[1], 21), "petFed"));
        Assert.Null(Act(a, Feed(us[1], 7), "petFed"));            // 7 × 15 = 105 of the 100 a first level needs
        var fed = a.Last["petFed"];
        Assert.Equal(2, (int)fed["lvTo"]);
        Assert.Equal(5, (int)fed["pet"]["xp"]);

        Assert.Equal("데리고 다니는 펫은 보낼 수 없습니다.", Act(a, Send(us[0]), "dispatchSent"));
        Assert.Null(Act(a, Send(us[1]), "dispatchSent"));
        Assert.Equal("파견 나간 펫입니다.", Act(a, "{\"t\":\"petfree\",\"u\":\"" + us[1] + "\"}", "petFreed"));
        Assert.Null(Act(a, Send(""), "dispatchSent"));
        Assert.Equal("빈 파견 칸이 없습니다.", Act(a, Send(""), "dispatchSent"));

        using var b = new Raw(run.Url, "bob");
        Assert.Equal("털 수 없는 광차입니다.", Act(b, "{\"t\":\"rob\",\"name\":\"bob\"}", "rob"));
        Assert.Null(Act(b, "{\"t\":\"rob\",\"name\":\"alice\"}", "rob"));
        Assert.Equal("이미 다른 광차를 뒤지고 있습니다.", Act(b, "{\"t\":\"rob\",\"name\":\"alice\"}", "rob"));
        Assert.Equal("지금 광차를 뒤지는 사람이 없습니다.", Act(b, "{\"t\":\"cartblock\"}", "cartblock"));
        Assert.Null(Act(a, "{\"t\":\"cartblock\"}", "cartblock"));
        Assert.Null(Act(a, "{\"t\":\"cart\"}", "cart"));
        Assert.Equal("광차가 비었습니다.", Act(a, "{\"t\":\"cart\"}", "cart"));

        var hit = Act(b, "{\"t\":\"raid\"}", "raidDone");
        for (int i = 0; i < 50 && hit == "지금은 용이 잠들어 있습니다."; i++)     // the server's first beat spawns the boss
        {
            Thread.Sleep(100);
            hit = Act(b, "{\"t\":\"raid\"}", "raidDone");
        }
        Assert.Null(hit);
        Assert.Equal("오늘 레이드 도전을 다 썼습니다. 내일 다시 오세요.", Act(b, "{\"t\":\"raid\"}", "raidDone"));
    }

    // Sends the request; returns the refusal's text, or null once the prog with that act comes (kept as Last).
    static string Act(Raw r, string json, string act)
    {
        var p = r.Answer(json, "prog", act);
        return (string)p["t"] == "err" ? (string)p["text"] : null;
    }

    static string Feed(string u, int n) => "{\"t\":\"petfeed\",\"u\":\"" + u + "\",\"ores\":[{\"id\":\"ore_iron\",\"n\":" + n + "}]}";
    static string Send(string pet) => "{\"t\":\"disp\",\"place\":\"dp_shallow\",\"min\":1,\"pet\":\"" + pet + "\"}";
}
