namespace TalleNo.Tests;

/// <summary>Dungeons, the world raid and pets, through the game against the server stand-in, effects on.</summary>
public sealed class AdventureTests : IDisposable
{
    readonly GameRun _run = new("--start " + GameRun.DataFile("adventure-start.json") + " --seed 1");

    public void Dispose() => _run.Dispose();

    GameRun.Game Player(string who)
    {
        var g = _run.Play(who);
        g.LogIn(who, "secret1", true);
        g.See(".tut", "tut-step");                          // a new account's tour starts (and closes any sheet) first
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
        var g = _run.Play(who);
        g.LogIn(who, "secret1", true);
        g.See(".tut", "tut-step");                          // a new account's tour starts (and closes any sheet) first
        g.Do("click btn-disp");
        return g;
    }

    [Fact]
    public void ACartIsCollected()
    {
        var p = Player("alice");
        p.See(".disp-cart", "석탄");
        p.Do("click .disp-collect");
        p.See(".notify-box", "광차를 걷었습니다");
    }

    [Fact]
    public void ARobIsBlockedByTheOwner()
    {
        var alice = Player("alice");
        var bob = Player("bob");
        bob.Do("click 광차 털기", "wait 500", "click 털기");
        bob.See("sheet-body", "내가 터는 중");
        alice.See(".disp-cart", "누가 광차를 뒤지고 있습니다");
        alice.Do("click 막기");
        alice.See(".notify-box", "bob 님을 쫓아냈습니다.");
        bob.See(".rob-card", "alice 님이 광차를 지켰어요");
    }

    [Fact]
    public void ARobTakesWhenTheTimeRunsOut()
    {
        var alice = Player("alice");
        var bob = Player("bob");
        bob.Do("click 광차 털기", "wait 500", "click 털기");
        bob.See("sheet-body", "내가 터는 중");
        alice.See(".disp-cart", "누가 광차를 뒤지고 있습니다");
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
        var p = _run.Play("alice");
        p.LogIn("alice", "secret1", true);
        p.See(".tut", "tut-step");
        p.Do("click btn-disp", "wait 300", "click .disp-empty", "wait 300", "click 얕은 갱도", "wait 300", "click .disp-send");
        p.See("sheet-body", "얕은 갱도  1분");
        Thread.Sleep(15000);                                 // the next tick (every 30 s while the window is hidden)
        p.See(".dispfx", "깊은 갱도에서 돌아왔다");
        p.Do("click 확인", "click btn-disp");
        p.See(".disp-cart", "은광석");
    }
}
